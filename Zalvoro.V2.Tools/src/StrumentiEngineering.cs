/*
 * Builds the set of engineering tools handed to the agent for one environment and profile, and
 * defines the first ones over a shared base class. The base constructor refuses an environment and
 * profile from different makers, then builds each tool's definition with a name taken from the
 * profile and the tool's suffix. Each ExecuteAsync reads its arguments from the JSON element and
 * calls the environment with the project's id, so opening, closing and listing all act on the
 * session tied to that project. The outcome goes back as a ToolResult carrying the Qualifica
 * context and, in most tools, a Provenance. Most tools turn an InvalidOperationException from the
 * environment into a failed result that carries its message.
 */
using System.Text.Json;
using Zalvoro.V2.Core;
using Zalvoro.V2.Documenti;

namespace Zalvoro.V2.Tools;

// Gli strumenti dell'ingegneria, per un ambiente e il suo profilo.
public static class StrumentiEngineering
{
    // Quali strumenti l'agente riceve, per l'ambiente e il profilo dati.
    public static IReadOnlyList<IToolHandler> Per(IAmbienteEngineering env, ProfiloEngineering profilo)
    {
        // All eleven tools get the same environment and profile, so the maker check in the base
        // constructor runs for each one; a mismatch throws here, and no list is returned.
        IToolHandler[] tutti =
        {
            new EngElencaSessioniTool(env, profilo),
            new EngApriCopiaTool(env, profilo),
            new EngChiudiTool(env, profilo),
            new EngElencaDispositiviTool(env, profilo),
            new EngElencaUnitaTool(env, profilo),
            new EngVariabiliTool(env, profilo),
            new EngCompilaTool(env, profilo),
            new EngEsportaTool(env, profilo),
            new EngSalvaTool(env, profilo),
            new EngArchiviaTool(env, profilo),
            new EngImportaTool(env, profilo),
        };
        return tutti;
    }
}

// Base: ogni strumento parla a un ambiente e a un profilo dello stesso costruttore e
// dichiara la provenienza di ciò che restituisce.
public abstract class StrumentoEngineering : IToolHandler
{
    /// <summary>
    /// Set once in the constructor, only after the maker check has passed; the subclasses call it
    /// directly for every operation.
    /// </summary>
    protected readonly IAmbienteEngineering Env;
    protected readonly ProfiloEngineering Profilo;

    /// <summary>
    /// The tool's arguments arrive as the raw JSON element `a` and are read through Args, with
    /// defaults where a parameter is optional.
    /// </summary>
    public abstract Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct);

    protected StrumentoEngineering(IAmbienteEngineering env, ProfiloEngineering profilo, string suffisso,
        string descrizione, EffectClass classe, params ToolParameter[] parametri)
    {
        // Un ambiente e un profilo di costruttori diversi non parlano tra loro.
        if (!string.Equals(env.Costruttore, profilo.Id, StringComparison.Ordinal))
            throw new ArgumentException($"Ambiente di «{env.Costruttore}» e profilo di «{profilo.Id}»: uno " +
                "strumento non parla con l'IDE di un altro costruttore.");
        // Assigned only after the maker comparison, so no instance with a mismatched environment
        // and profile can exist.
        Env = env; Profilo = profilo;
        // The public name comes from the profile and the suffix, so the same suffix under two
        // profiles gives two distinct tool names.
        Definition = new ToolDefinition(profilo.NomeStrumento(suffisso), descrizione, classe, parametri);
    }

    public ToolDefinition Definition { get; }

    // Gli attributi del bersaglio: la copia collegata al progetto e il dispositivo indicato,
    // quando ci sono.
    public virtual IReadOnlyDictionary<string, string> AttributiBersaglio(Project project, JsonElement a)
    {
        // Keys use ordinal comparison; the dictionary is returned with only the entries whose
        // values were found non-empty.
        var b = new Dictionary<string, string>(StringComparer.Ordinal);
        // Any exception from the environment here is swallowed, and the attributes are built
        // without the copy.
        try
        {
            var s = Env.Collegata(project.ProjectId);
            // The copy attribute is set only when a session is linked and its path is non-empty.
            if (s is not null && s.Percorso.Length > 0) b["copia"] = s.Percorso;
        }
        catch (Exception) { /* nessuna sessione collegata: niente contestualizzazione */ }

        // Read for every tool, even for those that do not declare id_dispositivo; an absent or
        // empty value adds no entry.
        var dispositivo = Args.Str(a, "id_dispositivo", "");
        if (dispositivo.Length > 0) b["dispositivo"] = dispositivo;
        return b;
    }

    // Di base nessuna firma del bersaglio: la danno gli strumenti che ne hanno uno.
    public virtual string TargetFingerprint(Project project, JsonElement arguments)
        => "";

    // La provenienza dello stato è quella dichiarata dall'ambiente. Un ambiente simulato non
    // pretende di essere il motore: lo dichiara.
    protected Provenance Provenienza(string dettaglio)
        => new(SourceKind.EngineeringResult, Env.Provenienza + " — " + dettaglio,
            CapturedAt: DateTimeOffset.MinValue, Quality: SampleQuality.Good,
            Note: Env.Simulato
                ? "ambiente simulato: non rappresenta un " + Profilo.Ambiente + " reale"
                : Profilo.NotaSulloStato.Length > 0 ? Profilo.NotaSulloStato : null);

    // Il contesto che ogni strumento restituisce insieme al suo dato: profilo, simulazione,
    // stato del profilo e sua nota.
    protected object Qualifica => new
    {
        profilo = Profilo.Id,
        simulato = Env.Simulato,
        stato = Profilo.Stato.ToString(),
        nota = Profilo.NotaSulloStato,
    };

    /// <summary>
    /// Shared description of the optional id_dispositivo parameter, used by the tools that work on
    /// one CPU.
    /// </summary>
    protected static string ParametroCpu => "Identificativo della CPU, come lo restituisce l'elenco " +
        "dei dispositivi. Obbligatorio quando il progetto ne ha piu' d'una.";

    /// <summary>
    /// Only the exception message reaches the result; its type and stack are dropped.
    /// </summary>
    protected static ToolResult Fallito(Exception ex) => ToolResult.Failure(ex.Message);
}

