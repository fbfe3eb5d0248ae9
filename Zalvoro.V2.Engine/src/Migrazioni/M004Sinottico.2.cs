/*
 * Migration 4 creates the synoptic pages, the objects placed on them, the tag bindings of each
 * object's ports and the translated texts. A page owns its objects by page_id, an object owns its
 * bindings by object_id, and each binding points at a row in tags. Labels link to texts only by
 * key. etichetta_key has no foreign key, so the database does not check that the key exists in
 * texts.
 */
namespace Zalvoro.V2.Engine.Migrazioni;

/// <summary>
/// Le pagine del sinottico, i loro oggetti, i binding e i testi.
///
/// Il layout di una pagina e' fisso oppure responsive.
///
/// Ogni etichetta e' una chiave in texts, mai un testo letterale.
///
/// I binding sono uno per porta: due tag sulla stessa porta di un oggetto non si possono
/// registrare.
/// </summary>
public sealed class M004Sinottico : MigrazioneSql
{
    public override int Numero => 4;
    public override string Nome => "pagine, oggetti, legami e testi";

    /// <summary>
    /// As for tags, page names are unique only among rows whose superseded_by is NULL. The JSON
    /// columns default to '{}', so an object or binding with no extra options still holds a valid
    /// empty JSON object. texts keeps one value per project, key and language. The it and en
    /// translations of one key are two rows, and a second it row for the same key is rejected.
    /// </summary>
    protected override string Sql => """
        CREATE TABLE IF NOT EXISTS pages (
            page_id       TEXT PRIMARY KEY,
            project_id    TEXT NOT NULL REFERENCES projects(project_id),
            nome          TEXT NOT NULL,
            larghezza     INTEGER NOT NULL,
            altezza       INTEGER NOT NULL,
            layout        TEXT NOT NULL,          -- fixed | responsive
            ordine        INTEGER NOT NULL,
            revisione     TEXT NOT NULL,
            superseded_by TEXT);
        CREATE UNIQUE INDEX IF NOT EXISTS ux_pagina_nome ON pages(project_id, nome)
            WHERE superseded_by IS NULL;

        CREATE TABLE IF NOT EXISTS page_objects (
            object_id       TEXT PRIMARY KEY,
            page_id         TEXT NOT NULL REFERENCES pages(page_id),
            genere          TEXT NOT NULL,        -- motore_onoff | valvola | misura_analogica | sequenza
            x               INTEGER NOT NULL,
            y               INTEGER NOT NULL,
            larghezza       INTEGER NOT NULL,
            altezza         INTEGER NOT NULL,
            etichetta_key   TEXT NOT NULL,        -- chiave in texts, MAI testo letterale
            proprieta_json  TEXT NOT NULL DEFAULT '{}');
        CREATE INDEX IF NOT EXISTS ix_oggetto_pagina ON page_objects(page_id);

        CREATE TABLE IF NOT EXISTS bindings (
            binding_id    TEXT PRIMARY KEY,
            object_id     TEXT NOT NULL REFERENCES page_objects(object_id),
            porta         TEXT NOT NULL,          -- stato | valore | comando | …
            tag_id        TEXT NOT NULL REFERENCES tags(tag_id),
            opzioni_json  TEXT NOT NULL DEFAULT '{}');
        -- Una porta, un tag. Due tag sulla stessa porta vorrebbero dire che nessuno sa quale
        -- valore viene mostrato.
        CREATE UNIQUE INDEX IF NOT EXISTS ux_binding ON bindings(object_id, porta);
        CREATE INDEX IF NOT EXISTS ix_binding_tag ON bindings(tag_id);

        CREATE TABLE IF NOT EXISTS texts (
            project_id    TEXT NOT NULL REFERENCES projects(project_id),
            chiave        TEXT NOT NULL,
            lingua        TEXT NOT NULL,          -- it | pl | en
            valore        TEXT NOT NULL,
            aggiornato_il TEXT NOT NULL,
            PRIMARY KEY (project_id, chiave, lingua));
        CREATE INDEX IF NOT EXISTS ix_testi_chiave ON texts(project_id, chiave);
        """;
}
