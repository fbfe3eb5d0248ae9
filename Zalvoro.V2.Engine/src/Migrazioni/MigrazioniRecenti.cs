/*
 * Defines steps 22 to 28 of the schema, each a fixed SQL script that Migratore runs once inside
 * its transaction and fingerprints at that time. Several depend on tables or indexes made by
 * earlier steps, such as documents, projects, conversations and conoscenza_bozze, so they only
 * work in sequence. Because the fingerprint is checked on every start, their text must stay as it
 * is once applied, and further changes go in a new numbered step.
 */
namespace Zalvoro.V2.Engine.Migrazioni;

public sealed class M022PartecipazioneConoscenza : MigrazioneSql
{
    public override int Numero => 22;
    public override string Nome => "adesione facoltativa e invio automatico della conoscenza";

    /// <summary>
    /// conoscenza_scelta accepts only the row with id 1, so it holds a single current choice, while
    /// conoscenza_scelte_registro keeps every change in insertion order. A queue row is keyed by
    /// its draft and is deleted with it when foreign keys are enforced. stato accepts only the four
    /// listed values, and the index serves lookups by adhesion, state and retry time.
    /// </summary>
    protected override string Sql => """
        CREATE TABLE conoscenza_adesioni (
          id TEXT PRIMARY KEY, conto_id TEXT NOT NULL, impronta_gettone TEXT NOT NULL UNIQUE,
          versione TEXT NOT NULL, accettata_il TEXT NOT NULL, revocata_il TEXT);
        CREATE TABLE conoscenza_scelta (
          id INTEGER PRIMARY KEY CHECK(id=1), attiva INTEGER NOT NULL,
          versione TEXT, adesione_id TEXT, conto_id TEXT, cambiata_il TEXT NOT NULL);
        CREATE TABLE conoscenza_scelte_registro (
          numero INTEGER PRIMARY KEY AUTOINCREMENT, attiva INTEGER NOT NULL,
          versione TEXT, adesione_id TEXT, istante TEXT NOT NULL);
        CREATE TABLE conoscenza_coda (
          bozza_id TEXT PRIMARY KEY REFERENCES conoscenza_bozze(id) ON DELETE CASCADE,
          adesione_id TEXT NOT NULL, esperienza TEXT NOT NULL,
          stato TEXT NOT NULL CHECK(stato IN ('attesa','inviata','annullata','bloccata')),
          riprova_il TEXT NOT NULL, nota TEXT);
        CREATE INDEX conoscenza_da_inviare ON conoscenza_coda(adesione_id,stato,riprova_il);
        """;
}

public sealed class M023CodaMessaggi : MigrazioneSql
{
    public override int Numero => 23;
    public override string Nome => "coda persistente dei messaggi e invii incerti";

    /// <summary>
    /// UNIQUE(conversation_id, id) rejects the same message id twice in one conversation, and
    /// AUTOINCREMENT gives progressivo values that keep insertion order and are not reused. The
    /// index reads one conversation's queue in that order, and stato_coda_messaggi holds at most
    /// one row per conversation.
    /// </summary>
    protected override string Sql => """
        CREATE TABLE coda_messaggi (
            progressivo INTEGER PRIMARY KEY AUTOINCREMENT,
            conversation_id TEXT NOT NULL REFERENCES conversations(conversation_id),
            id TEXT NOT NULL,
            dati TEXT NOT NULL,
            UNIQUE(conversation_id, id));
        CREATE INDEX ix_coda_messaggi_conversazione ON coda_messaggi(conversation_id, progressivo);
        CREATE TABLE stato_coda_messaggi (
            conversation_id TEXT PRIMARY KEY REFERENCES conversations(conversation_id),
            sospesa INTEGER NOT NULL,
            motivo TEXT NOT NULL);
        """;
}

public sealed class M024PercorsiFonti : MigrazioneSql
{
    public override int Numero => 24;
    public override string Nome => "percorsi delle fonti importate da cartella";

