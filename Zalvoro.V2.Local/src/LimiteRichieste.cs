/*
 * Counts requests per key in memory over a sliding window and refuses a key once it reaches its
 * allowance, returning how long to wait. Each key maps to a list of stamped entries guarded by
 * locking the list itself: Chiedi prunes and appends, Guarda reads without adding. Pulisci drops
 * expired entries and empty keys, and Chiedi triggers it only past a key threshold and at most
 * once per interval. Chiamante builds the key from a proxy address stored in the context, then
 * X-Real-IP from loopback only, then the remote address, each grouped by PonteAssistenza.Gruppo.
 */
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Http;

namespace Zalvoro.V2.Local;

/// <summary>
/// La misura contro le richieste a raffica, per ip, in memoria.
/// </summary>
/// <remarks>
/// Argine certo: non gira il SO, gira il processo. Fissare le richieste in transito è una misura
/// diversa, e da un'altra parte: qui si conta per ip, non per numero di richieste aperte.
/// </remarks>
public sealed class LimiteRichieste
{
    /// <summary>
    /// Scade is Quando plus the window passed on that call, so entries added under different
    /// windows expire independently.
    /// </summary>
    private sealed record Voce(DateTimeOffset Quando, DateTimeOffset Scade);

    /// <summary>
    /// La coda di ogni ip. Quando le chiavi superano <see cref="TroppeChiavi"/>, una passata ogni
    /// <see cref="IntervalloPulizia"/> toglie le voci scadute e le code rimaste vuote.
    /// </summary>
    private readonly ConcurrentDictionary<string, List<Voce>> _bussate;
    private const int TroppeChiavi = 10_000;
    private static readonly TimeSpan IntervalloPulizia = TimeSpan.FromSeconds(15);
    /// <summary>
    /// L'ultima passata di pulizia, in ticks UTC dell'orologio.
    /// </summary>
    private long _ultimaPuliziaTicks;

    public LimiteRichieste(Func<DateTimeOffset> adesso)
    {
        _bussate = new();
        _ultimaPuliziaTicks = long.MinValue;       // la prima passata parte subito
        _adesso = adesso;
    }

    public sealed record Esito(bool Consentito, TimeSpan Attesa);

    /// <summary>
    /// La chiave in <c>HttpContext.Items</c> dove un percorso ponte annota l'indirizzo del
    /// chiamante: <see cref="Chiamante"/> la guarda per prima.
    /// </summary>
    public const string ChiaveIndirizzoProxy = "zalvoro.ip_proxy";

    public static string Chiamante(HttpContext ctx)
    {
        // A non-blank string stored in the context items takes precedence over both the header and
        // the connection address.
        if (ctx.Items.TryGetValue(ChiaveIndirizzoProxy, out var raw)
            && raw is string g && !string.IsNullOrWhiteSpace(g))
            return PonteAssistenza.Gruppo(g);

        // Solo dall'ingresso loopback, cioè dal reverse proxy, si crede alla X-Real-IP.
        var chiamante = ctx.Connection.RemoteIpAddress;
        if (chiamante is not null && System.Net.IPAddress.IsLoopback(chiamante))
        {
            var dietro = ctx.Request.Headers["X-Real-IP"].ToString();
            // A blank header falls through to the loopback address itself; a non-blank one is
            // trimmed before grouping.
            if (!string.IsNullOrWhiteSpace(dietro)) return PonteAssistenza.Gruppo(dietro.Trim());
        }
        // Every request with no remote address shares the single key "sconosciuto".
        return chiamante is null ? "sconosciuto" : PonteAssistenza.Gruppo(chiamante.ToString());
    }

