/*
 * Keeps every project, conversation, agent task, task event, tool call, artifact and open question
 * in one SQLite file behind a single shared connection guarded by _gate. Each write takes the
 * lock, opens a transaction, runs parameterized commands and commits. The constructor opens the
 * file, checks its physical path, switches to WAL with full sync and runs the migrations before
 * anything else can use the connection. Statuses and kinds are stored as names, and a row whose
 * name this build cannot parse is left unchanged: readers substitute a fallback or skip the row,
 * and record the name in ValoriSconosciuti or TipiDiEventoSconosciuti. Task events get a per-task
 * sequence number in the same transaction as the task update, and EventoAggiunto listeners run
 * only after the commit and outside the lock.
 */
using System.Data;
using System.Data.Common;
using System.Text.Json;
 
using System.IO;
 
using Microsoft.Data.Sqlite;
 
using Zalvoro.V2.Core;
 
 
#pragma warning disable CS1591

namespace Zalvoro.V2.Engine;

/// <summary>L'unico punto che conosce il database. Tutto passa dalle transazioni.</summary>
public sealed class ZalvoroStore : IDisposable
{
    /// <summary>
    /// The one connection that all locked methods share. Every command on it runs while _gate is
    /// held, including commands issued by the sub-stores and through Connection.
    /// </summary>
    private readonly SqliteConnection _cn;
    /// <summary>
    /// Kept so that InLettura can open extra connections with identical settings: the same file,
    /// mode, private cache and foreign keys.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// Counts the InLettura calls currently running on their own connection. It changes only
    /// through Interlocked, and Dispose reads it to wait for them.
    /// </summary>
    private int _lettureParallele;
    /// <summary>
    /// Volatile because InLettura reads it without taking _gate.
    /// </summary>
    private volatile bool _disposto;
    /// <summary>
    /// One value per thread, shared by all instances, so InLettura compares it with this. It is set
    /// only while InTransazione runs its work on that thread.
    /// </summary>
    [ThreadStatic] private static ZalvoroStore? _transazioneDelThread;

    /// <summary>
    /// Seconds a connection waits on a locked database. InLettura converts it into a busy_timeout
    /// in milliseconds: 30 × 1000 = 30000.
    /// </summary>
    public const int AttesaSuOccupatoSecondi = 30;

    /// <summary>
    /// Serializes all use of _cn. Monitor is reentrant, so a method that holds it can call
    /// InLettura on the same thread without blocking.
    /// </summary>
    private readonly object _gate = new();

