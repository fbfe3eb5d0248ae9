/*
 * Composes the local workstation. From one options object and one model provider it builds the
 * SQLite-backed stores, the licence gate, the per-project perimeter, the layered authorization
 * policy and, last, the PLC monitor, which calls back into this instance. Engineering
 * environments, simulated PLCs, S7 connections and shared PLC readers are built per project on
 * first use and cached under the one _envGate lock. Settings or connection changes discard them,
 * so the next call rebuilds. Granting, denying and closing pending tool requests run under a
 * separate _decisioni lock so each request is decided once. Card top-ups, payment notifications,
 * OPC UA credentials and MCP liveness files complete the shared state.
 */
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Zalvoro.V2.Codex;
using Zalvoro.V2.Commerce;
using Zalvoro.V2.Core;
using Zalvoro.V2.Drivers;
using Zalvoro.V2.Tools;
using Zalvoro.V2.Engine;
using Zalvoro.V2.Scada;

namespace Zalvoro.V2.Local;

/// <summary>
/// La composizione dell'applicazione per la postazione locale: database SQLite, cartella di
/// lavoro, provider dei modelli, ambienti TIA, PLC simulato, identità locale e i flussi con cui
/// si concedono permessi e si lanciano i compiti dell'agente.
///
/// È il cuore riusato dalla console, dalla GUI e dalle automazioni, così che nessuna di queste
/// cammini su logica propria. Non ospita alcun percorso web né configurazione di deployment:
/// quelli sono della variante hosted.
/// </summary>
public sealed partial class Workbench : IDisposable
{
    /// <summary>
    /// Adapter over Clock, created in the constructor once Clock is resolved. Tools, the importer,
    /// the simulated PLC, the monitor and the driver factory take this form rather than IClock, so
    /// every timestamp they write comes from the same source as the stores' own timestamps.
    /// </summary>
    private readonly IClockSource _clockSource;

    /// <summary>Il modello mancante non e' una stringa vuota sparsa nel client</summary>
    public const string ModelloNonConfigurato = "non-configurato";


    /// <summary>
    /// Il cliente MCP che sta facendo un lavoro possiede il ciclo dell'agente. Zalvoro presta i
    /// suoi strumenti, non recita un secondo ruolo - e soprattutto non fa nient'altro.
    /// </summary>
    public const string MessaggioClientMcp =
        "Questa conversazione e' del lavoro di Claude Code (zalvoro mcp): il ciclo dell'agente " +
        "e' suo, e qui non parte un secondo agente sulla stessa attivita'. Da qui si danno o " +
        "si negano gli assensi che Claude Code sta aspettando. Per lavorare con l'agente di " +
        "Zalvoro apri una conversazione nuova.";

    /// <summary>Lo stesso, per la conversazione aperta con un motore che questa versione non conosce.</summary>
    public const string MessaggioMotoreSconosciuto =
        "Questa conversazione e' stata aperta da una versione piu' recente di Zalvoro, con un " +
        "motore dell'agente che questo programma non conosce: il ciclo dell'agente non e' suo, " +
        "e qui non parte un secondo agente sulla stessa attivita'. Aggiorna Zalvoro per " +
        "proseguirla, oppure apri una conversazione nuova.";

    /// <summary>Lo stesso, per la conversazione che e' del motore nella finestra di Zalvoro.</summary>
    public const string MessaggioCodex =
        "Questa conversazione usa il motore dell'agente nella finestra di Zalvoro: il ciclo " +
        "interno non puo' proseguirla a meta' lavoro. Continuala nella finestra di Zalvoro " +
        "oppure apri una conversazione nuova.";

    /// <summary>Lo stesso al contrario: il ciclo interno non passa al motore a meta' lavoro.</summary>
    public const string MessaggioCicloInterno =
        "Questa conversazione e' nata sul ciclo interno di Zalvoro e non puo' passare a meta' " +
        "lavoro al motore dell'agente. Apri una conversazione nuova.";

    /// <summary>
    /// Una domanda si risolve una volta sola. I due canali di approvazione - la card della
    /// bacheca e il MCP - possono rispondere quasi insieme: senza questa regola entrambi
    /// vedrebbero la richiesta ancora in attesa e ne concederebbero due permessi identici.
    /// </summary>
    public const string RichiestaGiaConcessa =
        "a questa richiesta e' gia' stato risposto si': il permesso c'e', e non se ne emette un secondo";

    /// <summary>
    /// Un server MCP spento non puo' piu' aspettare gli assensi: la domanda resta pero'
    /// scritta nella chat, e senza queste parole verrebbe mostrata all'utente come viva,
    /// con i suoi tasti Consenti/Nega, su un lavoro che non ha nessuno dietro.
    /// </summary>
    public const string ClientMcpNonPiuVivo =
        "il server «zalvoro mcp» di questo lavoro non e' piu' acceso (Claude Code chiuso o " +
        "processo terminato): nessuno aspetta piu' queste risposte";

    /// <summary>
    /// The single SQLite store under DataRoot. Grants, memory, documents, commerce, mode, the SCADA
    /// model and the gate are all built on it, which is why Dispose closes it last, after
    /// everything that depends on it.
    /// </summary>
    public ZalvoroStore Store { get; }
    /// <summary>
    /// Grants live in the same database. The policy chain reads them; Concedi and ConcediBottega
    /// add them; ImpostaCostruttore, InvalidaConnessionePlc and the resume hygiene revoke them.
    /// </summary>
    public SqliteGrantStore Grants { get; }
    /// <summary>
    /// Project memory, handed to the task runner, to the project-fact recorder and, through
    /// MemoriaDelBanco, to the memory-reading tool.
    /// </summary>
    public SqliteMemoryStore Memory { get; }
    /// <summary>
    /// La conoscenza trasversale di Zalvoro, separata dalla memoria delle commesse e protetta
    /// come conoscimento riutilizzabile del banco.
    /// </summary>
    public ConoscenzaDelBanco Conoscenza { get; }
    /// <summary>
    /// Imported documents. The search and read tools, the logic-chain and schema checks and the
    /// project-context tool all read it, and the importer writes into it.
    /// </summary>
    public SqliteDocumentStore Documents { get; }
    /// <summary>
    /// Charges usage through Commercio. It is built with the injected cost model or, when none is
    /// given, with Commercio.Listino(), and its Addebito is Commercio itself.
    /// </summary>
    public BudgetAccountant Accountant { get; }
    /// <summary>
    /// Three layers answer every authorization. PolicyConCancello consults the licence gate first,
    /// then PolicyConModalita applies the project's mode, and the innermost ExecutionPointPolicy
    /// checks grants and asks Officina whether the effect on the target fits the project's
    /// perimeter.
    /// </summary>
    public IAuthorizationPolicy Policy { get; }
    /// <summary>
    /// Per-project working mode. Its Per method is the mode lookup handed to the policy chain, and
    /// it is built on Grants, which must therefore exist first.
    /// </summary>
    public ModalitaDiProgetto Modalita { get; }
    /// <summary>
    /// Workstation licence, kept under DataRoot with the portal time source and the portal option.
    /// The gate and the perimeter are both built on it.
    /// </summary>
    public LicenzaDiPostazione Licenza { get; }
    /// <summary>Il cancello del lavoro: se con la licenza della postazione una commessa si puo' toccare</summary>
    public CancelloDelLavoro Cancello { get; }
    /// <summary>
    /// Il perimetro di lavoro di ogni commessa e il controllo che lo fa rispettare.
    /// </summary>
    public Officina Officina { get; }

    /// <summary>La scheda: emette e firma le licenze</summary>
    public EmissioneLicenze Emissione { get; }
    /// <summary>
    /// Writes imported documents into Documents with the adapted clock. Cartelle receives it, so
    /// files found in project folders land in the same document store.
    /// </summary>
    public Tools.DocumentImporter Importer { get; }
    public CartelleCommessa Cartelle { get; }
    /// <summary>
    /// Per-project SCADA model. TagModelloPer turns its tags into resolved PLC tags for the
    /// analysis tools and the monitor, and several common tools edit its devices, tags and sources.
    /// </summary>
    public ProgettoScadaStore Modello { get; }
    /// <summary>
    /// Background PLC monitor. It is built last in the constructor because it takes delegates into
    /// PlcConfigurazione, ApriLettorePlc, ApriControllorePlc, Tia and Cartelle. Dispose shuts it
    /// down before the shared readers are closed.
    /// </summary>
    public GestoreMonitorLoggerPlc MonitorPlc { get; }
    /// <summary>
    /// Either the injected clock or a new SystemClock. Every grant time, event time and expiry
    /// written by this class is read from it.
    /// </summary>
    public IClock Clock { get; }
    public WorkbenchOptions Options { get; }
    /// <summary>
    /// Replaceable at run time through UseProvider. StatoDelBanco, ScegliIntensita and RunnerFor
    /// read whichever provider is current when they are called, so a runner built earlier keeps the
    /// provider it was given.
    /// </summary>
    public IModelProvider Provider { get; private set; }
    public Commercio Commercio { get; }
    /// <summary>
    /// MCP sessions, tied to the same resolved clock as everything else here.
    /// </summary>
    public SessioniMcp Mcp { get; }

    /// <summary>L'archivio delle skill: le istruzioni di metodo di cui l'agente si serve quando gli servono</summary>
    public IArchivioSkill Skill { get; }

    /// <summary>
    /// Le immagini incollate nella chat prima che diventino istruzioni. Vive nel Workbench, non
    /// nelle pagine, per un motivo solo: il client Razor si monta e si smonta nel cambio di
    /// vista, e un Dictionary messo lì dentro (com'era prima) moriva con la pagina. Così la
    /// bozza sopravvive al cambio di vista, resta sola per commessa (si scarta a uno
    /// <c>startKey</c> diverso - vedi <see cref="AllegatiDiChat"/>) e si azzera quando la
    /// risposta arriva, quando si invia e si lascia.
    /// </summary>
    public AllegatiDiChat Allegati { get; } = new();

    /// <summary>Chi costruisce i PLC che Zalvoro conosce: il Workbench ci attacca le sue fabbriche</summary>
    public RegistroCostruttori Profili { get; } = new();

    /// <summary>
    /// Come si chiede a LogixDesigner.exe se la scrivania di Logix risponde.
    /// Snodo proprio, come LeggiTia: i test lo sostituiscono con una risposta
    /// preparata e la console con una prenotata da /ponte logix, senza un Studio 5000 davvero
    /// installato, che su un calcolatore di prova di solito non c'è.
    /// </summary>
    public Func<string, EsitoPonteLogix> StatoPonteLogix { get; set; } = PonteLogix.Stato;

    /// <summary>Un ambiente TIA per commessa, costruito al primo uso e tenuto poi</summary>
    private readonly Dictionary<string, IAmbienteTia> _tia = new(StringComparer.Ordinal);

    /// <summary>
    /// Un ambiente di engineering per progetto, scelto dal suo costruttore quando il primo
    /// strumento ne ha bisogno. Tia resta chiave a parte (<see cref="_tia"/>), perche'
    /// ProvaPlc e i codici di stato se lo aspettano ancora com'era.
    /// </summary>
    private readonly Dictionary<string, IAmbienteEngineering> _engineering = new(StringComparer.Ordinal);
    /// <summary>
    /// One simulated PLC per project, created and seeded by Plc on the first request. In both
    /// registries the read-sample and write-tag tools receive the same instance, so a simulated
    /// write is seen by later simulated reads.
    /// </summary>
    private readonly Dictionary<string, SimulatedPlcEnvironment> _plc = new(StringComparer.Ordinal);

    /// <summary>
    /// La CPU reale di ciascuna commessa, dichiarata a mano: l'indirizzo e il rack/slot.
    /// Vive qui per lo stesso motivo degli altri ambienti - una per progetto, costruita al
    /// primo uso - e il driver costa poco senza aver mai acceso una connessione.
    /// </summary>
    private readonly Dictionary<string, S7Connessione> _s7 = new(StringComparer.Ordinal);
    /// <summary>
    /// S7 drivers per project. Every path that redeclares or removes a project's connection removes
    /// and disposes its entry, and Dispose disposes whatever is left.
    /// </summary>
    private readonly Dictionary<string, S7Driver> _driverS7 = new(StringComparer.Ordinal);

    /// <summary>
    /// Il gelo di ogni costruttore - e quindi il riavvio accettato del suo ponte.
    /// Il ponte costruito al primo uso nasce legato al gelo di allora: cambiando il gelo
    /// con l'ambiente ancora acceso, il ponte resta col suo e si capirebbe nel silenzio.
    /// Un gelo per costruttore, perche' un'azione versa per costruttore:
    /// i ponti non si pestano e gli eventi non si mescolano.
    /// </summary>
    private readonly object _envGate = new();
    /// <summary>
    /// Keyed by the normalized builder name, so calls that Costruttori.Normalizza maps to the same
    /// key share one Gelo.
    /// </summary>
    private readonly Dictionary<string, Gelo> _geli = new(StringComparer.Ordinal);

    /// <summary>
    /// Un giro per attivita' alla volta. WorkbenchServer è una sola istanza per tutte le
    /// commesse. Il blocco è in RunAsync, cioè in ogni ingresso (GUI, OpenAI, MCP).
    /// </summary>
    private readonly Dictionary<string, SemaphoreSlim> _perAttivita = new(StringComparer.Ordinal);

    /// <summary>Concedere e negare passano uno alla volta: una richiesta si decide una volta sola</summary>
    private readonly object _decisioni = new();

    /// <summary>Un lettore PLC condiviso per commessa, prestato a chi legge e a chi comanda</summary>
    private readonly Dictionary<string, LettoreCondiviso> _lettoriPlc = new(StringComparer.Ordinal);

