// Stand-in for the OPC Foundation UA .NET stack: client side (sessions, discovery, configuration).
// Talks to the PLC stand-in (stubs/PlcFinto) with JSON lines over TCP, not the OPC UA binary wire.
using System.Globalization;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Opc.Ua.Client;

namespace Opc.Ua
{
    /// <summary>Una connessione a riga JSON: una richiesta, una risposta.</summary>
    internal sealed class Canale : IDisposable
    {
        private readonly TcpClient _tcp;
        private readonly StreamReader _in;
        private readonly StreamWriter _out;
        private readonly SemaphoreSlim _uno = new(1, 1);

        private Canale(TcpClient tcp)
        {
            _tcp = tcp;
            var s = tcp.GetStream();
            _in = new StreamReader(s, Encoding.UTF8);
            _out = new StreamWriter(s, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
        }

        public bool Aperto => _tcp.Connected;

        public static async Task<Canale> ApriAsync(Uri indirizzo, CancellationToken ct)
        {
            var tcp = new TcpClient { NoDelay = true };
            try
            {
                await tcp.ConnectAsync(indirizzo.Host, indirizzo.Port > 0 ? indirizzo.Port : 4840, ct);
            }
            catch (SocketException ex)
            {
                tcp.Dispose();
                throw new ServiceResultException(StatusCodes.BadNotConnected, ex.Message);
            }
            return new Canale(tcp);
        }

        public async Task<JsonObject> ChiediAsync(JsonObject richiesta, CancellationToken ct)
        {
            await _uno.WaitAsync(ct);
            try
            {
                string? riga;
                try
                {
                    await _out.WriteLineAsync(richiesta.ToJsonString().AsMemory(), ct);
                    riga = await _in.ReadLineAsync(ct);
                }
                catch (IOException ex)
                {
                    throw new ServiceResultException(StatusCodes.BadConnectionClosed, ex.Message);
                }
                if (riga is null) throw new ServiceResultException(StatusCodes.BadConnectionClosed, "Il server ha chiuso il collegamento.");
                var risposta = JsonNode.Parse(riga)!.AsObject();
                if (risposta["ok"]?.GetValue<bool>() != true)
                    throw new ServiceResultException(risposta["stato"]?.GetValue<uint>() ?? StatusCodes.BadUnexpectedError,
                        risposta["messaggio"]?.GetValue<string>() ?? "");
                return risposta;
            }
            finally
            {
                _uno.Release();
            }
        }

        public void Dispose()
        {
            try { _tcp.Dispose(); } catch (Exception) { }
        }
    }

    /// <summary>Valori OPC UA in JSON e ritorno.</summary>
    internal static class Valori
    {
        public static JsonNode? InJson(object? v) => v switch
        {
            null => null,
            bool b => JsonValue.Create(b),
            string s => JsonValue.Create(s),
            float f => JsonValue.Create(f),
            double d => JsonValue.Create(d),
            sbyte or byte or short or ushort or int or uint or long => JsonValue.Create(Convert.ToInt64(v, CultureInfo.InvariantCulture)),
            ulong u => JsonValue.Create(u),
            _ => JsonValue.Create(Convert.ToString(v, CultureInfo.InvariantCulture)),
        };

        public static object? DaJson(BuiltInType tipo, JsonNode? n)
        {
            if (n is null) return null;
            return tipo switch
            {
                BuiltInType.Boolean => n.GetValue<bool>(),
                BuiltInType.SByte => n.GetValue<sbyte>(),
                BuiltInType.Byte => n.GetValue<byte>(),
                BuiltInType.Int16 => n.GetValue<short>(),
                BuiltInType.UInt16 => n.GetValue<ushort>(),
                BuiltInType.Int32 => n.GetValue<int>(),
                BuiltInType.UInt32 => n.GetValue<uint>(),
                BuiltInType.Int64 => n.GetValue<long>(),
                BuiltInType.UInt64 => n.GetValue<ulong>(),
                BuiltInType.Float => n.GetValue<float>(),
                BuiltInType.Double => n.GetValue<double>(),
                BuiltInType.String => n.GetValue<string>(),
                _ => null,
            };
        }
    }

    public sealed class DiscoveryClient : IDisposable
    {
        private readonly Canale _canale;
        private readonly Uri _url;

        private DiscoveryClient(Canale canale, Uri url)
        {
            _canale = canale;
            _url = url;
        }

