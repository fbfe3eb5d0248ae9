// Sta al posto di quello che StrumentiReteWindows chiede a Windows: l'elenco delle schede di rete
// (NetworkInterface), le schede TAP-Windows installate, «netsh interface ipv4 set/delete address» e il
// controllo di essere amministratore. Le schede e i loro indirizzi stanno in una tabella in memoria.
using System.Net;

namespace Quaravia.Tunnel.Finti;

public sealed class StrumentiReteFinti(bool haIPrivilegi = true) : IStrumentiReteTecnico
{
    private sealed record Scheda(string Nome, Func<IDispositivoTap>? ApriTap, List<(IPAddress Ip, int Prefisso)> Indirizzi);

    private readonly List<Scheda> _schede = [];

    public bool HaIPrivilegi { get; } = haIPrivilegi;

    /// <summary>Una scheda qualunque di questo PC, con i suoi indirizzi IPv4.</summary>
    public void AggiungiScheda(string nome, params (IPAddress Ip, int Prefisso)[] indirizzi)
    {
        lock (_schede) _schede.Add(new Scheda(nome, null, [.. indirizzi]));
    }

    /// <summary>Una scheda TAP installata: <paramref name="apri"/> apre il suo dispositivo.</summary>
    public void AggiungiTap(string nome, Func<IDispositivoTap> apri)
    {
        lock (_schede) _schede.Add(new Scheda(nome, apri, []));
    }

    public IReadOnlyList<string> SchedeTap()
    {
        lock (_schede) return [.. _schede.Where(s => s.ApriTap is not null).Select(s => s.Nome)];
    }

    public ISchedaTap Tap(string nome)
    {
        var s = Trova(nome);
        if (s?.ApriTap is null) throw new SchedaException("Non c'e' nessuna scheda TAP di nome «" + nome + "».");
        return new SchedaTap(s.Nome, s.ApriTap);
    }

    public IReadOnlyList<RetePresente> RetiPresenti()
    {
        lock (_schede) return [.. _schede.SelectMany(s => s.Indirizzi.Select(a => new RetePresente(a.Ip, a.Prefisso, s.Nome)))];
    }

    /// <summary>Come «netsh ... set address source=static»: l'indirizzo prende il posto di quelli che c'erano.</summary>
    public void ImpostaIndirizzo(string scheda, IPAddress indirizzo, int prefisso)
    {
        var s = Netsh(scheda);
        lock (_schede)
        {
            s.Indirizzi.Clear();
            s.Indirizzi.Add((indirizzo, prefisso));
        }
    }

    public void TogliIndirizzo(string scheda, IPAddress indirizzo)
    {
        var s = Trova(scheda);
        if (s is null) return;
        lock (_schede)
        {
            if (!s.Indirizzi.Any(a => a.Ip.Equals(indirizzo))) return;
        }
        Netsh(scheda);
        lock (_schede) s.Indirizzi.RemoveAll(a => a.Ip.Equals(indirizzo));
    }

    private Scheda? Trova(string nome)
    {
        lock (_schede) return _schede.FirstOrDefault(s => string.Equals(s.Nome, nome, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Quello che netsh rifiuterebbe: senza privilegi, o una scheda che non c'e'.</summary>
    private Scheda Netsh(string scheda)
    {
        if (scheda.Contains('"')) throw new SchedaException("Il nome della scheda non puo' contenere virgolette.");
        if (!HaIPrivilegi) throw new SchedaException("netsh: codice 1. The requested operation requires elevation (Run as administrator).");
        return Trova(scheda) ?? throw new SchedaException($"netsh: codice 1. The interface «{scheda}» was not found.");
    }
}
