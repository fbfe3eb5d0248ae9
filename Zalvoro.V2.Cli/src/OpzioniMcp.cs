/*
 * Turns the arguments of the "zalvoro mcp" mode into an OpzioniMcp record. It uses the same scheme
 * as Analizza, with immutable copies, the last repeat winning and an early return on help or on
 * the first error. It shares Successivo through the partial Argomenti class. Only ZALVORO_DATI and
 * ZALVORO_PORTALE are read from the environment, so Progetto, Progetti and AttesaAssenso stay null
 * unless given. A smaller option set is accepted, so terminal options such as "--provider" are
 * reported here as unknown.
 */
using System;
using System.Collections.Generic;

namespace Zalvoro.V2.Cli;

/// <summary>
/// Le opzioni di "zalvoro mcp": il progetto su cui lavorano gli strumenti esposti e dove
/// prendere la cartella dati, la stessa del terminale interattivo. L'attesa dell'assenso
/// è limitata a un intervallo fra 5 e 1500 secondi.
/// </summary>
public sealed record OpzioniMcp(string? Dati = null, string? Progetti = null, string? Progetto = null, string? Portale = null, TimeSpan? AttesaAssenso = null, bool Aiuto = false, string? Errore = null);

public static partial class Argomenti
{
    public const string UsoMcp = """
        zalvoro mcp — gli strumenti di un progetto di Zalvoro come server MCP su stdio

          claude mcp add zalvoro -- zalvoro mcp --progetto "<nome o id>"

          --progetto <id|nome>       il progetto su cui lavorano gli strumenti. Si sceglie qui e
                                     non cambia: nessuno strumento accetta un altro progetto
          --dati <cartella>          la cartella dati del terminale (predefinito: %LOCALAPPDATA%\ZalvoroV2)
          --progetti <cartella>      cartella dei progetti, se diversa
          --attesa-assenso <secondi> quanto una chiamata aspetta l'assenso dato nella finestra di
                                     Zalvoro o nel terminale (predefinito 100, da 5 a 1500)
          --portale <url>            come per il terminale
          --aiuto                    questo testo

        Lo standard output è il protocollo: i messaggi per le persone vanno sullo standard error.
        Guida: docs/CLAUDE_CODE.md.
        """;

    /// <summary>
    /// Same loop as Analizza: help returns at once, any error returns the options read so far with
    /// Errore set, and otherwise the last value of each option is kept.
    /// </summary>
    public static OpzioniMcp AnalizzaMcp(IReadOnlyList<string> args)
    {
        var opzioni = new OpzioniMcp(
            Dati: Environment.GetEnvironmentVariable("ZALVORO_DATI"),
            Portale: Environment.GetEnvironmentVariable("ZALVORO_PORTALE"));

        for (var i = 0; i < args.Count; i++)
        {
            var arg = args[i];
            switch (arg)
            {
                case "--aiuto" or "-h" or "/?" or "--help":
                    return opzioni with { Aiuto = true };
                case "--progetto":
                    var progetto = Successivo(args, ref i);
                    if (progetto is null) return opzioni with { Errore = "--progetto richiede un identificativo o un nome." };
                    opzioni = opzioni with { Progetto = progetto };
                    break;
                case "--dati":
                    var dati = Successivo(args, ref i);
                    if (dati is null) return opzioni with { Errore = "--dati richiede una cartella." };
                    opzioni = opzioni with { Dati = dati };
                    break;
                case "--progetti":
                    var progetti = Successivo(args, ref i);
                    if (progetti is null) return opzioni with { Errore = "--progetti richiede una cartella." };
                    opzioni = opzioni with { Progetti = progetti };
                    break;
                case "--portale":
                    var portale = Successivo(args, ref i);
                    if (portale is null) return opzioni with { Errore = "--portale richiede un indirizzo." };
                    opzioni = opzioni with { Portale = portale };
                    break;
                case "--attesa-assenso":
                    var secondi = Successivo(args, ref i);
                    // A missing value, a non-integer, a number too large for int, or a number
                    // outside 5–1500 all give the same error: "4" is rejected, while "5" and
                    // "1500" are accepted.
                    if (secondi is null || !int.TryParse(secondi, out var n) || n is < 5 or > 1500)
                        return opzioni with { Errore = "--attesa-assenso richiede un numero di secondi fra 5 e 1500." };
                    // AttesaAssenso stays null when the option is absent. A given value becomes
                    // whole seconds, so "100" becomes 00:01:40.
                    opzioni = opzioni with { AttesaAssenso = TimeSpan.FromSeconds(n) };
                    break;
                // The message names the mcp mode, so it can be told apart from the terminal
                // parser's error.
                default:
                    return opzioni with { Errore = "Opzione sconosciuta per «zalvoro mcp»: " + arg };
            }
        }
        return opzioni;
    }
}
