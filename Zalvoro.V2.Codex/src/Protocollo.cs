using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Zalvoro.V2.Codex;

/// <summary>
/// Ciò che le righe del protocollo JSON-RPC del servitore hanno in comune: la
/// configurazione JSON con cui si scrivono e si leggono e il riconoscimento del genere di
/// ogni messaggio.
/// </summary>
public static class Protocollo
{
    public enum Genere { Nulla, Richiesta, Notifica, Risposta, Errore }

    /// <summary>La stessa configurazione JSON su ogni riga: nomi in camelCase letti senza badare alle maiuscole, null omessi, caratteri non ASCII non sostituiti, niente rientri.</summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,   // italiano non leggibile altrimenti
        WriteIndented = false,
    };

    /// <summary>Distingue una richiesta (id + metodo), una notifica (solo metodo), un errore (error) e una risposta (result).</summary>
    /// <param name="o">Il messaggio, già in memoria come albero JSON.</param>
    public static Genere Riconosci(JsonObject o)
    {
        bool haMetodo = o.ContainsKey("method");
        bool haId = o.ContainsKey("id") && o["id"] is not null;
        if (haMetodo && haId) return Genere.Richiesta;
        if (haMetodo) return Genere.Notifica;
        if (o.ContainsKey("error")) return Genere.Errore;
        if (o.ContainsKey("result")) return Genere.Risposta;
        return Genere.Nulla;
    }
}

/// <summary>
/// Identificativo di una richiesta: il JSON-RPC lo vuole numero o stringa, non entrambe le
/// cose. Si confronta per valore e si scrive nella stessa forma in cui è stato letto.
/// </summary>
[System.Text.Json.Serialization.JsonConverter(typeof(IdRichiestaConverter))]
public readonly record struct IdRichiesta : IEquatable<IdRichiesta>
{
    private readonly string? _testo;
    private readonly long _numero;
    private IdRichiesta(string? testo, long numero) { _testo = testo; _numero = numero; }

    /// <summary>Identificativo numerico.</summary>
    /// <param name="n">Il numero.</param>
    public static IdRichiesta Da(long n) => new(null, n);

    /// <summary>Identificativo testuale per una richiesta che il motore ha emesso con una stringa.</summary>
    /// <param name="s">Il testo.</param>
    public static IdRichiesta Da(string s) => new(s, 0);
    /// <summary>Vero quando l'id è un numero.</summary>
    public bool ENumero => _testo is null;
    /// <summary>Il numero del id quando è del genere numerico, zero altrimenti.</summary>
    public long Numero => _numero;
    /// <summary>Il testo del id quando è del genere testuale, nullo altrimenti.</summary>
    public string? Testo => _testo;
    /// <summary>La forma testuale dell'id: il testo, oppure il numero in cifre.</summary>
    /// <returns>La rappresentazione testuale.</returns>
    public override string ToString() => _testo ?? _numero.ToString();
}

/// <summary>
/// Lettura dell'id di richiesta per forma: un numero oppure un testo. Scrittura con la
/// stessa forma.
/// </summary>
public sealed class IdRichiestaConverter : System.Text.Json.Serialization.JsonConverter<IdRichiesta>
{
    /// <inheritdoc/>
    public override IdRichiesta Read(ref System.Text.Json.Utf8JsonReader r, Type t,
        System.Text.Json.JsonSerializerOptions o) => r.TokenType switch
    {
        System.Text.Json.JsonTokenType.String => IdRichiesta.Da(r.GetString()!),
        System.Text.Json.JsonTokenType.Number => IdRichiesta.Da(r.GetInt64()),
        var x => throw new System.Text.Json.JsonException($"Identificativo di richiesta inatteso: {x}."),
    };
    /// <inheritdoc/>
    public override void Write(System.Text.Json.Utf8JsonWriter w, IdRichiesta v,
        System.Text.Json.JsonSerializerOptions o)
    {
        if (v.ENumero) w.WriteNumberValue(v.Numero); else w.WriteStringValue(v.Testo);
    }
}

/// <summary>
/// L'errore con cui il motore risponde a una richiesta: codice, messaggio ed eventuali dati.
/// </summary>
public sealed record ErroreProtocollo(long Codice, string Messaggio, JsonNode? Dati)
{
    public override string ToString() => $"{Messaggio} (codice {Codice})";
}
