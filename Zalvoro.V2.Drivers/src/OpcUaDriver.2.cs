using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using Opc.Ua;
using Opc.Ua.Client;
using Opc.Ua.Configuration;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Drivers;

/// <summary>
/// Lettura e scrittura su un server <b>OPC UA</b>. Tiene una <b>sessione</b> e un gestore di
/// riconnessione (<see cref="SessionReconnectHandler"/>): se la connessione cade, la sessione
/// viene ripresa da sola.
///
/// <para>La sicurezza del canale <b>non ha un valore di ripiego</b>: il driver si collega
/// con la politica e il modo di sicurezza che il progetto dichiara, e se il server non
/// offre quella modalità non ripiega su un'altra, lo dice.</para>
///
/// <para>Ogni tipo del tag che ha un tipo OPC UA è gestito. Non si converte in silenzio: un
/// numero di un altro tipo di quello che il tag dichiara è un altro numero.</para>
/// </summary>
public sealed partial class OpcUaDriver : IPlcReader, IDisposable, IPlcWriter, IPlcLetturaRaggruppata, IPlcRiconnessione
{
    /// <summary>Limite di nodi per <c>Read</c> che si usa quando il server non dichiara il suo.</summary>
    public const int MassimoNodiPredefinito = 1000;

    private readonly OpcUaTarget _target;
    private readonly IClockLike _clock;
    private readonly ITelemetryContext _telemetria = new TelemetriaMuta();
    private readonly PostazioneOpcUa _postazione;
    private readonly TempiOpcUa _tempi;

    // Il gate di riconnessione: se una connessione cade con molti thread che leggono, tutti
    // devono aspettare la stessa, non aprirne una per uno.
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly object _stato = new();
    private readonly ConcurrentDictionary<string, DateTimeOffset> _variazioni =
        new(StringComparer.Ordinal);

    private ApplicationConfiguration? _config;
    private ISession? _sessione;
    private SessionReconnectHandler? _riconnessione;
    private volatile bool _inRiconnessione;
    private long? _ultimoFallimento;
    private string? _ultimoErrore;
    private bool _disposed;

    // Il certificato non fidato e l'esito più preciso dell'ultimo tentativo, raccolti dalla
    // validazione: il messaggio d'errore li dice.
    private (System.Security.Cryptography.X509Certificates.X509Certificate2 Cert, string Errore)? _rifiutato;
    private (CertificatoOpcUa Cert, StatusCode Codice, bool GiaFidato)? _nonValido;

    private long _richiesteLettura;
    private long _richiesteScrittura;
    private long _sessioniAperte;
    private long _riconnessioni;

    public OpcUaDriver(OpcUaTarget target, IClockLike clock, PostazioneOpcUa postazione,
        TempiOpcUa? tempi = null)
    {
        _target = target;
        _clock = clock;
        _postazione = postazione;
        _tempi = tempi ?? TempiOpcUa.Predefiniti;
    }

    /// <summary>Richieste di lettura mandate: le conta il driver, non la diagnostica.</summary>
    public long RichiesteLettura => Interlocked.Read(ref _richiesteLettura);

    /// <summary>Richieste di scrittura mandate.</summary>
    public long RichiesteScrittura => Interlocked.Read(ref _richiesteScrittura);

    /// <summary>Sessioni aperte dall'avvio (una per apertura riuscita).</summary>
    public long SessioniAperte => Interlocked.Read(ref _sessioniAperte);

    /// <summary>Riconnessioni avvenute dall'avvio.</summary>
    public long Riconnessioni => Interlocked.Read(ref _riconnessioni);

    public string Protocol => "OpcUa";
    public string Endpoint => _target.Describe();
    public bool IsConnected
    {
        get { lock (_stato) { return !_inRiconnessione && _sessione is { Connected: true }; } }
    }

    /// <summary>Sta riprovando ad aprire la sessione.</summary>
    public bool InRiconnessione => _inRiconnessione;

    /// <summary>
    /// Quando quel nodo è cambiato l'ultima volta (UTC), o null se non si sa. È per il
    /// silenzio: un ATTIVO con un istante vecchio taglia per fermo anche quando la sua
    /// qualità è Buona, perché il server OPC UA segna buono ciò che non misura (un contatore
    /// fermo, una temperatura dell'aria che non cambia mai).
    /// </summary>
    public DateTimeOffset? UltimaVariazione(string address) =>
        _variazioni.TryGetValue(address, out var ora) ? ora : null;

