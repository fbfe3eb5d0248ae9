using System.Globalization;
using System.Net;
using System.Net.WebSockets;

namespace Quaravia.Tunnel;

/// <summary>
/// La porta aperta da chi vuole essere aiutato: il codice da dare a voce, con la sua
/// scadenza, oppure lo sportello permanente legato alla chiave di questo computer.
/// Quando il tecnico arriva il ponte consegna il collegamento gia' pronto.
/// </summary>
public sealed class SportelloPostazione : IAsyncDisposable
{
    private readonly ClientWebSocket _ws;
    private bool _consegnato;

    private SportelloPostazione(ClientWebSocket ws, string codice, DateTimeOffset validoFinoA)
    {
        _ws = ws;
        Codice = codice;
        ValidoFinoA = validoFinoA;
    }

    /// <summary>Vuoto per lo sportello permanente.</summary>
    public string Codice { get; }

    /// <summary>La scadenza del codice; per lo sportello permanente e' la data massima.</summary>
    public DateTimeOffset ValidoFinoA { get; }

    /// <summary>
    /// Lo sportello permanente: aperto con la chiave di questo computer, resta valido
    /// finche' il collegamento con il ponte resta in piedi.
    /// </summary>
    public bool Permanente { get; private init; }

    /// <summary>
    /// L'intervallo dei battiti che lo sportello permanente si aspetta dal ponte.
    /// Lo sportello a tempo non ne ha.
    /// </summary>
    private TimeSpan? IntervalloVivo { get; init; }