    /// <summary>
    /// The order of construction matters. The stores need Store, the gate needs the licence, the
    /// policy needs the gate, the mode, the grants and the perimeter, and the monitor needs
    /// Cartelle plus delegates into this instance. Each object is therefore created only after
    /// everything it takes. The skill catalogue is reconciled before the database is opened.
    /// </summary>
    public Workbench(
        WorkbenchOptions options,
        IModelProvider provider,
        ICostModel? costModel = null,
        IClock? clock = null)
    {
        Options = options;
        Provider = provider;
        Clock = clock ?? new SystemClock();
        // MCP sessions get the resolved clock, so an injected clock drives them too.
        Mcp = new SessioniMcp(Clock);
        // The skill archive sits under DataRoot. The two catalogue calls below install the bundled
        // skills that are missing and retire those no longer distributed, before any store is
        // created.
        Skill = new ArchivioSkill(options.DataRoot);
        // Le skill che per una consegna erano parte del prodotto: una postazione
        // che le aveva gia' se le tiene cosi' come sono, senza che le si lasci ferme. Una
        // versione nuova dell'allegato non si mette da parte in silenzio - il cruscotto lo
        // dice, e si aggiorna dalla scheda.
        CatalogoSkill.InstallaLeMancanti(Skill);
        CatalogoSkill.RitiraLeNonPiuDistribuite(Skill);
        _clockSource = new ClockAdapter(Clock);

        // Both roots are created before the database file is placed under DataRoot and before any
        // project folder is made under ProjectsRoot. CreateDirectory does nothing when a folder
        // already exists.
        Directory.CreateDirectory(options.DataRoot);
        Directory.CreateDirectory(options.ProjectsRoot);

        // The database file name is fixed. StatoDelBanco reports DatabasePath and
        // DatabasePhysicalPath from this store.
        Store = new ZalvoroStore(Path.Combine(options.DataRoot, "zalvoro-v2.db"));
        Grants = new SqliteGrantStore(Store);
        Memory = new SqliteMemoryStore(Store);
        // Knowledge takes the store, the clock and the portal option. Its automatic learning
        // starts at once and ends when Dispose disposes Conoscenza.
        Conoscenza = new ConoscenzaDelBanco(Store, Clock, options.Portale);
        // L'autoapprendimento parte insieme al banco
        Conoscenza.Automatica.Avvia();
        Documents = new SqliteDocumentStore(Store);
        // Commercio must exist before the accountant, the licence issuance, the payments and the
        // credit check in RunnerFor, which all take it.
        Commercio = new Commercio(Store, Clock);
        // Il cartellino si scrive su uno schema aggiunto dopo la prima uscita (crediti)
        Accountant = new BudgetAccountant(Store, costModel ?? Commercio.Listino()) { Addebito = Commercio };
        Modalita = new ModalitaDiProgetto(Store, Clock, Grants);

        // La scheda lavora su un suo database per non costringere a un nono parametro qui
        Licenza = new LicenzaDiPostazione(options.DataRoot, Clock, null, null,
                                          new OraDelPortale(), options.Portale);
        // The gate judges whether a project may be worked under the licence. RunAsync, RunnerFor
        // and project creation all pass through it.
        Cancello = new CancelloDelLavoro(Licenza, Store);

        // Una sola bottega, per tutte le strade che escono dal banco
        Officina = new Officina(Licenza, Modalita,
            id =>
            {
                // Un progetto con un costruttore che il registro non conosce riceve il
                // profilo sconosciuto, non nessun profilo.
                var p = Store.GetProject(id);
                // An unknown project gives null. A known project whose builder is not registered
                // gets the unknown profile, so the perimeter always has a profile to judge a known
                // project by.
                return p is null ? null : (Profili.Di(p.Costruttore) ?? Officina.ProfiloSconosciuto);
            });

        // La scheda la firma chi tiene la chiave: su questa postazione, senza la variabile,
        // l'azione si rifiuta a voce alta
        Emissione = new EmissioneLicenze(Commercio, Clock,
            () => Environment.GetEnvironmentVariable("ZALVORO_CHIAVE_LICENZE"));

        // I pagamenti con Stripe: chiave, segreto dei webhook e modalita' live dalle opzioni
        Pagamenti = new PagamentiStripe(Commercio, Clock, options.ChiaveStripe,
                                        options.SegretoWebhookStripe, options.StripeLive,
                                        options.IndirizzoStripe);

        // Il cancello viene prima: con la licenza finita sono spenti i comandi della PostazioneV2,
        // e il permesso a una commessa non lo accende.
        Policy = new PolicyConCancello(
            new PolicyConModalita(
                new ExecutionPointPolicy(Grants, r =>
                {
                    // La bottega decide se l'effetto sul bersaglio rientra nel perimetro
                    // della commessa.
                    var esito = Officina.Puo(r.Project.ProjectId, r.Effect, r.Bersaglio);
                    // The perimeter's verdict is reduced to the yes and the reason that
                    // ExecutionPointPolicy expects. The scope that Puo may also return is used by
                    // ConcediBottegaSenzaSerratura and DescriviBottega.
                    return (esito.Si, esito.Perche);
                }),
                Grants,
                // Le commesse che l'utente non ha ancora contato restano in affiancamento come
                // prima; quelle che ha contato vanno in autonomia, e in autonomia si cammina da
                // sole - salvo quel che resta bloccato a prescindere.
                Modalita.Per),
            Cancello);
        // The importer comes before Cartelle, which takes it.
        Importer = new Tools.DocumentImporter(Documents, _clockSource);
        Cartelle = new CartelleCommessa(Store, Importer, Clock);
        Modello = new ProgettoScadaStore(Store);
        Sinottico = new SinotticoStore(Store, Modello);
        Automazione = new AutomazioneStore(Store, Modello);
        BaseScada = new BaseScadaStore(Store, Modello, Sinottico);
        // The monitor receives lookups rather than objects: the project by id, the saved PLC
        // configuration, reader and controller loans, the model tags, and the TIA environment only
        // when the builder is Siemens (null otherwise). It also gets artifact saving, the adapted
        // clock and the project folder path, which may be null.
        MonitorPlc = new GestoreMonitorLoggerPlc(
            id => Store.GetProject(id),
            PlcConfigurazione,
            ApriLettorePlc,
            ApriControllorePlc,
            // Il modello di commessa dà nomi e indirizzi resi dall'utente al campo quotidiano
            id => TagModelloPer(id),
            // Solo un progetto Siemens ha un TIA da cui leggere
            id => Costruttori.ESiemens(Store.GetProject(id)?.Costruttore) ? Tia(id) : null,
            null,
            a => Store.SaveArtifact(a),
            _clockSource,
            id => Cartelle.Per(id)?.Percorso);
    }

    /// <summary>
    /// Only swaps the reference. Cached environments and runners already built are left as they
    /// are.
    /// </summary>
    public void UseProvider(IModelProvider provider) => Provider = provider;

    /// <summary>
    /// False for a null or blank model name and for the ModelloNonConfigurato marker. Any other
    /// name counts as configured.
    /// </summary>
    public bool ModelloConfigurato =>
        !string.IsNullOrWhiteSpace(Options.Model) && Options.Model != ModelloNonConfigurato;

    /// <summary>La versione dell'assembly, in tre cifre.</summary>
    public static string Versione => typeof(Workbench).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>Intestazione minima resa senza database: dimostra che il processo è partito.</summary>
    public object StatoPubblico() =>
        new { servizio = "Zalvoro V2 — servizio locale", versione = Versione };

    /// <summary>
    /// Tutto quello che ha il banco, in una sola fotografia.
    /// </summary>
    public object StatoDelBanco() => new
    {
        servizio = "Zalvoro V2 — servizio locale",
        versione = Versione, provider = Options.ProviderName,
        modelloConfigurato = ModelloConfigurato, database = Store.DatabasePath,
        databaseFisico = Store.DatabasePhysicalPath,
        progetti = Store.ListProjects().Count,
        intensitaPredefinita = ModelIntensity.Normale.ToString(),
        intensita = Intensities.Tutte.Select(i =>
        {
            // The current provider is asked once per intensity in Intensities.Tutte. The snapshot
            // therefore shows, for each one, whether it is applied, the provider's note and the
            // extra output tokens it reports.
            var s = Provider.Supports(i);
            return new { valore = i.ToString(), etichetta = i.ToString().ToLowerInvariant(),
                         applicata = s.Applied, nota = s.Note, tokenAggiuntivi = s.ExtraOutputTokens };
        }).ToArray(),
        avviso = AvvisoSullaQualifica,
        statoTia = StatoDelTia.ToString(), motivoTiaIndisponibile = MotivoTiaIndisponibile,
        letturaDallaCpu = "Il driver S7 legge da una CPU dichiarata, dopo autorizzazione esplicita. " +
                          "Nessuna scrittura verso una CPU reale.",
        // Un banco che lavora su piu' costruttori lo dice: altrimenti quell'intestazione
        // continuerebbe a bollare Siemens anche mentre la commessa e' sotto un altro
        costruttori = Profili.Tutti.Select(p => new
        {
            id = p.Id, nome = p.Nome, ambiente = p.Ambiente,
            prefisso = p.PrefissoStrumenti, stato = p.Stato.ToString(), nota = p.NotaSulloStato
        }).ToArray(),
    };

    /// <summary>
    /// L'intensità in vigore per una conversazione, letta dal suo diario.
    /// </summary>
    public ModelIntensity IntensitaDi(string conversationId) =>
        Intensities.InVigore(Store.EventsForConversation(conversationId));

    public IntensitySupport ScegliIntensita(AgentTask task, ModelIntensity intensita)
    {
        // Support is computed first because it is returned whether or not an event is written.
        var supporto = Provider.Supports(intensita);
        // The intensity in force is read back from the conversation's events. If it already equals
        // the requested one, nothing is appended, so repeated selections leave the diary
        // unchanged.
        if (IntensitaDi(task.ConversationId) == intensita) return supporto;
        // The event stores the provider's applied flag and note along with the choice. IntensitaDi
        // later finds the choice in the diary rather than in memory.
        Store.AppendEvent(task, TaskEventKind.IntensitySelected, Clock.Now,
            new IntensitySelectedPayload(intensita, supporto.Applied, supporto.Note));
        return supporto;
    }

    public IAmbienteTia Tia(string projectId)
    {
        // Build-or-return under _envGate. A second caller that waited on the lock finds the entry
        // the first caller stored and returns it.
        lock (_envGate)
        {
        if (_tia.TryGetValue(projectId, out var env)) return env;
        // An unknown project throws before anything is cached, so no entry is left behind for it.
        var p = Store.GetProject(projectId) ?? throw new InvalidOperationException($"Progetto sconosciuto: {projectId}");

        // La versione scelta nelle impostazioni; «Automatica» non ne impone nessuna.
        var versione = Commercio.Impostazioni.Tia;
        // Automatica becomes an empty version line, meaning no version is imposed. Any other
        // choice is passed as its enum name.
        var rigaVersione = versione == VersioneTia.NonConfigurata ? "" : versione.ToString();
        // The simulated setting wins over an installed bridge: it is checked before PonteTia.Stato
        // is consulted at all.
        if (Commercio.Impostazioni.TiaSimulato)
        {
            // The simulated environment works on a copy path inside the project workspace, under
            // its tia folder, named after the project.
            this._tia[projectId] = SimulatedTiaEnvironment.WithTwoOpenSessions(
                Path.Combine(p.Workspace.WorkPath, "tia", $"{p.Name}_Copia.ap20"), rigaVersione);
            return this._tia[projectId];
        }

        var eseguibile = PonteTia.Stato();
        // A null status, or a bridge that is not ready, produces an absent environment carrying
        // the bridge's reason. That environment is cached like any other, so the project keeps it
        // until InvalidaTia clears the dictionary.
        if (eseguibile is null || !eseguibile.Pronto)
        {
            this._tia[projectId] = new AmbienteTiaAssente(PonteTia.Stato().Motivo);
            return this._tia[projectId];
        }

            // The real environment gets the bridge path, the version line, the copy setting, a
            // lambda for the copies folder, a per-project copy folder under
            // DataRoot/copie-tia/<projectId>, and the siemens Gelo. Every Siemens project shares
            // that Gelo.
            this._tia[projectId] = new AmbienteTiaReale(
                eseguibile.PercorsoPonte,
                rigaVersione,
                // L'impostazione e' letta a ogni apertura, non alla costruzione: la persona
                // cambia giudizio senza riavviare
                Commercio.Impostazioni.ECopiaDiLavoro,
                () => Commercio.Impostazioni.CartellaCopieTia,
                // Una cartella sola del banco per le copie di tutti i progetti, piu' una per
                // ciascuno: una copia per progetto solleva il limite «una sessione per
                // progetto» del contratto, non quello «una soluzione alla volta» di TIA
                // che resta.
                Path.Combine(Options.DataRoot, "copie-tia", projectId),
                GeloEngineering("siemens"));
            return this._tia[projectId];
        }
    }

    /// <summary>
    /// Come sta la connessione a TIA Portal: simulata per scelta, reale, o da configurare.
    /// </summary>
    public StatoTia StatoDelTia => Commercio.Impostazioni.TiaSimulato ? StatoTia.SimulatoPerScelta
                                 : PonteTia.Stato().Pronto ? StatoTia.Reale : StatoTia.Indisponibile;

    /// <summary>
    /// Empty unless TIA still has to be configured. In that case it is the bridge's own reason,
    /// shown by StatoDelBanco and by AvvisoSullaQualifica.
    /// </summary>
    public string MotivoTiaIndisponibile =>
        StatoDelTia == StatoTia.Indisponibile ? PonteTia.Stato().Motivo : "";

    /// <summary>
    /// L'avviso su TIA Portal e sul driver S7 mostrato nell'intestazione del banco: dice alla
    /// persona che cosa sta girando.
    /// </summary>
    public string AvvisoSullaQualifica => StatoDelTia switch
    {
        StatoTia.Reale => $"TIA Portal è quello installato su questo PC (V{Commercio.Impostazioni.Tia}). " +
                          "Nessun trasferimento verso una CPU.",
        StatoTia.SimulatoPerScelta => "TIA è simulato per scelta: l'impostazione «tia.simulato» è accesa.",
        _ => "TIA non è disponibile: " + MotivoTiaIndisponibile,
    } + " Il driver S7 è reale ma qualificato su banco, non su hardware d'impianto. " + 
        "Nessuna manovra senza il tuo assenso.";

    /// <summary>
    /// Scarta gli ambienti TIA in memoria: oggi vivono in un dizionario a esecuzione e non
    /// venivano toccati quando la versione cambiava - così restava in vita quello sessione-per-
    /// progetto di prima e l'impostazione non faceva nulla. Ora l'impostazione invalida,
    /// come fa con PlcConfigurazione, e il prossimo strumento ne costruisce uno nuovo sulla
    /// nuova scelta, letta a ogni apertura. Se una sessione è ancora collegata si rifiuta e
    /// si dice perché: cambiarle sotto quella vorrebbe dire lavorare con un ambiente e crederne
    /// un altro.
    /// </summary>
    public void InvalidaTia()
    {
        // The method makes two passes. The first only looks for an attached session and throws
        // before anything is touched, so the cache is either cleared entirely or left exactly as
        // it was.
        lock (_envGate)
        {
            foreach (var (projectId, env) in _tia)
            {
                if (env.Attached(projectId) is { } sessione)
                    throw new InvalidOperationException(
                        $"C'è una sessione TIA collegata (PID {sessione.Pid}, {sessione.ProjectPath}): " +
                        "scollegala prima di cambiare le impostazioni di TIA. Cambiarle sotto una sessione " +
                        "aperta vorrebbe dire lavorare con un ambiente e crederne un altro.");
            }
            // Only environments that implement IDisposable are disposed. Clearing afterwards makes
            // the next Tia call rebuild from the current settings.
            foreach (var env in _tia.Values) (env as IDisposable)?.Dispose();
            _tia.Clear();
        }
    }

    /// <summary>
    /// Goes through Tia, so it may build and cache the environment as a side effect. A real or an
    /// absent environment makes it throw.
    /// </summary>
    public SimulatedTiaEnvironment TiaSimulato(string projectId) =>
        Tia(projectId) as SimulatedTiaEnvironment ??
        throw new InvalidOperationException(
            "Questo progetto è collegato al TIA vero, non al simulato. Imposta «tia.simulato» prima di usarlo per le prove.");

    // =====================================================================
    // I costruttori - un ambiente di progetto per ciascuno
    // =====================================================================

    /// <summary>
    /// Il profilo del costruttore di un progetto, o <c>null</c> se il progetto non c'e' o il
    /// suo costruttore non e' fra quelli che il registro conosce.
    /// </summary>
    public ProfiloEngineering? ProfiloDi(string projectId)
    {
        // Null when the project is missing or its builder is not registered. Unlike the perimeter
        // resolver in the constructor, this never falls back to the unknown profile.
        var p = Store.GetProject(projectId);
        return p is null ? null : Profili.Di(p.Costruttore);
    }

