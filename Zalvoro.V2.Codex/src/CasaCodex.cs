using System.Security.Cryptography;
using System.Text;

namespace Zalvoro.V2.Codex;

/// <summary>La casa che Codex tiene per Zalvoro.</summary>
/// <remarks>
///     Codex legge la propria configurazione — e scrive i profili e le sessioni — dalla propria casa, indicata con
///     la variabile <c>CODEX_HOME</c>. Averne una per Zalvoro fa tre cose nello stesso gesto: tiene separato tutto ciò
///     che è di Codex da tutto ciò che è di Zalvoro, permette di dichiarargli il ponte <c>zalvoro-v2-mcp</c> senza
///     toccare la configurazione personale dell'utente, e dà a Zalvoro il punto da cui riprendere, alla ripartenza, la
///     sessione lasciata a metà (le sessioni stanno in <see cref="Sessioni" />).
/// </remarks>
public sealed class CasaCodex
{
    /// <summary>La cartella viene creata da <see cref="Prepara" />, non qui.</summary>
    public CasaCodex(string radiceDati)
    {
        Percorso = Path.Combine(radiceDati, "codex");
    }

    /// <summary>La cartella che fa da <c>CODEX_HOME</c> al motore.</summary>
    public string Percorso { get; }

    public string Configurazione => Path.Combine(Percorso, "config.toml");
    public string Sessioni => Path.Combine(Percorso, "sessions");

    /// <summary>Crea la casa se manca. Da chiamare prima di <see cref="DichiaraStrumenti" /> o di avviare Codex.</summary>
    public void Prepara()
    {
        Directory.CreateDirectory(Percorso);
    }

    /// <summary>Scrive la configurazione della casa, dichiarandovi il ponte <c>zalvoro-v2-mcp</c>.</summary>
    /// <remarks>
    ///     Riscritta a ogni avvio, di proposito: Zalvoro sa di essere in piedi e di quale indirizzo usare, e la verità
    ///     non si negozia con ciò che è rimasto su disco da una sessione precedente. Per questo <c>ZALVORO_SERVIZIO</c>
    ///     e <c>ZALVORO_GETTONE_MCP</c> sono qui e non altrove: il gettone è nuovo a ogni avvio, e chi le ha scritte a
    ///     mano sarebbe rimasto a rispondere «non raggiungibile» da solo.
    /// </remarks>
    public void DichiaraStrumenti(string eseguibilePonte, string indirizzoServizio, string gettone)
    {
        Prepara();

        var toml =
            "# Generato da Zalvoro. Non modificare a mano: viene riscritto a ogni avvio.\n" +
            "#\n" +
            "# Questa NON è la configurazione personale di Codex dell'utente: è la casa che Zalvoro\n" +
            "# usa per il proprio motore, in modo che login, impostazioni e sessioni delle due cose\n" +
            "# restino separate.\n" +
            "\n" +
            "[mcp_servers.zalvoro]\n" +
            $"command = {Toml(eseguibilePonte)}\n" +
            "args = []\n" +
            "startup_timeout_sec = 30\n" +
            "\n" +
            "[mcp_servers.zalvoro.env]\n" +
            $"ZALVORO_SERVIZIO = {Toml(indirizzoServizio)}\n" +
            $"ZALVORO_GETTONE_MCP = {Toml(gettone)}\n";

        File.WriteAllText(Configurazione, toml);
    }

    /// <summary>Una stringa tra apici nel formato TOML.</summary>
    public static string Toml(string s)
    {
        var sb = new StringBuilder("\"");
        foreach (var c in s)
            switch (c)
            {
                case '"':
                    sb.Append("\\\"");
                    break;
                case '\\':
                    sb.Append("\\\\");
                    break;
                case '\n':
                    sb.Append("\\n");
                    break;
                case '\r':
                    sb.Append("\\r");
                    break;
                case '\t':
                    sb.Append("\\t");
                    break;
                default:
                    sb.Append(c);
                    break;
            }

        return sb.Append('"').ToString();
    }

    /// <summary>Un gettone nuovo, da vita a una vita sola.</summary>
    public static string NuovoGettone()
    {
        return Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
    }
}
