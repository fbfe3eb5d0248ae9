/*
 * Defines the first two database schema migrations as MigrazioneSql subclasses. Each one supplies
 * a number, a display name and one SQL script. Migration 1 creates the whole base schema:
 * projects, conversations, tasks and their events, tool calls, grants, budget reservations and
 * ledger, artifacts, documents and chunks, memory and open questions. It enforces several rules
 * through unique and partial indexes. Migration 2 links document revisions to each other and adds
 * page and sheet to chunks, so it needs the tables that migration 1 creates.
 */
using Microsoft.Data.Sqlite;

namespace Zalvoro.V2.Engine.Migrazioni;

/// <summary>
/// Lo schema di base.
/// </summary>
public sealed class M001Base : MigrazioneSql
{
    /// <summary>
    /// Number 1 marks the base migration. M002Revisioni returns 2 and alters the documents and
    /// chunks tables that this script creates.
    /// </summary>
    public override int Numero => 1;
    public override string Nome => "schema di base";

    /// <summary>
    /// Every statement uses IF NOT EXISTS, so running the script again leaves existing tables and
    /// indexes untouched. The unique indexes carry the rules. ux_doc_project_hash rejects a second
    /// document with the same sha256 in one project. The budget_ledger key on reservation_id allows
    /// one settlement row per reservation. ux_mem_key maps a NULL user_id or project_id to '' so
    /// that two live entries with a NULL user and the same key collide, which plain NULLs would not
    /// do in a SQLite unique index. Superseded memory entries and answered questions drop out of
    /// their partial indexes, so a replacement can then be inserted.
    /// </summary>
    protected override string Sql => """

        CREATE TABLE IF NOT EXISTS projects (
            project_id TEXT PRIMARY KEY, tenant_id TEXT NOT NULL, name TEXT NOT NULL,
            customer TEXT NOT NULL, revision TEXT NOT NULL, root_path TEXT NOT NULL,
            created_at TEXT NOT NULL);

        CREATE TABLE IF NOT EXISTS conversations (
            conversation_id TEXT PRIMARY KEY,
            project_id TEXT NOT NULL REFERENCES projects(project_id),
            title TEXT NOT NULL, created_at TEXT NOT NULL);
        CREATE INDEX IF NOT EXISTS ix_conv_project ON conversations(project_id);

        CREATE TABLE IF NOT EXISTS tasks (
            task_id TEXT PRIMARY KEY,
            conversation_id TEXT NOT NULL REFERENCES conversations(conversation_id),
            project_id TEXT NOT NULL REFERENCES projects(project_id),
            goal TEXT NOT NULL, status TEXT NOT NULL,
            stop_reason TEXT NOT NULL, stop_detail TEXT NOT NULL,
            limits_json TEXT NOT NULL, created_at TEXT NOT NULL, updated_at TEXT NOT NULL);
        CREATE INDEX IF NOT EXISTS ix_task_project ON tasks(project_id);
        CREATE INDEX IF NOT EXISTS ix_task_conv ON tasks(conversation_id);

        CREATE TABLE IF NOT EXISTS task_events (
            task_id TEXT NOT NULL REFERENCES tasks(task_id),
            seq INTEGER NOT NULL,
            project_id TEXT NOT NULL,
            kind TEXT NOT NULL, at TEXT NOT NULL, payload TEXT NOT NULL,
            PRIMARY KEY (task_id, seq));

        CREATE TABLE IF NOT EXISTS tool_calls (
            call_id TEXT PRIMARY KEY,
            task_id TEXT NOT NULL REFERENCES tasks(task_id),
            project_id TEXT NOT NULL,
            tool_name TEXT NOT NULL, effect INTEGER NOT NULL,
            arguments TEXT NOT NULL, fingerprint TEXT NOT NULL,
            status TEXT NOT NULL, result TEXT, error TEXT, grant_id TEXT,
            requested_at TEXT NOT NULL, started_at TEXT, completed_at TEXT);
        CREATE INDEX IF NOT EXISTS ix_calls_task ON tool_calls(task_id);

        CREATE TABLE IF NOT EXISTS grants (
            grant_id TEXT PRIMARY KEY,
            project_id TEXT NOT NULL,
            effect INTEGER NOT NULL,
            target_fingerprint TEXT,
            single_use INTEGER NOT NULL,
            consumed INTEGER NOT NULL,
            granted_by TEXT NOT NULL, granted_at TEXT NOT NULL,
            expires_at TEXT, revoked_reason TEXT);
        CREATE INDEX IF NOT EXISTS ix_grants_lookup ON grants(project_id, effect, target_fingerprint);

        CREATE TABLE IF NOT EXISTS budget_reservations (
            reservation_id TEXT PRIMARY KEY,
            task_id TEXT NOT NULL REFERENCES tasks(task_id),
            tokens INTEGER NOT NULL, cost TEXT,
            purpose TEXT NOT NULL, status TEXT NOT NULL,
            created_at TEXT NOT NULL, closed_at TEXT);
        CREATE INDEX IF NOT EXISTS ix_res_task ON budget_reservations(task_id, status);

        -- Una sola riga di consuntivo per prenotazione: la liquidazione è idempotente.
        CREATE TABLE IF NOT EXISTS budget_ledger (
            reservation_id TEXT PRIMARY KEY REFERENCES budget_reservations(reservation_id),
            task_id TEXT NOT NULL REFERENCES tasks(task_id),
            provider TEXT NOT NULL, model TEXT NOT NULL,
            input_tokens INTEGER NOT NULL, output_tokens INTEGER NOT NULL,
            cost TEXT, cost_measured INTEGER NOT NULL, note TEXT,
            at TEXT NOT NULL);
        CREATE INDEX IF NOT EXISTS ix_ledger_task ON budget_ledger(task_id);

        CREATE TABLE IF NOT EXISTS artifacts (
            artifact_id TEXT PRIMARY KEY,
            project_id TEXT NOT NULL, task_id TEXT NOT NULL,
            relative_path TEXT NOT NULL, kind TEXT NOT NULL,
            sha256 TEXT NOT NULL, bytes INTEGER NOT NULL,
            stage TEXT NOT NULL, description TEXT NOT NULL, created_at TEXT NOT NULL);
        CREATE INDEX IF NOT EXISTS ix_artifacts_project ON artifacts(project_id);

        CREATE TABLE IF NOT EXISTS documents (
            document_id TEXT PRIMARY KEY,
            project_id TEXT NOT NULL REFERENCES projects(project_id),
            file_name TEXT NOT NULL, relative_path TEXT NOT NULL, kind TEXT NOT NULL,
            sha256 TEXT NOT NULL, bytes INTEGER NOT NULL, revision TEXT NOT NULL,
            imported_at TEXT NOT NULL, chunk_count INTEGER NOT NULL,
            instruction_attempts INTEGER NOT NULL, import_note TEXT NOT NULL);
        CREATE UNIQUE INDEX IF NOT EXISTS ux_doc_project_hash ON documents(project_id, sha256);
        CREATE INDEX IF NOT EXISTS ix_doc_project ON documents(project_id);

        CREATE TABLE IF NOT EXISTS chunks (
            chunk_id TEXT PRIMARY KEY,
            document_id TEXT NOT NULL REFERENCES documents(document_id),
            project_id TEXT NOT NULL,
            idx INTEGER NOT NULL, start_line INTEGER NOT NULL, end_line INTEGER NOT NULL,
            text TEXT NOT NULL);
        CREATE INDEX IF NOT EXISTS ix_chunks_doc ON chunks(document_id, idx);
        CREATE INDEX IF NOT EXISTS ix_chunks_project ON chunks(project_id);

        CREATE TABLE IF NOT EXISTS memory (
            entry_id TEXT PRIMARY KEY,
            scope TEXT NOT NULL, tenant_id TEXT NOT NULL,
            user_id TEXT, project_id TEXT,
            key TEXT NOT NULL, value TEXT NOT NULL,
            provenance TEXT NOT NULL,
            created_at TEXT NOT NULL, updated_at TEXT NOT NULL, superseded_by TEXT);
        CREATE INDEX IF NOT EXISTS ix_mem_scope ON memory(scope, tenant_id, user_id, project_id);
        -- Una sola voce viva per chiave in ciascun ambito: aggiornare un fatto significa
        -- sostituirlo, non affiancarne un secondo che dice un'altra cosa.
        CREATE UNIQUE INDEX IF NOT EXISTS ux_mem_key ON memory(
            scope, tenant_id, COALESCE(user_id,''), COALESCE(project_id,''), key)
            WHERE superseded_by IS NULL;

        CREATE TABLE IF NOT EXISTS open_questions (
            question_id TEXT PRIMARY KEY,
            project_id TEXT NOT NULL, task_id TEXT NOT NULL,
            subject TEXT NOT NULL, missing TEXT NOT NULL, consequence TEXT NOT NULL,
            created_at TEXT NOT NULL, answered_at TEXT, answer TEXT);
        CREATE INDEX IF NOT EXISTS ix_q_project ON open_questions(project_id);
        -- La stessa domanda aperta non si accumula a ogni ripresa.
        CREATE UNIQUE INDEX IF NOT EXISTS ux_q_aperta ON open_questions(project_id, subject)
            WHERE answered_at IS NULL;
        """;
}

