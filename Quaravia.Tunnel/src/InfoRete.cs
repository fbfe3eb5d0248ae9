using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Quaravia.Tunnel;

/// <summary>
/// La rete dell'impianto che la postazione apre al tecnico: la scheda, l'indirizzo della
/// postazione con il suo prefisso e l'MTU della scheda. Viaggia in JSON.
/// </summary>
public sealed record InfoRete(
    [property: JsonPropertyName("scheda")] string Scheda,
    [property: JsonPropertyName("indirizzoPostazione"), JsonConverter(typeof(InfoRete.IndirizzoInJson))] IPAddress IndirizzoPostazione,
    [property: JsonPropertyName("prefisso")] int Prefisso,
    [property: JsonPropertyName("mtu")] int Mtu)
{
    private static readonly JsonSerializerOptions Opzioni = new(JsonSerializerDefaults.Web);

    public byte[] InJson() => JsonSerializer.SerializeToUtf8Bytes(this, Opzioni);

    public static InfoRete DaJson(ReadOnlySpan<byte> json)
        => JsonSerializer.Deserialize<InfoRete>(json, Opzioni) ?? throw new ProtocolloViolatoException("informazioni di rete vuote");

    public override string ToString() => $"«{Scheda}» ({IndirizzoPostazione}/{Prefisso})";

    /// <summary>Un indirizzo IP come testo nel JSON.</summary>
    internal sealed class IndirizzoInJson : JsonConverter<IPAddress>
    {
        public override IPAddress Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            => IPAddress.TryParse(reader.GetString(), out var ip) ? ip : throw new JsonException("indirizzo IP non valido");

        public override void Write(Utf8JsonWriter writer, IPAddress value, JsonSerializerOptions options)
            => writer.WriteStringValue(value.ToString());
    }
}

/// <summary>Un indirizzo IPv4 gia' presente su una scheda di questo PC, con il suo prefisso.</summary>
public sealed record RetePresente(IPAddress Indirizzo, int Prefisso, string Scheda);

/// <summary>Una rete IPv4: il numero della rete e la lunghezza del prefisso.</summary>
public sealed record ReteIPv4(uint Rete, int Prefisso)
{
    public uint Maschera => Prefisso <= 0 ? 0u : Prefisso >= 32 ? uint.MaxValue : uint.MaxValue << (32 - Prefisso);

    public bool Contiene(uint ip) => (ip & Maschera) == (Rete & Maschera);

    public override string ToString() => $"{Ethernet.DaNumero(Rete & Maschera)}/{Prefisso}";
}