    /// <summary>
    /// Requires ux_doc_project_hash to exist, since this DROP INDEX has no IF EXISTS; if the index
    /// is missing, the script fails and the step rolls back. Afterwards hash uniqueness applies
    /// only to documents without a path. Rows with a path are unique per path only while not
    /// superseded, so older revisions of the same file can remain.
    /// </summary>
    protected override string Sql => """
        ALTER TABLE documents ADD COLUMN source_path TEXT;
        DROP INDEX ux_doc_project_hash;
        CREATE UNIQUE INDEX ux_doc_hash_singoli
            ON documents(project_id, sha256) WHERE source_path IS NULL;
        CREATE UNIQUE INDEX ux_doc_percorso_corrente
            ON documents(project_id, source_path)
            WHERE source_path IS NOT NULL AND superseded_by IS NULL;
        CREATE INDEX ix_doc_percorso ON documents(project_id, source_path);
        """;
}

public sealed class M025ComunicazionePlc : MigrazioneSql
{
    public override int Numero => 25;
    public override string Nome => "connessione PLC persistente della commessa";

    /// <summary>
    /// One configuration row per project, keyed by project_id and removed with the project through
    /// the cascade when foreign keys are enforced.
    /// </summary>
    protected override string Sql => """
        CREATE TABLE project_plc_connection (
            project_id TEXT PRIMARY KEY REFERENCES projects(project_id) ON DELETE CASCADE,
            configurazione_json TEXT NOT NULL
        );
        """;
}

public sealed class M026CorrezioniConoscenza : MigrazioneSql
{
    public override int Numero => 26;
    public override string Nome => "correzioni con prove e memoria privata delle schede non condivisibili";

    /// <summary>
    /// The unique triple keeps the same correction, identified by its fingerprint, from being
    /// stored twice for one task of one project; the index lists a project's corrections by
    /// creation time.
    /// </summary>
    protected override string Sql => """
        CREATE TABLE conoscenza_correzioni (
            id TEXT PRIMARY KEY, progetto_id TEXT NOT NULL REFERENCES projects(project_id),
            task_id TEXT NOT NULL, dettagli TEXT NOT NULL, prodotto TEXT NOT NULL, versione TEXT NOT NULL,
            provenienza TEXT NOT NULL, stato TEXT NOT NULL, motivo TEXT NOT NULL, bozza_id TEXT,
            impronta TEXT NOT NULL, creata_il TEXT NOT NULL,
            UNIQUE(progetto_id,task_id,impronta));
        CREATE INDEX correzioni_progetto ON conoscenza_correzioni(progetto_id,creata_il);
        """;
}

public sealed class M027SaldoAi : MigrazioneSql
{
    public override int Numero => 27;
    public override string Nome => "saldo AI separato, periodi pagati, prenotazioni e consumo idempotente";

