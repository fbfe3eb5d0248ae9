/*
 * Adds a costruttore column to projects that names the PLC manufacturer a project works with.
 */
namespace Zalvoro.V2.Engine.Migrazioni;

/// <summary>
/// La commessa lavora con un costruttore di PLC.
///
/// Fino a qui il motore e i tipi di dispositivo davano per scontato Siemens: il protocollo
/// delle celle era S7, la classificazione degli indirizzi ragionava per area di memoria
/// (M, I, Q) e i contratti dei comandi parlavano di ciclo di scansione. Il costruttore
/// è la scelta da cui si parte, prima di aggiungere i tipi del secondo.
///
/// Si classificano solo costruttori che hanno davvero qualcosa da offrire: tipi di base,
/// editor, raccolta ed esportazione JSON, automazioni. Chi non ce l'ha resta fuori dalla
/// lista (vedi Costruttore.Piu).
///
/// Il DEFAULT è 'siemens', e non è una supercazzola: una commessa creata prima della
/// migrazione deve restare com'era. Non le si impone nulla.
/// </summary>
public sealed class M015Costruttore : MigrazioneSql
{
    public override int Numero => 15;
    public override string Nome => "costruttore dei PLC della commessa";

    /// <summary>
    /// DEFAULT 'siemens' together with NOT NULL means two things: every project that existed before
    /// this migration is set to 'siemens', and a later insert that omits the column also gets
    /// 'siemens' rather than an empty value. The column has no CHECK, so any text is accepted.
    /// </summary>
    protected override string Sql =>
        "ALTER TABLE projects ADD COLUMN costruttore TEXT NOT NULL DEFAULT 'siemens';";
}