    /// <summary>
    /// L'ambiente di engineering di un progetto, costruito al primo uso e tenuto poi.
    /// Siemens passa dal TIA di sempre (AmbienteTiaComeEngineering avvolge lo stesso
    /// oggetto di Tia, senza duplicarlo); gli altri dal profilo del costruttore.
    /// </summary>
    public IAmbienteEngineering Engineering(string projectId)
    {
        // Every branch runs under _envGate. The Siemens branch calls Tia, which takes the same
        // lock again; C# Monitor locks allow that on the same thread.
        lock (_envGate)
        {
            if (_engineering.TryGetValue(projectId, out var env)) return env;
            var p = Store.GetProject(projectId)
                ?? throw new InvalidOperationException($"Progetto sconosciuto: {projectId}");

            // Siemens projects get a new wrapper on every call, around the cached TIA environment.
            // Nothing is stored in _engineering for them: the cached object lives in _tia.
            if (Costruttori.ESiemens(p.Costruttore))
                return new AmbienteTiaComeEngineering(Tia(projectId));

            // A project whose builder is not registered throws here instead of receiving an absent
            // environment.
            var profilo = Profili.Di(p.Costruttore)
                ?? throw new InvalidOperationException(
                    $"Il costruttore «{p.Costruttore}» di questo progetto non e' fra quelli che Zalvoro conosce.");

            var imp = Commercio.Impostazioni;
            // A per-builder setting '<id>.simulato' equal to exactly '1' selects the simulated
            // environment. Its work folder is the workspace subfolder named by the tool prefix,
            // and its version is '<id>.versione', trimmed, or empty when unset.
            if (imp.Leggi($"{profilo.Id}.simulato") == "1")
                return this._engineering[projectId] = new AmbienteEngineeringSimulato(
                    profilo,
                    Path.Combine(p.Workspace.WorkPath, profilo.PrefissoStrumenti),
                    (imp.Leggi($"{profilo.Id}.versione") ?? "").Trim());

            if (profilo.Id == "rockwell")
            {
                // An empty client setting is passed to the status check as null rather than as an
                // empty string.
                var pin = imp.ClienteRockwell;
                // StatoPonteLogix is replaceable, so tests and the console decide here whether the
                // real Logix environment or an absent one is built.
                var esi = StatoPonteLogix(pin.Length > 0 ? pin : null);
                // The real environment reads the rockwell copies folder and the client setting
                // through lambdas, so later setting changes are seen without a rebuild. The absent
                // one explains why and points to the L5X file path instead.
                IAmbienteEngineering vero = esi.Pronto
                    ? new AmbienteLogixReale(esi.PercorsoPonte, () => imp.CartellaCopie("rockwell"), () => imp.ClienteRockwell,
                        GeloEngineering(profilo.Id))
                    : new AmbienteEngineeringAssente(profilo.Id,
                        $"{profilo.Ambiente} non raggiungibile attraverso il Logix Designer SDK: " +
                        $"{esi.Motivo} Senza SDK si lavora lo stesso sul file: logix_genera_l5x produce l'L5X, " +
                        "e la persona lo importa a mano in Studio 5000.");
                return this._engineering[projectId] = vero;
            }
            if (profilo is ProfiloFamigliaCodesys cd)
            {
                // The IDE executable is a per-builder setting. An empty value and a path that does
                // not exist both lead to an absent environment, each with its own message.
                var eseguibile = imp.EseguibileIde(profilo.Id);
                // The tests folder is resolved inside the workspace once, here, and the lambda
                // below hands back that same path.
                var cartellaProve = p.Workspace.ResolveInside("prove", profilo.PrefissoStrumenti);
                // A length of zero or less is the empty case. File.Exists is reached only for a
                // non-empty path, thanks to the short-circuit.
                IAmbienteEngineering vero = eseguibile.Length <= 0 || !File.Exists(eseguibile)
                    ? new AmbienteEngineeringAssente(profilo.Id,
                        (eseguibile.Length == 0 ? $"Nessun eseguibile di {profilo.Ambiente} indicato su questo PC."
                                                : $"L'eseguibile indicato per {profilo.Ambiente} non c'e' ({eseguibile}).")
                        + $" Indicalo con «/impostazioni {profilo.Id} eseguibile <percorso>» ({cd.EseguibileTipico}), " +
                        $"e la cartella delle copie con «/impostazioni {profilo.Id} copie <cartella>». Zalvoro non lo cerca da solo.")
                    : new AmbienteCodesysReale(cd,
                        new EsecutoreScriptIde(new ComandoIde(eseguibile, imp.ProfiloIde(profilo.Id)), Path.Combine(Options.DataRoot, "ponti", "codesys"), profilo.Ambiente, GeloEngineering(profilo.Id)),
                        () => imp.CartellaCopie(profilo.Id),
                        () => cartellaProve,
                        imp.ProfiloIde(profilo.Id));
                // The real CODESYS-family environment runs IDE scripts through a command built
                // from the executable and the IDE profile. Bridge files go under
                // DataRoot/ponti/codesys, and the environment carries the builder's Gelo.
                return this._engineering[projectId] = vero;
            }

            // Con Control Expert non c'e' una sessione IDE da collegare: si dice cosa si fa
            // al suo posto, non una generica «Il ponte non c'è ancora».
            if (profilo.Id == "schneider-control-expert")
                return this._engineering[projectId] = new AmbienteEngineeringAssente(profilo.Id,
                    "Con Control Expert Zalvoro non pilota l'IDE: l'interfaccia di " +
                    "automazione (UDE) non e' confermata da una fonte leggibile (docs/SCHNEIDER.md). Si " +
                    "lavora sui file: control_expert_genera_xst produce la sezione .XST e le variabili " +
                    ".XSY, e la persona li importa a mano in Control Expert.");

            // Control Expert, Beckhoff and any other registered builder end in an absent
            // environment whose message points to the file-based tools. All of these are cached,
            // so the message stays until InvalidaEngineering or a builder change drops the entry.
            if (profilo.Id == "beckhoff")
                return this._engineering[projectId] = new AmbienteEngineeringAssente(profilo.Id,
                    "Il percorso TwinCAT sui file non usa sessioni IDE collegate: questi strumenti " +
                    "generici di sessione/import non sono disponibili. Usa twincat_leggi_progetto e " +
                    "twincat_modifica_pou sulla copia in lavoro, poi twincat_compila_copia sulla " +
                    "soluzione .sln autosufficiente. Il build crea uno snapshot e una propria istanza " +
                    "XAE Shell 64 bit (TcXaeShell.DTE.17.0), che deve essere installata con le dipendenze " +
                    "del progetto. Non si aggancia alla sessione dell'utente e non attiva o scarica " +
                    "configurazioni.");

            // The last fallback covers every registered builder that has a profile but none of the
            // branches above.
            return this._engineering[projectId] = new AmbienteEngineeringAssente(profilo.Id,
                $"Il ponte verso {profilo.Ambiente} non c'e' ancora in questa versione di Zalvoro: " +
                "esistono il profilo, gli strumenti e le regole, non il collegamento con l'IDE " +
                "(docs/STUDIO_ALTRI_PLC.md §5, passi 1–6).");
        }
    }

    /// <summary>
    /// Sostituisce l'ambiente di un progetto - l'uso e' per le prove, che provano il
    /// contratto contro un finto al loro posto. Il test precedente lo faceva da fuori:
    /// inseguendo il campo per nome e cercandolo per tipo, fragile appena il campo si
    /// chiama diversamente.
    /// </summary>
    public void UsaAmbienteEngineering(string projectId, IAmbienteEngineering env)
    {
        // Overwrites any cached entry. The environment it replaces is not disposed here.
        lock (_envGate) _engineering[projectId] = env;
    }

    /// <summary>
    /// L'interruttore del ponte di un costruttore, uno per costruttore,
    /// creato alla prima richiesta e poi sempre lo stesso.
    /// </summary>
    public Gelo GeloEngineering(string costruttore)
    {
        lock (_envGate)
        {
            // The key is normalized, so callers writing the same builder differently get the Gelo
            // stored under the normalized form.
            var chiave = Costruttori.Normalizza(costruttore);
            // Created on the first request and then always returned. Environments built before and
            // after for the same builder therefore share one Gelo.
            if (!_geli.TryGetValue(chiave, out var gelo)) _geli[chiave] = gelo = new Gelo();
            return gelo;
        }
    }

    /// <summary>
    /// Dichiara su che famiglia sta lavorando un progetto, e toglie di mezzo quel che cambierebbe
    /// con lei: la commessa porta con sé il suo costruttore e il suo PLC, e un consenso dato per
    /// l'IDE di ieri per andare avanti in autonomia oggi non resta in piedi.
    ///
    /// È l'unico modo per cambiarla - `projects.Upsert` riscrive solo nome, cliente e revisione e
    /// il campo sta precisamente per non poterlo riscrivere da lì. La revoca dei
    /// permessi porta scritto perché il cambio è avvenuto.
    /// </summary>
    public Project ImpostaCostruttore(string projectId, string costruttore)
    {
        // An unknown project, or an unknown builder, throws ArgumentException; for the builder the
        // message lists the known ids.
        var p = Store.GetProject(projectId)
            ?? throw new ArgumentException("Progetto sconosciuto: " + projectId);
        var profilo = Profili.Di(costruttore)
            ?? throw new ArgumentException(
                $"Costruttore «{costruttore}» sconosciuto. Conosciuti: " +
                string.Join(", ", Profili.Tutti.Select(x => x.Id)) + ".");
        // Choosing the builder the project already has returns the project at once: no checks, no
        // revocations, no cache change.
        if (profilo.Id == p.Costruttore) return p;

        // Held across the checks, the revocations, the database update and the cache drop, so no
        // environment can be built for the old builder in between.
        lock (_envGate)
        {
        // Prima si controlla che nessun ambiente aperto lavori ancora sul costruttore di
        // prima: istanze TIA da verificare, una sessione TIA collegata o un progetto aperto
        // nell'IDE fermano il cambio.
            if (this._tia.TryGetValue(projectId, out var tia))
            {
                // A TIA environment that tracks owned instances blocks the change while any
                // ownership outcome is still to be verified.
                if (tia is ITiaOwnershipEngineering ownershipTia && ownershipTia.OwnershipEngineeringDaVerificare)
                    throw new InvalidOperationException(
                        "Ci sono istanze TIA possedute dall'esito o dalla chiusura da verificare: " +
                        "risolvi il loro stato prima di cambiare il costruttore. Nessun riferimento " +
                        "viene abbandonato.");
                if (tia.Attached(projectId) is { } sessione)
                    throw new InvalidOperationException(
                        $"C'e' una sessione TIA collegata (PID {sessione.Pid}, {sessione.ProjectPath}): " +
                        "scollegala prima di cambiare il costruttore.");
            }
            // A cached non-Siemens environment with a project open blocks the change too. A
            // project with no cached entry has nothing open here.
            if (this._engineering.TryGetValue(projectId, out var env) && env.Collegata(projectId) is { } ide)
                throw new InvalidOperationException(
                    $"C'e' un progetto aperto in {env.Provenienza} ({ide.Percorso}): " +
                    "chiudilo prima di cambiare il costruttore.");

        // I permessi dati per l'IDE di prima non restano in vigore dopo il cambio.
        var ora = Clock.Now;
        // The reason names both builder ids, for example from «siemens» to «rockwell», and is
        // stored with each revocation.
        var perche = $"costruttore cambiato da «{p.Costruttore}» a «{profilo.Id}»: il permesso era per l'IDE di prima";
        // Only grants for EditProject or ModifyConfiguration that are still usable at the captured
        // time are revoked. Expired or already revoked grants, and every other effect class, are
        // left alone.
        foreach (var g in Grants.ForProject(projectId))
        {
            // Solo le modifiche al progetto e alla configurazione riguardano l'IDE.
            if (g.Effect is not (EffectClass.EngineeringWrite or EffectClass.EngineeringOffline)) continue;
            if (g.IsUsable(ora)) Grants.Revoke(g.GrantId, perche);
        }

            // The new builder is written only after every check has passed, so an environment that
            // blocks the change leaves the stored builder untouched.
            Store.AggiornaCostruttore(projectId, profilo.Id);
            // The old builder's cached environment is removed and disposed, so the next
            // Engineering call builds one for the new builder.
            if (this._engineering.Remove(projectId, out var scartato)) (scartato as IDisposable)?.Dispose();
        }

        // Read again from the store so the caller receives the project with its updated builder.
        return Store.GetProject(projectId)!;
    }

    // Scarta gli ambienti di engineering in memoria, se nessuno ha un progetto aperto:
    // il prossimo strumento ne costruisce uno nuovo sulle impostazioni nuove
    public void InvalidaEngineering()
    {
        lock (_envGate)
        {
            // Same two-pass rule as InvalidaTia. Any open project throws before anything is
            // disposed, so the cache is never half cleared.
            foreach (var (projectId, env) in this._engineering)
            {
                if (env.Collegata(projectId) is { } sessione)
                    throw new InvalidOperationException(
                        $"C'e' un progetto aperto ({sessione.Percorso}): chiudilo prima di cambiare le impostazioni dell'ambiente.");
            }
            foreach (var env in this._engineering.Values) (env as IDisposable)?.Dispose();
            this._engineering.Clear();
        }
    }

    public SimulatedPlcEnvironment Plc(string projectId)
    {
        // Created once per project and never replaced here. The values below are what every new
        // simulated PLC starts with.
        lock (_envGate)
        {
        if (!this._plc.TryGetValue(projectId, out var env))
        {
            // Stato iniziale del banco PLC simulato: un comando motore, due misure (una
            // stantia) e un feedback di marcia non cablato.
            env = new SimulatedPlcEnvironment(_clockSource);
            env.Set("MOT01_Cmd",     "1",   SampleQuality.Good, Clock.Now);
            env.Set("AN01_PV",       "7.2", SampleQuality.Good, Clock.Now);  // pressione, fuori finestra
            env.Set("AN02_PV",       "3.9", SampleQuality.Good, Clock.Now.AddHours(-2)); // stantio
            // A tag declared as not wired is a separate case from one carrying a value, and it
            // comes with the reason given here.
            env.DeclareNotWired("MOT01_RunningFb", "feedback di marcia non cablato per questa utenza: il quadro non prevede il contatto");
            this._plc[projectId] = env;
        }
        return env;
        }
    }

    /// <summary>
    /// Dichiara la CPU S7 di una commessa, per la strada dello strumento: valida l'indirizzo e
    /// rack/slot perche' un valore sbagliato non arrivasse a farlo rispondere allo strumento
    /// MCP (la console fa la stessa cosa su questo campo).
    /// </summary>
    public S7Connessione DichiaraS7Controllata(string projectId, string host, int rack, int slot, int? porta, int? freschezzaSecondi)
    {
        // Everything is validated before anything is written, so a bad host, rack, slot, port or
        // freshness leaves the saved configuration as it was.
        if (string.IsNullOrWhiteSpace(host)) throw new ArgumentException("Indirizzo della CPU obbligatorio.");
        if (rack is < 0 or > 7) throw new ArgumentException("Rack fuori intervallo (0..7).");
        if (slot is < 0 or > 31) throw new ArgumentException("Slot fuori intervallo (0..31).");
        // A missing port defaults to 102. A missing freshness defaults to
        // S7Connessione.FreschezzaPredefinita, truncated to whole seconds.
        var porta1 = porta ?? 102;
        if (porta1 is < 1 or > 65535) throw new ArgumentException("Porta fuori intervallo.");
        var fr = freschezzaSecondi ?? (int)S7Connessione.FreschezzaPredefinita.TotalSeconds;
        // For example, 0 or 3601 seconds is rejected, while 30 passes and is saved as
        // TimeSpan.FromSeconds(30).
        if (fr is < 1 or > 3600) throw new ArgumentException("Freschezza fuori intervallo (1..3600 s).");
        // The host is trimmed here, so a host typed with surrounding spaces is saved without them.
        DichiaraS7(projectId,
            new S7Target(host.Trim(), rack, slot, porta1),
            TimeSpan.FromSeconds(fr));
        // The result is read back from the saved configuration. The '!' relies on DichiaraS7
        // having just saved an S7 configuration.
        return S7Di(projectId)!;
    }

