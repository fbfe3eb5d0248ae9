using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Zalvoro.V2.Codex;

/// <summary>Messaggio letto dal client-server: richiesta, risposta o notifica.</summary>
/// <param name="Genere">Classificazione secondo la forma del messaggio.</param>
/// <param name="Id">Id della richiesta; assente negli avvisi.</param>
/// <param name="Metodo">Metodo delle richieste e delle notifiche in arrivo.</param>
/// <param name="Params">Parametri, non reinterpretati.</param>
/// <param name="Risultato">Risultato della risposta riuscita.</param>
/// <param name="Errore">Errore della risposta fallita.</param>
public sealed record MessaggioInArrivo(Protocollo.Genere Genere, IdRichiesta? Id, string? Metodo, JsonNode? Params, JsonNode? Risultato, ErroreProtocollo? Errore)
{
    /// <summary>Legge una riga del flusso: null per riga vuota o illeggibile.</summary>
    public static MessaggioInArrivo? Leggi(string riga)
    {
        if (string.IsNullOrWhiteSpace(riga))
            return null;
        JsonNode? nodo;
        try
        {
            nodo = JsonNode.Parse(riga);
        }
        catch (JsonException)
        {
            return null;
        }
        if (nodo is not JsonObject oggetto)
            return null;
        Protocollo.Genere genere = Protocollo.Riconosci(oggetto);
        if (genere == Protocollo.Genere.Nulla)
            return null;
        IdRichiesta? id = null;
        if (oggetto["id"] is JsonValue valoreId)
        {
            if (valoreId.TryGetValue<long>(out long numero))
                id = IdRichiesta.Da(numero);
            else if (valoreId.TryGetValue<string>(out string? testo))
                id = IdRichiesta.Da(testo);
        }
        try
        {
            ErroreProtocollo? errore = null;
            if (oggetto["error"] is JsonObject oggettoErrore)
                errore = new ErroreProtocollo(
                    oggettoErrore["code"]?.GetValue<long>() ?? 0,
                    oggettoErrore["message"]?.GetValue<string>() ?? "errore senza messaggio",
                    oggettoErrore["data"]);
            return new MessaggioInArrivo(genere, id, oggetto["method"]?.GetValue<string>(), oggetto["params"], oggetto["result"], errore);
        }
        catch (Exception eccezione) when (eccezione is InvalidOperationException or FormatException)
        {
            return null;
        }
    }
}

/// <summary>Configurazione di un provider Codex reso compatibile via Codex Proxy.</summary>
/// <remarks>
/// Non contiene mai una credenziale, ma nomi di variabili e scelte di configurazione non segreti.
/// Vedi D-V2-6 e D-V2-7.
/// </remarks>
/// <param name="Id">Identificativo nel file di configurazione.</param>
/// <param name="Endpoint">Base URL OpenAI compatibile.</param>
/// <param name="VariabileChiave">Nome della variabile d'ambiente con la chiave, vuota se assente.</param>
/// <param name="IntestazioniDaAmbiente">Intestazioni il cui valore deriva da una variabile.</param>
/// <param name="Sforzi">Impegni di calcolo dichiarati.</param>
/// <param name="ContextWindow">Finestra di contesto in token, se nota.</param>
/// <param name="StreamIdleTimeoutMs">Timeout di inattività dello stream, se definito.</param>
public sealed record ProviderCodex(
    string Id,
    string Endpoint,
    string VariabileChiave,
    IReadOnlyDictionary<string, string>? IntestazioniDaAmbiente = null,
    IReadOnlyList<string>? Sforzi = null,
    int? ContextWindow = null,
    int? StreamIdleTimeoutMs = null)
{
    /// <summary>Compone il file di configurazione TOML che Codex legge da <c>CODEX_HOME</c>.</summary>
    public string Configurazione(string modello)
    {
        if (ContextWindow is <= 0)
            throw new ArgumentOutOfRangeException(nameof(ContextWindow));
        if (StreamIdleTimeoutMs is <= 0)
            throw new ArgumentOutOfRangeException(nameof(StreamIdleTimeoutMs));
        var testo = new StringBuilder();
        testo.AppendLine("# Generato da Zalvoro; le credenziali arrivano solo nell'ambiente del processo.");
        testo.AppendLine($"model = {CasaCodex.Toml(modello)}");
        testo.AppendLine($"model_provider = {CasaCodex.Toml(Id)}");
        testo.AppendLine("web_search = \"disabled\"");
        if (ContextWindow is int finestra)
            testo.AppendLine($"model_context_window = {finestra}");
        testo.AppendLine($"[model_providers.{CasaCodex.Toml(Id)}]");
        testo.AppendLine($"name = {CasaCodex.Toml(Id)}");
        testo.AppendLine($"base_url = {CasaCodex.Toml(Endpoint)}");
        testo.AppendLine("wire_api = \"responses\"");
        testo.AppendLine("requires_openai_auth = false");
        testo.AppendLine("supports_websockets = false");
        testo.AppendLine("request_max_retries = 0");
        testo.AppendLine("stream_max_retries = 0");
        if (StreamIdleTimeoutMs is int timeout)
            testo.AppendLine($"stream_idle_timeout_ms = {timeout}");
        if (VariabileChiave.Length > 0)
            testo.AppendLine($"env_key = {CasaCodex.Toml(VariabileChiave)}");
        if (IntestazioniDaAmbiente is { Count: > 0 })
        {
            testo.AppendLine($"[model_providers.{CasaCodex.Toml(Id)}.env_http_headers]");
            foreach ((string intestazione, string origine) in IntestazioniDaAmbiente)
                testo.AppendLine($"{CasaCodex.Toml(intestazione)} = {CasaCodex.Toml(origine)}");
        }
        return testo.ToString();
    }
}

/// <summary>Dove e se Codex è disponibile: mai un si/no secco.</summary>
/// <param name="Pronto">Vero se è stato trovato un eseguibile utilizzabile.</param>
/// <param name="Eseguibile">Percorso dell'eseguibile.</param>
/// <param name="Versione">Testo di versione.</param>
/// <param name="Provenienza">Come è stato trovato: ambiente o PATH.</param>
/// <param name="Motivo">Spiegazione leggibile, vuota se pronto.</param>
public sealed record EsitoScoperta(bool Pronto, string Eseguibile, string Versione, string Provenienza, string Motivo)
{
    /// <summary>Esito di indisponibilità con motivo leggibile.</summary>
    public static EsitoScoperta Assente(string motivo) => new(false, "", "", "", motivo);
}
