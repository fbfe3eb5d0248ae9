/*
 * Keeps a project's data in one SQLite file and serves all reads and writes through a single
 * connection that every method guards with the private `_gate` lock. The data covers projects,
 * conversations, tasks with their numbered event log, tool-call records, artifacts and open
 * questions. Each write opens its own transaction, runs one or more commands and commits before
 * the lock is released. Task events are raised to `EventoAggiunto` subscribers only after that
 * commit. Code outside the class shares the same connection and lock through `Connection`/`Gate`,
 * `InTransazione` and `InLettura`, so every access is serialized on one mutex.
 */
using Microsoft.Data.Sqlite;
using Zalvoro.V2.Core;
using Zalvoro.V2.Engine.Migrazioni;
using System.Text.Json;

namespace Zalvoro.V2.Engine;

/// Store SQLite dell'engine. Una connessione, WAL, transazioni esplicite.
/// Ogni scrittura che coinvolge lo stato o la valutazione passa da qui.
public sealed class ZalvoroStore : IDisposable
{
    /// <summary>
    /// The one connection used by every command here and by the two child stores. It is opened in
    /// the constructor and released only in `Dispose` or when opening fails.
    /// </summary>
    private readonly SqliteConnection _cn;
    /// <summary>
    /// Created the first time `SessioniAgente` is read, then reused for the life of the store.
    /// </summary>
    private SessioniAgenteStore? _sessioniAgente;
    /// <summary>
    /// Created the first time `CodaMessaggi` is read, then reused, as with `_sessioniAgente`.
    /// </summary>
    private CodaMessaggiStore? _codaMessaggi;
    /// Il mutex e' interno: nessun chiamante puo' dimenticarsene.
    private readonly object _gate = new();

    /// Migrazioni applicate in apertura; vuoto se lo schema era gia' allineato.
    public IReadOnlyList<string> MigrazioniApplicate { get; private set; } = [];

