/*
 * Runs the MCP server mode of the executable. It parses the options, prints the usage text to
 * standard error and stops when help is requested or an option is invalid. Otherwise it resolves
 * the data folder, projects folder, approval wait and portal address, and builds a Workbench whose
 * provider settings are placeholder strings. It links Ctrl+C to a cancellation token, then gives
 * standard input and output to ServerMcp, whose result becomes the exit code.
 */
using Zalvoro.V2.Local;

namespace Zalvoro.V2.Cli;

/// <summary>
/// Avvia il server MCP come comando <c>zalvoro mcp</c>: lo stesso eseguibile del terminale, su
/// standard input e output al posto della tastiera. Lo usa Claude Code per registrare gli strumenti
/// di Zalvoro.
/// </summary>
public static class ProgrammaMcp
{
    /// <summary>
    /// Returns 0 after help, 2 after an option error, and otherwise whatever the server returns.
    /// </summary>
    public static async Task<int> EseguiAsync(string[] args)
    {
        var opzioni = Argomenti.AnalizzaMcp(args);
        // Lo standard output è il canale del protocollo: le parole per le persone vanno sullo
        // standard error, anche lì scritte da subito.
        var avviso = Console.IsErrorRedirected
            ? new StreamWriter(Console.OpenStandardError(), new System.Text.UTF8Encoding(false)) { AutoFlush = true }
            : Console.Error;

        // Help is checked before the error, so when both are set the usage text is printed and the
        // exit code is 0.
        if (opzioni.Aiuto)
        {
            await avviso.WriteLineAsync("""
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
            """);
            return 0;
        }
        // Prints the error, a blank line and the same usage text, then exits with 2 without
        // building anything.
        if (opzioni.Errore is not null)
        {
            await avviso.WriteLineAsync(opzioni.Errore);
            await avviso.WriteLineAsync();
            await avviso.WriteLineAsync("""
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
            """);
            return 2;
        }

        // Without --dati, the data folder is ZalvoroV2 under the local application data folder.
        var dati = opzioni.Dati ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalvoroV2");
        // The projects folder defaults inside the data folder, so --dati alone moves both.
        var progetti = opzioni.Progetti ?? Path.Combine(dati, "progetti");
        // A missing value falls back to ServerMcp.AttesaPredefinita; no range check is done here.
        var attesaPrima = opzioni.AttesaAssenso ?? ServerMcp.AttesaPredefinita;
        var portale = IndirizzoDelPortale.Decidi(opzioni.Portale, IndirizzoDelPortale.CartellaConfigurazione);

        // One HttpClient serves every request. The factory passed to Fornitori.Crea ignores its
        // argument and returns this client, which stays alive until the server returns.
        using var client = new HttpClient();
        using var opificio = new Workbench(
            new WorkbenchOptions(dati, progetti, "non-configurato", "non-configurato",
                "locale", "locale", null, null, portale, false),
            Fornitori.Crea("non-configurato", null, _ => client, null),
            null, null);

        using var interruzione = new CancellationTokenSource();
        // The first Ctrl+C sets e.Cancel, so the process stays alive while the token stops the
        // server.
        Console.CancelKeyPress += (_, e) =>
        {
            // A second Ctrl+C returns without setting e.Cancel, so the default termination goes
            // ahead.
            if (interruzione.IsCancellationRequested) return;
            e.Cancel = true;
            interruzione.Cancel();
        };

        // The startup line goes to standard error and says whether a project was given, since an
        // empty --progetto is accepted here.
        await avviso.WriteLineAsync($"Zalvoro {Workbench.Versione} · server MCP · dati {dati}" +
                                    (string.IsNullOrWhiteSpace(opzioni.Progetto) ? " · nessun progetto indicato" : $" · progetto «{opzioni.Progetto}»"));
        // The server reads requests from standard input and writes replies to standard output,
        // stopping when interruzione is cancelled.
        return await new ServerMcp(opificio, new OpzioniServerMcp(
            opzioni.Progetto, attesaPrima, null, avviso, null, null)).EseguiAsync(
            Console.OpenStandardInput(), Console.OpenStandardOutput(), interruzione.Token);
    }
}
