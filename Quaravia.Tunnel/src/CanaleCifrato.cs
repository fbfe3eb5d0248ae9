using System.Buffers.Binary;
using System.Security.Cryptography;

namespace Quaravia.Tunnel;

/// <summary>
/// Il canale cifrato sopra il trasporto, aperto dalla <see cref="Stretta"/>: ogni messaggio e' cifrato
/// e autenticato con AES-GCM, una chiave per direzione e un contatore per numero unico. Un messaggio
/// alterato, ripetuto, tolto o fuori ordine non si decifra: <see cref="CanaleCompromessoException"/>.
/// </summary>
public sealed class CanaleCifrato : IAsyncDisposable
{
    private const int Etichetta = 16;

    private readonly ITrasporto _trasporto;
    private readonly AesGcm _invio;
    private readonly AesGcm _ricezione;
    // Cifratura e invio nello stesso ordine: il contatore dice al destinatario la posizione del messaggio.
    private readonly SemaphoreSlim _ordine = new(1, 1);
    private ulong _contatoreInvio;
    private ulong _contatoreRicezione;
    private int _chiuso;

    internal CanaleCifrato(ITrasporto trasporto, byte[] chiaveInvio, byte[] chiaveRicezione)
    {
        _trasporto = trasporto;
        _invio = new AesGcm(chiaveInvio, Etichetta);
        _ricezione = new AesGcm(chiaveRicezione, Etichetta);
    }

    /// <summary>Perche' il trasporto sotto il canale e' caduto, se lo sa.</summary>
    public string? MotivoChiusura => _trasporto.MotivoChiusura;

    /// <summary>Cifra e manda un messaggio. I messaggi partono nell'ordine in cui entrano qui.</summary>
    public async Task InviaAsync(ReadOnlyMemory<byte> m, CancellationToken ct)
    {
        await _ordine.WaitAsync(ct);
        try
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(ref _chiuso) == 1, this);
            var cifrato = new byte[m.Length + Etichetta];
            var contatore = _contatoreInvio;
            _invio.Encrypt(Nonce(contatore), m.Span, cifrato.AsSpan(0, m.Length), cifrato.AsSpan(m.Length));
            _contatoreInvio = contatore + 1;
            try { await _trasporto.InviaAsync(cifrato, ct); }
            catch (OperationCanceledException)
            {
                // Non partito: il numero resta libero per il prossimo, o l'altra parte lo aspetterebbe invano.
                _contatoreInvio = contatore;
                throw;
            }
        }
        finally { _ordine.Release(); }
    }

    /// <summary>
    /// Il prossimo messaggio in chiaro; <c>null</c> quando il trasporto e' chiuso. Un solo lettore alla volta.
    /// </summary>
    /// <exception cref="CanaleCompromessoException">il messaggio non e' quello che l'altra parte ha cifrato.</exception>
    public async Task<byte[]?> RiceviAsync(CancellationToken ct)
    {
        var c = await _trasporto.RiceviAsync(ct);
        if (c is null) return null;
        if (c.Length < Etichetta) throw new CanaleCompromessoException("messaggio cifrato piu' corto della sua etichetta");
        var chiaro = new byte[c.Length - Etichetta];
        try { _ricezione.Decrypt(Nonce(_contatoreRicezione), c.AsSpan(0, chiaro.Length), c.AsSpan(chiaro.Length), chiaro); }
        catch (CryptographicException)
        {
            throw new CanaleCompromessoException(
                $"il messaggio numero {_contatoreRicezione} non si decifra: alterato, ripetuto o fuori ordine lungo la strada");
        }
        _contatoreRicezione++;
        return chiaro;
    }

    private static byte[] Nonce(ulong contatore)
    {
        var n = new byte[12];
        BinaryPrimitives.WriteUInt64BigEndian(n.AsSpan(4), contatore);
        return n;
    }

    /// <summary>Chiude il trasporto sotto il canale. Si puo' chiamare piu' volte.</summary>
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _chiuso, 1) == 1) return;
        try { await _trasporto.DisposeAsync(); }
        catch (Exception) { /* l'altra parte puo' essere gia' sparita */ }
    }
}
