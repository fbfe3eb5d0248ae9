namespace Zalvoro.V2.Local;

/// <summary>
///  La firma a mano del recesso, portata fin qui come nota
///  della chiusura: il protocollo e la data scritti a mano.
/// </summary>
/// <param name="Numero">
///  Il protocollo scritto a mano, o <c>null</c>.
/// </param>
/// <param name="Data">La data scritta a mano, o <c>null</c>.</param>
/// <param name="Nota">Da dove viene la sospesa.</param>
public sealed record ChiusuraDiSospesa(
    string? Numero,
    string? Data,
    string Nota);
