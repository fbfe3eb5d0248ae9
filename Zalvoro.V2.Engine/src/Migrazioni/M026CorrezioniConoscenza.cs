namespace Zalvoro.V2.Engine.Migrazioni;

/// <summary>Un errore non classificabile automaticamente può diventare una lezione solo dopo una
/// descrizione umana del tecnico. La scheda deriva dalle prove del progetto.</summary>
public sealed class M026CorrezioniConoscenza : MigrazioneSql
{
    public override int Numero => 26;
    public override string Nome => "correzioni con prove e memoria privata delle schede non condivisibili";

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
