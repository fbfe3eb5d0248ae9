using System.Text.Json;
using Zalvoro.V2.Commerce;

namespace Zalvoro.V2.Local;

/// <summary>L'esito di una richiesta di prova: lo stato, il messaggio da mostrare, il caso e le licenze di cui si parla.</summary>
public sealed record EsitoRichiestaProva(
    int Stato,
    string Messaggio,
    string Caso = "",
    StatoLicenzaZalvoro? Caricata = null,
    StatoLicenzaZalvoro? InUso = null)
{
    public bool Fatta => Stato == 200;
}

/// <summary>
/// La prova da chiedere al portale per questa postazione.
///
/// Prima di chiederla si guarda se ha senso: una licenza che vale, una prova già attiva o finita, un'impronta
/// che non si legge la escludono, e il perché si restituisce senza chiedere niente.
/// </summary>
public static class RichiestaDellaProva
{
    /// <summary>
    /// Il chiamante da usare per chiedere la prova.
    /// </summary>
    public delegate Task<RispostaDelPortale> Invio(string impronta, string nomeMacchina, CancellationToken ct);

    /// <summary>
    /// Decide dalla licenza di questa postazione: una licenza che vale non si rifà, chiederla brucerebbe la prova.
    /// </summary>
    public static EsitoRichiestaProva PrimaDiChiedere(Workbench w)
    {
        return PrimaDiChiedere(w.Licenza.Guarda());
    }

    /// <summary>Decide dallo stato della licenza: <c>null</c> se la prova si può chiedere.</summary>
    public static EsitoRichiestaProva PrimaDiChiedere(StatoLicenzaZalvoro s)
    {
        if (s.Vale && !s.SoloProva)
        {
            return new EsitoRichiestaProva(
                Stato: 409,
                Messaggio: "Su questa postazione c'è già una licenza di Zalvoro valida: la prova non serve, e chiederla la consumerebbe per niente.",
                Caso: "pagata");
        }

        if (s.SoloProva)
        {
            return new EsitoRichiestaProva(409,
                s.OraDaVerificare
                    ? MessaggiDelCancello.GiaLaProvaDaVerificare(s.FinisceIl)
                    : MessaggiDelCancello.GiaLaProva(s.FinisceIl),
                Caso: "gia-attiva");
        }

        if (s.Caso == "impronta" || s.CodiceMacchina.Length == 0)
        {
            // Il motivo raccolto con l'impronta dice quale dei due pezzi è mancato: il seriale, o
            // l'identificativo di installazione di Windows.
            return new EsitoRichiestaProva(
                Stato: 409,
                Messaggio: s.Caso == "impronta" && s.Esito.Motivo.Length > 0
                    ? s.Esito.Motivo
                    : "Non riesco a leggere né il numero di serie della scheda madre di questo PC né " +
                      "l'identificativo di installazione di Windows, quindi qui non si può verificare nessuna licenza, " +
                      "neanche la prova, e l'agente non lavora. Progetti, conversazioni e fonti restano qui e si leggono. " +
                      "Scrivici: su questo PC la licenza va legata in un altro modo, e oggi quel modo non c'è.",
                Caso: "impronta");
        }

        if (s.Caso is "prova-finita" or "prova-revocata" or "cartella" or "chiave")
        {
            return new EsitoRichiestaProva(409, s.Esito.Motivo, Caso: s.Caso);
        }

        return null;
    }

    /// <summary>Questa macchina può chiedere la prova ora: è collegata e niente lo impedisce.</summary>
    public static bool DaOffrire(StatoLicenzaZalvoro s, bool collegata)
    {
        return collegata && PrimaDiChiedere(s) is null;
    }

    /// <summary>
    /// Prima di decidere si fa passare il cancello, così lo stato della licenza è quello di adesso.
    /// </summary>
    public static async Task<EsitoRichiestaProva> PrimaDiChiedereAsync(Workbench w, CancellationToken ct)
    {
        try
        {
            await w.Cancello.ControllaAsync(null, ct);
        }
        catch (LavoroNonConsentito)
        {
            // Il perché lo restituisce <see cref="PrimaDiChiedere(Workbench)"/>.
        }

        return PrimaDiChiedere(w);
    }

    /// <summary>
    /// Chiede la prova con il codice macchina e il nome di questa postazione, poi carica il file di
    /// licenza che il portale manda: la licenza passa la stessa verifica di ogni altra. Il portale
    /// che non risponde, o la risposta che non arriva, tornano come esito con il loro messaggio.
    /// </summary>
    public static async Task<EsitoRichiestaProva> AttivaAsync(Workbench w, Invio invio, string portale, CancellationToken ct)
    {
        var stato = w.Licenza.Guarda();
        RispostaDelPortale risposta;
        try { risposta = await invio(stato.CodiceMacchina, Environment.MachineName, ct); }
        catch (HttpRequestException e) when (NonPartita(e))
        {
            return new EsitoRichiestaProva(503, MessaggiDelCancello.NonPartita(portale, e.GetBaseException().Message), "rete");
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException)
        {
            return new EsitoRichiestaProva(504, MessaggiDelCancello.EsitoIncerto(portale), "incerto");
        }
        if (risposta.Stato != 200)
            return new EsitoRichiestaProva(risposta.Stato, risposta.Errore, Campo(risposta.Corpo, "caso") ?? "");
        if (Campo(risposta.Corpo, "file") is not { Length: > 0 } file)
            return new EsitoRichiestaProva(502, "Il portale ha risposto senza il file della licenza di prova.", "risposta");
        var (caricata, inUso) = w.Licenza.Carica(file);
        if (!caricata.Vale)
            return new EsitoRichiestaProva(409, caricata.Esito.Motivo, caricata.Caso, caricata, inUso);
        return new EsitoRichiestaProva(200, Campo(risposta.Corpo, "messaggio") ?? "", "", caricata, inUso);
    }

    /// <summary>
    /// Solo il "non sono partito": qualunque altra eccezione – un errore del portale, una risposta che non si
    /// riesce a leggere – è un esito reale da far leggere, non un caso da liquidare come rete.
    /// </summary>
    public static bool NonPartita(HttpRequestException ex) => ex.HttpRequestError is
        HttpRequestError.NameResolutionError
        or HttpRequestError.ConnectionError
        or HttpRequestError.SecureConnectionError
        or HttpRequestError.ProxyTunnelError;

    /// <summary>Un campo di testo dalla risposta del portale, o <c>null</c> se manca o se la risposta non si legge.</summary>
    private static string Campo(string json, string nome)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            return doc.RootElement.TryGetProperty(nome, out JsonElement el) && el.ValueKind == JsonValueKind.String
                ? el.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
