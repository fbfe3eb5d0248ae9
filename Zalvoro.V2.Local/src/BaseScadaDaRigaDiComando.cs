using System.Reflection;

namespace Zalvoro.V2.Local;

/// <summary>
/// Il comando `--base-scada` della riga di comando e la versione di questo
/// programma, senza il suffisso di build.
/// </summary>
public static class BaseScadaDaRigaDiComando
{
    public const string Comando = "--base-scada";

    /// <summary>
    /// «--base-scada [cartella]»: costruisce il pacchetto della base SCADA
    /// (<c>quaravia-base-scada-&lt;versione&gt;.zip</c> e il suo <c>.sha256</c>) nella cartella
    /// indicata, o in quella corrente. Uscita: 0 fatto, 1 rifiutato dai controlli.
    /// </summary>
    public static int Esegui(string[] args, TextWriter uscita, TextWriter errori)
    {
        var cartella = args.Length > 1 && !args[1].StartsWith("--", StringComparison.Ordinal)
            ? args[1] : Directory.GetCurrentDirectory();
        try
        {
            var pacchetto = ProgettoBaseScada.CostruisciPacchetto(cartella, VersioneDiQuestoProgramma());
            uscita.WriteLine(pacchetto.Percorso);
            errori.WriteLine($"Base SCADA: {pacchetto.Byte} byte, sha256 {pacchetto.Sha256} (anche in {pacchetto.FileSha256}).");
            return 0;
        }
        catch (Exception e) when (e is InvalidOperationException or ArgumentException or IOException)
        {
            errori.WriteLine(e.Message);
            return 1;
        }
    }

    public static string VersioneDiQuestoProgramma() =>
        (typeof(BaseScadaDaRigaDiComando).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? typeof(BaseScadaDaRigaDiComando).Assembly.GetName().Version?.ToString(3) ?? "2.29.0")
            .Split('+')[0];
}
