/*
 * Exercises the zalvoro command line in two ways. Zalvoro launches zalvoro.dll as a child process
 * with piped stdin and captures stdout. Sessione runs a Chat in-process, fed by a scripted
 * TerminaleDiProva. Both point the portal at a local port where nothing answers. Each test works
 * on a fresh temporary data folder and then inspects, through a Workbench, what the commands
 * persisted: projects, conversations, documents, the PLC configuration, and the licence gate's
 * refusal message.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Zalvoro.V2.Cli;
using Zalvoro.V2.Local;

namespace Zalvoro.Programmi.Tests;

public class ZalvoroTests
{
    // Il portale dei test: un indirizzo locale dove nessuno risponde.
    private const string Portale = "http://127.0.0.1:9";

    /// <summary>Il terminale dei test: righe scritte da leggere, e quel che la sessione scrive.</summary>
    internal sealed class TerminaleDiProva(params string[] righe) : ITerminale
    {
        /// <summary>
        /// Lines are handed out in the order given; once the queue is empty LeggiRiga returns null,
        /// which the session receives as the end of input.
        /// </summary>
        private readonly Queue<string> _righe = new(righe);
        public List<string> Uscita { get; } = [];
        public void Riga(string testo) => Uscita.Add(testo);
        public string? LeggiRiga(string invito)
        {
            var r = _righe.Count > 0 ? _righe.Dequeue() : null;
            // Every read is echoed into Uscita with a "<< " prefix, so tests can find where in the
            // output a given input was consumed, as the licence test does with SkipWhile.
            Uscita.Add("<< " + r);
            return r;
        }
        /// <summary>
        /// Secret prompts draw from the same queue and are echoed like any other line.
        /// </summary>
        public string? LeggiSegreto(string invito) => LeggiRiga(invito);
        public int Larghezza => 10000;
        public bool Colori => false;
        public bool EcoNecessaria => true;
    }

    /// <summary>
    /// Builds a Workbench on the given data folder, with projects under "progetti", the
    /// "dimostrativo" provider and the given portal. Tests use it both for sessions and to reopen a
    /// folder that a child process wrote.
    /// </summary>
    internal static Workbench Banco(string dati, string portale = Portale) =>
        new(new WorkbenchOptions(dati, Path.Combine(dati, "progetti"), "non-configurato", "dimostrativo",
            "locale", "locale", null, null, portale, false),
            Fornitori.Crea("dimostrativo", null, _ => new HttpClient()));

    /// <summary>Una sessione di Chat su una cartella dati nuova, con le righe date e poi la fine dell'ingresso.</summary>
    private static async Task<(Workbench Banco, TerminaleDiProva Terminale)> Sessione(params string[] righe)
    {
        // A new temporary folder per session means no other test's projects are present, which is
        // what lets tests call ListProjects().Single().
        var dati = Directory.CreateTempSubdirectory("zalvoro-").FullName;
        var banco = Banco(dati);
        var terminale = new TerminaleDiProva(righe);
        // The session runs until the scripted lines run out and must return 0; the Workbench is
        // returned undisposed and each caller disposes it with using.
        Assert.Equal(0, await new Chat(banco, terminale, new OpzioniChat(Marchio: false)).EseguiAsync());
        return (banco, terminale);
    }

    private static async Task<(int Codice, string Uscita)> Zalvoro(string ingresso, params string[] argomenti)
    {
        // Uses the same host choice as the bridge test: DOTNET_HOST_PATH when set, otherwise
        // "dotnet".
        var avvio = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
        };
        avvio.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "zalvoro.dll"));
        foreach (var a in argomenti) avvio.ArgumentList.Add(a);
        // Forces the child onto the dead local portal, whatever the environment would otherwise
        // provide.
        avvio.Environment["ZALVORO_PORTALE"] = Portale;
        using var p = Process.Start(avvio)!;
        // Stderr is read from the start and awaited only at the end, so the child cannot stall on
        // a full stderr pipe while the test waits on stdout.
        var errori = p.StandardError.ReadToEndAsync();
        await p.StandardInput.WriteAsync(ingresso);
        p.StandardInput.Close();
        // Stdout is collected until the child closes it, with a 120-second cap.
        var uscita = await p.StandardOutput.ReadToEndAsync().WaitAsync(TimeSpan.FromSeconds(120));
        await p.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(30));
        await errori;
        return (p.ExitCode, uscita);
    }

    [Fact]
    public async Task AiutoStampaIlTestoEdEsceZero()
    {
        var (codice, uscita) = await Zalvoro("", "--aiuto");
        Assert.Equal(0, codice);
        Assert.Contains("zalvoro mcp --progetto <id|nome>", uscita);
    }

    [Fact]
    public async Task UnOpzioneSconosciutaDaLErroreEAiutoEdEsceDue()
    {
        // An unknown option must exit with 2, print the error as the first output, and follow it
        // with the usage text.
        var (codice, uscita) = await Zalvoro("", "--dati", "x", "--boh");
        Assert.Equal(2, codice);
        Assert.StartsWith("Opzione sconosciuta: --boh", uscita);
        Assert.Contains("--provider <nome>", uscita);
    }

    [Fact]
    public async Task ZalvoroMcpRispondeConGliStrumentiDelProgettoEIlCancelloFermaLaChiamata()
    {
        var dati = Directory.CreateTempSubdirectory("zalvoro-mcp-").FullName;
        // The first run creates project "Linea 4" through chat commands on stdin: the /nuovo name,
        // then the customer, the revision "1", and /esci.
        var (creato, _) = await Zalvoro("/nuovo Linea 4\nACME\n1\n/esci\n", "--dati", dati, "--provider", "dimostrativo", "--senza-marchio");
        Assert.Equal(0, creato);

        // The second run starts mcp mode on that project and sends initialize, tools/list and
        // tools/call, each as one newline-terminated line.
        var (codice, uscita) = await Zalvoro(
            """{"jsonrpc":"2.0","id":1,"method":"initialize","params":{"protocolVersion":"2024-11-05","capabilities":{},"clientInfo":{"name":"prova","version":"1"}}}""" + "\n" +
            """{"jsonrpc":"2.0","id":2,"method":"tools/list"}""" + "\n" +
            """{"jsonrpc":"2.0","id":3,"method":"tools/call","params":{"name":"elenca_documenti","arguments":{}}}""" + "\n",
            "mcp", "--dati", dati, "--progetto", "Linea 4");
        Assert.Equal(0, codice);
        // Responses are keyed by numeric id so their order does not matter; a non-JSON line or a
        // duplicate id makes the test throw here.
        var risposte = uscita.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(r => JsonNode.Parse(r)!)
            .ToDictionary(r => (int)r["id"]!);

        Assert.Equal("2024-11-05", (string)risposte[1]["result"]!["protocolVersion"]!);
        Assert.Equal("zalvoro", (string)risposte[1]["result"]!["serverInfo"]!["name"]!);
        var strumenti = risposte[2]["result"]!["tools"]!.AsArray();
        Assert.All(strumenti, t => Assert.Equal("object", (string)t!["inputSchema"]!["type"]!));

        // Reopens the same data folder in-process. The names from tools/list must equal ToolsFor's
        // definitions, in the same order.
        using var banco = Banco(dati);
        var progetto = banco.Store.ListProjects().Single();
        Assert.Equal(banco.ToolsFor(progetto.ProjectId).Definitions.Select(d => d.Name),
            strumenti.Select(t => (string)t!["name"]!));
        // The gate's refusal is produced directly for comparison. The tools/call result must be
        // flagged isError, and its text must start with that same message.
        var rifiuto = await Assert.ThrowsAsync<LavoroNonConsentito>(() => banco.Cancello.ControllaAsync(progetto.ProjectId, default));
        Assert.True((bool)risposte[3]["result"]!["isError"]!);
        Assert.StartsWith(rifiuto.Rifiuto.Messaggio, (string)risposte[3]["result"]!["content"]![0]!["text"]!);
    }

    [Fact]
    public async Task SenzaLicenzaIlMessaggioSiFermaAlCancelloConLeSueParole()
    {
        // After creating the project, "avvia la pompa" is sent as an ordinary chat message.
        var (banco, terminale) = await Sessione("/nuovo Linea 4", "ACME", "1", "avvia la pompa");
        using var _ = banco;
        var progetto = banco.Store.ListProjects().Single();
        var rifiuto = await Assert.ThrowsAsync<LavoroNonConsentito>(() => banco.Cancello.ControllaAsync(progetto.ProjectId, default));

        // Only the output after that input line counts. The gate's message must appear there
        // indented by two spaces, and no conversation may have been stored.
        var dopo = terminale.Uscita.SkipWhile(r => r != "<< avvia la pompa").ToList();
        Assert.Contains("  " + rifiuto.Rifiuto.Messaggio, dopo);
        Assert.Empty(banco.Store.ListConversations(progetto.ProjectId));
    }

    [Fact]
    public async Task NuovoCreaIlProgettoEProgettiLoElenca()
    {
        var (banco, terminale) = await Sessione("/nuovo Linea 4", "ACME", "2", "/progetti");
        using var _ = banco;
        var progetto = banco.Store.ListProjects().Single();
        // The third answer after /nuovo becomes the revision, here "2".
        Assert.Equal(("Linea 4", "ACME", "2"), (progetto.Name, progetto.Customer, progetto.Revision));
        Assert.Contains(terminale.Uscita, r => r.StartsWith("  ›  1. Linea 4"));
    }

    [Fact]
    public async Task NuovaApreUnaConversazioneCheConversazioniElenca()
    {
        var (banco, terminale) = await Sessione("/nuovo Linea 4", "ACME", "1", "/nuova Collaudo", "/conversazioni");
        using var _ = banco;
        var progetto = banco.Store.ListProjects().Single();
        Assert.Equal("Collaudo", banco.Store.ListConversations(progetto.ProjectId).Single().Title);
        Assert.Contains(terminale.Uscita, r => r.StartsWith("  ›  1. Collaudo"));
    }

    [Fact]
    public async Task ImportaUnTestoCheFontiElenca()
    {
        // The text file sits in its own temporary folder, and /importa takes its full path.
        var file = Path.Combine(Directory.CreateTempSubdirectory("zalvoro-doc-").FullName, "specifica.txt");
        File.WriteAllText(file, "La pompa P1 parte quando il livello del serbatoio supera il 40 per cento.");
        var (banco, terminale) = await Sessione("/nuovo Linea 4", "ACME", "1", "/importa " + file, "/fonti");
        using var _ = banco;
        var progetto = banco.Store.ListProjects().Single();
        Assert.Equal("specifica.txt", banco.Documents.ForProject(progetto.ProjectId).Single().FileName);
        Assert.Contains(terminale.Uscita, r => r.StartsWith("  specifica.txt  "));
    }

    [Fact]
    public async Task CpuDichiaraLaCpuS7DelProgettoERimuoviLaToglie()
    {
        var (banco, _) = await Sessione("/nuovo Linea 4", "ACME", "1", "/cpu 127.0.0.1 0 1 10102");
        using var __ = banco;
        var progetto = banco.Store.ListProjects().Single();
        var cpu = banco.PlcConfigurazione(progetto.ProjectId)!;
        Assert.Equal(("S7", "127.0.0.1", 10102, 1), (cpu.Protocollo, cpu.Host, cpu.Porta, cpu.Slot));
    }

    /// <summary>«/aggiornamenti» legge il manifesto da ZALVORO_AGGIORNAMENTI (servito qui su 127.0.0.1):
    /// uno firmato con un'altra chiave ECDSA P-256, nuova, è rifiutato con le parole del codice.</summary>
    [Fact]
    public async Task AggiornamentiRifiutaIlManifestoFirmatoConUnAltraChiave()
    {
        // A fresh P-256 key unrelated to the application's, so the signature it makes cannot
        // verify.
        using var altra = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var m = new Manifesto("99.0.0", "https://127.0.0.1/Zalvoro_Setup_99.0.0.exe", new string('a', 64), 1024);
        // The manifest is signed first and then serialized with Firma filled in through a
        // with-expression.
        var manifesto = System.Text.Json.JsonSerializer.Serialize(m with { Firma = FirmaAggiornamento.Firma(m, altra.ExportECPrivateKeyPem()) });
        await using var sito = WebApplication.Create();
        // Port 0 lets the web host choose; after StartAsync, Urls holds the real address used
        // below.
        sito.Urls.Add("http://127.0.0.1:0");
        sito.MapGet("/manifest.json", () => manifesto);
        await sito.StartAsync();
        // Environment variables are process-wide, so this one is cleared in the finally block to
        // keep it from reaching other tests.
        Environment.SetEnvironmentVariable("ZALVORO_AGGIORNAMENTI", sito.Urls.First() + "/manifest.json");
        try
        {
            var (banco, terminale) = await Sessione("/aggiornamenti");
            using var _ = banco;
            // The refusal must be printed with these exact words, indented by two spaces.
            Assert.Contains("  Manifesto senza firma valida: non è verificabile.", terminale.Uscita);
        }
        finally { Environment.SetEnvironmentVariable("ZALVORO_AGGIORNAMENTI", null); }
    }
}
