// Stand-in for the OPC Foundation UA .NET stack (OPCFoundation.NetStandard.Opc.Ua.Core/Client/Configuration,
// not served by NuGet here). Only the types and members Zalvoro.V2.Drivers calls. The client talks to the
// PLC stand-in (stubs/PlcFinto) over TCP, one JSON request line and one JSON answer line, not the
// OPC UA binary wire; the address space lives in the PLC stand-in.
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;

namespace Opc.Ua;

/// <summary>
/// Imitates the part of the OPC UA .NET stack that the drivers use: status codes and their names,
/// node ids, security and endpoint settings, user identities, typed values, and the shapes of read
/// and write requests and responses. Most types just hold data. The certificate validator acts on
/// the settings it last received through UpdateAsync.
/// </summary>
public interface ITelemetryContext
{
    ILoggerFactory LoggerFactory { get; }
}

public abstract class TelemetryContextBase : ITelemetryContext
{
    protected TelemetryContextBase(ILoggerFactory loggerFactory) => LoggerFactory = loggerFactory;

    public ILoggerFactory LoggerFactory { get; }
}

public enum ApplicationType { Server = 0, Client = 1, ClientAndServer = 2, DiscoveryServer = 3 }
public enum MessageSecurityMode { Invalid = 0, None = 1, Sign = 2, SignAndEncrypt = 3 }
public enum UserTokenType { Anonymous = 0, UserName = 1, Certificate = 2, IssuedToken = 3 }
public enum DiagnosticsMasks { None = 0 }
public enum TimestampsToReturn { Source = 0, Server = 1, Both = 2, Neither = 3 }
public enum ServerState { Running = 0 }
public enum BuiltInType { Null = 0, Boolean = 1, SByte = 2, Byte = 3, Int16 = 4, UInt16 = 5, Int32 = 6, UInt32 = 7, Int64 = 8, UInt64 = 9, Float = 10, Double = 11, String = 12 }

public static class Attributes
{
    public const uint Value = 13;
}

public readonly struct StatusCode
{
    public StatusCode(uint code) => Code = code;

    public uint Code { get; }

    public static implicit operator StatusCode(uint code) => new(code);
    public static explicit operator uint(StatusCode code) => code.Code;

    public static bool IsGood(StatusCode c) => (c.Code & 0xC0000000) == 0;
    public static bool IsBad(StatusCode c) => (c.Code & 0x80000000) != 0;
    public static bool IsUncertain(StatusCode c) => (c.Code & 0xC0000000) == 0x40000000;

    /// <summary>
    /// Names come only from the constants declared in StatusCodes, so any other code prints as 0x
    /// and eight hex digits, whereas the library knows every standard code.
    /// </summary>
    public override string ToString() => StatusCodes.GetBrowseName(Code) is { Length: > 0 } n ? n : $"0x{Code:X8}";
}

public static class StatusCodes
{
    public const uint Good = 0;
    public const uint BadUnexpectedError = 0x80010000;
    public const uint BadCommunicationError = 0x80050000;
    public const uint BadTimeout = 0x800A0000;
    public const uint BadShutdown = 0x800C0000;
    public const uint BadServerNotConnected = 0x800D0000;
    public const uint BadServerHalted = 0x800E0000;
    public const uint BadCertificateInvalid = 0x80120000;
    public const uint BadCertificateTimeInvalid = 0x80140000;
    public const uint BadCertificateIssuerTimeInvalid = 0x80150000;
    public const uint BadCertificateUntrusted = 0x801A0000;
    public const uint BadCertificateRevocationUnknown = 0x801B0000;
    public const uint BadCertificateIssuerRevocationUnknown = 0x801C0000;
    public const uint BadCertificateRevoked = 0x801D0000;
    public const uint BadCertificateIssuerRevoked = 0x801E0000;
    public const uint BadUserAccessDenied = 0x801F0000;
    public const uint BadSecureChannelIdInvalid = 0x80220000;
    public const uint BadSessionIdInvalid = 0x80250000;
    public const uint BadSessionClosed = 0x80260000;
    public const uint BadNoCommunication = 0x80310000;
    public const uint BadNodeIdUnknown = 0x80340000;
    public const uint BadNotWritable = 0x803B0000;
    public const uint BadTypeMismatch = 0x80740000;
    public const uint BadRequestInterrupted = 0x80840000;
    public const uint BadRequestTimeout = 0x80850000;
    public const uint BadSecureChannelClosed = 0x80860000;
    public const uint BadNotConnected = 0x808A0000;
    public const uint BadDisconnect = 0x80AD0000;
    public const uint BadConnectionClosed = 0x80AE0000;
    public const uint BadCertificateChainIncomplete = 0x810D0000;
    public const uint BadCertificatePolicyCheckFailed = 0x81140000;

