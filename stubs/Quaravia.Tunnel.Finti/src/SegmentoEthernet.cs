// Sta al posto del cavo e dello switch della rete dell'impianto (e del "cavo virtuale" dietro una
// scheda TAP): un segmento Ethernet in memoria a cui si attaccano le schede finte di questo progetto.
using System.Threading.Channels;

namespace Quaravia.Tunnel.Finti;

/// <summary>
/// Un segmento Ethernet in memoria, come un hub: una trama mandata da una porta arriva a tutte le altre
/// porte che la accettano (la porta decide, come farebbe la scheda col suo MAC o col suo filtro).
/// </summary>
public sealed class SegmentoEthernet
{
    /// <summary>La trama Ethernet piu' lunga che il segmento porta (senza FCS, con un'etichetta VLAN).</summary>
    public const int TramaMassima = 1518;

    private readonly List<Porta> _porte = [];

    /// <summary>Attacca una porta: <paramref name="accetta"/> dice quali trame le arrivano.</summary>
    public Porta Attacca(Func<byte[], bool> accetta, int coda = 1024)
    {
        var p = new Porta(this, accetta, coda);
        lock (_porte) _porte.Add(p);
        return p;
    }

    /// <summary>Una porta che vede le trame mandate al suo MAC, i broadcast e i multicast: una scheda qualunque.</summary>
    public Porta AttaccaScheda(byte[] mac)
        => Attacca(t => t.Length >= 14 && (t.AsSpan(0, 6).SequenceEqual(mac) || (t[0] & 1) == 1));

    internal void Invia(Porta da, byte[] trama)
    {
        if (trama.Length < 14 || trama.Length > TramaMassima)
            throw new TramaNonUscitaException($"trama di {trama.Length} byte: il segmento porta da 14 a {TramaMassima} byte");
        Porta[] altre;
        lock (_porte) altre = [.. _porte.Where(p => p != da)];
        foreach (var p in altre)
            if (p.Accetta(trama)) p.Consegna(trama);
    }

    internal void Stacca(Porta p)
    {
        lock (_porte) _porte.Remove(p);
        p.Chiudi();
    }

    /// <summary>Un punto del segmento: manda e riceve trame intere.</summary>
    public sealed class Porta(SegmentoEthernet segmento, Func<byte[], bool> accetta, int coda)
    {
        private readonly Channel<byte[]> _arrivi = Channel.CreateBounded<byte[]>(
            new BoundedChannelOptions(coda) { FullMode = BoundedChannelFullMode.DropWrite });

        internal bool Accetta(byte[] trama) => accetta(trama);

        // Coda piena: la trama si perde, come su un cavo vero.
        internal void Consegna(byte[] trama) => _arrivi.Writer.TryWrite(trama.ToArray());

        internal void Chiudi() => _arrivi.Writer.TryComplete();

        public void Invia(ReadOnlySpan<byte> trama) => segmento.Invia(this, trama.ToArray());

        /// <summary>La prossima trama arrivata; <c>null</c> quando la porta e' staccata.</summary>
        public async Task<byte[]?> RiceviAsync(CancellationToken ct)
        {
            try { return await _arrivi.Reader.ReadAsync(ct); }
            catch (ChannelClosedException) { return null; }
        }

        public void Stacca() => segmento.Stacca(this);
    }
}
