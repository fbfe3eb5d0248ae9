/*
 * Creates scada_documenti, a keyed store of JSON documents per project, with one row per
 * (project_id, genere, chiave).
 */
namespace Zalvoro.V2.Engine.Migrazioni;

/// <summary>
/// La base dello SCADA: tema, cartelle del menu, ricette e memoria storica.
///
/// Tutto oggi vive in <c>localStorage</c> del browser e resta invisibile al motore: una
/// pagina non può consultare lo storico della vasca senza rileggerlo a mano. Questa tabella
/// è il posto di <c>localStorage</c> per le stesse chiavi; il LayoutState per pagina resta
/// nel file <c>.scada</c> della commessa e non passa di qui.
///
/// Non è la tabella dei documenti di <c>M004</c> (ordini, dispositivi, tipi), e non si
/// finge che lo sia: questi documenti non applicano riferimenti.
/// </summary>
public sealed class M020BaseScada : MigrazioneSql
{
    /// <summary>
    /// Migration number 20.
    /// </summary>
    public override int Numero => 20;

    public override string Nome => "base dello SCADA: tema, menu, ricette e storico";

    /// <summary>
    /// The composite primary key allows one document per project, kind and key. Writing the same
    /// triple again conflicts with the stored row, while the same chiave under a different genere
    /// is a separate row. project_id has no REFERENCES clause, and json is stored as plain text
    /// with no check on its shape. revisione is NOT NULL with no default, so every write has to
    /// supply one.
    /// </summary>
    protected override string Sql =>
        "CREATE TABLE IF NOT EXISTS scada_documenti (\n" +
        "    project_id    TEXT NOT NULL,\n" +
        "    genere        TEXT NOT NULL,\n" +
        "    chiave        TEXT NOT NULL,\n" +
        "    json          TEXT NOT NULL,\n" +
        "    revisione     TEXT NOT NULL,\n" +
        "    aggiornato_il TEXT NOT NULL,\n" +
        "    PRIMARY KEY (project_id, genere, chiave));";
}
