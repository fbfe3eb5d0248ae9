/*
 * Inspects Windows adapters through NetworkInterface and changes IPv4 addresses through netsh. TAP
 * adapters are recognised by a description prefix and looked up by name. Address changes go
 * through one helper that runs netsh with a 15-second limit and turns a timeout, a failed start or
 * a nonzero exit code into SchedaException. Address removal checks first that the address is
 * present, so removing an absent address does nothing.
 */
using System.ComponentModel;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Security.Principal;

namespace Quaravia.Tunnel;

/// <summary>Le schede e gli indirizzi visti da Windows.</summary>
[SupportedOSPlatform("windows")]
public sealed class StrumentiReteWindows : IStrumentiReteTecnico
{
    /// <summary>
    /// Matched as a case-insensitive prefix, so numbered copies such as "TAP-Windows Adapter V9 #2"
    /// also count as TAP.
    /// </summary>
    public const string DescrizioneTap = "TAP-Windows Adapter V9";

    public bool HaIPrivilegi
    {
        get
        {
            // True only when the current Windows identity is in the built-in Administrators role.
            using var io = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(io).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }

    /// <summary>
    /// Le schede TAP già installate, col loro nome, anche se qualcuno le usa già.
    /// </summary>
    public IReadOnlyList<string> SchedeTap()
    {
        // Returns connection names, not descriptions; these are the names Tap and the netsh
        // commands accept.
        return NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.Description.StartsWith(DescrizioneTap, StringComparison.OrdinalIgnoreCase))
            .Select(n => n.Name)
            .ToList();
    }

    /// <summary>Una scheda TAP, raggiungibile per nome.</summary>
    /// <exception cref="SchedaException">se non c'è.</exception>
    public ISchedaTap Tap(string nome)
    {
        // Both the name, ignoring case, and the TAP description must match, so a non-TAP adapter
        // with the same name is rejected.
        var scheda = NetworkInterface.GetAllNetworkInterfaces()
            .FirstOrDefault(x => string.Equals(x.Name, nome, StringComparison.OrdinalIgnoreCase)
                                 && x.Description.StartsWith(DescrizioneTap, StringComparison.OrdinalIgnoreCase))
            ?? throw new SchedaException("Non c'e' nessuna scheda TAP di nome «" + nome + "».");
        // Uses the name as Windows reports it, not the caller's casing, together with the
        // adapter's Id.
        return new SchedaTap(scheda.Name, scheda.Id);
    }

    /// <summary>Gli IPv4 correnti delle schede non loopback.</summary>
    public IReadOnlyList<RetePresente> RetiPresenti()
    {
        // One entry per IPv4 unicast address: an adapter with two addresses gives two entries, and
        // IPv6 addresses are dropped.
        return NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses, (n, u) => new { n, u })
            .Where(a => a.u.Address.AddressFamily == AddressFamily.InterNetwork)
            .Select(a => new RetePresente(a.u.Address, a.u.PrefixLength, a.n.Name))
            .ToList();
    }

    /// <remarks>Nessun gateway: la scheda è privata, la strada la decide il networking.</remarks>
    public void ImpostaIndirizzo(string scheda, IPAddress indirizzo, int prefisso)
    {
        // netsh non digerisce la notazione a barra: chiede la maschera
        // in quattro parti, che si calcola dal prefisso.
        var maschera = Ethernet.DaNumero(new ReteIPv4(0, prefisso).Maschera);
        Netsh($"interface ipv4 set address name=\"{Nome(scheda)}\" source=static address={indirizzo} mask={maschera} " +
              "gateway=none store=active");
    }

    /// <summary>
    /// Returns quietly when the adapter is missing or does not hold the address.
    /// </summary>
    public void TogliIndirizzo(string scheda, IPAddress indirizzo)
    {
        var presente = NetworkInterface.GetAllNetworkInterfaces()
            .FirstOrDefault(x => string.Equals(x.Name, scheda, StringComparison.OrdinalIgnoreCase));
        if (presente is null || presente.GetIPProperties().UnicastAddresses
                .All(u => !u.Address.Equals(indirizzo))) return;
        Netsh($"interface ipv4 delete address name=\"{Nome(scheda)}\" address={indirizzo} store=active");
    }

    /// <summary>
    /// The name is placed inside double quotes in the netsh arguments, so a quote inside it is
    /// refused.
    /// </summary>
    private static string Nome(string scheda) => scheda.Contains('"') ? throw new SchedaException(
        "Il nome della scheda non puo' contenere virgolette.") : scheda;

    private static void Netsh(string argomenti)
    {
        (int codice, string uscita) esito;
        // Only a timeout, IOException and Win32Exception are converted here; any other exception
        // propagates unchanged.
        try { esito = ComandoDiSistema.Esegui("netsh", argomenti, TimeSpan.FromSeconds(15)); }
        catch (TimeoutException) { throw new SchedaException("netsh non ha risposto entro 15 secondi: fermato."); }
        catch (Exception ex) when (ex is IOException or Win32Exception)
        { throw new SchedaException("netsh non si avvia: " + ex.Message); }
        // A nonzero exit code is reported with the arguments and the trimmed netsh output.
        if (esito.codice != 0) throw new SchedaException($"netsh {argomenti}: codice {esito.codice}. {esito.uscita.Trim()}");
    }
}
