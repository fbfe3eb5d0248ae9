namespace Zalvoro.V2.Scada;

/// <summary>
/// Il registro delle rinomine. <b>Una riga = un fatto storico</b>: il tag <c>TagId</c> è
/// passato da <c>NomePrima</c> a <c>NomeDopo</c>.
/// </summary>
public sealed record Rinomina(
    string RinominaId,
    string TagId,
    string NomePrima,
    string NomeDopo,
    int RiferimentiAggiornati,
    string TaskId,
    DateTimeOffset Al);