    public ZalvoroStore(string databasePath)
    {
        // Create mode makes the database file but not missing folders, so the parent directory is
        // created first. An empty directory name, as with a bare file name, skips this step.
        string? cartella = Path.GetDirectoryName(Path.GetFullPath(databasePath));
        if (!string.IsNullOrEmpty(cartella)) Directory.CreateDirectory(cartella);
        // ForeignKeys enables constraint checks for every connection built from this string,
        // including the read connections that InLettura opens. Private cache keeps each connection
        // out of shared-cache mode.
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Private,
            ForeignKeys = true,
        }.ToString();
        _cn = new SqliteConnection(_connectionString);
        _cn.DefaultTimeout = AttesaSuOccupatoSecondi;
        try
        {
        _cn.Open();
        Exec("PRAGMA busy_timeout=30000;");
        // Il database in memoria non ha un percorso fisico.
        DatabasePhysicalPath = databasePath == ":memory:" ? null
            : PercorsoArchivioSqlite.Leggi(_cn);
        // Verifica receives the full requested path, the path SQLite reports for the opened file,
        // and the Packages folder under local application data. If it throws, the catch closes the
        // connection.
        if (DatabasePhysicalPath is not null)
            PercorsoArchivioSqlite.Verifica(Path.GetFullPath(databasePath), DatabasePhysicalPath,
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Packages"));
        // WAL lets the read connections from InLettura read while _cn is writing. It is set before
        // Migrate, so the migrations already run in this mode.
        Exec("PRAGMA journal_mode=WAL;");
        // Con NORMAL, in WAL, gli ultimi commit potevano andare persi a una caduta del sistema.
        Exec("PRAGMA synchronous=FULL;");
        // Migrations run last and inside the try, so a failing migration also releases the file.
        Migrate();
        }
        catch
        {
            // Un avvio fallito non deve lasciare il file aperto nel pool.
            Microsoft.Data.Sqlite.SqliteConnection.ClearPool(_cn);
            // Disposal follows ClearPool, so no pooled handle stays open on the file. The bare
            // throw rethrows the original exception with its stack.
            _cn.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The data source exactly as written in the connection string, for example ":memory:" or the
    /// path passed in; DatabasePhysicalPath holds the resolved file.
    /// </summary>
    public string DatabasePath => _cn.DataSource;

    /// <summary>Il file a cui il sistema ha davvero scritto, o nessuno se il database è in memoria.</summary>
    public string? DatabasePhysicalPath { get; }

    /// <summary>
    /// Runs commands that return no rows on _cn, called from the constructor before _cn is shared.
    /// A null value becomes DBNull, so SQLite stores NULL.
    /// </summary>
    private void Exec(string sql, params (string n, object? v)[] p)
    {
        using var cmd = _cn.CreateCommand(); cmd.CommandText = sql;
        foreach (var (n, v) in p) cmd.Parameters.AddWithValue(n, v ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    private void Migrate()
    {
        // Applies the full list of migrations to _cn. The result gives the schema version reached
        // (A) and the names of the migrations applied, which the two properties below publish.
        var esito = new Migrazioni.Migratore(Migrazioni.Migratore.Tutte).Applica(_cn);
        VersioneSchema = esito.A;
        MigrazioniApplicate = esito.Applicate;
    }

    /// <summary>
    /// Set once by Migrate, when the store is opened.
    /// </summary>
    public int VersioneSchema { get; private set; }

    /// <summary>Le migrazioni applicate all'apertura del database.</summary>
    public IReadOnlyList<string> MigrazioniApplicate { get; private set; } = Array.Empty<string>();

    /// <summary>Una transazione aperta su questa connessione. Usa con <c>using</c> e <c>Commit()</c>.</summary>
    public SqliteTransaction Begin() => _cn.BeginTransaction();

    // ── Coda messaggi: dove un fatto attende che un notificatore lo tolga ─────────────────────────────
    private CodaMessaggiStore? _codaMessaggi;
    /// <summary>
    /// Both sub-stores are created on first access and receive _cn and _gate, so their commands are
    /// serialized with those of this class.
    /// </summary>
    private SessioniAgenteStore? _sessioniAgente;

    /// <summary>
    /// AnnotaValoreSconosciuto is passed in, so unknown names found by the sessions store land in
    /// the same ValoriSconosciuti set.
    /// </summary>
    public SessioniAgenteStore SessioniAgente => _sessioniAgente ??= new(_cn, _gate, AnnotaValoreSconosciuto);

    public CodaMessaggiStore CodaMessaggi => _codaMessaggi ??= new CodaMessaggiStore(_cn, _gate);

    /// <summary>
    /// The row is inserted and committed under the lock. The workspace folders are created after
    /// the commit and outside the lock, so if that step throws, the project row stays in place.
    /// </summary>
    public Project CreateProject(Project p)
    {
        lock (_gate)
        {
            using var tx = Begin();
            InserisciProgetto(_cn, tx, p);
            tx.Commit();
        }
        p.Workspace.EnsureCreated();   // crea le sottocartelle umane
        return p;
    }

    /// <summary>Scrive una riga in projects. Statica: vale sia per la connessione aperta sia per quella di un'altra istanza.</summary>
    public static void InserisciProgetto(SqliteConnection cn, SqliteTransaction tx, Project p)
    {
        // The caller owns both the connection and the transaction, and commits. Parameters are
        // bound by name, so their order doesn't matter. Costruttore is normalized before writing
        // and again by ReadProject when reading.
        using var cmd = cn.CreateCommand(); cmd.Transaction = tx;
        cmd.CommandText = "INSERT INTO projects (project_id, tenant_id, name, customer, revision, root_path, created_at, icona, colore, costruttore)\n"
                        + "VALUES ($id,$t,$n,$c,$r,$p,$ca,$ic,$co,$cs);";
        cmd.Parameters.AddWithValue("$cs", Costruttori.Normalizza(p.Costruttore));
        cmd.Parameters.AddWithValue("$id", p.ProjectId); cmd.Parameters.AddWithValue("$t", p.TenantId);
        cmd.Parameters.AddWithValue("$n", p.Name); cmd.Parameters.AddWithValue("$c", p.Customer);
        cmd.Parameters.AddWithValue("$r", p.Revision); cmd.Parameters.AddWithValue("$p", p.RootPath);
        // Timestamps are stored as round-trip "O" text and read back with DateTimeOffset.Parse,
        // which keeps the offset.
        cmd.Parameters.AddWithValue("$ca", p.CreatedAt.ToString("O"));
        cmd.Parameters.AddWithValue("$ic", p.Icona); cmd.Parameters.AddWithValue("$co", p.Colore);
        cmd.ExecuteNonQuery();
    }

    public Project? GetProject(string projectId)
    {
        lock (_gate)
        {
            using var cmd = _cn.CreateCommand();
            cmd.CommandText = "SELECT project_id,tenant_id,name,customer,revision,root_path,created_at,icona,colore,costruttore FROM projects WHERE project_id=$id;";
            cmd.Parameters.AddWithValue("$id", projectId);
            using var r = cmd.ExecuteReader();
            // Only the first row is read. An unknown id returns null.
            return r.Read() ? ReadProject(r) : null;
        }
    }

    public IReadOnlyList<Project> ListProjects()
    {
        lock (_gate)
        {
            var list = new List<Project>();
            using var cmd = _cn.CreateCommand();
            // Oldest project first, by the stored created_at text.
            cmd.CommandText = "SELECT project_id,tenant_id,name,customer,revision,root_path,created_at,icona,colore,costruttore FROM projects ORDER BY created_at;";
            using var r = cmd.ExecuteReader(); while (r.Read()) list.Add(ReadProject(r));
            return list;
        }
    }

    /// <summary>
    /// Column positions 0 to 9 follow the SELECT lists in GetProject and ListProjects. Changing one
    /// of those lists means changing the other and this reader as well.
    /// </summary>
    private static Project ReadProject(SqliteDataReader r) => new(
        r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetString(4), r.GetString(5),
        DateTimeOffset.Parse(r.GetString(6)), r.GetString(7), r.GetString(8), Costruttori.Normalizza(r.GetString(9)));

    public void AggiornaCostruttore(string projectId, string costruttore)
    {
        lock (_gate)
        {
            // The builder value is normalized the same way as on insert. An unknown projectId
            // matches no row, and the commit still succeeds with no error.
            using var tx = Begin(); using var cmd = _cn.CreateCommand(); cmd.Transaction = tx;
            cmd.CommandText = "UPDATE projects SET costruttore=$cs WHERE project_id=$id;";
            cmd.Parameters.AddWithValue("$cs", Costruttori.Normalizza(costruttore));
            cmd.Parameters.AddWithValue("$id", projectId);
            cmd.ExecuteNonQuery(); tx.Commit();
        }
    }

    public void AggiornaAspettoProgetto(string projectId, string icona, string colore)
    {
        lock (_gate)
        {
            using var tx = Begin(); using var cmd = _cn.CreateCommand(); cmd.Transaction = tx;
            cmd.CommandText = "UPDATE projects SET icona=$ic, colore=$co WHERE project_id=$id;";
            // A null icon or colour is stored as an empty string. As above, an unknown id updates
            // nothing without an error.
            cmd.Parameters.AddWithValue("$ic", icona ?? ""); cmd.Parameters.AddWithValue("$co", colore ?? "");
            cmd.Parameters.AddWithValue("$id", projectId);
            cmd.ExecuteNonQuery(); tx.Commit();
        }
    }

    public Conversation CreateConversation(Conversation c)
    {
        lock (_gate)
        {
            // The id is used as given, and the method returns the object passed in rather than
            // re-reading the row.
            using var tx = Begin(); using var cmd = _cn.CreateCommand(); cmd.Transaction = tx;
            cmd.CommandText = "INSERT INTO conversations (conversation_id,project_id,title,created_at) VALUES ($i,$p,$t,$c);";
            cmd.Parameters.AddWithValue("$i", c.ConversationId); cmd.Parameters.AddWithValue("$p", c.ProjectId);
            cmd.Parameters.AddWithValue("$t", c.Title); cmd.Parameters.AddWithValue("$c", c.CreatedAt.ToString("O"));
            cmd.ExecuteNonQuery(); tx.Commit();
        }
        return c;
    }

    public Conversation? GetConversation(string conversationId)
    {
        lock (_gate)
        {
            using var cmd = _cn.CreateCommand();
            cmd.CommandText = "SELECT conversation_id,project_id,title,created_at FROM conversations WHERE conversation_id=$c;";
            cmd.Parameters.AddWithValue("$c", conversationId);
            using var r = cmd.ExecuteReader();
            return r.Read() ? new Conversation(r.GetString(0), r.GetString(1), r.GetString(2), DateTimeOffset.Parse(r.GetString(3))) : null;
        }
    }

    public IReadOnlyList<Conversation> ListConversations(string projectId)
    {
        lock (_gate)
        {
            var list = new List<Conversation>();
            using var cmd = _cn.CreateCommand();
            // Newest first. Conversations with the same created_at are ordered by rowid, so the
            // one inserted last comes first.
            cmd.CommandText = "SELECT conversation_id,project_id,title,created_at FROM conversations WHERE project_id=$p ORDER BY created_at DESC, rowid DESC;";
            cmd.Parameters.AddWithValue("$p", projectId);
            using var r = cmd.ExecuteReader();
            while (r.Read()) list.Add(new Conversation(r.GetString(0), r.GetString(1), r.GetString(2), DateTimeOffset.Parse(r.GetString(3))));
            return list;
        }
    }

    public AgentTask CreateTask(AgentTask t)
    {
        TaskEvent ev;
        lock (_gate)
        {
            using var tx = Begin();
            // The task row and its TaskCreated event, whose payload is the goal and limits as
            // JSON, commit together or not at all. Notifica runs only after the lock is released.
            UpsertTask(t, tx);
            ev = AppendEventCore(t.TaskId, t.ProjectId, TaskEventKind.TaskCreated, t.CreatedAt,
                JsonSerializer.Serialize(new { t.Goal, t.Limits }, JsonOpts.Default), tx);
            tx.Commit();
        }
        Notifica(ev);
        return t;
    }

    private void UpsertTask(AgentTask t, SqliteTransaction tx)
    {
        // Una riga esistente si riscrive solo se stato e motivo sono fra quelli che questa versione
        // conosce: ciò che ha scritto una versione più recente resta com'è.
        using var cmd = _cn.CreateCommand(); cmd.Transaction = tx;
        // A new task_id inserts a full row. For an existing id, only status, stop reason, stop
        // detail, limits and updated_at change; goal, conversation, project and created_at keep
        // their stored values. The WHERE turns the update into a silent no-op when the stored
        // status or stop reason is not in the known lists spliced into the text. For example, a
        // row whose status this build cannot name keeps every column, and no error is raised.
        cmd.CommandText = $"""
            INSERT INTO tasks (task_id,conversation_id,project_id,goal,status,stop_reason,stop_detail,limits_json,created_at,updated_at)
            VALUES ($i,$c,$p,$g,$s,$sr,$sd,$l,$ca,$ua)
            ON CONFLICT(task_id) DO UPDATE SET
              status=excluded.status, stop_reason=excluded.stop_reason,
              stop_detail=excluded.stop_detail, limits_json=excluded.limits_json,
              updated_at=excluded.updated_at
            WHERE tasks.status IN ({StatiConosciuti}) AND tasks.stop_reason IN ({MotiviConosciuti});
            """;
        cmd.Parameters.AddWithValue("$i", t.TaskId); cmd.Parameters.AddWithValue("$c", t.ConversationId);
        cmd.Parameters.AddWithValue("$p", t.ProjectId); cmd.Parameters.AddWithValue("$g", t.Goal);
        // Enum names come from ToString, which is the same text that LeggiAttivita and the lists
        // in the WHERE clause compare against.
        cmd.Parameters.AddWithValue("$s", t.Status.ToString()); cmd.Parameters.AddWithValue("$sr", t.Stop.ToString());
        cmd.Parameters.AddWithValue("$sd", t.StopDetail ?? "");
        cmd.Parameters.AddWithValue("$l", JsonSerializer.Serialize(t.Limits, JsonOpts.Default));
        cmd.Parameters.AddWithValue("$ca", t.CreatedAt.ToString("O")); cmd.Parameters.AddWithValue("$ua", t.UpdatedAt.ToString("O"));
        cmd.ExecuteNonQuery();
    }

    public AgentTask? GetTask(string taskId)
    {
        lock (_gate)
        {
            using var cmd = _cn.CreateCommand();
            cmd.CommandText = "SELECT task_id,conversation_id,project_id,goal,status,stop_reason,stop_detail,limits_json,created_at,updated_at FROM tasks WHERE task_id=$i;";
            cmd.Parameters.AddWithValue("$i", taskId);
            using var r = cmd.ExecuteReader();
            return r.Read() ? LeggiAttivita(r) : null;
        }
    }

    /// <summary>
    /// Un'attività scritta da una versione più recente si legge per quello che è: chiusa, e col motivo
    /// annotato.
    /// </summary>
    private AgentTask LeggiAttivita(SqliteDataReader r)
    {
        // Column 6 is stop_detail. It is the message text that the notes below may prefix.
        string statoScritto = r.GetString(4), motivoScritto = r.GetString(5), motivo = r.GetString(6);
        bool statoConosciuto = NomeScritto.Conosciuto<AgentTaskStatus>(statoScritto, out var stato);
        bool motivoConosciuto = NomeScritto.Conosciuto<StopReason>(motivoScritto, out var mr);
        // An unknown status is read as Failed, so callers treat the task as closed. Only the
        // object returned is changed; the stored row keeps its text.
        if (!statoConosciuto)
        {
            AnnotaValoreSconosciuto("tasks.status", statoScritto);
            stato = AgentTaskStatus.Failed;
            motivo = $"[Stato «{statoScritto}» scritto da una versione più recente di Zalvoro: questo programma non lo conosce, considera l'attività chiusa e non la riprende. Aggiorna Zalvoro per lavorarci.] {motivo}";
        }
        // Example: a stored status "Running" with an unknown stop reason yields Failed with
        // StopReason.Unknown, while a status "Stopped" stays Stopped. When both are unknown, the
        // status is already Failed and the reason note ends up in front of the status note.
        if (!motivoConosciuto)
        {
            AnnotaValoreSconosciuto("tasks.stop_reason", motivoScritto);
            mr = StopReason.Unknown;
            if (stato != AgentTaskStatus.Cancelled) stato = AgentTaskStatus.Failed;
            motivo = $"[Motivo di fermata «{motivoScritto}» scritto da una versione più recente di Zalvoro: questo programma non lo conosce e non riprende l'attività. Aggiorna Zalvoro per lavorarci.] {motivo}";
        }
        // Limits JSON that deserializes to null, such as the literal null, falls back to
        // BudgetLimits.Default.
        return new AgentTask(r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3),
            stato, mr, motivo,
            JsonSerializer.Deserialize<BudgetLimits>(r.GetString(7), JsonOpts.Default) ?? BudgetLimits.Default,
            DateTimeOffset.Parse(r.GetString(8)), DateTimeOffset.Parse(r.GetString(9)));
    }

    /// <summary>
    /// Il nome scritto va trattato per quello che è: può arrivare da un database scritto da una
    /// versione più recente. Un nome sconosciuto viene annotato e sostituito dal ripiego.
    /// </summary>
    internal T NomeOppure<T>(string dove, string testo, T ripiego) where T : struct, Enum
    {
        // A known name is returned as is, and nothing is noted.
        if (NomeScritto.Conosciuto<T>(testo, out var trovato)) return trovato;
        AnnotaValoreSconosciuto(dove, testo);
        return ripiego;
    }

    internal void AnnotaValoreSconosciuto(string dove, string testo)
    {
        // Locks the set itself rather than _gate, so it works both inside and outside the locked
        // methods. Entries take the form "where=name", for example "tasks.status=…", and a
        // repeated pair is stored only once.
        lock (_valoriSconosciuti) _valoriSconosciuti.Add($"{dove}={testo}");
    }

    /// <summary>
    /// Both sets compare ordinally, so names that differ only in case are separate entries.
    /// </summary>
    private readonly HashSet<string> _valoriSconosciuti = new(StringComparer.Ordinal);
    private readonly HashSet<string> _tipiSconosciuti = new(StringComparer.Ordinal);

    /// <summary>
    /// Valori scritti nel database ma che questa versione non sa leggere. Sono stati conservati com'erano:
    /// chi li trova sa cosa chiedere e aggiorna Zalvoro. Ciascun nome compare una volta sola.
    /// </summary>
    public IReadOnlyCollection<string> ValoriSconosciuti
    {
        // Returns a copy taken under the lock, so callers can enumerate it while other threads
        // keep adding.
        get { lock (_valoriSconosciuti) return [.. _valoriSconosciuti]; }
    }

    // A parità di created_at decide l'ordine di inserimento (rowid).
    public IReadOnlyList<AgentTask> ListTasks(string conversationId)
    {
        // Each row goes through LeggiAttivita while _gate is held. The list is returned after the
        // lock is released.
        var a = new List<AgentTask>();
        lock (_gate)
        {
            using var cmd = _cn.CreateCommand();
            cmd.CommandText = """
                SELECT task_id,conversation_id,project_id,goal,status,stop_reason,stop_detail,limits_json,created_at,updated_at
                FROM tasks WHERE conversation_id=$c ORDER BY created_at, rowid;
                """;
            cmd.Parameters.AddWithValue("$c", conversationId);
            using var r = cmd.ExecuteReader();
            while (r.Read()) a.Add(LeggiAttivita(r));
        }
        return a;
    }

    /// <summary>
    /// Saves state without recording an event. As in UpsertTask, the update is skipped silently
    /// when the stored row carries unknown names.
    /// </summary>
    public void SaveTaskState(AgentTask t)
    {
        lock (_gate)
        {
            using var tx = Begin();
            UpsertTask(t, tx);
            tx.Commit();
        }
    }

    /// <summary>Salva l'evento e aggiorna lo stato in un'unica transazione.</summary>
    public TaskEvent AppendEvent(AgentTask task, TaskEventKind kind, DateTimeOffset at, object payload)
    {
        TaskEvent ev;
        lock (_gate)
        {
            using var tx = Begin();
            // The event is written first, then the task row with UpdatedAt set to the event's
            // time. The change is made on a copy made with 'with', so the caller's task object is
            // unchanged. Both are committed in one transaction.
            ev = AppendEventCore(task.TaskId, task.ProjectId, kind, at, JsonSerializer.Serialize(payload, JsonOpts.Default), tx);
            UpsertTask(task with { UpdatedAt = at }, tx);
            tx.Commit();
        }
        Notifica(ev);
        return ev;
    }

    /// <summary>Avvisa chi ascolta di ogni evento registrato, dopo il commit.</summary>
    public event Action<TaskEvent>? EventoAggiunto;

    private void Notifica(TaskEvent ev)
    {
        // The delegate is read once into a local, and the call happens outside _gate, so listeners
        // can call back into the store.
        var ascoltatori = EventoAggiunto;
        if (ascoltatori is null) return;
        foreach (var uno in ascoltatori.GetInvocationList())
        {
            try { ((Action<TaskEvent>)uno)(ev); }
            catch (Exception) { }   // un ascoltatore non fa fallire una scrittura già confermata
        }
    }

    private TaskEvent AppendEventCore(string taskId, string projectId, TaskEventKind kind, DateTimeOffset at,
                                      string payloadJson, SqliteTransaction tx)
    {
        long seq;
        using (var q = _cn.CreateCommand())
        {
            q.Transaction = tx;
            // The next seq is the highest seq for the task plus one, computed in the same
            // transaction and under _gate. Example: with events 1, 2 and 3 the new event gets 4; a
            // task with no events gets COALESCE(NULL,0)+1 = 1.
            q.CommandText = "SELECT COALESCE(MAX(seq),0)+1 FROM task_events WHERE task_id=$t;";
            q.Parameters.AddWithValue("$t", taskId);
            seq = Convert.ToInt64(q.ExecuteScalar());
        }
        using var cmd = _cn.CreateCommand(); cmd.Transaction = tx;
        cmd.CommandText = "INSERT INTO task_events (task_id,seq,project_id,kind,at,payload) VALUES ($t,$s,$p,$k,$a,$pl);";
        cmd.Parameters.AddWithValue("$t", taskId); cmd.Parameters.AddWithValue("$s", seq);
        // The kind is stored by name, which AggiungiSeConosciuto parses back.
        cmd.Parameters.AddWithValue("$p", projectId); cmd.Parameters.AddWithValue("$k", kind.ToString());
        cmd.Parameters.AddWithValue("$a", at.ToString("O")); cmd.Parameters.AddWithValue("$pl", payloadJson);
        cmd.ExecuteNonQuery();
        // The returned event mirrors the inserted row, so callers need not read it again.
        return new TaskEvent(seq, taskId, projectId, kind, at, payloadJson);
    }

    public IReadOnlyList<TaskEvent> Events(string taskId)
    {
        lock (_gate)
        {
            var list = new List<TaskEvent>();
            using var cmd = _cn.CreateCommand();
            // Events are ordered by seq. Rows with unknown kinds are dropped by
            // AggiungiSeConosciuto, so the returned seq values can have gaps.
            cmd.CommandText = "SELECT task_id,seq,project_id,kind,at,payload FROM task_events WHERE task_id=$t ORDER BY seq;";
            cmd.Parameters.AddWithValue("$t", taskId);
            using var r = cmd.ExecuteReader(); while (r.Read()) AggiungiSeConosciuto(list, r);
            return list;
        }
    }

    private void AggiungiSeConosciuto(List<TaskEvent> list, SqliteDataReader r)
    {
        string nome = r.GetString(3);
        // Un evento scritto da una versione più recente non va rappresentato con quello più
        // vicino: il nome resta nella colonna, e chi ha aggiornato lo legge come gli altri.
        if (nome.Length == 0 || !char.IsAsciiLetter(nome[0])
            || !Enum.TryParse(nome, out TaskEventKind k) || !Enum.IsDefined(k))
        {
            // The first-letter check rejects text that Enum.TryParse would otherwise accept, such
            // as a number like "7" or a leading space. IsDefined then rejects a parsed value that
            // is not itself a declared member, such as a combination parsed from "A, B". This
            // TryParse overload is case-sensitive. A rejected name is recorded and its row left
            // out.
            lock (_tipiSconosciuti) _tipiSconosciuti.Add(nome);
            return;
        }
        // Column order (task_id 0, seq 1, project_id 2, kind 3, at 4, payload 5) is shared by all
        // four event queries.
        list.Add(new TaskEvent(r.GetInt64(1), r.GetString(0), r.GetString(2), k, DateTimeOffset.Parse(r.GetString(4)), r.GetString(5)));
    }

    /// <summary>Tipi di evento presenti nel database che questa versione non sa interpretare.</summary>
    public IReadOnlyCollection<string> TipiDiEventoSconosciuti
    {
        // A copy taken under the set's own lock, as with ValoriSconosciuti.
        get { lock (_tipiSconosciuti) return [.. _tipiSconosciuti]; }
    }

    public IReadOnlyList<TaskEvent> EventsForConversation(string conversationId)
    {
        lock (_gate)
        {
            var list = new List<TaskEvent>();
            using var cmd = _cn.CreateCommand();
            // Orders by task creation, with rowid breaking ties, then by seq within each task, so
            // each task's events stay together.
            cmd.CommandText = """
                SELECT e.task_id, e.seq, e.project_id, e.kind, e.at, e.payload
                FROM task_events e JOIN tasks t ON t.task_id = e.task_id
                WHERE t.conversation_id = $c
                ORDER BY t.created_at, t.rowid, e.seq;
                """;
            cmd.Parameters.AddWithValue("$c", conversationId);
            using var r = cmd.ExecuteReader(); while (r.Read()) AggiungiSeConosciuto(list, r);
            return list;
        }
    }

    /// <summary>Come <see cref="EventsForConversation"/>, ma nell'ordine effettivo di registrazione degli eventi (rowid), anziché per attività.</summary>
    public IReadOnlyList<TaskEvent> EventsForConversationInRegistrationOrder(string conversationId)
    {
        lock (_gate)
        {
            var list = new List<TaskEvent>();
            using var cmd = _cn.CreateCommand();
            // e.rowid follows insertion order across all tasks, so interleaved events of tasks
            // running side by side come out in the order they were written.
            cmd.CommandText = """
                SELECT e.task_id, e.seq, e.project_id, e.kind, e.at, e.payload
                FROM task_events e JOIN tasks t ON t.task_id = e.task_id
                WHERE t.conversation_id = $c
                ORDER BY e.rowid;
                """;
            cmd.Parameters.AddWithValue("$c", conversationId);
            using var r = cmd.ExecuteReader(); while (r.Read()) AggiungiSeConosciuto(list, r);
            return list;
        }
    }

    /// <summary>Come <see cref="EventsForConversationInRegistrationOrder"/>, ma per l'intero progetto.</summary>
    public IReadOnlyList<TaskEvent> EventsForProjectInRegistrationOrder(string projectId)
    {
        lock (_gate)
        {
            var list = new List<TaskEvent>();
            using var cmd = _cn.CreateCommand();
            // Both the task and the event must carry the project id. An event whose project_id
            // differs from its task's is left out.
            cmd.CommandText = """
                SELECT e.task_id, e.seq, e.project_id, e.kind, e.at, e.payload
                FROM task_events e JOIN tasks t ON t.task_id = e.task_id
                WHERE t.project_id = $p AND e.project_id = $p
                ORDER BY e.rowid;
                """;
            cmd.Parameters.AddWithValue("$p", projectId);
            using var r = cmd.ExecuteReader(); while (r.Read()) AggiungiSeConosciuto(list, r);
            return list;
        }
    }

    // le risposte sono gestite a livello di progetto, la domanda nasce da un task
    public bool AnswerOpenQuestion(string projectId, string subject, string answer, DateTimeOffset at)
    {
        lock (_gate)
        {
            // Answers every unanswered question with that subject in the project at once.
            // Questions already answered keep their first answer, so a second call returns false.
            using var tx = Begin(); using var cmd = _cn.CreateCommand(); cmd.Transaction = tx;
            cmd.CommandText = "UPDATE open_questions SET answered_at=$a, answer=$r WHERE project_id=$p AND subject=$s AND answered_at IS NULL;";
            cmd.Parameters.AddWithValue("$a", at.ToString("O")); cmd.Parameters.AddWithValue("$r", answer);
            cmd.Parameters.AddWithValue("$p", projectId); cmd.Parameters.AddWithValue("$s", subject);
            var n = cmd.ExecuteNonQuery(); tx.Commit(); return n > 0;
        }
    }

    public void RecordCallRequested(string callId, string taskId, string projectId, string toolName,
                                    EffectClass effect, string argumentsJson, string fingerprint, DateTimeOffset at)
    {
        lock (_gate)
        {
            using var tx = Begin(); using var cmd = _cn.CreateCommand(); cmd.Transaction = tx;
            // A repeated call_id leaves the first row unchanged, including its status. A new row
            // always starts as 'Requested'.
            cmd.CommandText = "INSERT INTO tool_calls (call_id,task_id,project_id,tool_name,effect,arguments,fingerprint,status,requested_at)\n"
                            + "VALUES ($c,$t,$p,$n,$e,$a,$f,'Requested',$at)\n"
                            + "ON CONFLICT(call_id) DO NOTHING;";
            cmd.Parameters.AddWithValue("$c", callId); cmd.Parameters.AddWithValue("$t", taskId);
            cmd.Parameters.AddWithValue("$p", projectId); cmd.Parameters.AddWithValue("$n", toolName);
            // The effect is stored as its integer value. Calls and TrovaChiamata cast it back
            // without checking that it is a declared member.
            cmd.Parameters.AddWithValue("$e", (int)effect); cmd.Parameters.AddWithValue("$a", argumentsJson);
            cmd.Parameters.AddWithValue("$f", fingerprint); cmd.Parameters.AddWithValue("$at", at.ToString("O"));
            cmd.ExecuteNonQuery(); tx.Commit();
        }
    }

    /// <summary>
    /// The Mark methods only choose which columns SetCall fills. A null argument leaves that column
    /// as it was.
    /// </summary>
    public void MarkCallStarted(string callId, string grantId, DateTimeOffset at) =>
        SetCall(callId, "Started", null, null, grantId, startedAt: at);

    public void MarkCallCompleted(string callId, string resultJson, DateTimeOffset at) =>
        SetCall(callId, "Completed", resultJson, null, null, completedAt: at);

    public void MarkCallFailed(string callId, string error, DateTimeOffset at) =>
        SetCall(callId, "Failed", null, error, null, completedAt: at);

    public void MarkCallIndeterminate(string callId, string note, DateTimeOffset at) =>
        SetCall(callId, "Indeterminate", null, note, null, completedAt: at);

    // Diversa da Indeterminate: qui la richiesta è stata scartata perché l'attività è ripartita.
    public void MarkCallSuperseded(string callId, DateTimeOffset at) =>
        SetCall(callId, "Superseded", null, "richiesta non più attuale: l'attività è ripartita", null, completedAt: at);

    /// <summary>
    /// Status is always overwritten, whatever the current status is. The other columns use
    /// COALESCE: after MarkCallStarted and then MarkCallCompleted, the row keeps grant_id and
    /// started_at from the first call and gets result and completed_at from the second. An unknown
    /// call_id updates nothing.
    /// </summary>
    private void SetCall(string callId, string status, string? result, string? error, string? grantId,
        DateTimeOffset? startedAt = null, DateTimeOffset? completedAt = null)
    {
        lock (_gate)
        {
            using var tx = Begin(); using var cmd = _cn.CreateCommand(); cmd.Transaction = tx;
            cmd.CommandText = "UPDATE tool_calls SET status=$s,\n"
                            + "  result=COALESCE($r,result), error=COALESCE($e,error), grant_id=COALESCE($g,grant_id),\n"
                            + "  started_at=COALESCE($sa,started_at), completed_at=COALESCE($ca,completed_at)\nWHERE call_id=$c;";
            cmd.Parameters.AddWithValue("$s", status);
            cmd.Parameters.AddWithValue("$r", (object?)result ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$e", (object?)error ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$g", (object?)grantId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$sa", (object?)startedAt?.ToString("O") ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$ca", (object?)completedAt?.ToString("O") ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$c", callId);
            cmd.ExecuteNonQuery(); tx.Commit();
        }
    }

    /// <summary>
    /// The row shape returned by Calls and TrovaChiamata. Result and Error are null when their
    /// columns are NULL.
    /// </summary>
    public sealed record ToolCallRow(string CallId, string ToolName, EffectClass Effect, string Arguments,
                                     string Fingerprint, string Status, string? Result, string? Error);

    public IReadOnlyList<ToolCallRow> Calls(string taskId)
    {
        lock (_gate)
        {
            var list = new List<ToolCallRow>();
            using var cmd = _cn.CreateCommand();
            // Ordered by the stored requested_at text.
            cmd.CommandText = "SELECT call_id,tool_name,effect,arguments,fingerprint,status,result,error FROM tool_calls WHERE task_id=$t ORDER BY requested_at;";
            cmd.Parameters.AddWithValue("$t", taskId);
            using var r = cmd.ExecuteReader();
            while (r.Read()) list.Add(new ToolCallRow(r.GetString(0), r.GetString(1), (EffectClass)r.GetInt32(2),
                r.GetString(3), r.GetString(4), r.GetString(5), r.IsDBNull(6) ? null : r.GetString(6),
                r.IsDBNull(7) ? null : r.GetString(7)));
            return list;
        }
    }

    /// <summary>Una sola chiamata per identificativo.</summary>
    public ToolCallRow? TrovaChiamata(string callId)
    {
        lock (_gate)
        {
            using var cmd = _cn.CreateCommand();
            cmd.CommandText = "SELECT call_id,tool_name,effect,arguments,fingerprint,status,result,error FROM tool_calls WHERE call_id=$c;";
            cmd.Parameters.AddWithValue("$c", callId);
            using var r = cmd.ExecuteReader();
            // Same mapping as in Calls. An unknown id returns null.
            return !r.Read() ? null
                : new ToolCallRow(r.GetString(0), r.GetString(1), (EffectClass)r.GetInt32(2),
                    r.GetString(3), r.GetString(4), r.GetString(5), r.IsDBNull(6) ? null : r.GetString(6),
                    r.IsDBNull(7) ? null : r.GetString(7));
        }
    }

    public Artifact SaveArtifact(Artifact a)
    {
        lock (_gate)
        {
            using var tx = Begin(); using var cmd = _cn.CreateCommand(); cmd.Transaction = tx;
            // The stage is stored by name, and Artifacts reads it back through NomeOppure.
            cmd.CommandText = "INSERT INTO artifacts (artifact_id,project_id,task_id,relative_path,kind,sha256,bytes,stage,description,created_at)\n"
                            + "VALUES ($i,$p,$t,$rp,$k,$h,$b,$s,$d,$c);";
            cmd.Parameters.AddWithValue("$i", a.ArtifactId); cmd.Parameters.AddWithValue("$p", a.ProjectId);
            cmd.Parameters.AddWithValue("$t", a.TaskId); cmd.Parameters.AddWithValue("$rp", a.RelativePath);
            cmd.Parameters.AddWithValue("$k", a.Kind); cmd.Parameters.AddWithValue("$h", a.Sha256);
            cmd.Parameters.AddWithValue("$b", a.Bytes); cmd.Parameters.AddWithValue("$s", a.Stage.ToString());
            cmd.Parameters.AddWithValue("$d", a.Description); cmd.Parameters.AddWithValue("$c", a.CreatedAt.ToString("O"));
            cmd.ExecuteNonQuery(); tx.Commit();
        }
        return a;
    }

    public IReadOnlyList<Artifact> Artifacts(string projectId)
    {
        lock (_gate)
        {
            var list = new List<Artifact>();
            using var cmd = _cn.CreateCommand();
            cmd.CommandText = "SELECT artifact_id,project_id,task_id,relative_path,kind,sha256,bytes,stage,description,created_at FROM artifacts WHERE project_id=$p ORDER BY created_at;";
            cmd.Parameters.AddWithValue("$p", projectId);
            using var r = cmd.ExecuteReader();
            // An unknown stage is read as WorkStage.Unknown and noted under "artifacts.stage", and
            // the artifact is still returned.
            while (r.Read()) list.Add(new Artifact(r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3),
                r.GetString(4), r.GetString(5), r.GetInt64(6), NomeOppure("artifacts.stage", r.GetString(7), WorkStage.Unknown), r.GetString(8), DateTimeOffset.Parse(r.GetString(9))));
            return list;
        }
    }

    public void RecordOpenQuestion(string projectId, string taskId, OpenQuestionPayload q, DateTimeOffset at)
    {
        lock (_gate)
        {
            using var tx = Begin(); using var cmd = _cn.CreateCommand(); cmd.Transaction = tx;
            cmd.CommandText = "INSERT INTO open_questions (question_id,project_id,task_id,subject,missing,consequence,created_at)\n"
                            + "VALUES ($i,$p,$t,$s,$m,$c,$a)\nON CONFLICT DO NOTHING;"; // chiave può collidere: ignora
            // Each call gets a fresh id, so any conflict absorbed by DO NOTHING comes from another
            // unique constraint on the table. In that case the question is not added and no error
            // is raised.
            cmd.Parameters.AddWithValue("$i", Guid.NewGuid().ToString("n")); cmd.Parameters.AddWithValue("$p", projectId);
            cmd.Parameters.AddWithValue("$t", taskId); cmd.Parameters.AddWithValue("$s", q.Subject);
            cmd.Parameters.AddWithValue("$m", q.Missing); cmd.Parameters.AddWithValue("$c", q.Consequence);
            cmd.Parameters.AddWithValue("$a", at.ToString("O"));
            cmd.ExecuteNonQuery(); tx.Commit();
        }
    }

    public IReadOnlyList<OpenQuestionPayload> OpenQuestions(string projectId)
    {
        lock (_gate)
        {
            var list = new List<OpenQuestionPayload>();
            using var cmd = _cn.CreateCommand();
            // Only unanswered questions, oldest first.
            cmd.CommandText = "SELECT subject,missing,consequence FROM open_questions WHERE project_id=$p AND answered_at IS NULL ORDER BY created_at;";
            cmd.Parameters.AddWithValue("$p", projectId);
            using var r = cmd.ExecuteReader();
            while (r.Read()) list.Add(new OpenQuestionPayload(r.GetString(0), r.GetString(1), r.GetString(2)));
            return list;
        }
    }
    /// <summary>
    /// Code using Connection must hold Gate, as every method here does around _cn.
    /// </summary>
    internal SqliteConnection Connection => _cn;   // accesso base per gli store
    // Protegge la connessione unica e condivisa.
    internal object Gate => _gate;

    /// <summary>
    /// Esegue il lavoro in una transazione sulla connessione condivisa. Le letture chiamate dallo
    /// stesso thread durante il lavoro restano su questa connessione.
    /// </summary>
    public T InTransazione<T>(Func<SqliteConnection, SqliteTransaction, T> lavoro)
    {
        // Takes the lock and marks the thread as inside this store's transaction, so InLettura
        // stays on _cn. The previous marker is restored in finally, so nested or failing calls
        // leave it as they found it. If lavoro throws, the transaction is disposed without Commit
        // and rolled back.
        lock (_gate)
        {
            var del = _transazioneDelThread;
            _transazioneDelThread = this;
            try
            {
                using var tx = _cn.BeginTransaction();
                var risultato = lavoro(_cn, tx);
                tx.Commit();
                return risultato;
            }
            finally { _transazioneDelThread = del; }
        }
    }

    /// <summary>
    /// Le letture su database file girano in parallelo, ciascuna con la propria connessione. Il database
    /// in memoria, una transazione già aperta dal thread o un store già chiuso usano invece la
    /// connessione condivisa.
    /// </summary>
    public T InLettura<T>(Func<SqliteConnection, T> lavoro)
    {
        object gate; bool preso;
        // The shared connection is needed in three cases. A ":memory:" database exists only inside
        // its own connection, so another connection would see an empty database. Inside
        // InTransazione, a separate connection would not see the uncommitted writes. A thread that
        // already holds _gate re-enters it without blocking.
        if (DatabasePhysicalPath is null || ReferenceEquals(_transazioneDelThread, this)
            || System.Threading.Monitor.IsEntered(_gate))
        {
            gate = _gate; preso = false;
            try { System.Threading.Monitor.Enter(gate, ref preso); return lavoro(_cn); }
            finally { if (preso) System.Threading.Monitor.Exit(gate); }
        }
        // The counter is raised before _disposto is checked. Dispose sets the flag first and then
        // waits on the counter, so any read that gets past the check is one that Dispose waits
        // for.
        Interlocked.Increment(ref _lettureParallele);
        // Once disposed, reads fall back to _cn under the lock, which means after Dispose has
        // finished. The counter is lowered first, so Dispose does not wait for this read.
        if (_disposto)
        {
            Interlocked.Decrement(ref _lettureParallele);
            gate = _gate; preso = false;
            try { System.Threading.Monitor.Enter(gate, ref preso); return lavoro(_cn); }
            finally { if (preso) System.Threading.Monitor.Exit(gate); }
        }
        try
        {
            // Each parallel read opens its own connection from the same settings and closes it
            // when the call ends. Under WAL, it can read while _cn is writing.
            using var aperta = new SqliteConnection(_connectionString);
            aperta.DefaultTimeout = ZalvoroStore.AttesaSuOccupatoSecondi;
            aperta.Open();
            using (var pragma = aperta.CreateCommand())
            {
                // Gives the read connection the same busy wait and sync level as the shared one:
                // 30 × 1000 = 30000 ms.
                pragma.CommandText =
                    $"PRAGMA busy_timeout={ZalvoroStore.AttesaSuOccupatoSecondi * 1000}; PRAGMA synchronous=FULL;";
                pragma.ExecuteNonQuery();
            }
            // The connection is disposed when InLettura returns, so lavoro must not keep it, or a
            // reader taken from it, beyond the call.
            return lavoro(aperta);
        }
        finally { Interlocked.Decrement(ref _lettureParallele); }
    }

    /// <summary>
    /// Chiude la connessione condivisa dopo aver dato alle letture parallele in corso il tempo di finire.
    /// </summary>
    public void Dispose()
    {
        // Runs under _gate, so no locked method is using _cn. A second call returns at once.
        lock (_gate)
        {
            if (_disposto) return;
            _disposto = true;
            // Attende fino a cinque secondi che le letture parallele finiscano.
            var fine = System.Environment.TickCount64 + 5000;
            // When the time runs out, the shared connection is closed whether or not the counter
            // has reached zero. Parallel reads hold their own connections.
            while (Volatile.Read(ref _lettureParallele) > 0 && System.Environment.TickCount64 < fine)
                System.Threading.Thread.SpinWait(64);
            // Clears the pooled handles for this connection string before disposing.
            Microsoft.Data.Sqlite.SqliteConnection.ClearPool(_cn);
            _cn.Dispose();
        }
    }

    // I nomi che questa versione sa leggere, per la clausola WHERE di UpsertTask.
    private static readonly string StatiConosciuti = NomeScritto.ElencoSql<AgentTaskStatus>();
    /// <summary>
    /// Static initializers run when the type is initialized, before any UpsertTask, so both lists
    /// are fixed for the life of the process and go straight into UpsertTask's SQL text.
    /// </summary>
    private static readonly string MotiviConosciuti = NomeScritto.ElencoSql<StopReason>();
}