    /// <summary>
    /// Dichiara la CPU reale di una commessa: indirizzo e rack/slot.
    /// Sostituisce una dichiarazione precedente e getta via il driver gia' aperto, cosi' la
    /// prossima lettura ricostruisce la connessione con la destinazione nuova.
    /// </summary>
    public void DichiaraS7(string projectId, S7Target target, TimeSpan? freschezza = null)
    {
        // Una commessa che usa gia' l'altro protocollo non cambia protocollo a caso
        var esistente = PlcConfigurazione(projectId);
        // A saved configuration with another protocol refuses the switch. Having no configuration
        // at all is accepted and creates an S7 one.
        if (esistente is not null && esistente.Protocollo != "S7")
            throw new ArgumentException("La commessa usa un altro protocollo. Cambialo esplicitamente in PLC / Comunicazione o con /plc.");
        // Saving through DichiaraPlc applies the same validation, upsert and invalidation. A
        // changed fingerprint discards the monitor state, the readers, the _s7 entry and the
        // grants tied to the old target. The family already recorded, or an empty one, is carried
        // over.
        DichiaraPlc(projectId, new ConfigurazionePlc(
            "S7",
            // La famiglia gia' scelta per la commessa resta com'era
            PlcConfigurazione(projectId)?.Famiglia ?? "",
            target.Host, target.Port, target.Rack, target.Slot,
            (int)(freschezza ?? S7Connessione.FreschezzaPredefinita).TotalSeconds));
        lock (_envGate)
        {
        // The in-memory connection is set only after DichiaraPlc, whose invalidation removes any
        // _s7 entry, so the new entry survives.
        this._s7[projectId] = new S7Connessione(target, freschezza ?? S7Connessione.FreschezzaPredefinita);
        // A driver still open for the previous target is disposed. The next read builds a new one.
        if (this._driverS7.Remove(projectId, out var vecchio)) vecchio.Dispose();
        }
    }

    /// <summary>
    /// La connessione S7 della commessa, ricavata dalla configurazione PLC salvata;
    /// <c>null</c> se la commessa non parla S7.
    /// </summary>
    public S7Connessione? S7Di(string projectId)
    {
        // Built afresh on every call from the saved configuration, not from the in-memory _s7
        // entry, so it always reflects the database.
        var c = PlcConfigurazione(projectId);
        // Null for a missing configuration or one with another protocol. For S7 the cast expects
        // the configuration's target to be an S7Target.
        return c?.Protocollo == "S7"
            ? new S7Connessione((S7Target)c.Bersaglio().Bersaglio, TimeSpan.FromSeconds(c.FreschezzaSecondi))
            : null;
    }

    public void RimuoviS7(string projectId)
    {
        // Si toglie anche la riga del database, non solo il dizionario in memoria: altrimenti
        // chi lo chiamava rientrava alla connessione S7 di prima.
        if (PlcConfigurazione(projectId)?.Protocollo == "S7") RimuoviPlc(projectId);
        // The in-memory entries go even when the saved protocol was not S7. Removing a key that is
        // not there is harmless.
        lock (_envGate)
        {
            _s7.Remove(projectId);
            if (this._driverS7.Remove(projectId, out var d)) d.Dispose();
        }
    }

    /// <summary>
    /// Il lettore S7 della commessa, preso in prestito dal lettore condiviso.
    /// </summary>
    private IPlcReader LettoreS7(string projectId)
    {
        // Throws unless the saved protocol is S7. The loan comes from the same shared reader as
        // every other PLC tool of the project, and the caller releases it by disposing it.
        var c = PlcConfigurazione(projectId);
        if (c?.Protocollo != "S7") throw new InvalidOperationException($"Nessuna connessione S7 dichiarata per {projectId}.");
        return ApriLettorePlc(projectId, c);
    }

    public IToolRegistry ToolsFor(string projectId)
    {
        // A new registry is built on every call. The environments inside it are the cached ones,
        // so two registries for one project talk to the same TIA, engineering and simulated PLC
        // objects.
        var p = Store.GetProject(projectId);

        // Un progetto Siemens, o senza progetto, ha il suo registro di sempre;
        // gli altri costruttori hanno i comuni, piu' quelli del loro profilo.
        if (p is null || Costruttori.ESiemens(p.Costruttore))
            return ToolsSiemens(projectId);

        // Non-Siemens registries start from the common tools. A builder missing from the registry
        // gets only these plus the generic PLC tools below.
        var tutti = new List<IToolHandler>(StrumentiComuni());
        var profilo = Profili.Di(p.Costruttore);
        if (profilo is not null)
        {
            // Engineering(projectId) is cached, so the repeated calls in this block return the
            // same environment.
            tutti.AddRange(StrumentiEngineering.Per(Engineering(projectId), profilo));
            if (profilo.Id == "rockwell") tutti.AddRange(StrumentiLogix.Per(Engineering(projectId)));
            if (profilo is ProfiloFamigliaCodesys cod)
                tutti.AddRange(StrumentiSchneider.PerCodesys(cod));
            // CODESYS-family profiles also get the offline 'codesys_' tools. When the engineering
            // environment is the real CODESYS one, two tools that need the live IDE are added to
            // them.
            if (profilo is ProfiloFamigliaCodesys)
            {
                var offline = MultimarcaOfflineTools.Create()
                    .Where(t => t.Definition.Name.StartsWith("codesys_", StringComparison.Ordinal))
                    .ToList();
                if (Engineering(projectId) is AmbienteCodesysReale codesysIde)
                {
                    offline.Add(new CodesysImportaVisualizzazioneTool(codesysIde));
                    offline.Add(new CodesysEsportaNativoTool(codesysIde));
                }
                // For a profile whose prefix is not 'codesys', each offline tool is wrapped so its
                // name carries that profile's prefix instead. Behaviour, fingerprints and target
                // attributes stay those of the inner tool.
                tutti.AddRange(profilo.PrefissoStrumenti == "codesys"
                    ? offline
                    : offline.Select(t => new StrumentoConPrefisso(
                        t, "codesys_", profilo.PrefissoStrumenti + "_")));
            }
            // Beckhoff gets only the offline 'twincat_' tools, matching the file-based path its
            // absent environment describes.
            if (profilo.Id == "beckhoff")
                tutti.AddRange(MultimarcaOfflineTools.Create()
                    .Where(t => t.Definition.Name.StartsWith("twincat_", StringComparison.Ordinal)));
            // The Control Expert tools get the schemas setting as a lambda, so they read it each
            // time they need it.
            if (profilo.Id == "schneider-control-expert")
                tutti.AddRange(StrumentiSchneider.PerControlExpert(() => Commercio.Impostazioni.SchemiControlExpert));
        }

        // Here these analysis tools get no TIA environment. In the Siemens registry the same tools
        // receive Tia(projectId).
        tutti.Add(new AnalizzaCatenaLogicaTool(Documents, _clockSource, TagModelloPer, tia: null));
        tutti.Add(new VerificaSchemaPlcTool(Documents, _clockSource, TagModelloPer, tia: null));
        tutti.Add(new PlcReadSampleTool(Plc(projectId), _clockSource));
        // The address, logic and window tools read through ApriLettorePlc, so they borrow the
        // project's shared reader instead of opening their own connection.
        tutti.Add(new PlcLeggiIndirizzoTool(PlcConfigurazione, ApriLettorePlc, _clockSource));
        tutti.Add(new PlcLeggiIndirizziTool(PlcConfigurazione, ApriLettorePlc, _clockSource));
        tutti.Add(new PlcRaggiXLogicaTool(PlcConfigurazione, ApriLettorePlc, Documents, _clockSource, TagModelloPer, tia: null));
        tutti.Add(new PlcCampionaFinestraTool(PlcConfigurazione, ApriLettorePlc, _clockSource));
        // The monitor-table, address-write and CPU-command tools go through MonitorPlc, which
        // borrows controllers through ApriControllorePlc.
        tutti.Add(new PlcTabellaMonitorTool(MonitorPlc));
        tutti.Add(new PlcScriviIndirizzoTool(MonitorPlc));
        tutti.Add(new PlcComandaCpuTool(MonitorPlc));
        tutti.Add(new PlcStatoConnessioneTool(PlcConfigurazione));
        tutti.Add(new PlcWriteTagTool(Plc(projectId)));

        return new ToolRegistry(tutti);
    }

    /// <summary>
    /// Il registro degli strumenti per un progetto Siemens: i comuni, quelli di TIA Portal e
    /// di PLCSIM, e quelli che leggono dal PLC della commessa.
    /// </summary>
    private IToolRegistry ToolsSiemens(string projectId)
    {
        // Same shape as the non-Siemens path, but with the TIA, PLCSIM and S7 tools. Every
        // Tia(projectId) call returns the one cached environment, so these tools share its session
        // state.
        var tutti = new List<IToolHandler>();

        // Gli strumenti comuni a tutti i costruttori
        tutti.AddRange(StrumentiComuni());

        // Le revisioni e gli elementi di TIA Portal
        tutti.Add(new TiaListSessionsTool(Tia(projectId)));
        tutti.Add(new TiaAttachTool(Tia(projectId)));
        tutti.Add(new TiaPreparaCopiaTool(Tia(projectId)));
        tutti.Add(new TiaCreaProgettoTool(Tia(projectId)));
        tutti.Add(new TiaCercaCatalogoTool(Tia(projectId)));
        tutti.Add(new TiaStatoEngineeringTool(Tia(projectId)));
        tutti.Add(new TiaAggiungiDispositivoTool(Tia(projectId)));
        tutti.Add(new TiaInserisciModuloTool(Tia(projectId)));
        tutti.Add(new TiaDetachTool(Tia(projectId)));
        tutti.Add(new TiaListDevicesTool(Tia(projectId)));
        tutti.Add(new TiaListBlocksTool(Tia(projectId)));
        tutti.Add(new TiaTagsTool(Tia(projectId)));
        tutti.AddRange(TiaTagTool.Crea(Tia(projectId)));
        tutti.Add(new TiaHardwareTool(Tia(projectId)));
        tutti.Add(new TiaEsploraTool(Tia(projectId)));
        tutti.Add(new TiaDocumentazioneTool(Tia(projectId)));
        tutti.Add(new VerificaConsegnaEngineeringTool(Store));
        tutti.Add(new TiaCompileTool(Tia(projectId)));
        tutti.Add(new TiaHardwareCompileTool(Tia(projectId)));
        tutti.Add(new TiaExportBlockTool(Tia(projectId)));
        tutti.Add(new TiaFotografaSoftwareTool(Tia(projectId), _clockSource));
        tutti.Add(new TiaConfrontaFotografieTool());
        // With a TIA environment, the logic-chain and schema checks can also look into the project
        // itself, not only the documents and the model tags.
        tutti.Add(new AnalizzaCatenaLogicaTool(Documents, _clockSource, TagModelloPer, Tia(projectId)));
        tutti.Add(new VerificaSchemaPlcTool(Documents, _clockSource, TagModelloPer, Tia(projectId)));
        tutti.Add(new TiaSaveProjectTool(Tia(projectId)));
        tutti.Add(new TiaArchiveProjectTool(Tia(projectId)));
        tutti.Add(new TiaImportBlockTool(Tia(projectId)));
        tutti.Add(new TiaPianificaDbTool(Tia(projectId)));
        tutti.Add(new TiaPreparaCandidatoDbTool(Tia(projectId)));
        tutti.Add(new TiaAdottaCandidatoDbTool(Tia(projectId)));
        tutti.AddRange(TiaHmiTool.Crea(Tia(projectId)));
        tutti.Add(new TiaHmiReadinessTool(Tia(projectId)));
        tutti.Add(new TiaHmiCollegaCampoTool());
        tutti.Add(new PlcsimInventarioTool(env: null));
        tutti.Add(new PlcsimPreparaMemoriaTool(Tia(projectId)));
        tutti.Add(new PlcsimEseguiProvaTool(env: null));
        tutti.Add(new TiaDownloadTool(Tia(projectId)));
        tutti.Add(new PlcReadSampleTool(Plc(projectId), _clockSource));
        tutti.Add(new PlcWriteTagTool(Plc(projectId)));
        // S7StatoTool gets S7Di, so it reads the saved configuration each time it runs.
        tutti.Add(new S7StatoTool(S7Di));
        // Un solo punto d'ingresso per leggere qualunque indirizzo, qualunque sia il
        // protocollo: e' cosi' che lo raggiungono gli strumenti generici sopra, quando la
        // commessa parla con qualcosa che non e' una CPU Siemens.
        tutti.Add(new PlcLeggiIndirizzoTool(PlcConfigurazione, ApriLettorePlc, _clockSource));
        tutti.Add(new PlcLeggiIndirizziTool(PlcConfigurazione, ApriLettorePlc, _clockSource));
        tutti.Add(new PlcRaggiXLogicaTool(PlcConfigurazione, ApriLettorePlc, Documents, _clockSource, TagModelloPer, Tia(projectId)));
        tutti.Add(new PlcCampionaFinestraTool(PlcConfigurazione, ApriLettorePlc, _clockSource));
        tutti.Add(new PlcTabellaMonitorTool(MonitorPlc));
        tutti.Add(new PlcScriviIndirizzoTool(MonitorPlc));
        tutti.Add(new PlcComandaCpuTool(MonitorPlc));
        tutti.Add(new PlcStatoConnessioneTool(PlcConfigurazione));
        // Il driver reale legge da una CPU dichiarata, col lettore condiviso della commessa
        tutti.Add(new S7ReadTool(S7Di, LettoreS7, _clockSource));

        return new ToolRegistry([.. tutti]);
    }


    /// <summary>
    /// I tag del modello di commessa, resi come tag risolti del PLC.
    /// </summary>
    private IReadOnlyList<TagRisoltoPlc> TagModelloPer(string projectId) =>
        Modello.Tag(projectId).Select(t =>
            new TagRisoltoPlc(t.Nome, t.Indirizzo, t.Tipo, t.Commento, "modello commessa")).ToArray();

    /// <summary>
    /// Built anew on every call, so each registry has its own tool instances over the shared
    /// stores.
    /// </summary>
    private IReadOnlyList<IToolHandler> StrumentiComuni() =>
    [
        new SearchSourcesTool(Documents),
        new ReadDocumentTool(Documents),
        new ListDocumentsTool(Documents),
        // Il contesto: la memoria, il diario e lo stato della
        // commessa in un colpo solo
        new LeggiContestoCommessaTool(Documents, Memory, Store, Modello, Sinottico, Automazione),
        new InventarioSoftwareTool(_clockSource),
        new AnalizzaRelazioniPlcTool(),
        new ConfrontaSoftwarePlcTool(_clockSource),
        new LeggiAutomationMlTool(),
        ..StrumentiHmiMultimarca.Per(),
        // Intorno allo spazio controllato: i comandi e i permessi restano nelle procedure.
        new ListFilesTool(), new ReadFileTool(), new CopyToWorkTool(),
        new WriteWorkFileTool(), new EditWorkFileTool(), new SearchFilesTool(),
        new EseguiComandoTool(_clockSource),
        new DichiaraDispositivoTool(Modello, _clockSource),
        new ElencaDispositiviTool(Modello),
        new CreaTagTool(Modello),
        new ElencaTagTool(Modello),
        new RinominaTagTool(Modello, _clockSource),
        new EliminaTagTool(Modello),
        new RegistraSorgentePlcTool(Modello, _clockSource),
        new ElencaSorgentiPlcTool(Modello),
        ..StrumentiScada(),
        new SaveArtifactTool(_clockSource),
        new LeggiMemoriaProgettoTool(new MemoriaDelBanco(Memory, Store, Options.UserId)),
        new LeggiCicloVerificaTool(Store),
        // La memoria di Zalvoro: cercare e proporre non cambia nulla, e il premio
        // lo paga chi riusa senza pagare a sua volta. I verificati non si modificano mai
        new CercaConoscenzaTool(Conoscenza),
        new ProponiConoscenzaTool(Conoscenza),
        new EsperienzaTecnicaTool(Conoscenza),
        new ProveCorrezioneTool(Conoscenza),
        // Mai dalla fonte oggi: le correzioni che questa postazione ha
        // validato e usato, per la commessa - l'eco del «rimedio molto vicino noto»
        new CorrezioniLocaliTool(Conoscenza),
        new RegistraCorrezioneTool(Conoscenza),
        new RiscontroLezioneTool(Conoscenza),
        new RecordOpenQuestionTool(),
        new RecordProjectFactTool(Memory, _clockSource, Options.TenantId,
            new RisolutoreFonti(Documents, Store)),
        new GuidaZalvoroTool(),
        // Le skill di metodo rivedibile: l'indice si guarda sempre, il testo solo a bisogno
        new ElencaSkillTool(Skill),
        new LeggiSkillTool(Skill, (taskId, versione) =>
        {
            // Quale versione di quale skill ha guidato questo giro: traccia, non merito
            // (il premio dei verificati resta negato alle skill)
            var task = Store.GetTask(taskId);
            // The callback receives a task id and a skill version. An unknown task records
            // nothing, so reading a skill outside a task still works.
            if (task is not null)
                Store.AppendEvent(task, TaskEventKind.SkillUsata, Clock.Now, new SkillUsataPayload(versione));
        }),
    ];

