/*
 * Migration 3 holds one SQL script for the plant model. It creates devices, their addresses per
 * environment, PLC source blocks, tags, the log of tag renames and the register of who uses each
 * tag. Every CREATE uses IF NOT EXISTS, so running the script on a database that already has these
 * objects leaves them as they are instead of failing. The tables chain by foreign key: endpoints
 * and sources hang off devices, tags hang off devices and optionally off a source, and renames and
 * usages hang off tags. Devices, sources and tags also carry their project_id.
 */
namespace Zalvoro.V2.Engine.Migrazioni;

/// <summary>
/// I dispositivi, la sorgente PLC e i tag — ma non il valore raccolto.
///
/// Qui resta la definizione: che cosa esiste, di che tipo è, da dove viene.
///
/// La rinomina non distrugge la memoria: ogni cambio di nome lascia una riga in
/// tag_rinomine, quante referenze sono state aggiornate e da quale attività.
/// </summary>
public sealed class M003Modello : MigrazioneSql
{
    /// <summary>
    /// The migration's fixed number and readable description, both returned through overrides of
    /// MigrazioneSql.
    /// </summary>
    public override int Numero => 3;
    public override string Nome => "dispositivi, sorgenti PLC e tag";

    /// <summary>
    /// plc_sources and tags keep old rows and mark them with superseded_by, so their unique indexes
    /// are partial and only count rows where it is NULL. For example, a tag named Pompa1 can be
    /// superseded and a new live Pompa1 inserted, but two live Pompa1 tags in one project are
    /// rejected. device_endpoint allows one row per device and environment, so a device has at most
    /// one Banco and one Impianto address. numero and source_id are nullable: a block may have no
    /// number, and a tag need not come from a PLC source. The key of tag_utilizzi lets one object
    /// use the same tag once per genere.
    /// </summary>
    protected override string Sql => """
        CREATE TABLE IF NOT EXISTS devices (
            device_id   TEXT PRIMARY KEY,
            project_id  TEXT NOT NULL REFERENCES projects(project_id),
            nome        TEXT NOT NULL,
            genere      TEXT NOT NULL,          -- Plc | Hmi | PcRuntime
            driver      TEXT NOT NULL,          -- chiave nel registro driver
            articolo    TEXT NOT NULL,
            firmware    TEXT NOT NULL,
            chiave_tia  TEXT NOT NULL,          -- nome device in TIA, normalizzato
            revisione   TEXT NOT NULL,
            creato_il   TEXT NOT NULL);
        CREATE UNIQUE INDEX IF NOT EXISTS ux_device_nome ON devices(project_id, nome);
        CREATE INDEX IF NOT EXISTS ix_device_progetto ON devices(project_id);

        -- Dove si raggiunge, per ambiente: l'indirizzo del banco dentro un pacchetto di
        -- produzione e' il difetto che si scopre tardi.
        CREATE TABLE IF NOT EXISTS device_endpoint (
            endpoint_id TEXT PRIMARY KEY,
            device_id   TEXT NOT NULL REFERENCES devices(device_id),
            ambiente    TEXT NOT NULL,          -- Banco | Impianto
            host        TEXT NOT NULL,
            porta       INTEGER NOT NULL,
            rack        INTEGER NOT NULL,
            slot        INTEGER NOT NULL,
            poll_ms     INTEGER NOT NULL,
            scaduto_ms  INTEGER NOT NULL);
        CREATE UNIQUE INDEX IF NOT EXISTS ux_endpoint ON device_endpoint(device_id, ambiente);

        CREATE TABLE IF NOT EXISTS plc_sources (
            source_id     TEXT PRIMARY KEY,
            project_id    TEXT NOT NULL REFERENCES projects(project_id),
            device_id     TEXT NOT NULL REFERENCES devices(device_id),
            blocco        TEXT NOT NULL,
            tipo          TEXT NOT NULL,        -- FB | FC | OB | DB | UDT
            linguaggio    TEXT NOT NULL,
            numero        INTEGER,
            ritenzione    TEXT NOT NULL,        -- Nessuna | Parziale | Totale
            accesso       TEXT NOT NULL,        -- Standard | Ottimizzato
            percorso_rel  TEXT NOT NULL,
            sha256        TEXT NOT NULL,
            stadio        TEXT NOT NULL,        -- specificato .. verificato in campo
            revisione     TEXT NOT NULL,
            aggiornato_il TEXT NOT NULL,
            superseded_by TEXT);
        CREATE UNIQUE INDEX IF NOT EXISTS ux_src ON plc_sources(device_id, blocco)
            WHERE superseded_by IS NULL;

        CREATE TABLE IF NOT EXISTS tags (
            tag_id        TEXT PRIMARY KEY,     -- l'identita': sopravvive alla rinomina
            project_id    TEXT NOT NULL REFERENCES projects(project_id),
            device_id     TEXT NOT NULL REFERENCES devices(device_id),
            nome          TEXT NOT NULL,        -- cambia; tag_id no
            tipo          TEXT NOT NULL,
            unita         TEXT NOT NULL DEFAULT '',
            decimali      INTEGER NOT NULL DEFAULT 0,
            scala_json    TEXT,
            origine       TEXT NOT NULL,        -- Plc | Calcolata | Costante | Simulata
            accesso       TEXT NOT NULL,        -- Lettura | LetturaScrittura
            indirizzo     TEXT NOT NULL DEFAULT '',
            source_id     TEXT REFERENCES plc_sources(source_id),
            scaduto_ms    INTEGER NOT NULL DEFAULT 5000,
            commento      TEXT NOT NULL DEFAULT '',
            revisione     TEXT NOT NULL,
            superseded_by TEXT);
        CREATE UNIQUE INDEX IF NOT EXISTS ux_tag_nome ON tags(project_id, nome)
            WHERE superseded_by IS NULL;
        CREATE INDEX IF NOT EXISTS ix_tag_device ON tags(device_id);

        -- La rinomina e' verificabile perche' e' registrata, con quanti riferimenti ha toccato.
        CREATE TABLE IF NOT EXISTS tag_rinomine (
            rinomina_id TEXT PRIMARY KEY,
            tag_id      TEXT NOT NULL REFERENCES tags(tag_id),
            nome_prima  TEXT NOT NULL,
            nome_dopo   TEXT NOT NULL,
            riferimenti INTEGER NOT NULL,
            task_id     TEXT NOT NULL,
            al          TEXT NOT NULL);
        CREATE INDEX IF NOT EXISTS ix_rinomina_tag ON tag_rinomine(tag_id);

        -- Chi usa un tag. Senza, l'unico modo di sapere che cosa si rompe cancellandolo e'
        -- cancellarlo e aspettare.
        CREATE TABLE IF NOT EXISTS tag_utilizzi (
            tag_id      TEXT NOT NULL REFERENCES tags(tag_id),
            genere      TEXT NOT NULL,          -- Binding | Allarme | Comando | Parametro | Ricetta | Storico
            oggetto_id  TEXT NOT NULL,
            descrizione TEXT NOT NULL,
            PRIMARY KEY (tag_id, genere, oggetto_id));
        """;
}