// Quali progetti di ingegneria sono visibili su questo PC: possono essercene più d'uno aperti
// insieme, e la sessione già collegata a questo progetto è indicata a parte.
public sealed class EngElencaSessioniTool : StrumentoEngineering
{
    /// <summary>
    /// Read-only analysis with no parameters: it lists sessions and never opens or changes one.
    /// </summary>
    public EngElencaSessioniTool(IAmbienteEngineering env, ProfiloEngineering p)
        : base(env, p, "elenca_sessioni",
            $"Elenca i progetti {p.Ambiente} che Zalvoro vede su questo PC, con percorso e se sono " +
            "copie di lavoro. Possono essercene piu' d'uno: scegli quello giusto, non il primo.",
            EffectClass.ReadOnlyAnalysis, Array.Empty<ToolParameter>())
    { }

    public override Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        IReadOnlyList<SessioneEngineering> sessioni;
        // Only an InvalidOperationException becomes a failed result; any other exception from
        // Sessioni propagates.
        try { sessioni = Env.Sessioni(); }
        catch (InvalidOperationException ex) { return Task.FromResult(Fallito(ex)); }

        var s = Env.Collegata(ctx.Project.ProjectId);
        // The hint depends on the count. Zero sessions suggests creating the working copy and
        // retrying; otherwise it asks for the exact path. The linked session is reported
        // separately, or as null when none is linked.
        return Task.FromResult(ToolResult.Success(
            new
            {
                qualifica = Qualifica,
                progetti = sessioni.Select(s => new
                {
                    pid = s.Pid, progetto = s.Progetto, percorso = s.Percorso,
                    versione = s.Versione, copiaDiLavoro = s.CopiaDiLavoro,
                }).ToArray(),
                collegata = s is null ? null : new { percorso = s.Percorso, pid = s.Pid },
                comeProcedere = sessioni.Count == 0
                    ? "Nessun progetto visibile. Crea la copia di lavoro del progetto e rilancia."
                    : "Per aprire indica il percorso esatto: sull'originale non si scrive e non si " +
                      "compila.",
            },
            Provenienza("elenco sessioni")));
    }
}

// Aprire una COPIA. Mai l'originale. L'assenza del percorso è un errore parlante, non un
// progetto scelto a caso fra quelli aperti.
public sealed class EngApriCopiaTool : StrumentoEngineering
{
    /// <summary>
    /// The project path is required and the PID is optional; the class is EngineeringOffline
    /// because it changes which project the environment holds open.
    /// </summary>
    public EngApriCopiaTool(IAmbienteEngineering env, ProfiloEngineering p)
        : base(env, p, "apri_copia",
            $"Apre in {p.Ambiente} la copia di lavoro indicata dal percorso (e, se l'IDE e' gia' aperto, " +
            "dal PID). Percorso e PID devono corrispondere; non esiste l'apertura " +
            "«del primo progetto disponibile».",
            EffectClass.EngineeringOffline,
            new[] { new ToolParameter("percorso_progetto", "string",
                    "Percorso completo del file di progetto, come lo mostra l'elenco delle sessioni.", true),
                new ToolParameter("pid", "integer",
                    "PID dell'IDE quando ci si aggancia a una sessione aperta. Facoltativo per chi apre " +
                    "un file.", false) })
    { }

