using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using Zalvoro.V2.Engine;

namespace Zalvoro.V2.Local;

/// <summary>
/// Il legame che fa passare, dietro un gettone, dalla sessione di Zalvoro a un progetto e a una conversazione.
/// </summary>
/// <remarks>
/// Il gettone non esce mai dal processo del sidecar: lo conosce soltanto il sidecar che l'ha consegnato
/// all'avvio del client accanto. Il client, arrivando dal sistema dell'azienda, non lo possiede e non può
/// nominarlo: chiama con il suo mandato, e il confine lo traduce in questo gettone prima di comporre la
/// consegna. Non vale per i piani richiamati a tempo, che arrivano con il mandato inciso: lì non c'è
/// operatore, c'è una pianificazione che ha già un suo mandato governato.
/// </remarks>
public sealed record LegameMcp(
    string Gettone, string ProgettoId, string ConversazioneId, string AttivitaId,
    string UtenteId, string TenantId, DateTimeOffset Aperta)
{
    /// <summary>
    /// La sessione con cui questa conversazione parla al suo agente. Un client MCP apre una sessione sua e
    /// gliela manda in coda a ogni chiamata, ma a Zalvoro quella sessione non serve: il binario continuo a cui
    /// si parlerebbe è obbligato, e quella figlia se la crea da sola. Più clienti sulla stessa conversazione
    /// devono però parlare tutti allo stesso binario, e il binario di una conversazione è uno solo — il
    /// contesto non merita un processo per fila MCP. Questa è la sessione, *propria di come Zalvoro è fatta*,
    /// sotto cui il sidecar raggruppa quelle che arrivano da fuori.
    /// </summary>
    public string SessioneAgente { get; init; } = "";

    /// <summary>
    /// La generazione con cui il legame è stato aperto. Chi riapre la stessa conversazione con la stessa
    /// generazione ritrova lo stesso legame; con una generazione diversa, o senza, il legame vecchio si chiude
    /// e se ne apre uno nuovo.
    /// </summary>
    public string Generazione { get; init; } = "";

    /// <summary>
    /// Quando il sistema chiamante ha chiesto, per la prima volta, gli strumenti di questa conversazione.
    /// </summary>
    /// <remarks>Si ferma alla prima chiamata, come la sessione dell'agente: vale da *quando* hanno iniziato a
    /// chiederla, e cambiarlo a ogni giro spingerebbe ogni volta il sistema chiamante a ricaricare gli
    /// strumenti. Il dato è di chi diagnostica.</remarks>
    public DateTimeOffset? StrumentiChiestiIl { get; init; }
}

/// <summary>
/// I gettoni di sessione con cui un sistema molto più grande di un progetto di automazione può far
/// costruire a Zalvoro un pezzo di automazione con gli strumenti del progetto giusto.
/// </summary>
/// <remarks>Vivono nel processo, non su disco: muoiono con il sidecar, e allora è giusto che la consegna ne
/// aspetti uno nuovo — un gettone rimasto al di là di un riavvio non risolverebbe a nulla.</remarks>
public sealed class SessioniMcp
{
    private readonly IClock _clock;

    // Per *conversazione*, non per client: la conversazione ha un agente solo, e il legame è suo.
    private readonly ConcurrentDictionary<string, LegameMcp> _perGettone = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, string> _perConversazione = new(StringComparer.Ordinal);

    public SessioniMcp(IClock clock) => _clock = clock;

    /// <summary>
    /// Il legame di una conversazione. Se la conversazione ne ha già uno con la stessa generazione, non vuota,
    /// si riprende quello aggiornandone l'attività. Altrimenti il legame vecchio si chiude, perché il gettone di
    /// prima non deve poter più chiedere compilazioni, e se ne apre uno nuovo con un gettone nuovo.
    /// </summary>
    public LegameMcp Apri(string progettoId, string conversazioneId, string attivitaId,
        string utenteId, string tenantId, string generazione = "")
    {
        // Stessa conversazione, stessa generazione: il legame resta e cambia solo l'attività.
        if (generazione.Length > 0
            && _perConversazione.TryGetValue(conversazioneId, out var presente)
            && _perGettone.TryGetValue(presente, out var visto) && visto.Generazione == generazione)
        {
            var aggiornato = visto with { AttivitaId = attivitaId };
            _perGettone[presente] = aggiornato;
            return aggiornato;
        }

        // Il legame vecchio della conversazione non serve più, e se restasse vincerebbe quello aperto per primo.
        if (_perConversazione.TryRemove(conversazioneId, out var precedente))
        {
            _perGettone.TryRemove(precedente, out _);
        }

        var gettone = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        var legame = new LegameMcp(gettone, progettoId, conversazioneId, attivitaId, utenteId, tenantId,
            _clock.Now)
        {
            Generazione = generazione,
        };
        _perGettone[gettone] = legame;
        _perConversazione[conversazioneId] = gettone;
        return legame;
    }

    /// <summary>Annota cosa sta facendo il sistema chiamante, sul legame di questo gettone.</summary>
    public void Attivita(string gettone, string attivitaId)
    {
        if (_perGettone.TryGetValue(gettone, out var visto))
        {
            _perGettone[gettone] = visto with { AttivitaId = attivitaId };
        }
    }

    /// <summary>Il binario con cui questa conversazione parla al suo agente, una volta che se n'è creato
    /// uno.</summary>
    public void SessioneAgente(string gettone, string sessione)
    {
        if (_perGettone.TryGetValue(gettone, out var visto))
        {
            _perGettone[gettone] = visto with { SessioneAgente = sessione };
        }
    }

    /// <summary>Annota che il chiamante ha chiesto gli strumenti, la prima volta. Ai giri dopo non cambia
    /// nulla.</summary>
    public void StrumentiChiesti(string gettone)
    {
        if (_perGettone.TryGetValue(gettone, out var visto) && visto.StrumentiChiestiIl is null)
        {
            _perGettone[gettone] = visto with { StrumentiChiestiIl = _clock.Now };
        }
    }

    /// <summary>A chi appartiene questo gettone, o nessuno se non è (più) un gettone di Zalvoro.</summary>
    public LegameMcp? Risolvi(string gettone)
    {
        if (string.IsNullOrWhiteSpace(gettone))
        {
            return null;
        }
        foreach (var (chiave, legame) in _perGettone)
        {
            if (CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(chiave), Encoding.ASCII.GetBytes(gettone)))
            {
                return legame;
            }
        }
        return null;
    }

    /// <summary>La conversazione si chiude e non resta in piedi niente della sua.</summary>
    public void Chiudi(string conversazioneId)
    {
        if (_perConversazione.TryRemove(conversazioneId, out var gettone))
        {
            _perGettone.TryRemove(gettone, out _);
        }
    }

    /// <summary>Se il sistema chiamante ha già chiesto gli strumenti di questa conversazione.</summary>
    public bool HaChiestoStrumenti(string conversazioneId) =>
        _perConversazione.TryGetValue(conversazioneId, out var gettone)
        && _perGettone.TryGetValue(gettone, out var legame) && legame.StrumentiChiestiIl is not null;

    public int Aperte => _perGettone.Count;

    /// <summary>Le sessioni aperte, per la diagnostica: progetto, conversazione e attività di ciascuna.</summary>
    public IReadOnlyList<(string ProgettoId, string ConversazioneId, string AttivitaId)> Elenco() =>
        [.. _perGettone.Values.Select(l => (l.ProgettoId, l.ConversazioneId, l.AttivitaId))];
}
