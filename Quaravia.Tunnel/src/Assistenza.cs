using System.IO.Pipes;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Quaravia.Tunnel;

/// <summary>
/// Un evento visto dal postale: dove va, quando, che cosa fa, quanto ne e' passato.
/// </summary>
public sealed record EventoAssistenza(
    DateTimeOffset Quando,
    TipoEventoAssistenza Tipo,
    string Testo,
    string? Tecnico = null,
    uint? Flusso = null,
    int? Bersaglio = null,
    long? ByteVersoBersaglio = null,
    long? ByteDalBersaglio = null,
    IReadOnlyDictionary<string, long>? Contatori = null);

/// <summary>
/// Gli eventi di una corsa, tenuti in memoria nell'ordine in cui arrivano.
/// </summary>
public sealed class GiornaleInMemoria : IGiornaleAssistenza
{
    private readonly List<EventoAssistenza> _eventi = [];

    public void Registra(EventoAssistenza evento) { lock (_eventi) { _eventi.Add(evento); } }

    public IReadOnlyList<EventoAssistenza> Eventi { get { lock (_eventi) { return [.. _eventi]; } } }
}

/// <summary>
/// L'identita' di questo computer tra le corse: una chiave P-256 che si puo'
/// salvare e ricaricare.
/// </summary>
public sealed class ChiaveIdentita : IDisposable
{
    private readonly System.Security.Cryptography.ECDsa _k;

    private ChiaveIdentita(System.Security.Cryptography.ECDsa k) { _k = k; Pubblica = k.ExportSubjectPublicKeyInfo(); Impronta = IdentitaAssistenza.Impronta(Pubblica); }

    public byte[] Pubblica { get; }
    public string Impronta { get; }

    public static ChiaveIdentita Nuova() => new(System.Security.Cryptography.ECDsa.Create(System.Security.Cryptography.ECCurve.NamedCurves.nistP256));

    public static ChiaveIdentita DaPkcs8(ReadOnlySpan<byte> pkcs8)
    {
        var k = System.Security.Cryptography.ECDsa.Create();
        try { k.ImportPkcs8PrivateKey(pkcs8, out _); if (!IdentitaAssistenza.EP256(k)) throw new System.Security.Cryptography.CryptographicException("la chiave d'identita' non e' una chiave P-256"); return new ChiaveIdentita(k); }
        catch { k.Dispose(); throw; }
    }

    public byte[] Pkcs8() => _k.ExportPkcs8PrivateKey();
    public byte[] Firma(ReadOnlySpan<byte> dati) => _k.SignData(dati, System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.DSASignatureFormat.IeeeP1363FixedFieldConcatenation);

    public void Dispose() => _k.Dispose();
}

/// <summary>
/// Chi era al banco questa sera: la chiave di questo computer, a chi appartiene,
/// come ha entrato, firmata da quella stessa chiave sul trascritto della sua sessione.
/// </summary>
public sealed record DichiarazioneIdentita(
    [property: JsonPropertyName("chiave")] string Chiave,
    [property: JsonPropertyName("conto")] string Conto,
    [property: JsonPropertyName("modo")] string Modo,
    [property: JsonPropertyName("firma")] string Firma,
    [property: JsonPropertyName("postazione")] string? Postazione = null)
{
    private static readonly JsonSerializerOptions Opzioni = new(JsonSerializerDefaults.Web);

    public byte[] InJson() => JsonSerializer.SerializeToUtf8Bytes(this, Opzioni);

    public static DichiarazioneIdentita? DaJson(ReadOnlySpan<byte> json)
    { try { return JsonSerializer.Deserialize<DichiarazioneIdentita>(json, Opzioni); } catch (JsonException) { return null; } }

    /// <summary>Firma il trascritto con questa chiave e ci allega chi e' seduto al banco.</summary>
    public static DichiarazioneIdentita Firmata(ChiaveIdentita chiave, ReadOnlySpan<byte> trascritto, string conto, string modo, string postazione = "sportello-con-codice")
        => new(Convert.ToBase64String(chiave.Pubblica), conto, modo,
            Convert.ToBase64String(chiave.Firma(IdentitaAssistenza.DatiDelTecnico(trascritto, conto, modo, postazione))), postazione);
}

/// <summary>Identita' gia' verificata dal postale: la chiave, la sua impronta e il conto.</summary>
public sealed record IdentitaVerificata(byte[] Chiave, string Impronta, string Conto, string Modo);

/// <summary>Una postazione abbinata: il suo nome, la sua chiave, fino a quando vale e in che modo.</summary>
public sealed record AbbinamentoPostazione(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("nome")] string Nome,
    [property: JsonPropertyName("chiavePostazione")] string ChiavePostazione,
    [property: JsonPropertyName("scadeIl")] DateTimeOffset ScadeIl,
    [property: JsonPropertyName("modo")] string Modo);