/// <summary>
/// Le revisioni dei documenti, e pagina e foglio sul pezzo.
/// <para>
/// Una seconda edizione di un documento si segna come sostituto della prima, e la
/// revisione superata resta registrata.</para>
/// </summary>
public sealed class M002Revisioni : MigrazioneSql
{
    /// <summary>
    /// This migration depends on the documents and chunks tables that M001Base, numbered 1,
    /// creates.
    /// </summary>
    public override int Numero => 2;
    public override string Nome => "revisioni dei documenti, pagina e foglio";

    /// <summary>
    /// SQLite's ALTER TABLE ADD COLUMN has no IF NOT EXISTS form, so this script fails with a
    /// duplicate column error if the columns are already there. It must be applied only once. The
    /// new columns are nullable and have no default, so existing rows get NULL. As a result, every
    /// document already stored counts as current under ix_doc_corrente, and older chunks carry no
    /// page or sheet. The index is partial: it holds only rows whose superseded_by is NULL, which
    /// makes it possible to look up the current revision by project and file name.
    /// </summary>
    protected override string Sql => """
        ALTER TABLE documents ADD COLUMN superseded_by TEXT;
        ALTER TABLE documents ADD COLUMN supersedes    TEXT;

        ALTER TABLE chunks ADD COLUMN page  INTEGER;
        ALTER TABLE chunks ADD COLUMN sheet TEXT;

        -- Il documento corrente di un file è uno solo. L'indice è parziale: le revisioni
        -- superate restano, e non contano per l'unicità.
        CREATE INDEX IF NOT EXISTS ix_doc_corrente
            ON documents(project_id, file_name) WHERE superseded_by IS NULL;
        """;
}