    private static readonly Dictionary<uint, string> Nomi = typeof(StatusCodes).GetFields()
        .Where(f => f.IsLiteral && f.FieldType == typeof(uint))
        .GroupBy(f => (uint)f.GetRawConstantValue()!)
        .ToDictionary(g => g.Key, g => g.First().Name);

    public static string GetBrowseName(uint code) => Nomi.TryGetValue(code, out var n) ? n : "";
}

public class ServiceResult
{
    public ServiceResult(StatusCode code) => StatusCode = code;

    public StatusCode StatusCode { get; }

    public static bool IsBad(ServiceResult? s) => s is not null && Opc.Ua.StatusCode.IsBad(s.StatusCode);
}

public class ServiceResultException : Exception
{
    public ServiceResultException(uint statusCode, string message = "") : base(message) => StatusCode = statusCode;

    public uint StatusCode { get; }
}

public sealed class NodeId : IEquatable<NodeId>
{
    public NodeId(uint value, ushort ns) { Identifier = value; NamespaceIndex = ns; }
    public NodeId(Guid value, ushort ns) { Identifier = value; NamespaceIndex = ns; }
    public NodeId(byte[] value, ushort ns) { Identifier = value; NamespaceIndex = ns; }
    public NodeId(string value, ushort ns) { Identifier = value; NamespaceIndex = ns; }

    public ushort NamespaceIndex { get; }
    public object Identifier { get; }

    /// <summary>La forma testuale ns=..;i|s|g|b=..</summary>
    public override string ToString()
    {
        var ns = NamespaceIndex > 0 ? $"ns={NamespaceIndex};" : "";
        return Identifier switch
        {
            uint n => ns + "i=" + n.ToString(System.Globalization.CultureInfo.InvariantCulture),
            Guid g => ns + "g=" + g,
            byte[] b => ns + "b=" + Convert.ToBase64String(b),
            _ => ns + "s=" + Identifier,
        };
    }

    public bool Equals(NodeId? other) => other is not null && ToString() == other.ToString();
    public override bool Equals(object? obj) => Equals(obj as NodeId);
    public override int GetHashCode() => ToString().GetHashCode();
}

public static class ObjectTypeIds
{
    public static readonly NodeId RsaSha256ApplicationCertificateType = new(12560u, 0);
}

public static class VariableIds
{
    public static readonly NodeId Server_ServerStatus_State = new(2259u, 0);
}

public class NamespaceTable
{
    private readonly List<string> _uri;

    public NamespaceTable(IEnumerable<string> uri) => _uri = uri.ToList();

    public int GetIndex(string uri) => _uri.IndexOf(uri);
}

public class CertificateIdentifier
{
    public string StoreType { get; set; } = "Directory";
    public string StorePath { get; set; } = "";
    public string SubjectName { get; set; } = "";
    public NodeId? CertificateType { get; set; }
}

public class CertificateIdentifierCollection : List<CertificateIdentifier>
{
}

public class CertificateStoreIdentifier
{
    public string StorePath { get; set; } = "";
}

public class SecurityConfiguration
{
    public CertificateIdentifierCollection ApplicationCertificates { get; set; } = [];
    public string PkiRoot { get; set; } = "";
    public CertificateStoreIdentifier? RejectedCertificateStore { get; set; }
    public bool AutoAcceptUntrustedCertificates { get; set; }
    public bool AddAppCertToTrustedStore { get; set; }
    public bool RejectSHA1SignedCertificates { get; set; } = true;
    public ushort MinimumCertificateKeySize { get; set; } = 2048;
    public int MaxRejectedCertificates { get; set; } = 5;
}

public class CertificateValidationEventArgs : EventArgs
{
    public CertificateValidationEventArgs(ServiceResult? error, X509Certificate2 certificate)
    {
        Error = error;
        Certificate = certificate;
    }

    public ServiceResult? Error { get; }
    public X509Certificate2 Certificate { get; }
    public bool Accept { get; set; }
    public bool AcceptAll { get; set; }
}

public delegate void CertificateValidationEventHandler(CertificateValidator sender, CertificateValidationEventArgs e);

/// <summary>
/// Valida il certificato di un server: fidato se la sua impronta è fra quelli della cartella trusted/certs
/// (e, se chiesto, abbastanza robusto); altrimenti lo chiede all'evento, e senza un sì lo rifiuta.
/// </summary>
public class CertificateValidator
{
    private SecurityConfiguration _sicurezza = new();

