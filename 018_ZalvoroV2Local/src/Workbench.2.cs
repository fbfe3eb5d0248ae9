using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Zalvoro.V2.Codex;
using Zalvoro.V2.Commerce;
using Zalvoro.V2.Core;
using Zalvoro.V2.Drivers;
using Zalvoro.V2.Engine;
using Zalvoro.V2.Pacchetto;
using Zalvoro.V2.Scada;
using Zalvoro.V2.Tools;

namespace Zalvoro.V2.Local;

/// <summary>
/// Composition root for the local workbench: database, document store, tool registry wired to
/// one engineering environment per project, and task runner.  Deliberately a concrete class — this is
/// the layer that knows about *both* the engineering environments and the model provider.
/// </summary>
public sealed class Workbench : IDisposable
{
    private readonly IClockSource _clockSource;

    public ZalvoroStore Store { get; }
    public SqliteGrantStore Grants { get; }
    public SqliteMemoryStore Memory { get; }
    /// <summary>Il sapere condiviso dei Zalvoro: uno solo per banco, qualunque modello lavori.</summary>
    public ConoscenzaDelBanco Conoscenza { get; }
    public SqliteDocumentStore Documents { get; }
    public BudgetAccountant Accountant { get; }
    public IAuthorizationPolicy Policy { get; }
    /// <summary>Il valore del modello quando non è ancora stato scelto.</summary>
    public const string ModelloNonConfigurato = "non-configurato";

    /// <summary>Perché una conversazione di Claude Code non si fa da qui.</summary>
    public const string MessaggioClientMcp =
        "Questa conversazione e' del lavoro di Claude Code (zalvoro mcp): il ciclo dell'agente e' suo, e qui non parte un secondo agente sulla stessa attivita'. " +
        "Da qui si danno o si negano gli assensi che Claude Code sta aspettando. Per lavorare con l'agente di Zalvoro apri una conversazione nuova.";
    public const string RichiestaGiaConcessa = "a questa richiesta e' gia' stato risposto si': il permesso c'e', e non se ne emette un secondo";
    public const string ClientMcpNonPiuVivo =
        "il server «zalvoro mcp» di questo lavoro non e' piu' acceso (Claude Code chiuso o processo terminato): nessuno aspetta piu' queste risposte";

    /// <summary>
    /// Il provider vive su una proprietà, non su un campo di sola lettura, perché il modello si sceglie
    /// dentro il programma: si sostituisce con <see cref="UseProvider" /> e nient'altro va riavviato.
    /// </summary>
    public IModelProvider Provider { get; private set; }
    public ModalitaDiProgetto Modalita { get; }
    public LicenzaDiPostazione Licenza { get; }
    public CancelloDelLavoro Cancello { get; }
    public Officina Officina { get; }
    public EmissioneLicenze Emissione { get; }
    public Commercio Commercio { get; }
    public PagamentiStripe Pagamenti { get; }
    public SessioniMcp Mcp { get; }
    public AllegatiDiChat Allegati { get; } = new AllegatiDiChat();
    public DocumentImporter Importer { get; }
    public CartelleCommessa Cartelle { get; }
    public ProgettoScadaStore Modello { get; }
    public SinotticoStore Sinottico { get; }
    public AutomazioneStore Automazione { get; }
    public BaseScadaStore BaseScada { get; }
    public IClock Clock { get; }

    /// <summary>Le skill: il manuale sotto ogni richiesta più le competenze scelte, più quelle dell'utente.</summary>
    public IArchivioSkill Skill { get; }
    public WorkbenchOptions Options { get; }

    /// <summary>I profili dei costruttori che la Workbench conosce.</summary>
    public RegistroCostruttori Profili { get; } = new RegistroCostruttori();
    private readonly Dictionary<string, IAmbienteTia> _tia = new(StringComparer.Ordinal);
    private readonly Dictionary<string, IAmbienteEngineering> _engineering = new(StringComparer.Ordinal);
    private readonly Dictionary<string, SimulatedPlcEnvironment> _plc = new(StringComparer.Ordinal);
    private readonly Dictionary<string, S7Connessione> _s7 = new(StringComparer.Ordinal);
    private readonly Dictionary<string, S7Driver> _driverS7 = new(StringComparer.Ordinal);
    private readonly object _envGate = new();
    private readonly Dictionary<string, Gelo> _geli = new(StringComparer.Ordinal);
    private readonly Dictionary<string, SemaphoreSlim> _perAttivita = new(StringComparer.Ordinal);

    /// <summary>
    /// Lo stato del ponte verso il Logix Designer SDK, dato il cliente indicato: si può sostituire.
    /// </summary>
    public Func<string?, EsitoPonteLogix> StatoPonteLogix { get; set; } = PonteLogix.Stato;
    // Una decisione per volta sulle richieste di assenso.
    private readonly object _decisioni = new();

    public Workbench(WorkbenchOptions options, IModelProvider provider, ICostModel? costModel = null, IClock? clock = null)
    {
        Options = options;
        Provider = provider;
        Clock = clock ?? new SystemClock();
        Mcp = new SessioniMcp(Clock);
        Skill = new ArchivioSkill(options.DataRoot);
        CatalogoSkill.InstallaLeMancanti(Skill);
        _clockSource = new ClockAdapter(Clock);
        Directory.CreateDirectory(options.DataRoot);
        Directory.CreateDirectory(options.ProjectsRoot);
        Store = new ZalvoroStore(Path.Combine(options.DataRoot, "zalvoro-v2.db"));
        Grants = new SqliteGrantStore(Store);
        Memory = new SqliteMemoryStore(Store);
        Conoscenza = new ConoscenzaDelBanco(Store, Clock, options.Portale);
        Conoscenza.Automatica.Avvia();
        Documents = new SqliteDocumentStore(Store);
        Commercio = new Commercio(Store, Clock);
        Accountant = new BudgetAccountant(Store, costModel ?? Commercio.Listino()) { Addebito = Commercio };
        Modalita = new ModalitaDiProgetto(Store, Clock);
        Licenza = new LicenzaDiPostazione(options.DataRoot, Clock, portale: new OraDelPortale(),
            recapito: options.Portale);
        Cancello = new CancelloDelLavoro(Licenza, Store);
        Officina = new Officina(Licenza, Modalita, projectId =>
        {
            var progetto = Store.GetProject(projectId);
            if (progetto is null) return null;
            var profilo = Profili.Di(progetto.Costruttore);
            return profilo ?? Zalvoro.V2.Local.Officina.ProfiloSconosciuto;
        });
        Policy = new PolicyConCancello(
            new PolicyConModalita(
                new ExecutionPointPolicy(Grants, r =>
                {
                    var esito = Officina.Puo(r.Project.ProjectId, r.Effect, r.Bersaglio);
                    return (esito.Si, esito.Perche);
                }),
                Grants, Modalita.Per),
            Cancello);
        // L'emissione firmata di un programma, ancorata al commercio.
        Emissione = new EmissioneLicenze(Commercio, Clock,
            () => Environment.GetEnvironmentVariable("ZALVORO_CHIAVE_LICENZE"));
        Pagamenti = new PagamentiStripe(Commercio, Clock, options.ChiaveStripe,
            options.SegretoWebhookStripe, options.StripeLive);
        Importer = new DocumentImporter(Documents, _clockSource);
        Cartelle = new CartelleCommessa(Store, Importer, Clock);
        Modello = new ProgettoScadaStore(Store);
        Sinottico = new SinotticoStore(Store, Modello);
        Automazione = new AutomazioneStore(Store, Modello);
        BaseScada = new BaseScadaStore(Store, Modello, Sinottico);
    }

    /// <summary>Sostituisce il modello scelto: usato dalla configurazione in prima esecuzione.</summary>
    public void UseProvider(IModelProvider provider) => Provider = provider;

    /// <summary>Se un modello è già stato scelto: senza, si parla solo con i controlli deterministici.</summary>
    public bool ModelloConfigurato => !string.IsNullOrWhiteSpace(Options.Model) && Options.Model != ModelloNonConfigurato;

    /// <summary>
    /// La versione del Zalvoro compilata nel bundle: si ricava dall'assembly, non da una copia a mano.
    /// </summary>
    public static string Versione =>
        typeof(Workbench).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>
    /// Lo stato pubblico del servizio locale: nome e versione, nessun campo segreto.
    /// </summary>
    public object StatoPubblico() => new
    {
        applicazione = "Zalvoro V2 — servizio locale",
        versione = Versione
    };

