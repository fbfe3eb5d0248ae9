namespace Zalvoro.V2.Commerce;

/// <summary>Una clausola approvata con l'accettazione: quale, il suo riferimento e l'impronta del testo approvato.</summary>
public sealed record ClausolaApprovata(string Id, string Riferimento, string Impronta);