    // Il bersaglio dell'apertura è la copia indicata: un PID o un percorso diversi sono
    // un'altra copia.
    public override string TargetFingerprint(Project project, JsonElement a)
        => Fingerprint.Of(project.ProjectId, Args.Str(a, "pid", ""),
            Args.Str(a, "percorso_progetto", ""));

    public override Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        // A path that is missing, empty or only whitespace fails here, before the environment is
        // touched.
        var percorso = Args.StrOrNull(a, "percorso_progetto");
        if (string.IsNullOrWhiteSpace(percorso))
            return Task.FromResult(ToolResult.Failure(
                "Serve il percorso del progetto: elenca prima le sessioni."));

        int? pid = null;
        // The PID is parsed only when its string form is non-blank; absent or blank leaves it
        // null. A value that Args.Int rejects, such as "abc", returns a failure instead of opening
        // anything.
        if (Args.Str(a, "pid", "").Trim().Length > 0)
        {
            try { pid = Args.Int(a, "pid"); }
            catch (Args.BadArgumentException)
            { return Task.FromResult(ToolResult.Failure("Il PID indicato non e' un numero.")); }
        }

        try
        {
            // The environment gets the project id, the path and the optional PID; how the two are
            // matched against each other is left to its Apri.
            var s = Env.Apri(ctx.Project.ProjectId, percorso, pid);
            // The note shown is chosen by CopiaDiLavoro as the environment reports it for the
            // opened session.
            return Task.FromResult(ToolResult.Success(
                new
                {
                    qualifica = Qualifica,
                    aperta = true, progetto = s.Progetto, percorso = s.Percorso, versione = s.Versione,
                    copiaDiLavoro = s.CopiaDiLavoro,
                    // Un progetto non segnato come copia di lavoro si può aprire, ma difficilmente
                    // è quello su cui si voleva lavorare: il messaggio deve dirlo chiaro.
                    nota = s.CopiaDiLavoro
                        ? "Copia di lavoro: import e compilazione sono ammessi, con i loro assensi."
                        : "ATTENZIONE: questo NON risulta una copia di lavoro. Import e compilazione " +
                          "verranno rifiutati: lavora su una copia.",
                },
                Provenienza("apertura di " + s.Percorso)));
        }
        catch (InvalidOperationException ex) { return Task.FromResult(Fallito(ex)); }
    }
}

// Chiudere quando il lavoro è finito, senza salvare.
public sealed class EngChiudiTool : StrumentoEngineering
{
    public EngChiudiTool(IAmbienteEngineering env, ProfiloEngineering p)
        : base(env, p, "chiudi",
            $"Lascia il progetto {p.Ambiente} aperto da Zalvoro, senza salvare. Da fare a fine lavoro; " +
            "salvare e' un'altra operazione.",
            EffectClass.EngineeringOffline, Array.Empty<ToolParameter>())
    { }

    public override Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        // The linked session is read before closing so that its path can still be reported; with
        // no session, percorso comes back null.
        var s = Env.Collegata(ctx.Project.ProjectId);
        // No exception is caught around this call, so a failure from Chiudi reaches the caller
        // instead of becoming a failed result.
        Env.Chiudi(ctx.Project.ProjectId);
        // Unlike the other tools, this result carries no Provenance argument.
        return Task.FromResult(ToolResult.Success(
            new { qualifica = Qualifica, chiusa = true,
                percorso = s?.Percorso, nota = "Progetto lasciato. Nessun salvataggio fatto dall'agente." }));
    }
}

// Dispositivi del progetto aperto: ogni CPU con identificativo, modello e firmware;
// l'identificativo serve agli altri strumenti.
public sealed class EngElencaDispositiviTool : StrumentoEngineering
{
    public EngElencaDispositiviTool(IAmbienteEngineering env, ProfiloEngineering p)
        : base(env, p, "elenca_dispositivi",
            $"Elenca le CPU del progetto {p.Ambiente} aperto, con identificativo, modello e firmware. " +
            "L'identificativo serve a tutti gli altri strumenti quando le CPU sono piu' d'una.",
            EffectClass.EngineeringOffline, Array.Empty<ToolParameter>())
    { }

