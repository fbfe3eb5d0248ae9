using Zalvoro.V2.Cli;
using Zalvoro.V2.Core;
using Zalvoro.V2.Local;

// --- il punto d'ingresso -------------------------------------------------
//
// `zalvoro`, o `zalvoro --progetto <id>` da dove si vuole: si apre la
// conversazione e si scrive all'agente. Con `zalvoro mcp` gli strumenti del
// progetto si offrono invece come server MCP.

if (args.Length > 0 && args[0] == "mcp")
{
    return await ProgrammaMcp.EseguiAsync(args[1..]);
}

OpzioniAvvio opzioni = Argomenti.Analizza(args);
var terminale = new TerminaleAnsi(colori: opzioni.Colori, forza: opzioni.ColoriForzati);

const string Aiuto =
    "zalvoro — applicazione da terminale di Zalvoro V2\r\n" +
    "\r\n" +
    "  zalvoro [opzioni]\r\n" +
    "\r\n" +
    "  --dati <cartella>        dove tenere registro e progetti (predefinito: %LOCALAPPDATA%\\ZalvoroV2)\r\n" +
    "  --progetti <cartella>    cartella dei progetti, se diversa\r\n" +
    "  --provider <nome>        anthropic | openai | locale | dimostrativo\r\n" +
    "  --modello <nome>         nome del modello presso il fornitore\r\n" +
    "  --chiave <valore>        chiave API (altrimenti ANTHROPIC_API_KEY / OPENAI_API_KEY)\r\n" +
    "  --modello-locale <url>   server del modello in casa (predefinito: http://127.0.0.1:1234/v1)\r\n" +
    "  --progetto <id|nome>     apre subito questo progetto\r\n" +
    "  --intensita <livello>    rapida | normale | approfondita | massima\r\n" +
    "  --portale <url>          il portale per la prova e le licenze (altrimenti ZALVORO_PORTALE,\r\n" +
    "                           poi configurazione.json, poi https://portale.example)\r\n" +
    "  --senza-colore           niente sequenze ANSI\r\n" +
    "  --colore                 colori anche quando l'uscita non è un terminale (per le prove)\r\n" +
    "  --senza-marchio          niente logo all'avvio\r\n" +
    "  --aiuto                  questo testo\r\n" +
    "\r\n" +
    "  zalvoro mcp --progetto <id|nome>   gli strumenti del progetto come server MCP (stdio),\r\n" +
    "                                    per Claude Code: zalvoro mcp --aiuto\r\n" +
    "\r\n" +
    "Dentro la sessione, /aiuto elenca i comandi. Tutto il resto è un messaggio per l'agente.";

if (opzioni.Aiuto)
{
    terminale.Riga(Aiuto);
    return 0;
}

if (opzioni.Errore is not null)
{
    terminale.Riga(opzioni.Errore);
    terminale.Riga("");
    terminale.Riga(Aiuto);
    return 2;
}

string dati = opzioni.Dati
    ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalvoroV2");
string progetti = opzioni.Progetti
    ?? Path.Combine(dati, "progetti");
string provider = string.IsNullOrWhiteSpace(opzioni.Provider) ? "non-configurato" : opzioni.Provider.Trim();
string modello = string.IsNullOrWhiteSpace(opzioni.Modello) ? "non-configurato" : opzioni.Modello.Trim();

using var http = new HttpClient();
IModelProvider motore = Fornitori.Crea(
    provider,
    opzioni.Chiave ?? Fornitori.ChiaveDaAmbiente(provider),
    http: _ => http,
    indirizzoLocale: opzioni.IndirizzoLocale);

string portale = IndirizzoDelPortale.Decidi(opzioni.Portale, IndirizzoDelPortale.CartellaConfigurazione);

using var banco = new Workbench(
    new WorkbenchOptions(dati, progetti, modello, provider, "locale", "locale", null, null, portale, false),
    motore);

using var interruzione = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) =>
{
    if (interruzione.IsCancellationRequested)
    {
        return; // una seconda pressione lascia che l'ambiente termini il programma
    }

    e.Cancel = true;
    interruzione.Cancel();
    terminale.Riga("");
    terminale.Riga("  interruzione richiesta: l'attività si ferma e resta ripresa dal registro.");
};

var chat = new Chat(
    banco,
    terminale,
    new OpzioniChat(opzioni.Progetto, opzioni.Intensita, opzioni.Marchio, !Console.IsInputRedirected));

return await chat.EseguiAsync(interruzione.Token);

namespace Zalvoro.V2.Cli
{
    /// <summary>Le allegazioni con cui si apre zalvoro.</summary>
    /// <param name="Dati">dove tenere registro e progetti (predefinito: <c>%LOCALAPPDATA%\ZalvoroV2</c>).</param>
    /// <param name="Progetti">la cartella dei progetti, se diversa da <c>&lt;dati&gt;\progetti</c>.</param>
    /// <param name="Provider">il fornitore del modello: <c>anthropic</c>, <c>openai</c>, <c>locale</c> o <c>dimostrativo</c>.</param>
    /// <param name="Modello">il nome del modello presso il fornitore.</param>
    /// <param name="Chiave">la chiave API (altrimenti <c>ANTHROPIC_API_KEY</c> / <c>OPENAI_API_KEY</c>).</param>
    /// <param name="IndirizzoLocale">il server che ha in casa il modello (predefinito: <c>http://127.0.0.1:1234/v1</c>).</param>
    /// <param name="Progetto">il progetto da aprire all'avvio, per identificativo o per nome.</param>
    /// <param name="Intensita">quanto ragiona il modello per ogni turno, dove il fornitore lo consente.</param>
    /// <param name="Colori">se colorare l'uscita con le sequenze ANSI. Si colora di suo solo su un terminale.</param>
    /// <param name="ColoriForzati">si colora anche quando l'uscita è trasportata altrove (per le prove).</param>
    /// <param name="Marchio">se mostrare il logo all'avvio.</param>
    /// <param name="Aiuto">chiede il messaggio di aiuto.</param>
    /// <param name="Errore">l'errore di analisi, se c'è.</param>
    /// <param name="Portale">l'indirizzo del portale (altrimenti <c>ZALVORO_PORTALE</c>, poi
    /// <c>configurazione.json</c>, poi il predefinito).</param>
    public sealed record OpzioniAvvio(
        string? Dati = null,
        string? Progetti = null,
        string? Provider = null,
        string? Modello = null,
        string? Chiave = null,
        string? IndirizzoLocale = null,
        string? Progetto = null,
        ModelIntensity? Intensita = null,
        bool Colori = true,
        bool ColoriForzati = false,
        bool Marchio = true,
        bool Aiuto = false,
        string? Errore = null,
        string? Portale = null);
}
