namespace Zalvoro.V2.Engine.Migrazioni;

/// <summary>
/// Le sessioni del motore dell'agente e i turni.
///
/// Per ogni conversazione si tiene l'identificativo del filo presso il motore, cosi' che un
/// turno successivo possa riprenderlo.
///
/// <c>motivo_ripresa</c> e' la differenza fra «il filo continua» e «ne e' aperto uno nuovo».
/// Vuoto, la ripresa e' riuscita; con un motivo, quel turno ha aperto un filo nuovo e la
/// colonna dice perche'.
///
/// <c>turni_agente</c> e' il registro dei turni: un turno senza esito e' ancora in corso, e
/// con l'esito si registra come si e' concluso.
/// </summary>
public sealed class M006SessioniAgente : MigrazioneSql
{
    public override int Numero => 6;
    public override string Nome => "sessioni del motore dell'agente e turni";

    protected override string Sql => """
        CREATE TABLE IF NOT EXISTS sessioni_agente (
            conversation_id TEXT PRIMARY KEY REFERENCES conversations(conversation_id),
            project_id      TEXT NOT NULL REFERENCES projects(project_id),
            backend         TEXT NOT NULL,          -- Interno | Codex
            sessione        TEXT NOT NULL,          -- l'identificativo del filo presso il motore
            modello         TEXT NOT NULL,
            aperta_il       TEXT NOT NULL,
            vista_il        TEXT NOT NULL,
            -- Vuoto quando la ripresa e' riuscita. Valorizzato quando il filo non era piu'
            -- recuperabile e se n'e' aperto un altro: la ripresa NON va simulata.
            motivo_ripresa  TEXT NOT NULL DEFAULT '');

        CREATE INDEX IF NOT EXISTS ix_sessioni_agente_progetto ON sessioni_agente(project_id);

        CREATE TABLE IF NOT EXISTS turni_agente (
            turno_id        TEXT PRIMARY KEY,
            conversation_id TEXT NOT NULL REFERENCES conversations(conversation_id),
            task_id         TEXT NOT NULL REFERENCES tasks(task_id),
            sessione        TEXT NOT NULL,
            avviato_il      TEXT NOT NULL,
            -- Completato | Interrotto | Fallito | QuotaEsaurita | Ignoto. Finche' e' NULL il
            -- turno e' in corso; se il programma muore adesso, alla riapertura risulta IGNOTO,
            -- che e' la verita' e non «fallito».
            esito           TEXT,
            concluso_il     TEXT,
            dettaglio       TEXT NOT NULL DEFAULT '');

        CREATE INDEX IF NOT EXISTS ix_turni_agente_conversazione ON turni_agente(conversation_id);
        CREATE INDEX IF NOT EXISTS ix_turni_agente_attivita ON turni_agente(task_id);
        """;
}
