// Sta al posto del dispositivo del driver TAP-Windows6 (\\.\Global\{GUID}.tap aperto con CreateFileW,
// con DeviceIoControl, ReadFile e WriteFile): risponde agli IOCTL che SchedaTap chiede e porta le trame
// su un SegmentoEthernet in memoria.
using System.Net.NetworkInformation;

namespace Quaravia.Tunnel.Finti;

/// <summary>
/// Il dispositivo di una scheda TAP finta: MAC, versione del driver, MTU e stato del cavo virtuale
/// (IOCTL 1, 2, 3 e 6); le trame passano solo col cavo collegato.
/// </summary>
public sealed class DispositivoTapFinto : IDispositivoTap
{
    private readonly SegmentoEthernet _segmento;
    private readonly byte[] _mac;
    private readonly int _mtu;
    private readonly uint _versioneMaggiore;
    private readonly CancellationTokenSource _annulla = new();
    private SegmentoEthernet.Porta? _porta;
    private readonly object _gate = new();

    /// <param name="versioneMaggiore">La versione del driver che l'IOCTL 2 dice: sotto la 9 SchedaTap la rifiuta.</param>
    public DispositivoTapFinto(SegmentoEthernet segmento, PhysicalAddress mac, int mtu = 1500, uint versioneMaggiore = 9)
    {
        _segmento = segmento;
        _mac = mac.GetAddressBytes();
        _mtu = mtu;
        _versioneMaggiore = versioneMaggiore;
    }

    /// <summary>Il cavo virtuale: collegato dall'IOCTL 6 con 1, scollegato con 0.</summary>
    public bool Collegato { get { lock (_gate) return _porta is not null; } }

    public int Ioctl(uint codice, byte[] ingresso, byte[] uscita)
    {
        if (codice >> 16 != 0x22) throw new SchedaException($"IOCTL {codice:x} sconosciuto al driver TAP");
        switch ((codice & 0xFFFF) >> 2)
        {
            case 1:
                return Scrivi(uscita, _mac);
            case 2:
                return Scrivi(uscita, [.. BitConverter.GetBytes(_versioneMaggiore), .. BitConverter.GetBytes(2u), .. BitConverter.GetBytes(0u)]);
            case 3:
                return Scrivi(uscita, BitConverter.GetBytes((uint)_mtu));
            case 6:
                if (ingresso is null || ingresso.Length < 4) throw new SchedaException("IOCTL dello stato del cavo senza valore");
                var collegato = BitConverter.ToUInt32(ingresso, 0) != 0;
                lock (_gate)
                {
                    if (collegato && _porta is null) _porta = _segmento.AttaccaScheda(_mac);
                    else if (!collegato && _porta is not null) { _porta.Stacca(); _porta = null; }
                }
                return 0;
            default:
                throw new SchedaException($"IOCTL {codice:x} sconosciuto al driver TAP");
        }
    }

    private static int Scrivi(byte[] uscita, byte[] valore)
    {
        var n = Math.Min(uscita.Length, valore.Length);
        valore.AsSpan(0, n).CopyTo(uscita);
        return n;
    }

    /// <summary>Aspetta una trama, come ReadFile sul dispositivo; dopo <see cref="AnnullaLetture"/> lancia OperationCanceledException.</summary>
    public int Leggi(byte[] buffer)
    {
        while (true)
        {
            SegmentoEthernet.Porta? porta;
            lock (_gate) porta = _porta;
            if (porta is null)
            {
                // Cavo scollegato: niente arriva, si aspetta finche' qualcuno collega o annulla.
                _annulla.Token.WaitHandle.WaitOne(TimeSpan.FromMilliseconds(50));
                _annulla.Token.ThrowIfCancellationRequested();
                continue;
            }
            var trama = porta.RiceviAsync(_annulla.Token).GetAwaiter().GetResult();
            if (trama is null) continue;
            var n = Math.Min(buffer.Length, trama.Length);
            trama.AsSpan(0, n).CopyTo(buffer);
            return n;
        }
    }

    public void Scrivi(ReadOnlySpan<byte> trama)
    {
        SegmentoEthernet.Porta? porta;
        lock (_gate) porta = _porta;
        if (porta is null) throw new SchedaException("il cavo virtuale della scheda TAP e' scollegato");
        if (trama.Length - 14 > _mtu) throw new TramaNonUscitaException($"trama oltre l'MTU della scheda TAP ({_mtu})");
        porta.Invia(trama);
    }

    public void AnnullaLetture() => _annulla.Cancel();

    public void Dispose()
    {
        lock (_gate) { _porta?.Stacca(); _porta = null; }
        _annulla.Cancel();
    }
}