    public object StatoDelBanco() => new
    {
        applicazione = "Zalvoro V2 — servizio locale",
        versione = Versione,
        fornitoreModello = Options.ProviderName,
        modelloConfigurato = ModelloConfigurato,
        percorsoDatabase = Store.DatabasePath,
        percorsoDatabaseFisico = Store.DatabasePhysicalPath,
        progetti = Store.ListProjects().Count,
        intensita = ModelIntensity.Medium.ToString(),
        intensitaSupportate = Intensities.Tutte.Select(i =>
        {
            var support = Provider.Supports(i);
            return new
            {
                intensita = i.ToString(),
                nome = i.ToString().ToLowerInvariant(),
                applicata = support.Applied,
                nota = support.Note,
                tokenExtra = support.ExtraOutputTokens
            };
        }).ToArray(),
        avvisoQualifica = AvvisoSullaQualifica,
        statoTia = StatoDelTia.ToString(),
        motivoTiaIndisponibile = MotivoTiaIndisponibile,
        statoPlc = "Il driver S7 legge da una CPU dichiarata, dopo autorizzazione esplicita. Nessuna scrittura verso una CPU reale.",
        profiliEngineering = Profili.Tutti.Select(p => new
        {
            id = p.Id,
            nome = p.Nome,
            ambiente = p.Ambiente,
            prefissoStrumenti = p.PrefissoStrumenti,
            stato = p.Stato.ToString(),
            nota = p.NotaSulloStato
        }).ToArray()
    };

    /// <summary>
    /// L'intensità in vigore: l'ultima scelta di questa conversazione.
    /// </summary>
    public ModelIntensity IntensitaDi(string conversationId) =>
        Intensities.InVigore(Store.EventsForConversation(conversationId));

    /// <summary>
    /// Come si esegue ora il ragionamento di questa conversazione: l'intensità in vigore e quella richiesta coincidono solo se il provider la applica davvero.
    /// La prima volta (o se cambia) resta traccia di quale livello ha effettivamente lavorato, e con che nota — così il pagamento dell'extra si giustifica.
    /// </summary>
    public IntensitySupport ScegliIntensita(AgentTask task, ModelIntensity intensita)
    {
        var supporto = Provider.Supports(intensita);
        if (IntensitaDi(task.ConversationId) != intensita)
        {
            Store.AppendEvent(task, TaskEventKind.IntensitySelected, Clock.Now,
                new IntensitySelectedPayload(intensita, supporto.Applied, supporto.Note));
        }

        return supporto;
    }

    public IAmbienteTia Tia(string projectId)
    {
        lock (_envGate)
        {
            if (_tia.TryGetValue(projectId, out var ambiente))
            {
                return ambiente;
            }

            var project = Store.GetProject(projectId)
                ?? throw new InvalidOperationException($"Progetto sconosciuto: {projectId}");
            var versione = Commercio.Impostazioni.Tia;
            var versioneSelezionata = versione == VersioneTia.NonInstallato ? "" : versione.ToString();
            // Il simulato è un ripiego scelto, non un'eccezione quando manca il ponte.
            IAmbienteTia ambienteTia;
            if (Commercio.Impostazioni.TiaSimulato)
            {
                ambienteTia = SimulatedTiaEnvironment.WithTwoOpenSessions(
                    Path.Combine(project.Workspace.WorkPath, "tia", $"{project.Name}_Copia.ap20"),
                    versioneSelezionata);
            }
            else
            {
                var ponte = PonteTia.Stato();
                ambienteTia = ponte is { Pronto: true }
                    ? new AmbienteTiaReale(ponte.PercorsoPonte!, versioneSelezionata,
                        Commercio.Impostazioni.ECopiaDiLavoro, () => Commercio.Impostazioni.CartellaCopieTia,
                        Path.Combine(Options.DataRoot, "copie-tia", projectId))
                    : new AmbienteTiaAssente(PonteTia.Stato().Motivo!);
            }

            _tia[projectId] = ambienteTia;
            return ambienteTia;
        }
    }

    /// <summary>Come sta il TIA vero, per chi chiede. Non solleva: lo stato è un'informazione.</summary>
    public StatoTia StatoDelTia => Commercio.Impostazioni.TiaSimulato
        ? StatoTia.Simulato
        : PonteTia.Stato().Pronto ? StatoTia.InstallatoVero : StatoTia.Mancante;

    public string? MotivoTiaIndisponibile => StatoDelTia is StatoTia.Mancante
        ? PonteTia.Stato().Motivo : "";

    /// <summary>La qualifica, per chi chiede: cosa gira davvero e cosa no.</summary>
    public string AvvisoSullaQualifica => StatoDelTia switch
    {
        StatoTia.InstallatoVero => $"TIA Portal è quello installato su questo PC (V{Commercio.Impostazioni.Tia}). Nessun trasferimento verso una CPU.",
        StatoTia.Simulato => "TIA è simulato per scelta: l'impostazione «tia.simulato» è accesa.",
        _ => $"TIA non è disponibile: {MotivoTiaIndisponibile}",
    } + " Il driver S7 è reale ma qualificato su banco, non su hardware d'impianto. Nessuna manovra senza il tuo assenso.";

    /// <summary>Scarta gli ambienti TIA in memoria, così la prossima apertura rilegge le impostazioni del commercio.</summary>
    /// <remarks>Solo se non c'è una sessione collegata: cambiare ambiente sotto una sessione aperta vorrebbe
    /// dire che quella sessione sta lavorando con un ambiente e ne crediamo un altro.</remarks>
    public void InvalidaTia()
    {
        lock (_envGate)
        {
            foreach (var (progetto, ambiente) in _tia)
            {
                var attaccata = ambiente.Attached(progetto);
                if (attaccata is not null)
                {
                    throw new InvalidOperationException(
                        $"C'è una sessione TIA collegata (PID {attaccata.Pid}, {attaccata.ProjectPath}): " +
                        "scollegala prima di cambiare le impostazioni di TIA. Cambiarle sotto una sessione aperta " +
                        "vorrebbe dire lavorare con un ambiente e crederne un altro.");
                }
            }

            foreach (var aperto in _tia.Values)
            {
                (aperto as IDisposable)?.Dispose();
            }

            _tia.Clear();
        }
    }

    public SimulatedTiaEnvironment TiaSimulato(string projectId) =>
        Tia(projectId) as SimulatedTiaEnvironment
        ?? throw new InvalidOperationException("Questo progetto è collegato al TIA vero, non al simulato. Imposta «tia.simulato» prima di usarlo per le prove.");

    /// <summary>Il profilo del costruttore del progetto: quali strumenti gli sono propri.</summary>
    public ProfiloEngineering? ProfiloDi(string projectId)
    {
        var project = Store.GetProject(projectId);
        return project is null ? null : Profili.Di(project.Costruttore);
    }

