namespace Zalvoro.V2.Tools;

/// <summary>
/// Riferimento a una porzione di schema PDF.
/// </summary>
public sealed record RiferimentoSchemaPdf(
	string DocumentoId,
	string File,
	string? Revisione,
	int? Pagina,
	string? Foglio,
	string? Righe,
	string TermineTrovato,
	string Estratto);
