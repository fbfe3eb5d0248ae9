namespace Quaravia.Tunnel;

/// <summary>Canale di messaggi fra le due parti del tunnel.</summary>
public interface ITrasporto : IAsyncDisposable
{
    Task InviaAsync(ReadOnlyMemory<byte> messaggio, CancellationToken ct);

    Task<byte[]?> RiceviAsync(CancellationToken ct);

    string? MotivoChiusura { get; }
}
