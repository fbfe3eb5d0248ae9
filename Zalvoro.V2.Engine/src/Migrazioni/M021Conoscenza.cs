/*
 * Creates the shared-knowledge tables: local drafts per project, contributions per account with a
 * state limited by a CHECK, a numbered log of reviews, and feedback per account on each
 * contribution. UNIQUE(progetto_id, impronta) stops the same impronta from being drafted twice in
 * one project, and UNIQUE(conto_id, impronta) stops one account from contributing it twice.
 */
namespace Zalvoro.V2.Engine.Migrazioni;

public sealed class M021Conoscenza : MigrazioneSql {
    public override int Numero => 21;
    public override string Nome => "conoscenza condivisa: bozze, revisione e riscontri";
    /// <summary>
    /// Unlike the earlier migrations, these statements have no IF NOT EXISTS, so SQLite rejects the
    /// script if any of the tables or the index already exist. The draft's project reference
    /// declares ON DELETE CASCADE. contributo_id on a draft is nullable and carries no reference.
    /// conoscenza_riscontri keys on (contributo_id, conto_id), which gives one feedback per account
    /// per contribution, and limits esito to utile, non_applicabile or errata. The
    /// conoscenza_catalogo index on (stato, numero) lists the contributions in one state in number
    /// order.
    /// </summary>
    protected override string Sql =>
        "CREATE TABLE conoscenza_bozze (\n"+
        "    id TEXT PRIMARY KEY, progetto_id TEXT NOT NULL REFERENCES projects(project_id) ON DELETE CASCADE,\n"+
        "    lezione TEXT NOT NULL, impronta TEXT NOT NULL, prova_locale TEXT NOT NULL,\n"+
        "    creata_il TEXT NOT NULL, contributo_id TEXT,\n"+
        "    UNIQUE(progetto_id, impronta));\n"+
        "CREATE TABLE conoscenza_contributi (\n"+
        "    numero INTEGER PRIMARY KEY AUTOINCREMENT, id TEXT NOT NULL UNIQUE,\n"+
        "    conto_id TEXT NOT NULL, lezione TEXT NOT NULL, impronta TEXT NOT NULL,\n"+
        "    stato TEXT NOT NULL CHECK(stato IN ('in_revisione','pubblicata','rifiutata','ritirata')),\n"+
        "    creato_il TEXT NOT NULL, pubblicato_il TEXT, nota_revisione TEXT,\n"+
        "    consenso_versione TEXT NOT NULL, consenso_il TEXT NOT NULL,\n"+
        "    UNIQUE(conto_id, impronta));\n"+
        "CREATE INDEX conoscenza_catalogo ON conoscenza_contributi(stato, numero);\n"+
        "CREATE TABLE conoscenza_revisioni (\n"+
        "    numero INTEGER PRIMARY KEY AUTOINCREMENT, contributo_id TEXT NOT NULL,\n"+
        "    attore TEXT NOT NULL, stato TEXT NOT NULL, impronta TEXT NOT NULL,\n"+
        "    nota TEXT NOT NULL, istante TEXT NOT NULL);\n"+
        "CREATE TABLE conoscenza_riscontri (\n"+
        "    contributo_id TEXT NOT NULL REFERENCES conoscenza_contributi(id),\n"+
        "    conto_id TEXT NOT NULL, esito TEXT NOT NULL\n"+
        "        CHECK(esito IN ('utile','non_applicabile','errata')),\n"+
        "    istante TEXT NOT NULL, PRIMARY KEY(contributo_id, conto_id));";
}
