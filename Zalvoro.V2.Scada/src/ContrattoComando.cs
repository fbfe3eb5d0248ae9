namespace Zalvoro.V2.Scada;

/// <summary>
/// Il contratto del comando: i tag che un pulsante coinvolge e la finestra in cui
/// osservarne l'esito, con la sua revisione.
/// </summary>
public sealed record ContrattoComando(
    string ComandoId,
    string ProjectId,
    string? TagInnescoId,
    string? TagSequenzaId,
    string? TagAckId,
    string? TagArgomentoId,
    string? TagEsitoFisicoId,
    bool EsitoFisicoAttivoQuandoVero,
    int FinestraOsservazioneMs,
    string Revisione)
{
    /// <summary>
    /// Numero minimo di periodi di campionamento che la finestra di osservazione deve coprire.
    /// </summary>
    public const int PeriodiMinimiDiOsservazione = 3;

    /// <summary>Finestra di osservazione predefinita, in millisecondi.</summary>
    public const int FinestraPredefinitaMs = 3000;

    /// <summary>
    /// Il contratto senza tag collegati: nessun innesco, ack o esito fisico da osservare.
    /// </summary>
    public static ContrattoComando Nudo(string comandoId, string projectId, string revisione)
        => new(comandoId, projectId, TagInnescoId: null, TagSequenzaId: null, TagAckId: null, TagArgomentoId: null,
            TagEsitoFisicoId: null, EsitoFisicoAttivoQuandoVero: true, FinestraOsservazioneMs: FinestraPredefinitaMs, Revisione: revisione);

    public IEnumerable<string> TagCitati
    {
        get
        {
            if (TagInnescoId is not null) yield return TagInnescoId;
            if (TagSequenzaId is not null) yield return TagSequenzaId;
            if (TagAckId is not null) yield return TagAckId;
            if (TagArgomentoId is not null) yield return TagArgomentoId;
            if (TagEsitoFisicoId is not null) yield return TagEsitoFisicoId;
        }
    }
}
