namespace Zalvoro.V2.Drivers;

/// <summary>
/// L'identità applicativa OPC UA della postazione: il soggetto del certificato proprio e l'URI
/// dell'applicazione, entrambi legati al nome della macchina.
/// </summary>
public static class IdentitaOpcUa
{
    /// <summary>Il soggetto del certificato applicativo (RSA/SHA-256) di questa macchina.</summary>
    public static string Soggetto(string macchina) => $"CN=Zalvoro, O=Zalvoro V2, DC={macchina}";

    /// <summary>L'URI dell'applicazione, che il certificato riporta fra i nomi alternativi.</summary>
    public static string UriApplicazione(string macchina) => $"urn:{macchina}:Zalvoro:ZalvoroV2";
}
