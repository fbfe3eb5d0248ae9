namespace Zalvoro.V2.Local;

/// <summary>Una negazione con il suo motivo - il corpo di <see cref="Endpoints.LocalEndpoints.DenyAsync"/> (panorama dei soggetti).</summary>
public sealed record DenyRequest(string? Motivo);
