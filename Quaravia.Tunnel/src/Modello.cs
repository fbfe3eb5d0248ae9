using System.Text.Json;
using System.Text.Json.Serialization;

namespace Quaravia.Tunnel;

/// <summary>Una postazione come la vede il ponte: l'indice nell'elenco, il
/// nome, l'host e la porta.</summary>
public sealed record Bersaglio(int Indice, string Nome, string Host, int Porta) {
	/// <summary>Il nome della rete che ha dato il bersaglio; null se non
	/// c'è.</summary>
	public string? NomeRete { get; init; }
	/// <summary>La postazione è questo stesso PC.</summary>
	public bool QuestoPc { get; init; }

	public override string ToString() =>
		$"[{Indice}] {Nome} {Host}:{Porta}" + (NomeRete == null ? "" : " (da «" + NomeRete + "»)") +
		(QuestoPc ? " (QUESTO PC)" : "");
}

/// <summary>Il consenso per una strada verso una postazione: i bersagli, la
/// scadenza, il modo (flussi o rete) e l'identificativo della postazione, con
/// i dati facoltativi della rete, dell'abbinamento e della firma della
/// postazione. Viaggia in JSON.</summary>
public sealed record ConsensoPostazione(IReadOnlyList<Bersaglio> Bersagli, DateTimeOffset ScadeIl, string Modo, string Postazione,
	InfoRete? Rete = null, bool Automatico = false, AbbinamentoPostazione? Abbinamento = null, string? FirmaPostazione = null) {
	public const string ModoFlussi = "flussi";
	public const string ModoRete = "rete";

	[JsonPropertyName("bersagli")] public IReadOnlyList<Bersaglio> Bersagli { get; init; } = Bersagli;
	[JsonPropertyName("scadeIl")] public DateTimeOffset ScadeIl { get; init; } = ScadeIl;
	[JsonPropertyName("modo")] public string Modo { get; init; } = Modo;
	/// <summary>L'identificativo della postazione.</summary>
	[JsonPropertyName("postazione")] public string Postazione { get; init; } = Postazione;
	/// <summary>La rete della strada, se c'è.</summary>
	[JsonPropertyName("rete")] public InfoRete? Rete { get; init; } = Rete;
	[JsonPropertyName("automatico")] public bool Automatico { get; init; } = Automatico;
	/// <summary>Come la postazione è stata abbinata, se è detto.</summary>
	[JsonPropertyName("abbinamento")] public AbbinamentoPostazione? Abbinamento { get; init; } = Abbinamento;
	/// <summary>La firma della postazione, se c'è.</summary>
	[JsonPropertyName("firmaPostazione")] public string? FirmaPostazione { get; init; } = FirmaPostazione;

	public byte[] InJson() => JsonSerializer.SerializeToUtf8Bytes(this, Opzioni);

	public static ConsensoPostazione DaJson(ReadOnlySpan<byte> json) =>
		JsonSerializer.Deserialize<ConsensoPostazione>(json, Opzioni) ?? throw new ProtocolloViolatoException("consenso vuoto");

	private static readonly JsonSerializerOptions Opzioni = new(JsonSerializerDefaults.Web);
}
