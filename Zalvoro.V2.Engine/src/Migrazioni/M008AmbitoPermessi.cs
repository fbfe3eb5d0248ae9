/*
 * Adds one column, ambito_json, to the existing grants table, so each permission's scope is stored
 * as JSON text in the permission's own row.
 */
namespace Zalvoro.V2.Engine.Migrazioni;

/// <summary>
/// L'ambito dei permessi.
///
/// Fino a qui un permesso sul CPU dava accesso a TUTTO il CPU della commessa, e uno sul
/// Database a tutte le sue tabelle. Un magazziniere non lavora ovunque e un chiamante non
/// consulta tutto: l'ambito dice QUALI risorse e, dove serve, QUALI operazioni — leggere no,
/// scrivere sì.
///
/// Una colonna, non una tabella: l'ambito è attributo del permesso e si carica insieme a
/// lui.
/// </summary>
public sealed class M008AmbitoPermessi : MigrazioneSql
{
    public override int Numero => 8;
    public override string Nome => "ambito dei permessi: copia, CPU, operazioni";

    /// <summary>
    /// NOT NULL with DEFAULT '' lets SQLite add the column to a table that already has rows,
    /// filling every existing permission with ''. ADD COLUMN has no IF NOT EXISTS form, so running
    /// this statement a second time fails on the duplicate column.
    /// </summary>
    protected override string Sql =>
        "ALTER TABLE grants ADD COLUMN ambito_json TEXT NOT NULL DEFAULT '';";
}
