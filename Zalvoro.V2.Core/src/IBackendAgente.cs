namespace Zalvoro.V2.Core;

/// <summary>Evento normalizzato emesso durante un turno.</summary>
/// <param name="Piano">
/// Piano aggiornato intero: <b>solo</b> per <c>PianoAggiornato</c> (assente altrimenti).
/// </param>
/// <param name="Agenti">
/// Agenti dichiarati nella risposta di allocazione: <b>solo</b> per
/// <c>AllocazioneAgenti</c> (assente altrimenti).
/// </param>
public sealed record EventoAgente(
    TipoEventoAgente Tipo,
    string SessioneId,
    string TurnoId,
    string ItemId,
    string Testo,
    string DatiJson,
    DateTimeOffset Quando,
    string? Fase = null,
    string? Stato = null,
    IReadOnlyList<PassoPianoAgente>? Piano = null,
    IReadOnlyList<string>? Agenti = null);

/// <summary>Voce `{step, status}` di un piano aggiornato del modello, così com'è.</summary>
public sealed record PassoPianoAgente(string Step, string Status);

/// <summary>Richiesta di approvazione di uno strumento (gate).</summary>
public sealed record ApprovazioneRichiesta(
    string Id,
    GenereApprovazione Genere,
    string SessioneId,
    string Descrizione,
    string DettagliJson);

/// <summary>Allegato di un turno.</summary>
public sealed record AllegatoTurno(string Nome, string Percorso, bool Immagine);

/// <summary>
/// Errore di un reindirizzamento: con <see cref="EsitoIncerto"/> non si sa se
/// l'atto sia atterrato.
/// </summary>
public sealed class ReindirizzamentoException : Exception
{
    public ReindirizzamentoException(string messaggio, bool esitoIncerto, Exception? inner = null)
        : base(messaggio, inner)
    {
        EsitoIncerto = esitoIncerto;
    }

    public bool EsitoIncerto { get; }
}

/// <summary>Contratto comune dei motori agente.</summary>
public interface IBackendAgente : IAsyncDisposable
{
    string Nome { get; }
    ModoBackend Modo { get; }

    Task<StatoBackend> StatoAsync(CancellationToken ct);
    Task<AvvioCollegamento> AvviaCollegamentoAsync(CancellationToken ct);
    Task AnnullaCollegamentoAsync(string idLogin, CancellationToken ct);
    Task ScollegaAsync(CancellationToken ct);

    Task<SessioneAgente> ApriSessioneAsync(RichiestaSessione r, CancellationToken ct);
    Task<string> AvviaTurnoAsync(string sessioneId, string testo, ModelIntensity intensita,
                                 IReadOnlyList<AllegatoTurno> allegati, CancellationToken ct);
    Task InterrompiAsync(string sessioneId, string turnoId, CancellationToken ct);
    Task RispondiAsync(string idRichiesta, DecisioneUmana decisione, string? motivo, CancellationToken ct);

    Task RispondiADomandaAsync(string idRichiesta,
        IReadOnlyDictionary<string, IReadOnlyList<string>> risposte, CancellationToken ct);

    /// <summary>
    /// Reindirizza il turno in corso. Il default dell'interfaccia lancia
    /// <see cref="NotSupportedException"/> (motori che non lo supportano).
    /// </summary>
    Task<string> ReindirizzaTurnoAsync(string sessioneId, string turnoId, string testo,
        IReadOnlyList<AllegatoTurno>? allegati = null, CancellationToken ct = default)
        => throw new NotSupportedException("Questo motore non supporta il reindirizzamento del turno in corso.");

    /// <summary>
    /// Generazione di questo motore per la conversazione indicata.
    /// Default: il valore unico del motore.
    /// </summary>
    string GenerazionePerConversazione(string conversazioneId) => Generazione;
    /// <summary>
    /// Discrimina lo schema degli eventi emessi.
    /// </summary>
    string Generazione { get; }
    event Action<EventoAgente>? Evento;
    event Action<ApprovazioneRichiesta>? Approvazione;
    event Action<EsitoCollegamento>? Collegamento;
}
