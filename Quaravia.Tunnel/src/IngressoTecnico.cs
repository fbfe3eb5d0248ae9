using System.Net.WebSockets;

namespace Quaravia.Tunnel;

/// <summary>
/// Il tecnico di Quaravia: prende il codice dalla persona da aiutare, oppure
/// l'identificativo di una postazione permanente, e lo consegna al ponte insieme alla
/// propria sessione. Da li' il ponte e' un filo teso fra il tecnico e la postazione.
/// </summary>
public static class IngressoTecnico
{
    /// <remarks>
    /// Con <c>identita</c> il tecnico chiede al ponte di annunciare la propria identita'
    /// alla postazione; senza il flag resta il percorso di sempre.
    /// </remarks>
    public static async Task<Esito> EntraAsync(Uri portale, string gettoneSessione,
        string codice, CancellationToken ct, bool identita = false)
    {
        var cifre = ProtocolloPonte.SoloCifre(codice);
        if (cifre.Length != 9)
            throw new PonteException($"Il codice ha 9 cifre: «{codice}» non lo e'.");

        return await ChiediAsync(
            portale,
            gettoneSessione,
            new { tipo = "entra", codice = cifre, identita },
            ct,
            "Il ponte non ha accettato il codice.");
    }

    /// <summary>
    /// Il tecnico chiede una postazione permanente per il suo identificativo, senza codice.
    /// </summary>
    public static async Task<Esito> ChiediPostazioneAsync(Uri portale, string gettoneSessione,
        string idPostazione, CancellationToken ct)
    {
        if (!ProtocolloPonte.IdPostazioneValido(idPostazione))
            throw new PonteException("L'identificativo della postazione non e' valido: abbinala di nuovo.");

        return await ChiediAsync(
            portale,
            gettoneSessione,
            new { tipo = "chiedi", postazione = idPostazione, identita = true },
            ct,
            "Il ponte non ha trovato la postazione.");
    }

    private static async Task<Esito> ChiediAsync(Uri portale, string gettoneSessione,
        object primo, CancellationToken ct, string altrimenti)
    {
        var ws = SportelloPostazione.Nuovo();
        ws.Options.SetRequestHeader("Cookie", $"zalvoro_sessione={gettoneSessione}");
        try
        {
            await SportelloPostazione.Collega(ws,
                ProtocolloPonte.Indirizzo(portale, "/api/assistenza/tecnico"), ct);
            await MessaggiWebSocket.InviaTestoAsync(ws, primo, ct);

            var risposta = await MessaggiWebSocket.LeggiTestoAsync(ws, ct)
                ?? throw new PonteException("Il ponte ha chiuso senza rispondere.");
            if (risposta.Tipo != "accoppiato")
                throw new PonteException(risposta.Motivo ?? altrimenti);

            return new Esito(
                new TrasportoWebSocket(ws),
                MessaggiWebSocket.Campo(risposta, "postazione") ?? "postazione")
            {
                IdentitaAccettata = MessaggiWebSocket.Vero(risposta, "identita"),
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

    public sealed record Esito(ITrasporto Trasporto, string Postazione)
    {
        /// <summary>
        /// Il ponte ha segnalato, con il campo <c>identita</c> della risposta, che l'identita'
        /// del tecnico e' stata accettata.
        /// </summary>
        public bool IdentitaAccettata { get; init; }
    }
}
