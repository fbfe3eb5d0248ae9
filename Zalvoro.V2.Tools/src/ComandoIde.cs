using System.Diagnostics;
using System.Text;

namespace Zalvoro.V2.Tools;

/// <summary>
/// Come si lancia un IDE di test: il suo eseguibile, il suo profilo e le variabili
/// d'ambiente del profilo.
///
/// Un interprete riceve lo script come argomento; un IDE lo riceve con
/// `--runscript`, preceduto da `--noUI` (`--noui` per LogicBuilder) e, se indicato,
/// da `--profile`.
///
/// Lo script riceve sempre il percorso della richiesta nella variabile ZALVORO_RICHIESTA.
/// </summary>
public sealed record ComandoIde(
    string Eseguibile,
    string Profilo = "",
    IReadOnlyDictionary<string, string>? Ambiente = null)
{
    /// <summary>Il nome che lo script riceve la richiesta dentro.</summary>
    public const string VariabileRichiesta = "ZALVORO_RICHIESTA";

    /// <summary>
    /// Un interprete, non un IDE che prende il proprio script con il lancio:
    /// riceve lo script come argomento.
    /// </summary>
    public bool Interprete
    {
        get
        {
            var nome = Path.GetFileNameWithoutExtension(Eseguibile ?? "").ToLowerInvariant();
            return nome.StartsWith("logicbuildershell", StringComparison.Ordinal)
                || nome is "ipy" or "ipy64" or "ipy32" or "python" or "python3" or "py";
        }
    }

    private bool LogicBuilder =>
        Path.GetFileNameWithoutExtension(Eseguibile ?? "")
            .StartsWith("LogicBuilder", StringComparison.OrdinalIgnoreCase);

    /// <summary>La riga di comando che avvia l'IDE con lo script indicato.</summary>
    public string Argomenti(string script)
    {
        // Um caminho ou um perfil com aspas quebraria a linha de comando silenciosamente,
        // e deixaria o processo esperando algo que nunca respondera.
        if (script.Contains('"') || (Profilo ?? "").Contains('"'))
            throw new InvalidOperationException(
                "Un percorso o un profilo con le virgolette non si passa all'IDE.");

        if (Interprete)
            return $"\"{script}\"";

        var parti = new StringBuilder();
        if (!string.IsNullOrWhiteSpace(Profilo))
            parti.Append($"--profile=\"{Profilo.Trim()}\" ");
        parti.Append(LogicBuilder ? "--noui " : "--noUI ");
        parti.Append($"--runscript=\"{script}\"");
        return parti.ToString();
    }

    public ProcessStartInfo Avvio(string script, string richiesta)
    {
        var info = new ProcessStartInfo(Eseguibile, Argomenti(script))
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = Path.GetDirectoryName(script) ?? "",
        };
        info.Environment[VariabileRichiesta] = richiesta;
        foreach (var (chiave, valore) in Ambiente ?? new Dictionary<string, string>())
            info.Environment[chiave] = valore;
        return info;
    }
}
