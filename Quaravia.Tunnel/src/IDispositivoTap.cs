/*
 * Disposable device contract: control calls with input and output buffers, reads into a buffer,
 * frame writes, and cancelling reads.
 */
namespace Quaravia.Tunnel;

public interface IDispositivoTap : IDisposable
{
    int Ioctl(uint codice, byte[] ingresso, byte[] uscita);

    int Leggi(byte[] buffer);

    void Scrivi(ReadOnlySpan<byte> trama);

    void AnnullaLetture();
}
