namespace Zalvoro.V2.Local;

/// <summary>I dati di una richiesta di acquisto: il codice e, se indicate, le postazioni.</summary>
public sealed record RichiestaAcquisto(string Codice, int? Postazioni);