    /// <summary>
    /// L'ambiente di ingegneria del progetto, quello giusto per il costruttore scelto.
    /// Siemens parte dal TIA Portal, come sempre.  Il resto lo decide il profilo: un IDE del
    /// profilo non decide il costruttore, è il costruttore del progetto a decidere l'ambiente.
    /// </summary>
    public IAmbienteEngineering Engineering(string projectId)
    {
        lock (_envGate)
        {
            if (_engineering.TryGetValue(projectId, out var ambiente))
            {
                return ambiente;
            }

            var project = Store.GetProject(projectId)
                ?? throw new InvalidOperationException("Progetto sconosciuto: " + projectId);

            if (Costruttori.ESiemens(project.Costruttore))
            {
                return new AmbienteTiaComeEngineering(Tia(projectId));
            }

            var profilo = Profili.Di(project.Costruttore)
                ?? throw new InvalidOperationException("Il costruttore «" + project.Costruttore + "» di questo progetto non e' fra quelli che Zalvoro conosce.");

            var impostazioni = Commercio.Impostazioni;
            IAmbienteEngineering env;
            if (impostazioni.Leggi($"{profilo.Id}.simulato") == "1")
            {
                env = new AmbienteEngineeringSimulato(profilo,
                    Path.Combine(project.Workspace.WorkPath, profilo.PrefissoStrumenti),
                    (impostazioni.Leggi($"{profilo.Id}.versione") ?? "").Trim());
            }
            else if (profilo.Id == "rockwell")
            {
                // Con il Logix Designer SDK sulla macchina la via è il ponte; senza, l'ambiente assente
                // c'è comunque: il lavoro sul file (logix_genera_l5x) non dipende dal ponte.  Il cliente
                // si rilegge ad ogni uso, per non congelare la prima lettura.
                var clienteAdesso = impostazioni.ClienteRockwell;
                var stato = StatoPonteLogix(clienteAdesso.Length > 0 ? clienteAdesso : null);
                env = stato.Pronto
                    ? new AmbienteLogixReale(stato.PercorsoPonte!,
                        () => impostazioni.CartellaCopie("rockwell"), () => impostazioni.ClienteRockwell,
                        GeloEngineering(profilo.Id))
                    : new AmbienteEngineeringAssente(profilo.Id,
                        profilo.Ambiente + " non raggiungibile attraverso il Logix Designer SDK: " + stato.Motivo +
                        " Senza SDK si lavora lo stesso sul file: logix_genera_l5x produce l'L5X, e la persona lo importa a mano in Studio 5000.");
            }
            else if (profilo is ProfiloFamigliaCodesys codesys)
            {
                var ide = impostazioni.EseguibileIde(profilo.Id);
                var proveProgetto = project.Workspace.ResolveInside("prove", profilo.PrefissoStrumenti);
                env = ide.Length > 0 && File.Exists(ide)
                    ? new AmbienteCodesysReale(codesys, new EsecutoreScriptIde(
                        new ComandoIde(ide, impostazioni.ProfiloIde(profilo.Id)),
                        Path.Combine(Options.DataRoot, "ponti", "codesys"), profilo.Ambiente,
                        GeloEngineering(profilo.Id)), () => impostazioni.CartellaCopie(profilo.Id),
                        () => proveProgetto, impostazioni.ProfiloIde(profilo.Id))
                    : new AmbienteEngineeringAssente(profilo.Id,
                        (ide.Length == 0
                            ? "Nessun eseguibile di " + profilo.Ambiente + " indicato su questo PC."
                            : $"L'eseguibile indicato per {profilo.Ambiente} non c'e' ({ide}).")
                        + $" Indicalo con «/impostazioni {profilo.Id} eseguibile <percorso>» ({codesys.EseguibileTipico}), "
                        + "e la cartella delle copie con «/impostazioni " + profilo.Id + " copie <cartella>». Zalvoro non lo cerca da solo.");
            }
            else if (profilo.Id == "schneider-control-expert")
            {
                env = new AmbienteEngineeringAssente(profilo.Id,
                    "Con Control Expert Zalvoro non pilota l'IDE: l'interfaccia di automazione (UDE) non e' confermata da una fonte leggibile (docs/SCHNEIDER.md). "
                    + "Si lavora sui file: control_expert_genera_xst produce la sezione .XST e le variabili .XSY, e la persona li importa a mano in Control Expert.");
            }
            else if (profilo.Id == "beckhoff")
            {
                env = new AmbienteEngineeringAssente(profilo.Id,
                    "Il percorso TwinCAT sui file non usa sessioni IDE collegate: questi strumenti generici di sessione/import non sono disponibili. " +
                    "Usa twincat_leggi_progetto e twincat_modifica_pou sulla copia in lavoro, poi twincat_compila_copia sulla soluzione .sln autosufficiente. " +
                    "Il build crea uno snapshot e una propria istanza XAE Shell 64 bit (TcXaeShell.DTE.17.0), che deve essere installata con le dipendenze del progetto. " +
                    "Non si aggancia alla sessione dell'utente e non attiva o scarica configurazioni.");
            }
            else
            {
                env = new AmbienteEngineeringAssente(profilo.Id,
                    "Il ponte verso " + profilo.Ambiente + " non c'e' ancora in questa versione di Zalvoro: esistono il profilo, gli strumenti e le regole, non il collegamento con l'IDE (docs/STUDIO_ALTRI_PLC.md §5, passi 1–6).");
            }

            _engineering[projectId] = env;
            return env;
        }
    }

    /// <summary>Collega al progetto un ambiente già costruito.</summary>
    public void UsaAmbienteEngineering(string projectId, IAmbienteEngineering env)
    {
        lock (_envGate)
        {
            _engineering[projectId] = env;
        }
    }

    /// <summary>Il Gelo per costruttore: chi manovra oltre confine sull'IDE di quel costruttore.</summary>
    public Gelo GeloEngineering(string costruttore)
    {
        lock (_envGate)
        {
            var chiave = Costruttori.Normalizza(costruttore);
            if (!_geli.TryGetValue(chiave, out var gelo)) _geli[chiave] = gelo = new Gelo();
            return gelo;
        }
    }

    /// <summary>
    /// Cambia il costruttore di una commessa.  Non esiste un «converti da X a Y»: un programma
    /// Codesys non si trasforma in TIA e viceversa, si chiude quello e se ne inizia un altro.
    /// Per questo cambiare costruttore butta via l'ambiente e i permessi dell'IDE precedente.
    /// </summary>
    public Project ImpostaCostruttore(string projectId, string costruttore)
    {
        var project = Store.GetProject(projectId) ?? throw new ArgumentException("Progetto sconosciuto: " + projectId);
        var scelto = Profili.Di(costruttore)
            ?? throw new ArgumentException($"Costruttore «{costruttore}» sconosciuto. Conosciuti: {string.Join(", ", Profili.Tutti.Select(p => p.Id))}.");
        if (scelto.Id == project.Costruttore)
        {
            return project;
        }

        lock (_envGate)
        {
            if (_tia.TryGetValue(projectId, out var ambienteTia))
            {
                if (ambienteTia is ITiaOwnershipEngineering { OwnershipEngineeringDaVerificare: true })
                {
                    throw new InvalidOperationException(
                        "Ci sono istanze TIA possedute dall'esito o dalla chiusura da verificare: risolvi il loro stato prima di cambiare il costruttore. Nessun riferimento viene abbandonato.");
                }

                var attaccata = ambienteTia.Attached(projectId);
                if (attaccata is not null)
                {
                    throw new InvalidOperationException(
                        $"C'e' una sessione TIA collegata (PID {attaccata.Pid}, {attaccata.ProjectPath}): scollegala prima di cambiare il costruttore.");
                }
            }

            if (_engineering.TryGetValue(projectId, out var precedente))
            {
                var aperto = precedente.Collegata(projectId);
                if (aperto is not null)
                {
                    throw new InvalidOperationException(
                        $"C'e' un progetto aperto in {precedente.Provenienza} ({aperto.Percorso}): chiudilo prima di cambiare il costruttore.");
                }
            }

            // I permessi dell'IDE vecchio non sono quelli dell'IDE nuovo: le importazioni e le prove fisiche
            // si autorizzano di nuovo, sul costruttore giusto.
            var adesso = Clock.Now;
            var motivoRevoca = $"costruttore cambiato da «{project.Costruttore}» a «{scelto.Id}»: il permesso era per l'IDE di prima";
            foreach (var permesso in Grants.ForProject(projectId))
            {
                if ((permesso.Effect is EffectClass.ProjectWrite or EffectClass.PhysicalTest) && permesso.IsUsable(adesso))
                {
                    Grants.Revoke(permesso.GrantId, motivoRevoca);
                }
            }

            Store.AggiornaCostruttore(projectId, scelto.Id);

            if (_engineering.Remove(projectId, out var ambiente) && ambiente is IDisposable usa_e_getta)
            {
                usa_e_getta.Dispose();
            }
        }

        return Store.GetProject(projectId)!;
    }

    /// <summary>Scarta gli ambienti in memoria, così la prossima volta rilegge le impostazioni dell'officina e i permessi.</summary>
    public void InvalidaEngineering()
    {
        lock (_envGate)
        {
            foreach (var (progetto, ambiente) in _engineering)
            {
                var aperto = ambiente.Collegata(progetto);
                if (aperto is not null)
                {
                    throw new InvalidOperationException($"C'e' un progetto aperto ({aperto.Percorso}): chiudilo prima di cambiare le impostazioni dell'ambiente.");
                }
            }

            foreach (var ambiente in _engineering.Values)
            {
                (ambiente as IDisposable)?.Dispose();
            }

            _engineering.Clear();
        }
    }

    public SimulatedPlcEnvironment Plc(string projectId)
    {
        lock (_envGate)
        {
            if (!_plc.TryGetValue(projectId, out var environment))
            {
                environment = new SimulatedPlcEnvironment(_clockSource);
                environment.Set("MOT01_Cmd", "1", SampleQuality.Good, Clock.Now);
                environment.Set("AN01_PV", "7.2", SampleQuality.Good, Clock.Now);
                environment.Set("AN02_PV", "3.9", SampleQuality.Good, Clock.Now.AddHours(-2));
                environment.DeclareNotWired("MOT01_RunningFb", "feedback di marcia non cablato per questa utenza: il quadro non prevede il contatto");
                _plc[projectId] = environment;
            }

            return environment;
        }
    }

