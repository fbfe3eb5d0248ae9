/*
 * Creates two tables for the agent engine: sessioni_agente, keyed by conversation_id so that each
 * conversation holds at most one session row, and turni_agente, with one row per request to the
 * model, linked to a conversation and a task. Both tables and their three indexes use IF NOT
 * EXISTS, so running the script on a database that already has them changes nothing. In
 * turni_agente only esito and concluso_il are nullable, so a turn can be inserted before its
 * outcome is known and completed later.
 */
namespace Zalvoro.V2.Engine.Migrazioni;

/// <summary>
/// Le sessioni del motore dell'agente e i TURNI.
///
/// Il modello è questo, ed è diverso da quello messo su la prima volta: c'è una sola
/// sessione viva per conversazione — l'ultimo filo aperto, l'unico che ha senso riprendere
/// — e ci sono i turni, cioè le richieste fatte al modello, ognuna con il proprio esito.
/// </summary>
public sealed class M006SessioniAgente : MigrazioneSql
{
    /// <summary>
    /// Reports 6 as this migration's number. Across these classes the numbers run from 6 to 21, one
    /// per class, with no repeats.
    /// </summary>
    public override int Numero => 6;
    /// <summary>
    /// Nome is only a readable label. The Sql text below never uses it.
    /// </summary>
    public override string Nome => "sessioni del motore dell'agente e turni";

    /// <summary>
    /// The primary key on conversation_id means that inserting a second session for the same
    /// conversation conflicts with the existing row instead of adding another.
    /// turni_agente.sessione is plain text with no reference to sessioni_agente. The session index
    /// on project_id serves lookups by project, and the two turn indexes serve lookups by
    /// conversation and by task. motivo_ripresa and dettaglio default to the empty string, so a row
    /// that never sets them holds '' rather than NULL.
    /// </summary>
    protected override string Sql =>
        "CREATE TABLE IF NOT EXISTS sessioni_agente (\n" +
        "    conversation_id TEXT PRIMARY KEY REFERENCES conversations(conversation_id),\n" +
        "    project_id      TEXT NOT NULL REFERENCES projects(project_id),\n" +
        "    backend         TEXT NOT NULL,          -- Interno | Codex\n" +
        "    sessione        TEXT NOT NULL,          -- l'identificativo del filo presso il motore\n" +
        "    modello         TEXT NOT NULL,\n" +
        "    aperta_il       TEXT NOT NULL,\n" +
        "    vista_il        TEXT NOT NULL,\n" +
        "    -- Vuoto quando la ripresa e' riuscita. Valorizzato quando il filo non era piu'\n" +
        "    -- recuperabile e se n'e' aperto un altro: la ripresa NON va simulata.\n" +
        "    motivo_ripresa  TEXT NOT NULL DEFAULT '');\n" +
        "\n" +
        "CREATE INDEX IF NOT EXISTS ix_sessioni_agente_progetto ON sessioni_agente(project_id);\n" +
        "\n" +
        "CREATE TABLE IF NOT EXISTS turni_agente (\n" +
        "    turno_id        TEXT PRIMARY KEY,\n" +
        "    conversation_id TEXT NOT NULL REFERENCES conversations(conversation_id),\n" +
        "    task_id         TEXT NOT NULL REFERENCES tasks(task_id),\n" +
        "    sessione        TEXT NOT NULL,\n" +
        "    avviato_il      TEXT NOT NULL,\n" +
        "    -- Completato | Interrotto | Fallito | QuotaEsaurita | Ignoto. Finche' e' NULL il\n" +
        "    -- turno e' in corso; se il programma muore adesso, alla riapertura risulta IGNOTO,\n" +
        "    -- che e' la verita' e non «fallito».\n" +
        "    esito           TEXT,\n" +
        "    concluso_il     TEXT,\n" +
        "    dettaglio       TEXT NOT NULL DEFAULT '');\n" +
        "\n" +
        "CREATE INDEX IF NOT EXISTS ix_turni_agente_conversazione ON turni_agente(conversation_id);\n" +
        "CREATE INDEX IF NOT EXISTS ix_turni_agente_attivita ON turni_agente(task_id);";
}