    /// <summary>
    /// Le bussate entro la finestra, e la leva: chi ha superato <paramref name="quante"/> volte in
    /// <paramref name="finestra"/> riceve 429, non toccano mai lo store. L'esito dice anche quanto
    /// attendere, nell'intestazione <c>Retry-After</c>.
    /// </summary>
    public Esito Chiedi(string chiave, int quante, TimeSpan finestra)
    {
        var ora = _adesso();
        var da = ora - finestra;

        // Un dizionario in cui si entra e da cui non si esce mai cresce con ogni ip di passaggio:
        // oltre la soglia delle chiavi, una sola chiamata per intervallo fa la passata di pulizia.
        if (_bussate.Count > TroppeChiavi)
        {
            // A pass runs when none has run yet, once the interval has elapsed, or when the clock
            // has moved backwards. Only the caller whose CompareExchange swaps the stored ticks
            // runs it: at 10 seconds after the last pass none runs, and at 15 exactly one caller
            // does.
            var oraTicks = ora.UtcTicks;
            var pulitoAllaUltima = System.Threading.Interlocked.Read(ref _ultimaPuliziaTicks);
            if (pulitoAllaUltima == long.MinValue || oraTicks - pulitoAllaUltima >= IntervalloPulizia.Ticks ||
                oraTicks < pulitoAllaUltima)
                if (System.Threading.Interlocked.CompareExchange(ref _ultimaPuliziaTicks, oraTicks,
                        pulitoAllaUltima) == pulitoAllaUltima)
                    Pulisci(ora);
        }

        while (true)
        {
            // Pulisci may remove this list before the lock is taken. The identity check inside the
            // lock detects that, and the loop retries with a new list.
            var coda = _bussate.GetOrAdd(chiave, _ => []);
            lock (coda)
            {
                // Se la passata ha appena tolto la chiave nel frattempo, non si tocca una coda che
                // non appartiene più al dizionario: si riprova con la coda nuova.
                if (!_bussate.TryGetValue(chiave, out var ancora) || !ReferenceEquals(ancora, coda)) continue;

                // Drops entries older than the window or past their own expiry. With an allowance
                // of 5 per 60 seconds and the earliest remaining entry 40 seconds old, a sixth
                // request waits 20 seconds.
                coda.RemoveAll(v => v.Quando < da || v.Scade <= ora);
                // A refused request is not recorded, so repeated attempts during a block do not
                // extend it.
                if (coda.Count >= quante)
                {
                    var attesa = coda[0].Quando + finestra - ora;
                    // A non-positive wait becomes one second, so a refusal never reports zero
                    // delay.
                    return new Esito(false, attesa > TimeSpan.Zero ? attesa : TimeSpan.FromSeconds(1));
                }
                coda.Add(new Voce(ora, ora + finestra));
                return new Esito(true, TimeSpan.Zero);
            }
        }
    }

    /// <summary>
    /// Lo stato del limite, senza conteggiare: guarda se la chiave ha ancora posto nella finestra
    /// senza aggiungere una bussata.
    /// </summary>
    public Esito Guarda(string chiave, int quante, TimeSpan finestra)
    {
        var ora = _adesso();
        var da = ora - finestra;
        // An unknown key is allowed without creating a list for it.
        if (!_bussate.TryGetValue(chiave, out var coda)) return new Esito(true, TimeSpan.Zero);
        lock (coda)
        {
            // Applies the same filter as Chiedi, but to a copy, so looking never changes the
            // stored entries.
            var validi = coda.Where(v => v.Quando >= da && v.Scade > ora).ToList();
            if (validi.Count < quante) return new Esito(true, TimeSpan.Zero);
            var attesa = validi[0].Quando + finestra - ora;
            return new Esito(false, attesa > TimeSpan.Zero ? attesa : TimeSpan.FromSeconds(1));
        }
    }

    private void Pulisci(DateTimeOffset ora)
    {
        // Le voci si scadono una per una come negli altri passaggi; un ip senza più bussate
        // utili, lo si toglie, con la coda di nuovo tra le mani per controllare che niente vi fosse
        // entrato in quel mezzo.
        foreach (var (chiave, coda) in _bussate)
        {
            lock (coda)
            {
                // Only each entry's own expiry is checked here, because no caller's window is
                // known during the pass.
                coda.RemoveAll(v => v.Scade <= ora);
                // This key-and-value overload removes the key only while it still maps to this
                // same list. It runs under that list's lock, so Chiedi's identity check sees the
                // removal.
                if (coda.Count == 0) _bussate.TryRemove(new(chiave, coda));
            }
        }
    }

    /// <summary>
    /// Set once in the constructor; every time comparison in the class goes through it.
    /// </summary>
    private Func<DateTimeOffset> _adesso;
}