    // ---- s7driver : dichiarazione CPU + strumenti per le comunicazioni reali ----

    /// <summary>Dichiara su quale CPU può operare il driver S7 di questa commessa, nel contratto PLC unificato.</summary>
    public void DichiaraS7(string projectId, S7Target target, TimeSpan? freschezza = null)
    {
        var cfgAttuale = PlcConfigurazione(projectId);
        if (cfgAttuale is not null)
        {
            if (cfgAttuale.Protocollo != "S7")
            {
                throw new ArgumentException("La commessa usa un altro protocollo. Cambialo esplicitamente in PLC / Comunicazione o con /plc.");
            }
        }

        DichiaraPlc(projectId, new ConfigurazionePlc("S7", PlcConfigurazione(projectId)?.Famiglia ?? "",
            target.Host, target.Port, target.Rack, target.Slot,
            (int)(freschezza ?? S7Connessione.FreschezzaPredefinita).TotalSeconds));

        lock (_envGate)
        {
            _s7[projectId] = new S7Connessione(target, freschezza ?? S7Connessione.FreschezzaPredefinita);
            // Chiudi il driver esistente per forzare riconnessione alla nuova target.
            if (_driverS7.Remove(projectId, out var driver)) driver.Dispose();
        }
    }

    /// <summary>Dichiarazione controllata: valida tutti i parametri e costruisce la connessione S7.</summary>
    public S7Connessione DichiaraS7Controllata(
        string projectId, string host, int rack, int slot,
        int? porta, int? freschezzaSecondi)
    {
        if (string.IsNullOrWhiteSpace(host))
        {
            throw new ArgumentException("Indirizzo della CPU obbligatorio.");
        }

        if (rack is < 0 or > 7)
        {
            throw new ArgumentException("Rack fuori intervallo (0..7).");
        }

        if (slot is < 0 or > 31)
        {
            throw new ArgumentException("Slot fuori intervallo (0..31).");
        }

        var porta2 = porta ?? 102;
        if (porta2 is < 1 or > 65535)
        {
            throw new ArgumentException("Porta fuori intervallo.");
        }

        var fresc = freschezzaSecondi ?? (int)S7Connessione.FreschezzaPredefinita.TotalSeconds;
        if (fresc is <= 0 or > 3600)
        {
            throw new ArgumentException("Freschezza fuori intervallo (1..3600 s).");
        }

        var target = new S7Target(host.Trim(), rack, slot, porta2);
        DichiaraS7(projectId, target, TimeSpan.FromSeconds(fresc));
        return S7Di(projectId)!;
    }

    /// <summary>Dichiarazione S7 esistente per questa commessa, se presente.</summary>
    public S7Connessione? S7Di(string projectId)
    {
        var cfg = PlcConfigurazione(projectId);
        return cfg?.Protocollo == "S7"
            ? new S7Connessione(cfg.Bersaglio().Bersaglio, TimeSpan.FromSeconds(cfg.FreschezzaSecondi))
            : null;
    }

    /// <summary>Rimuove la dichiarazione S7 di questa commessa.</summary>
    public void RimuoviS7(string projectId)
    {
        if (PlcConfigurazione(projectId)?.Protocollo == "S7") RimuoviPlc(projectId);
        lock (_envGate)
        {
            _s7.Remove(projectId);
            // Nessun driver S7 vivo per la commessa.
            if (_driverS7.Remove(projectId, out var driver)) driver.Dispose();
        }
    }

    /// <summary>Lettore S7 in sola lettura per questa commessa (driver aperto al primo bisogno).</summary>
    private IPlcReader LettoreS7(string projectId)
    {
        lock (_envGate)
        {
            var conn = S7Di(projectId) ?? throw new InvalidOperationException("Nessuna connessione S7 dichiarata per " + projectId + ".");
            if (_driverS7.TryGetValue(projectId, out var esistente))
            {
                if (esistente.Endpoint == conn.Target.Describe())
                {
                    return new SoloLettura(esistente);
                }

                // Cambiato endpoint/parametri della connessione: lo scarta e ne apre uno nuovo.
                esistente.Dispose();
                _driverS7.Remove(projectId);
            }

            var driver = new S7Driver(conn.Target, _clockSource);
            _driverS7[projectId] = driver;
            return new SoloLettura(driver);
        }
    }

    /// <summary>
    /// Il catalogo di strumenti di un progetto: quello Siemens se la commessa non c'è o è Siemens,
    /// altrimenti quello del profilo del costruttore.
    /// </summary>
    public IToolRegistry ToolsFor(string projectId)
    {
        var project = Store.GetProject(projectId);
        if (project is null || Costruttori.ESiemens(project.Costruttore))
        {
            return ToolsSiemens(projectId);
        }

        var strumenti = new List<IToolHandler>(StrumentiComuni());
        var profilo = Profili.Di(project.Costruttore);
        if (profilo is not null)
        {
            strumenti.AddRange(StrumentiEngineering.Per(Engineering(projectId), profilo));
            if (profilo.Id == "rockwell") strumenti.AddRange(StrumentiLogix.Per(Engineering(projectId)));
            if (profilo is ProfiloFamigliaCodesys codesys) strumenti.AddRange(StrumentiSchneider.PerCodesys(codesys));
            if (profilo is ProfiloFamigliaCodesys)
            {
                strumenti.AddRange(MultimarcaOfflineTools.Create().Where(t => t.Definition.Name.StartsWith("codesys_", StringComparison.Ordinal)));
                if (Engineering(projectId) is AmbienteCodesysReale codesysReale)
                {
                    strumenti.Add(new CodesysImportaVisualizzazioneTool(codesysReale));
                    strumenti.Add(new CodesysEsportaNativoTool(codesysReale));
                }
            }

            if (profilo.Id == "beckhoff")
            {
                strumenti.AddRange(MultimarcaOfflineTools.Create().Where(t => t.Definition.Name.StartsWith("twincat_", StringComparison.Ordinal)));
            }

            if (profilo.Id == "schneider-control-expert")
            {
                strumenti.AddRange(StrumentiSchneider.PerControlExpert(() => Commercio.Impostazioni.SchemiControlExpert));
            }
        }

        strumenti.Add(new PlcReadSampleTool(Plc(projectId), _clockSource));
        strumenti.Add(new PlcLeggiIndirizzoTool(PlcConfigurazione, ApriLettorePlc, _clockSource));
        strumenti.Add(new PlcStatoConnessioneTool(PlcConfigurazione));
        strumenti.Add(new PlcWriteTagTool(Plc(projectId)));
        return new ToolRegistry(strumenti);
    }

    private IToolRegistry ToolsSiemens(string projectId)
    {
        var tools = new List<IToolHandler>();
        tools.AddRange(StrumentiComuni());
        tools.Add(new TiaListSessionsTool(Tia(projectId)));
        tools.Add(new TiaAttachTool(Tia(projectId)));
        tools.Add(new TiaPreparaCopiaTool(Tia(projectId)));
        tools.Add(new TiaCreaProgettoTool(Tia(projectId)));
        tools.Add(new TiaCercaCatalogoTool(Tia(projectId)));
        tools.Add(new TiaStatoEngineeringTool(Tia(projectId)));
        tools.Add(new TiaAggiungiDispositivoTool(Tia(projectId)));
        tools.Add(new TiaInserisciModuloTool(Tia(projectId)));
        tools.Add(new TiaDetachTool(Tia(projectId)));
        tools.Add(new TiaListDevicesTool(Tia(projectId)));
        tools.Add(new TiaListBlocksTool(Tia(projectId)));
        tools.Add(new TiaTagsTool(Tia(projectId)));
        tools.AddRange(TiaTagTool.Crea(Tia(projectId)));
        tools.Add(new TiaHardwareTool(Tia(projectId)));
        tools.Add(new TiaEsploraTool(Tia(projectId)));
        tools.Add(new TiaDocumentazioneTool(Tia(projectId)));
        tools.Add(new VerificaConsegnaEngineeringTool(Store));
        tools.Add(new TiaCompileTool(Tia(projectId)));
        tools.Add(new TiaHardwareCompileTool(Tia(projectId)));
        tools.Add(new TiaExportBlockTool(Tia(projectId)));
        tools.Add(new TiaFotografaSoftwareTool(Tia(projectId), _clockSource));
        tools.Add(new TiaConfrontaFotografieTool());
        tools.Add(new TiaSaveProjectTool(Tia(projectId)));
        tools.Add(new TiaArchiveProjectTool(Tia(projectId)));
        tools.Add(new TiaImportBlockTool(Tia(projectId)));
        tools.Add(new TiaPianificaDbTool(Tia(projectId)));
        tools.Add(new TiaPreparaCandidatoDbTool(Tia(projectId)));
        tools.Add(new TiaAdottaCandidatoDbTool(Tia(projectId)));
        tools.AddRange(TiaHmiTool.Crea(Tia(projectId)));
        tools.Add(new TiaHmiReadinessTool(Tia(projectId)));
        tools.Add(new TiaHmiCollegaCampoTool());
        tools.Add(new PlcsimInventarioTool(null));
        tools.Add(new PlcsimPreparaMemoriaTool(Tia(projectId)));
        tools.Add(new PlcsimEseguiProvaTool(null));
        tools.Add(new TiaDownloadTool(Tia(projectId)));
        tools.Add(new PlcReadSampleTool(Plc(projectId), _clockSource));
        tools.Add(new PlcWriteTagTool(Plc(projectId)));
        tools.Add(new S7StatoTool(S7Di));
        tools.Add(new PlcLeggiIndirizzoTool(PlcConfigurazione, ApriLettorePlc, _clockSource));
        tools.Add(new PlcStatoConnessioneTool(PlcConfigurazione));
        tools.Add(new S7ReadTool(S7Di, LettoreS7, _clockSource));

        return new ToolRegistry(tools);
    }

