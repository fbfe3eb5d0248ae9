namespace Zalvoro.V2.Scada;

/// <summary>
/// Record del tema di colori. Ogni campo è una stringa di colore,
/// facoltativa.
/// </summary>
public sealed record ColoriTema(
    string? Fondo = null,
    string? Fondo2 = null,
    string? Fondo3 = null,
    string? Bordo = null,
    string? Testo = null,
    string? Tenue = null,
    string? Accento = null,
    string? SuAccento = null,
    string? Tela = null,
    string? Verde = null,
    string? Rosso = null,
    string? Ambra = null,
    string? Neutro = null,
    string? Grigio = null,
    string? AllarmeAlta = null,
    string? AllarmeMedia = null,
    string? AllarmeBassa = null);

/// <summary>
/// Logo: tipo, dimensioni, impronta SHA-256 e contenuto in Base64.
/// </summary>
public sealed record LogoScada(string Tipo, int Larghezza, int Altezza, string Sha256, string Base64);