    /// <summary>
    /// Il validatore delle chiamate per un progetto, costruito apposta: è lui il
    /// solo punto di passaggio verso un permesso o uno strumento, quindi ci finisce
    /// dentro anche il registro esatto di quel progetto, non uno generico.
    /// </summary>
    public EsecutoreStrumenti EsecutorePer(string projectId) =>
        new(Store, ToolsFor(projectId), Policy, Clock);

    /// <summary>
    /// The runner captures the current Provider, this project's registry and the builder profile at
    /// call time. It also gets a credit check bound to the provider name and the configured model,
    /// the grants and the gate.
    /// </summary>
    public TaskRunner RunnerFor(string projectId) => new(Store, ToolsFor(projectId), Provider, Policy, Accountant, Memory, Documents,
        new RunnerOptions(Options.Model, 16000, 2, 3, Options.UserId, Options.TenantId,
            // Il profilo del costruttore dà la voce dell'agente per la famiglia della commessa
            ProfiloDi(projectId)),
        Clock,
        // Il controllo dei crediti per il provider e il modello in uso
        new ControlloCrediti(Commercio, Provider.Name, Options.Model),
        // I permessi della commessa
        Grants,
        // E il cancello dice anche se in questo momento quel progetto si puo' toccare
        Cancello);

    /// <summary>
    /// Per la conversazione che non è del ciclo interno, chiunque ci arrivi: dice
    /// quale ciclo possiede il lavoro e cosa fare. <c>null</c> se è sua.
    /// </summary>
    public string? CicloDiUnAltro(string conversationId)
    {
        // Only two cases hand the conversation to someone else: a session whose backend is
        // ClientMcp, and a session whose engine this version does not know. Everything else,
        // including no session at all, returns null.
        var sessione = Store.SessioniAgente.Sessione(conversationId);
        if (sessione is not null && sessione.Backend == ModoBackend.ClientMcp) return MessaggioClientMcp;
        if (sessione is not null && !Enum.IsDefined(sessione.Backend)) return MessaggioMotoreSconosciuto;
        return null;
    }

    /// <summary>
    /// Un giro che parte da qui non continua il lavoro di nessun altro.
    ///
    /// Il ciclo interno non puo' riprendere a meta' il lavoro del motore dell'agente, ne' il
    /// motore quello del ciclo interno: un ciclo non prosegue un altro. Una conversazione
    /// senza sessione che ha gia' chiamato il modello o proposto strumenti e' del ciclo
    /// interno.
    /// </summary>
    public string? CicloNonCompatibile(string conversationId, ModoBackend chiamante)
    {
        // Ownership by another loop is checked first, so its message wins over the two mismatch
        // messages below.
        var altro = CicloDiUnAltro(conversationId);
        if (altro is not null) return altro;

        var sessione = Store.SessioniAgente.Sessione(conversationId);
        // The internal loop may not continue a conversation whose session belongs to the Codex
        // backend.
        if (chiamante == ModoBackend.Interno && sessione?.Backend == ModoBackend.Codex)
            return MessaggioCodex;
        if (chiamante == ModoBackend.Codex)
        {
            // The Codex caller may not continue a conversation started on the internal loop. That
            // is recognised by its session or, when there is no session, by a model call or a tool
            // proposal already in the conversation's events.
            if (sessione?.Backend == ModoBackend.Interno) return MessaggioCicloInterno;
            if (sessione is null && Store.EventsForConversation(conversationId).Any(e =>
                    e.Kind is TaskEventKind.AssistantMessage or TaskEventKind.ToolCallRequested))
                return MessaggioCicloInterno;
        }
        // A fresh conversation with no session and none of those events is open to either caller.
        return null;
    }

    public async Task<RunOutcome> RunAsync(string taskId, string projectId, CancellationToken ct)
    {
        // The gate judges the task's own project when the task exists. projectId is only a
        // fallback for an unknown task.
        var commessa = Store.GetTask(taskId)?.ProjectId ?? projectId;
        if (Cancello.Giudica(commessa) is { } rifiuto) throw new LavoroNonConsentito(rifiuto);

        // Da qui passa tutto quello che riprende o rilancia un giro del ciclo interno,
        // chiunque l'abbia chiesto: se il lavoro e' di un altro ciclo ci si ferma.
        var attivita = Store.GetTask(taskId);
        // Checked as the internal loop, so a conversation owned by an MCP client, an unknown
        // engine or the Codex backend stops here with its message.
        if (attivita is not null && CicloNonCompatibile(attivita.ConversationId, ModoBackend.Interno) is { } altro)
            throw new InvalidOperationException(altro);

        SemaphoreSlim? sem;
        // Semaphores are created lazily under _envGate, so two callers for the same task get the
        // same one.
        lock (_envGate)
            if (!this._perAttivita.TryGetValue(taskId, out sem))
                this._perAttivita[taskId] = sem = new SemaphoreSlim(1, 1);

        // Zero timeout: a second run of the same task does not queue. It returns Paused at once
        // with a message, and the cancellation token still applies to the wait.
        if (!await sem.WaitAsync(TimeSpan.Zero, ct))
            return new RunOutcome(AgentTaskStatus.Paused, StopReason.None,
                "l'attività è già in esecuzione: attendere che il giro in corso finisca", 0);
        try
        {
            // The runner is built per call, so it sees the current provider, registry and
            // settings.
            return await RunnerFor(projectId).RunAsync(taskId, ct);
        }
        finally
        {
            // Released in finally, so an exception or cancellation inside the run does not leave
            // the task locked.
            sem.Release();
        }
    }

    public IReadOnlyList<RichiestaDiAssenso> AssensiPendenti(string taskId)
    {
        // Prima di contarle, se chi doveva rispondere non c'è più
        var attivita = Store.GetTask(taskId);
        // Before listing, a paused task whose MCP client is no longer alive is closed, so its
        // requests are closed before anything is counted.
        if (attivita is not null && attivita.Status == AgentTaskStatus.Paused &&
            ConversazioneDiUnClientMcp(attivita.ConversationId) && !ClientMcpVivo(attivita.ConversationId))
            ChiudiLavoroClientMcp(attivita, ClientMcpNonPiuVivo);

        // Events and calls are read once and matched by call id.
        var eventi = Store.Events(taskId);
        // Le richieste di assenso registrate sul diario del compito
        var richiesti = eventi.Where(e => e.Kind == TaskEventKind.AuthorizationRequired)
            .Select(e => e.Payload<AuthorizationPayload>()!).ToList();
        var concesse = Concesse(eventi);
        // Le chiamate del compito: quali sono ancora in attesa, e con quali parametri
        var chiamate = Store.Calls(taskId).ToDictionary(c => c.CallId);

        // A request is pending only if its call exists, is still Requested, and no
        // AuthorizationAllowed event names it. A denied call is marked failed in the store and so
        // drops out as well.
        return richiesti
            .Where(r => chiamate.TryGetValue(r.CallId, out var c) && c.Status == "Requested")
            // Una richiesta gia' concessa non si ripropone
            .Where(r => !concesse.ContainsKey(r.CallId))
            .Select(r =>
            {
                var c = chiamate[r.CallId];
                // UsoSingolo is set for the effect classes that take a target fingerprint. The
                // perimeter description is filled in only when DescriviBottega can produce one.
                return new RichiestaDiAssenso(r.CallId, r.ToolName, r.Effect, r.TargetFingerprint, r.Reason,
                    c.Arguments, Assensi.ConImpronta(r.Effect), DescriviBottega(taskId, r.CallId));
            })
            .ToList();
    }

    private string DescriviBottega(string taskId, string callId)
    {
        // Any failure along the way, from a missing task to malformed JSON arguments, yields an
        // empty description and never blocks the listing.
        try
        {
            var attivita = Store.GetTask(taskId);
            // Projects whose perimeter is off get no description.
            if (attivita is null || !Officina.Accesa(attivita.ProjectId)) return "";
            var chiamata = Store.Calls(taskId).FirstOrDefault(c => c.CallId == callId);
            var progetto = Store.GetProject(attivita.ProjectId);
            if (chiamata is null || progetto is null) return "";
            if (!ToolsFor(attivita.ProjectId).TryGet(chiamata.ToolName, out var strumento)) return "";
            using var doc = JsonDocument.Parse(chiamata.Arguments);
            var attuali = strumento.AttributiBersaglio(progetto, doc.RootElement);
            var esito = Officina.Puo(attivita.ProjectId, strumento.Definition.Effect, attuali);
            // Only an allowed verdict that carries a scope is described.
            return esito is { Si: true, Ambito: not null } ? esito.Ambito.Descrivi() : "";
        }
        catch
        {
            return ""; // la descrizione decora il consenso, non lo serve: mai al posto della chiamata
        }
    }

    public (AuthorizationGrant? Grant, string Motivo) ConcediBottega(AgentTask attivita, string callId,
        string? concessoDa)
    {
        // Holding _decisioni across the check and the diary write means a second channel answering
        // right after finds the AuthorizationAllowed event and gets RichiestaGiaConcessa.
        lock (_decisioni)
        {
        var esito = ConcediBottegaSenzaSerratura(attivita, callId, concessoDa);
        // Il permesso si registra sul diario dentro la stessa decisione: un secondo canale
        // che risponde subito dopo lo trova gia' concesso
        if (esito.Grant is not null) RegistraAssenso(attivita, callId, esito.Grant, concessoDa);
        return esito;
        }
    }

    private (AuthorizationGrant? Grant, string Motivo) ConcediBottegaSenzaSerratura(AgentTask attivita, string callId,
        string? concessoDa)
    {
        // The caller must hold _decisioni. The call must still be Requested and not yet allowed;
        // both facts are read from the store, not from the caller's task object.
        var chiamata = Store.Calls(attivita.TaskId).FirstOrDefault(c => c.CallId == callId);
        if (chiamata is null || chiamata.Status != "Requested")
            return (null, "quella chiamata non è in attesa di assenso");
        if (Concesse(Store.Events(attivita.TaskId)).ContainsKey(callId))
            return (null, RichiestaGiaConcessa);
        var progetto = Store.GetProject(attivita.ProjectId);
        if (progetto is null) return (null, "commessa inesistente");
        // The tool is looked up in a freshly built registry for the project. A tool name that
        // registry does not offer refuses the grant.
        if (!ToolsFor(attivita.ProjectId).TryGet(chiamata.ToolName, out var strumento))
            return (null, $"strumento «{chiamata.ToolName}» non disponibile su questa commessa");

        IReadOnlyDictionary<string, string> attuali;
        // Target attributes come from the tool's own reading of the stored arguments. Any
        // exception, including malformed JSON, becomes a refusal that carries the exception
        // message.
        try { using var doc = JsonDocument.Parse(chiamata.Arguments); attuali = strumento.AttributiBersaglio(progetto, doc.RootElement); }
        catch (Exception e) { return (null, "non si è potuto stabilire su che cosa scrive questa chiamata: " + e.Message); }
        var esito = Officina.Puo(attivita.ProjectId, strumento.Definition.Effect, attuali);
        // The perimeter must say yes and return a scope. A refusal, or a yes without a scope,
        // returns the perimeter's reason.
        if (!esito.Si || esito.Ambito is null) return (null, esito.Perche);

        // Il permesso vale per l'ambito della bottega, otto ore, senza impronta del bersaglio.
        var grant = Grants.Add(new AuthorizationGrant(Guid.NewGuid().ToString("n"), attivita.ProjectId,
            strumento.Definition.Effect, null, false, false,
            string.IsNullOrWhiteSpace(concessoDa) ? Options.UserId : concessoDa,
            Clock.Now, Clock.Now.AddMinutes(480), null, esito.Ambito));
        // The grant just added runs for 480 minutes, eight hours from Clock.Now. It has no target
        // fingerprint, carries the perimeter's scope, and is credited to the given grantor or,
        // when that is blank, to Options.UserId.
        return (grant, "");
    }

    /// <summary>
    /// Concede per richiesta, non per attivita': il permesso vale per la chiamata in attesa,
    /// con l'impronta del suo bersaglio dove serve.
    /// </summary>
    public (AuthorizationGrant? Grant, string Motivo) ConcediPerRichiesta(AgentTask attivita, string callId,
        string? concessoDa)
    {
        lock (_decisioni)
        {
        // Same checks as the perimeter path. The grant is for the call's effect class and, where
        // that class takes one, for this call's exact target fingerprint; Concedi validates that
        // pairing.
        var chiamata = Store.Calls(attivita.TaskId).FirstOrDefault(c => c.CallId == callId);
        if (chiamata is null || chiamata.Status != "Requested")
            return (null, "quella chiamata non è in attesa di assenso");
        if (Concesse(Store.Events(attivita.TaskId)).ContainsKey(callId))
            return (null, RichiestaGiaConcessa);

        var grant = Concedi(attivita.ProjectId, chiamata.Effect,
            Assensi.ConImpronta(chiamata.Effect) ? chiamata.Fingerprint : null, concessoDa);
        // Recorded inside the same lock, as in ConcediBottega, so the answer and its diary entry
        // cannot be separated by another channel.
        RegistraAssenso(attivita, callId, grant, concessoDa);
        return (grant, "");
        }
    }

    // Il si' sul diario: l'evento di assenso con il permesso emesso e chi l'ha dato
    private void RegistraAssenso(AgentTask attivita, string callId, AuthorizationGrant permesso, string? concessoDa)
    {
        // First rather than FirstOrDefault: callers have just confirmed that the call exists.
        var chiamata = Store.Calls(attivita.TaskId).First(c => c.CallId == callId);
        // A blank grantor is recorded as Options.UserId, the same default used when the grant
        // itself was issued.
        var chi = string.IsNullOrWhiteSpace(concessoDa) ? Options.UserId : concessoDa;
        Store.AppendEvent(attivita, TaskEventKind.AuthorizationGranted, Clock.Now,
            new AuthorizationPayload(callId, chiamata.ToolName, chiamata.Effect, chiamata.Fingerprint,
                $"concesso da {chi}", permesso.GrantId, chi));
    }