    private IReadOnlyList<IToolHandler> StrumentiComuni()
    {
        var strumenti = new List<IToolHandler>
        {
            new SearchSourcesTool(Documents), new ReadDocumentTool(Documents), new ListDocumentsTool(Documents),
            new LeggiContestoCommessaTool(Documents, Memory, Store, Modello, Sinottico, Automazione),
            new InventarioSoftwareTool(_clockSource), new AnalizzaRelazioniPlcTool(), new LeggiAutomationMlTool(),
        };
        strumenti.AddRange(StrumentiHmiMultimarca.Per());
        strumenti.AddRange(
        [
            // File di lavoro e comandi.
            new ListFilesTool(), new ReadFileTool(), new CopyToWorkTool(), new WriteWorkFileTool(), new EditWorkFileTool(),
            new SearchFilesTool(), new EseguiComandoTool(_clockSource),
            // Catasto: dispositivi e recapito.
            new DichiaraDispositivoTool(Modello, _clockSource),
            new ElencaDispositiviTool(Modello),
            new ImpostaRecapitoTool(Modello),
            // Catalogo logico e sorgenti PLC.
            new CreaTagTool(Modello), new ElencaTagTool(Modello), new RinominaTagTool(Modello, _clockSource), new EliminaTagTool(Modello),
            new RegistraSorgentePlcTool(Modello, _clockSource), new ElencaSorgentiPlcTool(Modello),
            // Sinottico e automazione.
            new CreaPaginaTool(Sinottico), new AggiungiOggettoTool(Sinottico), new SpostaOggettoTool(Sinottico),
            new CollegaBindingTool(Sinottico, Modello), new ValidaPaginaTool(Sinottico), new ImpostaTestoTool(Sinottico, _clockSource),
            new TestiMancantiTool(Sinottico), new AnteprimaPaginaTool(Sinottico, Modello), new CreaComandoTool(Automazione, Modello),
            new CreaParametroTool(Automazione, Modello), new CreaAllarmeTool(Automazione, Modello), new ElencaAutomazioneTool(Automazione, Modello),
            // Base SCADA e pacchetto.
            new ImpostaTemaTool(BaseScada), new ImpostaLogoTool(BaseScada), new ImpostaNavigazioneTool(BaseScada, Sinottico),
            new ImpostaRicettaTool(BaseScada, Modello), new ImpostaRecordRicettaTool(BaseScada, Modello), new TogliRicettaTool(BaseScada),
            new ImpostaStoricoTool(BaseScada, Modello), new MostraBaseScadaTool(BaseScada, Modello),
            new CreaBaseScadaTool(Modello, Sinottico, Automazione, BaseScada, _clockSource),
            new CostruisciPacchettoTool(Sinottico, Modello, Automazione, _clockSource, BaseScada),
            new VerificaPacchettoTool(),
            // Strumenti di deposito: i risultati diventano asset/evidenze, non sintesi volatile di chat.
            new SaveArtifactTool(_clockSource),
            new LeggiMemoriaProgettoTool(new MemoriaDelBanco(Memory, Store)),
            new CercaConoscenzaTool(Conoscenza), new ProponiConoscenzaTool(Conoscenza),
            new EsperienzaTecnicaTool(Conoscenza),
            new ProveCorrezioneTool(Conoscenza), new CorrezioniLocaliTool(Conoscenza),
            new RegistraCorrezioneTool(Conoscenza), new RiscontroLezioneTool(Conoscenza),
            new RecordOpenQuestionTool(),
            new RecordProjectFactTool(Memory, _clockSource, Options.TenantId, new RisolutoreFonti(Documents, Store)),
            new GuidaZalvoroTool(),
            new ElencaSkillTool(Skill),
            new LeggiSkillTool(Skill, (taskId, versione) =>
            {
                var attivita = Store.GetTask(taskId);
                if (attivita is not null) Store.AppendEvent(attivita, TaskEventKind.SkillUsata, Clock.Now,
                    new SkillUsataPayload(versione));
            }),
        ]);
        return [.. strumenti];
    }

    public EsecutoreStrumenti EsecutorePer(string projectId) =>
        new(Store, ToolsFor(projectId), Policy, Clock);

    public TaskRunner RunnerFor(string projectId) =>
        new(Store, ToolsFor(projectId), Provider, Policy, Accountant, Memory, Documents,
            new RunnerOptions(Options.Model, 16000, 2, 3,
                              requesterUserId: Options.UserId, tenantId: Options.TenantId,
                              profiloCostruttore: ProfiloDi(projectId)),
            Clock, new Zalvoro.V2.Commerce.ControlloCrediti(Commercio, Provider.Name, Options.Model), Grants, Cancello);

    /// <summary>
    /// La conversazione la tiene un client MCP: il ciclo dell'agente è di quel client, e mandare avanti anche
    /// il nostro significherebbe due agenti sulla stessa attività.
    /// </summary>
    public bool ConversazioneDiUnClientMcp(string conversationId)
    {
        var sessione = Store.SessioniAgente.Sessione(conversationId);
        return sessione is not null && sessione.Backend == ModoBackend.ClientMcp;
    }

    public async Task<RunOutcome> RunAsync(string taskId, string projectId, CancellationToken ct)
    {
        // Il lavoro nasce in una commessa e il cancello si applica alla commessa DEL LAVORO.
        var projectDelLavoro = Store.GetTask(taskId)?.ProjectId ?? projectId;
        var rifiuto = Cancello.Giudica(projectDelLavoro);
        if (rifiuto is not null) throw new LavoroNonConsentito(rifiuto);
        // Il ciclo dell'agente è di chi ha aperto la conversazione: Claude Code su MCP.
        var attivitaCorrente = Store.GetTask(taskId);
        if (attivitaCorrente is not null && ConversazioneDiUnClientMcp(attivitaCorrente.ConversationId))
        {
            throw new InvalidOperationException(MessaggioClientMcp);
        }

        SemaphoreSlim sem;
        lock (_envGate)
        {
            sem = _perAttivita.TryGetValue(taskId, out var s) ? s : _perAttivita[taskId] = new SemaphoreSlim(1, 1);
        }

        if (!await sem.WaitAsync(TimeSpan.Zero, ct))
        {
            return new RunOutcome(AgentTaskStatus.Running, StopReason.None,
                "l'attività è già in esecuzione: attendere che il giro in corso finisca", 0);
        }

        try
        {
            return await RunnerFor(projectId).RunAsync(taskId, ct);
        }
        finally
        {
            sem.Release();
        }
    }

    /// <summary>
    /// Una richiesta di assenso ancora aperta su un'attività: una chiamata del modello in attesa, senza risposta.
    /// </summary>
    public sealed record RichiestaDiAssenso(string CallId, string Strumento, EffectClass Classe, string? Impronta,
        string Motivo, string Parametri, bool UsoSingolo, string Bottega = "");

