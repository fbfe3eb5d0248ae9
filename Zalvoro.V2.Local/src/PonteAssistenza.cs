/*
 * Relays remote-assistance WebSocket sessions between a waiting workstation and a technician. A
 * workstation registers a Sportello in one of two concurrent dictionaries: under a random
 * nine-digit code, or under its own identifier once it has signed a challenge. It then parks in
 * AttendiAsync. ServiTecnicoAsync removes the desk, claims it through Prendi, announces each end
 * to the other, and runs two PassaAsync copies until one side closes, the time cap fires, or the
 * host stops. Prendi picks a single winner between a technician and expiry, and Finito releases
 * the parked workstation call only after the session ends; every step is logged through Registro.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using Quaravia.Tunnel;

namespace Zalvoro.V2.Local;

/// <summary>
/// Il ponte dell'assistenza remota sul portale. Una postazione apre uno sportello (con un codice
/// di nove cifre, oppure permanente con la sua chiave) e aspetta; un tecnico entrato nel portale
/// lo raggiunge con il codice o con l'identificativo della postazione. Da lì il ponte passa i
/// messaggi WebSocket dall'uno all'altro così come arrivano, senza leggerli: quello che si dicono
/// (la stretta, il codice di verifica, il consenso, i flussi) è cifrato fra i due capi.
/// </summary>
public sealed class PonteAssistenza
{
    /// <summary>
    /// 1 &lt;&lt; 20 is 1,048,576 bytes, counted across all fragments of one message; PassaAsync
    /// throws once a message exceeds it.
    /// </summary>
    private const int ByteMassimiPerMessaggio = 1 << 20;

    private readonly Func<DateTimeOffset> _adesso;
    /// <summary>
    /// Desks opened with a code, keyed by the nine-digit string.
    /// </summary>
    private readonly ConcurrentDictionary<string, Sportello> _sportelli = new(StringComparer.Ordinal);
    /// <summary>
    /// Permanent desks, keyed by workstation identifier; a reconnect replaces the entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, Sportello> _permanenti = new(StringComparer.Ordinal);
    /// <summary>
    /// Technician attempts per code; the entry is dropped in the finally of ServiPostazioneAsync
    /// for that code.
    /// </summary>
    private readonly ConcurrentDictionary<string, int> _tentativi = new(StringComparer.Ordinal);

    public PonteAssistenza(OpzioniAssistenza opzioni, Func<DateTimeOffset> adesso, RegistroAssistenza registro)
    {
        Opzioni = opzioni;
        _adesso = adesso;
        Registro = registro;
    }

    public OpzioniAssistenza Opzioni { get; }
    public RegistroAssistenza Registro { get; }

    /// <summary>Gli sportelli con il codice in attesa di un tecnico.</summary>
    public int SportelliAperti => _sportelli.Count;

    /// <summary>Gli sportelli permanenti in attesa.</summary>
    public int PermanentiAperti => _permanenti.Count;

    /// <summary>
    /// Il gruppo di un indirizzo per i limiti: un IPv4 vale da sé, un IPv6 per il suo /64
    /// (una sola connessione ne ha di solito un intero blocco).
    /// </summary>
    public static string Gruppo(string indirizzo)
    {
        // Brackets are stripped so "[::1]" parses; text that still fails to parse becomes its own
        // group unchanged.
        if (!IPAddress.TryParse(indirizzo.Trim('[', ']'), out var ip)) return indirizzo;
        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
        if (ip.AddressFamily != AddressFamily.InterNetworkV6) return ip.ToString();
        var byte_ = ip.GetAddressBytes();
        // Zeroing the last eight bytes keeps the 64-bit prefix: 2001:db8:1:2:aaaa:bbbb:cccc:dddd
        // becomes "2001:db8:1:2::/64".
        Array.Clear(byte_, 8, 8);
        return new IPAddress(byte_) + "/64";
    }

    /// <summary>Lo sportello con il codice: «apri» → «codice», poi l'attesa del tecnico.</summary>
    public async Task ServiPostazioneAsync(WebSocket ws, string indirizzo, CancellationToken ct)
    {
        // LeggiAsync gives null after 30 seconds or a socket error, so a silent client fails the
        // «apri» check.
        var primo = await LeggiAsync(ws, ct);
        if (primo?.Tipo != "apri")
        {
            await RifiutaAsync(ws, "Atteso «apri».", ct);
            return;
        }
        if (_sportelli.Count >= Opzioni.SportelliMassimi)
        {
            await RifiutaAsync(ws, "Il ponte ha troppi sportelli aperti: riprova fra poco.", ct);
            return;
        }
        var nome = Pulito(MessaggiWebSocket.Campo(primo, "postazione"));
        string codice;
        Sportello sportello;
        do
        {
            // The number is uniform in 0..999,999,999 and is padded to nine digits, so 42 becomes
            // "000000042". The loop draws again while TryAdd finds the code already held.
            codice = RandomNumberGenerator.GetInt32(0, 1_000_000_000).ToString("D9");
            sportello = new Sportello(ws, nome, indirizzo, Sessione(), _adesso() + Opzioni.ValiditaCodice,
                MessaggiWebSocket.Vero(primo, "identita"), permanente: false);
        }
        while (!_sportelli.TryAdd(codice, sportello));
        Scrivi("sportello", sportello);
        try
        {
            await MessaggiWebSocket.InviaTestoAsync(ws, new
            {
                tipo = "codice",
                codice,
                validoFinoA = sportello.ValidoFinoA.ToString("O"),
            }, ct);
            await AttendiAsync(sportello, ct);
        }
        finally
        {
            // The key-value overload removes the entry only if it still maps to this desk, so a
            // different desk under the same code is left alone.
            _sportelli.TryRemove(new KeyValuePair<string, Sportello>(codice, sportello));
            _tentativi.TryRemove(codice, out _);
        }
    }

    /// <summary>
    /// Lo sportello permanente: il ponte manda una sfida, la postazione la firma con la chiave
    /// del suo identificativo; con la firma giusta resta in attesa, con i battiti «vivo».
    /// </summary>
    public async Task ServiPostazionePermanenteAsync(WebSocket ws, string indirizzo, CancellationToken ct)
    {
        // A fresh 32-byte challenge per connection means an old signature cannot be replayed.
        // VerificaSfida returns null on success, otherwise the refusal reason.
        var nonce = RandomNumberGenerator.GetBytes(32);
        await MessaggiWebSocket.InviaTestoAsync(ws, new { tipo = "sfida", nonce = Convert.ToBase64String(nonce) }, ct);
        var risposta = await LeggiAsync(ws, ct);
        if (risposta?.Tipo != "attendi")
        {
            await RifiutaAsync(ws, "Atteso «attendi».", ct);
            return;
        }
        var id = MessaggiWebSocket.Campo(risposta, "idPostazione") ?? "";
        var motivo = IdentitaAssistenza.VerificaSfida(id,
            MessaggiWebSocket.Campo(risposta, "chiavePubblica"), MessaggiWebSocket.Campo(risposta, "firma"), nonce);
        var gruppo = Gruppo(indirizzo);
        if (motivo is null && _permanenti.Count >= Opzioni.PermanentiMassimi)
            motivo = "Il ponte ha troppi sportelli permanenti: riprova fra poco.";
        // The per-address limit recomputes Gruppo for every permanent desk, so IPv6 callers in one
        // /64 share a single quota.
        if (motivo is null && _permanenti.Values.Count(s => Gruppo(s.Indirizzo) == gruppo) >= Opzioni.PermanentiPerIndirizzo)
            motivo = "Troppi sportelli permanenti da questo indirizzo.";
        if (motivo is not null)
        {
            Registro.Scrivi(new VoceRegistroAssistenza(_adesso(), "rifiuto", Sessione(), id, indirizzo, Motivo: motivo));
            await RifiutaAsync(ws, motivo, ct);
            return;
        }
        var sportello = new Sportello(ws, Pulito(MessaggiWebSocket.Campo(risposta, "postazione")), indirizzo, Sessione(),
            _adesso() + Opzioni.DurataPermanente, identita: true, permanente: true);
        // Una postazione che si ricollega prende il posto di quella di prima.
        _permanenti.AddOrUpdate(id, sportello, (_, vecchio) => { vecchio.Sostituito(); return sportello; });
        Scrivi("sportello-permanente", sportello);
        try
        {
            await MessaggiWebSocket.InviaTestoAsync(ws, new { tipo = "in-attesa", idPostazione = id }, ct);
            await AttendiAsync(sportello, ct);
        }
        finally
        {
            // Removal matches this desk's instance, so when a replaced connection finishes it does
            // not delete its successor's entry.
            _permanenti.TryRemove(new KeyValuePair<string, Sportello>(id, sportello));
        }
    }

    /// <summary>
    /// Il tecnico: «entra» con il codice, o «chiedi» con l'identificativo di una postazione
    /// permanente. Trovato lo sportello, i due capi si incrociano e il ponte passa i messaggi.
    /// </summary>
    public async Task ServiTecnicoAsync(WebSocket ws, string email, string indirizzo, CancellationToken ct)
    {
        var primo = await LeggiAsync(ws, ct);
        Sportello? sportello = null;
        switch (primo?.Tipo)
        {
            case "entra":
                // Only a nine-digit result is counted or looked up; any other length leaves
                // sportello null and leads to refusal.
                var codice = ProtocolloPonte.SoloCifre(MessaggiWebSocket.Campo(primo, "codice"));
                // The counter rises before the lookup, so correct and wrong tries both count. With
                // a limit of 5, the sixth «entra» on a code is refused even if the desk exists.
                if (codice.Length == 9 && _tentativi.AddOrUpdate(codice, 1, (_, n) => n + 1) > Opzioni.TentativiPerCodice)
                {
                    await RifiutaAsync(ws, "Troppi tentativi su questo codice: chiedine uno nuovo alla postazione.", ct);
                    return;
                }
                // TryRemove makes a code single-use: a second technician with the same code finds
                // nothing.
                if (codice.Length == 9 && _sportelli.TryRemove(codice, out var conCodice))
                    sportello = conCodice;
                break;
            case "chiedi":
                var id = MessaggiWebSocket.Campo(primo, "postazione") ?? "";
                if (ProtocolloPonte.IdPostazioneValido(id) && _permanenti.TryRemove(id, out var permanente))
                    sportello = permanente;
                break;
            default:
                await RifiutaAsync(ws, "Atteso «entra» o «chiedi».", ct);
                return;
        }
        // Prendi is tried only for an unexpired desk. If the workstation side already claimed it
        // on expiry or heartbeat failure, the technician is refused.
        if (sportello is null || sportello.ValidoFinoA < _adesso() || !sportello.Prendi())
        {
            Registro.Scrivi(new VoceRegistroAssistenza(_adesso(), "rifiuto", Sessione(), Tecnico: email,
                IndirizzoTecnico: indirizzo, Motivo: "sportello inesistente o scaduto"));
            // primo cannot be null here, because a null Tipo took the default branch and returned.
            await RifiutaAsync(ws, primo!.Tipo == "entra"
                ? "Nessuno sportello aperto con questo codice: controlla le cifre o chiedine uno nuovo."
                : "La postazione non è in attesa sul ponte.", ct);
            return;
        }

        // The workstation is told the technician's flag, while the technician sees identity only
        // when both ends asked for it.
        bool identita = MessaggiWebSocket.Vero(primo!, "identita");
        long versoTecnico = 0, versoPostazione = 0, messaggi = 0;
        string motivo = "";
        try
        {
            await MessaggiWebSocket.InviaTestoAsync(sportello.Ws, new
            {
                tipo = "tecnico",
                tecnico = email,
                identita,
                ora = _adesso().ToUniversalTime().ToString("O"),
            }, ct);
            await MessaggiWebSocket.InviaTestoAsync(ws, new
            {
                tipo = "accoppiato",
                postazione = sportello.Nome,
                identita = identita && sportello.Identita,
            }, ct);
            Registro.Scrivi(new VoceRegistroAssistenza(_adesso(), "incrocio", sportello.Sessione, sportello.Nome,
                sportello.Indirizzo, email, indirizzo));

            // The session ends on host shutdown, on the desk's Fine (replacement), or after
            // DurataMassima.
            using var durata = CancellationTokenSource.CreateLinkedTokenSource(ct, sportello.Fine);
            durata.CancelAfter(Opzioni.DurataMassima);
            // Both copies run concurrently and update shared counters, hence Interlocked.
            // versoTecnico counts bytes from the workstation.
            var daPostazione = PassaAsync(sportello.Ws, ws, n => { Interlocked.Add(ref versoTecnico, n); Interlocked.Increment(ref messaggi); }, durata.Token);
            var daTecnico = PassaAsync(ws, sportello.Ws, n => { Interlocked.Add(ref versoPostazione, n); Interlocked.Increment(ref messaggi); }, durata.Token);
            var primoFinito = await Task.WhenAny(daPostazione, daTecnico);
            motivo = primoFinito == daPostazione ? "chiusa dalla postazione" : "chiusa dal tecnico";
            // Completed successfully means a Close frame arrived; a fault or cancellation skips
            // the polite ending.
            if (primoFinito.IsCompletedSuccessfully)
            {
                // Il capo ancora in linea sente dal ponte «fine» con il motivo e chiude da sé.
                await FinisciAsync(primoFinito == daPostazione ? ws : sportello.Ws, motivo);
                // Closing the output of the side that sent Close completes its handshake.
                await ChiudiAsync(primoFinito == daPostazione ? sportello.Ws : ws);
                // Waits at most five seconds for the other copy to see its own close before
                // forcing cancellation.
                await Task.WhenAny(primoFinito == daPostazione ? daTecnico : daPostazione, Task.Delay(TimeSpan.FromSeconds(5), ct));
            }
            // Cancelling stops whichever copy is still receiving. The exceptions that follow are
            // expected and swallowed on the next line.
            durata.Cancel();
            try { await Task.WhenAll(daPostazione, daTecnico); } catch (Exception e) when (e is OperationCanceledException or WebSocketException) { }
            // A cancellation not coming from the host token came from the time cap or from
            // replacement, and both are reported as "durata massima".
            if (durata.IsCancellationRequested && !ct.IsCancellationRequested && primoFinito.IsCanceled)
                motivo = "durata massima";
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException)
        {
            motivo = "collegamento caduto: " + e.Message;
        }
        finally
        {
            await ChiudiAsync(ws);
            await ChiudiAsync(sportello.Ws);
            // Completes Terminato, letting the workstation's AttendiAsync and its handler return.
            sportello.Finito();
            Registro.Scrivi(new VoceRegistroAssistenza(_adesso(), "fine", sportello.Sessione, sportello.Nome,
                sportello.Indirizzo, email, indirizzo, versoTecnico, versoPostazione, messaggi, motivo));
        }
    }

    /// <summary>
    /// La postazione aspetta: fino all'incrocio (poi fino alla fine della sessione, che il
    /// capo del tecnico porta avanti), alla scadenza o all'arresto. Lo sportello permanente
    /// riceve il battito «vivo».
    /// </summary>
    private async Task AttendiAsync(Sportello s, CancellationToken ct)
    {
        while (!s.Preso)
        {
            var resta = s.ValidoFinoA - _adesso();
            // On expiry or replacement the loop tries to claim the desk itself. Losing means a
            // technician got there first, so it breaks to wait for the session's end.
            if (resta <= TimeSpan.Zero || s.Fine.IsCancellationRequested)
            {
                if (s.Prendi())
                {
                    Scrivi("scaduto", s);
                    await RifiutaAsync(s.Ws, s.Permanente ? "Lo sportello permanente è scaduto o sostituito: ricollegati." : "Il codice è scaduto.", ct);
                    return;
                }
                break;
            }
            // Permanent desks wake every IntervalloVivo to send a heartbeat, coded desks every
            // second; either wait is clipped to the time left.
            var attesa = s.Permanente ? Opzioni.IntervalloVivo : TimeSpan.FromSeconds(1);
            if (attesa > resta) attesa = resta;
            // Incrociato completes inside Prendi, so a technician's arrival wakes this wait at
            // once.
            try { await Task.WhenAny(s.Incrociato, Task.Delay(attesa, ct)); }
            catch (OperationCanceledException) { }
            // On host shutdown, winning the claim means no technician holds the desk and the call
            // can return. Otherwise the running session must be awaited.
            if (ct.IsCancellationRequested)
            {
                if (s.Prendi()) return;
                break;
            }
            if (s.Permanente && !s.Preso)
            {
                // A failed heartbeat means the workstation is gone, so the desk is claimed to keep
                // a technician from taking a dead socket.
                try { await MessaggiWebSocket.InviaTestoAsync(s.Ws, new { tipo = "vivo" }, ct); }
                catch (Exception e) when (e is WebSocketException or OperationCanceledException)
                {
                    if (s.Prendi()) return;
                    break;
                }
            }
        }
        // Incrociato: il WebSocket della postazione resta aperto finché il tecnico lavora.
        await s.Terminato;
    }

    private static async Task PassaAsync(WebSocket da, WebSocket a, Action<long> conta, CancellationToken ct)
    {
        // Frames are forwarded fragment by fragment with their EndOfMessage flag, so messages
        // larger than 16 KiB pass through in pieces.
        var buffer = new byte[16384];
        while (true)
        {
            long inQuesto = 0;
            ValueWebSocketReceiveResult r;
            do
            {
                r = await da.ReceiveAsync(buffer.AsMemory(), ct);
                // A Close frame ends the copy without forwarding it; ServiTecnicoAsync decides how
                // each side is closed.
                if (r.MessageType == WebSocketMessageType.Close) return;
                inQuesto += r.Count;
                if (inQuesto > ByteMassimiPerMessaggio)
                    throw new WebSocketException(WebSocketError.Faulted, "messaggio troppo grande per il ponte");
                await a.SendAsync(buffer.AsMemory(0, r.Count), r.MessageType, r.EndOfMessage, ct);
            }
            while (!r.EndOfMessage);
            // Each message is counted once it is complete.
            conta(inQuesto);
        }
    }

    private static async Task<MessaggiWebSocket.MessaggioDiTesto?> LeggiAsync(WebSocket ws, CancellationToken ct)
    {
        // The 30-second limit applies to the first message only and is linked to the caller's
        // token.
        using var tempo = CancellationTokenSource.CreateLinkedTokenSource(ct);
        tempo.CancelAfter(TimeSpan.FromSeconds(30));
        try { return await MessaggiWebSocket.LeggiTestoAsync(ws, tempo.Token); }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException) { return null; }
    }

    private static async Task RifiutaAsync(WebSocket ws, string motivo, CancellationToken ct)
    {
        try
        {
            // A refusal is sent only while the socket is open, but the close below is attempted
            // either way.
            if (ws.State == WebSocketState.Open)
                await MessaggiWebSocket.InviaTestoAsync(ws, new { tipo = "rifiuto", motivo }, ct);
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
        await ChiudiAsync(ws);
    }

    private static async Task ChiudiAsync(WebSocket ws)
    {
        try
        {
            if (ws.State is WebSocketState.Open or WebSocketState.CloseReceived)
            {
                using var tempo = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                // CloseOutputAsync sends a close frame without waiting for the peer's reply,
                // capped at two seconds.
                await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "fine", tempo.Token);
            }
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException or ObjectDisposedException) { }
    }

    /// <summary>Dice «fine» con il motivo al capo ancora in linea, poi chiude il lato del ponte.</summary>
    private static async Task FinisciAsync(WebSocket ws, string motivo)
    {
        try
        {
            // The two-second budget covers only the «fine» message; ChiudiAsync has its own.
            using var tempo = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            if (ws.State is WebSocketState.Open or WebSocketState.CloseReceived)
                await MessaggiWebSocket.InviaTestoAsync(ws, new { tipo = "fine", motivo }, tempo.Token);
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException or ObjectDisposedException) { }
        await ChiudiAsync(ws);
    }

    private void Scrivi(string evento, Sportello s)
        => Registro.Scrivi(new VoceRegistroAssistenza(_adesso(), evento, s.Sessione, s.Nome, s.Indirizzo));

    /// <summary>
    /// Eight random bytes give a 16-character lowercase hex session tag for the log.
    /// </summary>
    private static string Sessione() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8));

    private static string Pulito(string? nome)
    {
        // Control characters are removed and the name trimmed; empty becomes "postazione", and
        // anything over 80 characters is cut to 80.
        var n = new string((nome ?? "").Where(c => !char.IsControl(c)).ToArray()).Trim();
        return n.Length == 0 ? "postazione" : n.Length > 80 ? n[..80] : n;
    }

    /// <summary>Uno sportello in attesa: il WebSocket della postazione, finché un tecnico non lo prende.</summary>
    private sealed class Sportello(WebSocket ws, string nome, string indirizzo, string sessione,
        DateTimeOffset validoFinoA, bool identita, bool permanente)
    {
        /// <summary>
        /// 0 means free and 1 means taken, flipped only through Interlocked.Exchange in Prendi.
        /// </summary>
        private int _preso;
        /// <summary>
        /// Asynchronous continuations keep the awaiting AttendiAsync from running inline on the
        /// thread calling Prendi or Finito.
        /// </summary>
        private readonly TaskCompletionSource _incrociato = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly TaskCompletionSource _terminato = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly CancellationTokenSource _fine = new();

        public WebSocket Ws { get; } = ws;
        public string Nome { get; } = nome;
        public string Indirizzo { get; } = indirizzo;
        public string Sessione { get; } = sessione;
        public DateTimeOffset ValidoFinoA { get; } = validoFinoA;
        public bool Identita { get; } = identita;
        public bool Permanente { get; } = permanente;
        public bool Preso => Volatile.Read(ref _preso) == 1;
        public Task Incrociato => _incrociato.Task;
        public Task Terminato => _terminato.Task;
        public CancellationToken Fine => _fine.Token;

        /// <summary>Lo prende uno solo: il tecnico che arriva, o la scadenza.</summary>
        public bool Prendi()
        {
            // The first caller flips 0 to 1 and wins; every later caller gets false and must not
            // act on the desk.
            if (Interlocked.Exchange(ref _preso, 1) != 0) return false;
            _incrociato.TrySetResult();
            return true;
        }

        /// <summary>
        /// Cancels Fine, which AttendiAsync checks and which ends a running session through its
        /// linked token.
        /// </summary>
        public void Sostituito() => _fine.Cancel();
        public void Finito() => _terminato.TrySetResult();
    }
}
