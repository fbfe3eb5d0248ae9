using System.Threading.Channels;

namespace Quaravia.Tunnel;

/// <summary>
/// Un collegamento aperto verso uno dei programmi esposti in postazione.
/// Quello che si scrive su un flusso arriva intatto al programma in ascolto; quello che
/// il programma scrive torna indietro. È, finché le due parti lo vogliono, la stessa conversazione.
/// </summary>
public sealed class FlussoTecnico : IAsyncDisposable
{
    private readonly SessioneTecnico _sessione;
    private readonly Channel<byte[]> _arrivi = Channel.CreateBounded<byte[]>(64);
    private readonly CancellationTokenSource _fermaLocale = new();
    private int _finito;

    internal TaskCompletionSource Apertura { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

    internal FlussoTecnico(SessioneTecnico sessione, uint id, int indice)
    {
        _sessione = sessione;
        Id = id;
        IndiceBersaglio = indice;
    }

    /// <summary>Il numero di questo flusso. Il tecnico lo sceglie con un numero crescente a partire da 1.</summary>
    public uint Id { get; }

    /// <summary>Posizione del bersaglio nel consenso della postazione.</summary>
    public int IndiceBersaglio { get; }

    /// <summary>Scatta quando il flusso è chiuso da una delle due parti.</summary>
    internal CancellationToken Finito => _fermaLocale.Token;

    private void Segna()
    {
        try { _fermaLocale.Cancel(); } catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// Manda un blocco di qualunque dimensione, spezzandolo in pezzi se serve.
    /// </summary>
    public async Task InviaAsync(ReadOnlyMemory<byte> dati, CancellationToken ct)
    {
        if (Volatile.Read(ref _finito) == 1) throw new IOException("Il flusso e' chiuso.");
        for (var da = 0; da < dati.Length; da += 32768)
        {
            var pezzo = dati.Slice(da, Math.Min(32768, dati.Length - da));
            await _sessione.InviaAsync(new Messaggio(TipoMessaggio.Dati, Id, pezzo), ct);
        }
    }

    /// <summary>
    /// Ciò che arriva dalla postazione. <c>null</c> quando il flusso è chiuso: di là il
    /// programma ha finito (o è stato chiuso).
    /// </summary>
    public async Task<byte[]?> RiceviAsync(CancellationToken ct)
    {
        try { return await _arrivi.Reader.ReadAsync(ct); }
        catch (ChannelClosedException) { return null; }
    }

    /// <summary>Chiude il flusso. Sicuro da chiamare più volte, anche se la sessione sta già chiudendo.</summary>
    public async Task ChiudiAsync()
    {
        if (Interlocked.Exchange(ref _finito, 1) == 1) { Segna(); return; }
        _arrivi.Writer.TryComplete();
        Segna();
        _sessione.Rimuovi(this);
        await _sessione.MandaFineFlussoAsync(Id);
    }

    public ValueTask DisposeAsync() => new(ChiudiAsync());

    // Da qui c'è solo la sessione.

    /// <summary>
    /// Consegna ciò che è arrivato per questo flusso a chi lo legge. Non aspetta all'infinito:
    /// se chi dovrebbe leggere non legge più, dopo <paramref name="attesa"/> restituisce <c>false</c>.
    /// </summary>
    internal async Task<bool> ConsegnaAsync(byte[] dati, TimeSpan attesa, CancellationToken ct)
    {
        using var limite = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limite.CancelAfter(attesa);
        try
        {
            // WriteAsync aspetta che ci sia posto nel contenitore.
            await _arrivi.Writer.WriteAsync(dati, limite.Token);
            return true;
        }
        catch (ChannelClosedException) { return true; }              // già chiusa: niente da consegnare
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return false; }
    }

    /// <summary>Il flusso è chiuso dall'altra parte: il contenitore non riceve più nulla. <paramref name="subito"/> ferma anche chi lavora sul flusso.</summary>
    internal void TerminaDaRemoto(Exception? motivo = null, bool subito = false)
    {
        Interlocked.Exchange(ref _finito, 1);
        _arrivi.Writer.TryComplete();
        if (subito) Segna();
        Apertura.TrySetException(motivo ?? new FlussoNegatoException("flusso chiuso dalla postazione"));
        _sessione.Rimuovi(this);
    }
}