    public event CertificateValidationEventHandler? CertificateValidation;

    /// <summary>
    /// This only keeps a reference to the security settings, while the library also loads its
    /// certificate stores at this point.
    /// </summary>
    public Task UpdateAsync(ApplicationConfiguration configuration, CancellationToken ct = default)
    {
        _sicurezza = configuration.SecurityConfiguration;
        return Task.CompletedTask;
    }

    /// <summary>
    /// This checks only the validity dates, the SHA-1 setting, the RSA key size and a thumbprint
    /// match against files under PkiRoot/trusted/certs. Unlike the library, it builds no chain and
    /// checks no issuer or revocation status, and a certificate without an RSA key always passes
    /// the size test.
    /// </summary>
    public void Validate(X509Certificate2 certificato)
    {
        uint? errore = null;
        var adesso = DateTime.Now;
        if (certificato.NotBefore > adesso || certificato.NotAfter < adesso) errore = StatusCodes.BadCertificateTimeInvalid;
        else if (_sicurezza.RejectSHA1SignedCertificates && certificato.SignatureAlgorithm.Value == "1.2.840.113549.1.1.5")
            errore = StatusCodes.BadCertificatePolicyCheckFailed;
        else if ((certificato.GetRSAPublicKey()?.KeySize ?? int.MaxValue) < _sicurezza.MinimumCertificateKeySize)
            errore = StatusCodes.BadCertificatePolicyCheckFailed;
        else if (!Fidato(certificato)) errore = StatusCodes.BadCertificateUntrusted;

        if (errore is null) return;
        if (errore == StatusCodes.BadCertificateUntrusted && _sicurezza.AutoAcceptUntrustedCertificates) return;
        var e = new CertificateValidationEventArgs(new ServiceResult(errore.Value), certificato);
        CertificateValidation?.Invoke(this, e);
        if (e.Accept || e.AcceptAll) return;
        if (_sicurezza.RejectedCertificateStore is { StorePath.Length: > 0 } r)
        {
            var certs = Path.Combine(r.StorePath, "certs");
            Directory.CreateDirectory(certs);
            File.WriteAllBytes(Path.Combine(certs, certificato.Thumbprint + ".der"), certificato.RawData);
        }
        throw new ServiceResultException(errore.Value, "Certificato del server respinto.");
    }

    private bool Fidato(X509Certificate2 certificato)
    {
        var cartella = Path.Combine(_sicurezza.PkiRoot, "trusted", "certs");
        if (!Directory.Exists(cartella)) return false;
        foreach (var file in Directory.GetFiles(cartella))
        {
            try
            {
                using var c = X509CertificateLoader.LoadCertificateFromFile(file);
                if (c.Thumbprint == certificato.Thumbprint) return true;
            }
            catch (Exception) { }
        }
        return false;
    }
}

public class ApplicationConfiguration
{
    public string ApplicationName { get; set; } = "";
    public string ApplicationUri { get; set; } = "";
    public string ProductUri { get; set; } = "";
    public ApplicationType ApplicationType { get; set; }
    public int OperationTimeout { get; set; } = 120000;
    public int DefaultSessionTimeout { get; set; } = 60000;
    public SecurityConfiguration SecurityConfiguration { get; } = new();
    public CertificateValidator CertificateValidator { get; } = new();
}

public class EndpointConfiguration
{
    public int OperationTimeout { get; set; } = 120000;

    /// <summary>
    /// This copies only the operation timeout, whereas the library fills the other endpoint
    /// settings from the configuration too.
    /// </summary>
    public static EndpointConfiguration Create(ApplicationConfiguration c) => new() { OperationTimeout = c.OperationTimeout };
}

public class UserTokenPolicy
{
    public UserTokenType TokenType { get; set; }
    public string? SecurityPolicyUri { get; set; }
}

public class UserTokenPolicyCollection : List<UserTokenPolicy>
{
    public UserTokenPolicyCollection() { }
    public UserTokenPolicyCollection(IEnumerable<UserTokenPolicy> items) : base(items) { }
}

public class EndpointDescription
{
    public string EndpointUrl { get; set; } = "";
    public MessageSecurityMode SecurityMode { get; set; }
    public string SecurityPolicyUri { get; set; } = "";
    public UserTokenPolicyCollection UserIdentityTokens { get; set; } = [];
    public byte[]? ServerCertificate { get; set; }
}

public class EndpointDescriptionCollection : List<EndpointDescription>
{
}