    public IReadOnlyList<RichiestaDiAssenso> AssensiPendenti(string taskId)
    {
        var attivita = Store.GetTask(taskId);
        // Lavoro di un client il cui server non ascolta più: si chiude prima di elencare.
        if (attivita is not null && attivita.Status == Core.AgentTaskStatus.Running
            && ConversazioneDiUnClientMcp(attivita.ConversationId) && !ClientMcpVivo(attivita.ConversationId))
        {
            ChiudiLavoroClientMcp(attivita, ClientMcpNonPiuVivo);
        }

        var eventi = Store.Events(taskId);
        var richieste = eventi.Where(e => e.Kind == TaskEventKind.AuthorizationRequested)
            .Select(e => e.Payload<AuthorizationPayload>()!).ToList();
        // Una per callId: quelle già coperte da un assenso.
        var concesse = Concesse(eventi);
        var chiamate = Store.Calls(taskId).ToDictionary(c => c.CallId);
        return richieste.Where(r => chiamate.TryGetValue(r.CallId, out var c) && c.Status == "Requested" && !concesse.ContainsKey(r.CallId))
            .Select(r => new RichiestaDiAssenso(r.CallId, r.ToolName, r.Effect, r.TargetFingerprint, r.Reason,
                chiamate[r.CallId].Arguments, Assensi.ConImpronta(r.Effect), DescriviBottega(taskId, r.CallId)))
            .ToList();
    }

    /// <summary>A chi sta dando l'assenso, e su che cosa: l'ambito che l'Officina concederebbe, in parole.</summary>
    private string DescriviBottega(string taskId, string callId)
    {
        try
        {
            var attivita = Store.GetTask(taskId);
            if (attivita is null || !Officina.Accesa(attivita.ProjectId)) return "";
            var chiamata = Store.Calls(taskId).FirstOrDefault(c => c.CallId == callId);
            var progetto = Store.GetProject(attivita.ProjectId);
            if (chiamata is null || progetto is null) return "";
            if (!ToolsFor(attivita.ProjectId).TryGet(chiamata.ToolName, out var strumento)) return "";
            var params_ = strumento!.AttributiBersaglio(progetto, JsonDocument.Parse(chiamata.Arguments).RootElement);
            var esito = Officina.Puo(attivita.ProjectId, strumento.Definition.Effect, params_);
            return esito is { Si: true, Ambito: not null } ? esito.Ambito.Descrivi() : "";
        }
        catch
        {
            // Arguments non valido (modello cattivo) o strumento sconosciuto: nessuna aggiunta alla frase.
            return "";
        }
    }

    /// <summary>
    /// Trasferimenti verso il PLC: non esistono in Zalvoro, in nessuna modalità.  Un permesso che li
    /// comprende non si può accettare. <paramref name="strumenti" /> è una fabbrica, così una strumentazione
    /// che non si costruisce non impedisce di applicare il divieto.
    /// </summary>
    public static bool ComprendeUnTrasferimento(AmbitoPermesso ambito, Func<IToolRegistry> strumenti)
    {
        if (ambito.Ammesse.Count == 0) return false;
        if (ambito.Ammesse.Any(o => o.Contains("scarica", StringComparison.OrdinalIgnoreCase)
                                    || o.Contains("download", StringComparison.OrdinalIgnoreCase))) return true;
        IToolRegistry? registro;
        try { registro = strumenti(); }
        catch (Exception) { registro = null; } // TIA non prerequisito di un divieto che si applica anche senza
        return registro is not null && ambito.Ammesse.Any(o => registro.TryGet(o, out var h) && h is ITrasferimentoVersoIlPlc);
    }

    private string CartellaPresenze => Path.Combine(Options.DataRoot, "mcp");

    private string FilePresenza(string sessione)
    {
        // La chiave diventa un nome di file: niente separatori, niente risalita di cartella possibile.
        if (sessione.Length == 0 || sessione.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '_'))
        {
            throw new ArgumentException($"Sessione non valida: «{sessione}».");
        }