        public static async Task<DiscoveryClient> CreateAsync(ApplicationConfiguration c, Uri url, EndpointConfiguration ec, DiagnosticsMasks m, CancellationToken ct = default)
            => new(await Canale.ApriAsync(url, ct), url);

        /// <summary>
        /// The profile URIs are ignored in this stub and every endpoint the server lists comes
        /// back, unlike the library, which keeps only endpoints whose transport profile is in the
        /// list when one is given.
        /// </summary>
        public async Task<EndpointDescriptionCollection> GetEndpointsAsync(StringCollection? profileUris, CancellationToken ct = default)
        {
            var r = await _canale.ChiediAsync(new JsonObject { ["op"] = "endpoint" }, ct);
            var certificato = r["certificato"]?.GetValue<string>() is { } b ? Convert.FromBase64String(b) : null;
            EndpointDescriptionCollection trovati = [];
            foreach (var e in r["endpoint"]!.AsArray())
            {
                trovati.Add(new EndpointDescription
                {
                    EndpointUrl = e!["url"]!.GetValue<string>(),
                    SecurityMode = (MessageSecurityMode)e["modo"]!.GetValue<int>(),
                    SecurityPolicyUri = e["politica"]!.GetValue<string>(),
                    UserIdentityTokens = new UserTokenPolicyCollection(e["token"]!.AsArray().Select(t => new UserTokenPolicy
                    {
                        TokenType = (UserTokenType)t!["tipo"]!.GetValue<int>(),
                        SecurityPolicyUri = t["politica"]?.GetValue<string>(),
                    })),
                    ServerCertificate = certificato,
                });
            }
            return trovati;
        }

        public void Dispose() => _canale.Dispose();
    }
}

namespace Opc.Ua.Client
{
    public class OperationLimits
    {
        public uint MaxNodesPerRead { get; init; }
    }

    public class KeepAliveEventArgs : EventArgs
    {
        public KeepAliveEventArgs(ServiceResult? status) => Status = status;

        public ServiceResult? Status { get; }
        public bool CancelKeepAlive { get; set; }
    }

    public delegate void KeepAliveEventHandler(ISession session, KeepAliveEventArgs e);

    public interface ISession : IDisposable
    {
        bool Connected { get; }
        int KeepAliveInterval { get; set; }
        event KeepAliveEventHandler KeepAlive;
        OperationLimits? OperationLimits { get; }
        NamespaceTable NamespaceUris { get; }
        Task<ReadResponse> ReadAsync(RequestHeader? requestHeader, double maxAge, TimestampsToReturn timestampsToReturn, ReadValueIdCollection nodesToRead, CancellationToken ct);
        Task<WriteResponse> WriteAsync(RequestHeader? requestHeader, WriteValueCollection nodesToWrite, CancellationToken ct);
        Task ReconnectAsync(CancellationToken ct = default);
        Task<StatusCode> CloseAsync(int timeout, bool deleteSubscriptions, CancellationToken ct = default);
        Task<StatusCode> CloseAsync(CancellationToken ct = default);
    }

    internal sealed class Sessione : ISession
    {
        private readonly ConfiguredEndpoint _endpoint;
        private readonly IUserIdentity _identita;
        private Canale? _canale;
        private Timer? _battito;
        private int _keepAlive = 5000;
        private bool _chiusa;

        public Sessione(ConfiguredEndpoint endpoint, IUserIdentity identita)
        {
            _endpoint = endpoint;
            _identita = identita;
        }

        public bool Connected => !_chiusa && _canale is { Aperto: true };

        public int KeepAliveInterval
        {
            get => _keepAlive;
            set { _keepAlive = Math.Max(100, value); _battito?.Change(_keepAlive, _keepAlive); }
        }

        public event KeepAliveEventHandler? KeepAlive;

        public OperationLimits? OperationLimits { get; private set; }

        public NamespaceTable NamespaceUris { get; private set; } = new([]);