public class ConfiguredEndpointCollection
{
}

public class ConfiguredEndpoint
{
    /// <summary>
    /// The collection argument is ignored and not stored, unlike the library's ConfiguredEndpoint,
    /// which exposes it.
    /// </summary>
    public ConfiguredEndpoint(ConfiguredEndpointCollection? collection, EndpointDescription description, EndpointConfiguration? configuration)
    {
        Description = description;
        Configuration = configuration ?? new EndpointConfiguration();
    }

    public EndpointDescription Description { get; }
    public EndpointConfiguration Configuration { get; }
}

public class StringCollection : List<string>
{
}

public static class SecurityPolicies
{
    public const string BaseUri = "http://opcfoundation.org/UA/SecurityPolicy#";
    public const string None = BaseUri + "None";
    public const string Basic256Sha256 = BaseUri + "Basic256Sha256";
    public const string Aes128_Sha256_RsaOaep = BaseUri + "Aes128_Sha256_RsaOaep";
    public const string Aes256_Sha256_RsaPss = BaseUri + "Aes256_Sha256_RsaPss";

    public static string? GetDisplayName(string uri)
        => uri is not null && uri.StartsWith(BaseUri, StringComparison.Ordinal) ? uri[BaseUri.Length..] : null;
}

public static class Utils
{
    public static Uri? ParseUri(string uri) => Uri.TryCreate(uri, UriKind.Absolute, out var u) ? u : null;
}

public interface IUserIdentity
{
    UserTokenType TokenType { get; }
}

public class UserIdentity : IUserIdentity
{
    public UserIdentity() => TokenType = UserTokenType.Anonymous;

    public UserIdentity(string user, byte[] password)
    {
        TokenType = UserTokenType.UserName;
        UserName = user;
        Password = password;
    }

    public UserTokenType TokenType { get; }
    public string? UserName { get; }
    public byte[]? Password { get; }
}

public class TypeInfo
{
    public TypeInfo(BuiltInType builtInType, int valueRank)
    {
        BuiltInType = builtInType;
        ValueRank = valueRank;
    }

    public int ValueRank { get; }
    public BuiltInType BuiltInType { get; }

    /// <summary>Il tipo OPC UA di un valore .NET scalare; null se non è uno di quelli noti.</summary>
    public static TypeInfo? Di(object? valore) => valore switch
    {
        null => null,
        bool => new(BuiltInType.Boolean, -1),
        sbyte => new(BuiltInType.SByte, -1),
        byte => new(BuiltInType.Byte, -1),
        short => new(BuiltInType.Int16, -1),
        ushort => new(BuiltInType.UInt16, -1),
        int => new(BuiltInType.Int32, -1),
        uint => new(BuiltInType.UInt32, -1),
        long => new(BuiltInType.Int64, -1),
        ulong => new(BuiltInType.UInt64, -1),
        float => new(BuiltInType.Float, -1),
        double => new(BuiltInType.Double, -1),
        string => new(BuiltInType.String, -1),
        Array a => Di(a.Length > 0 ? a.GetValue(0) : null) is { } t ? new(t.BuiltInType, 1) : new(BuiltInType.Null, 1),
        _ => null,
    };
}

public readonly struct Variant
{
    public Variant(object value)
    {
        Value = value;
        TypeInfo = TypeInfo.Di(value);
    }

    public object Value { get; }
    public TypeInfo? TypeInfo { get; }
}

public class DataValue
{
    public DataValue() { }

    public DataValue(Variant value) => WrappedValue = value;

    public StatusCode StatusCode { get; set; }
    public DateTime SourceTimestamp { get; set; }
    public DateTime ServerTimestamp { get; set; }
    public Variant WrappedValue { get; set; }
    public object Value => WrappedValue.Value;
}

public class DataValueCollection : List<DataValue>
{
}

public class StatusCodeCollection : List<StatusCode>
{
}

public class ReadValueId
{
    public NodeId NodeId { get; set; } = new(0u, 0);
    public uint AttributeId { get; set; } = Attributes.Value;
}

public class ReadValueIdCollection : List<ReadValueId>
{
}

public class WriteValue
{
    public NodeId NodeId { get; set; } = new(0u, 0);
    public uint AttributeId { get; set; } = Attributes.Value;
    public DataValue Value { get; set; } = new();
}

public class WriteValueCollection : List<WriteValue>
{
}

public class RequestHeader
{
}

public class ReadResponse
{
    public DataValueCollection Results { get; init; } = [];
}

public class WriteResponse
{
    public StatusCodeCollection Results { get; init; } = [];
}
