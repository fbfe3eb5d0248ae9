namespace Zalvoro.V2.Commerce;

/// <summary>
/// L'esito del ricevere un evento.
/// </summary>
public sealed record EsitoEvento(bool Accettato, bool Nostro, bool GiaElaborato, string Esito, string? AbbonamentoDaChiudere = null, string? PercheChiudere = null);