    // ---------------------------------------------------------------- sessione

    /// <summary>Apre la sessione se non c'è già.</summary>
    public async Task<bool> ConnectAsync(CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (IsConnected || _inRiconnessione) return true;
            await ApriAsync(ct).ConfigureAwait(false);
            return true;
        }
        finally
        {
            _gate.Release();
        }
    }

    public void Disconnect() => Chiudi();

    /// <summary>
    /// La configurazione dell'applicazione OPC UA per questa postazione. Si crea una volta
    /// sola; ha un certificato applicativo (figura nel riconoscimento della sessione) e non
    /// accetta da sola i certificati che si presentano — in un impianto un certificato nuovo
    /// non è una cortesia da concedere, è l'impronta che il progetto dovrebbe contenere e non
    /// contiene.
    /// </summary>
    private async Task<ApplicationConfiguration> ConfigurazioneAsync(CancellationToken ct)
    {
        if (_config is not null) return _config;

        // Il certificato proprio va dove l'operatore lo può prendere e confrontare: sta con
        // gli altri certificati di Quaravia, sotto la cartella della postazione.
        var cartella = _postazione.CartellaCertificati;
        CartellaSoloMia(cartella);

        // Il nome della macchina entra nel soggetto del certificato e nell'URI dell'applicazione.
        string nomePostazione = Environment.MachineName;
        var identificatori = new CertificateIdentifierCollection
        {
            new CertificateIdentifier
            {
                StoreType = "Directory",
                StorePath = new CertificatiOpcUa(cartella).Propri,
                // RSA/SHA-256.
                SubjectName = $"CN=Quaravia, O=Quaravia V2, DC={nomePostazione}",
                CertificateType = ObjectTypeIds.RsaSha256ApplicationCertificateType,
            },
        };

        // Un timeout per richiesta: senza, una richiesta a un PLC che tace aspetta all'infinito.
        var app = new ApplicationInstance(_telemetria)
        {
            ApplicationName = "Quaravia",
            ApplicationType = ApplicationType.Client,
        };
        var config = await app.Build("urn:" + nomePostazione + ":Quaravia:QuaraviaV2", "urn:quaravia:quaraviav2")
            .SetOperationTimeout((int)_tempi.Richiesta.TotalMilliseconds)
            .AsClient()
            .SetDefaultSessionTimeout(60000)
            .AddSecurityConfiguration(identificatori, cartella)
            .SetAutoAcceptUntrustedCertificates(false)
            // Il certificato proprio non si aggiunge da sé fra i fidati.
            .SetAddAppCertToTrustedStore(false)
            .SetRejectSHA1SignedCertificates(true)
            .SetMinimumCertificateKeySize(2048)
            .SetMaxRejectedCertificates(-1)
            .CreateAsync(ct).ConfigureAwait(false);

        // I certificati rifiutati li registra il driver, non la cassetta dello stack.
        config.SecurityConfiguration.RejectedCertificateStore = null;
        await config.CertificateValidator.UpdateAsync(config, ct).ConfigureAwait(false);

        // Certificato di applicazione: va creato qui se non c'è, una volta sola. Senza,
        // non c'è riconoscimento della applicazione e il server può rifiutarla.
        if (!await app.CheckApplicationInstanceCertificatesAsync(true, 60, ct)
                .ConfigureAwait(false))
        {
            throw new OpcUaDriverException(
                $"Il certificato applicativo di Quaravia in «{cartella}» non è valido e non si è potuto creare: " +
                "senza, nessuna sessione OPC UA con sicurezza.");
        }

        // Chiavi di firma e di cifratura in proprietà soltanto dell'utente che gira, come il
        // resto della cartella.
        foreach (var dir in new[] { Path.Combine(cartella, "own"), Path.Combine(cartella, "own", "private") })
        {
            if (Directory.Exists(dir)) CartellaSoloMia(dir);
        }

        config.CertificateValidator.CertificateValidation += Validazione;
        _config = config;
        return config;
    }

    /// <summary>
    /// La cartella appartiene all'utente che gira: una chiave privata leggibile da altri in
    /// un impianto è un'identità procurabile a chiunque ha accesso al file system.
    /// </summary>
    private static void CartellaSoloMia(string cartella)
    {
        if (OperatingSystem.IsWindows())
        {
            Directory.CreateDirectory(cartella);
            return;
        }
        Directory.CreateDirectory(cartella,
            UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        try { File.SetUnixFileMode(cartella, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Un certificato proposto dal server: <b>qui non si accetta mai</b>. Si tiene il primo
    /// non fidato, per la domanda all'operatore (<see cref="DomandaDiFiducia"/>), e l'esito
    /// più preciso di uno non valido.
    /// </summary>
    private void Validazione(CertificateValidator validatore, CertificateValidationEventArgs e)
    {
        e.Accept = false;
        e.AcceptAll = false;

        // Il codice della validazione, o «certificato non valido» se non ne dà uno.
        var esito = e.Error?.StatusCode ?? StatusCodes.BadCertificateInvalid;
        try
        {
            var cert = CertificatiOpcUa.Descrivi(e.Certificate, "");
            var vistoInSessione = new CertificatiOpcUa(_postazione.CartellaCertificati)
                .DichiaratiFidati().Any(f => f.ImprontaSha256 == cert.ImprontaSha256);

            // BadCertificateUntrusted: il certificato non è fra i fidati.
            var nonFidato = (esito.Code & 0xFFFF0000) == 0x801A0000;

            lock (_stato)
            {
                if (nonFidato && !vistoInSessione)
                {
                    // Solo il primo: lo stesso certificato può presentarsi più volte.
                    _rifiutato ??= (System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadCertificate(e.Certificate.RawData), Nome(esito));
                }
                else if (_nonValido is null || (!nonFidato && (_nonValido.Value.Codice.Code & 0xFFFF0000) == 0x801A0000))
                {
                    // Il più preciso sopravvive: un «non fidato» cede a un altro errore.
                    _nonValido = (cert, esito, vistoInSessione);
                }
            }
        }
        catch (Exception)
        {
            // Il certificato non si legge: resta rifiutato.
        }
    }

    private async Task ApriAsync(CancellationToken ct)
    {
        // Riaperta, la sessione precedente va chiusa: due sessioni aperte sullo stesso
        // client sarebbero due richieste in parallelo all'impianto.
        Chiudi();
        lock (_stato) { _rifiutato = null; _nonValido = null; }

        using var limite = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limite.CancelAfter(_tempi.Collegamento);

        try
        {
            var config = await ConfigurazioneAsync(limite.Token).ConfigureAwait(false);
            var identita = Identita();

            // L'endpoint si sceglie fra quelli che il server offre; la sessione si apre su quello.
            var endpoint = await EndpointAsync(config, limite.Token).ConfigureAwait(false);
            var configurato = new ConfiguredEndpoint(null, endpoint,
                EndpointConfiguration.Create(config));
            var nuova = await new DefaultSessionFactory(_telemetria).CreateAsync(config, configurato,
                false, false, "Quaravia", 60000, identita, null, limite.Token).ConfigureAwait(false);

            nuova.KeepAliveInterval = (int)_tempi.KeepAlive.TotalMilliseconds;
            nuova.KeepAlive += KeepAlive;

            lock (_stato)
            {
                _sessione = nuova;
                _riconnessione = new SessionReconnectHandler(_telemetria, true,
                    (int)_tempi.RiconnessioneMassima.TotalMilliseconds);
                _inRiconnessione = false;
            }
            _ultimoFallimento = null;
            _ultimoErrore = null;
            Interlocked.Increment(ref _sessioniAperte);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (OpcUaDriverException ex)
        {
            _ultimoFallimento = Environment.TickCount64;
            _ultimoErrore = ex.Message;
            throw;
        }
        catch (Exception ex)
        {
            _ultimoFallimento = Environment.TickCount64;
            // Un certificato non valido o non fidato dice il motivo meglio dell'eccezione.
            (System.Security.Cryptography.X509Certificates.X509Certificate2 Cert, string Errore)? rifiutato;
            (CertificatoOpcUa Cert, StatusCode Codice, bool GiaFidato)? nonValido;
            lock (_stato) { rifiutato = _rifiutato; nonValido = _nonValido; }
            var problema = nonValido is { } n
                ? NonValido(n.Cert, n.Codice, n.GiaFidato)
                : rifiutato is { } r
                    ? DomandaDiFiducia(r.Cert, r.Errore)
                    : new OpcUaDriverException(
                        $"Sessione OPC UA con {Endpoint} non aperta: {Perche(ex)}.");
            _ultimoErrore = problema.Message;
            throw problema;
        }
    }

    /// <summary>Un certificato proposto e non fidato: si registra fra i rifiutati e diventa la domanda per l'operatore.</summary>
    private CertificatoNonFidatoException DomandaDiFiducia(
        System.Security.Cryptography.X509Certificates.X509Certificate2 certificato, string errore)
    {
        CertificatoOpcUa cert;
        try
        {
            cert = new CertificatiOpcUa(_postazione.CartellaCertificati).RegistraRifiutato(certificato);
        }
        catch (Exception)
        {
            cert = CertificatiOpcUa.Descrivi(certificato, "");
        }
        return NonFidato(cert, errore);
    }

    private CertificatoNonFidatoException NonFidato(CertificatoOpcUa c, string errore) =>
        new(
        $"Il server OPC UA {_target.EndpointUrl} si è presentato con un certificato che questa postazione non ha dichiarato " +
        $"fidato ({errore}): «{c.Soggetto}», impronta SHA-256 {c.ImprontaSha256} (SHA-1 {c.ImprontaSha1}), valido dal {CertificatiOpcUa.Data(c.ValidoDal)} al {CertificatiOpcUa.Data(c.ValidoFino)}. " +
        "Non l'ho accettato e non mi collego. " +
        $"DOMANDA APERTA per chi è responsabile dell'impianto: se l'impronta è quella che mostra il PLC, dichiaralo fidato sulla postazione con «QuaraviaV2 --fidati-certificato-opcua {c.ImprontaSha256}»; " +
        $"se non lo è, qualcuno si sta presentando al posto del PLC.", c, errore);

    private OpcUaDriverException NonValido(CertificatoOpcUa c, StatusCode codice, bool fidato)
    {
        static string Ora(DateTimeOffset t) => t.ToString("yyyy-MM-dd HH:mm 'UTC'", CultureInfo.InvariantCulture);
        var adesso = DateTimeOffset.UtcNow;

        string perche = (codice.Code & 0xFFFF0000) switch
        {
            0x80140000 or 0x80150000 =>
                c.ValidoDal > adesso
                    ? $"non è ancora valido: vale dal {Ora(c.ValidoDal)}, e l'orologio della postazione segna {Ora(adesso)}. " +
                      "Controlla l'orologio della postazione e quello del PLC: uno dei due è sbagliato, o il certificato è stato rifatto con l'orologio del PLC avanti"
                    : c.ValidoFino < adesso
                        ? $"è scaduto: valeva fino al {Ora(c.ValidoFino)}, e l'orologio della postazione segna {Ora(adesso)}. Va rinnovato " +
                          "sul PLC (il certificato nuovo si dichiarerà fidato quando si presenta); se il PLC dice che vale ancora, controlla l'orologio della postazione"
                        : "non è valido per le date, o non lo è quello dell'autorità che l'ha emesso: controlla gli orologi della postazione e del PLC e le date dei certificati",

            0x81140000 => "non rispetta la sicurezza minima: firma SHA-1 o chiave più corta di 2048 bit. Va rifatto sul PLC con SHA-256 e almeno 2048 bit",
            0x810D0000 => "è emesso da un'autorità che la postazione non conosce: il certificato dell'autorità va messo fra le autorità della postazione (cartella «issuer» dei certificati OPC UA)",
            0x801B0000 or 0x801C0000 => "è emesso da un'autorità di cui la postazione non ha la lista di revoca (CRL): non si sa se è stato revocato",
            0x801D0000 or 0x801E0000 => "è stato revocato dall'autorità che l'ha emesso",
            _ => "non è valido",
        };

        return new OpcUaDriverException(
            $"Il server OPC UA {_target.EndpointUrl} si è presentato con il certificato «{c.Soggetto}», impronta SHA-256 {c.ImprontaSha256}, che {perche} ({Nome(codice)}). " +
            (fidato
                ? "Su questa postazione è già dichiarato fidato: dichiararlo di nuovo non cambierebbe niente. "
                : "Non è fra i fidati della postazione, ma dichiararlo tale non basterebbe. ") +
            "Non l'ho accettato e non mi collego.");
    }

    private UserIdentity Identita()
    {
        if (_target.Autenticazione == AutenticazioneOpcUa.Anonimo)
            return new UserIdentity();

        var nome = _target.Credenziale ?? "";
        CredenzialeOpcUa? cred;
        try
        {
            cred = _postazione.Credenziale(nome);
        }
        catch (Exception ex)
        {
            throw new OpcUaDriverException(
                $"La credenziale «{nome}» per {_target.EndpointUrl} non si legge sulla postazione: {ex.Message}");
        }
        if (cred is null)
        {
            throw new OpcUaDriverException(
                $"Manca sulla postazione la credenziale «{nome}» per {_target.EndpointUrl}: senza non mi collego (e non ripiego " +
                $"sull'accesso anonimo). Salvala con «QuaraviaV2 --credenziale-plc {nome} --utente <utente>»: la password si " +
                "scrive dopo, senza eco, e non finisce né nel pacchetto né nei log.");
        }
        return new UserIdentity(cred.Utente, Encoding.UTF8.GetBytes(cred.Password));
    }

    /// <summary>
    /// L'endpoint con la sicurezza che il progetto dichiara, <b>interrogando il server</b>:
    /// l'indirizzo è quello che il progetto dice, ma la descrizione buona è quella che dà il
    /// server.
    /// </summary>
    private async Task<EndpointDescription> EndpointAsync(ApplicationConfiguration config, CancellationToken ct)
    {
        var configurazione = EndpointConfiguration.Create(config);
        configurazione.OperationTimeout = (int)_tempi.Collegamento.TotalMilliseconds;
        EndpointDescriptionCollection endpoint;
        var uri = new Uri(_target.EndpointUrl);
        using (var scoperta = await DiscoveryClient.CreateAsync(
                   config, uri, configurazione, DiagnosticsMasks.None, ct).ConfigureAwait(false))
        {
            endpoint = await scoperta.GetEndpointsAsync(null, ct).ConfigureAwait(false);
        }

        var modo = _target.Modo switch
        {
            ModoSicurezzaOpcUa.Sign => MessageSecurityMode.Sign,
            ModoSicurezzaOpcUa.SignAndEncrypt => MessageSecurityMode.SignAndEncrypt,
            _ => MessageSecurityMode.None,
        };
        var politica = UriPolitica(_target.Politica);
        var token = _target.Autenticazione == AutenticazioneOpcUa.Utente
            ? UserTokenType.UserName
            : UserTokenType.Anonymous;

        // Solo opc.tcp, con il modo, la politica e l'accesso che il progetto dichiara.
        var candidati = endpoint
            .Where(e => e.EndpointUrl?.StartsWith("opc.tcp", StringComparison.Ordinal) == true)
            .Where(e => e.SecurityMode == modo
                        && string.Equals(e.SecurityPolicyUri, politica, StringComparison.Ordinal)
                        && e.UserIdentityTokens.Any(t => t.TokenType == token))
            .ToList();

        var scelto = candidati.FirstOrDefault();
        if (token == UserTokenType.UserName && scelto is not null)
        {
            scelto = candidati.FirstOrDefault(e => e.UserIdentityTokens.Any(t => PasswordProtetta(e, t)));
            if (scelto is null)
            {
                throw new OpcUaDriverException(
                    $"Il server {_target.EndpointUrl} offre l'endpoint {_target.Modo} {_target.Politica} con utente e password, ma " +
                    "senza cifrare la password (politica del token utente None): su un canale Sign, firmato e non cifrato, viaggerebbe leggibile sulla rete dell'impianto. Non mi collego. Usa il modo SignAndEncrypt, oppure fai dichiarare al server una politica di sicurezza per il token utente.");
            }
            scelto.UserIdentityTokens = new UserTokenPolicyCollection(
                scelto.UserIdentityTokens.Where(t => t.TokenType != UserTokenType.UserName || PasswordProtetta(scelto, t)));
        }
        if (scelto is null)
        {
            var offerte = string.Join("; ", endpoint
                .Select(e => $"{e.SecurityMode} {SecurityPolicies.GetDisplayName(e.SecurityPolicyUri) ?? e.SecurityPolicyUri} " +
                             $"({string.Join("/", e.UserIdentityTokens.Select(t => t.TokenType))})")
                .Distinct());
            throw new OpcUaDriverException(
                $"Il server {_target.EndpointUrl} non offre un endpoint {_target.Modo} con la politica {_target.Politica} e " +
                $"l'accesso {(token == UserTokenType.UserName ? "con utente e password" : "anonimo")}. Offre: {offerte}. " +
                "Non ripiego su un altro: la sicurezza del canale la decide il progetto, non il driver.");
        }

        // L'applicazione può essere dietro un indirizzo diverso da quello dichiarato dal
        // server (il server dichiara uno dei suoi indirizzi): la sessione va aperta sull'host
        // e sulla porta del progetto. Nessun'altra componente si sposta.
        var usato = Utils.ParseUri(scelto.EndpointUrl);
        if (usato is not null && usato.Scheme == uri.Scheme)
        {
            scelto.EndpointUrl = new UriBuilder(usato) { Host = uri.IdnHost, Port = uri.Port }.ToString();
        }
        return scelto;
    }

    /// <summary>
    /// Vero se la password del token utente non viaggerà in chiaro: il canale è cifrato,
    /// oppure il token (o, in mancanza, l'endpoint) dichiara una politica di sicurezza
    /// diversa da None.
    /// </summary>
    private static bool PasswordProtetta(EndpointDescription e, UserTokenPolicy t)
    {
        if (t.TokenType != UserTokenType.UserName)
        {
            return false;
        }
        if (e.SecurityMode == MessageSecurityMode.SignAndEncrypt)
        {
            return true;
        }
        var cifratura = string.IsNullOrEmpty(t.SecurityPolicyUri) ? e.SecurityPolicyUri : t.SecurityPolicyUri;
        return !string.IsNullOrEmpty(cifratura)
               && !string.Equals(cifratura, SecurityPolicies.None, StringComparison.Ordinal);
    }

    /// <summary>L'URI di una politica di sicurezza OPC UA dal suo nome corto.</summary>
    public static string UriPolitica(string nome) => nome switch
    {
        "None" => SecurityPolicies.None,
        "Basic256Sha256" => SecurityPolicies.Basic256Sha256,
        "Aes128_Sha256_RsaOaep" => SecurityPolicies.Aes128_Sha256_RsaOaep,
        "Aes256_Sha256_RsaPss" => SecurityPolicies.Aes256_Sha256_RsaPss,
        _ => throw new OpcUaDriverException($"La politica di sicurezza «{nome}» non è fra quelle ammesse."),
    };

    // ---------------------------------------------------------------- tenuta

    private void KeepAlive(ISession sessione, KeepAliveEventArgs e)
    {
        if (!ServiceResult.IsBad(e.Status)) return;

        lock (_stato)
        {
            if (_disposed || !ReferenceEquals(sessione, _sessione)) return;
        }
        AvviaRiconnessione(sessione, "keep-alive " + (e.Status is not null ? Nome(e.Status.StatusCode) : "senza risposta"));
        e.CancelKeepAlive = true;   // il gestore di riconnessione riprova da sé
    }

    private void AvviaRiconnessione(ISession sessione, string perche)
    {
        SessionReconnectHandler riconnessione;
        lock (_stato)
        {
            if (_disposed || !ReferenceEquals(sessione, _sessione) || _riconnessione is null) return;
            riconnessione = _riconnessione;
            _inRiconnessione = true;
            _ultimoErrore = $"sessione OPC UA con {Endpoint} caduta ({perche}): in riconnessione";
        }
        try
        {
            riconnessione.BeginReconnect(sessione, (int)_tempi.Riconnessione.TotalMilliseconds, Riconnesso);
        }
        catch (Exception ex)
        {
            _ultimoErrore = $"riconnessione con {Endpoint} non avviata: {ex.Message}";
            Chiudi();
        }
    }

    /// <summary>La riconnessione è finita: se il gestore ha una sessione nuova, prende il posto della vecchia.</summary>
    private void Riconnesso(object? mittente, EventArgs e)
    {
        // La vecchia sessione si chiude fuori dal lock: la chiusura via rete può aspettare
        // fino al timeout di richiesta.
        ISession? vecchia = null;
        lock (_stato)
        {
            if (_disposed || !ReferenceEquals(mittente, _riconnessione)) return;
            var riconnessa = _riconnessione!.Session;
            if (riconnessa is not null && !ReferenceEquals(riconnessa, _sessione))
            {
                vecchia = _sessione;
                _sessione = riconnessa;
                riconnessa.KeepAlive -= KeepAlive;
                riconnessa.KeepAlive += KeepAlive;
                Interlocked.Increment(ref _sessioniAperte);
            }
            if (riconnessa is not null)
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
        if (vecchia is not null) _ = Task.Run(() => ChiudiOrfanaAsync(vecchia));
    }

    /// <summary>
    /// Chiude una sessione già sostituita: <b>dopo</b> aver staccato il keep-alive, e prima
    /// avendo provato a ricollegarla (la stessa avvertenza di <see cref="Chiudi()"/> vale
    /// anche qui).
    /// </summary>
    private async Task ChiudiOrfanaAsync(ISession vecchia)
    {
        vecchia.KeepAlive -= KeepAlive;
        try
        {
            using var limite = new CancellationTokenSource(_tempi.Collegamento);
            await vecchia.ReconnectAsync(limite.Token).ConfigureAwait(false);
            await vecchia.CloseAsync((int)_tempi.Richiesta.TotalMilliseconds, true, limite.Token)
                .ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Era la vecchia: se non si chiude, si butta.
        }
        finally
        {
            try { vecchia.Dispose(); } catch (Exception) { }
        }
    }

    private void Chiudi()
    {
        ISession? s;
        SessionReconnectHandler? r;
        lock (_stato)
        {
            s = _sessione;
            r = _riconnessione;
            _sessione = null;
            _riconnessione = null;
            _inRiconnessione = false;
        }
        try { r?.Dispose(); } catch (Exception) { }

        // La sessione va chiusa con riserva: chiuderla significa dire al PLC «vado via» e
        // il PLC libera le risorse, ma se non risponde la chiusura aspetterebbe. Limitata
        // a un secondo; fuori si butta.
        if (s is not null) Butta(s, chiudi: true);
    }

    /// <inheritdoc cref="Chiudi()"/>
    private void Butta(ISession s, bool chiudi = false)
    {
        s.KeepAlive -= KeepAlive;
        if (chiudi)
        {
            try
            {
                using var limite = new CancellationTokenSource(TimeSpan.FromSeconds(1));
                Task.Run(() => s.CloseAsync(limite.Token)).Wait(TimeSpan.FromSeconds(2));
            }
            catch (Exception) { }
        }
        try { s.Dispose(); } catch (Exception) { }
    }

    /// <summary>
    /// La sessione da usare adesso: quella viva, o un nuovo tentativo se è passata la
    /// pausa, o il motivo per cui no, come testo.
    /// </summary>
    private async Task<(ISession? Sessione, string? Motivo)> SessionePerLeggereAsync(CancellationToken ct)
    {
        if (_disposed) return (null, "driver chiuso");
        if (_inRiconnessione) return (null,
            _ultimoErrore ?? $"sessione OPC UA con {Endpoint} in riconnessione");

        ISession? s;
        lock (_stato) s = _sessione;
        if (s is { Connected: true }) return (s, null);

        // L'ultimo tentativo è fallito da poco: si aspetta la pausa prima di riprovare.
        long? da = _ultimoFallimento;
        if (da is { } t)
        {
            var trascorso = Environment.TickCount64 - t;
            var attesa = (long)_tempi.AttesaFraTentativi.TotalMilliseconds;
            if (trascorso < attesa)
            {
                return (null, (_ultimoErrore ?? "l'ultimo tentativo di collegamento è fallito")
                              + $" (prossimo tentativo fra {attesa - trascorso} ms)");
            }
        }

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Di nuovo dopo il gate: mentre si aspettava, un'altra richiesta può averla già aperta.
            lock (_stato) s = _sessione;
            if (s is { Connected: true }) return (s, null);

            await ApriAsync(ct).ConfigureAwait(false);
            lock (_stato) s = _sessione;
            return (s, s is null ? "sessione non aperta" : null);
        }
        catch (OpcUaDriverException e)
        {
            return (null, e.Message);
        }
        finally
        {
            _gate.Release();
        }
    }
}