        return Path.Combine(CartellaPresenze, sessione + ".vivo");
    }

    /// <summary>
    /// Il server MCP acceso tiene aperto in esclusiva il file di presenza della sua sessione.
    /// <c>FileOptions.DeleteOnClose</c> rimuove il file anche se il server esce senza dirlo
    /// (Claude Code chiuso di netto, crash), perché il sistema chiude il file col processo.
    /// </summary>
    public IDisposable PresenzaClientMcp(string sessione)
    {
        Directory.CreateDirectory(CartellaPresenze);
        return new FileStream(FilePresenza(sessione), FileMode.Create,
            FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose);
    }

    /// <summary>
    /// Chi vuole sapere se il server e' ancora acceso prova ad aprire il file di presenza in scrittura esclusiva:
    /// se la prova riesce nessuno lo teneva, e il server non c'e'; se fallisce perché e' in uso, il server e' vivo.
    /// </summary>
    public bool ClientMcpVivo(string conversationId)
    {
        var sessione = Store.SessioniAgente.Sessione(conversationId);
        if (sessione is null || sessione.Backend != ModoBackend.ClientMcp) return false;
        string percorso;
        try { percorso = FilePresenza(sessione.Sessione); }
        catch (ArgumentException) { return false; }
        if (!File.Exists(percorso)) return false;
        try
        {
            using var prova = new FileStream(percorso, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            return false; // l'abbiamo aperto noi: nessuno lo teneva, il server non c'e'
        }
        catch (FileNotFoundException)
        {
            return false; // il server lo ha tolto da se' all'uscita
        }
        catch (IOException)
        {
            return true; // lo tiene ancora il server: il lavoro e' suo
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Lavoro di un client MCP il cui server e' sparito: se ne chiude il lavoro
    /// (richieste di assenso aperte, assensi a uso singolo non consumati, chiamate a esito ignoto).
    /// </summary>
    public void ChiudiLavoroClientMcp(AgentTask attivita, string perche)
    {
        lock (_decisioni)
        {
            var attuale = Store.GetTask(attivita.TaskId) ?? attivita;
            if (attuale.Status != AgentTaskStatus.Running) return;
            var igiene = IgieneDiRipresa.Applica(Store, Grants, Clock, attuale);
            var revocati = 0;
            var permessi = Grants.ForProject(attuale.ProjectId).ToDictionary(g => g.GrantId);
            foreach (var grantId in Concesse(Store.Events(attuale.TaskId)).Values)
            {
                if (grantId is not null && permessi.TryGetValue(grantId, out var permesso)
                    && permesso is { SingleUse: true, Consumed: false, RevokedReason: null })
                {
                    Grants.Revoke(grantId, "concesso per una richiesta del lavoro di Claude Code, che si e' chiuso senza rifarla");
                    revocati++;
                }
            }

            var dettaglio = $"{perche}. Richieste di assenso chiuse: {igiene.Superate}. "
                + $"Permessi a uso singolo non usati e revocati: {revocati}. "
                + $"Chiamate interrotte a esito ignoto: {igiene.Interrotte.Count}.";
            var (stato, stop) = igiene.Fermo is not null
                ? (AgentTaskStatus.Paused, StopReason.UnknownOutcome)
                : (AgentTaskStatus.Cancelled, StopReason.Cancelled);
            if (igiene.Fermo is not null) dettaglio += " " + igiene.Fermo;
            var chiusa = attuale with { Status = stato, Stop = stop, StopDetail = dettaglio, UpdatedAt = Clock.Now };
            Store.SaveTaskState(chiusa);
            Store.AppendEvent(chiusa, TaskEventKind.TaskStopped, Clock.Now, new TaskStoppedPayload(stato, stop, dettaglio));
        }
    }

    /// <summary>Chiude i lavori in corso delle conversazioni MCP della commessa il cui server non e' piu' acceso.</summary>
    public int ChiudiLavoriClientMcpFermi(string projectId)
    {
        var chiusi = 0;
        foreach (var conversazione in Store.ListConversations(projectId))
        {
            if (!ConversazioneDiUnClientMcp(conversazione.ConversationId) || ClientMcpVivo(conversazione.ConversationId)) continue;
            foreach (var attivita in Store.ListTasks(conversazione.ConversationId).Where(t => t.Status == AgentTaskStatus.Running))
            {
                ChiudiLavoroClientMcp(attivita, ClientMcpNonPiuVivo);
                chiusi++;
            }
        }

        return chiusi;
    }

    public (AuthorizationGrant? Grant, string Reason) ConcediBottega(AgentTask attivita, string callId, string concessoDa)
    {
        lock (_decisioni)
        {
            var (grant, reason) = ConcediBottegaSenzaSerratura(attivita, callId, concessoDa);
            if (grant is not null) RegistraAssenso(attivita, callId, grant, concessoDa);
            return (grant, reason);
        }
    }

    private (AuthorizationGrant? Grant, string Reason) ConcediBottegaSenzaSerratura(
        AgentTask attivita, string callId, string concessoDa)
    {
        var chiamata = Store.Calls(attivita.TaskId).FirstOrDefault(c => c.CallId == callId);
        if (chiamata is null || chiamata.Status != "Requested") return (null, "quella chiamata non è in attesa di assenso");
        if (Concesse(Store.Events(attivita.TaskId)).ContainsKey(callId))
        {
            return (null, RichiestaGiaConcessa);
        }

        var progetto = Store.GetProject(attivita.ProjectId);
        if (progetto is null) return (null, "commessa inesistente");
        if (!ToolsFor(attivita.ProjectId).TryGet(chiamata.ToolName, out var strumento))
        {
            return (null, "strumento «" + chiamata.ToolName + "» non disponibile su questa commessa");
        }

        IReadOnlyDictionary<string, string> params_;
        try
        {
            params_ = strumento!.AttributiBersaglio(progetto, JsonDocument.Parse(chiamata.Arguments).RootElement);
        }
        catch (Exception e) // argomenti non validi: l'ambito non si sa calcolare
        {
            return (null, "non si è potuto stabilire su che cosa scrive questa chiamata: " + e.Message);
        }

        var esito = Officina.Puo(attivita.ProjectId, strumento.Definition.Effect, params_);
        if (!esito.Si || esito.Ambito is null) return (null, esito.Perche);
        var grant = Grants.Add(new AuthorizationGrant(
            Guid.NewGuid().ToString("n"), attivita.ProjectId, strumento.Definition.Effect, null,
            SingleUse: false, Consumed: false,
            ConcessoDa: string.IsNullOrWhiteSpace(concessoDa) ? Options.UserId : concessoDa,
            ConcessoIl: Clock.Now, ScadeIl: Clock.Now.AddHours(8), RevokedReason: null, Ambito: esito.Ambito));
        return (grant, "");
    }

    public (AuthorizationGrant? Grant, string Reason) ConcediPerRichiesta(AgentTask attivita, string callId, string concessoDa)
    {
        lock (_decisioni)
        {
            var chiamata = Store.Calls(attivita.TaskId).FirstOrDefault(c => c.CallId == callId);
            if (chiamata is null || chiamata.Status != "Requested") return (null, "quella chiamata non è in attesa di assenso");
            if (Concesse(Store.Events(attivita.TaskId)).ContainsKey(callId)) return (null, RichiestaGiaConcessa);
            var grant = Concedi(attivita.ProjectId, chiamata.Effect,
                Assensi.ConImpronta(chiamata.Effect) ? chiamata.Fingerprint : null,
                concessoDa: concessoDa);
            RegistraAssenso(attivita, callId, grant, concessoDa);
            return (grant, "");
        }
    }

    /// <summary>Registra nella cronologia dell'attività l'assenso dato a una richiesta.</summary>
    private void RegistraAssenso(AgentTask attivita, string callId, AuthorizationGrant grant, string concessoDa)
    {
        var chiamata = Store.Calls(attivita.TaskId).First(c => c.CallId == callId);
        Store.AppendEvent(attivita, TaskEventKind.AuthorizationGranted, Clock.Now,
            new AuthorizationPayload(callId, chiamata.ToolName, chiamata.Effect, chiamata.Fingerprint,
                "concesso da " + (string.IsNullOrWhiteSpace(concessoDa) ? Options.UserId : concessoDa), grant.GrantId));
    }

    /// <summary>Le richieste che hanno già avuto un assenso, con il permesso emesso per ciascuna.</summary>
    private static Dictionary<string, string?> Concesse(IEnumerable<TaskEvent> eventi)
    {
        var concesse = new Dictionary<string, string?>(StringComparer.Ordinal);
        foreach (var evento in eventi)
        {
            if (evento.Kind != TaskEventKind.AuthorizationGranted) continue;
            var p = evento.Payload<AuthorizationPayload>();
            if (p is not null) concesse[p.CallId] = p.GrantId;
        }

        return concesse;
    }

    public AuthorizationGrant Concedi(string projectId, EffectClass classe, string? impronta, string concessoDa, int? scadeTraMinuti = null, AmbitoPermesso? ambito = null)
    {
        if (Assensi.ConImpronta(classe) && string.IsNullOrWhiteSpace(impronta))
        {
            throw new ArgumentException($"Per {Assensi.Nome(classe)} serve l'impronta esatta del bersaglio.");
        }

        if (!Assensi.ConImpronta(classe) && !string.IsNullOrWhiteSpace(impronta))
        {
            throw new ArgumentException("L'impronta si usa solo per le operazioni fisiche e per le scritture nel progetto.");
        }

        // Nessun permesso — nemmeno per una singola funzione di una commessa — può coprire
        // il trasferimento verso il PLC: quella operazione non esiste in Zalvoro, in nessuna modalità.
        if (ambito is not null && ComprendeUnTrasferimento(ambito, () => ToolsFor(projectId)))
        {
            throw new ArgumentException(
                "Nessun permesso puo' comprendere un trasferimento verso una CPU: quell'operazione non esiste in Zalvoro, in nessuna modalita'.");
        }

        return Grants.Add(new AuthorizationGrant(
            Guid.NewGuid().ToString("n"), projectId, classe,
            Assensi.ConImpronta(classe) ? impronta : null,
            SingleUse: Assensi.ConImpronta(classe), Consumed: false,
            ConcessoDa: string.IsNullOrWhiteSpace(concessoDa) ? Options.UserId : concessoDa,
            ConcessoIl: Clock.Now,
            ScadeIl: scadeTraMinuti is null ? null : Clock.Now.AddMinutes(Math.Clamp(scadeTraMinuti.Value, 1, 43_200)),
            RevokedReason: null, Ambito: ambito));
    }

    /// <summary>
    /// Il no dell'utente a una richiesta di assenso: registra l'evento di rifiuto e chiude la chiamata come fallita.
    /// </summary>
    public bool Nega(AgentTask task, string callId, string motivo)
    {
        lock (_decisioni)
        {
            var chiamata = Store.Calls(task.TaskId).FirstOrDefault(c => c.CallId == callId);
            if (chiamata is null || chiamata.Status != "Requested") return false;
            if (Concesse(Store.Events(task.TaskId)).ContainsKey(callId)) return false;
            var mot = string.IsNullOrWhiteSpace(motivo) ? "negata dall'utente" : motivo;
            Store.AppendEvent(task, TaskEventKind.AuthorizationDenied, Clock.Now,
                new AuthorizationPayload(callId, chiamata.ToolName, chiamata.Effect, chiamata.Fingerprint, mot, null));
            Store.MarkCallFailed(callId, mot, Clock.Now);
            return true;
        }
    }

    /// <summary>Avvia il pagamento di una ricarica di crediti per il conto indicato.</summary>
    public async Task<Zalvoro.V2.Commerce.SessionePagamento> AvviaRicaricaAsync(
        string pacchettoId, Zalvoro.V2.Commerce.Conto conto,
        string urlRiuscita, string urlAnnullo, Func<HttpClient> http, CancellationToken ct = default)
    {
        var pacchetto = Zalvoro.V2.Commerce.Pacchetti.PerId(pacchettoId)
            ?? throw new ArgumentException(
                $"Pacchetto «{pacchettoId}» sconosciuto. Disponibili: {string.Join(", ", Zalvoro.V2.Commerce.Pacchetti.Tutti.Select(p => p.Id))}.");
        var recinto = Commercio.PercheNonSiVende(conto.ContoId, "ricaricare i crediti");
        if (recinto is not null) throw new VenditaNonAmmessaException(recinto);
        // L'IVA del paese del cliente, con la reverse charge quando c'è la P.IVA.
        var prezzo = Commercio.Prezzo(pacchetto, Commercio.ClienteDi(conto.ContoId));
        if (!prezzo.Iva.Automatica)
        {
            throw new ArgumentException(prezzo.Iva.Motivo ?? "La fattura di questa ricarica non può essere emessa.");
        }

        return await new Stripe(http(), Options.ChiaveStripe ?? "", "https://api.stripe.com/v1")
            .CreaSessioneAsync(pacchetto, prezzo.CentesimiTotale, prezzo.Imponibile, conto.ContoId, conto.Email,
                urlRiuscita, urlAnnullo, ct);
    }

    /// <summary>Verifica la firma e accredita un avviso, qualunque sia stato il canale del recapito.</summary>
    /// <remarks>
    /// La firma si controlla sui byte esatti del corpo ricevuto.
    /// </remarks>
    public (bool Accreditato, string Esito) AccreditaAvvisoStripe(string corpo, string? intestazioneFirma)
    {
        if (!Zalvoro.V2.Commerce.FirmaStripe.Verifica(
                corpo, intestazioneFirma, Options.SegretoWebhookStripe, Clock.Now, out var perche))
        {
            return (false, perche);
        }

        try
        {
            using var json = JsonDocument.Parse(corpo);
            var esito = Pagamenti.ElaboraAsync(json.RootElement.Clone(), "avviso").GetAwaiter().GetResult();
            return (esito.Accettato, esito.Esito);
        }
        catch (JsonException)
        {
            return (false, "Avviso illeggibile: non è JSON valido.");
        }
    }

    /// <summary>Crea una commessa per il costruttore indicato: un costruttore sconosciuto è rifiutato.</summary>
    public Project CreateProject(string name, string customer, string revision, bool legaLaProva = false,
        string? costruttore = null)
    {
        var profilo = Profili.Di(costruttore)
            ?? throw new ArgumentException($"Costruttore «{costruttore}» sconosciuto. Conosciuti: {string.Join(", ", Profili.Tutti.Select(x => x.Id))}.");

        var id = Slug(name) + "-" + Guid.NewGuid().ToString("n")[..6];
        var root = Path.Combine(Options.ProjectsRoot, id);
        var project = new Project(id, Options.TenantId, name, customer, revision, root, Clock.Now, "", "", profilo.Id);
        Cancello.CreaProgetto(project, legaLaProva);
        return project;
    }

    /// <summary>
    /// Crea la commessa e la lega al cancello; se il cancello rifiuta, la commessa resta creata e il
    /// rifiuto torna a chi chiama.
    /// </summary>
    public async Task<(Project Project, string Rifiuto)> CreaProgettoAsync(string name, string customer,
        string revision, bool legaLaProva, CancellationToken ct, string? costruttore = null)
    {
        var p = CreateProject(name, customer, revision, legaLaProva, costruttore);
        try
        {
            await Cancello.LegaDopoLaCreazioneAsync(p.ProjectId, ct);
            return (p, "");
        }
        catch (LavoroNonConsentito ln)
        {
            return (p, ln.Message);
        }
    }

    private static string Slug(string value)
    {
        var slug = new string(value.ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray()).Trim('-');
        return slug.Replace("--", "-");
    }

    public void Dispose()
    {
        lock (_envGate)
        {
            foreach (var progetto in _tia.Keys.ToArray())
            {
                (_tia[progetto] as IDisposable)?.Dispose();
                _tia.Remove(progetto);
            }
            foreach (var driver in _driverS7.Values) driver.Dispose();
            _driverS7.Clear();
            foreach (var ambiente in _engineering.Values)
            {
                (ambiente as IDisposable)?.Dispose();
            }

            _engineering.Clear();
        }

        Cancello.Dispose();
        Conoscenza.Dispose();
        Store.Dispose();
    }

    // ----- connessione PLC della commessa nel catalogo -----
    /// <summary>Rilegge la connessione PLC dichiarata di una commessa dal catalogo.</summary>
    public ConfigurazionePlc? PlcConfigurazione(string projectId) =>
        Store.InLettura(cn =>
        {
            using var q = cn.CreateCommand();
            q.CommandText = "SELECT configurazione_json FROM project_plc_connection WHERE project_id=$p";
            q.Parameters.AddWithValue("$p", projectId);
            return q.ExecuteScalar() is string j ? JsonSerializer.Deserialize<ConfigurazionePlc>(j) : null;
        });

    /// <summary>Dichiara la connessione PLC controllata della commessa (protocollo, indirizzo, freschezza, opzioni).</summary>
    public ConfigurazionePlc DichiaraPlc(string projectId, ConfigurazionePlc configurazione, string? costruttore = null)
    {
        var controllata = configurazione.Controllata();
        if (Store.GetProject(projectId) is null)
        {
            throw new ArgumentException("Commessa inesistente.");
        }

        lock (_envGate)
        {
            if (costruttore is not null) ImpostaCostruttore(projectId, costruttore);
            var precedente = PlcConfigurazione(projectId);
            Store.InTransazione((cn, tx) =>
            {
                using var q = cn.CreateCommand();
                q.Transaction = tx;
                q.CommandText = "INSERT INTO project_plc_connection(project_id,configurazione_json) VALUES($p,$j) ON CONFLICT(project_id) DO UPDATE SET configurazione_json=$j";
                q.Parameters.AddWithValue("$p", projectId);
                q.Parameters.AddWithValue("$j", JsonSerializer.Serialize(controllata));
                return q.ExecuteNonQuery();
            });
            // Una destinazione diversa non eredita driver né consensi di quella di prima.
            if (precedente?.Impronta != controllata.Impronta) InvalidaConnessionePlc(projectId);
            return controllata;
        }
    }

    /// <summary>Toglie la connessione PLC dichiarata della commessa.</summary>
    public void RimuoviPlc(string projectId)
    {
        lock (_envGate)
        {
            Store.InTransazione((cn, tx) =>
            {
                using var q = cn.CreateCommand();
                q.Transaction = tx;
                q.CommandText = "DELETE FROM project_plc_connection WHERE project_id=$p";
                q.Parameters.AddWithValue("$p", projectId);
                return q.ExecuteNonQuery();
            });
            InvalidaConnessionePlc(projectId);
        }
    }

    private void InvalidaConnessionePlc(string projectId)
    {
        _s7.Remove(projectId);
        if (_driverS7.Remove(projectId, out var driver)) driver.Dispose();
        foreach (var permesso in Grants.ForProject(projectId).Where(g => g.Effect == EffectClass.PlcRead && g.IsUsable(Clock.Now)))
        {
            Grants.Revoke(permesso.GrantId, "Connessione PLC cambiata: consenso riferito alla destinazione precedente.");
        }
    }

    /// <summary>Apre un lettore sulla connessione attesa, solo se è ancora quella dichiarata per la commessa.</summary>
    public IPlcReader ApriLettorePlc(string projectId, ConfigurazionePlc attesa)
    {
        if (PlcConfigurazione(projectId)?.Impronta != attesa.Impronta)
        {
            throw new InvalidOperationException("La connessione PLC è cambiata: rileggi configurazione e autorizzazione.");
        }

        return CreaLettorePlc(attesa.Controllata());
    }

    private IPlcReader CreaLettorePlc(ConfigurazionePlc configurazione) =>
        FabbricaDriver.Apri(configurazione.Bersaglio().Bersaglio, _clockSource,
            new PostazioneOpcUa(Path.Combine(Options.DataRoot, "pki-opcua"), _ => null));

    /// <summary>Prova la connessione PLC, senza scrivere: per S7 la prova di comunicazione, per gli altri protocolli
    /// una lettura dell'indirizzo indicato con un lettore che vive solo per la prova.</summary>
    public async Task<object> ProvaPlcAsync(ConfigurazionePlc configurazione, string indirizzo, string tipo,
        CancellationToken ct)
    {
        var cfg = configurazione.Controllata();
        if (cfg.Protocollo == "S7")
        {
            return await ProvaComunicazioneS7.EseguiAsync(cfg.Bersaglio().Bersaglio, ct);
        }

        var dato = IndirizziPlc.Tipo(tipo) ?? throw new ArgumentException("Per la prova indica il tipo del dato da leggere.");
        if (string.IsNullOrWhiteSpace(indirizzo)) throw new ArgumentException("Per la prova indica un indirizzo da leggere (nessuna scrittura).");
        var rifiuto = IndirizziPlc.Controlla(cfg.Protocollo, indirizzo, dato, cfg.Opzioni, out _);
        if (rifiuto is not null) throw new ArgumentException(rifiuto);

        using var prova = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            prova.CancelAfter(TimeSpan.FromSeconds(25));
            using var lettore = CreaLettorePlc(cfg);
            if (!await lettore.ConnectAsync(prova.Token)) throw new InvalidOperationException("Collegamento non riuscito.");
            var campione = await lettore.ReadAsync(indirizzo, dato, prova.Token);
            return new
            {
                riuscita = campione.Quality == SampleQuality.Good,
                messaggio = campione.Quality == SampleQuality.Good
                    ? $"Lettura {cfg.Protocollo} riuscita; nessuna scrittura eseguita."
                    : campione.Error ?? "Campione non valido.",
                protocollo = cfg.Protocollo,
                bersaglio = cfg.Bersaglio().Bersaglio.Describe(),
                indirizzo = campione.Address,
                valore = campione.Value,
                qualita = campione.Quality.ToString(),
                quando = campione.CapturedAt,
                scritturaEseguita = false
            };
        }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            return new { riuscita = false, messaggio = e.Message, quando = Clock.Now, scritturaEseguita = false };
        }
    }
}
