/*
 * Connects to one OPC UA server as a client and turns PLC tag reads and writes into samples and
 * write outcomes. Opening a session runs ConfigurazioneAsync first: it builds the certificate
 * folders and the validator once and caches them. Identita then gets the credentials from the
 * postazione, EndpointAsync picks the only endpoint that matches the configured mode, policy and
 * token, and the library's session factory opens the session. After that the keep-alive,
 * SessionReconnectHandler and Riconnesso keep the session alive, and Chiudi tears it down. Reads
 * and writes get their session from SessionePerLeggereAsync, which opens one on demand but waits
 * AttesaFraTentativi after a failure, and they send every library call through ChiamataAsync.
 * _gate lets only one caller open a session at a time, and _stato guards the fields shared with
 * the library's callback threads.
 */
using System.Globalization;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using Opc.Ua;
using Opc.Ua.Client;
using Opc.Ua.Configuration;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Drivers;

/// <summary>
/// Driver OPC UA di Zalvoro: il **client** OPC UA standard, che come tutti i driver espone
/// soltanto lettura/scrittura di valori di un PLC.
///
/// <para><b>Indirizzi.</b> Un tag OPC UA punta a un <c>NodeId</c>: vedi <see cref="OpcUaNodeId"/>
/// per la forma testuale. Il tipo del tag corrisponde al BuiltInType del valore del nodo; un
/// nodo di tipo diverso dà campione cattivo, senza convertire in silenzio.</para>
///
/// <para><b>Sicurezza: la decide il progetto.</b> Il modo canale e la politica si usano come
/// li ha chiesti chi configura, senza ripiego su un altro endpoint. Un certificato del server
/// è fidato solo se la sua impronta è fra quelle dichiarate della postazione
/// (<see cref="CertificatiOpcUa"/>): uno sconosciuto si rifiuta e si registra nella cartella
/// dei rifiutati; diventa fidato solo spostandolo a mano nella cartella dei fidati.</para>
///
/// <para><b>Credenziali.</b> Per l'accesso con utente e password la credenziale non sta nella
/// configurazione della connessione: <see cref="OpcUaTarget"/> ne porta solo il nome, e
/// utente e password si chiedono alla postazione (<see cref="PostazioneOpcUa"/>); se
/// mancano non ci si collega.</para>
/// </summary>
public sealed class OpcUaDriver : IPlcController, IPlcReader, IDisposable
{
    /// <summary>
    /// Massimo di nodi per una sola Read quando il server non annuncia il proprio
    /// (OperationLimits.MaxNodesPerRead = 0 vuol dire «non annuncio»).
    /// </summary>
    public const int MassimoNodiPredefinito = 1000;

    // the code part of a status code, without the flag bits
    private const uint MascheraCodice = 0xFFFF0000;

    /// <summary>
    /// Connection settings that every step reads: endpoint URL, channel mode, security policy name,
    /// authentication kind and credential name.
    /// </summary>
    private readonly OpcUaTarget _target;
    /// <summary>
    /// Supplies the instants stamped on samples and write outcomes; the backoff timing uses
    /// Environment.TickCount64 instead.
    /// </summary>
    private readonly IClockLike _clock;
    /// <summary>
    /// Source of the certificate folder and of the user credentials looked up by name at each
    /// connection.
    /// </summary>
    private readonly PostazioneOpcUa _postazione;
    /// <summary>
    /// Every timeout the driver uses: connection, request, keep-alive, reconnect period and limit,
    /// and the wait between failed attempts.
    /// </summary>
    private readonly TempiOpcUa _tempi;
    // a silent telemetry context: the library's logging goes nowhere
    private readonly ITelemetryContext _telemetria = new TelemetriaMuta();
    /// <summary>
    /// One permit: ConnectAsync and SessionePerLeggereAsync take it around ApriAsync, so only one
    /// session is opened at a time, and Dispose waits on it so that an open in progress finishes
    /// first.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Lock for _sessione, _riconnessione, the refusal records and the setting of _disposed; the
    /// library's keep-alive, reconnect and validation callbacks take it from their own threads.
    /// </summary>
    private readonly object _stato = new();
    /// <summary>
    /// Address to the instant of the tag's last change; ordinal keys, so two addresses that differ
    /// only in letter case are separate entries.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, DateTimeOffset> _variazioni
        = new(StringComparer.Ordinal);

    /// <summary>
    /// Built by the first successful ConfigurazioneAsync and reused by every later session, so the
    /// application certificate and the validator hook are set up only once.
    /// </summary>
    private ApplicationConfiguration? _config;
    /// <summary>
    /// The session in use; Riconnesso replaces it when the handler hands back a new one, and Chiudi
    /// sets it to null.
    /// </summary>
    private ISession? _sessione;
    /// <summary>
    /// Created together with each session; while it is null, AvviaRiconnessione does nothing, which
    /// is the state after Chiudi.
    /// </summary>
    private SessionReconnectHandler? _riconnessione;
    /// <summary>
    /// Volatile because ConnectAsync, InRiconnessione and SessionePerLeggereAsync read it without
    /// taking _stato.
    /// </summary>
    private volatile bool _inRiconnessione;

    // after a failure every try waits until AttesaFraTentativi has passed, and what it
    // says is the error of the last one: without this a dead server at every read would
    // be an endless, expensive sequence of connection attempts
    private long? _ultimoFallimento;
    /// <summary>
    /// Message of the last failed open or dropped session; readers put it into bad samples while
    /// the backoff lasts or a reconnection runs.
    /// </summary>
    private string? _ultimoErrore;

    /// <summary>
    /// Set under _stato, so that a keep-alive or reconnect callback checking it under the same lock
    /// does nothing after Dispose.
    /// </summary>
    private bool _disposed;
    /// <summary>
    /// The counters are changed with Interlocked and read with Interlocked.Read, so a 64-bit value
    /// is never seen half written.
    /// </summary>
    private long _richiesteLettura;
    private long _sessioniAperte;
    private long _riconnessioni;

    // the refusals the certificate validator saw during the current connection attempt,
    // used to explain why the session did not open
    private (X509Certificate2 Certificato, string Errore)? _rifiutato;
    /// <summary>
    /// A certificate refused for a reason other than being unknown, with its status and whether the
    /// postazione declared it; ApriAsync reports it ahead of _rifiutato.
    /// </summary>
    private (CertificatoOpcUa Certificato, StatusCode Stato, bool Fidato)? _nonValido;

    /// <param name="tempi">tempi dalla configurazione della postazione (<see cref="TempiOpcUa"/>); senza
    /// si usano i predefiniti del progetto</param>
    public OpcUaDriver(OpcUaTarget target, IClockLike clock, PostazioneOpcUa postazione, TempiOpcUa? tempi = null)
    {
        _target = target;
        _clock = clock;
        _postazione = postazione;
        // Without tempi, TempiOpcUa.Predefiniti supplies every timeout used below.
        _tempi = tempi ?? TempiOpcUa.Predefiniti;
    }

    /// <summary>chiamate di lettura fatte (chiamate fatte, non valori restituiti)</summary>
    public long RichiesteLettura => Interlocked.Read(ref _richiesteLettura);

    /// <summary>sessioni OPC UA aperte da quando il driver esiste</summary>
    public long SessioniAperte => Interlocked.Read(ref _sessioniAperte);

    /// <summary>riconnessioni concluse dal gestore di riconnessione; il keep-alive le avvia quando la
    /// connessione cade</summary>
    public long Riconnessioni => Interlocked.Read(ref _riconnessioni);

    public string Protocol => "OpcUa";
    /// <summary>
    /// Text of the target used in every message and in the CPU state.
    /// </summary>
    public string Endpoint => _target.Describe();

    /// <summary>sessione aperta e viva — non una promessa: il keep-alive la stacca appena l'endpoint
    /// smette di rispondere</summary>
    public bool IsConnected
    {
        get
        {
            // Both conditions are read under the lock, so the session swap in Riconnesso is never
            // seen halfway.
            lock (_stato)
            {
                // While a reconnection runs, the session counts as not connected whatever its own
                // Connected says.
                return !_inRiconnessione && _sessione is { Connected: true };
            }
        }
    }

    /// <summary>la sessione è caduta e si sta provando a ripristinarla</summary>
    public bool InRiconnessione => _inRiconnessione;

    /// <summary>
    /// Istante dell'ultima variazione del nodo <paramref name="address"/>: il SourceTimestamp
    /// dell'ultimo campione non cattivo, o il ServerTimestamp quando quello manca. <c>null</c>
    /// finché non c'è stato un campione con un istante valido, o da quando il tag è stato letto
    /// con esito cattivo — allora la storia si è tagliata e si ricomincia da capo. Sopravvive
    /// alle sessioni cadute.
    /// </summary>
    public DateTimeOffset? UltimaVariazione(string address)
        => _variazioni.TryGetValue(address, out DateTimeOffset t) ? t : null;