        public async Task ApriAsync(CancellationToken ct)
        {
            var canale = await Canale.ApriAsync(new Uri(_endpoint.Description.EndpointUrl), ct);
            try
            {
                var richiesta = new JsonObject
                {
                    ["op"] = "sessione",
                    ["modo"] = (int)_endpoint.Description.SecurityMode,
                    ["politica"] = _endpoint.Description.SecurityPolicyUri,
                };
                if (_identita is UserIdentity { TokenType: UserTokenType.UserName } u)
                {
                    richiesta["utente"] = u.UserName;
                    richiesta["password"] = Convert.ToBase64String(u.Password ?? []);
                }
                var r = await canale.ChiediAsync(richiesta, ct);
                NamespaceUris = new NamespaceTable(r["spazi"]!.AsArray().Select(x => x!.GetValue<string>()));
                OperationLimits = new OperationLimits { MaxNodesPerRead = r["massimoNodi"]?.GetValue<uint>() ?? 0 };
            }
            catch
            {
                canale.Dispose();
                throw;
            }
            _canale?.Dispose();
            _canale = canale;
            _chiusa = false;
            _battito ??= new Timer(_ => Battito(), null, _keepAlive, _keepAlive);
        }

        private void Battito()
        {
            if (_chiusa) return;
            ServiceResult? esito = null;
            try
            {
                var c = _canale ?? throw new ServiceResultException(StatusCodes.BadNotConnected);
                using var limite = new CancellationTokenSource(_keepAlive);
                c.ChiediAsync(new JsonObject { ["op"] = "vivo" }, limite.Token).GetAwaiter().GetResult();
            }
            catch (ServiceResultException ex) { esito = new ServiceResult(ex.StatusCode); }
            catch (Exception) { esito = new ServiceResult(StatusCodes.BadNoCommunication); }
            // Here KeepAlive is raised only when the ping fails; the library also raises it after
            // each successful keep-alive, with a null status.
            if (esito is null) return;
            var e = new KeepAliveEventArgs(esito);
            KeepAlive?.Invoke(this, e);
            if (e.CancelKeepAlive) _battito?.Change(Timeout.Infinite, Timeout.Infinite);
        }

        private Canale Canale => _chiusa || _canale is null
            ? throw new ServiceResultException(StatusCodes.BadSessionClosed, "Sessione chiusa.")
            : _canale;

        /// <summary>
        /// The request header and maxAge are ignored in this stub. The server timestamp below is
        /// the client's own clock, whereas in the library it comes from the server's reply.
        /// </summary>
        public async Task<ReadResponse> ReadAsync(RequestHeader? requestHeader, double maxAge, TimestampsToReturn timestampsToReturn, ReadValueIdCollection nodesToRead, CancellationToken ct)
        {
            var nodi = new JsonArray(nodesToRead.Select(n => (JsonNode?)JsonValue.Create(n.NodeId.ToString())).ToArray());
            var r = await Canale.ChiediAsync(new JsonObject { ["op"] = "leggi", ["nodi"] = nodi }, ct);
            DataValueCollection valori = [];
            foreach (var v in r["valori"]!.AsArray())
            {
                var tipo = (BuiltInType)(v!["tipo"]?.GetValue<int>() ?? 0);
                var valore = Valori.DaJson(tipo, v["valore"]);
                var quando = v["sorgente"]?.GetValue<DateTime>() ?? default;
                var dv = valore is null ? new DataValue() : new DataValue(new Variant(valore));
                dv.StatusCode = v["stato"]!.GetValue<uint>();
                if (timestampsToReturn is TimestampsToReturn.Both or TimestampsToReturn.Source) dv.SourceTimestamp = quando;
                if (timestampsToReturn is TimestampsToReturn.Both or TimestampsToReturn.Server) dv.ServerTimestamp = DateTime.UtcNow;
                valori.Add(dv);
            }
            return new ReadResponse { Results = valori };
        }

        public async Task<WriteResponse> WriteAsync(RequestHeader? requestHeader, WriteValueCollection nodesToWrite, CancellationToken ct)
        {
            var voci = new JsonArray(nodesToWrite.Select(w => (JsonNode?)new JsonObject
            {
                ["nodo"] = w.NodeId.ToString(),
                ["tipo"] = (int)(w.Value.WrappedValue.TypeInfo?.BuiltInType ?? BuiltInType.Null),
                ["valore"] = Valori.InJson(w.Value.Value),
            }).ToArray());
            var r = await Canale.ChiediAsync(new JsonObject { ["op"] = "scrivi", ["voci"] = voci }, ct);
            StatusCodeCollection stati = [];
            foreach (var s in r["stati"]!.AsArray()) stati.Add(s!.GetValue<uint>());
            return new WriteResponse { Results = stati };
        }

        public async Task ReconnectAsync(CancellationToken ct = default)
        {
            await ApriAsync(ct);
            _battito?.Change(_keepAlive, _keepAlive);
        }

