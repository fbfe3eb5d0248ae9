/*
 * Adds icona and colore to projects: two text columns read from the project row itself.
 */
namespace Zalvoro.V2.Engine.Migrazioni;

/// <summary>
/// Come la commessa si riconosce nell'elenco: icona e colore, scelti dal titolare.
///
/// Sono due colonne sul progetto e non un campo in <c>configurazione</c>: il nome sta sulla
/// riga, e non ha nessun senso che l'aspetto di una riga stia dentro un foglio di chiave e
/// valore con le sue regole di salvataggio.
/// </summary>
public sealed class M010AspettoProgetto : MigrazioneSql
{
    public override int Numero => 10;
    public override string Nome => "icona e colore della commessa nell'elenco";

    /// <summary>
    /// Two ALTER TABLE statements run in one script. Both default to '', so existing projects get
    /// an empty icon and an empty colour. Because ADD COLUMN has no IF NOT EXISTS form, running the
    /// script again fails on the first duplicate column.
    /// </summary>
    protected override string Sql =>
        "ALTER TABLE projects ADD COLUMN icona  TEXT NOT NULL DEFAULT '';\n" +
        "ALTER TABLE projects ADD COLUMN colore TEXT NOT NULL DEFAULT '';";
}