    /// <summary>
    /// Every statement uses IF NOT EXISTS, so running it over a database that already has these
    /// tables and indexes leaves them untouched. The CHECK constraints reject a paid period with no
    /// seats, a lot with a negative initial amount and a job with a zero or negative budget. When
    /// foreign keys are enforced, ai_risposte rows must match an existing ai_richieste key, and its
    /// index finds rows by expiry.
    /// </summary>
    protected override string Sql => """
            CREATE TABLE IF NOT EXISTS ai_periodi_pagati (
                incasso_id TEXT PRIMARY KEY, conto_id TEXT NOT NULL, abbonamento_id TEXT NOT NULL,
                inizio TEXT NOT NULL, fine TEXT NOT NULL, postazioni INTEGER NOT NULL CHECK(postazioni>0),
                revocato INTEGER NOT NULL DEFAULT 0);
            CREATE TABLE IF NOT EXISTS ai_lotti (
                id TEXT PRIMARY KEY, conto_id TEXT NOT NULL, tipo TEXT NOT NULL, riferimento TEXT NOT NULL,
                iniziale INTEGER NOT NULL CHECK(iniziale>=0), speso INTEGER NOT NULL DEFAULT 0,
                prenotato INTEGER NOT NULL DEFAULT 0, revocato INTEGER NOT NULL DEFAULT 0,
                scade_il TEXT NOT NULL, creato_il TEXT NOT NULL);
            CREATE INDEX IF NOT EXISTS ix_ai_lotti_conto ON ai_lotti(conto_id);
            CREATE TABLE IF NOT EXISTS ai_lavori (
                conto_id TEXT NOT NULL, lavoro_id TEXT NOT NULL, budget INTEGER NOT NULL CHECK(budget>0),
                speso INTEGER NOT NULL DEFAULT 0, prenotato INTEGER NOT NULL DEFAULT 0,
                PRIMARY KEY(conto_id,lavoro_id));
            CREATE TABLE IF NOT EXISTS ai_richieste (
                conto_id TEXT NOT NULL, richiesta_id TEXT NOT NULL, lavoro_id TEXT NOT NULL,
                impronta TEXT NOT NULL, stato TEXT NOT NULL, massimo INTEGER NOT NULL,
                budget INTEGER NOT NULL, costo INTEGER NOT NULL DEFAULT 0, addebitato INTEGER NOT NULL DEFAULT 0,
                risposta_provider TEXT NOT NULL DEFAULT '', tariffa_json TEXT NOT NULL, consumo_json TEXT,
                creata_il TEXT NOT NULL, aggiornata_il TEXT NOT NULL, PRIMARY KEY(conto_id,richiesta_id));
            CREATE TABLE IF NOT EXISTS ai_allocazioni (
                conto_id TEXT NOT NULL, richiesta_id TEXT NOT NULL, lotto_id TEXT NOT NULL,
                prenotato INTEGER NOT NULL, speso INTEGER NOT NULL DEFAULT 0,
                PRIMARY KEY(conto_id,richiesta_id,lotto_id));
            CREATE TABLE IF NOT EXISTS ai_movimenti (
                id TEXT PRIMARY KEY, conto_id TEXT NOT NULL, tipo TEXT NOT NULL, microeuro INTEGER NOT NULL,
                riferimento TEXT NOT NULL, creato_il TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS ai_risposte (
                conto_id TEXT NOT NULL, richiesta_id TEXT NOT NULL, contenuto BLOB NOT NULL,
                nonce BLOB NOT NULL, tag BLOB NOT NULL, impronta BLOB NOT NULL,
                creata_il TEXT NOT NULL, scade_il TEXT NOT NULL, PRIMARY KEY(conto_id,richiesta_id),
                FOREIGN KEY(conto_id,richiesta_id) REFERENCES ai_richieste(conto_id,richiesta_id));
            CREATE INDEX IF NOT EXISTS ix_ai_risposte_scadenza ON ai_risposte(scade_il);
        """;
}

public sealed class M028IndiciEFonti : MigrazioneSql
{
    public override int Numero => 28;
    public override string Nome => "indici eventi e ripristino revisioni fonti singole";

    /// <summary>
    /// Recreates ux_doc_hash_singoli with the extra superseded_by IS NULL condition, so only
    /// current single documents must have distinct hashes. Example: if a document with hash X is
    /// superseded, a new current row with hash X in the same project is now accepted. IF EXISTS
    /// lets the drop succeed even when the index is absent.
    /// </summary>
    protected override string Sql => """
        DROP INDEX IF EXISTS ux_doc_hash_singoli;
        CREATE UNIQUE INDEX ux_doc_hash_singoli
            ON documents(project_id, sha256)
            WHERE source_path IS NULL AND superseded_by IS NULL;
        CREATE INDEX IF NOT EXISTS ix_task_events_project_kind
            ON task_events(project_id, kind);
        CREATE INDEX IF NOT EXISTS ix_tasks_conversation
            ON tasks(conversation_id, created_at);
        """;
}