        /// <summary>
        /// The timeout and deleteSubscriptions arguments are ignored. The close never reaches the
        /// server: only the local channel and timer are disposed and Good is returned, unlike the
        /// library, which sends a CloseSession request.
        /// </summary>
        public Task<StatusCode> CloseAsync(int timeout, bool deleteSubscriptions, CancellationToken ct = default) => CloseAsync(ct);

        public Task<StatusCode> CloseAsync(CancellationToken ct = default)
        {
            _chiusa = true;
            _battito?.Dispose();
            _battito = null;
            _canale?.Dispose();
            return Task.FromResult<StatusCode>(StatusCodes.Good);
        }

        public void Dispose() => CloseAsync().GetAwaiter().GetResult();
    }

    public class DefaultSessionFactory
    {
        public DefaultSessionFactory(ITelemetryContext telemetry) { }

        /// <summary>Apre la sessione; con un canale firmato il certificato del server passa prima dal validatore.</summary>
        public async Task<ISession> CreateAsync(ApplicationConfiguration configuration, ConfiguredEndpoint endpoint, bool updateBeforeConnect, bool checkDomain,
            string sessionName, uint sessionTimeout, IUserIdentity identity, IList<string>? preferredLocales, CancellationToken ct = default)
        {
            if (endpoint.Description.SecurityMode != MessageSecurityMode.None)
            {
                if (endpoint.Description.ServerCertificate is not { Length: > 0 } der)
                    throw new ServiceResultException(StatusCodes.BadCertificateInvalid, "Il server non ha presentato un certificato.");
                using var certificato = X509CertificateLoader.LoadCertificate(der);
                configuration.CertificateValidator.Validate(certificato);
            }
            // This stub ignores updateBeforeConnect, checkDomain, sessionName, sessionTimeout and
            // preferredLocales. The library can refresh the endpoint before connecting and, with
            // checkDomain, checks the endpoint host against the server certificate's domains.
            var s = new Sessione(endpoint, identity);
            await s.ApriAsync(ct);
            return s;
        }
    }

    public class SessionReconnectHandler : IDisposable
    {
        private readonly bool _abbandona;
        private readonly int _massimo;
        private CancellationTokenSource? _giro;

        public SessionReconnectHandler(ITelemetryContext telemetry, bool reconnectAbort = false, int maxReconnectPeriod = -1)
        {
            _abbandona = reconnectAbort;
            _massimo = maxReconnectPeriod;
        }

        public ISession? Session { get; private set; }

        /// <summary>Riprova a riaprire la sessione ogni <paramref name="reconnectPeriod"/> ms; riuscita (o abbandonata) chiama la callback.</summary>
        public void BeginReconnect(ISession session, int reconnectPeriod, EventHandler callback)
        {
            _giro?.Cancel();
            var giro = _giro = new CancellationTokenSource();
            var inizio = Environment.TickCount64;
            _ = Task.Run(async () =>
            {
                while (!giro.IsCancellationRequested)
                {
                    try
                    {
                        await Task.Delay(Math.Max(50, reconnectPeriod), giro.Token);
                        await session.ReconnectAsync(giro.Token);
                        Session = session;
                        callback(this, EventArgs.Empty);
                        return;
                    }
                    catch (OperationCanceledException) { return; }
                    catch (Exception)
                    {
                        if (_abbandona && _massimo > 0 && Environment.TickCount64 - inizio > _massimo)
                        {
                            Session = null;
                            callback(this, EventArgs.Empty);
                            return;
                        }
                    }
                }
            });
        }

        public void Dispose() => _giro?.Cancel();
    }
}

namespace Opc.Ua.Configuration
{
    public class ApplicationConfigurationBuilder
    {
        private readonly ApplicationInstance _istanza;
        private readonly ApplicationConfiguration _c;

        internal ApplicationConfigurationBuilder(ApplicationInstance istanza, ApplicationConfiguration c)
        {
            _istanza = istanza;
            _c = c;
        }

        public ApplicationConfigurationBuilder SetOperationTimeout(int ms) { _c.OperationTimeout = ms; return this; }
        public ApplicationConfigurationBuilder AsClient() { _c.ApplicationType = ApplicationType.Client; return this; }
        public ApplicationConfigurationBuilder SetDefaultSessionTimeout(int ms) { _c.DefaultSessionTimeout = ms; return this; }

