/*
 * Turns the terminal app's command-line arguments into an OpzioniAvvio record, starting from
 * values in environment variables and applying each option in order, so a later repeat overrides
 * an earlier one. Each step replaces the immutable record with a copy made by `with`. Options that
 * take a value read it through Successivo, which also moves the loop index past that value.
 * Parsing stops at the first help flag or the first error, and returns the options gathered up to
 * that point.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Cli;

public static partial class Argomenti
{
    /// <summary>
    /// Raw string literal: the closing delimiter's column sets how much leading indentation is
    /// removed from every line.
    /// </summary>
    public const string Uso = """
        zalvoro — applicazione da terminale di Zalvoro V2

          zalvoro [opzioni]

          --dati <cartella>        dove tenere registro e progetti (predefinito: %LOCALAPPDATA%\ZalvoroV2)
          --progetti <cartella>    cartella dei progetti, se diversa
          --provider <nome>        anthropic | openai | locale | dimostrativo
          --modello <nome>         nome del modello presso il fornitore
          --chiave <valore>        chiave API (altrimenti ANTHROPIC_API_KEY / OPENAI_API_KEY)
          --modello-locale <url>   server del modello in casa (predefinito: http://127.0.0.1:1234/v1)
          --progetto <id|nome>     apre subito questo progetto
          --intensita <livello>    rapida | normale | approfondita | massima
          --portale <url>          il portale per la prova e le licenze (altrimenti ZALVORO_PORTALE,
                                   poi configurazione.json, poi https://portale.example)
          --senza-colore           niente sequenze ANSI
          --colore                 colori anche quando l'uscita non è un terminale (per le prove)
          --senza-marchio          niente logo all'avvio
          --aiuto                  questo testo

          zalvoro mcp --progetto <id|nome>   gli strumenti del progetto come server MCP (stdio),
                                            per Claude Code: zalvoro mcp --aiuto

        Dentro la sessione, /aiuto elenca i comandi. Tutto il resto è un messaggio per l'agente.
        """;

    /// <summary>
    /// Legge gli argomenti rispettando l'ordine in cui sono dati: se un'opzione si ripete,
    /// vale l'ultima. Le variabili d'ambiente fanno da valori iniziali, così l'opzione
    /// esplicita prevale.
    /// </summary>
    public static OpzioniAvvio Analizza(IReadOnlyList<string> args)
    {
        // ZALVORO_DATI, ZALVORO_PROVIDER, ZALVORO_MODELLO and ZALVORO_PORTALE give the starting
        // values, so ZALVORO_PROVIDER=openai followed by "--provider locale" ends with "locale".
        // Marchio starts true, and every other field keeps the record's default until an option
        // sets it.
        var opzioni = new OpzioniAvvio(
            Dati: Environment.GetEnvironmentVariable("ZALVORO_DATI"),
            Provider: Environment.GetEnvironmentVariable("ZALVORO_PROVIDER"),
            Modello: Environment.GetEnvironmentVariable("ZALVORO_MODELLO"),
            Marchio: true,
            Portale: Environment.GetEnvironmentVariable("ZALVORO_PORTALE"));

        for (var i = 0; i < args.Count; i++)
        {
            var arg = args[i];
            switch (arg)
            {
                // Returns at once without reading the rest: "--aiuto --boh" yields Aiuto with no
                // Errore, while "--boh --aiuto" stops at the unknown option first.
                case "--aiuto" or "-h" or "/?" or "--help":
                    return opzioni with { Aiuto = true };

                // Both colour flags set both colour fields, so only the last of them counts:
                // "--colore --senza-colore" leaves Colori and ColoriForzati false.
                case "--senza-colore":
                    opzioni = opzioni with { Colori = false, ColoriForzati = false };
                    break;
                case "--colore":
                    opzioni = opzioni with { Colori = true, ColoriForzati = true };
                    break;
                case "--senza-marchio":
                    opzioni = opzioni with { Marchio = false };
                    break;

                case "--dati":
                    // Successivo advances i past the value, so the loop's own i++ moves on to the
                    // option after it.
                    var dati = Successivo(args, ref i);
                    if (dati is null) return opzioni with { Errore = "--dati richiede una cartella." };
                    opzioni = opzioni with { Dati = dati };
                    break;
                case "--progetti":
                    var progetti = Successivo(args, ref i);
                    if (progetti is null) return opzioni with { Errore = "--progetti richiede una cartella." };
                    opzioni = opzioni with { Progetti = progetti };
                    break;
                case "--provider":
                    var provider = Successivo(args, ref i);
                    if (provider is null) return opzioni with { Errore = "--provider richiede un nome." };
                    opzioni = opzioni with { Provider = provider };
                    break;
                case "--modello":
                    var modello = Successivo(args, ref i);
                    if (modello is null) return opzioni with { Errore = "--modello richiede un nome." };
                    opzioni = opzioni with { Modello = modello };
                    break;
                case "--chiave":
                    var chiave = Successivo(args, ref i);
                    if (chiave is null) return opzioni with { Errore = "--chiave richiede un valore." };
                    opzioni = opzioni with { Chiave = chiave };
                    break;
                case "--modello-locale":
                    var locale = Successivo(args, ref i);
                    if (locale is null) return opzioni with { Errore = "--modello-locale richiede un indirizzo." };
                    opzioni = opzioni with { IndirizzoLocale = locale };
                    break;
                case "--portale":
                    var portale = Successivo(args, ref i);
                    if (portale is null) return opzioni with { Errore = "--portale richiede un indirizzo." };
                    opzioni = opzioni with { Portale = portale };
                    break;
                case "--progetto":
                    var progetto = Successivo(args, ref i);
                    if (progetto is null) return opzioni with { Errore = "--progetto richiede un identificativo o un nome." };
                    opzioni = opzioni with { Progetto = progetto };
                    break;
                // Both the plain and the accented spelling are accepted.
                case "--intensita" or "--intensità":
                    var livello = Successivo(args, ref i);
                    if (livello is null) return opzioni with { Errore = "--intensita richiede un livello." };
                    // The error message lists every value of Intensities.Tutte in lower case.
                    if (!Intensities.TryParse(livello, out var trovata))
                        return opzioni with { Errore = $"Intensità «{livello}» non riconosciuta. Ammesse: {string.Join(", ", Intensities.Tutte.Select(x => x.ToString().ToLowerInvariant()))}." };
                    opzioni = opzioni with { Intensita = trovata };
                    break;

                // There are no positional arguments: any token that is not a known option,
                // including a bare word, ends parsing with an error.
                default:
                    return opzioni with { Errore = "Opzione sconosciuta: " + arg };
            }
        }
        return opzioni;
    }

    /// <summary>
    /// Pre-increments i and returns the next argument, or returns null and leaves i unchanged when
    /// none is left. It does not check for a leading "--", so "--modello --colore" sets Modello to
    /// "--colore".
    /// </summary>
    private static string? Successivo(IReadOnlyList<string> args, ref int i)
        => i + 1 < args.Count ? args[++i] : null;
}
