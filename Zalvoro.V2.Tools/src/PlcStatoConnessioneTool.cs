namespace Zalvoro.V2.Tools;

using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Zalvoro.V2.Core;
using Zalvoro.V2.Drivers;
using Zalvoro.V2.Sorgenti;

/// <summary>
/// Configurazione persistente della comunicazione PLC per il progetto.
///
/// La famiglia è un'etichetta fornita dall'operatore; il protocollo decide il
/// driver; il bersaglio costruisce l'endpoint. Non si apre alcuna connessione
/// né si legge il campo.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record ConfigurazionePlc(
    string Protocollo, string Famiglia, string Host, int Porta,
    int Rack = 0, int Slot = 0, int FreschezzaSecondi = 5,
    Dictionary<string, string>? Opzioni = null, Dictionary<string, string>? Parametri = null)
{
    /// <summary>Disciplina i valori immessi prima che alzino un bersaglio: il
    /// protocollo va canonicalizzato con <see cref="Protocolli.Normalizza"/>,
    /// non confrontato così com'è. Rack e Slot appartengono al solo S7;
    /// FreschezzaSecondi resta nei bordi tecnici.</summary>
    public ConfigurazionePlc Controllata()
    {
        var canonico = Protocolli.Normalizza(Protocollo)
            ?? throw new ArgumentException(FabbricaDriver.NonImplementato(Protocollo ?? ""));
        if (!DriverRegistry.Implementato(DriverRegistry.Find(canonico)))
            throw new ArgumentException(FabbricaDriver.NonImplementato(canonico));

        if (FreschezzaSecondi is < 1 or > 3600)
            throw new ArgumentException("Freschezza fuori intervallo (1..3600 s).");
        if ((Famiglia ?? "").Length > 120 ||
            (Famiglia ?? "").Any(char.IsControl))
            throw new ArgumentException("Famiglia PLC non valida.");

        if (canonico == "S7")
            ProvaComunicazioneS7.Controlla(Host, Rack, Slot, Porta);
        else if (Rack != 0 || Slot != 0)
            throw new ArgumentException("Rack e slot si usano soltanto con S7.");

        // OPC UA usa l'URL endpoint nei parametri: un host separato confonderebbe
        // la destinazione.
        if (canonico == "OpcUa" && !string.IsNullOrWhiteSpace(Host))
            throw new ArgumentException("OPC UA usa soltanto l'URL endpoint nei parametri, non un host separato.");

        if (canonico != "OpcUa" &&
            (string.IsNullOrWhiteSpace(Host) || Host.Length > 253 ||
             Uri.CheckHostName(Host) == UriHostNameType.Unknown))
            throw new ArgumentException("Inserisci un indirizzo IP o un nome host valido.");

        var risultato = this with
        {
            Protocollo = canonico,
            Famiglia = (Famiglia ?? "").Trim(),
            Host = (Host ?? "").Trim(),
            Opzioni  = Opzioni  is null ? null : new(Opzioni),
            Parametri = Parametri is null ? null : new(Parametri),
        };
        var bersaglio = risultato.Bersaglio();
        if (!bersaglio.Valido) throw new ArgumentException(string.Join(" ", bersaglio.Errori));
        return risultato;
    }

    /// <summary>Endpoint/target calcolati dalla configurazione (host, porta, slot/rack, parametri).</summary>
    public EsitoBersaglio Bersaglio() =>
        Bersagli.Costruisci(Protocollo, Host, Porta, Rack, Slot, Opzioni, Parametri);

    [JsonIgnore]
    public string Impronta =>
        Fingerprint.Of(System.Text.Json.JsonSerializer.Serialize(this));
}

/// <summary>Stato connessione PLC: legge la configurazione persistente senza aprire connessioni né leggere il campo.</summary>
public sealed class PlcStatoConnessioneTool : IToolHandler
{
    private readonly Func<string, ConfigurazionePlc?> configurazione;

    public PlcStatoConnessioneTool(Func<string, ConfigurazionePlc?> configurazione)
    {
        this.configurazione = configurazione;
        Definition = new("plc_stato_connessione",
            "Legge la configurazione PLC / Comunicazione persistente: famiglia, protocollo, destinazione e limiti del driver. Non apre connessioni né legge il campo.",
            EffectClass.ReadOnlyAnalysis, Array.Empty<ToolParameter>());
    }
    public ToolDefinition Definition { get; }
    public string TargetFingerprint(Project p, JsonElement a) => "";
    public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        var configurazionePlc = configurazione(ctx.Project.ProjectId);
        return Task.FromResult(ToolResult.Success(new
        {
            configurato = configurazionePlc is not null,
            configurazione_salvata = configurazionePlc,
            driver = configurazionePlc is null ? null : DriverRegistry.Find(configurazionePlc.Protocollo),
            stato_certezza = "Configurazione dichiarata, non prova di collegamento o stato fisico.",
        }));
    }
}