        public ApplicationConfigurationBuilder AddSecurityConfiguration(CertificateIdentifierCollection certIds, string pkiRoot = "", string? rejectedRoot = null)
        {
            _c.SecurityConfiguration.ApplicationCertificates = certIds;
            _c.SecurityConfiguration.PkiRoot = pkiRoot;
            _c.SecurityConfiguration.RejectedCertificateStore = new CertificateStoreIdentifier
            {
                StorePath = rejectedRoot ?? Path.Combine(pkiRoot, "rejected"),
            };
            return this;
        }

        public ApplicationConfigurationBuilder SetAutoAcceptUntrustedCertificates(bool v) { _c.SecurityConfiguration.AutoAcceptUntrustedCertificates = v; return this; }
        public ApplicationConfigurationBuilder SetAddAppCertToTrustedStore(bool v) { _c.SecurityConfiguration.AddAppCertToTrustedStore = v; return this; }
        public ApplicationConfigurationBuilder SetRejectSHA1SignedCertificates(bool v) { _c.SecurityConfiguration.RejectSHA1SignedCertificates = v; return this; }
        public ApplicationConfigurationBuilder SetMinimumCertificateKeySize(ushort v) { _c.SecurityConfiguration.MinimumCertificateKeySize = v; return this; }
        public ApplicationConfigurationBuilder SetMaxRejectedCertificates(int v) { _c.SecurityConfiguration.MaxRejectedCertificates = v; return this; }

        public async Task<ApplicationConfiguration> CreateAsync(CancellationToken ct = default)
        {
            await _c.CertificateValidator.UpdateAsync(_c, ct);
            _istanza.Configurazione = _c;
            return _c;
        }
    }

    public class ApplicationInstance
    {
        public ApplicationInstance(ITelemetryContext telemetry) { }

        public string ApplicationName { get; set; } = "";
        public ApplicationType ApplicationType { get; set; }
        internal ApplicationConfiguration? Configurazione { get; set; }

        public ApplicationConfigurationBuilder Build(string applicationUri, string productUri)
            => new(this, new ApplicationConfiguration
            {
                ApplicationName = ApplicationName,
                ApplicationType = ApplicationType,
                ApplicationUri = applicationUri,
                ProductUri = productUri,
            });

        /// <summary>
        /// Il certificato proprio dell'applicazione: se nella cartella «own» non ce n'è uno valido, lo crea
        /// (RSA 2048, SHA-256, autofirmato) con la chiave privata in own/private.
        /// </summary>
        public Task<bool> CheckApplicationInstanceCertificatesAsync(bool silent, ushort lifeTimeInMonths, CancellationToken ct = default)
        {
            var c = Configurazione ?? throw new InvalidOperationException("Configurazione non costruita.");
            // In this stub, any .der file in certs that is inside its validity dates counts as a
            // valid certificate. Subject, key size and private key are not checked, the silent
            // flag is ignored, the new certificate is never added to a trusted store and true is
            // always returned. The library matches the certificate to the configured identifier
            // and checks more.
            foreach (var id in c.SecurityConfiguration.ApplicationCertificates)
            {
                var certs = Path.Combine(id.StorePath, "certs");
                var privata = Path.Combine(id.StorePath, "private");
                var valido = Directory.Exists(certs) && Directory.GetFiles(certs, "*.der").Any(f =>
                {
                    try
                    {
                        using var x = X509CertificateLoader.LoadCertificateFromFile(f);
                        return x.NotAfter > DateTime.Now && x.NotBefore <= DateTime.Now;
                    }
                    catch (Exception) { return false; }
                });
                if (valido) continue;

                Directory.CreateDirectory(certs);
                Directory.CreateDirectory(privata);
                using var rsa = RSA.Create(Math.Max(2048, (int)c.SecurityConfiguration.MinimumCertificateKeySize));
                var domanda = new CertificateRequest(id.SubjectName, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                var san = new SubjectAlternativeNameBuilder();
                if (Uri.TryCreate(c.ApplicationUri, UriKind.Absolute, out var uri)) san.AddUri(uri);
                san.AddDnsName(System.Environment.MachineName);
                domanda.CertificateExtensions.Add(san.Build());
                using var certificato = domanda.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddMonths(lifeTimeInMonths));
                var nome = $"{c.ApplicationName} [{certificato.Thumbprint}]";
                File.WriteAllBytes(Path.Combine(certs, nome + ".der"), certificato.RawData);
                File.WriteAllBytes(Path.Combine(privata, nome + ".pfx"), certificato.Export(X509ContentType.Pfx));
            }
            return Task.FromResult(true);
        }
    }
}
