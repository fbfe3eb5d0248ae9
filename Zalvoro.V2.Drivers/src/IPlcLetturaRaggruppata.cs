namespace Zalvoro.V2.Drivers;

/// <summary>
/// Segna un driver che legge più indirizzi raggruppandoli in poche richieste
/// (<see cref="IPlcReader.ReadManyAsync"/> a finestre, a gruppi o a blocchi).
/// </summary>
public interface IPlcLetturaRaggruppata
{
}
