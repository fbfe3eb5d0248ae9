/*
 * Runs the administrator's side of one remote-assistance session: it checks each request from the
 * technician (a TCP flow to an allowed target, opening a plant network card, announcing an IPv4
 * address, Ethernet frames) and either carries it out or rejects it. Shared state sits behind
 * `_gate`, while the one-way closed flag `_chiusa` is read without the lock. `Chiudi` is the
 * single point where closing starts: it cancels `_ingresso`, drops the flow sockets, and in the
 * background warns the technician, disposes the transport and cancels `_vita`. `Fine` then does
 * the ordered teardown: it waits for that work, closes the flows and the network, writes the
 * rejection summary to the journal and moves the state to `Chiusa`. Each rejection is counted by
 * reason, only the first of each kind is logged in full, and reaching `MassimoRifiuti` closes the
 * session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Quaravia.Tunnel;

/// <summary>
/// Il lato AMMINISTRATORE di una sessione di assistenza remota.
/// </summary>
/// <remarks>
/// Nel MODO FLUSSI apre, per il tecnico, collegamenti TCP verso i bersagli consentiti;
/// nel MODO RETE passa le trame tra il tecnico e una scheda dell'impianto, filtrate da
/// <see cref="FiltroTrame"/>. Le richieste rifiutate si contano e, raggiunto
/// <see cref="OpzioniPostazione.MassimoRifiuti"/>, la sessione si chiude.
/// </remarks>
public sealed partial class SessionePostazione
{
    /// <summary>Quanti capi locali TCP dei flussi si ricordano per <see cref="EUnFlusso"/>.</summary>
    public const int CapiLocaliRicordati = 4096;

    private readonly ITrasporto _trasporto;
    private readonly OpzioniPostazione _opzioni;
    private readonly IGiornaleAssistenza _giornale;
    private readonly Func<RichiestaConsenso, CancellationToken, Task<bool>> _chiediConsenso;
    private readonly TimeProvider _tempo;
    /// <summary>
    /// Cancelled first by `Chiudi`. It stops the identity wait, the opening of the card, the
    /// network loops, `InviaSilenziosoAsync` and every flow, because each flow's `Annulla` is
    /// linked to it.
    /// </summary>
    private readonly CancellationTokenSource _ingresso = new();
    /// <summary>
    /// Cancelled only after the transport has been disposed. It stops the two timers, the deadline
    /// and the periodic counters, which therefore outlive `_ingresso` briefly.
    /// </summary>
    private readonly CancellationTokenSource _vita = new();
    /// <summary>
    /// Open flows keyed by the technician's flow number. An entry stays here from acceptance until
    /// `ChiudiFlusso`, including while it is still connecting.
    /// </summary>
    private readonly Dictionary<uint, FlussoPostazione> _flussi = new();
    /// <summary>
    /// Pairs of (event type, reason code) already written to the journal, so each kind of rejection
    /// is logged in full once.
    /// </summary>
    private readonly HashSet<(TipoEventoAssistenza, string)> _rifiutiSegnalati = new();
    /// <summary>
    /// Count per reason code, turned into the summary and the `rifiuti.*` counters when `Fine`
    /// runs.
    /// </summary>
    private readonly Dictionary<string, long> _rifiutiPerMotivo = new();
    /// <summary>
    /// Guards the mutable state below. The closed flag `_chiusa` is the exception and uses
    /// Interlocked/Volatile instead.
    /// </summary>
    private readonly object _gate = new();
    private CanaleCifrato? _canale;
    private RetePostazione? _rete;
    /// <summary>
    /// Passed with the technician's declaration to `IdentitaAssistenza.Verifica`.
    /// </summary>
    private byte[] _trascritto = [];
    /// <summary>
    /// Completed by `IdentitaRicevuta` once a declaration has been judged, whether accepted or
    /// rejected. `IdentitaAsync` waits on it with a timeout. Continuations run asynchronously, so
    /// `TrySetResult` does not resume the waiter inline on the thread that receives messages.
    /// </summary>
    private readonly TaskCompletionSource _identitaArrivata =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// These three start from the options and are read by the public properties under `_gate`.
    /// </summary>
    private IReadOnlyList<Bersaglio> _bersagliSessione;
    private OpzioniRete? _opzioniRete;
    private TimeSpan _durataSessione;
    // Finche' questa finestra e' aperta si accetta la chiave d'identita' del tecnico.
    private bool _finestraIdentita = true;
    /// <summary>
    /// Only the first declaration that arrives inside the window is used.
    /// </summary>
    private bool _identitaRicevuta;
    /// <summary>
    /// Makes sure a late or repeated declaration is logged only once.
    /// </summary>
    private bool _identitaTardivaSegnalata;
    private IdentitaVerificata? _identita;
    private string? _percheIdentitaNo;
    // Una scheda sull'impianto si apre una sola volta.
    private bool _reteChiesta;
    /// <summary>
    /// Makes sure a frame arriving before the network is open is logged only once.
    /// </summary>
    private bool _tramaSenzaReteSegnalata;
    /// <summary>
    /// Completed by `Chiudi`'s background work after the transport has been disposed. `Fine` waits
    /// on it before tearing down the rest.
    /// </summary>
    private readonly TaskCompletionSource _chiusura =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    // I capi TCP locali dei flussi verso i bersagli, in ordine di comparsa.
    private readonly HashSet<(IPAddress, int)> _capiLocali = [];
    /// <summary>
    /// Same pairs as `_capiLocali`, in insertion order, so the oldest can be evicted.
    /// </summary>
    private readonly Queue<(IPAddress, int)> _ordineCapi = [];
    // Ultimo numero di flusso accettato: ogni apertura del tecnico porta un numero
    // maggiore del precedente.
    private uint _ultimoFlusso;
    /// <summary>
    /// Total rejections across all reasons. This is the number compared with `MassimoRifiuti`.
    /// </summary>
    private int _rifiuti;
    /// <summary>
    /// Goes from 0 to 1 exactly once, through `Interlocked.Exchange` in `Chiudi`.
    /// </summary>
    private int _chiusa;
    private StatoPostazione _stato;

    /// <param name="trasporto">Appena sotto al canale cifrato: per chiudere la sessione in ogni stato in cui si trova.</param>
    /// <param name="chiediConsenso">
    /// Consulta l'amministratore con la richiesta di consenso e risponde se la sessione e' consentita.
    /// Senza consenso la sessione non parte.
    /// </param>
    public SessionePostazione(
        ITrasporto trasporto,
        OpzioniPostazione opzioni,
        IGiornaleAssistenza giornale,
        Func<RichiestaConsenso, CancellationToken, Task<bool>> chiediConsenso,
        TimeProvider? tempo = null)
    {
        _trasporto = trasporto;
        _opzioni = opzioni;
        _giornale = giornale;
        _chiediConsenso = chiediConsenso;
        // With an injected TimeProvider, tests can drive the timestamps, the deadline and the
        // counter interval.
        _tempo = tempo ?? TimeProvider.System;
        _bersagliSessione = opzioni.Bersagli;
        _opzioniRete = opzioni.Rete;
        _durataSessione = opzioni.Durata;
        // Without an announced identity the window starts closed, so any declaration that still
        // arrives is handled as late.
        _finestraIdentita = opzioni.IdentitaAnnunciata;
    }

    /// <summary>Stato corrente.</summary>
    public StatoPostazione Stato { get { lock (_gate) return _stato; } }

    /// <summary>Identita' verificata del tecnico; <c>null</c> se il programma del tecnico non l'ha presentata.</summary>
    public IdentitaVerificata? Identita { get { lock (_gate) return _identita; } }

    /// <summary>Vero quando il consenso non e' stato dato dall'amministratore.</summary>
    public bool ConsensoAutomatico { get; private set; }

    /// <summary>Bersagli consentiti per questa sessione.</summary>
    public IReadOnlyList<Bersaglio> Bersagli { get { lock (_gate) return _bersagliSessione; } }

    /// <summary>Modo di questa sessione, nei termini del protocollo: nel modo flussi manca l'<see cref="OpzioniRete"/>.</summary>
    public string Modo { get { lock (_gate) return _opzioniRete is null ? "flussi" : "rete"; } }

    /// <summary>
    /// Le opzioni della rete se questa sessione le consente, altrimenti <c>null</c> (modo
    /// flussi).
    /// </summary>
    public OpzioniRete? ReteSessione { get { lock (_gate) return _opzioniRete; } }

    /// <summary>Durata per cui l'amministratore ha consentito la sessione.</summary>
    public TimeSpan DurataSessione { get { lock (_gate) return _durataSessione; } }

    /// <summary>Codice di verifica della sessione: si controlla a voce con il tecnico.</summary>
    public string? CodiceVerifica { get; private set; }

    public DateTimeOffset? ScadeIl { get; private set; }

    /// <summary>Perche' la sessione e' stata chiusa; <c>null</c> se non e' ancora chiusa.</summary>
    public string? MotivoChiusura { get; private set; }

    /// <summary>Flussi attualmente aperti (sorgente locale → bersaglio).</summary>
    public int FlussiAperti { get { lock (_gate) return _flussi.Values.Count(f => f.Aperto); } }

    /// <summary>
    /// Vero quando <paramref name="indirizzo"/>:<paramref name="porta"/> e' uno dei capi locali
    /// dei flussi che <b>questa</b> postazione apre verso un bersaglio.
    /// </summary>
    /// <remarks>
    /// Lista limitata: oltre <see cref="CapiLocaliRicordati"/> registrazioni si
    /// dimentica la piu' vecchia.
    /// </remarks>
    public bool EUnFlusso(IPAddress indirizzo, int porta)
    {
        var chiave = (indirizzo.IsIPv4MappedToIPv6 ? indirizzo.MapToIPv4() : indirizzo, porta);
        lock (_gate) return _capiLocali.Contains(chiave);
    }

    private void RicordaCapoLocale(TcpClient tcp)
    {
        // A socket whose local endpoint is not an IPEndPoint records nothing.
        if (tcp.Client.LocalEndPoint is not IPEndPoint local) return;
        var chiave = (
            local.Address.IsIPv4MappedToIPv6 ? local.Address.MapToIPv4() : local.Address,
            local.Port);
        // A pair already present keeps its old place in the queue and is not refreshed.
        if (!_capiLocali.Add(chiave)) return; // quella coppia era gia' li'
        _ordineCapi.Enqueue(chiave);
        // Example: the 4097th distinct pair pushes the queue to 4097, so the oldest pair is
        // dequeued and removed from the set, which stays at 4096.
        if (_ordineCapi.Count > CapiLocaliRicordati) _capiLocali.Remove(_ordineCapi.Dequeue());
    }

    /// <summary>
    /// Contatori della rete dell'impianto, o <c>null</c> se la sessione non l'ha aperta.
    /// </summary>
    public ContatoriRete? ContatoriRete { get { lock (_gate) return _rete?.Contatori; } }

    /// <summary>MAC del tecnico sulla rete dell'impianto, o <c>null</c> se non e' aperta.</summary>
    public string? MacTecnico { get { lock (_gate) return _rete is null ? null : Ethernet.Mac(_rete.Mac); } }

    /// <summary>
    /// L'indirizzo IPv4 che il tecnico ha annunciato nella rete dell'impianto, o <c>null</c> se non l'ha detto.
    /// </summary>
    public string? IpTecnico { get { lock (_gate) return _rete?.Filtro.IpTecnico?.ToString(); } }

    /// <summary>Cambio di stato.</summary>
    public event Action<StatoPostazione>? StatoCambiato;

    /// <summary>
    /// A volatile read lets threads outside `_gate` see the flag that `Chiudi` set.
    /// </summary>
    private bool Chiusa => Volatile.Read(ref _chiusa) != 0;

    /// <summary>
    /// Testo da mostrare all'amministratore prima del consenso.
    /// </summary>
    public static string TestoConsenso(
        string tecnico,
        IReadOnlyList<Bersaglio> bersagli,
        TimeSpan durata,
        OpzioniRete? rete = null)
    {
        var sb = new System.Text.StringBuilder();
        // Flow mode lists the targets. Network mode describes the card and the traffic limits, and
        // adds the targets only if there are any.
        if (rete is null)
        {
            sb.Append($"Il tecnico {tecnico} chiede di collegarsi da remoto, attraverso questo PC, a:");
            foreach (var b in bersagli) sb.Append(RigaBersaglio(b));
            sb.Append($"\nper al massimo {Durata(durata)}.");
            sb.Append(
                "\n\nCon questo collegamento il tecnico potra' andare online con TIA Portal o con altri strumenti come se fosse in sala quadri: " +
                "leggere, ma anche CARICARE PROGRAMMI nel PLC, FORZARE variabili e fermare o avviare la CPU. Ogni flusso aperto viene scritto " +
                "nel giornale di questa postazione.");
        }
        else
        {
            sb.Append($"Il tecnico {tecnico} chiede di entrare da remoto, attraverso questo PC, NELLA RETE DELL'IMPIANTO " +
                      $"collegata alla scheda «{rete.Info.Scheda}» ({rete.Info.IndirizzoPostazione}/{rete.Info.Prefisso}), " +
                      $"per al massimo {Durata(durata)}.");
            sb.Append(
                "\n\nMODO RETE: il PC del tecnico sara' DENTRO quella rete, come se avesse un cavo nello switch. Vedra' e potra' raggiungere " +
                "TUTTI i dispositivi collegati a quella rete, non solo i PLC del progetto. Potra' cambiare nomi e indirizzi PROFINET dei " +
                "dispositivi, CARICARE PROGRAMMI nei PLC, FORZARE variabili e fermare o avviare le CPU.");
            sb.Append(
                "\nLe altre schede di questo PC (rete d'ufficio, Internet) non vengono toccate: nessun instradamento, nessun NAT. Ma se nella rete dell'impianto c'e' " +
                "un ROUTER o un firewall verso altre reti (rete di stabilimento, uffici, Internet), attraverso quello il tecnico potra' raggiungere ANCHE quelle reti, " +
                "come qualunque PC collegato allo switch. Il traffico PROFINET ciclico non gli arriva; quello che manda nella rete dell'impianto ha un limite: " +
                $"{rete.Regole.Descrizione()}.");
            if (bersagli.Count > 0)
            {
                sb.Append("\nIn piu' potra' aprire collegamenti, attraverso questo PC, verso:");
                foreach (var b in bersagli) sb.Append(RigaBersaglio(b));
            }
            sb.Append("\nL'apertura della rete, i collegamenti e i conteggi del traffico vengono scritti nel giornale di questa postazione.");
        }
        // Both texts end with the spoken check of the verification code and the way to close the
        // session.
        sb.Append("\n\nPrima di consentire, fatti leggere a voce dal tecnico il codice di verifica: deve essere uguale a quello che vedi qui. " +
                  "Se e' diverso, qualcuno si e' messo in mezzo: rifiuta.");
        sb.Append("\nPuoi chiudere la sessione in qualunque momento con «Chiudi adesso».");
        return sb.ToString();
    }

    /// <summary>
    /// Adds a note for a target fixed from a resolved name, and a warning when the target is this
    /// PC.
    /// </summary>
    private static string RigaBersaglio(Bersaglio b) =>
        $"\n  - {b.Nome} ({b.Host}, porta {b.Porta})" +
        (b.NomeRete is { } n ? $" — il nome «{n}», risolto adesso e fissato su {b.Host}" : "") +
        (b.QuestoPc
            ? " — QUESTO PC: e' la postazione stessa. Un programma di questo PC che si fida di chi arriva da questo PC vedra' il " +
              "tecnico come se fosse seduto qui."
            : "");

    /// <summary>
    /// Examples: 1 h gives "1 ora"; 90 min gives 1.5 ore, with the decimal separator of the current
    /// culture; 90 s gives TotalMinutes 1.5, rounded by the "0" format to "2 minuti"; 45 s gives
    /// "45 secondi".
    /// </summary>
    private static string Durata(TimeSpan d) =>
        d.TotalHours >= 1
            ? (d.TotalHours == 1 ? "1 ora" : $"{d.TotalHours:0.#} ore")
            : d.TotalMinutes >= 1 ? $"{d.TotalMinutes:0} minuti" : $"{d.TotalSeconds:0} secondi";

    /// <summary>Chiude subito la sessione (bottone «Chiudi adesso» della console).</summary>
    public void ChiudiAdesso(string motivo = "chiusa dall'amministratore della postazione")
    {
        // Asks the technician to close as well.
        Chiudi(motivo, avvisa: true);
    }

    /// <summary>
    /// Aspetta, se annunciata, la chiave d'identita' del tecnico e chiude la finestra in cui si accetta.
    /// </summary>
    private async Task<(IdentitaVerificata? Identita, string? Perche)> IdentitaAsync()
    {
        // Only a TimeoutException is caught. If the session closes during the wait, the
        // OperationCanceledException from `_ingresso` reaches the caller.
        if (_opzioni.IdentitaAnnunciata)
            try { await _identitaArrivata.Task.WaitAsync(_opzioni.AttesaIdentita, _ingresso.Token); }
            catch (TimeoutException) { /* la chiave non e' arrivata in tempo: il consenso si chiede lo stesso */ }
        lock (_gate)
        {
            // From here on, a declaration that `IdentitaRicevuta` checks is treated as late.
            _finestraIdentita = false;
            // Returns what was judged, including a rejected key with its reason.
            if (_identitaRicevuta)
                return (_identita, _percheIdentitaNo);
        }
        // No declaration was judged in time, so the reason depends on whether one had been
        // announced.
        return (null, _opzioni.IdentitaAnnunciata
            ? $"il programma del tecnico non ha mandato la sua identita' entro {Durata(_opzioni.AttesaIdentita)}"
            : "il programma del tecnico non ha presentato una chiave d'identita' (versione precedente, o ponte che non lo annuncia)");
    }

    private void IdentitaRicevuta(Messaggio msg)
    {
        bool inFinestra;
        IdentitaVerificata? nuova;
        string? motivo;
        // First check, so that a late or repeated declaration is not verified needlessly.
        lock (_gate) inFinestra = _finestraIdentita && !_identitaRicevuta;
        nuova = null;
        motivo = null;
        if (inFinestra)
        {
            // Verification runs outside the lock. An unreadable body becomes a reason, not an
            // exception.
            var d = DichiarazioneIdentita.DaJson(msg.Corpo.Span);
            motivo = d is null
                ? "dichiarazione non leggibile"
                : IdentitaAssistenza.Verifica(d, _trascritto, _opzioni.Tecnico, _opzioni.IdPostazione, out nuova);
            lock (_gate)
            {
                // Second check: `IdentitaAsync` may have closed the window during verification, or
                // another declaration may have been recorded first.
                inFinestra = _finestraIdentita && !_identitaRicevuta;
                if (inFinestra)
                {
                    _identitaRicevuta = true;
                    _identita = nuova;
                    // A null reason means `Verifica` accepted the key and filled `nuova`, which
                    // the log line below relies on.
                    _percheIdentitaNo = motivo is null ? null : "chiave d'identita' del tecnico scartata: " + motivo;
                }
            }
        }
        if (!inFinestra)
        {
            bool primaTardiva;
            lock (_gate)
            {
                primaTardiva = !_identitaTardivaSegnalata;
                _identitaTardivaSegnalata = true;
            }
            // Late or repeated declarations are never used, and only the first one is logged.
            if (primaTardiva)
                Registra(TipoEventoAssistenza.IdentitaTecnico,
                    "Identita' del tecnico arrivata fuori tempo o ripetuta: non si usa. La decisione su questa sessione era gia' presa con quello che c'era.");
            return;
        }
        Registra(TipoEventoAssistenza.IdentitaTecnico, motivo is null
            ? $"Il tecnico presenta la chiave d'identita' {nuova!.Impronta} (conto {nuova.Conto}, modo {nuova.Modo}): la firma vale " +
              "per questa stretta di mano."
            : $"Chiave d'identita' del tecnico scartata: {motivo}.");
        // Signalled even for a rejected key, so the waiter stops waiting as soon as there is a
        // verdict.
        _identitaArrivata.TrySetResult();
    }

    /// <summary>Segnala al tecnico il rifiuto e chiude la sessione quando le richieste rifiutate sono troppe.</summary>
    private async Task<bool> RifiutaAsync(
        TipoEventoAssistenza tipo, string motivo, string testo, Messaggio risposta,
        uint? flusso = null, int? bersaglio = null)
    {
        bool nuovo;
        int n;
        lock (_gate)
        {
            // True only the first time this (type, reason) pair is seen.
            nuovo = _rifiutiSegnalati.Add((tipo, motivo));
            _rifiutiPerMotivo[motivo] = _rifiutiPerMotivo.GetValueOrDefault(motivo) + 1;
            n = ++_rifiuti;
        }
        if (nuovo)
            Registra(tipo, testo + " Le richieste rifiutate dopo questa per lo stesso motivo si contano soltanto: il totale e' " +
                           "scritto alla chiusura della sessione.",
                     flusso, bersaglio);
        // Example: with `MassimoRifiuti` = 5, the fifth rejection closes the session. The specific
        // denial is not sent, because `Chiudi` warns the technician with its own closing message,
        // and false tells the caller to stop.
        if (n >= _opzioni.MassimoRifiuti)
        {
            Chiudi($"troppe richieste rifiutate ({n}): il programma del tecnico non segue il protocollo", avvisa: true);
            return false;
        }
        // The denial goes out only below the limit. The result is rechecked because a failed send
        // closes the session.
        await InviaSilenziosoAsync(risposta);
        return !Chiusa;
    }

    /// <summary>
    /// Registra e chiude una sessione in cui il tecnico chiede qualcosa prima che l'amministratore
    /// abbia dato il consenso.
    /// </summary>
    private void PrimaDelConsenso(
        TipoEventoAssistenza tipo, string testo, string cosa, uint? flusso = null, int? bersaglio = null)
    {
        // A request before consent is not counted as a rejection: it closes the session at once.
        Registra(tipo, testo + " L'amministratore non ha ancora dato il consenso, e il programma del tecnico non chiede " +
                            "niente prima del consenso: la sessione si chiude.", flusso, bersaglio);
        Chiudi($"il tecnico ha chiesto {cosa} prima del consenso dell'amministratore", avvisa: true);
    }

    private async Task<bool> ApriAsync(Messaggio msg)
    {
        string? rifiuto = null;
        string motivo = "";
        var prematuro = false;
        FlussoPostazione? f = null;
        var indice = msg.IndiceBersaglio;
        lock (_gate)
        {
            // A closed session answers nothing, and false stops the caller.
            if (Chiusa) return false;
            // Any state other than `Attiva` means consent has not been given yet.
            if (_stato != StatoPostazione.Attiva) prematuro = true;
            else if (msg.Flusso <= _ultimoFlusso) { rifiuto = "numero di flusso gia' usato"; motivo = "numeroGiaUsato"; }
            else
            {
                // The number is taken before the target and limit checks, so a number rejected for
                // those reasons cannot be used again either.
                _ultimoFlusso = msg.Flusso;
                var b = _bersagliSessione.FirstOrDefault(x => x.Indice == indice);
                if (b is null) { rifiuto = $"il bersaglio numero {indice} non e' nell'elenco consentito per questa sessione"; motivo = "fuoriElenco"; }
                else if (_flussi.Count >= _opzioni.MassimoFlussi)
                { rifiuto = $"gia' {_opzioni.MassimoFlussi} flussi aperti: il massimo per una sessione"; motivo = "troppiFlussi"; }
                else
                {
                    // The flow's cancellation is linked to `_ingresso`, so closing the session
                    // cancels it.
                    f = new FlussoPostazione(msg.Flusso, b, _ingresso.Token);
                    _flussi[msg.Flusso] = f;
                }
            }
        }
        if (prematuro)
        {
            PrimaDelConsenso(TipoEventoAssistenza.FlussoRifiutato,
                $"Flusso {msg.Flusso} verso il bersaglio numero {indice} rifiutato.", "un flusso",
                flusso: msg.Flusso, bersaglio: indice);
            return false;
        }
        // The technician receives a Negato carrying the flow number and the reason text.
        if (rifiuto is not null)
            return await RifiutaAsync(TipoEventoAssistenza.FlussoRifiutato, motivo, $"Flusso {msg.Flusso} rifiutato: {rifiuto}.",
                Messaggio.ConTesto(TipoMessaggio.Negato, msg.Flusso, rifiuto), msg.Flusso, indice);

        // The connection to the target is not awaited, so the message loop is not held up by a
        // slow target.
        _ = ApriVersoIlBersaglioAsync(f!);
        return true;
    }

    private static string Descrivi(Bersaglio b) => $"{b.Nome} ({b.Host}:{b.Porta}{(b.QuestoPc ? ", questo PC" : "")})";

    private async Task PompaDalBersaglioAsync(FlussoPostazione f)
    {
        // One 32 KiB buffer reused for every read. Each chunk is handed to `InviaAsync` and
        // awaited before the next read overwrites it.
        var buffer = new byte[32768];
        var motivo = "chiuso dal bersaglio";
        try
        {
            while (true)
            {
                var n = await f.Rete!.ReadAsync(buffer, f.Annulla.Token);
                // A read of zero bytes means the target closed its side.
                if (n == 0) break;
                Interlocked.Add(ref f.DalBersaglio, n);
                // Each read becomes one Dati message tagged with the flow number.
                await _canale!.InviaAsync(new Messaggio(TipoMessaggio.Dati, f.Id, buffer.AsMemory(0, n)).Codifica(), f.Annulla.Token);
            }
        }
        catch (OperationCanceledException) { motivo = "fine della sessione"; }
        catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException)
        { motivo = Chiusa ? "fine della sessione" : $"collegamento con il bersaglio interrotto: {e.Message}"; }
        // Every exit path closes the flow and warns the technician.
        ChiudiFlusso(f, motivo, avvisa: true);
    }

    private void ChiudiFlusso(FlussoPostazione f, string motivo, bool avvisa)
    {
        lock (_gate)
        {
            // The Chuso flag under `_gate` makes closing happen once, even when the pump and
            // `Fine` race. Removing the entry frees a slot under `MassimoFlussi`.
            if (f.Chiuso) return;
            f.Chiuso = true;
            _flussi.Remove(f.Id);
        }
        // Cancelling stops the pump's pending read. A token source that has already been disposed
        // is ignored.
        try { f.Annulla.Cancel(); } catch (ObjectDisposedException) { }
        f.Annulla.Dispose();
        f.Tcp?.Dispose();
        // Only a flow that reached its target gets the close entry with byte counts.
        if (f.Aperto)
            Registra(TipoEventoAssistenza.FlussoChiuso,
                $"Flusso {f.Id} verso {f.Bersaglio.Nome} chiuso: {motivo}. " +
                $"Byte verso il bersaglio: {Interlocked.Read(ref f.VersoBersaglio)}, dal bersaglio: {Interlocked.Read(ref f.DalBersaglio)}.",
                f.Id, f.Bersaglio.Indice, Interlocked.Read(ref f.VersoBersaglio), Interlocked.Read(ref f.DalBersaglio));
        // FineFlusso is skipped during session closing, when the technician is told through the
        // closing message instead.
        if (avvisa && !Chiusa) _ = InviaSilenziosoAsync(new Messaggio(TipoMessaggio.FineFlusso, f.Id, ReadOnlyMemory<byte>.Empty));
    }

    // ── Il modo «Rete» ────────────────────

    /// <summary>
    /// Apre, su richiesta, la scheda scelta per l'impianto e avvia i cicli della rete.
    /// Prima del consenso la richiesta chiude la sessione.
    /// </summary>
    private async Task<bool> ApriReteAsync(Messaggio msg)
    {
        string? rifiuto = null;
        string motivo = "";
        bool prematuro = false;
        // Read before taking the lock; the property takes `_gate` itself.
        var opzioni = ReteSessione;
        lock (_gate)
        {
            if (Chiusa) return false;
            if (_stato != StatoPostazione.Attiva) { prematuro = true; }
            else if (opzioni is null) { rifiuto = "il modo «Rete» non e' stato consentito per questa sessione"; motivo = "reteNonConsentita"; }
            else if (_reteChiesta) { rifiuto = "la rete e' gia' stata aperta una volta in questa sessione"; motivo = "reteGiaAperta"; }
            else if (!Ethernet.MacUnicastValido(msg.Corpo.Span)) { rifiuto = "il MAC annunciato non e' un indirizzo unicast valido"; motivo = "macNonValido"; }
            else _reteChiesta = true;
        }
        // The MAC text is used only for logging. A body that is not 6 bytes is shown by its
        // length.
        var mac = msg.Corpo.Length != 6
            ? $"({msg.Corpo.Length} byte)"
            : Ethernet.Mac(msg.Corpo.Span);
        if (prematuro)
        {
            PrimaDelConsenso(TipoEventoAssistenza.ReteRifiutata, $"Rete non aperta per il MAC {mac}.", "la rete");
            return false;
        }
        if (rifiuto is not null)
            return await RifiutaAsync(TipoEventoAssistenza.ReteRifiutata, motivo, $"Rete non aperta per il MAC {mac}: {rifiuto}.",
                Messaggio.ConTesto(TipoMessaggio.ReteNegata, 0, rifiuto));
        if (opzioni is null) return true;

        var tecnico = new PhysicalAddress(msg.Corpo.ToArray());
        ISchedaLivello2? scheda = null;
        try
        {
            // Opening is limited by `AttesaCollegamento` and also stops if the session closes.
            // Both cases arrive as OperationCanceledException.
            scheda = opzioni.ApriScheda(tecnico);
            using var attesa = CancellationTokenSource.CreateLinkedTokenSource(_ingresso.Token);
            attesa.CancelAfter(_opzioni.AttesaCollegamento);
            await scheda.ApriAsync(attesa.Token);
        }
        catch (Exception e)
        {
            // A card that was created but did not open is released before anything is reported.
            if (scheda is not null)
            {
                try { await scheda.DisposeAsync(); } catch (Exception) { }
            }
            // If the session closed meanwhile, nothing is reported.
            if (Chiusa) return false;
            var spiegazione = e is OperationCanceledException ? "non si e' aperta entro il tempo" : $"non si apre: {e.Message}";
            Registra(TipoEventoAssistenza.ReteRifiutata, $"Rete non aperta: la scheda {opzioni.Info} {spiegazione}.");
            // A card that fails to open is reported to the technician as ReteNegata but is not
            // counted among the rejections.
            await InviaSilenziosoAsync(Messaggio.ConTesto(TipoMessaggio.ReteNegata, 0, "la scheda dell'impianto " + spiegazione));
            return !Chiusa;
        }

        // The filter starts from the technician's MAC, the rules, the clock and the card's MTU.
        var rete = new RetePostazione(scheda, new FiltroTrame(msg.Corpo.Span, opzioni.Regole, _tempo, opzioni.Info.Mtu), tecnico, opzioni);
        bool chiusaIntanto;
        lock (_gate)
        {
            // `_rete` is published only while the session is still open, under the same lock that
            // `ChiudiReteAsync` uses to read it.
            chiusaIntanto = Chiusa;
            if (!chiusaIntanto)
                _rete = rete;
        }
        if (chiusaIntanto)
        {
            // La chiusura della sessione ha gia' guardato _rete: la scheda si chiude qui.
            try { await scheda.DisposeAsync(); } catch (Exception) { }
            return false;
        }
        var testoFinale = $"Rete aperta sulla scheda {opzioni.Info}: il tecnico entra con il MAC {Ethernet.Mac(tecnico)}. " +
            $"Regole: {opzioni.Regole.Descrizione()}; niente PROFINET ciclico verso il tecnico. Finche' il tecnico non " +
            "annuncia il suo indirizzo, verso l'impianto passano soltanto la sonda ARP e il livello 2 (DCP, LLDP).";
        var contatori = rete.Contatori.PerGiornale();
        Registra(TipoEventoAssistenza.ReteAperta, testoFinale, contatori: contatori);
        // The technician receives the card's information as JSON.
        await InviaSilenziosoAsync(new Messaggio(TipoMessaggio.ReteAperta, 0, opzioni.Info.InJson()));

        // The loops start only after `_rete` is set and the opening has been logged. Their tasks
        // are kept so that `ChiudiReteAsync` can wait for them.
        rete.Invio = InviaTrameAlTecnicoAsync(rete);
        rete.Cattura = CatturaAsync(rete);
        rete.Periodico = ContatoriPeriodiciAsync(rete);
        return !Chiusa;
    }

    private async Task<bool> AnnuncioIpAsync(Messaggio msg)
    {
        string? rifiuto = null;
        string motivo = "";
        bool prematuro = false;
        IPAddress? ip = null;
        RetePostazione? r;
        lock (_gate)
        {
            if (Chiusa) return false;
            r = _rete;
            if (_stato != StatoPostazione.Attiva) { prematuro = true; }
            else if (_opzioniRete is null) { rifiuto = "il modo «Rete» non e' stato consentito per questa sessione"; motivo = "reteNonConsentita"; }
            else if (r is null) { rifiuto = "prima dell'indirizzo va annunciato il MAC, e la rete deve essere aperta"; motivo = "indirizzoSenzaRete"; }
            else if (r.Filtro.IpTecnico is not null) { rifiuto = "l'indirizzo del tecnico e' gia' stato annunciato in questa sessione"; motivo = "indirizzoGiaAnnunciato"; }
            else if (msg.Corpo.Length != 4) { rifiuto = $"un indirizzo IPv4 e' di 4 byte, non di {msg.Corpo.Length}"; motivo = "indirizzoNonValido"; }
            else
            {
                ip = new IPAddress(msg.Corpo.Span);
                // The address is checked against the card's network information. A reason text
                // means the address is refused.
                var motivoRifiuto = ReteTecnico.PercheIndirizzoNo(ip, r.Opzioni.Info, [], "");
                if (motivoRifiuto is not null) { rifiuto = motivoRifiuto; motivo = "indirizzoNonValido"; }
                else r.Filtro.AnnunciaIp(ip);
            }
        }
        if (prematuro)
        {
            PrimaDelConsenso(TipoEventoAssistenza.ReteRifiutata, "Indirizzo del tecnico non accettato.", "la rete");
            return false;
        }
        if (rifiuto is not null)
            return await RifiutaAsync(TipoEventoAssistenza.ReteRifiutata, motivo, "Indirizzo del tecnico non accettato: " + rifiuto,
                Messaggio.ConTesto(TipoMessaggio.ReteNegata, 0, rifiuto));
        Registra(TipoEventoAssistenza.IndirizzoTecnico,
            $"Il tecnico parla nella rete dell'impianto con l'indirizzo {ip} (MAC {Ethernet.Mac(r!.Mac)}): da qui un suo " +
            "ARP o un suo IPv4 entra nella rete solo a nome di questo indirizzo.");
        return true;
    }

    /// <summary>Dalla scheda dell'impianto alla coda delle trame da mandare al tecnico.</summary>
    private async Task CatturaAsync(RetePostazione r)
    {
        var ct = _ingresso.Token;
        string? guasto = null;
        try
        {
            // Reads frames from the card until cancelled. A null frame means the card has closed.
            while (!ct.IsCancellationRequested)
            {
                var trama = await r.Scheda.LeggiTramaAsync(ct);
                if (trama is null) { guasto = "la scheda si e' chiusa"; break; }
                // The filter returns a discard reason, or null when the frame may go to the
                // technician.
                if (r.Filtro.VersoTecnico(trama) is { } motivo) Scarto(r, Direzione.VersoTecnico, motivo);
                else if (!r.VersoTecnico.Writer.TryWrite(trama)) Scarto(r, Direzione.VersoTecnico, MotivoScarto.CodaPiena);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception e) { guasto = e.Message; }
        // A failure closes the session only if it was not caused by the session already closing.
        if (guasto is not null && !ct.IsCancellationRequested)
            Chiudi($"la scheda dell'impianto {r.Opzioni.Info} non risponde piu': {guasto}", avvisa: true);
    }

    private async Task InviaTrameAlTecnicoAsync(RetePostazione r)
    {
        var ct = _ingresso.Token;
        try
        {
            // The only reader of the queue. It ends when `ChiudiReteAsync` completes the writer or
            // `_ingresso` is cancelled.
            await foreach (var trama in r.VersoTecnico.Reader.ReadAllAsync(ct))
            {
                await _canale!.InviaAsync(new Messaggio(TipoMessaggio.Trama, 0, trama).Codifica(), ct);
                // Counted as passed only after the frame has been sent.
                r.Contatori.Passata(Direzione.VersoTecnico, trama.Length);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception e) when (e is IOException or SocketException or CanaleCompromessoException or ObjectDisposedException)
        { Chiudi($"invio al tecnico non riuscito: {e.Message}", avvisa: false); }
    }

    private async Task TramaDalTecnicoAsync(Messaggio msg)
    {
        RetePostazione? r;
        lock (_gate) r = _rete;
        if (Chiusa) return;
        if (r is null)
        {
            // Frames before the network is open are dropped, and only the first is logged.
            if (!_tramaSenzaReteSegnalata)
            {
                _tramaSenzaReteSegnalata = true;
                Registra(TipoEventoAssistenza.TramaScartata, "Il tecnico ha mandato una trama prima che la rete fosse aperta: scartata (e scartate le successive).");
            }
            return;
        }
        // The filter checks the frame against the rules and, once announced, the technician's
        // address.
        if (r.Filtro.VersoImpianto(msg.Corpo.Span) is { } motivo) { Scarto(r, Direzione.VersoImpianto, motivo); return; }
        var ct = _ingresso.Token;
        try
        {
            await r.Scheda.ScriviTramaAsync(msg.Corpo, ct);
            r.Contatori.Passata(Direzione.VersoImpianto, msg.Corpo.Length);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (TramaNonUscitaException) { Scarto(r, Direzione.VersoImpianto, MotivoScarto.RifiutataDallaScheda); }
        catch (Exception e)
        {
            if (Chiusa) return;
            Chiudi($"scrittura sulla scheda dell'impianto {r.Opzioni.Info} non riuscita: {e.Message}", avvisa: true);
        }
    }

    /// <summary>Si conta sempre; si registra nel giornale alla prima trama scartata per ogni direzione e motivo.</summary>
    private void Scarto(RetePostazione r, Direzione direzione, MotivoScarto motivo)
    {
        // Every discarded frame is counted.
        r.Contatori.Scartata(direzione, motivo);
        bool nuovo;
        // `Segnalati` has its own lock because capture and frames from the technician report
        // discards concurrently.
        lock (r.Segnalati) nuovo = r.Segnalati.Add((direzione, motivo));
        if (!nuovo) return;
        var verso = direzione == Direzione.VersoImpianto ? "dal tecnico verso l'impianto" : "dall'impianto verso il tecnico";
        var testoFinale = $"Prima trama {verso} scartata per questo motivo: {FiltroTrame.Descrivi(motivo)}. " +
            $"Le successive si contano soltanto.";
        var contatori = r.Contatori.PerGiornale();
        Registra(TipoEventoAssistenza.TramaScartata, testoFinale, contatori: contatori);
    }

    /// <summary>Ogni <see cref="OpzioniRete.IntervalloContatori"/> registra il conto fin li'.</summary>
    private async Task ContatoriPeriodiciAsync(RetePostazione r)
    {
        try
        {
            while (true)
            {
                // Waits on `_vita`, so counters keep being logged until `Chiudi`'s background work
                // has disposed the transport.
                await Task.Delay(r.Opzioni.IntervalloContatori, _tempo, _vita.Token);
                var testoFinale = $"Rete dell'impianto: {r.Contatori.Riassunto()}.";
                var contatori = r.Contatori.PerGiornale();
                Registra(TipoEventoAssistenza.ContatoriRete, testoFinale, contatori: contatori);
            }
        }
        catch (OperationCanceledException) { }
    }

    private async Task ChiudiReteAsync()
    {
        RetePostazione? r;
        lock (_gate) r = _rete;
        if (r is null) return;
        // Completing the queue lets the sending loop drain and end.
        r.VersoTecnico.Writer.TryComplete();
        string? problema = null;
        // A failure while disposing the card is kept for the final log line.
        try { await r.Scheda.DisposeAsync(); }
        catch (Exception e) { problema = e.Message; }
        try
        {
            // Waits for the three loops for at most 5 s. A timeout or fault in them is ignored.
            await Task.WhenAll([r.Cattura, r.Invio, r.Periodico]).WaitAsync(TimeSpan.FromSeconds(5));
        }
        catch (Exception) { }
        var finale = $"Rete chiusa sulla scheda {r.Opzioni.Info}: {r.Contatori.Riassunto()}." + (problema is null ? "" : " Chiusura della scheda non pulita: " + problema + ".");
        var contatori = r.Contatori.PerGiornale();
        Registra(TipoEventoAssistenza.ReteChiusa, finale, contatori: contatori);
    }

    private async Task ScadenzaAsync(TimeSpan durata)
    {
        // Cancelling `_vita` ends the wait without closing the session again.
        try { await Task.Delay(durata, _tempo, _vita.Token); }
        catch (OperationCanceledException) { return; }
        Chiudi($"durata massima della sessione raggiunta ({Durata(durata)})", avvisa: true);
    }

    private void Chiudi(string motivo, bool avvisa)
    {
        // Only the first call goes on, so the first reason is the one kept.
        if (Interlocked.Exchange(ref _chiusa, 1) == 1) return;
        MotivoChiusura = motivo;
        // Cancelling `_ingresso` here stops the flows, the network loops and pending sends before
        // the sockets are dropped.
        try { _ingresso.Cancel(); } catch (Exception) { }
        List<FlussoPostazione> capi;
        // The sockets are disposed outside the lock. The flows stay in `_flussi` so that `Fine`
        // can log them.
        lock (_gate) capi = _flussi.Values.ToList();
        foreach (var f in capi)
        {
            try { f.Tcp?.Dispose(); } catch (Exception) { }
        }

        // The channel is captured now for the background work.
        var canale = _canale;
        // Warning the technician takes at most about 2 s. The transport is disposed next, then the
        // timers are stopped, and `finally` always completes `_chiusura` so that `Fine` is
        // released.
        _ = Task.Run(async () =>
        {
            try
            {
                if (avvisa && canale is not null)
                    await ProvaAMandare(canale, Messaggio.ConTesto(TipoMessaggio.Chiudi, 0, motivo));
                try { await _trasporto.DisposeAsync(); } catch (Exception) { }
                try { _vita.Cancel(); } catch (ObjectDisposedException) { }
            }
            finally { _chiusura.TrySetResult(); }
        });
    }

    /// <summary>
    /// Manda un messaggio senza aspettare il tecnico piu' di due secondi: se il canale e' gia'
    /// chiuso, la scrittura fallisce o resta sospesa e l'attesa non si protrae.
    /// </summary>
    internal static async Task ProvaAMandare(CanaleCifrato canale, Messaggio m)
    {
        // The token asks the send to give up after 2 s.
        var cortesia = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        var invio = canale.InviaAsync(m.Codifica(), cortesia.Token);
        // The continuation reads the exception of a send that failed after this method stopped
        // waiting.
        invio.ContinueWith(
            static t => t.Exception,
            TaskContinuationOptions.ExecuteSynchronously | TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled);
        // The wait is also capped at 2 s, whether or not `InviaAsync` honours the token.
        try { await invio.WaitAsync(TimeSpan.FromSeconds(2)); } catch (Exception) { }
    }

    private async Task<string> Fine(Task? ricezione)
    {
        // Has no effect if the session has already closed, but guarantees closing has started.
        Chiudi("sessione terminata", avvisa: true);
        // Continues only once the transport has been disposed and the timers stopped.
        await _chiusura.Task;
        if (ricezione is not null)
        {
            // The receive task's failure is ignored, because the session is ending.
            try { await ricezione; } catch (Exception) { }
        }
        List<FlussoPostazione> capi;
        lock (_gate) capi = _flussi.Values.ToList();
        foreach (var f in capi)
            ChiudiFlusso(f, "fine della sessione", avvisa: false);
        await ChiudiReteAsync();
        // Disposes the encrypted channel if one exists, otherwise the transport directly.
        if (_canale is not null) await _canale.DisposeAsync(); else await _trasporto.DisposeAsync();
        string riepilogoRifiuti;
        Dictionary<string, long>? perIlGiornale = null;
        lock (_gate)
        {
            // Example: counts fuoriElenco 3 and numeroGiaUsato 1 give the text "fuoriElenco 3,
            // numeroGiaUsato 1" and the counters rifiuti.fuoriElenco = 3 and
            // rifiuti.numeroGiaUsato = 1.
            riepilogoRifiuti = _rifiutiPerMotivo.Count == 0 ? "" :
                " Richieste rifiutate o non riuscite: " +
                string.Join(", ", _rifiutiPerMotivo.Select(p => $"{p.Key} {p.Value}")) + ".";
            if (_rifiutiPerMotivo.Count > 0)
                perIlGiornale = _rifiutiPerMotivo.ToDictionary(p => "rifiuti." + p.Key, p => p.Value);
        }
        Registra(TipoEventoAssistenza.SessioneChiusa, "Sessione di assistenza chiusa: " + MotivoChiusura + "." + riepilogoRifiuti, contatori: perIlGiornale);
        Cambia(StatoPostazione.Chiusa);
        // Not null here, because `Chiudi` set it before `_chiusura` could complete.
        return MotivoChiusura!;
    }

    private async Task InviaSilenziosoAsync(Messaggio m)
    {
        var canale = _canale;
        // Without a channel, or once the session is closed, nothing is sent.
        if (canale is null || Chiusa) return;
        try { await canale.InviaAsync(m.Codifica(), _ingresso.Token); }
        catch (OperationCanceledException) { }
        catch (Exception e) when (e is IOException or SocketException or CanaleCompromessoException or ObjectDisposedException)
        { Chiudi("invio al tecnico non riuscito: " + e.Message, avvisa: false); }
    }

    private void Cambia(StatoPostazione s)
    {
        lock (_gate) _stato = s;
        // The event is raised after the lock is released, on the thread that changed the state.
        StatoCambiato?.Invoke(s);
    }

    private void Registra(TipoEventoAssistenza tipo, string testo, uint? flusso = null, int? bersaglio = null,
        long? versoBersaglio = null, long? dalBersaglio = null,
        IReadOnlyDictionary<string, long>? contatori = null)
    {
        try
        {
            // Each event is stamped with the injected clock and the technician's name from the
            // options.
            _giornale.Registra(new EventoAssistenza(_tempo.GetUtcNow(), tipo, testo, _opzioni.Tecnico,
                flusso, bersaglio, versoBersaglio, dalBersaglio, contatori));
        }
        catch (Exception)
        {
            // A session that cannot be recorded closes. `Chiudi` writes nothing to the journal, so
            // this cannot recurse.
            Chiudi("il giornale della postazione non accetta scritture", avvisa: true);
        }
    }

    private void Interrompi()
    {
        Chiudi("sessione interrotta dalla postazione", avvisa: true);
    }

    private sealed class RetePostazione
    {
        /// <summary>
        /// The loop tasks start out completed, so `ChiudiReteAsync` can wait on all three even if
        /// some never started.
        /// </summary>
        public Task Cattura;
        public Task Invio;
        public Task Periodico;

        public RetePostazione(ISchedaLivello2 scheda, FiltroTrame filtro, PhysicalAddress mac, OpzioniRete opzioni)
        {
            Scheda = scheda;
            Filtro = filtro;
            Mac = mac;
            Opzioni = opzioni;
            Contatori = new ContatoriRete();
            Segnalati = new HashSet<(Direzione, MotivoScarto)>();
            // The capacity is at least 1. One writer (`CatturaAsync`) and one reader
            // (`InviaTrameAlTecnicoAsync`) match the single-reader and single-writer options.
            VersoTecnico = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(Math.Max(1, opzioni.CodaVersoTecnico))
            {
                FullMode = BoundedChannelFullMode.Wait,
                SingleReader = true,
                SingleWriter = true,
            });
            Cattura = Task.CompletedTask;
            Invio = Task.CompletedTask;
            Periodico = Task.CompletedTask;
        }

        public ISchedaLivello2 Scheda { get; }
        public FiltroTrame Filtro { get; }
        public PhysicalAddress Mac { get; }
        public OpzioniRete Opzioni { get; }
        public ContatoriRete Contatori { get; }
        public HashSet<(Direzione, MotivoScarto)> Segnalati { get; }
        public Channel<byte[]> VersoTecnico { get; }
    }

    private sealed class FlussoPostazione
    {
        /// <summary>
        /// `Tcp` and `Rete` are null until the target connection exists. `Aperto` marks a flow that
        /// reached its target, and `Chiuso` is set under `_gate` by `ChiudiFlusso`.
        /// </summary>
        public TcpClient? Tcp;
        public NetworkStream? Rete;
        public bool Aperto;
        public bool Chiuso;
        /// <summary>
        /// Byte counters updated and read with Interlocked.
        /// </summary>
        public long VersoBersaglio;
        public long DalBersaglio;

        public FlussoPostazione(uint id, Bersaglio bersaglio, CancellationToken ingresso)
        {
            Id = id;
            Bersaglio = bersaglio;
            // Linked to the session's `_ingresso`. `ChiudiFlusso` cancels and disposes it.
            Annulla = CancellationTokenSource.CreateLinkedTokenSource(ingresso);
        }

        public uint Id { get; }
        public Bersaglio Bersaglio { get; }
        public CancellationTokenSource Annulla { get; }
    }
}
