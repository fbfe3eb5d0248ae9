using System.Threading.Channels;
using Quaravia.Tunnel;

namespace Quaravia.Tunnel.Tests;

/// <summary>Due capi di un trasporto in memoria, al posto del ponte WebSocket: quello che uno manda l'altro riceve.</summary>
internal sealed class TrasportoInMemoria : ITrasporto
{
    private readonly Channel<byte[]> _arrivi = Channel.CreateUnbounded<byte[]>();
    private TrasportoInMemoria _altro = null!;

    /// <summary>Se c'e', cambia ogni messaggio che parte da questo capo: l'uomo in mezzo.</summary>
    public Func<byte[], byte[]>? Altera { get; set; }

    public string? MotivoChiusura { get; private set; }

    public static (TrasportoInMemoria Postazione, TrasportoInMemoria Tecnico) Coppia()
    {
        var a = new TrasportoInMemoria();
        var b = new TrasportoInMemoria();
        a._altro = b;
        b._altro = a;
        return (a, b);
    }

    public Task InviaAsync(ReadOnlyMemory<byte> messaggio, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var m = messaggio.ToArray();
        if (Altera is { } altera) m = altera(m);
        if (!_altro._arrivi.Writer.TryWrite(m)) throw new IOException("trasporto chiuso");
        return Task.CompletedTask;
    }

    public async Task<byte[]?> RiceviAsync(CancellationToken ct)
    {
        try { return await _arrivi.Reader.ReadAsync(ct); }
        catch (ChannelClosedException) { MotivoChiusura ??= "l'altro capo ha chiuso"; return null; }
    }

    public ValueTask DisposeAsync()
    {
        _arrivi.Writer.TryComplete();
        _altro._arrivi.Writer.TryComplete();
        return ValueTask.CompletedTask;
    }
}
