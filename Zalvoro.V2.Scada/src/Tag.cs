namespace Zalvoro.V2.Scada;

/// <summary>
/// Tag: il <b>nome</b> è l'identità con cui i driver parlano. Un tag si <b>rinomina</b>
/// (cambia il <c>Nome</c>, l'identificativo interno <c>TagId</c> resta), <b>non si
/// ricrea</b>.
/// </summary>
public sealed record Tag(
    string TagId,
    string ProjectId,
    string DeviceId,
    string Nome,
    string Tipo,
    string Unita,
    int Decimali,
    Scala Scala,
    OrigineTag Origine,
    AccessoTag Accesso,
    string Indirizzo,
    string SourceId,
    int ScadutoDopoMs,
    string Commento,
    string Revisione,
    string? SupersededBy = null);