    public ZalvoroStore(string databasePath)
    {
        // The folder is taken from the absolute form of the path, so a relative name such as
        // "data/z.db" resolves against the current directory before it is created.
        var dir = Path.GetDirectoryName(Path.GetFullPath(databasePath));
        // The check skips the call when the path has no parent folder. `CreateDirectory` does
        // nothing if the folder already exists.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        // Foreign keys are switched on for this connection in the connection string, so
        // constraints between tables are enforced on every command it runs.
        _cn = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource  = databasePath,
            Mode        = SqliteOpenMode.ReadWriteCreate,
            Cache       = SqliteCacheMode.Private,
            ForeignKeys = true
        }.ToString());

        try
        {
            // Opening with ReadWriteCreate creates the file if it does not exist yet.
            _cn.Open();

            // Percorso LETTO da SQLite, non rimesso insieme: qui si fondano
            // il journal WAL e lo scarto dei tentativi falliti. Va LETTO
            // PRIMA della verifica, quella che rifiuta il percorso in
            // pacchetto. In memoria non ha percorso.
            DatabasePhysicalPath = databasePath == ":memory:"
                ? null
                : PercorsoArchivioSqlite.Leggi(_cn);

            // Un database in pacchetto si apre atomicamente o non si apre:
            // mai un percorso a meta'. La verifica vale solo adesso, sul
            // percorso appena letto.
            if (DatabasePhysicalPath is not null)
                PercorsoArchivioSqlite.Verifica(
                    Path.GetFullPath(databasePath),
                    DatabasePhysicalPath,
                    Path.Combine(Environment.GetFolderPath(
                                     Environment.SpecialFolder.LocalApplicationData),
                                 "Packages"));

            // The order of these steps matters: WAL and FULL sync are set before `Migrate`, so
            // schema changes already run under the final journal and sync settings.
            Exec("PRAGMA journal_mode=WAL;");
            Exec("PRAGMA synchronous=FULL;");
            // Migrations run inside the constructor. A failing migration therefore ends up in the
            // catch below and the store is never returned.
            Migrate();
        }
        catch
        {
            // Senza svuotare il pool i descrittori sul database resterebbero
            // vivi e il file bloccato per tutta la vita del processo.
            SqliteConnection.ClearPool(_cn);
            // The exception is rethrown after cleanup, so callers see the original error from the
            // step that failed.
            _cn.Dispose();
            throw;
        }
    }

    /// <summary>
    /// This is the data source exactly as written in the connection string, for example ":memory:"
    /// or the requested path. It may differ from `DatabasePhysicalPath`.
    /// </summary>
    public string DatabasePath => _cn.DataSource;

    /// Archivio fisico reale dopo l'apertura; null in memoria. Distinto da
    /// `DatabasePath`: su un'identita' in pacchetto la virtualizzazione del
    /// filesystem consegna un percorso canonico diverso da quello richiesto.
    public string? DatabasePhysicalPath { get; }

    /// <summary>
    /// Runs one statement with no result set and no transaction. Parameters are given as name/value
    /// pairs, and a null value is sent as SQL NULL.
    /// </summary>
    private void Exec(string sql, params (string, object?)[] p)
    {
        using var cmd = _cn.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in p)
            cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    /// Schema versionato: PRAGMA user_version + migrazioni sequenziali.
    private void Migrate()
    {
        // `Applica` brings the schema forward using the full migration list. Its result supplies
        // both the resulting version (from `A`) and the names of the migrations it applied.
        var esito = new Migratore(Migratore.Tutte).Applica(_cn);
        VersioneSchema = esito.A;
        MigrazioniApplicate = esito.Applicate;
    }

    /// <summary>
    /// Holds the schema version reached at open. Only `Migrate` sets it, so it stays fixed for the
    /// life of the store.
    /// </summary>
    public int VersioneSchema { get; private set; }

    /// <summary>
    /// Opens a transaction on the shared connection without taking `_gate`, so the caller must
    /// already hold the lock. The connection can hold only one transaction at a time, so a second
    /// `Begin` while one is open fails.
    /// </summary>
    public SqliteTransaction Begin() => _cn.BeginTransaction();

    /// Sessioni agente persistenti: stesso `_gate`, stessa connessione, uno
    /// store per famiglia di invarianti.
    public SessioniAgenteStore SessioniAgente =>
        _sessioniAgente ??= new SessioniAgenteStore(_cn, _gate);

    /// Coda dei messaggi persistente: stesso `_gate`, stessa connessione,
    /// stesso pattern delle sessioni agente.
    public CodaMessaggiStore CodaMessaggi =>
        _codaMessaggi ??= new CodaMessaggiStore(_cn, _gate);

    // ----- project -----
    public Project CreateProject(Project p)
    {
        // Only the database row is written under the lock. The workspace folder is created after
        // the commit and outside the lock.
        lock (_gate)
        {
            using var tx = Begin();
            InserisciProgetto(_cn, tx, p);
            tx.Commit();
        }
        // The row is already committed when this runs. If creating the folder throws, the project
        // stays in the table and the exception reaches the caller.
        p.Workspace.EnsureCreated();
        return p;
    }

    /// Inserimento senza apertura di workspace: la transazione di nascita del
    /// workspace deve poter confermare anche quando la cartella non si crea
    /// ancora.
    public static void InserisciProgetto(
        SqliteConnection cn, SqliteTransaction tx, Project p)
    {
        // This static method works only on the connection and transaction passed in. It neither
        // locks nor commits, so the caller owns both the transaction and `_gate`.
        using var cmd = cn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "INSERT INTO projects (project_id, tenant_id, name, customer, revision, root_path, created_at, icona, colore, costruttore)\r\n"
                        + "VALUES ($id,$t,$n,$c,$r,$p,$ca,$ic,$co,$cs);";
        // The builder value is normalized before it is written. `ReadProject` normalizes it again
        // on read, so callers always get the normalized form.
        cmd.Parameters.AddWithValue("$cs", Costruttori.Normalizza(p.Costruttore));
        cmd.Parameters.AddWithValue("$id", p.ProjectId);
        cmd.Parameters.AddWithValue("$t", p.TenantId);
        cmd.Parameters.AddWithValue("$n", p.Name);
        cmd.Parameters.AddWithValue("$c", p.Customer);
        cmd.Parameters.AddWithValue("$r", p.Revision);
        cmd.Parameters.AddWithValue("$p", p.RootPath);
        // Dates are stored as round-trip "O" text and parsed back with `DateTimeOffset.Parse`. The
        // same format is used for every timestamp column in this class.
        cmd.Parameters.AddWithValue("$ca", p.CreatedAt.ToString("O"));
        cmd.Parameters.AddWithValue("$ic", p.Icona);
        cmd.Parameters.AddWithValue("$co", p.Colore);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns null when no row has the given id.
    /// </summary>
    public Project? GetProject(string projectId)
    {
        lock (_gate)
        {
            using var cmd = _cn.CreateCommand();
            cmd.CommandText = "SELECT project_id,tenant_id,name,customer,revision,root_path,created_at,icona,colore,costruttore FROM projects WHERE project_id=$id;";
            cmd.Parameters.AddWithValue("$id", projectId);
            using var r = cmd.ExecuteReader();
            return r.Read() ? ReadProject(r) : null;
        }
    }

    public IReadOnlyList<Project> ListProjects()
    {
        lock (_gate)
        {
            var list = new List<Project>();
            using var cmd = _cn.CreateCommand();
            // Projects are listed by the created_at text column, oldest string first.
            cmd.CommandText = "SELECT project_id,tenant_id,name,customer,revision,root_path,created_at,icona,colore,costruttore FROM projects ORDER BY created_at;";
            using var r = cmd.ExecuteReader();
            while (r.Read()) list.Add(ReadProject(r));
            return list;
        }
    }

    /// <summary>
    /// The column indexes follow the SELECT order shared by `GetProject` and `ListProjects`, so a
    /// new column must be added to both queries and here at the same position.
    /// </summary>
    private static Project ReadProject(SqliteDataReader r) => new(
        r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3),
        r.GetString(4), r.GetString(5), DateTimeOffset.Parse(r.GetString(6)),
        r.GetString(7), r.GetString(8), Costruttori.Normalizza(r.GetString(9)));

    /// <summary>
    /// An unknown project id updates zero rows and returns without error.
    /// </summary>
    public void AggiornaCostruttore(string projectId, string costruttore)
    {
        lock (_gate)
        {
            using var tx = Begin(); using var cmd = _cn.CreateCommand(); cmd.Transaction = tx;
            cmd.CommandText = "UPDATE projects SET costruttore=$cs WHERE project_id=$id;";
            cmd.Parameters.AddWithValue("$cs", Costruttori.Normalizza(costruttore));
            cmd.Parameters.AddWithValue("$id", projectId);
            cmd.ExecuteNonQuery();
            tx.Commit();
        }
    }

    /// Aggiorna solo i campi presentazione del progetto (icona/colore).
    /// Le stringhe vuote annullano (default app).
    public void AggiornaAspettoProgetto(string projectId, string icona, string colore)
    {
        lock (_gate)
        {
            using var tx = Begin(); using var cmd = _cn.CreateCommand(); cmd.Transaction = tx;
            cmd.CommandText = "UPDATE projects SET icona=$ic, colore=$co WHERE project_id=$id;";
            // A null icon or color is stored as an empty string, which the summary above treats as
            // the app default.
            cmd.Parameters.AddWithValue("$ic", icona ?? "");
            cmd.Parameters.AddWithValue("$co", colore ?? "");
            cmd.Parameters.AddWithValue("$id", projectId);
            cmd.ExecuteNonQuery();
            tx.Commit();
        }
    }

    // ----- conversation -----
    public Conversation CreateConversation(Conversation c)
    {
        lock (_gate)
        {
            // Inserts a conversation row. The caller supplies the id and creation time, and
            // nothing here checks that the project exists beyond the foreign-key setting of the
            // connection.
            using var tx = Begin(); using var cmd = _cn.CreateCommand(); cmd.Transaction = tx;
            cmd.CommandText = "INSERT INTO conversations (conversation_id,project_id,title,created_at) VALUES ($i,$p,$t,$c);";
            cmd.Parameters.AddWithValue("$i", c.ConversationId);
            cmd.Parameters.AddWithValue("$p", c.ProjectId);
            cmd.Parameters.AddWithValue("$t", c.Title);
            cmd.Parameters.AddWithValue("$c", c.CreatedAt.ToString("O"));
            cmd.ExecuteNonQuery();
            tx.Commit();
        }
        return c;
    }

    /// <summary>
    /// Returns null when no conversation has this id.
    /// </summary>
    public Conversation? GetConversation(string conversationId)
    {
        lock (_gate)
        {
            using var cmd = _cn.CreateCommand();
            cmd.CommandText = "SELECT conversation_id,project_id,title,created_at FROM conversations WHERE conversation_id=$c;";
            cmd.Parameters.AddWithValue("$c", conversationId);
            using var r = cmd.ExecuteReader();
            return r.Read()
                ? new Conversation(r.GetString(0), r.GetString(1), r.GetString(2), DateTimeOffset.Parse(r.GetString(3)))
                : null;
        }
    }

    // created_at e' salvato con DateTimeOffset.ToString("O"): viene idratato
    // come DateTimeOffset (vedi GetConversation sopra).
    public IReadOnlyList<Conversation> ListConversations(string projectId)
    {
        // The newest conversation comes first. When two share the same created_at, the one
        // inserted later (higher rowid) comes first.
        lock (_gate)
        {
            var out_ = new List<Conversation>();
            using var cmd = _cn.CreateCommand();
            // created_at da solo puo' coincidere per chat create nello stesso
            // istante: senza un tie-breaker l'ordine dipendeva da SQLite.
            cmd.CommandText = "SELECT conversation_id,project_id,title,created_at FROM conversations WHERE project_id=$p ORDER BY created_at DESC, rowid DESC;";
            cmd.Parameters.AddWithValue("$p", projectId);
            using var r = cmd.ExecuteReader();
            while (r.Read())
                out_.Add(new Conversation(r.GetString(0), r.GetString(1), r.GetString(2), DateTimeOffset.Parse(r.GetString(3))));
            return out_;
        }
    }

    // ----- task -----
    public AgentTask CreateTask(AgentTask t)
    {
        // The event is captured inside the lock but published only after the commit and the lock
        // are released, so subscribers never see an event that was rolled back.
        TaskEvent ev;
        lock (_gate)
        {
            using var tx = Begin();
            // The task row and its TaskCreated event are written in one transaction. Either both
            // exist or neither does.
            UpsertTask(t, tx);
            // The creation event's payload holds only the goal and limits, serialized with the
            // shared JSON options. Its sequence number is 1 for a new task id.
            ev = AppendEventCore(t.TaskId, t.ProjectId, TaskEventKind.TaskCreated, t.CreatedAt, JsonSerializer.Serialize(new { t.Goal, t.Limits }, JsonOpts.Default), tx);
            tx.Commit();
        }
        Notifica(ev);
        return t;
    }

    // Chiamante: ha gia' preso _gate e aperto tx.
    private void UpsertTask(AgentTask t, SqliteTransaction tx)
    {
        // Inserts the task or, if the id exists, overwrites only status, stop reason, stop detail,
        // limits and updated_at. Goal, conversation, project and created_at keep the values from
        // the first insert.
        using var cmd = _cn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "INSERT INTO tasks (task_id,conversation_id,project_id,goal,status,stop_reason,stop_detail,limits_json,created_at,updated_at)\r\n"
                        + "VALUES ($i,$c,$p,$g,$s,$sr,$sd,$l,$ca,$ua)\r\n"
                        + "ON CONFLICT(task_id) DO UPDATE SET\r\n"
                        + "  status=excluded.status, stop_reason=excluded.stop_reason,\r\n"
                        + "  stop_detail=excluded.stop_detail, limits_json=excluded.limits_json,\r\n"
                        + "  updated_at=excluded.updated_at;";
        cmd.Parameters.AddWithValue("$i", t.TaskId);
        cmd.Parameters.AddWithValue("$c", t.ConversationId);
        cmd.Parameters.AddWithValue("$p", t.ProjectId);
        cmd.Parameters.AddWithValue("$g", t.Goal);
        // Status and stop reason are stored by enum name, and `GetTask` reads them back with
        // `Enum.Parse`. Renaming an enum member breaks reading rows already written.
        cmd.Parameters.AddWithValue("$s", t.Status.ToString());
        cmd.Parameters.AddWithValue("$sr", t.Stop.ToString());
        cmd.Parameters.AddWithValue("$sd", t.StopDetail);
        // Limits are stored as JSON text with the shared options so that `GetTask` can deserialize
        // them with the same settings.
        cmd.Parameters.AddWithValue("$l", JsonSerializer.Serialize(t.Limits, JsonOpts.Default));
        cmd.Parameters.AddWithValue("$ca", t.CreatedAt.ToString("O"));
        cmd.Parameters.AddWithValue("$ua", t.UpdatedAt.ToString("O"));
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns null when the id is unknown. A stored status or stop name that no longer matches an
    /// enum member makes `Enum.Parse` throw.
    /// </summary>
    public AgentTask? GetTask(string taskId)
    {
        lock (_gate)
        {
            using var cmd = _cn.CreateCommand();
            cmd.CommandText = "SELECT task_id,conversation_id,project_id,goal,status,stop_reason,stop_detail,limits_json,created_at,updated_at FROM tasks WHERE task_id=$i;";
            cmd.Parameters.AddWithValue("$i", taskId);
            using var r = cmd.ExecuteReader();
            if (!r.Read()) return null;
            return new AgentTask(
                r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3),
                Enum.Parse<AgentTaskStatus>(r.GetString(4)),
                Enum.Parse<StopReason>(r.GetString(5)),
                r.GetString(6),
                JsonSerializer.Deserialize<BudgetLimits>(r.GetString(7), JsonOpts.Default) ?? BudgetLimits.Default,
                DateTimeOffset.Parse(r.GetString(8)),
                DateTimeOffset.Parse(r.GetString(9)));
        }
    }

    /// <summary>
    /// Works in two phases. Ids are collected under the lock, then each task is loaded by
    /// `GetTask`, which takes the lock again for each id. The result is not one snapshot: a row
    /// changed in between is read in its newer state.
    /// </summary>
    public IReadOnlyList<AgentTask> ListTasks(string conversationId)
    {
        var ids = new List<string>();
        lock (_gate)
        {
            using var cmd = _cn.CreateCommand();
            // The order is by creation time, with rowid breaking ties, so tasks created in the
            // same instant keep their insertion order.
            cmd.CommandText = "SELECT task_id FROM tasks WHERE conversation_id=$c ORDER BY created_at, rowid;";
            cmd.Parameters.AddWithValue("$c", conversationId);
            using var r = cmd.ExecuteReader();
            while (r.Read()) ids.Add(r.GetString(0));
        }
        // Null results are dropped, which covers a task that no longer exists by the time
        // `GetTask` runs.
        return ids.Select(GetTask).Where(t => t is not null).Select(t => t!).ToList();
    }

    /// Persiste stato, fine e limiti di un task: se la riga esiste aggiorna
    /// solo quei campi, i campi di identita' restano quelli di sempre.
    public void SaveTaskState(AgentTask t)
    {
        // Runs in its own transaction and records no event. Use `AppendEvent` when the change must
        // appear in the timeline.
        lock (_gate)
        {
            using var tx = Begin();
            UpsertTask(t, tx);
            tx.Commit();
        }
    }

    /// Registra l'evento e aggiorna il task nella stessa transazione; la
    /// notifica parte solo dopo il commit.
    public TaskEvent AppendEvent(AgentTask task, TaskEventKind kind, DateTimeOffset at, object payload)
    {
        TaskEvent ev;
        lock (_gate)
        {
            using var tx = Begin();
            // The event goes in first and takes the next free sequence number. The task row is
            // then saved with updated_at set to the event's time, all in the same transaction.
            ev = AppendEventCore(task.TaskId, task.ProjectId, kind, at, JsonSerializer.Serialize(payload, JsonOpts.Default), tx);
            // The `with` expression gives a modified copy, so the caller's task object keeps its
            // old UpdatedAt.
            UpsertTask(task with { UpdatedAt = at }, tx);
            tx.Commit();
        }
        Notifica(ev);
        return ev;
    }

    /// Sollevato dopo il commit di ogni evento registrato.
    public event Action<TaskEvent>? EventoAggiunto;

    /// <summary>
    /// Calls the handlers on the calling thread after the lock is released, so a handler may call
    /// back into the store. A handler that throws is swallowed here. With several subscribers, an
    /// exception stops the handlers after it in the invocation list.
    /// </summary>
    private void Notifica(TaskEvent ev)
    {
        // Reading the event into a local first means a subscriber removed between the null check
        // and the call cannot leave a null delegate to invoke.
        var h = EventoAggiunto;
        if (h is null) return;
        try { h(ev); } catch (Exception) { /* il bus non deve poter rompere lo store */ }
    }

    // Inserimento dentro transazione gia' aperta dal chiamante.
    private TaskEvent AppendEventCore(string taskId, string projectId, TaskEventKind kind,
        DateTimeOffset at, string payloadJson, SqliteTransaction tx)
    {
        // The sequence is computed per task as the highest existing seq plus one. For example,
        // with events 1, 2 and 3 stored the next is 4; with none stored, COALESCE yields 0 and the
        // first event gets 1. This is correct only because the caller holds `_gate` and the
        // transaction, so no other write on this connection can pick the same number in between.
        long seq;
        using (var seqCmd = _cn.CreateCommand())
        {
            seqCmd.Transaction = tx;
            // This query runs in the caller's transaction, so it sees events inserted earlier in
            // the same transaction.
            seqCmd.CommandText = "SELECT COALESCE(MAX(seq),0)+1 FROM task_events WHERE task_id=$t;";
            seqCmd.Parameters.AddWithValue("$t", taskId);
            seq = Convert.ToInt64(seqCmd.ExecuteScalar());
        }
        using var cmd = _cn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "INSERT INTO task_events (task_id,seq,project_id,kind,at,payload) VALUES ($t,$s,$p,$k,$a,$pl);";
        cmd.Parameters.AddWithValue("$t", taskId);
        cmd.Parameters.AddWithValue("$s", seq);
        cmd.Parameters.AddWithValue("$p", projectId);
        cmd.Parameters.AddWithValue("$k", kind.ToString());
        cmd.Parameters.AddWithValue("$a", at.ToString("O"));
        cmd.Parameters.AddWithValue("$pl", payloadJson);
        cmd.ExecuteNonQuery();
        // The returned event carries the same values that were inserted, so callers need not read
        // the row back.
        return new TaskEvent(seq, taskId, projectId, kind, at, payloadJson);
    }

    /// <summary>
    /// Returns one task's events in seq order, or an empty list for an unknown task.
    /// </summary>
    public IReadOnlyList<TaskEvent> Events(string taskId)
    {
        lock (_gate)
        {
            var list = new List<TaskEvent>();
            using var cmd = _cn.CreateCommand();
            cmd.CommandText = "SELECT task_id,seq,project_id,kind,at,payload FROM task_events WHERE task_id=$t ORDER BY seq;";
            cmd.Parameters.AddWithValue("$t", taskId);
            using var r = cmd.ExecuteReader();
            while (r.Read())
                list.Add(new TaskEvent(r.GetInt64(1), r.GetString(0), r.GetString(2),
                    Enum.Parse<TaskEventKind>(r.GetString(3)), DateTimeOffset.Parse(r.GetString(4)), r.GetString(5)));
            return list;
        }
    }

    /// Ogni evento della conversazione, nell'ordine dei task e poi del seq:
    /// la timeline resta leggibile anche con piu' task nella stessa chat.
    public IReadOnlyList<TaskEvent> EventsForConversation(string conversationId)
    {
        // Events are grouped by task, with tasks in creation order and rowid breaking ties, and by
        // seq within each task. For example, if task A wrote events 1 and 2 and task B wrote event
        // 1 between them, the result is A1, A2, B1.
        lock (_gate)
        {
            var list = new List<TaskEvent>();
            using var cmd = _cn.CreateCommand();
            cmd.CommandText = "SELECT e.task_id, e.seq, e.project_id, e.kind, e.at, e.payload\r\n"
                            + "FROM task_events e JOIN tasks t ON t.task_id = e.task_id\r\n"
                            + "WHERE t.conversation_id = $c\r\n"
                            + "ORDER BY t.created_at, t.rowid, e.seq;";

            cmd.Parameters.AddWithValue("$c", conversationId);
            using var r = cmd.ExecuteReader();
            while (r.Read())
                list.Add(new TaskEvent(r.GetInt64(1), r.GetString(0), r.GetString(2),
                    Enum.Parse<TaskEventKind>(r.GetString(3)), DateTimeOffset.Parse(r.GetString(4)), r.GetString(5)));
            return list;
        }
    }

    /// Eventi della conversazione in stretto ordine di registrazione.
    public IReadOnlyList<TaskEvent> EventsForConversationInRegistrationOrder(string conversationId)
    {
        // Events are sorted by the event row's rowid, so events of different tasks interleave as
        // written. In the example above the result is A1, B1, A2.
        lock (_gate)
        {
            var list = new List<TaskEvent>();
            using var cmd = _cn.CreateCommand();
            cmd.CommandText =
                  "SELECT e.task_id, e.seq, e.project_id, e.kind, e.at, e.payload\r\n"
                + "FROM task_events e JOIN tasks t ON t.task_id = e.task_id\r\n"
                + "WHERE t.conversation_id = $c\r\n"
                + "ORDER BY e.rowid;";
            cmd.Parameters.AddWithValue("$c", conversationId);
            using var r = cmd.ExecuteReader();
            while (r.Read())
                list.Add(new TaskEvent(r.GetInt64(1), r.GetString(0), r.GetString(2),
                    Enum.Parse<TaskEventKind>(r.GetString(3)), DateTimeOffset.Parse(r.GetString(4)), r.GetString(5)));
            return list;
        }
    }

    /// <summary>
    /// Returns every event of a project in write order. Rows are kept only when both the task and
    /// the event carry this project id.
    /// </summary>
    public IReadOnlyList<TaskEvent> EventsForProjectInRegistrationOrder(string projectId)
    {
        lock (_gate)
        {
            var list = new List<TaskEvent>();
            using var cmd = _cn.CreateCommand();
            cmd.CommandText =
                  "SELECT e.task_id, e.seq, e.project_id, e.kind, e.at, e.payload\r\n"
                + "FROM task_events e JOIN tasks t ON t.task_id = e.task_id\r\n"
                + "WHERE t.project_id = $p AND e.project_id = $p\r\n"
                + "ORDER BY e.rowid;";
            cmd.Parameters.AddWithValue("$p", projectId);
            using var r = cmd.ExecuteReader();
            while (r.Read())
                list.Add(new TaskEvent(r.GetInt64(1), r.GetString(0), r.GetString(2),
                    Enum.Parse<TaskEventKind>(r.GetString(3)), DateTimeOffset.Parse(r.GetString(4)), r.GetString(5)));
            return list;
        }
    }

    /// Scioglie un quesito aperto (subject unico per project); true se ne
    /// ha chiuso almeno uno.
    public bool AnswerOpenQuestion(string projectId, string subject, string answer, DateTimeOffset at)
    {
        // Only unanswered rows with this project and subject are updated. A second call for the
        // same subject finds no open row and returns false.
        lock (_gate)
        {
            using var tx = Begin();
            using var cmd = _cn.CreateCommand(); cmd.Transaction = tx;
            cmd.CommandText = "UPDATE open_questions SET answered_at=$a, answer=$r WHERE project_id=$p AND subject=$s AND answered_at IS NULL;";
            cmd.Parameters.AddWithValue("$a", at.ToString("O"));
            cmd.Parameters.AddWithValue("$r", answer);
            cmd.Parameters.AddWithValue("$p", projectId);
            cmd.Parameters.AddWithValue("$s", subject);
            var n = cmd.ExecuteNonQuery();
            tx.Commit();
            // The count is captured before the lock is left, and the commit has already happened.
            // True means at least one question was closed.
            return n > 0;
        }
    }

    // ----- tool_call (intent log) -----
    public void RecordCallRequested(string callId, string taskId, string projectId,
        string toolName, EffectClass effect, string argumentsJson, string fingerprint, DateTimeOffset at)
    {
        // Records a tool call's intent with status Requested before it runs. It uses its own
        // transaction.
        lock (_gate)
        {
            using var tx = Begin(); using var cmd = _cn.CreateCommand(); cmd.Transaction = tx;
            cmd.CommandText = "INSERT INTO tool_calls (call_id,task_id,project_id,tool_name,effect,arguments,fingerprint,status,requested_at)\r\n"
                            + "VALUES ($c,$t,$p,$n,$e,$a,$f,'Requested',$at)\r\n"
                            + "ON CONFLICT(call_id) DO NOTHING;";
            cmd.Parameters.AddWithValue("$c", callId);
            cmd.Parameters.AddWithValue("$t", taskId);
            cmd.Parameters.AddWithValue("$p", projectId);
            cmd.Parameters.AddWithValue("$n", toolName);
            // The effect is stored as its integer value and read back with a cast in `Calls` and
            // `TrovaChiamata`, so enum numbers must stay stable.
            cmd.Parameters.AddWithValue("$e", (int)effect);
            cmd.Parameters.AddWithValue("$a", argumentsJson);
            cmd.Parameters.AddWithValue("$f", fingerprint);
            cmd.Parameters.AddWithValue("$at", at.ToString("O"));
            cmd.ExecuteNonQuery();
            tx.Commit();
        }
    }

    /// <summary>
    /// Sets status Started and records the grant id and start time. Result and error are left
    /// unchanged.
    /// </summary>
    public void MarkCallStarted(string callId, string grantId, DateTimeOffset at) =>
        SetCall(callId, "Started", null, null, grantId, startedAt: at);

    /// <summary>
    /// Sets status Completed with the result and completion time. The grant id and start time from
    /// `MarkCallStarted` are kept because null is passed for them.
    /// </summary>
    public void MarkCallCompleted(string callId, string resultJson, DateTimeOffset at) =>
        SetCall(callId, "Completed", resultJson, null, null, completedAt: at);

    public void MarkCallFailed(string callId, string error, DateTimeOffset at) =>
        SetCall(callId, "Failed", null, error, null, completedAt: at);

    /// <summary>
    /// The note goes into the error column, as for a failure, but under the status Indeterminate.
    /// </summary>
    public void MarkCallIndeterminate(string callId, string note, DateTimeOffset at) =>
        SetCall(callId, "Indeterminate", null, note, null, completedAt: at);

    /// Una richiesta non piu' attuale perche' l'attivita' e' ripartita: l'esito
    /// non e' andato perso, e' scavalcato, e il registro lo dice.
    public void MarkCallSuperseded(string callId, DateTimeOffset at) =>
        SetCall(callId, "Superseded",
                null,
                "richiesta non più attuale: l'attività è ripartita",
                null, completedAt: at);

    /// <summary>
    /// All Mark methods go through here. The status is always overwritten, and each other column is
    /// replaced only when a non-null value is passed, because of COALESCE. The current status is
    /// not checked, so any order of calls is accepted. An unknown call id updates zero rows without
    /// error.
    /// </summary>
    private void SetCall(string callId, string status, string? result, string? error,
        string? grantId, DateTimeOffset? startedAt = null, DateTimeOffset? completedAt = null)
    {
        lock (_gate)
        {
            using var tx = Begin(); using var cmd = _cn.CreateCommand(); cmd.Transaction = tx;
            cmd.CommandText = "UPDATE tool_calls SET status=$s,\r\n"
                            + "  result=COALESCE($r,result), error=COALESCE($e,error), grant_id=COALESCE($g,grant_id),\r\n"
                            + "  started_at=COALESCE($sa,started_at), completed_at=COALESCE($ca,completed_at)\r\n"
                            + "WHERE call_id=$c;";
            cmd.Parameters.AddWithValue("$s", status);
            cmd.Parameters.AddWithValue("$r", (object?)result ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$e", (object?)error ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$g", (object?)grantId ?? DBNull.Value);
            // Timestamps use the same "O" text as elsewhere. A null DateTimeOffset becomes SQL
            // NULL, so COALESCE keeps the stored value.
            cmd.Parameters.AddWithValue("$sa", (object?)startedAt?.ToString("O") ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$ca", (object?)completedAt?.ToString("O") ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$c", callId);
            cmd.ExecuteNonQuery();
            tx.Commit();
        }
    }

    /// <summary>
    /// Lists a task's calls ordered by the requested_at text. Result and error are null when never
    /// set.
    /// </summary>
    public IReadOnlyList<ToolCallRow> Calls(string taskId)
    {
        lock (_gate)
        {
            var list = new List<ToolCallRow>();
            using var cmd = _cn.CreateCommand();
            cmd.CommandText = "SELECT call_id,tool_name,effect,arguments,fingerprint,status,result,error FROM tool_calls WHERE task_id=$t ORDER BY requested_at;";
            cmd.Parameters.AddWithValue("$t", taskId);
            using var r = cmd.ExecuteReader();
            while (r.Read())
                list.Add(new ToolCallRow(r.GetString(0), r.GetString(1), (EffectClass)r.GetInt32(2),
                    r.GetString(3), r.GetString(4), r.GetString(5),
                    r.IsDBNull(6) ? null : r.GetString(6),
                    r.IsDBNull(7) ? null : r.GetString(7)));
            return list;
        }
    }

    /// Una riga del registro per id: serve a chi ricorda di aver gia' agito
    /// e deve leggerne l'esito invece di RIFARLO.
    public ToolCallRow? TrovaChiamata(string callId)
    {
        // Returns null when no call has this id.
        lock (_gate)
        {
            using var cmd = _cn.CreateCommand();
            cmd.CommandText = "SELECT call_id,tool_name,effect,arguments,fingerprint,status,result,error FROM tool_calls WHERE call_id=$c;";
            cmd.Parameters.AddWithValue("$c", callId);
            using var r = cmd.ExecuteReader();
            return r.Read()
                ? new ToolCallRow(r.GetString(0), r.GetString(1), (EffectClass)r.GetInt32(2),
                                  r.GetString(3), r.GetString(4), r.GetString(5),
                                  r.IsDBNull(6) ? null : r.GetString(6),
                                  r.IsDBNull(7) ? null : r.GetString(7))
                : null;
        }
    }

    /// <summary>
    /// A row of the tool-call log as read back. Status is the text written by `SetCall` or
    /// 'Requested'.
    /// </summary>
    public sealed record ToolCallRow(string CallId, string ToolName, EffectClass Effect,
        string Arguments, string Fingerprint, string Status, string? Result, string? Error);

    // ----- artifact -----
    public Artifact SaveArtifact(Artifact a)
    {
        // A plain INSERT with no conflict clause: any constraint the table defines on these
        // columns makes the insert throw, and the transaction is not committed.
        lock (_gate)
        {
            using var tx = Begin(); using var cmd = _cn.CreateCommand(); cmd.Transaction = tx;
            cmd.CommandText = "INSERT INTO artifacts (artifact_id,project_id,task_id,relative_path,kind,sha256,bytes,stage,description,created_at)\r\n"
                            + "VALUES ($i,$p,$t,$rp,$k,$h,$b,$s,$d,$c);";
            cmd.Parameters.AddWithValue("$i", a.ArtifactId);
            cmd.Parameters.AddWithValue("$p", a.ProjectId);
            cmd.Parameters.AddWithValue("$t", a.TaskId);
            cmd.Parameters.AddWithValue("$rp", a.RelativePath);
            cmd.Parameters.AddWithValue("$k", a.Kind);
            cmd.Parameters.AddWithValue("$h", a.Sha256);
            cmd.Parameters.AddWithValue("$b", a.Bytes);
            // The stage is stored by enum name and parsed back in `Artifacts`, so renaming a
            // WorkStage member breaks reading existing rows.
            cmd.Parameters.AddWithValue("$s", a.Stage.ToString());
            cmd.Parameters.AddWithValue("$d", a.Description);
            cmd.Parameters.AddWithValue("$c", a.CreatedAt.ToString("O"));
            cmd.ExecuteNonQuery();
            tx.Commit();
        }
        return a;
    }

    /// <summary>
    /// Lists a project's artifacts, oldest created_at text first.
    /// </summary>
    public IReadOnlyList<Artifact> Artifacts(string projectId)
    {
        lock (_gate)
        {
            var list = new List<Artifact>();
            using var cmd = _cn.CreateCommand();
            cmd.CommandText = "SELECT artifact_id,project_id,task_id,relative_path,kind,sha256,bytes,stage,description,created_at FROM artifacts WHERE project_id=$p ORDER BY created_at;";
            cmd.Parameters.AddWithValue("$p", projectId);
            using var r = cmd.ExecuteReader();
            while (r.Read())
                list.Add(new Artifact(r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3),
                    r.GetString(4), r.GetString(5), r.GetInt64(6), Enum.Parse<WorkStage>(r.GetString(7)),
                    r.GetString(8), DateTimeOffset.Parse(r.GetString(9))));
            return list;
        }
    }

    // ----- open questions (riapertura dopo restart) -----
    public void RecordOpenQuestion(string projectId, string taskId, OpenQuestionPayload q, DateTimeOffset at)
    {
        // Stores a question raised by a task so it can be shown again after a restart.
        lock (_gate)
        {
            using var tx = Begin(); using var cmd = _cn.CreateCommand(); cmd.Transaction = tx;
            cmd.CommandText = "INSERT INTO open_questions (question_id,project_id,task_id,subject,missing,consequence,created_at)\r\n"
                            + "VALUES ($i,$p,$t,$s,$m,$c,$a)\r\n"
                            + "ON CONFLICT DO NOTHING;";
            cmd.Parameters.AddWithValue("$i", Guid.NewGuid().ToString("n"));
            cmd.Parameters.AddWithValue("$p", projectId);
            cmd.Parameters.AddWithValue("$t", taskId);
            cmd.Parameters.AddWithValue("$s", q.Subject);
            cmd.Parameters.AddWithValue("$m", q.Missing);
            cmd.Parameters.AddWithValue("$c", q.Consequence);
            cmd.Parameters.AddWithValue("$a", at.ToString("O"));
            cmd.ExecuteNonQuery();
            tx.Commit();
        }
    }

    /// <summary>
    /// Returns only unanswered questions of the project, oldest first. Questions closed by
    /// `AnswerOpenQuestion` no longer appear.
    /// </summary>
    public IReadOnlyList<OpenQuestionPayload> OpenQuestions(string projectId)
    {
        lock (_gate)
        {
            var list = new List<OpenQuestionPayload>();
            using var cmd = _cn.CreateCommand();
            cmd.CommandText = "SELECT subject,missing,consequence FROM open_questions WHERE project_id=$p AND answered_at IS NULL ORDER BY created_at;";
            cmd.Parameters.AddWithValue("$p", projectId);
            using var r = cmd.ExecuteReader();
            while (r.Read())
                list.Add(new OpenQuestionPayload(r.GetString(0), r.GetString(1), r.GetString(2)));
            return list;
        }
    }

    // ----- raw (per superfici transazionali fuori dallo store) -----

    /// Connessione e gate per le superfici transazionali che vivono fuori dallo
    /// store: chi li usa AFFERRA il gate PRIMA di aprire la transazione.
    internal SqliteConnection Connection => _cn;
    /// <summary>
    /// Code that takes this lock and then calls public methods of the store on the same thread
    /// reenters it, because `lock` allows that. It must not open a second transaction while one is
    /// open.
    /// </summary>
    internal object Gate => _gate;

    /// Transazione per le superfici che vivono FUORI dallo store ma nello stesso
    /// file. Prende il mutex.
    public T InTransazione<T>(Func<SqliteConnection, SqliteTransaction, T> lavoro)
    {
        // If the work throws, `Commit` is skipped and disposing the transaction rolls it back, so
        // nothing of the work is kept. The lock is held for the whole work, and the work must not
        // call store methods that open their own transaction.
        lock (_gate)
        {
            using var tx = _cn.BeginTransaction();
            var risultato = lavoro(_cn, tx);
            tx.Commit();
            return risultato;
        }
    }

    /// Lettura con il mutex preso e nessuna transazione aperta: chiude la race
    /// con una scrittura concorrente.
    public T InLettura<T>(Func<SqliteConnection, T> lavoro)
    {
        // The lock keeps any store write from running during the read. No transaction is opened,
        // so the work sees the committed state.
        lock (_gate) return lavoro(_cn);
    }

    public void Dispose()
    {
        // Taking the lock makes `Dispose` wait for any operation in progress. Any use of the store
        // after this fails on the disposed connection.
        lock (_gate)
        {
            // Clearing the pool before disposing releases the pooled handles on the file, as in
            // the constructor's failure path.
            SqliteConnection.ClearPool(_cn);
            _cn.Dispose();
        }
    }
}