    public override Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        try
        {
            // Richiedi gives the session used for the project name and for the path in the
            // provenance; its InvalidOperationException is caught below.
            var s = Env.Richiedi(ctx.Project.ProjectId);
            var dispositivi = Env.Dispositivi(ctx.Project.ProjectId);
            // The multi-CPU note appears only when the count is above one; any smaller count gets
            // the single-CPU text.
            return Task.FromResult(ToolResult.Success(
                new
                {
                    qualifica = Qualifica,
                    progetto = s.Progetto, conteggio = dispositivi.Count,
                    dispositivi = dispositivi.Select(x => new { x.Id, x.Nome, x.Modello, x.Firmware })
                        .ToArray(),
                    nota = dispositivi.Count > 1
                        ? "Piu' di una CPU: indica id_dispositivo in ogni strumento. Un permesso per una " +
                          "CPU non vale per l'altra."
                        : "Una CPU sola.",
                },
                Provenienza("dispositivi di " + s.Percorso)));
        }
        catch (InvalidOperationException ex) { return Task.FromResult(Fallito(ex)); }
    }
}

// Le unità di programma del progetto aperto, con tipo, contenitore, linguaggio, protezione
// e sicurezza.
public sealed class EngElencaUnitaTool : StrumentoEngineering
{
    /// <summary>
    /// The suffix comes from the profile's plural unit name, lowercased, with spaces turned into
    /// underscores; for example "Blocchi Programma" gives "elenca_blocchi_programma" before
    /// NomeStrumento is applied.
    /// </summary>
    public EngElencaUnitaTool(IAmbienteEngineering env, ProfiloEngineering p)
        : base(env, p, "elenca_" + p.UnitaPlurale.ToLowerInvariant().Replace(' ', '_'),
            $"Elenca {p.UnitaPlurale} del progetto {p.Ambiente} aperto, con tipo, contenitore, " +
            "linguaggio, protezione e sicurezza.",
            EffectClass.EngineeringOffline, new[] { new ToolParameter("id_dispositivo", "string", ParametroCpu, false) })
    { }

    public override Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        try
        {
            var s = Env.Richiedi(ctx.Project.ProjectId);
            // An absent id_dispositivo is passed as an empty string; choosing the CPU in that case
            // is left to the environment.
            var lista = Env.Unita(ctx.Project.ProjectId, Args.Str(a, "id_dispositivo", ""));
            return Task.FromResult(ToolResult.Success(
                new
                {
                    qualifica = Qualifica, progetto = s.Progetto, conteggio = lista.Count,
                    unita = lista.Select(x => new
                    {
                        x.Nome, x.Tipo, x.Contenitore, x.Linguaggio, x.Protetta, x.DiSicurezza,
                    }).ToArray(),
                },
                Provenienza(Profilo.UnitaPlurale + " di " + s.Percorso)));
        }
        catch (InvalidOperationException ex) { return Task.FromResult(Fallito(ex)); }
    }
}

// Variabili del progetto aperto, per tabella. `conteggio` sono le tabelle, non le variabili.
public sealed class EngVariabiliTool : StrumentoEngineering
{
    /// <summary>
    /// Both parameters are optional: the CPU id and a single table name, where an empty name asks
    /// for all tables.
    /// </summary>
    public EngVariabiliTool(IAmbienteEngineering env, ProfiloEngineering p)
        : base(env, p, "elenca_variabili",
            $"Elenca le variabili del progetto {p.Ambiente} aperto, con tipo, indirizzo e commento. " +
            "Sola lettura: da usare prima di scrivere e quando la compilazione dice che un simbolo " +
            "non e' dichiarato.",
            EffectClass.EngineeringOffline,
            new[] { new ToolParameter("id_dispositivo", "string", ParametroCpu, false),
                new ToolParameter("tabella", "string", "Una sola tabella o lista per nome. Vuoto per tutte.",
                    false) })
    { }

    public override Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        try
        {
            var s = Env.Richiedi(ctx.Project.ProjectId);
            // Absent arguments are passed as empty strings; an empty tabella requests every table.
            var tabelle = Env.Variabili(ctx.Project.ProjectId, Args.Str(a, "id_dispositivo", ""),
                Args.Str(a, "tabella", ""));
            // conteggio counts tables while variabili sums each table's list; for two tables
            // holding 3 and 5 variables, the result has conteggio 2 and variabili 8.
            return Task.FromResult(ToolResult.Success(
                new
                {
                    qualifica = Qualifica, progetto = s.Progetto,
                    conteggio = tabelle.Count, variabili = tabelle.Sum(x => x.Variabili.Count),
                    tabelle = tabelle.Select(x => new
                    {
                        x.Tabella, x.Cartella, variabili = x.Variabili.Select(v => new
                        { v.Nome, v.Tipo, v.Indirizzo, v.Commento }).ToArray(),
                    }).ToArray(),
                },
                Provenienza("variabili di " + s.Percorso)));
        }
        catch (InvalidOperationException ex) { return Task.FromResult(Fallito(ex)); }
    }
}
