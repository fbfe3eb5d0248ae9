/*
 * Migration 5 stores commands, parameters, alarms and role labels as separate tables. Each of them
 * points to a tag by tag_id, so renaming a tag does not touch them. Display strings are keys into
 * the texts table from migration 4. It must run after migrations 1 and 3, whose tables it
 * references.
 */
namespace Zalvoro.V2.Engine.Migrazioni;

/// <summary>
/// Comandi, parametri, allarmi e ruoli.
///
/// Comando, parametro e allarme non sono campi di un tag: un'azione ha un ruolo minimo e
/// una conferma (<c>comandi</c>), un valore ha un intervallo e si sottoscrive a parte
/// (<c>parametri</c>), un'anomalia ha soglie e due istanti proprii (<c>allarmi</c>). Sono
/// oggetti del programma che *usano* un tag per leggerlo o per scrivere.
/// </summary>
public sealed class M005Automazione : MigrazioneSql
{
    /// <summary>
    /// Number 5 is the last of the migrations here, and every table it creates depends on earlier
    /// ones.
    /// </summary>
    public override int Numero => 5;
    public override string Nome => "comandi, parametri, allarmi e ruoli";

    /// <summary>
    /// Names are unique per project in comandi, parametri and allarmi, and there is no
    /// superseded_by column here. minimo and massimo are nullable REAL columns, so a parameter
    /// range may be open on either side. attivo_quando is 1 when the alarm is active while its tag
    /// is true. ack_separato defaults to 1. ruoli allows one label key per role in each project.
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
