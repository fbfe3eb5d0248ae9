using System.Net;
using Sharp7;

namespace Zalvoro.V2.Drivers;

/// <summary>
/// Risultato della prova di comunicazione verso una CPU S7. La data è quella in cui la
/// prova si è conclusa; il target resta in Core e qui non viene duplicato.
/// </summary>
public sealed record EsitoComunicazioneS7(
    bool Riuscito,
    string Messaggio,
    S7Target Destinazione,
    DateTimeOffset VerificatoIl,
    string? IndirizzoRisolto = null,
    int? Pdu = null);

/// <summary>
/// Prova di connessione verso una CPU S7 (Sharp7, MIT): solo la connessione ISO-on-TCP
/// e la negoziazione PDU, nessuna lettura di memoria e nessun comando di CPU.
/// </summary>
public static class ProvaComunicazioneS7
{
    /// <summary>
    /// Valida host e indirizzi di stazione senza aprire alcuna connessione.
    /// </summary>
    public static S7Target Controlla(string host, int rack, int slot, int porta)
    {
        host = host?.Trim()!;
        if (string.IsNullOrWhiteSpace(host) || host.Length > 253 ||
            Uri.CheckHostName(host) == UriHostNameType.Unknown)
        {
            throw new ArgumentException("Inserisci un indirizzo IP o un nome host valido.");
        }

        if (rack is < 0 or > 7)
        {
            throw new ArgumentException("Rack fuori intervallo (0..7).");
        }

        if (slot is < 0 or > 31)
        {
            throw new ArgumentException("Slot fuori intervallo (0..31).");
        }

        if (porta is < 1 or > 65535)
        {
            throw new ArgumentException("Porta fuori intervallo (1..65535).");
        }

        return new S7Target(host, rack, slot, porta);
    }

    /// <summary>
    /// Tenta la connessione per un massimo di 3 s e chiude sempre il client aperto.
    /// La risoluzione del nome è limitata a 3 s e separatamente annullabile; il socket
    /// non viene ulteriormente interrotto una volta avviato.
    /// </summary>
    public static async Task<EsitoComunicazioneS7> EseguiAsync(S7Target target, CancellationToken ct)
    {
        target = Controlla(target.Host, target.Rack, target.Slot, target.Port);
        string? ip = null;
        try
        {
            using var dns = CancellationTokenSource.CreateLinkedTokenSource(ct);
            dns.CancelAfter(TimeSpan.FromSeconds(3));
            var indirizzi = await Dns.GetHostAddressesAsync(target.Host, dns.Token);
            ip = indirizzi.FirstOrDefault(x => x.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)?.ToString();
            if (ip is null)
            {
                return Fallisce("Nessun indirizzo IPv4 disponibile per questa CPU.");
            }
            ct.ThrowIfCancellationRequested();
            return await Task.Run(() =>
            {
                var client = new S7Client
                {
                    PLCPort = target.Port,
                    ConnTimeout = 3000,
                    SendTimeout = 3000,
                    RecvTimeout = 3000
                };
                try
                {
                    ct.ThrowIfCancellationRequested();
                    var esito = client.ConnectTo(ip, target.Rack, target.Slot);
                    ct.ThrowIfCancellationRequested();
                    return esito == 0 && client.Connected && client.PduSizeNegotiated > 0
                     ? Riuscito("Comunicazione S7 riuscita.", client.PduSizeNegotiated)
                     : Fallisce("Comunicazione S7 non riuscita: " + client.ErrorText(esito) +
                       ". Controlla indirizzo, rack, slot e porta.");
                }
                finally
                {
                    client.Disconnect();
                }
            }, ct);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return Fallisce("Tempo scaduto durante la ricerca della CPU.");
        }
        catch (System.Net.Sockets.SocketException)
        {
            return Fallisce("CPU non raggiungibile. Controlla indirizzo e collegamento di rete.");
        }

        EsitoComunicazioneS7 Riuscito(string messaggio, int pdu) =>
            new(true, messaggio, target, DateTimeOffset.UtcNow, ip, pdu);
        EsitoComunicazioneS7 Fallisce(string messaggio) =>
            new(false, messaggio, target, DateTimeOffset.UtcNow, ip);
    }
}
