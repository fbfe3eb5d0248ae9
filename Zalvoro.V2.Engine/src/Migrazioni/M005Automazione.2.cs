/*
 * Migration 5 creates commands, parameters and alarms, each tied to one row in tags, plus the role
 * labels of each project. Their names are unique per project through plain, not partial, unique
 * indexes. These tables have no superseded_by column, so a name cannot be reused while the old row
 * exists. Minimum roles are stored as text. Role labels, confirmation texts and alarm texts are
 * keys into texts.
 */
namespace Zalvoro.V2.Engine.Migrazioni;

/// <summary>
/// Comandi, parametri, allarmi e i ruoli che li autorizzano.
///
/// I ruoli viaggiano nel pacchetto: un impianto puo' dare loro un'etichetta diversa,
/// mentre la scala resta quella dell'enumerazione.
/// </summary>
public sealed class M005Automazione : MigrazioneSql
{
    public override int Numero => 5;
    public override string Nome => "comandi, parametri, allarmi e ruoli";

    /// <summary>
    /// minimo and massimo are nullable, so a parameter may lack either bound. ritentivo,
    /// attivo_quando and ack_separato are integer flags. attivo_quando 0 makes an alarm active when
    /// its tag is false, and ack_separato defaults to 1. ruoli is keyed by project and role, so a
    /// project has at most one label key per role.
    /// </summary>
    protected override string Sql => """
        CREATE TABLE IF NOT EXISTS comandi (
            comando_id      TEXT PRIMARY KEY,
            project_id      TEXT NOT NULL REFERENCES projects(project_id),
            nome            TEXT NOT NULL,
            genere          TEXT NOT NULL,          -- Livello | Impulso
            tag_id          TEXT NOT NULL REFERENCES tags(tag_id),
            ruolo_minimo    TEXT NOT NULL,          -- Operatore | Manutentore | Amministratore
            conferma_key    TEXT NOT NULL,          -- chiave in texts
            revisione       TEXT NOT NULL);
        CREATE UNIQUE INDEX IF NOT EXISTS ux_comando_nome ON comandi(project_id, nome);

        CREATE TABLE IF NOT EXISTS parametri (
            parametro_id    TEXT PRIMARY KEY,
            project_id      TEXT NOT NULL REFERENCES projects(project_id),
            nome            TEXT NOT NULL,
            tag_id          TEXT NOT NULL REFERENCES tags(tag_id),
            minimo          REAL,
            massimo         REAL,
            unita           TEXT NOT NULL DEFAULT '',
            ruolo_minimo    TEXT NOT NULL,
            ritentivo       INTEGER NOT NULL,       -- dichiarato, non dedotto
            revisione       TEXT NOT NULL);
        CREATE UNIQUE INDEX IF NOT EXISTS ux_parametro_nome ON parametri(project_id, nome);

        CREATE TABLE IF NOT EXISTS allarmi (
            allarme_id      TEXT PRIMARY KEY,
            project_id      TEXT NOT NULL REFERENCES projects(project_id),
            nome            TEXT NOT NULL,
            tag_id          TEXT NOT NULL REFERENCES tags(tag_id),
            attivo_quando   INTEGER NOT NULL,       -- 1 = attivo con il tag vero
            gravita         TEXT NOT NULL,          -- Segnalazione | Avviso | Guasto | Blocco
            testo_key       TEXT NOT NULL,
            ack_separato    INTEGER NOT NULL DEFAULT 1,
            revisione       TEXT NOT NULL);
        CREATE UNIQUE INDEX IF NOT EXISTS ux_allarme_nome ON allarmi(project_id, nome);

        -- I ruoli viaggiano nel pacchetto: un impianto puo' chiamarli diversamente. La scala
        -- resta quella dell'enumerazione, perche' serve a dire «almeno operatore».
        CREATE TABLE IF NOT EXISTS ruoli (
            project_id      TEXT NOT NULL REFERENCES projects(project_id),
            ruolo           TEXT NOT NULL,
            etichetta_key   TEXT NOT NULL,
            PRIMARY KEY (project_id, ruolo));
        """;
}