    private static Dictionary<string, string> Concesse(IEnumerable<TaskEvent> eventi)
    {
        // Maps each call id to the grant id of its AuthorizationAllowed event. A later event for
        // the same call overwrites an earlier one, and events whose payload cannot be read are
        // skipped.
        var m = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var e in eventi)
            if (e.Kind == TaskEventKind.AuthorizationGranted && e.Payload<AuthorizationPayload>() is { } p)
                m[p.CallId] = p.GrantId;
        return m;
    }

    /// <summary>
    /// Emette un permesso per una classe d'effetto su un progetto: con l'impronta esatta del
    /// bersaglio dove la classe la richiede, con scadenza e ambito facoltativi.
    /// </summary>
    public AuthorizationGrant Concedi(string projectId, EffectClass classe, string? impronta, string? concessoDa,
        int? scadeTraMinuti = null, AmbitoPermesso? ambito = null)
    {
        // The fingerprint must be present exactly when the effect class requires one, and absent
        // otherwise. Either mismatch throws ArgumentException before anything is stored.
        if (Assensi.ConImpronta(classe) && string.IsNullOrWhiteSpace(impronta))
            throw new ArgumentException($"Per {Assensi.Nome(classe)} serve l'impronta esatta del bersaglio.");
        if (!Assensi.ConImpronta(classe) && !string.IsNullOrWhiteSpace(impronta))
            throw new ArgumentException("L'impronta si usa solo per le operazioni fisiche e per le scritture nel progetto.");
        // Nessun ambito di permesso puo' comprendere un trasferimento verso la CPU
        if (ambito is not null && ComprendeUnTrasferimento(ambito, () => ToolsFor(projectId)))
            throw new ArgumentException("Nessun permesso puo' comprendere un trasferimento verso una CPU: " +
                "quell'operazione non esiste in Zalvoro, in nessuna modalita'.");

        // Expiry is optional: without scadeTraMinuti the grant has no end time. With it, the
        // minutes are clamped to 1..43200, so 0 becomes one minute and 100000 becomes 43200
        // minutes, which is thirty days.
        var grant = new AuthorizationGrant(
            Guid.NewGuid().ToString("n"), projectId, classe,
            Assensi.ConImpronta(classe) ? impronta : null,
            Assensi.ConImpronta(classe), false,
            string.IsNullOrWhiteSpace(concessoDa) ? Options.UserId : concessoDa,
            Clock.Now,
            scadeTraMinuti is { } m ? Clock.Now.AddMinutes(Math.Clamp(m, 1, 43200)) : null,
            null, ambito);
        // Returns whatever the grant store returns from Add.
        return Grants.Add(grant);
    }

    /// <summary>
    /// Se un ambito di permesso comprende un trasferimento verso il PLC: per il nome
    /// dell'operazione, o perche' lo strumento che la porta si dichiara tale.
    /// </summary>
    public static bool ComprendeUnTrasferimento(AmbitoPermesso ambito, Func<IToolRegistry> strumenti)
    {
        // An empty list of allowed operations never counts as a transfer. Otherwise a name
        // containing 'scarica' or 'download' in any letter case is enough; for example
        // 'Download_Blocco' matches before the registry is even consulted.
        if (ambito.Ammesse.Count == 0) return false;   // nessun comando dichiarato non e' una premessa
        // Le parole che lo dicono da sole - poco, ma e' la difesa piu' a buon mercato che abbiamo:
        // un'operazione costruita apposta per il verso del trasferimento se lo porta nel nome
        if (ambito.Ammesse.Any(o => o.Contains("scarica", StringComparison.OrdinalIgnoreCase)
                                 || o.Contains("download", StringComparison.OrdinalIgnoreCase))) return true;

        // Il resto lo decide la tabella comandi, non un elenco scritto a mano qui: un'altra
        // primitiva del trasferimento aggiunta domani verrebbe presa lo stesso
        return TryStrumenti(strumenti) is { } r && ambito.Ammesse.Any(o =>
            r.TryGet(o, out var h) && h is ITrasferimentoVersoIlPlc);
    }

    /// <summary>
    /// Any exception while building the registry yields null. ComprendeUnTrasferimento then decides
    /// on the operation names alone.
    /// </summary>
    private static IToolRegistry? TryStrumenti(Func<IToolRegistry> f) { try { return f(); } catch { return null; } }

    /// <summary>
    /// Il no del tecnico su una richiesta emessa.
    ///
    /// Chiude la chiamata a Requested → Failed e registra AuthorizationDenied; la prossima
    /// iterazione dell'agente vede l'errore e si regola da sé. Una chiamata già servita o
    /// già negata non si nega di nuovo: `false`.
    /// </summary>
    public bool Nega(AgentTask task, string callId, string? motivo, string? negataDa = null)
    {
        // Shares _decisioni with the grant paths, so a request cannot be both denied and granted.
        // A call already out of Requested, or already allowed, returns false and writes nothing.
        lock (_decisioni)
        {
        var chiamata = Store.Calls(task.TaskId).FirstOrDefault(c => c.CallId == callId);
        if (chiamata is null || chiamata.Status != "Requested") return false;
        if (Concesse(Store.Events(task.TaskId)).ContainsKey(callId)) return false;

        // A blank reason becomes 'negata dall'utente'. The same text goes into the denial event
        // and into the failed call.
        var perche = string.IsNullOrWhiteSpace(motivo) ? "negata dall'utente" : motivo;
        Store.AppendEvent(task, TaskEventKind.AuthorizationDenied, Clock.Now,
            new AuthorizationPayload(callId, chiamata.ToolName, chiamata.Effect, chiamata.Fingerprint,
                perche, null, string.IsNullOrWhiteSpace(negataDa) ? Options.UserId : negataDa));
        // Marking the call failed takes it out of Requested, so AssensiPendenti no longer lists it
        // and a later grant attempt is refused.
        Store.MarkCallFailed(callId, perche, Clock.Now);
        return true;
        }
    }

    public bool ConversazioneDiUnClientMcp(string conversationId)
    {
        // True only for a session whose backend is ClientMcp. A conversation without a session is
        // not an MCP one.
        var s = Store.SessioniAgente.Sessione(conversationId);
        return s is not null && s.Backend == ModoBackend.ClientMcp;
    }

    private string CartellaPresenze => Path.Combine(Options.DataRoot, "mcp");

    private string FilePresenza(string sessione)
    {
        // The session id becomes a file name, so only ASCII letters, digits, '-' and '_' are
        // accepted. An empty id, or any other character such as a dot or a path separator, throws,
        // which keeps the file inside the mcp folder.
        if (sessione.Length == 0 || sessione.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '_'))
            throw new ArgumentException($"Sessione non valida: «{sessione}».");
        return Path.Combine(CartellaPresenze, sessione + ".vivo");
    }

    /// <summary>
    /// Il «zalvoro mcp» di questo lavoro, mentre respira - tenendo il file aperto in
    /// <see cref="FileOptions.DeleteOnClose"/>. Il file c'e' ed e' bloccato finche' il
    /// processo lo tiene aperto: cosi' si distingue un server acceso da uno chiuso.
    /// </summary>
    public IDisposable PresenzaClientMcp(string sessione)
    {
        // The stream is opened with FileShare.None and DeleteOnClose. While it lives no one else
        // can open the file, and disposing it removes the file; ClientMcpVivo relies on exactly
        // this.
        Directory.CreateDirectory(CartellaPresenze);
        return new FileStream(FilePresenza(sessione), FileMode.Create, FileAccess.ReadWrite,
            FileShare.None, 1, FileOptions.DeleteOnClose);
    }

    /// <summary>
    /// Chi ascolta ancora gli assensi di questo lavoro di Claude Code, se è della
    /// famiglia <c>zalvoro mcp</c>. Senza, ogni richiesta scritta avrebbe due operatori
    /// davanti e nessuno dietro: la conversazione chiusa della disciplina 6.3.10.
    /// </summary>
    public bool ClientMcpVivo(string conversationId)
    {
        // False for no session, for a non-MCP session, and for a stored session id that
        // FilePresenza rejects.
        var s = Store.SessioniAgente.Sessione(conversationId);
        if (s is null || s.Backend != ModoBackend.ClientMcp) return false;
        string file;
        try { file = FilePresenza(s.Sessione); }
        catch (ArgumentException) { return false; }   // un valore sporco in database non scrive fuori cartella
        // A missing file means no server holds it. Otherwise the probe opens it exclusively.
        // Success means nobody holds it: the file is closed at once and the answer is false. An
        // IOException means the holder's lock is still there, so the answer is true. A file
        // vanishing mid-probe or an access refusal gives false.
        if (!File.Exists(file)) return false;

        // La prova e' aprirlo: e' l'unica cosa che dice da sola se ci sta ancora qualcuno
        // dietro - un pid letto vorrebbe dire un processo della stessa macchina, e oggi e'
        // un processo peer su stdin/stdout
        try { using var _ = new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None); return false; }
        catch (FileNotFoundException) { return false; }   // s'e' chiuso proprio nel momento della prova
        catch (IOException) { return true; }              // tenuto aperto: sta respirando
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Chiude un lavoro di Claude Code in pausa cui non risponde più nessuno: chiude le
    /// richieste, revoca i permessi non usati e registra perche'. Non fa nulla se il lavoro
    /// non è in pausa.
    /// </summary>
    public void ChiudiLavoroClientMcp(AgentTask attivita, string perche)
    {
        // Runs under _decisioni, so it cannot interleave with a grant or a denial on the same
        // requests.
        lock (_decisioni)
        {
        // Dalla riga salvata, non dal valore ricevuto
        var v = Store.GetTask(attivita.TaskId) ?? attivita;
        // The saved row decides. If the task has already left Paused, nothing happens, even when
        // the caller's object still says Paused.
        if (v.Status != AgentTaskStatus.Paused) return;

        // Via i permessi non usati e le chiamate senza esito, le une e le altre con l'esito
        // che le spetta.
        var igiene = Zalvoro.V2.Engine.IgieneDiRipresa.Applica(
            Store, Grants, Clock, v, true, true);
        // The hygiene pass runs with both flags on. It revokes unused single-use grants, closes
        // pending requests and reports calls interrupted with an unknown outcome; its counts go
        // into the detail text.
        var revocati = igiene.Revocati;
        var dettaglio = $"{perche}. Richieste di assenso chiuse: {igiene.Superate}. " +
                        $"Permessi a uso singolo non usati e revocati: {revocati}. " +
        $"Chiamate interrotte a esito ignoto: {igiene.Interrotte.Count}.";

        // Se l'igiene ha trovato qualcosa da fermare il lavoro fallisce, e il motivo si
        // aggiunge al dettaglio; altrimenti si chiude per il client fermo.
        var stato = igiene.Fermo is not null ? AgentTaskStatus.Failed : AgentTaskStatus.Cancelled;
        // If hygiene reports something that stops the work, the task ends Failed with
        // EsitoDaVerificare and that reason appended. Otherwise it ends Cancelled with
        // ClientFermo.
        var motivo = igiene.Fermo is not null ? StopReason.IndeterminatePhysicalOperation : StopReason.Cancelled;
        if (igiene.Fermo is not null) dettaglio += " " + igiene.Fermo;

        // The record copy carries the new status, stop reason and detail. It is saved first and
        // then logged as TaskStopped with the same values.
        var scollegata = v with { Status = stato, Stop = motivo,
            StopDetail = dettaglio, UpdatedAt = Clock.Now };
        Store.SaveTaskState(scollegata);
        Store.AppendEvent(scollegata, TaskEventKind.TaskStopped, Clock.Now,
            new TaskStoppedPayload(stato, motivo, dettaglio));
        }
    }

    /// <summary>
    /// Le stesse operazioni che <see cref="ChiudiLavoroClientMcp"/> fa sul lavoro - senza
    /// fermarlo: e' per quando il lavoro prosegue.
    /// </summary>
    public Zalvoro.V2.Engine.IgieneDiRipresa.Esito IgieneDiRipresaPer(AgentTask attivita, bool chiudiLeRichieste)
    {
        // Same lock and same hygiene as ChiudiLavoroClientMcp, but with the last flag off and no
        // status change. The caller chooses whether pending requests are closed.
        lock (_decisioni)
        {
        return Zalvoro.V2.Engine.IgieneDiRipresa.Applica(
            Store, Grants, Clock, Store.GetTask(attivita.TaskId) ?? attivita, chiudiLeRichieste, false);
        }
    }

    /// <summary>
    /// Chiude i lavori in pausa delle conversazioni MCP di un progetto il cui server non e'
    /// piu' acceso; restituisce quanti ne ha chiusi.
    /// </summary>
    public int ChiudiLavoriClientMcpFermi(string projectId)
    {
        // Counts tasks, not conversations: a dead MCP conversation with three paused tasks adds
        // three.
        var n = 0;
        foreach (var conv in Store.ListConversations(projectId))
        {
            // Conversations that are not MCP, or whose server is still alive, are skipped.
            if (!ConversazioneDiUnClientMcp(conv.ConversationId) || ClientMcpVivo(conv.ConversationId)) continue;
            foreach (var attivita in Store.ListTasks(conv.ConversationId).Where(t => t.Status == AgentTaskStatus.Paused))
            {
                ChiudiLavoroClientMcp(attivita, ClientMcpNonPiuVivo);
                n++;
            }
        }
        return n;
    }

    // ------------------------------------------------------------------
    // Il commercio
    // ------------------------------------------------------------------

    /// <summary>Le sessioni di pagamento di Stripe</summary>
    public PagamentiStripe Pagamenti { get; }

    /// <summary>
    /// Apre una sessione di pagamento da Stripe - mai prima dell'atto d'acquisto.
    /// L'imposta si legge prima di chiedere la carta: se non si puo'
    /// applicare la vendita si ferma qui, non dopo l'incasso.
    /// </summary>
    public async Task<SessionePagamento> AvviaRicaricaAsync(string pacchettoId, Conto conto,
                                                            string urlRiuscita, string urlAnnullo,
                                                            Func<HttpClient> http,
                                                            CancellationToken ct = default)
    {
        // An unknown package id throws, listing the available ids.
        var pacchetto = Pacchetti.PerId(pacchettoId)
            ?? throw new ArgumentException($"Pacchetto «{pacchettoId}» sconosciuto. Disponibili: {string.Join(", ", Pacchetti.Tutti.Select(p => p.Id))}.");

        // Chi non puo' comprare lo sa prima di aprire una sessione
        if (Commercio.PercheNonSiVende(conto.ContoId, "ricaricare i crediti") is { } rifiuto)
            throw new VenditaNonAmmessaException(rifiuto);

        // Il prezzo del pacchetto per questo cliente, con l'imposta del suo paese: il totale
        // sulla carta e la fattura descrivono la stessa cifra.
        var prezzo  = Commercio.Prezzo(pacchetto, Commercio.ClienteDi(conto.ContoId));
        // The price for this account's customer carries the total in cents, the taxable amount and
        // the VAT. The session below is built from the same object, so the card total and the
        // invoice line come from one calculation.
        var imposta = prezzo.Iva;
        // The sale continues only if the tax can be applied automatically. Otherwise the refusal
        // uses the tax's own reason, or a default message when it has none. A missing Stripe key
        // is passed on as an empty string.
        if (!imposta.Automatica)
            throw new ArgumentException(imposta.Motivo
                ?? "La fattura di questa ricarica non può essere emessa.");

        // La stessa fonte scrive la riga sulla fattura e somma il totale
        return await new Stripe(http(), Options.ChiaveStripe ?? "",
                                Options.IndirizzoStripe ?? Stripe.BaseUrlPredefinito)
            .CreaSessioneAsync(pacchetto, prezzo.CentesimiTotale, prezzo.Imponibile, conto.ContoId, conto.Email,
                               urlRiuscita, urlAnnullo, ct);
    }

    /// <summary>
    /// Avviso di Stripe: si verifica la firma e si elabora. Un avviso non firmato da noi si
    /// rifiuta senza accreditare.
    /// </summary>
    public (bool Accettato, string Esito) AccreditaAvvisoStripe(string corpo, string? intestazioneFirma)
    {
        // Firma verificata sul corpo grezzo, prima di leggerne una parola: JSON deserializzato
        // e di nuovo serializzato non e' la stessa sequenza di byte, e Stripe lo sa
        if (!FirmaStripe.Verifica(corpo, intestazioneFirma, Options.SegretoWebhookStripe, Clock.Now, out var problema))
            return (false, problema);
        // The body is parsed only after the signature check has passed. The root element is cloned
        // so it outlives the JsonDocument disposed at the end of this block.
        try
        {
            using var doc = JsonDocument.Parse(corpo);
            // Blocks until the asynchronous processing finishes, then returns its accepted flag
            // and text.
            var esito = Pagamenti.ElaboraAsync(doc.RootElement.Clone(), "avviso", null).GetAwaiter().GetResult();
            return (esito.Accettato, esito.Esito);
        }
        catch (JsonException)
        {
            // Only JSON errors become a refusal here. Other exceptions from processing propagate
            // to the caller.
            return (false, "Avviso illeggibile: non è JSON valido.");
        }
    }

    public Project CreateProject(string name, string customer, string revision, bool legaLaProva = false,
                                 string? costruttore = null)
    {
        // Il costruttore su cui si apre la commessa: con un nome che il registro non ha, non
        // si crea nulla.
        var profilo = Profili.Di(costruttore) ?? throw new ArgumentException(
            $"Costruttore «{costruttore}» sconosciuto. Conosciuti: " +
            string.Join(", ", Profili.Tutti.Select(x => x.Id)) + ".");

        // Lo slug del nome piu' un suffisso casuale: l'id e' anche il nome della cartella
        var id = Slug(name) + "-" + Guid.NewGuid().ToString("n")[..6];
        // The id is the name's slug plus the first six hex digits of a new Guid, so 'Forno Nord'
        // becomes 'forno-nord-' followed by six hex digits. It is also the project folder name
        // under ProjectsRoot.
        var path = Path.Combine(Options.ProjectsRoot, id);
        // The builder stored is the profile's id, not the text the caller passed. The two empty
        // strings are passed as they are.
        var project = new Project(id, Options.TenantId, name, customer, revision, path, Clock.Now, "", "", profilo.Id);

        // Il cancello crea la commessa, legata alla prova se richiesto
        Cancello.CreaProgetto(project, legaLaProva);
        // Creation goes through the gate, which binds the project to the trial when legaLaProva is
        // set.
        return project;
    }

    /// <summary>
    /// Crea la commessa e poi la lega attraverso il cancello. Restituisce il motivo del
    /// rifiuto, se uno c'è; altrimenti una stringa vuota.
    /// </summary>
    public async Task<(Project Project, string? Rifiuto)> CreaProgettoAsync(string name, string customer,
                                                                             string revision, bool legaLaProva,
                                                                             CancellationToken ct,
                                                                             string? costruttore = null)
    {
        // The project is created first and kept even if binding is refused. A refusal comes back
        // as text alongside the project.
        var p = CreateProject(name, customer, revision, legaLaProva, costruttore);
        try
        {
            await Cancello.LegaDopoLaCreazioneAsync(p.ProjectId, ct);
            return (p, "");
        }
        catch (LavoroNonConsentito rifiuto)
        {
            return (p, rifiuto.Message);
        }
    }

    /// <summary>
    /// Lowercases, turns every character that is not a letter or digit into '-', trims dashes at
    /// both ends, then replaces '--' pairs with one dash. For example 'Pompa 2!' becomes 'pompa-2-'
    /// and then 'pompa-2'.
    /// </summary>
    private static string Slug(string s) =>
        new string(s.ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray())
            .Trim('-').Replace("--", "-");

    public void Dispose()
    {
        // Environment resources are released under _envGate. The try/finally makes sure the
        // monitor, S7 drivers, shared readers and engineering environments are released even if
        // disposing a TIA environment throws.
        lock (_envGate)
        {
            // Anche il monitor va chiuso: altrimenti il thread di fondo resta vivo coi suoi
            // ambienti e il suo driver S7
        try
        {
            // Entries are removed one by one from a snapshot, so those already disposed are gone
            // from the dictionary if a later Dispose throws.
            foreach (var (projectId, env) in this._tia.ToArray()) { (env as IDisposable)?.Dispose(); this._tia.Remove(projectId); }
        }
        finally
        {
            // The monitor goes first in the finally block, before the shared readers it may still
            // be borrowing.
            try { MonitorPlc.Dispose(); } catch { /* la pulizia non deve impedire le altre */ }
            foreach (var d in _driverS7.Values) { try { d.Dispose(); } catch { } }
            _driverS7.Clear();
            // Closing the readers retires them. A reader with loans still out disposes its driver
            // when the last loan returns.
            ChiudiLettoriPlc();
            foreach (var env in this._engineering.Values)
                try { (env as IDisposable)?.Dispose(); } catch { }
            this._engineering.Clear();
        }
        }
        // The gate, the knowledge store and finally Store, on which the others were built, are
        // disposed outside the lock.
        Cancello.Dispose();
        Conoscenza.Dispose();
        Store.Dispose();
    }

    /// <summary>
    /// La connessione PLC di un progetto, dal database.
    /// </summary>
    public ConfigurazionePlc? PlcConfigurazione(string projectId) => Store.InLettura(cn =>
    {
        // Reads the one row for the project. No row, or a value that is not a string, gives null;
        // otherwise the stored JSON is deserialized.
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT configurazione_json FROM project_plc_connection WHERE project_id=$p";
        cmd.Parameters.AddWithValue("$p", projectId);
        return cmd.ExecuteScalar() is not string json
            ? null
            : JsonSerializer.Deserialize<ConfigurazionePlc>(json);
    });

    /// <summary>
    /// Dichiara il PLC di una commessa. Uno solo per commessa - un nuovo indirizzamento lo
    /// sostituisce, e il precedente non resta in vigore. Quando cambia, si chiude anche il
    /// lettore aperto, che serviva la destinazione di prima.
    /// </summary>
    public ConfigurazionePlc DichiaraPlc(string projectId, ConfigurazionePlc configurazione, string? costruttore = null)
    {
        // Validated first through Controllata, and the project must exist. The validated copy is
        // what gets stored and returned.
        var c = configurazione.Controllata();
        if (Store.GetProject(projectId) is null) throw new ArgumentException("Commessa inesistente.");
        // Held across the builder change, the upsert and the invalidation. ImpostaCostruttore
        // takes the same lock again, which the same thread may do.
        lock (_envGate)
        {
        // La famiglia la dichiara chi ha in mano la commessa, nella stessa mossa: altrimenti
        // una commessa che cambia protocollo resterebbe registrata sotto il costruttore di prima.
        if (costruttore is not null) ImpostaCostruttore(projectId, costruttore);

        // The previous configuration is read before the upsert so its fingerprint can be compared
        // afterwards.
        var precedente = PlcConfigurazione(projectId);
        Store.InTransazione((cn, tx) =>
        {
            using var cmd = cn.CreateCommand();
            cmd.Transaction = tx;
            // Inserts, or overwrites the JSON when the project already has a row, which keeps one
            // configuration per project.
            cmd.CommandText = "INSERT INTO project_plc_connection(project_id,configurazione_json) VALUES($p,$j) "
                + "ON CONFLICT(project_id) DO UPDATE SET configurazione_json=$j";
            cmd.Parameters.AddWithValue("$p", projectId);
            cmd.Parameters.AddWithValue("$j", JsonSerializer.Serialize(c));
            return cmd.ExecuteNonQuery();
        });

        // Invalidates only when the fingerprint changed, so redeclaring an identical target keeps
        // readers, monitor state and grants. On a first declaration the previous value is null,
        // null differs from the new fingerprint, and invalidation runs.
        if (precedente?.Impronta != c.Impronta) InvalidaConnessionePlc(projectId);
        return c;
        }
    }

    /// <summary>Il PLC di una commessa va via: la riga salvata e quel che ne dipendeva in memoria</summary>
    public void RimuoviPlc(string projectId)
    {
        lock (_envGate)
        {
            // The delete runs even when no row exists, and the in-memory side is invalidated
            // either way.
            Store.InTransazione((cn, tx) =>
            {
                using var cmd = cn.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = "DELETE FROM project_plc_connection WHERE project_id=$p";
                cmd.Parameters.AddWithValue("$p", projectId);
                return cmd.ExecuteNonQuery();
            });
            InvalidaConnessionePlc(projectId);
        }
    }

    /// <summary>Il PKI OPC UA condiviso dalla postazione - sta sotto la radice come il resto</summary>
    public CertificatiOpcUa CertificatiOpcUa =>
        new(Path.Combine(Options.DataRoot, "pki-opcua"));

    /// <summary>
    /// Le password OPC UA per commessa e utente, in memoria. Su Windows si tengono anche su
    /// disco, cifrate con DPAPI per l'utente corrente.
    /// </summary>
    private readonly Dictionary<(string ProjectId, string Utente), string> _passwordOpcUaInMemoria = [];
    public void ImpostaCredenzialeOpcUa(string projectId, string utente, string password)
    {
        // Project and user must be non-blank. The user is trimmed, so ' op ' and 'op' are the same
        // entry.
        if (string.IsNullOrWhiteSpace(projectId)) throw new ArgumentException("Progetto obbligatorio.", nameof(projectId));
        if (string.IsNullOrWhiteSpace(utente)) throw new ArgumentException("Nome utente OPC UA obbligatorio.", nameof(utente));
        var voce = utente.Trim();
        lock (_envGate)
        {
            // A null or empty password removes the credential from memory and from disk. Any other
            // value replaces both copies.
            if (string.IsNullOrEmpty(password)) {
                _passwordOpcUaInMemoria.Remove((projectId, voce));
                // Anche la copia cifrata su disco va via con lei
                CancellaCredenzialeOpcUaSuDisco(projectId, voce);
            }
            else {
                _passwordOpcUaInMemoria[(projectId, voce)] = password;
                SalvaCredenzialeOpcUaSuDisco(projectId, voce, password);
            }
            // The shared reader is closed so the next loan reconnects with the new credential.
            ChiudiLettorePlcCondiviso(projectId);
        }
    }

    /// <summary>
    /// A blank user gives false. Otherwise the trimmed user is looked up in memory and then on
    /// disk.
    /// </summary>
    public bool HaCredenzialeOpcUa(string projectId, string utente)
        => !string.IsNullOrWhiteSpace(utente) && LeggiCredenzialeOpcUa(projectId, utente.Trim()) is not null;

    /// <summary>La credenziale OPC UA: prima dalla memoria, poi dal file DPAPI su Windows.</summary>
    private CredenzialeOpcUa? LeggiCredenzialeOpcUa(string projectId, string utente)
    {
        // Memory is checked first, under _envGate. The disk fallback runs outside the lock and
        // only on Windows.
        lock (_envGate)
        {
            if (_passwordOpcUaInMemoria.TryGetValue((projectId, utente), out var password))
                return new CredenzialeOpcUa(utente, password);
        }
        if (!OperatingSystem.IsWindows()) return null;

        var file = PercorsoCredenzialeOpcUa(projectId, utente);
        // No file means no credential. A file that cannot be read or decrypted also yields null,
        // through the catch below.
        if (!File.Exists(file)) return null;
        try
        {
            // The context bytes are DPAPI's extra entropy, binding the ciphertext to this project
            // and user. CurrentUser scope means only the same Windows user can decrypt it.
            var chiaro = ProtectedData.Unprotect(File.ReadAllBytes(file), ContestoDpapiOpcUa(projectId, utente),
                DataProtectionScope.CurrentUser);
            return new CredenzialeOpcUa(utente, Encoding.UTF8.GetString(chiaro));
        }
        catch
        {
            return null;
        }
    }

    private void SalvaCredenzialeOpcUaSuDisco(string projectId, string utente, string password)
    {
        // Nothing is written off Windows. Any error while writing leaves only the in-memory copy.
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            var file = PercorsoCredenzialeOpcUa(projectId, utente);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            var cifrato = ProtectedData.Protect(Encoding.UTF8.GetBytes(password), ContestoDpapiOpcUa(projectId, utente),
                DataProtectionScope.CurrentUser);
            File.WriteAllBytes(file, cifrato);
        }
        catch { /* resta la copia in memoria */ }
    }

    private void CancellaCredenzialeOpcUaSuDisco(string projectId, string utente)
    {
        // Deletion runs on every platform, and its errors are ignored.
        var file = PercorsoCredenzialeOpcUa(projectId, utente);
        try
        {
            if (File.Exists(file)) File.Delete(file);
        }
        catch { }
    }

    /// <summary>
    /// The file name is a fingerprint computed from both the project id and the user, so each pair
    /// has its own file.
    /// </summary>
    private string PercorsoCredenzialeOpcUa(string projectId, string utente) =>
        Path.Combine(Options.DataRoot, "pki-opcua", "credenziali", Fingerprint.Of(new[] { projectId, utente }) + ".dpapi");

    /// <summary>
    /// Used as the entropy for both Protect and Unprotect, so both sides must build it from the
    /// same project and user.
    /// </summary>
    private static byte[] ContestoDpapiOpcUa(string projectId, string utente) =>
        Encoding.UTF8.GetBytes("Zalvoro.V2.OpcUa.Credenziale.v1:" + projectId + ":" + utente);

    /// <summary>
    /// La connessione PLC di una commessa e' cambiata: si scarta quel che serviva la
    /// destinazione di prima - monitor, driver S7, lettore condiviso - e si revocano i
    /// consensi riferiti a lei.
    /// </summary>
    private void InvalidaConnessionePlc(string id)
    {
        // Called under _envGate by DichiaraPlc and RimuoviPlc. A failure inside the monitor does
        // not stop the remaining steps.
        try { MonitorPlc?.InvalidaProgetto(id); } catch { }
        _s7.Remove(id);
        if (_driverS7.Remove(id, out var driver)) driver.Dispose();
        ChiudiLettorePlcCondiviso(id);
        // Only ReadProcess and PhysicalOperation grants that are usable now are revoked. Grants of
        // other effect classes stay in force.
        foreach (var g in Grants.ForProject(id).Where(g =>
                     g.Effect is EffectClass.RuntimeRead or EffectClass.PhysicalOperation && g.IsUsable(Clock.Now)))
            Grants.Revoke(g.GrantId, "Connessione PLC cambiata: consenso riferito alla destinazione precedente.");
    }

    /// <summary>
    /// Chiude il lettore condiviso di una commessa, se c'e': la sua connessione non vale piu'.
    /// </summary>
    private void ChiudiLettorePlcCondiviso(string id)
    {
        // Removed from the dictionary first. Loans already out keep working until they are
        // returned, and then the driver is disposed.
        if (_lettoriPlc.Remove(id, out var lettore)) lettore.ChiudiDefinitivamente();
    }

    /// <summary>Chiude tutti i lettori condivisi della postazione.</summary>
    private void ChiudiLettoriPlc()
    {
        foreach (var l in _lettoriPlc.Values) l.ChiudiDefinitivamente();
        _lettoriPlc.Clear();
    }

    /// <summary>
    /// Un prestito del lettore PLC della commessa, tenuto in vita tra una richiesta e quella
    /// dopo: chi lo usa lo rilascia con Dispose.
    /// </summary>
    public IPlcReader ApriLettorePlc(string projectId,
                                     ConfigurazionePlc attesa)
        => AcquisisciPrestitoPlc(projectId, attesa, controllore: false);

    /// <summary>
    /// The cast holds because AcquisisciPrestitoPlc returns a controller loan whenever controllore
    /// is true.
    /// </summary>
    public IPlcController ApriControllorePlc(string projectId, ConfigurazionePlc attesa)
        => (IPlcController)AcquisisciPrestitoPlc(projectId, attesa, controllore: true);

    private IPlcReader AcquisisciPrestitoPlc(string projectId, ConfigurazionePlc attesa,
                                             bool controllore)
    {
        // The caller's expected configuration must still be the saved one, compared by
        // fingerprint. Otherwise the caller has to read the configuration and the authorization
        // again.
        if (PlcConfigurazione(projectId)?.Impronta != attesa.Impronta)
            throw new InvalidOperationException("La connessione PLC è cambiata: rileggi configurazione e autorizzazione.");
        var c = attesa.Controllata();
        var voluta = c.Impronta;

        lock (_envGate)
        {
            // Un lettore gia' aperto sulla stessa configurazione si passa di mano; altrimenti
            // si chiude e se ne apre uno nuovo
            if (this._lettoriPlc.TryGetValue(projectId, out var esistente))
            {
                // Reuse needs the same fingerprint and a successful borrow. A retired reader
                // refuses the borrow and is then replaced.
                if (esistente.Impronta == voluta)
                {
                    if (controllore && esistente.ProvaAPrendereControlloreInPrestito(out var prestitoControllore))
                        return prestitoControllore;
                    if (!controllore && esistente.ProvaAPrendereInPrestito(out var prestitoLettore))
                        return prestitoLettore;
                }

                // A reader for a different fingerprint, or one that refused a loan, is dropped
                // from the dictionary and retired.
                this._lettoriPlc.Remove(projectId);
                esistente.ChiudiDefinitivamente();
            }

            // A new shared reader starts holding only its dictionary reference. The borrow right
            // after cannot fail, because the reader is neither retired nor released.
            var nuovo = new LettoreCondiviso(voluta, CreaControllorePlc(projectId, c));
            this._lettoriPlc[projectId] = nuovo;
            // Both loan kinds sit on the same underlying controller, even a loan that only reads.
            if (controllore) { nuovo.ProvaAPrendereControlloreInPrestito(out var p); return p!; }
            nuovo.ProvaAPrendereInPrestito(out var r);
            return r!;
        }
    }

    /// <summary>
    /// Il driver della destinazione della commessa, capace di leggere e di comandare, con il
    /// PKI OPC UA della postazione e le sue credenziali.
    /// </summary>
    private IPlcController CreaControllorePlc(string projectId, ConfigurazionePlc c) =>
        FabbricaDriver.ApriControllore(c.Bersaglio().Bersaglio, (IClockLike)_clockSource,
            new PostazioneOpcUa(Path.Combine(Options.DataRoot, "pki-opcua"),
                                utente => LeggiCredenzialeOpcUa(projectId, utente)));

    /// <summary>
    /// Plain readers are controllers too. ProvaPlcAsync uses this to open its own driver, apart
    /// from the shared one.
    /// </summary>
    private IPlcReader CreaLettorePlc(string projectId, ConfigurazionePlc c) =>
        CreaControllorePlc(projectId, c);

    /// <summary>
    /// Prova il collegamento con un PLC: per S7 la prova di comunicazione, per gli altri
    /// protocolli una sola lettura dell'indirizzo indicato, mai una scrittura.
    /// </summary>
    public async Task<object> ProvaPlcAsync(ConfigurazionePlc configurazione, string indirizzo, string tipo,
                                            CancellationToken ct, string? projectId = null)
    {
        var c = configurazione.Controllata();
        // S7 uses its own communication test and skips the address and type checks below.
        if (c.Protocollo == "S7")
            return await ProvaComunicazioneS7.EseguiAsync((S7Target)c.Bersaglio().Bersaglio, ct);

        // Other protocols need a known data type and a non-blank address. Both are checked against
        // the protocol's rules and options before any connection is made.
        var tipoDato = IndirizziPlc.Tipo(tipo)
            ?? throw new ArgumentException("Per la prova indica il tipo del dato da leggere.");
        if (string.IsNullOrWhiteSpace(indirizzo))
            throw new ArgumentException("Per la prova indica un indirizzo da leggere (nessuna scrittura).");
        // The flag is passed by ref to the checker and is not read afterwards here.
        var segnalato = false;
        if (IndirizziPlc.Controlla(c.Protocollo, indirizzo, tipoDato, c.Opzioni, out segnalato) is { } errore)
            throw new ArgumentException(errore);

        // Linked to the caller's token and capped at 25 seconds.
        using var limite = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limite.CancelAfter(TimeSpan.FromSeconds(25));
        try
        {
            // A dedicated reader, disposed at the end of this block. A missing project id becomes
            // an empty string; the id is used only for the OPC UA credential lookup.
            using var lettore = CreaLettorePlc(projectId ?? "", c);
            if (!await lettore.ConnectAsync(limite.Token))
                throw new InvalidOperationException("Collegamento non riuscito.");
            var campione = await lettore.ReadAsync(indirizzo, tipoDato, limite.Token);
            // Success means a sample of Good quality. Anything else reports the sample's error or
            // a generic message.
            var riuscito = campione.Quality == SampleQuality.Good;
            return new
            {
                riuscito,
                messaggio = riuscito
                    ? $"Lettura {c.Protocollo} riuscita; nessuna scrittura eseguita."
                    : campione.Error ?? "Campione non valido.",
                protocollo = c.Protocollo,
                destinazione = c.Bersaglio().Bersaglio.Describe(),
                campione.Address,
                campione.Value,
                qualita = campione.Quality.ToString(),
                verificatoIl = campione.CapturedAt,
                simulato = false,
            };
        }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // The filter lets a cancellation requested by the caller propagate. The 25-second
            // timeout and every other error become a failure object instead.
            return new { riuscito = false, messaggio = e.Message, verificatoIl = Clock.Now, simulato = false };
        }
    }

    /// <summary>Uno strumento offline di CODESYS ripresentato col prefisso di un'altra famiglia.</summary>
    private sealed class StrumentoConPrefisso : IToolHandler
    {
        /// <summary>
        /// Everything except the name is delegated to this inner tool.
        /// </summary>
        private readonly IToolHandler _interno;

        public StrumentoConPrefisso(IToolHandler interno, string vecchioPrefisso, string nuovoPrefisso)
        {
            _interno = interno;
            // For example, an inner 'codesys_leggi' with old prefix 'codesys_' and new prefix
            // 'abc_' becomes 'abc_leggi'. The slice expects the inner name to start with the old
            // prefix, which ToolsFor's filter ensures.
            Definition = interno.Definition with
            {
                Name = nuovoPrefisso + interno.Definition.Name[vecchioPrefisso.Length..]
            };
        }

        public ToolDefinition Definition { get; }

        public string TargetFingerprint(Project project, JsonElement arguments) =>
            _interno.TargetFingerprint(project, arguments);

        public IReadOnlyDictionary<string, string> AttributiBersaglio(Project project, JsonElement arguments) =>
            _interno.AttributiBersaglio(project, arguments);

        public Task<ToolResult> ExecuteAsync(ToolExecutionContext context, JsonElement arguments, CancellationToken ct) =>
            _interno.ExecuteAsync(context, arguments, ct);
    }

    /// <summary>Una richiesta di assenso in attesa, come la vede chi deve rispondere.</summary>
    public sealed record RichiestaDiAssenso(
        string CallId,
        string Strumento,
        EffectClass Classe,
        string? Impronta,
        string Motivo,
        string Parametri,
        bool UsoSingolo,
        string Bottega = "");

    /// <summary>
    /// Il driver di una commessa condiviso fra chi legge e chi comanda: ognuno ne prende un
    /// prestito, le operazioni passano una alla volta, e dopo un minuto senza prestiti la
    /// connessione si stacca. Si chiude davvero quando e' ritirato e l'ultimo prestito torna.
    /// </summary>
    private sealed class LettoreCondiviso
    {
        /// <summary>
        /// Once the last loan returns, the connection is dropped after sixty idle seconds. The
        /// driver object itself stays until the reader is retired and released.
        /// </summary>
        private static readonly TimeSpan InattivitaMassima = TimeSpan.FromSeconds(60);

        /// <summary>
        /// The single controller that every loan shares. It is disposed only when the reference
        /// count reaches zero.
        /// </summary>
        private readonly IPlcController _interno;
        /// <summary>
        /// Created stopped, and armed only when the count falls back to the dictionary's single
        /// reference.
        /// </summary>
        private readonly Timer _timerInattivita;
        /// <summary>
        /// Serialises every driver operation from every loan, and lets the idle disconnect run only
        /// when no operation holds it.
        /// </summary>
        private readonly SemaphoreSlim _porta = new(1, 1);
        /// <summary>
        /// Guards _ritirato, _riferimenti and the timer changes. It is never held while awaiting
        /// the driver.
        /// </summary>
        private readonly object _conteggioLock = new();
        /// <summary>
        /// Set once by ChiudiDefinitivamente. After that no new loans are given.
        /// </summary>
        private bool _ritirato;
        // Uno e' del dizionario dei lettori; gli altri sono i prestiti in corso
        private int _riferimenti = 1;

        public LettoreCondiviso(string impronta, IPlcController interno)
        {
            Impronta = impronta;
            _interno = interno;
            // Due time and period are both infinite, so the timer does nothing until
            // RilasciaPrestito arms it.
            _timerInattivita = new Timer(_ => SconnettiSeInattivo(), null,
                Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        }

        public string Impronta { get; }

        public bool Ritirato
        {
            get { lock (_conteggioLock) return _ritirato; }
        }

        public bool ProvaAPrendereInPrestito(out IPlcReader? prestito)
        {
            lock (_conteggioLock)
            {
                // A refused borrow returns false with a null loan. The dictionary's owner then
                // replaces the reader.
                if (!Prendi()) { prestito = null; return false; }
                prestito = new PrestitoLettorePlc(this);
                return true;
            }
        }

        public bool ProvaAPrendereControlloreInPrestito(out IPlcController? prestito)
        {
            lock (_conteggioLock)
            {
                if (!Prendi()) { prestito = null; return false; }
                prestito = new PrestitoControllorePlc(this);
                return true;
            }
        }

        // Da chiamare sotto _conteggioLock
        private bool Prendi()
        {
            // Count example: the dictionary reference is 1, two loans make 3. Every borrow stops
            // the idle timer, and a timer that is already disposed is ignored.
            if (_ritirato || _riferimenti <= 0) return false;
            _riferimenti++;
            try { _timerInattivita.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan); }
            catch (ObjectDisposedException) { }
            return true;
        }

        public void RilasciaPrestito()
        {
            var chiudi = false;
            lock (_conteggioLock)
            {
                // Reaching zero disposes the controller. Falling back to one while still in the
                // dictionary arms the sixty-second idle timer.
                _riferimenti--;
                if (_riferimenti == 0)
                    chiudi = true;
                else if (_riferimenti == 1 && !_ritirato)
                {
                    // Nessun prestito in corso: fra un minuto si stacca la connessione
                    try { _timerInattivita.Change(InattivitaMassima, Timeout.InfiniteTimeSpan); }
                    catch (ObjectDisposedException) { }
                }
            }
            // Disposal happens outside the count lock.
            if (chiudi)
            {
                _timerInattivita.Dispose();
                _interno.Dispose();
            }
        }

        private void SconnettiSeInattivo()
        {
            // Runs on the timer thread. It returns if the reader is retired or a loan is out.
            lock (_conteggioLock)
                if (_ritirato || _riferimenti != 1) return;

            // Does not wait for the gate: if an operation is running, this round is skipped.
            if (!_porta.Wait(0)) return;
            try
            {
                bool ancoraInattivo;
                // Checked again after taking the gate, because a loan may have been taken in
                // between.
                lock (_conteggioLock) ancoraInattivo = !_ritirato && _riferimenti == 1;
                if (ancoraInattivo && _interno.IsConnected) _interno.Disconnect();
            }
            catch
            {
                // un distacco mancato si riprova al prossimo giro di inattivita'
            }
            finally
            {
                _porta.Release();
            }
        }

        public void ChiudiDefinitivamente()
        {
            var chiudi = false;
            lock (_conteggioLock)
            {
                // A second call returns at once, so the dictionary's reference is dropped only
                // once.
                if (_ritirato) return;
                _ritirato = true;
                // Drops the dictionary's reference. With loans still out, the controller lives
                // until the last one returns; for example 3 becomes 2, and two returns bring it to
                // 0 and to disposal.
                _riferimenti--;
                if (_riferimenti == 0) chiudi = true;
            }
            // The idle timer is stopped in every case.
            try { _timerInattivita.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan); }
            catch (ObjectDisposedException) { }
            if (chiudi)
            {
                _timerInattivita.Dispose();
                _interno.Dispose();
            }
        }

        private async Task<T> SottoLaPortaAsync<T>(Func<Task<T>> azione, CancellationToken ct)
        {
            // Waits for the gate with the caller's token. The gate is released even if the action
            // throws.
            await _porta.WaitAsync(ct);
            try { return await azione(); }
            finally { _porta.Release(); }
        }

        /// <summary>Un prestito in lettura: ogni operazione passa dalla porta del lettore.</summary>
        private class PrestitoLettorePlc : IPlcReader
        {
            /// <summary>
            /// The owner shared by every loan. The controller loan derives from this class and
            /// reuses it.
            /// </summary>
            protected readonly LettoreCondiviso Padrone;
            /// <summary>
            /// Zero until Dispose. Interlocked.Exchange makes a second Dispose do nothing, so one
            /// loan releases exactly one reference.
            /// </summary>
            private int _rilasciato;

            public PrestitoLettorePlc(LettoreCondiviso padrone) => Padrone = padrone;

            public string Protocol => Padrone._interno.Protocol;
            public bool IsConnected => Padrone._interno.IsConnected;
            public string Endpoint => Padrone._interno.Endpoint;

            /// <summary>
            /// Connect also runs under the gate and skips the driver call when it is already
            /// connected.
            /// </summary>
            public Task<bool> ConnectAsync(CancellationToken ct = default) =>
                Padrone.SottoLaPortaAsync(async () =>
                    Padrone._interno.IsConnected || await Padrone._interno.ConnectAsync(ct), ct);

            public void Disconnect() => Padrone._interno.Disconnect();

            public Task<PlcSample> ReadAsync(string address, PlcDataType dataType, CancellationToken ct = default) =>
                Padrone.SottoLaPortaAsync(() => Padrone._interno.ReadAsync(address, dataType, ct), ct);

            public Task<IReadOnlyList<PlcSample>> ReadManyAsync(IReadOnlyList<(string, PlcDataType)> items,
                                                                CancellationToken ct = default) =>
                Padrone.SottoLaPortaAsync(() => Padrone._interno.ReadManyAsync(items, ct), ct);

            public void Dispose()
            {
                if (Interlocked.Exchange(ref _rilasciato, 1) == 0) Padrone.RilasciaPrestito();
            }
        }

        /// <summary>Un prestito che anche comanda: scritture e stato della CPU dalla stessa porta.</summary>
        private sealed class PrestitoControllorePlc : PrestitoLettorePlc, IPlcController
        {
            public PrestitoControllorePlc(LettoreCondiviso padrone) : base(padrone) { }

            /// <summary>
            /// Writes and CPU state or mode changes pass through the same gate as reads, so they
            /// never overlap a read on the shared driver.
            /// </summary>
            public Task<PlcWriteOutcome> WriteAsync(string address, PlcDataType dataType, object value,
                                                    CancellationToken ct = default) =>
                Padrone.SottoLaPortaAsync(() => Padrone._interno.WriteAsync(address, dataType, value, ct), ct);

            public Task<PlcCpuState> ReadCpuStateAsync(CancellationToken ct = default) =>
                Padrone.SottoLaPortaAsync(() => Padrone._interno.ReadCpuStateAsync(ct), ct);

            public Task<PlcCpuState> SetCpuModeAsync(bool run, CancellationToken ct = default) =>
                Padrone.SottoLaPortaAsync(() => Padrone._interno.SetCpuModeAsync(run, ct), ct);
        }
    }
}