    /// <summary>
    /// Apre lo sportello e torna appena il ponte ha dato il codice. Da qui l'attesa
    /// e' <see cref="AttendiTecnicoAsync"/>.
    /// </summary>
    public static async Task<SportelloPostazione> ApriAsync(Uri portale, string nomePostazione,
        CancellationToken ct)
    {
        var ws = Nuovo();
        try
        {
            await Collega(ws, ProtocolloPonte.Indirizzo(portale, "/api/assistenza/postazione"), ct);
            await MessaggiWebSocket.InviaTestoAsync(ws, new
            {
                tipo = "apri",
                postazione = nomePostazione,
                identita = true,
            }, ct);

            var risposta = await MessaggiWebSocket.LeggiTestoAsync(ws, ct)
                ?? throw new PonteException("Il ponte ha chiuso senza dare un codice.");
            if (risposta.Tipo != "codice")
                throw new PonteException(risposta.Motivo ?? "Il ponte non ha dato un codice.");

            var codice = ProtocolloPonte.SoloCifre(MessaggiWebSocket.Campo(risposta, "codice"));
            if (codice.Length != 9)
                throw new PonteException("Il ponte ha dato un codice non valido.");

            var validoFinoA = DateTimeOffset.TryParse(
                MessaggiWebSocket.Campo(risposta, "validoFinoA"), out var valido)
                    ? valido
                    : DateTimeOffset.UtcNow + ProtocolloPonte.ValiditaCodice;

            return new SportelloPostazione(ws, codice, validoFinoA);
        }
        catch
        {
            ws.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Lo sportello con la chiave sul computer, invece del codice a tempo: il ponte manda
    /// una sfida, il computer la firma con la propria chiave e resta in attesa del tecnico.
    /// </summary>
    /// <remarks>
    /// Senza <paramref name="intervalloVivo"/> vale l'intervallo di <c>ProtocolloPonte</c>.
    /// </remarks>
    public static async Task<SportelloPostazione> ApriPermanenteAsync(Uri portale, string nomePostazione,
        ChiaveIdentita chiave, CancellationToken ct, TimeSpan? intervalloVivo = null)
    {
        var id = ProtocolloPonte.IdDaChiave(chiave.Pubblica);
        var ws = Nuovo();
        try
        {
            await Collega(ws, ProtocolloPonte.Indirizzo(portale, "/api/assistenza/postazione-permanente"), ct);

            var sfida = await MessaggiWebSocket.LeggiTestoAsync(ws, ct)
                ?? throw new PonteException(ws.CloseStatusDescription
                    ?? "Il ponte ha chiuso lo sportello permanente.");
            if (sfida.Tipo != "sfida")
                throw new PonteException(sfida.Motivo
                    ?? "Il ponte non ha mandato la sfida dello sportello permanente.");

            byte[] nonce;
            try { nonce = Convert.FromBase64String(MessaggiWebSocket.Campo(sfida, "nonce") ?? ""); }
            catch (FormatException) { throw new PonteException("Il ponte ha mandato una sfida illeggibile."); }
            if (nonce.Length < 16)
                throw new PonteException("Il ponte ha mandato una sfida troppo corta.");

            await MessaggiWebSocket.InviaTestoAsync(ws, new
            {
                tipo = "attendi",
                postazione = nomePostazione,
                idPostazione = id,
                chiavePubblica = Convert.ToBase64String(chiave.Pubblica),
                firma = Convert.ToBase64String(
                    chiave.Firma(IdentitaAssistenza.DatiDellaSfida(nonce, id))),
                gettoneCodice = true,
            }, ct);

            var risposta = await MessaggiWebSocket.LeggiTestoAsync(ws, ct)
                ?? throw new PonteException(ws.CloseStatusDescription
                    ?? "Il ponte ha chiuso lo sportello permanente.");
            if (risposta.Tipo != "in-attesa")
                throw new PonteException(risposta.Motivo
                    ?? "Il ponte non ha aperto lo sportello permanente.");

            return new SportelloPostazione(ws, codice: "", validoFinoA: DateTimeOffset.MaxValue)
            {
                Permanente = true,
                IntervalloVivo = intervalloVivo ?? ProtocolloPonte.IntervalloVivo,
            };
        }
        catch (WebSocketException eccezione)
        {
            ws.Dispose();
            throw new PonteException("Il collegamento con il ponte e' caduto: " + eccezione.Message);
        }
        catch
        {
            ws.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Aspetta che il tecnico arrivi. Quando arriva, il collegamento passa al trasporto
    /// consegnato con l'<see cref="ArrivoTecnico"/>.
    /// </summary>
    public async Task<ArrivoTecnico> AttendiTecnicoAsync(CancellationToken ct)
    {
        while (true)
        {
            // Lo sportello permanente riceve i battiti del ponte: se tacciono per 2,5 volte
            // l'intervallo il collegamento e' dato per morto.
            using var attesa = CancellationTokenSource.CreateLinkedTokenSource(ct);
            if (IntervalloVivo is { } intervallo)
                attesa.CancelAfter(intervallo * 2.5);

            MessaggiWebSocket.MessaggioDiTesto? messaggio;
            try
            {
                messaggio = await MessaggiWebSocket.LeggiTestoAsync(_ws, attesa.Token);
            }
            catch (WebSocketException eccezione)
            {
                throw new PonteException("Il collegamento con il ponte e' caduto: " + eccezione.Message);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                throw new PonteException($"Il ponte non si fa sentire da "
                    + $"{(IntervalloVivo!.Value * 2.5).TotalSeconds:0} secondi: "
                    + "il collegamento e' morto senza chiudersi.");
            }

            if (messaggio?.Tipo == "vivo") continue;

            if (messaggio is null)
                throw new PonteException(_ws.CloseStatusDescription ?? "Il ponte ha chiuso lo sportello.");
            if (messaggio.Tipo != "tecnico")
                throw new PonteException(messaggio.Motivo ?? "Lo sportello e' stato chiuso.");

            _consegnato = true;
            return new ArrivoTecnico(
                new TrasportoWebSocket(_ws),
                MessaggiWebSocket.Campo(messaggio, "tecnico") ?? "sconosciuto")
            {
                IdentitaAnnunciata = MessaggiWebSocket.Vero(messaggio, "identita"),
                OraDelPonte = DateTimeOffset.TryParse(
                    MessaggiWebSocket.Campo(messaggio, "ora"),
                    CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var ora)
                        ? ora : null,
            };
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_consegnato) return; // il tecnico lo ha il trasporto: chiuderlo qui lo ucciderebbe.
        try
        {
            if (_ws.State == WebSocketState.Open)
            {
                using var cerca = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                await _ws.CloseOutputAsync(
                    WebSocketCloseStatus.NormalClosure, "sportello chiuso", cerca.Token);
            }
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException)
        {
            // la chiusura e' di cortesia: il socket si libera comunque
        }
        _ws.Dispose();
    }

    internal static ClientWebSocket Nuovo()
    {
        var ws = new ClientWebSocket();
        ws.Options.CollectHttpResponseDetails = true;
        ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
        return ws;
    }

    internal static async Task Collega(ClientWebSocket ws, Uri dove, CancellationToken ct)
    {
        try
        {
            await ws.ConnectAsync(dove, ct);
        }
        catch (WebSocketException eccezione)
        {
            var stato = ws.HttpStatusCode;
            string motivo;
            switch (stato)
            {
                case HttpStatusCode.Unauthorized:
                    motivo = "Il portale non riconosce l'accesso: rifai «QuaraviaClient accedi».";
                    break;
                case HttpStatusCode.TooManyRequests:
                    motivo = "Troppi tentativi da questo indirizzo o da questo conto: riprova fra qualche minuto.";
                    break;
                case HttpStatusCode.NotFound:
                    motivo = "Questo portale non ha l'assistenza remota.";
                    break;
                case 0:
                    motivo = "Il ponte non risponde (" + dove.Host + "): " + eccezione.Message;
                    break;
                default:
                    motivo = $"Il ponte ha risposto {(int)stato}: {eccezione.Message}";
                    break;
            }
            throw new PonteException(motivo);
        }
    }
}