    // -- connessione -------------------------------------------------------

    public async Task<bool> ConnectAsync(CancellationToken ct = default)
    {
        // Any call after Dispose throws instead of opening a session that nothing would close.
        ObjectDisposedException.ThrowIf(_disposed, this);
        // A cancellation while waiting throws before the try, so a permit that was never taken is
        // not released.
        await _gate.WaitAsync(ct);
        try
        {
            // Checked again after the wait, because Dispose may have closed everything meanwhile.
            ObjectDisposedException.ThrowIf(_disposed, this);
            // A reconnection in progress counts as connected: the handler owns the session, and
            // ApriAsync would call Chiudi and discard that handler.
            if (IsConnected || _inRiconnessione) return true;
            // ApriAsync either succeeds or throws (OpcUaDriverException, or the caller's
            // cancellation), so this method returns true or throws and never returns false.
            await ApriAsync(ct);
            return true;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Drops the session and the handler but keeps the cached configuration, _variazioni and the
    /// backoff state; the next read opens a new session with the same certificate.
    /// </summary>
    public void Disconnect()
        => Chiudi();

    // -- configurazione ----------------------------------------------------

    private async Task<ApplicationConfiguration> ConfigurazioneAsync(CancellationToken ct)
    {
        // A build that throws leaves _config null, so the next connection attempt builds
        // everything again.
        if (_config is not null) return _config;

        string cartella = _postazione.CartellaCertificati;
        // The folder is created and closed to this user before the library writes certificates and
        // keys into it.
        CartellaSoloMia(cartella);

        // OPC Foundation's tree convention: «own» for this application's certificate (a
        // Directory store whose private keys live in own/private), all inside the
        // postazione's certificate folder.
        string cartellaOwn = Path.Combine(cartella, "own");
        // The machine name goes into both the certificate subject and the application URI, so the
        // application identity belongs to this host.
        string macchina = System.Environment.MachineName;
        // Gives the store paths under the certificate folder; Propri is where this application's
        // own certificate lives.
        CertificatiOpcUa i = new(cartella);
        CertificateIdentifierCollection propri =
        [
            new CertificateIdentifier
            {
                // A Directory store keeps certificates as files in folders, which the two folders
                // below are then closed around.
                StoreType = "Directory",
                StorePath = i.Propri,
                SubjectName = IdentitaOpcUa.Soggetto(macchina),
                CertificateType = ObjectTypeIds.RsaSha256ApplicationCertificateType,
            },
        ];

        // The instance logs through the silent telemetry, so the library's messages go nowhere.
        ApplicationInstance applicazione = new(_telemetria)
        {
            ApplicationName = "Zalvoro",
            ApplicationType = ApplicationType.Client,
        };

        // the operation timeout is the driver's own request time (TempiOpcUa.Richiesta)
        ApplicationConfiguration config = await applicazione
            .Build(IdentitaOpcUa.UriApplicazione(macchina), "urn:zalvoro:sapiusv2")
            .SetOperationTimeout((int)_tempi.Richiesta.TotalMilliseconds)
            .AsClient()
            // one minute, the same the driver asks for when it opens the session
            .SetDefaultSessionTimeout(60000)
            .AddSecurityConfiguration(propri, cartella, null)
            // trust is by the thumbprints the postazione declared and nothing else: what the
            // server presents is tested by Validazione below
            .SetAutoAcceptUntrustedCertificates(false)
            .SetAddAppCertToTrustedStore(false)
            .SetRejectSHA1SignedCertificates(true)
            .SetMinimumCertificateKeySize(2048)
            .SetMaxRejectedCertificates(-1)
            .CreateAsync(ct);

        // the driver registers the rejected certificates itself (RegistraRifiutato): the
        // library's own rejected store is turned off
        config.SecurityConfiguration.RejectedCertificateStore = null;
        // Brings the validator in line with the configuration as modified above, the removed
        // rejected store included.
        await config.CertificateValidator.UpdateAsync(config, ct);

        // the certificate stays between sessions, in the postazione's folder: built once,
        // the server sees the same one at every attempt
        if (!await applicazione.CheckApplicationInstanceCertificatesAsync(true, 60, ct))
            throw new OpcUaDriverException(
                "Il certificato applicativo di Zalvoro in «" + cartella + "» non è valido e non si è potuto creare: senza, nessuna sessione OPC UA con sicurezza.");

        // the own folder holds the private key: it is closed to everyone else too
        foreach (string pro in new[] { cartellaOwn, Path.Combine(cartellaOwn, "private") })
            if (Directory.Exists(pro)) CartellaSoloMia(pro);

        // Hooked after the certificate check, and only once because the configuration is cached;
        // Dispose unhooks it.
        config.CertificateValidator.CertificateValidation += Validazione;
        // Cached only after every step above has succeeded.
        _config = config;
        return config;
    }

    /// <summary>
    /// Creates the folder; on Unix it is readable only by this user (0700), on Windows it
    /// keeps the permissions it inherits.
    /// </summary>
    private static void CartellaSoloMia(string cartella)
    {
        // On Windows the folder is only created, and it keeps the permissions it inherits.
        if (OperatingSystem.IsWindows())
        {
            Directory.CreateDirectory(cartella);
            return;
        }

        // User read, write and execute only: the 0700 mode.
        const UnixFileMode CHIUSURA = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;
        // The mode given here applies only when the folder is new.
        Directory.CreateDirectory(cartella, CHIUSURA);
        // Applying the mode again also closes a folder that already existed; if this user cannot
        // change it, the folder stays as it is and the error is ignored.
        try { File.SetUnixFileMode(cartella, CHIUSURA); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Never accepts a certificate the library has refused: it only records why, so that the
    /// failed connection can explain it. An untrusted certificate whose thumbprint is not
    /// among the postazione's declared ones is kept as the refusal to ask about; any other
    /// refusal (dates, authority, revocation, weak algorithm) is kept as an invalid
    /// certificate, with whether the postazione already declared it trusted.
    /// </summary>
    private void Validazione(CertificateValidator validatore, CertificateValidationEventArgs e)
    {
        // Both flags are cleared explicitly, so this handler never accepts this certificate or the
        // rest of its chain; it only records what it saw.
        e.Accept = false;
        e.AcceptAll = false;

        // An event without an error is recorded as BadCertificateInvalid, so it ends in _nonValido
        // rather than as a trust question.
        StatusCode codice = e.Error?.StatusCode ?? StatusCodes.BadCertificateInvalid;

        try
        {
            // Described with an empty file name because nothing has been saved yet;
            // DomandaDiFiducia saves it later, if it is the one reported.
            CertificatoOpcUa descritto = CertificatiOpcUa.Descrivi(e.Certificate, "");
            // The declared list is asked of a new CertificatiOpcUa at every validation and
            // compared by SHA-256 thumbprint.
            bool fidato = new CertificatiOpcUa(_postazione.CartellaCertificati).DichiaratiFidati()
                .Any(f => f.ImprontaSha256 == descritto.ImprontaSha256);
            // The mask drops the flag bits, so an untrusted code with any low bits set still
            // counts as unknown.
            bool sconosciuto = (codice.Code & MascheraCodice) == StatusCodes.BadCertificateUntrusted;

            // Example: an undeclared untrusted certificate sets _rifiutato (only the first one is
            // kept); a declared certificate the library still calls untrusted goes to _nonValido
            // with Fidato true; a later expired-date refusal replaces a _nonValido that only said
            // untrusted, and nothing else replaces it.
            lock (_stato)
            {
                // the first refusal is kept; a refusal for another reason replaces one that
                // only said «untrusted»
                if (sconosciuto && !fidato) _rifiutato ??= (X509CertificateLoader.LoadCertificate(e.Certificate.RawData), Nome(codice));
                else if (_nonValido is null || (!sconosciuto && (_nonValido.Value.Stato.Code & MascheraCodice) == StatusCodes.BadCertificateUntrusted))
                    _nonValido = (descritto, codice, fidato);
            }
        }
        catch (Exception)
        {
            // the certificate cannot be described: it stays refused, the library's message
            // says what there is to say
        }
    }

    // -- apertura ----------------------------------------------------------

    private async Task ApriAsync(CancellationToken ct)
    {
        // Any previous session and handler are dropped first, so the driver never holds two
        // sessions.
        Chiudi();
        // Cleared so that a failure is explained only by the refusals seen during this attempt.
        lock (_stato) { _rifiutato = null; _nonValido = null; }
        using CancellationTokenSource limite = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Configuration, discovery and session creation share one Collegamento budget; the linked
        // token also ends the attempt when the caller cancels.
        limite.CancelAfter(_tempi.Collegamento);
        try
        {
            ApplicationConfiguration config = await ConfigurazioneAsync(limite.Token);
            // The credential is resolved before discovery, so a missing credential fails without
            // contacting the server.
            UserIdentity identita = Identita();
            EndpointDescription endpoint = await EndpointAsync(config, limite.Token);
            // The endpoint configuration is rebuilt from config; the request time set for
            // discovery does not carry over.
            ConfiguredEndpoint configurato = new(null, endpoint, EndpointConfiguration.Create(config));

            const uint TIMEOUT_SESSIONE_MS = 60000;
            // updateBeforeConnect false keeps the endpoint exactly as EndpointAsync chose and
            // rewrote it; checkDomain false skips comparing the domain in the server certificate
            // with the host connected to.
            ISession sessione = await new DefaultSessionFactory(_telemetria).CreateAsync(
                config,
                configurato,
                updateBeforeConnect: false,
                checkDomain: false,
                sessionName: "Zalvoro",
                sessionTimeout: TIMEOUT_SESSIONE_MS,
                identity: identita,
                preferredLocales: null,
                limite.Token);

            // The keep-alive is what notices a dead server; OnKeepAlive turns a bad keep-alive
            // into a reconnection.
            sessione.KeepAliveInterval = (int)_tempi.KeepAlive.TotalMilliseconds;
            sessione.KeepAlive += OnKeepAlive;

            // Session and handler are published together under the lock, and _inRiconnessione is
            // cleared, so readers see either the old state or the complete new one.
            lock (_stato)
            {
                _sessione = sessione;
                // A new handler for each session; RiconnessioneMassima is passed as its reconnect
                // limit in milliseconds.
                _riconnessione = new SessionReconnectHandler(_telemetria, reconnectAbort: true, (int)_tempi.RiconnessioneMassima.TotalMilliseconds);
                _inRiconnessione = false;
            }
            // Success ends the backoff, so the next failure starts a fresh wait.
            _ultimoFallimento = null;
            _ultimoErrore = null;
            // Counts sessions opened here and those handed back new by the handler in Riconnesso.
            Interlocked.Increment(ref _sessioniAperte);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // The caller's own cancellation passes through unchanged and does not set
            // _ultimoFallimento, so the next read tries again at once.
            throw;
        }
        catch (OpcUaDriverException ex)
        {
            // The driver's own messages (credential, endpoint, certificate creation) are kept as
            // they are and start the backoff.
            _ultimoFallimento = Environment.TickCount64;
            _ultimoErrore = ex.Message;
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure also starts the backoff, including the Collegamento time running
            // out, which Perche turns into a no-answer-in-time reason.
            _ultimoFallimento = Environment.TickCount64;
            (X509Certificate2? certificato, string errore)? rifiutato;
            (CertificatoOpcUa certificato, StatusCode stato, bool fidato)? nonValido;
            // The refusal records are copied under the lock because the validator writes them from
            // the library's threads.
            lock (_stato) { rifiutato = _rifiutato; nonValido = _nonValido; }
            // Priority: an invalid certificate first, then an unknown one turned into a trust
            // question, then the library's reason. Example: an expired certificate that was also
            // unknown is reported as expired.
            OpcUaDriverException rifiuto = nonValido is { } nv
                ? NonValido(nv.certificato, nv.stato, nv.fidato)
                : rifiutato is { } r
                    ? DomandaDiFiducia(r.certificato!, r.errore)
                    : new OpcUaDriverException(
                          $"Sessione OPC UA con {Endpoint} non aperta: {Perche(ex)}.");
            // The message readers will show while the backoff lasts is the same one this caller
            // gets.
            _ultimoErrore = rifiuto.Message;
            throw rifiuto;
        }
    }

    /// <summary>
    /// A certificate the postazione does not know: saved among the rejected ones of the
    /// postazione (or only described, when it cannot be saved) and turned into the question
    /// of whether to trust it.
    /// </summary>
    private CertificatoNonFidatoException DomandaDiFiducia(X509Certificate2 certificato, string errore)
    {
        // Saving into the rejected folder is attempted first; if it fails, the certificate is only
        // described, with an empty File.
        CertificatoOpcUa salvato;
        try { salvato = new CertificatiOpcUa(_postazione.CartellaCertificati).RegistraRifiutato(certificato); }
        catch (Exception) { salvato = CertificatiOpcUa.Descrivi(certificato, ""); }
        // NonFidato uses the empty File to tell the user to make the rejected folder writable
        // instead of naming a file to move.
        return NonFidato(salvato, errore);
    }

    private CertificatoNonFidatoException NonFidato(CertificatoOpcUa c, string errore)
    {
        CertificatiOpcUa postazione = new(_postazione.CartellaCertificati);
        // A non-empty File means the certificate was saved, so the message names that file and the
        // trusted folder it must be moved into.
        string dove = c.File.Length > 0
            ? $"sposta il file «{c.File}» nella cartella «{Path.Combine(postazione.Fidati, "certs")}», e alla lettura successiva il server " +
              "viene riconosciuto."
            : $"il certificato però non si è potuto salvare nella cartella «{Path.Combine(postazione.Rifiutati, "certs")}»: controlla che vi si " +
              $"possa scrivere e riprova la lettura; il file che comparirà lì va spostato nella cartella «{Path.Combine(postazione.Fidati, "certs")}».";
        // The exception also carries the certificate and the error, so callers can show them apart
        // from the message text.
        return new(
            $"Il server OPC UA {_target.EndpointUrl} si è presentato con un certificato che non è fra quelli fidati di questa " +
            $"postazione ({errore}): «{c.Soggetto}», impronta SHA-256 {c.ImprontaSha256} (SHA-1 {c.ImprontaSha1}), valido dal {CertificatiOpcUa.Data(c.ValidoDal)} al {CertificatiOpcUa.Data(c.ValidoFino)}. Non l'ho accettato e non mi collego: " +
            "un certificato non fidato non si accetta mai da solo. DOMANDA APERTA per chi è responsabile dell'impianto: confronta l'impronta con quella che mostra il PLC. Se è la stessa, il certificato si dichiara fidato a mano, perché Zalvoro non ha ancora un comando per farlo: " +
            dove + " Se non è la stessa non spostare niente: qualcuno si sta presentando al posto del PLC.",
            c, errore);
    }

    /// <summary>
    /// A certificate refused for a reason other than being unknown (dates, authority,
    /// revocation, minimum security): the message names the cause and says that declaring it
    /// trusted would not be enough.
    /// </summary>
    private OpcUaDriverException NonValido(CertificatoOpcUa c, StatusCode codice, bool fidato)
    {
        // Dates are written in UTC with the invariant culture, so the message reads the same on
        // every postazione.
        string Ora(DateTimeOffset o) => o.ToString("yyyy-MM-dd HH:mm 'UTC'", CultureInfo.InvariantCulture);
        // The dates are compared with the system clock rather than _clock, because the library
        // judged the certificate against the system clock.
        DateTimeOffset adesso = DateTimeOffset.UtcNow;
        string Quando()
        {
            // Example: ValidoDal a day ahead of now means "not yet valid"; ValidoFino in the past
            // means "expired"; otherwise the fault lies with the issuer's dates.
            if (c.ValidoDal > adesso)
                return $"non è ancora valido: vale dal {Ora(c.ValidoDal)}, e l'orologio della postazione segna {Ora(adesso)}. " +
                       "Controlla l'orologio della postazione e quello del PLC: uno dei due è sbagliato, o il certificato è stato rifatto con l'orologio del PLC avanti";
            if (c.ValidoFino < adesso)
                return $"è scaduto: valeva fino al {Ora(c.ValidoFino)}, e l'orologio della postazione segna {Ora(adesso)}. Va rinnovato " +
                       "sul PLC (il certificato nuovo si dichiarerà fidato quando si presenta); se il PLC dice che vale ancora, controlla l'orologio della postazione";
            // Reached when the certificate's own dates contain now, so only the dates of the
            // issuing authority are left as the cause.
            return "non è valido per le date, o non lo è quello dell'autorità che l'ha emesso: controlla gli orologi della postazione e del PLC e le date dei certificati";
        }
        // Masked so that the cases below match whatever flag bits the code carries.
        uint settore = codice.Code & MascheraCodice;
        string perche = settore switch
        {
            StatusCodes.BadCertificateTimeInvalid or StatusCodes.BadCertificateIssuerTimeInvalid => Quando(),
            StatusCodes.BadCertificatePolicyCheckFailed => "non rispetta la sicurezza minima: firma SHA-1 o chiave più corta di 2048 bit. Va rifatto sul PLC con SHA-256 e almeno 2048 bit",
            StatusCodes.BadCertificateChainIncomplete => "è emesso da un'autorità che la postazione non conosce: il certificato dell'autorità va messo fra le autorità della postazione (cartella «issuer» dei certificati OPC UA)",
            StatusCodes.BadCertificateRevocationUnknown or StatusCodes.BadCertificateIssuerRevocationUnknown => "è emesso da un'autorità di cui la postazione non ha la lista di revoca (CRL): non si sa se è stato revocato",
            StatusCodes.BadCertificateRevoked or StatusCodes.BadCertificateIssuerRevoked => "è stato revocato dall'autorità che l'ha emesso",
            _ => "non è valido",
        };
        // The text says whether the certificate was already declared, because declaring it trusted
        // does not clear these refusals.
        return new OpcUaDriverException(
            $"Il server OPC UA {_target.EndpointUrl} si è presentato con il certificato «{c.Soggetto}», impronta SHA-256 {c.ImprontaSha256}, che {perche} ({Nome(codice)}). " +
            (fidato
                ? "Su questa postazione è già dichiarato fidato: dichiararlo di nuovo non cambierebbe niente. "
                : "Non è fra i fidati della postazione, ma dichiararlo tale non basterebbe. ") +
            "Non l'ho accettato e non mi collego.");
    }

    private UserIdentity Identita()
    {
        // Anonymous access needs no credential and never consults the postazione.
        if (_target.Autenticazione == AutenticazioneOpcUa.Anonima) return new UserIdentity();
        string nome = _target.Credenziale ?? "";
        CredenzialeOpcUa? c;
        // Any error from the postazione becomes an OpcUaDriverException, so ApriAsync keeps its
        // message and starts the backoff.
        try { c = _postazione.Credenziale(nome); }
        catch (Exception ex) { throw new OpcUaDriverException($"La credenziale «{nome}» per {_target.EndpointUrl} non si legge sulla postazione: {ex.Message}"); }
        // A missing credential stops the connection and never falls back to anonymous access.
        if (c is null)
            throw new OpcUaDriverException(
                $"Manca sulla postazione la credenziale «{nome}» per {_target.EndpointUrl}: senza non mi collego (e non ripiego " +
                "sull'accesso anonimo). Zalvoro non ha ancora un modo per conservare utente e password di un server OPC UA, e la password non va scritta nella configurazione della connessione: finché manca, da qui si legge soltanto un server che ammette l'accesso anonimo (autenticazione Anonima).");
        // The password is passed to the library as UTF-8 bytes.
        return new UserIdentity(c.Utente, Encoding.UTF8.GetBytes(c.Password));
    }

    private async Task<EndpointDescription> EndpointAsync(ApplicationConfiguration config, CancellationToken ct)
    {
        // A malformed URL throws here, and ApriAsync reports it as a failed open.
        Uri uri = new(_target.EndpointUrl);
        EndpointConfiguration configurazione = EndpointConfiguration.Create(config);
        // Discovery is bounded by the connection time rather than the request time.
        configurazione.OperationTimeout = (int)_tempi.Collegamento.TotalMilliseconds;

        EndpointDescriptionCollection trovati;
        // The discovery client lives only as long as the GetEndpoints call; null asks for every
        // transport profile, and the filter below keeps opc.tcp.
        using (DiscoveryClient scoperta = await DiscoveryClient.CreateAsync(config, uri, configurazione, DiagnosticsMasks.None, ct))
            trovati = await scoperta.GetEndpointsAsync(null, ct);

        // Any value other than Sign or SignAndEncrypt maps to None.
        MessageSecurityMode modo = _target.Modo switch
        {
            ModoSicurezzaOpcUa.Sign => MessageSecurityMode.Sign,
            ModoSicurezzaOpcUa.SignAndEncrypt => MessageSecurityMode.SignAndEncrypt,
            _ => MessageSecurityMode.None,
        };
        // UriPolitica throws for a policy name it does not know, after discovery and before any
        // session is made.
        string politica = UriPolitica(_target.Politica);
        // The token type required of the endpoint follows the configured authentication.
        UserTokenType token = _target.Autenticazione == AutenticazioneOpcUa.Utente
            ? UserTokenType.UserName : UserTokenType.Anonymous;

        // Only exact matches pass: an opc.tcp URL, the same mode, the same policy URI compared
        // ordinally, and a token policy of the required type.
        var offerti = trovati
            .Where(e => (e.EndpointUrl?.StartsWith("opc.tcp", StringComparison.Ordinal) ?? false)
                        && e.SecurityMode == modo
                        && string.Equals(e.SecurityPolicyUri, politica, StringComparison.Ordinal)
                        && e.UserIdentityTokens.Any(t => t.TokenType == token))
            .ToList();

        // The first match in the server's own order is taken, unless the password check below
        // picks another.
        EndpointDescription? scelto = offerti.FirstOrDefault();

        // the user's password must not travel in the clear: it is protected only on a
        // SignAndEncrypt channel or by a token policy that names a security policy of its
        // own other than None. Without such an endpoint the driver does not connect, and the
        // user-name tokens that would send it in the clear are dropped from the one chosen.
        if (token == UserTokenType.UserName && scelto is not null)
        {
            // Among all the matches, not only the first, the first endpoint with a protected
            // user-name token is chosen.
            scelto = offerti.FirstOrDefault(e => e.UserIdentityTokens.Any(t => PasswordProtetta(e, t)));
            if (scelto is null)
                throw new OpcUaDriverException(
                    $"Il server {_target.EndpointUrl} offre l'endpoint {_target.Modo} {_target.Politica} con utente e password, ma " +
                    "senza cifrare la password (politica del token utente None): su un canale Sign, firmato e non cifrato, viaggerebbe leggibile sulla rete dell'impianto. Non mi collego. Usa il modo SignAndEncrypt, oppure fai dichiarare al server una politica di sicurezza per il token utente.");

            // Example: a Sign Basic256Sha256 endpoint with two user-name policies, one naming None
            // and one naming no policy. The second inherits Basic256Sha256 and stays; the None one
            // is removed, so the session cannot pick it.
            scelto.UserIdentityTokens = new UserTokenPolicyCollection(
                scelto.UserIdentityTokens.Where(t => t.TokenType != UserTokenType.UserName || PasswordProtetta(scelto, t)));
        }

        // Nothing matched the project's mode, policy and token, and the driver does not fall back
        // to another endpoint.
        if (scelto is null)
        {
            // Lists what the server does offer; Distinct merges endpoints that differ only in URL.
            string offre = string.Join("; ", trovati
                .Select(e => $"{e.SecurityMode} {SecurityPolicies.GetDisplayName(e.SecurityPolicyUri) ?? e.SecurityPolicyUri} " +
                             $"({string.Join("/", e.UserIdentityTokens.Select(t => t.TokenType))})")
                .Distinct());
            // Thrown as OpcUaDriverException, so ApriAsync keeps this message for the backoff.
            throw new OpcUaDriverException(
                $"Il server {_target.EndpointUrl} non offre un endpoint {_target.Modo} con la politica {_target.Politica} e " +
                $"l'accesso {(token == UserTokenType.UserName ? "con utente e password" : "anonimo")}. Offre: {offre}. " +
                "Non ripiego su un altro: la sicurezza del canale la decide il progetto, non il driver.");
        }

        // the returned endpoints carry whatever address the server took in its own
        // network (a 0.0.0.0, a container's address...): host and port are those the
        // driver was given, the rest of the URL is the server's
        Uri? reso = Utils.ParseUri(scelto.EndpointUrl);
        if (reso is not null && reso.Scheme == uri.Scheme)
            scelto.EndpointUrl = new UriBuilder(reso) { Host = uri.IdnHost, Port = uri.Port }.ToString();

        // The returned description may have been changed in place above, in its token list and its
        // URL.
        return scelto;
    }

    /// <summary>
    /// True when a user-name token policy does not carry the password in the clear, either
    /// because the channel is signed and encrypted, or because the policy names a security
    /// policy (its own SecurityPolicyUri, or the endpoint's when it names none) other than None.
    /// </summary>
    private static bool PasswordProtetta(EndpointDescription e, UserTokenPolicy t)
    {
        // Tokens of other types never count as protected passwords.
        if (t.TokenType != UserTokenType.UserName) return false;
        // On a SignAndEncrypt channel the whole message is encrypted, the token with it.
        if (e.SecurityMode == MessageSecurityMode.SignAndEncrypt) return true;
        // A token policy that names no policy inherits the endpoint's. Example: token empty and
        // endpoint Basic256Sha256 is protected; token None on a Sign endpoint is not.
        string politica = string.IsNullOrEmpty(t.SecurityPolicyUri) ? e.SecurityPolicyUri : t.SecurityPolicyUri!;
        return !string.IsNullOrEmpty(politica)
               && !string.Equals(politica, SecurityPolicies.None, StringComparison.Ordinal);
    }

    /// <summary>
    /// Exact, case-sensitive names; any other name, "none" included, throws.
    /// </summary>
    public static string UriPolitica(string nome) => nome switch
    {
        "None" => SecurityPolicies.None,
        "Basic256Sha256" => SecurityPolicies.Basic256Sha256,
        "Aes128_Sha256_RsaOaep" => SecurityPolicies.Aes128_Sha256_RsaOaep,
        "Aes256_Sha256_RsaPss" => SecurityPolicies.Aes256_Sha256_RsaPss,
        _ => throw new OpcUaDriverException($"La politica di sicurezza «{nome}» non è fra quelle ammesse."),
    };

    // -- keep-alive --------------------------------------------------------

    private void OnKeepAlive(ISession sessione, KeepAliveEventArgs e)
    {
        // Good keep-alives need nothing done.
        if (!ServiceResult.IsBad(e.Status)) return;
        // Checked under the lock, because keep-alives come from the library's thread and the
        // session may just have been replaced or closed.
        lock (_stato)
        {
            // a keep-alive of a session already replaced, or arriving during dispose, is
            // left alone
            if (_disposed || !ReferenceEquals(sessione, _sessione)) return;
        }
        // A keep-alive without status is reported as having no answer.
        AvviaRiconnessione(sessione, "keep-alive " + (e.Status is { } s ? Nome(s.StatusCode) : "senza risposta"));
        // Stops further keep-alives on this session while the handler works on it.
        e.CancelKeepAlive = true;
    }

    private void AvviaRiconnessione(ISession sessione, string perche)
    {
        // The handler is taken under the lock so that Chiudi, which sets it to null, cannot race
        // with the start.
        SessionReconnectHandler reconnect;
        lock (_stato)
        {
            // Does nothing after Dispose, for a session that has already been replaced, or once
            // Chiudi has removed the handler.
            if (_disposed || !ReferenceEquals(sessione, _sessione) || _riconnessione is null) return;
            reconnect = _riconnessione;
            // From here on, readers get the reason below right away instead of using the session.
            _inRiconnessione = true;
            _ultimoErrore = $"sessione OPC UA con {Endpoint} caduta ({perche}): in riconnessione";
        }
        try
        {
            // Riconnessione is the retry period; the handler calls Riconnesso when it has a
            // session again.
            reconnect.BeginReconnect(sessione, (int)_tempi.Riconnessione.TotalMilliseconds, Riconnesso);
        }
        catch (Exception ex)
        {
            // The failure is kept for readers as _ultimoErrore.
            _ultimoErrore = "riconnessione con " + Endpoint + " non avviata: " + ex.Message;
            // Chiudi drops everything and leaves _ultimoFallimento as it was, so after a
            // successful session it is null and the next read tries a fresh ApriAsync at once.
            Chiudi();
        }
    }

    /// <summary>
    /// Runs on the handler's thread when a reconnection ends.
    /// </summary>
    private void Riconnesso(object? mittente, EventArgs e)
    {
        ISession? vecchia = null;
        lock (_stato)
        {
            // Ignores callbacks after Dispose, and callbacks from a handler that Chiudi has
            // already dropped.
            if (_disposed || !ReferenceEquals(mittente, _riconnessione)) return;
            // The handler's session is either the same session reactivated or a new one that
            // replaces it.
            ISession? nuova = _riconnessione!.Session;
            // A new session is swapped in, its keep-alive is hooked once (the removal first guards
            // against a double subscription) and it is counted as opened.
            if (nuova is not null && !ReferenceEquals(nuova, _sessione))
            {
                vecchia = _sessione;
                _sessione = nuova;
                nuova.KeepAlive -= OnKeepAlive;
                nuova.KeepAlive += OnKeepAlive;
                Interlocked.Increment(ref _sessioniAperte);
            }
            // The drop message is cleared and readers may use the session again.
            if (nuova is not null)
            {
                _ultimoErrore = null;
                Interlocked.Increment(ref _riconnessioni);
            }
            else
            {
                _ultimoErrore = $"sessione OPC UA con {Endpoint} non ripresa dalla riconnessione";
            }
            _inRiconnessione = false;
        }
        // The replaced session is closed in the background and outside the lock, so a slow server
        // does not hold up the callback.
        if (vecchia is not null) _ = Task.Run(() => ChiudiOrfanaAsync(vecchia));
    }

    /// <summary>
    /// The session the reconnect handler replaced with a new one: reconnected only to close
    /// it properly on the server, within the connection time, then disposed. Failures are
    /// ignored.
    /// </summary>
    private async Task ChiudiOrfanaAsync(ISession vecchia)
    {
        // Detached first, so the orphan's keep-alives cannot start another reconnection.
        vecchia.KeepAlive -= OnKeepAlive;
        try
        {
            using CancellationTokenSource limite = new(_tempi.Collegamento);
            // The orphan is reconnected only so that it can be closed properly on the server, with
            // its subscriptions deleted; both steps share the Collegamento budget.
            await vecchia.ReconnectAsync(limite.Token);
            await vecchia.CloseAsync((int)_tempi.Richiesta.TotalMilliseconds, deleteSubscriptions: true, limite.Token);
        }
        catch (Exception)
        {
        }
        finally
        {
            // Disposed whatever the outcome of the close.
            try { vecchia.Dispose(); } catch (Exception) { }
        }
    }

    /// <summary>
    /// Used by ApriAsync, Disconnect, Dispose and a failed reconnection start.
    /// </summary>
    private void Chiudi()
    {
        // The session and handler are taken and cleared under the lock, then released outside it,
        // so a slow close never blocks readers waiting on _stato.
        ISession? vecchia; SessionReconnectHandler? reconnect;
        lock (_stato)
        {
            vecchia = _sessione;
            reconnect = _riconnessione;
            _sessione = null;
            _riconnessione = null;
            _inRiconnessione = false;
        }
        // Once _riconnessione is null, Riconnesso ignores any late callback from this handler.
        try { reconnect?.Dispose(); }
        catch (Exception) { }
        // Closed on the server first, then disposed.
        if (vecchia is not null) Butta(vecchia, chiudi: true);
    }

    /// <summary>
    /// Detaches the keep-alive and disposes the session; with <paramref name="chiudi"/> it
    /// first tries to close it on the server, waiting at most two seconds, so that a server
    /// that no longer answers does not hold up the driver.
    /// </summary>
    private void Butta(ISession s, bool chiudi = false)
    {
        // Detached first, so keep-alives from the session being closed start nothing.
        s.KeepAlive -= OnKeepAlive;
        // With chiudi, the close runs in Task.Run with its own one-second token and is waited on
        // for at most two seconds; any error or timeout is ignored.
        if (chiudi)
        {
            try
            {
                using CancellationTokenSource limite = new(TimeSpan.FromSeconds(1));
                Task<StatusCode> chiusura = Task.Run(() => s.CloseAsync(limite.Token));
                chiusura.Wait(TimeSpan.FromSeconds(2));
            }
            catch (Exception) { }
        }
        // Disposal errors are ignored, so Chiudi always completes.
        try { s.Dispose(); }
        catch (Exception) { }
    }

    // -- sessione per le letture di un PLC ---------------------------------

    /// <summary>the session to read with, <c>null</c> and why otherwise</summary>
    private async Task<(ISession? sessione, string? perche)> SessionePerLeggereAsync(CancellationToken ct)
    {
        // After Dispose no session is opened, and the reason goes into the bad samples.
        if (_disposed) return (null, "driver chiuso");

        // During a reconnection, readers neither wait nor open a session; they get the drop
        // message.
        if (_inRiconnessione)
            return (null, _ultimoErrore ?? "sessione OPC UA con " + Endpoint + " in riconnessione");

        ISession? sessione;
        lock (_stato) { sessione = _sessione; }
        // Fast path without the gate: an open, connected session is used directly.
        if (sessione is not null && sessione.Connected) return (sessione, null);

        // Example: AttesaFraTentativi of 5000 ms and a failure 2000 ms ago give dal 2000, so the
        // reader gets the last error plus "next attempt in 3000 ms" and no connection is tried.
        if (_ultimoFallimento is { } t)
        {
            long dal = Environment.TickCount64 - t;
            long attesa = (long)_tempi.AttesaFraTentativi.TotalMilliseconds;
            if (dal < attesa)
                return (null, (_ultimoErrore ?? "l'ultimo tentativo di collegamento è fallito") + $" (prossimo tentativo fra {attesa - dal} ms)");
        }

        // Only one caller opens a session; the others wait here.
        await _gate.WaitAsync(ct);
        try
        {
            // Checked again after the wait, because Dispose may have closed everything meanwhile.
            if (_disposed) return (null, "driver chiuso");
            lock (_stato) { sessione = _sessione; }
            // Checked again after the wait, because the caller that held the gate may have opened
            // the session in the meantime.
            if (sessione is { Connected: true }) return (sessione, null);
            // A failure comes back as a reason, never as an exception; only the caller's
            // cancellation propagates.
            await ApriAsync(ct);
            // Read under the lock, because a keep-alive may already have cleared or replaced the
            // new session.
            lock (_stato) return (_sessione, _sessione is null ? "sessione non aperta" : null);
        }
        catch (OpcUaDriverException ex)
        {
            return (null, ex.Message);
        }
        finally
        {
            _gate.Release();
        }
    }

    // -- lettura -----------------------------------------------------------

    /// <summary>
    /// The OPC UA built-in type that a tag of the given data type must have on the server;
    /// <c>null</c> for the types this driver does not handle.
    /// </summary>
    public static BuiltInType? TipoOpcUa(PlcDataType t) => t switch
    {
        PlcDataType.Bool => BuiltInType.Boolean,
        PlcDataType.Byte => BuiltInType.Byte,
        PlcDataType.SInt => BuiltInType.SByte,
        PlcDataType.Int => BuiltInType.Int16,
        PlcDataType.UInt or PlcDataType.Word => BuiltInType.UInt16,
        PlcDataType.DInt => BuiltInType.Int32,
        PlcDataType.UDInt or PlcDataType.DWord => BuiltInType.UInt32,
        PlcDataType.LInt => BuiltInType.Int64,
        PlcDataType.ULInt => BuiltInType.UInt64,
        PlcDataType.Real => BuiltInType.Float,
        PlcDataType.LReal => BuiltInType.Double,
        PlcDataType.String => BuiltInType.String,
        _ => null,
    };

    /// <summary>
    /// A single read is a one-item ReadManyAsync, with the same rules and the same history
    /// handling.
    /// </summary>
    public async Task<PlcSample> ReadAsync(string address, PlcDataType dataType, CancellationToken ct = default)
        => (await ReadManyAsync([(address, dataType)], ct))[0];

    public async Task<IReadOnlyList<PlcSample>> ReadManyAsync(
        IReadOnlyList<(string Address, PlcDataType DataType)> items, CancellationToken ct = default)
    {
        // Every slot is filled in item order: by validation, by the missing session, or by the
        // Read.
        PlcSample[] risultati = new PlcSample[items.Count];
        // Keeps the original index, so that blocks and replies can be written back into risultati.
        List<(int Indice, OpcUaNodeId Nodo)> validi = [];

        // Each item is validated on its own, so a bad address or an unsupported type makes only
        // that item bad.
        for (int i = 0; i < items.Count; i++)
        {
            try
            {
                if (TipoOpcUa(items[i].DataType) is null)
                    throw new PlcAddressException($"Il tipo {items[i].DataType} non è gestito dal driver OPC UA.");
                validi.Add((i, OpcUaNodeId.Parse(items[i].Address, items[i].DataType)));
            }
            catch (PlcAddressException ex)
            {
                risultati[i] = Cattivo(items[i], _clock.Now, ex.Message);
            }
        }

        // When every item is invalid, the server is not contacted and no session is opened.
        if (validi.Count > 0)
        {
            (ISession? sessione, string? perche) = await SessionePerLeggereAsync(ct);
            if (sessione is null)
            {
                // Every valid item gets the same no-connection reason.
                foreach ((int Indice, OpcUaNodeId Nodo) n in validi)
                    risultati[n.Indice] = Cattivo(items[n.Indice], _clock.Now,
                        $"non collegato a {Endpoint} ({perche}): senza campione non si può affermare lo stato attuale");
            }
            else
            {
                // the server says how many nodes it takes in one request; 0 is «no limit
                // declared» and the driver's own default applies
                uint annunciato = sessione.OperationLimits?.MaxNodesPerRead is > 0 and var n ? n : MassimoNodiPredefinito;
                // Example: MaxNodesPerRead 0 gives 1000, so 2500 valid nodes go in blocks of 1000,
                // 1000 and 500, which is three Read calls. A huge announced limit is capped at
                // int.MaxValue for Chunk.
                int massimo = (int)Math.Min(annunciato, int.MaxValue);

                // Blocks are read one after another on the same session.
                foreach ((int Indice, OpcUaNodeId Nodo)[] blocco in validi.Chunk(massimo))
                {
                    // Cancellation is checked between blocks; slots of blocks never read stay
                    // unfilled when this throws.
                    ct.ThrowIfCancellationRequested();
                    await LeggiBloccoAsync(sessione, blocco, items, risultati, ct);
                }
            }
        }

        // a tag that ended with a bad sample loses its change history
        var finale = risultati.ToList();
        // Every bad sample removes the address's history, including address errors and
        // no-connection samples that never reached Campione.
        for (int i = 0; i < finale.Count; i++)
            if (finale[i].Quality == SampleQuality.Bad)
                _variazioni.TryRemove(items[i].Address, out _);
        // The list has one sample per item, in the order of the input.
        return finale;
    }

    /// <summary>
    /// Only the field names differ from PlcSample.Bad.
    /// </summary>
    private static PlcSample Cattivo((string Indirizzo, PlcDataType Tipo) item, DateTimeOffset at, string why)
        => PlcSample.Bad(item.Indirizzo, item.Tipo, at, why);

    private async Task LeggiBloccoAsync(
        ISession sessione, (int Indice, OpcUaNodeId Nodo)[] blocco,
        IReadOnlyList<(string Address, PlcDataType DataType)> items,
        PlcSample[] risultati, CancellationToken ct)
    {
        // richiesta and inviati grow together, so the k-th reply belongs to items[inviati[k]].
        ReadValueIdCollection richiesta = [];
        List<int> inviati = [];
        foreach ((int Indice, OpcUaNodeId Nodo) n in blocco)
        {
            // A node whose namespace URI the server does not know becomes bad here and is left out
            // of the request.
            NodeId? nodeId = NodeIdDi(sessione, n.Nodo, out string? errore);
            if (nodeId is null)
            {
                risultati[n.Indice] = Cattivo(items[n.Indice], _clock.Now, errore!);
                continue;
            }
            richiesta.Add(new ReadValueId { NodeId = nodeId, AttributeId = Attributes.Value });
            inviati.Add(n.Indice);
        }
        // When nothing is left to send, there is no Read and no count.
        if (inviati.Count == 0) return;

        DataValueCollection? mandati;
        try
        {
            // Counted before the call, so failed Reads count too.
            Interlocked.Increment(ref _richiesteLettura);
            // maxAge 0 asks the server for a fresh value from its source; TimestampsToReturn.Both
            // requests both the source and the server timestamps that Campione uses.
            ReadResponse risposta = await ChiamataAsync(t => sessione.ReadAsync(null, 0, TimestampsToReturn.Both, richiesta, t), ct);
            mandati = risposta.Results;
        }
        catch (OpcUaDriverException ex)
        {
            // A failed call makes the whole block bad with the same message.
            foreach (int i in inviati)
                risultati[i] = Cattivo(items[i], _clock.Now, ex.Message);
            return;
        }

        // One arrival instant is shared by every sample of the block.
        DateTimeOffset arrivo = _clock.Now;
        // Replies are matched by position, so a wrong count leaves no reply that can be trusted,
        // and all of them become bad.
        if (mandati is null || mandati.Count != inviati.Count)
        {
            foreach (int i in inviati)
                risultati[i] = Cattivo(items[i], arrivo,
                    $"risposta di {Endpoint} con {mandati?.Count ?? 0} valori per {inviati.Count} nodi: non vale");
            return;
        }

        // Each reply goes to the item that sent it, through inviati.
        for (int k = 0; k < inviati.Count; k++)
            risultati[inviati[k]] = Campione(items[inviati[k]], mandati[k], arrivo);
    }

    /// <summary>
    /// The library's NodeId for the driver's address: a namespace given by URI is looked up
    /// in the server's namespace table, since its index is the server's to choose; an
    /// address without a URI uses its index as it is.
    /// </summary>
    private static NodeId? NodeIdDi(ISession sessione, OpcUaNodeId nodo, out string? errore)
    {
        // A namespace URI is looked up in the current session's table at each call, so a
        // reconnection to a server with a different table still resolves correctly.
        errore = null;
        ushort indice;
        if (nodo.UriSpazio is { } uri)
        {
            int posto = sessione.NamespaceUris.GetIndex(uri);
            if (posto < 0)
            {
                errore = $"NodeId {nodo.Original}: lo spazio dei nomi «{uri}» non esiste su questo server.";
                return null;
            }
            indice = (ushort)posto;
        }
        else
        {
            // An address without an index uses namespace 0.
            indice = (ushort)nodo.IndiceSpazio.GetValueOrDefault();
        }

        // Genere chooses the identifier form: 'i' numeric with NumberStyles.None (digits only, no
        // sign or spaces), 'g' a Guid, 'b' base64 bytes, anything else a string.
        return nodo.Genere switch
        {
            'i' => new NodeId(uint.Parse(nodo.Identificatore, NumberStyles.None, CultureInfo.InvariantCulture), indice),
            'g' => new NodeId(Guid.Parse(nodo.Identificatore), indice),
            'b' => new NodeId(Convert.FromBase64String(nodo.Identificatore), indice),
            _ => new NodeId(nodo.Identificatore, indice),
        };
    }

    private PlcSample Campione((string Indirizzo, PlcDataType Tipo) item, DataValue dv, DateTimeOffset ora)
    {
        // the moment of the last change is the value's source timestamp, or the server's
        // when the source gives none; a bad sample cuts the history
        DateTimeOffset verso = ora;
        // History rule: a good or uncertain status with a valid source timestamp, or else a valid
        // server timestamp, records that instant; a bad status, or no usable timestamp, removes
        // the entry.
        StatusCode stato = dv.StatusCode;
        if (!StatusCode.IsBad(stato)
            && (Istante(dv.SourceTimestamp) ?? Istante(dv.ServerTimestamp)) is { } quando)
            _variazioni[item.Indirizzo] = quando;
        else
            _variazioni.TryRemove(item.Indirizzo, out _);

        // only a good status with a value of the declared type gives a good sample;
        // uncertain is kept apart from bad for the diagnostics, but is not used as good
        if (StatusCode.IsBad(stato))
            return PlcSample.Bad(item.Indirizzo, item.Tipo, ora,
                "il server dà la qualità " + Nome(stato) + " per " + item.Indirizzo);
        // Checked after the bad status, so a type mismatch is reported only for a value the server
        // calls valid.
        string? fuoriPosto = PercheNonDelTipo(dv.WrappedValue, item.Tipo);
        if (fuoriPosto is not null)
            return PlcSample.Bad(item.Indirizzo, item.Tipo, ora, item.Indirizzo + ": " + fuoriPosto);
        // Uncertain is tested after the type check, so an uncertain value of the wrong type is
        // bad. Good and uncertain samples carry verso, which is the arrival instant; the source
        // instant goes only into _variazioni.
        if (StatusCode.IsUncertain(stato))
            return PlcSample.Uncertain(item.Indirizzo, item.Tipo, verso,
                $"il server dà la qualità incerta {Nome(stato)} per {item.Indirizzo}: il valore non si usa come buono");
        // The value is passed as the library gives it, with no conversion.
        return PlcSample.Good(item.Indirizzo, item.Tipo, dv.Value, verso);
    }

    /// <summary>
    /// DateTime.MinValue or a year before 1990 gives null, so the server timestamp is tried next;
    /// the kind is set to Utc without shifting the value.
    /// </summary>
    private static DateTimeOffset? Istante(DateTime t)
        => t == DateTime.MinValue || t.Year < 1990 ? null : new(DateTime.SpecifyKind(t, DateTimeKind.Utc));

    /// <summary>why the Variant does not match the data type of the tag, or <c>null</c> when it does — never a conversion</summary>
    private static string? PercheNonDelTipo(Variant v, PlcDataType tipo)
    {
        // Callers have already rejected the types that TipoOpcUa maps to null, so the value is
        // always present here.
        BuiltInType atteso = TipoOpcUa(tipo)!.Value;
        // A Null value is never taken as a value of any type.
        if (v.Value is null) return "il server non dà nessun valore (Null)";
        // A non-negative ValueRank means an array of some dimension; a scalar tag never accepts
        // it.
        if (v.TypeInfo is { ValueRank: >= 0 } opera)
            return $"il nodo è un array ({opera.BuiltInType}[]), il tag è uno scalare {tipo}";
        BuiltInType reale = v.TypeInfo?.BuiltInType ?? BuiltInType.Null;
        // Example: an Int tag expects Int16, so a node giving Int32 is a mismatch even when the
        // number would fit.
        if (reale != atteso)
            return $"il server dà un {reale}, il tag è dichiarato {tipo} ({atteso}): correggi il tipo del tag. " +
                   "Non si converte in silenzio: un numero di un altro tipo è un altro numero";
        return null;
    }

    // -- scrittura ---------------------------------------------------------

    public async Task<PlcWriteOutcome> WriteAsync(
        string address, PlcDataType dataType, object? value, CancellationToken ct = default)
    {
        // Type, address and value are checked before any session is used, so bad input never
        // reaches the server.
        DateTimeOffset inizio = _clock.Now;
        if (TipoOpcUa(dataType) is null)
            return new PlcWriteOutcome(address, dataType, value, false, inizio, null,
                $"Il tipo {dataType} non è gestito dal driver OPC UA.");

        OpcUaNodeId nodo;
        try { nodo = OpcUaNodeId.Parse(address, dataType); }
        catch (PlcAddressException ex) { return new PlcWriteOutcome(address, dataType, value, false, inizio, null, ex.Message); }

        object convertito;
        // Until it is converted, the outcome carries the caller's original value; after that, the
        // converted one.
        if (!PlcValueParser.TryConvert(value, dataType, out convertito, out string? perche))
            return new PlcWriteOutcome(address, dataType, value, false, inizio, null, perche);

        (ISession? sessione, string? motivo) = await SessionePerLeggereAsync(ct);
        if (sessione is null)
            return new PlcWriteOutcome(address, dataType, convertito, false, _clock.Now, null,
                $"Non collegato a {Endpoint} ({motivo}).");

        // An unknown namespace URI fails the write before anything is sent.
        NodeId? id = NodeIdDi(sessione, nodo, out string? errore);
        if (id is null)
            return new PlcWriteOutcome(address, dataType, convertito, false, _clock.Now, null, errore);

        try
        {
            // the value is read first: when the node gives a value of another type than the
            // tag's, the write is not sent
            ReadValueIdCollection verifica = [new ReadValueId { NodeId = id, AttributeId = Attributes.Value }];
            // The pre-read counts as a read call.
            Interlocked.Increment(ref _richiesteLettura);
            ReadResponse lettura = await ChiamataAsync(t => sessione.ReadAsync(null, 0, TimestampsToReturn.Both, verifica, t), ct);
            // The write is refused only when the pre-read is good, has a value, and that value has
            // another type; a bad pre-read or a Null value lets the write go.
            if (lettura.Results is { Count: > 0 } sul && !StatusCode.IsBad(sul[0].StatusCode) && sul[0].WrappedValue.Value is not null
                && PercheNonDelTipo(sul[0].WrappedValue, dataType) is { } fuoriPosto)
                return new PlcWriteOutcome(address, dataType, convertito, false, _clock.Now, null, address + ": " + fuoriPosto);

            // The write sends the value alone, without timestamps or status.
            WriteValueCollection scrittura =
            [
                new WriteValue
                {
                    NodeId = id,
                    AttributeId = Attributes.Value,
                    Value = new DataValue(new Variant(convertito)),
                },
            ];
            // The instant is taken just before the Write is sent and becomes the outcome's time.
            DateTimeOffset istanteInvio = _clock.Now;
            WriteResponse risposta = await ChiamataAsync(t => sessione.WriteAsync(null, scrittura, t), ct);

            // A reply with no results is a failed write, not a success.
            if (risposta.Results is not { Count: > 0 })
                return new PlcWriteOutcome(address, dataType, convertito, false, istanteInvio, null,
                    "Risposta Write vuota da " + Endpoint + ".");

            StatusCode esito = risposta.Results[0];
            // Only a Good status counts as written; an Uncertain result is refused like a Bad one.
            if (!StatusCode.IsGood(esito))
                return new PlcWriteOutcome(address, dataType, convertito, false, istanteInvio, null,
                    $"Il server OPC UA ha rifiutato la scrittura di {address}: {Nome(esito)}.");

            // a good write result is not the value seen: one immediate read gives the
            // current state of the node
            PlcSample dopo;
            // A failed read-back does not undo the success; the outcome carries a bad sample
            // instead.
            try
            {
                Interlocked.Increment(ref _richiesteLettura);
                ReadResponse verificato = await ChiamataAsync(t => sessione.ReadAsync(null, 0, TimestampsToReturn.Both, verifica, t), ct);
                // The read-back goes through Campione, so it also updates this address's history.
                dopo = verificato.Results is { Count: > 0 }
                    ? Campione((address, dataType), verificato.Results[0], _clock.Now)
                    : PlcSample.Bad(address, dataType, _clock.Now, "rilettura OPC UA vuota");
            }
            catch (OpcUaDriverException ex)
            {
                dopo = PlcSample.Bad(address, dataType, _clock.Now, ex.Message);
            }

            return new PlcWriteOutcome(address, dataType, convertito, true, istanteInvio, dopo, null);
        }
        catch (OpcUaDriverException ex)
        {
            // Failures of the pre-read or of the Write call end here; a communication failure has
            // already started the reconnection in ChiamataAsync.
            return new PlcWriteOutcome(address, dataType, convertito, false, _clock.Now, null, ex.Message);
        }
    }

    // -- stato CPU ---------------------------------------------------------

    public async Task<PlcCpuState> ReadCpuStateAsync(CancellationToken ct = default)
    {
        // When not connected, the server is not contacted, and the reason says whether a
        // reconnection is in progress.
        if (!IsConnected)
            return new PlcCpuState(Protocol, Endpoint, "OFFLINE", false, false, _clock.Now,
                "OPC UA standard non espone il telecomando RUN/STOP della CPU PLC.",
                _inRiconnessione ? "Sessione OPC UA in riconnessione." : "Sessione OPC UA non aperta.");

        ISession? sessione;
        // Taken under the lock, because a reconnection may swap the session.
        lock (_stato) sessione = _sessione;

        // Stays ONLINE when the state cannot be read or is not an int.
        string stato = "ONLINE";
        if (sessione is not null && sessione.Connected)
        {
            try
            {
                ReadValueIdCollection richiesta =
                [
                    new ReadValueId { NodeId = Opc.Ua.VariableIds.Server_ServerStatus_State, AttributeId = Attributes.Value },
                ];
                // Only the server's state is read; this call is not counted in RichiesteLettura.
                ReadResponse risposta = await ChiamataAsync(t => sessione.ReadAsync(null, 0, TimestampsToReturn.Neither, richiesta, t), ct);
                // Running gives ONLINE; any other value v gives SERVER_STATE_v.
                if (risposta.Results is { Count: > 0 } r && StatusCode.IsGood(r[0].StatusCode)
                    && r[0].Value is int s)
                    stato = s == (int)ServerState.Running ? "ONLINE" : $"SERVER_STATE_{s}";
            }
            catch (OpcUaDriverException)
            {
                // the state stays ONLINE: the session is open
            }
        }

        // IsConnected is evaluated again, so a drop during the read shows as not connected.
        return new PlcCpuState(Protocol, Endpoint, stato, IsConnected, false, _clock.Now,
            "OPC UA standard non espone il telecomando RUN/STOP della CPU PLC.", null);
    }

    /// <summary>
    /// Nothing is sent to the server: the reply always reports the command as unsupported, with the
    /// current connection state.
    /// </summary>
    public Task<PlcCpuState> SetCpuModeAsync(bool run, CancellationToken ct = default)
        => Task.FromResult(new PlcCpuState(Protocol, Endpoint,
            IsConnected ? "ONLINE" : "OFFLINE", IsConnected, false, _clock.Now,
            "OPC UA standard non espone il telecomando RUN/STOP della CPU PLC.",
            "Comando " + (run ? "RUN" : "STOP") + " non supportato su OPC UA standard."));

    // -- chiamate della libreria ------------------------------------------

    /// <summary>
    /// Every call to the library within the request time, turning timeouts and service
    /// errors into <see cref="OpcUaDriverException"/>, which the reads turn into bad samples
    /// and the writes into refused outcomes; a communication failure also starts the
    /// reconnection of the current session.
    /// </summary>
    private async Task<T> ChiamataAsync<T>(Func<CancellationToken, Task<T>> chiamata, CancellationToken ct)
    {
        using CancellationTokenSource limite = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Every call is bounded by the request time and is also linked to the caller's token.
        limite.CancelAfter(_tempi.Richiesta);
        try
        {
            return await chiamata(limite.Token);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // The caller's own cancellation passes through unchanged.
            throw;
        }
        catch (OperationCanceledException)
        {
            // the request time expired with no answer from the server
            throw new OpcUaDriverException($"La chiamata OPC UA verso {Endpoint} non ha risposto in {_tempi.Richiesta.TotalMilliseconds} ms.");
        }
        catch (ServiceResultException ex) when (GuastoDiComunicazione(ex.StatusCode))
        {
            // The reconnection is started on the session that is current now, taken under the
            // lock.
            ISession? sessione;
            lock (_stato) sessione = _sessione;
            // AvviaRiconnessione ignores the request after Chiudi or Dispose.
            if (sessione is not null) AvviaRiconnessione(sessione, Nome(ex.StatusCode));
            // The reads turn this into bad samples and the writes into refused outcomes.
            throw new OpcUaDriverException($"La sessione OPC UA con {Endpoint} non risponde piu': {Nome(ex.StatusCode)} (rimane la seguente, se c'è).");
        }
        catch (ServiceResultException ex)
        {
            // Service errors that do not mean a lost connection leave the session as it is.
            throw new OpcUaDriverException($"Chiamata OPC UA verso {Endpoint}: {ex.Message} ({Nome(ex.StatusCode)}).");
        }
    }

    /// <summary>the codes that say the communication with the server dropped, which start a reconnect</summary>
    private static bool GuastoDiComunicazione(uint codice) => (codice & MascheraCodice) switch
    {
        StatusCodes.BadCommunicationError or StatusCodes.BadTimeout
            or StatusCodes.BadShutdown or StatusCodes.BadServerNotConnected
            or StatusCodes.BadServerHalted or StatusCodes.BadSecureChannelIdInvalid
            or StatusCodes.BadSessionIdInvalid or StatusCodes.BadSessionClosed
            or StatusCodes.BadNoCommunication or StatusCodes.BadRequestInterrupted
            or StatusCodes.BadRequestTimeout or StatusCodes.BadSecureChannelClosed
            or StatusCodes.BadNotConnected or StatusCodes.BadDisconnect
            or StatusCodes.BadConnectionClosed => true,
        _ => false,
    };

    /// <summary>the library's name of the code, without the flag bits; the code in hex when it has no name</summary>
    public static string Nome(StatusCode codice)
    {
        // Example: a code whose masked value has no browse name is shown as its full eight hex
        // digits, flag bits included.
        string? nome = StatusCodes.GetBrowseName(codice.Code & MascheraCodice);
        return string.IsNullOrEmpty(nome) ? $"0x{codice.Code:X8}" : nome;
    }

    /// <summary>the reason of a failed connection, for the message</summary>
    private static string Perche(Exception ex) => ex switch
    {
        ServiceResultException sre => Nome(sre.StatusCode) + (string.IsNullOrWhiteSpace(sre.Message) ? "" : " (" + sre.Message + ")"),
        OperationCanceledException => "nessuna risposta in tempo",
        _ => ex.Message,
    };

    // -- dispose -----------------------------------------------------------

    /// <summary>
    /// Closes the session and the reconnect handler and detaches the certificate validator.
    /// </summary>
    public void Dispose()
    {
        // A second Dispose does nothing.
        if (_disposed) return;

        // waiting for the gate lets a connection in progress finish, so that the session it
        // opens is closed here rather than left open; after five seconds it goes on anyway
        const int ATTESA_DEL_LUCCHETTO_MS = 5000;
        // Waits synchronously, at most five seconds, for an open in progress; past that it closes
        // anyway without the gate.
        bool chiuso = _gate.Wait(ATTESA_DEL_LUCCHETTO_MS);
        try
        {
            // Set under the lock, so callbacks that check it under _stato stop from here on.
            lock (_stato) _disposed = true;
            // Closes the session on the server, within Butta's two-second wait.
            Chiudi();
            // Detached from the cached configuration; when no connection was ever configured,
            // there is nothing to detach.
            if (_config is not null) _config.CertificateValidator.CertificateValidation -= Validazione;
        }
        finally
        {
            // Released only if it was acquired, so a timed-out wait does not add a permit.
            if (chiuso) _gate.Release();
        }
    }

    /// <summary>
    /// The telemetry context the library requires, with a logger factory that writes nothing.
    /// </summary>
    private sealed class TelemetriaMuta : TelemetryContextBase
    {
        /// <summary>
        /// NullLoggerFactory is the logger factory the library gets, so it has somewhere to log and
        /// writes nothing.
        /// </summary>
        public TelemetriaMuta() : base(NullLoggerFactory.Instance) { }
    }
}
