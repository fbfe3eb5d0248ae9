namespace Zalvoro.V2.Engine.Migrazioni;

/// <summary>Conoscenza condivisa: bozze locali, pubblicazione esplicita, revisione e riscontri
/// separati dall'autore originale. Lo stesso contenuto per un conto resta una sola lezione.</summary>
public sealed class M021Conoscenza : MigrazioneSql
{
    public override int Numero => 21;
    public override string Nome => "conoscenza condivisa: bozze, revisione e riscontri";

    protected override string Sql =>
        """
        CREATE TABLE conoscenza_bozze (
            id TEXT PRIMARY KEY, progetto_id TEXT NOT NULL REFERENCES projects(project_id) ON DELETE CASCADE,
            lezione TEXT NOT NULL, impronta TEXT NOT NULL, prova_locale TEXT NOT NULL,
            creata_il TEXT NOT NULL, contributo_id TEXT,
            UNIQUE(progetto_id, impronta));
        CREATE TABLE conoscenza_contributi (
            numero INTEGER PRIMARY KEY AUTOINCREMENT, id TEXT NOT NULL UNIQUE,
            conto_id TEXT NOT NULL, lezione TEXT NOT NULL, impronta TEXT NOT NULL,
            stato TEXT NOT NULL CHECK(stato IN ('in_revisione','pubblicata','rifiutata','ritirata')),
            creato_il TEXT NOT NULL, pubblicato_il TEXT, nota_revisione TEXT,
            consenso_versione TEXT NOT NULL, consenso_il TEXT NOT NULL,
            UNIQUE(conto_id, impronta));
        CREATE INDEX conoscenza_catalogo ON conoscenza_contributi(stato, numero);
        CREATE TABLE conoscenza_revisioni (
            numero INTEGER PRIMARY KEY AUTOINCREMENT, contributo_id TEXT NOT NULL,
            attore TEXT NOT NULL, stato TEXT NOT NULL, impronta TEXT NOT NULL,
            nota TEXT NOT NULL, istante TEXT NOT NULL);
        CREATE TABLE conoscenza_riscontri (
            contributo_id TEXT NOT NULL REFERENCES conoscenza_contributi(id),
            conto_id TEXT NOT NULL, esito TEXT NOT NULL
                CHECK(esito IN ('utile','non_applicabile','errata')),
            istante TEXT NOT NULL, PRIMARY KEY(contributo_id, conto_id));
        """;
}

public sealed class M022PartecipazioneConoscenza : MigrazioneSql
{
    public override int Numero => 22;
    public override string Nome => "adesione facoltativa e invio automatico della conoscenza";

    protected override string Sql =>
        """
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

/// <summary>Accodamento persistente: un messaggio vale quando la transazione è confermata,
/// non quando è disponibile la rete. I messaggi di una conversazione restano in ordine.</summary>
public sealed class M023CodaMessaggi : MigrazioneSql
{
    public override int Numero => 23;
    public override string Nome => "coda persistente dei messaggi e invii incerti";

    protected override string Sql =>
        """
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

/// <summary>Importazione di una cartella di fonti: ogni file conserva il percorso relativo con
/// cui si presentava. Le copie dei cicli precedenti restano (supersessione); al posto del
/// vincolo su sha256 intero ne viene uno su sha256 dei documenti importati a mano e uno per
/// percorso di quelli correnti da cartella.</summary>
public sealed class M024PercorsiFonti : MigrazioneSql
{
    public override int Numero => 24;
    public override string Nome => "percorsi delle fonti importate da cartella";

    protected override string Sql =>
        """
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

/// <summary>La connessione PLC di ogni commessa è DATO persistente nel suo database: trasporto,
/// percorso PROFIBUS o parametri di rete.</summary>
public sealed class M025ComunicazionePlc : MigrazioneSql
{
    public override int Numero => 25;
    public override string Nome => "connessione PLC persistente della commessa";

    protected override string Sql =>
        """
        CREATE TABLE project_plc_connection (
            project_id TEXT PRIMARY KEY REFERENCES projects(project_id) ON DELETE CASCADE,
            configurazione_json TEXT NOT NULL
        );
        """;
}
