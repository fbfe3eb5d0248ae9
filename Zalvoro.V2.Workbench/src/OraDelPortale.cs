/*
 * Keeps, per licence id, the last signed time received and the stopwatch reading taken when it
 * arrived, so the current time is derived as signed time plus monotonic elapsed time. Registra
 * stores a receipt and clears that licence's failure record, while Tenta and PuoiRitentare count
 * failures and enforce a doubling wait. DaRinnovare and Di judge freshness against the one-hour
 * and 24-hour limits. Every Presa comes from the same replaceable _cronometro.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Local;
public sealed class OraDelPortale {
    private sealed record Ricevuta(OraFirmata Ora, TimeSpan Presa);
    private sealed record Tentativo(TimeSpan Presa, int Di);
    private sealed record Partenza(DateTimeOffset Ora, TimeSpan Presa);
    /// <summary>
    /// Defaults to elapsed time since construction; PerLeProve replaces it, and stored readings
    /// from a different source would make the subtractions meaningless.
    /// </summary>
    private Func<TimeSpan> _cronometro;
    private readonly ConcurrentDictionary<string, Ricevuta> _ultime = new(StringComparer.Ordinal);
    private readonly long _partenza = Stopwatch.GetTimestamp();
    public OraDelPortale() { this._cronometro = () => Stopwatch.GetElapsedTime(_partenza); }
    internal void PerLeProve(Func<TimeSpan> cronometro) => _cronometro = cronometro;
    internal void Scorda() { _ultime.Clear(); _ancore.Clear(); _tentativi.Clear(); }
    public void Tenta(string licenzaId)
        => _tentativi.AddOrUpdate(licenzaId,
            _ => new Tentativo(_cronometro(), 1),
            (_, t) => new Tentativo(_cronometro(), t.Di + 1));
    public bool PuoiRitentare(string licenzaId, TimeSpan? attesa = null) {
        if (!_tentativi.TryGetValue(licenzaId, out var t)) return true;
        // An explicit attesa overrides the backoff derived from the attempt count.
        return (_cronometro() - t.Presa) >= (attesa ?? AttesaDopo(t.Di));
    }
    public static TimeSpan AttesaDopo(int tentativi) {
        var a = PrimaAttesa;
        // Doubles from five minutes per extra attempt: 1 gives 5, 2 gives 10 and 4 gives 40, while
        // 5 reaches 80 and is capped to 60; 0 or fewer gives 5.
        for (var i = 1; i < tentativi && a < AttesaMassima; i++) a += a;
        return a < AttesaMassima ? a : AttesaMassima;
    }
    public DateTimeOffset DallaPartenza(string licenzaId,
            DateTimeOffset partenza) {
        // Only the first call per licence fixes the anchor, and later partenza values are ignored
        // until Scorda clears it.
        var ancora = _ancore.GetOrAdd(licenzaId,
            _ => new Partenza(partenza, _cronometro()));
        var ora = _cronometro() - ancora.Presa;
        return ora < TimeSpan.Zero ? ancora.Ora : ancora.Ora + ora;
    }
    public void Registra(OraFirmata ora) {
        _ultime[ora.LicenzaId] = new Ricevuta(ora, _cronometro());
        _tentativi.TryRemove(ora.LicenzaId, out _);
    }
    public (DateTimeOffset Ora, OraFirmata Certificato)? Di(string licenzaId) {
        if (!_ultime.TryGetValue(licenzaId, out var r)) return null;
        var trascorso = _cronometro() - r.Presa;
        // A negative elapsed time, such as from a replaced clock running backwards, or one past
        // ValeFinoA makes the stored time unusable.
        if (trascorso < TimeSpan.Zero || trascorso > ValeFinoA) return null;
        return (r.Ora.Ora + trascorso, r.Ora);
    }
    public (OraFirmata Certificato, TimeSpan Trascorso)? Ultima(string licenzaId) {
        if (!_ultime.TryGetValue(licenzaId, out var r)) return null;
        var trascorso = _cronometro() - r.Presa;
        return trascorso < TimeSpan.Zero ? null : (r.Ora, trascorso);
    }
    public bool DaRinnovare(string licenzaId) =>
        !_ultime.TryGetValue(licenzaId, out var r) ||
        _cronometro() - r.Presa >= OgniQuanto;
    public static readonly TimeSpan OgniQuanto = TimeSpan.FromHours(1);
    public static readonly TimeSpan ValeFinoA = TimeSpan.FromHours(24);
    public static readonly TimeSpan TolleranzaOffline = TimeSpan.FromDays(7);
    public static readonly TimeSpan PrimaAttesa = TimeSpan.FromMinutes(5);
    public static readonly TimeSpan AttesaMassima = TimeSpan.FromHours(1);
    public static readonly TimeSpan AttesaConIlLavoroFermo = TimeSpan.FromMinutes(1);
    private readonly ConcurrentDictionary<string, Tentativo> _tentativi = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, Partenza> _ancore = new(StringComparer.Ordinal);
}
