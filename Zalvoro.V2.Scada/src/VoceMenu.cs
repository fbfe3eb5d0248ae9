namespace Zalvoro.V2.Scada;

/// <summary>
/// Menù di navigazione progettabile.
/// </summary>
public sealed record VoceMenu(
    string Pagina,
    string Vista,
    string Titolo,
    string Icona,
    string RuoloMinimo);
