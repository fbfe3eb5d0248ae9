namespace Zalvoro.V2.Tools;

/// <summary>
/// Nodo immutabile dell'albero logico PLC.
/// </summary>
public sealed record NodoLogicoPlc(
	string Id,
	string TipoNodo,
	string Etichetta,
	string Simbolo,
	string? IndirizzoRisolto,
	string? TipoDato,
	bool Negato,
	string? Operatore,
	string? CostanteConfronto,
	IReadOnlyList<NodoLogicoPlc> Figli,
	string? ValoreLive = null,
	string? QualitaLive = null,
	DateTimeOffset? IstanteLive = null,
	string StatoLogico = "non_valutato",
	string? NotaOsservabilita = null,
	IReadOnlyList<RiferimentoSchemaPdf>? RiferimentiSchema = null);
