/*
 * Creates contratti_comando, with one row per command; its primary key is also a reference to
 * comandi. The row names the tags that form the command's PLC mailbox, and the tag that carries
 * the physical outcome from the field. Every tag column is nullable, so a contract may leave any
 * of those roles unassigned.
 */
namespace Zalvoro.V2.Engine.Migrazioni;

/// <summary>
/// Il contratto PLC dei comandi.
///
/// Fino a qui un comando registrato sul Control era solo un oggetto di dominio: nessuno
/// sapeva mettere il campo a VERO, nessuno osservava se il PLC aveva reagito, e quindi
/// nessuno poteva decidere se un pulsante era agibile.
/// </summary>
public sealed class M009ContrattiComando : MigrazioneSql
{
    public override int Numero => 9;
    public override string Nome => "contratti PLC dei comandi: innesco, sequenza, ack, esito fisico";

    /// <summary>
    /// esito_attivo_vero defaults to 1. finestra_ms defaults to 3000, an observation window in
    /// milliseconds, which is three seconds. revisione is NOT NULL with no default, so every insert
    /// has to supply it, and project_id must point at an existing project.
    /// </summary>
    protected override string Sql =>
        "CREATE TABLE IF NOT EXISTS contratti_comando (\n" +
        "    comando_id          TEXT PRIMARY KEY REFERENCES comandi(comando_id),\n" +
        "    project_id          TEXT NOT NULL REFERENCES projects(project_id),\n" +
        "    tag_innesco_id      TEXT REFERENCES tags(tag_id),    -- mailbox: «c'è una richiesta»\n" +
        "    tag_sequenza_id     TEXT REFERENCES tags(tag_id),    -- mailbox: il numero della richiesta\n" +
        "    tag_ack_id          TEXT REFERENCES tags(tag_id),    -- mailbox: l'eco della macchina\n" +
        "    tag_argomento_id    TEXT REFERENCES tags(tag_id),    -- mailbox: il valore che accompagna\n" +
        "    tag_esito_fisico_id TEXT REFERENCES tags(tag_id),    -- il segnale che torna dal campo\n" +
        "    esito_attivo_vero   INTEGER NOT NULL DEFAULT 1,\n" +
        "    finestra_ms         INTEGER NOT NULL DEFAULT 3000,   -- quanto si guarda il campo\n" +
        "    revisione           TEXT NOT NULL);";
}
