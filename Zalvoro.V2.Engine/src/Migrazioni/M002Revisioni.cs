/*
 * Migration 2 adds revision links to documents and a page and sheet to chunks, plus an index on
 * each file's current document. ALTER TABLE ADD COLUMN has no IF NOT EXISTS form, so the script
 * depends on running once, after migration 1. The new columns are nullable: existing documents
 * count as current (superseded_by NULL), and existing chunks have no page or sheet.
 */
namespace Zalvoro.V2.Engine.Migrazioni;

/// <summary>
/// La revisione e la pagina del documento. Un capitolo senza la revisione a cui appartiene
/// non e' una prova: e' l'indirizzo di un testo che si e' riscritto da solo.
///
/// Una nuova revisione del PDF non sostituisce la vecchia: la supera, e resta
/// consultabile come tale. Chi cita un capitolo deve poter dire ancora oggi a quale
/// edizione si riferiva, non trovarsela al posto di quella vecchia.
/// </summary>
public sealed class M002Revisioni : MigrazioneSql
{
    public override int Numero => 2;
    public override string Nome => "revisioni dei documenti, pagina e foglio";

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
