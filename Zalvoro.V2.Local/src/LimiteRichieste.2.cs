using System.Collections.Concurrent;
using Microsoft.AspNetCore.Http;

namespace Zalvoro.V2.Local;

/// Quante volte un chiamante può bussare a una porta dove si cerca di entrare per indovinare.
///
/// Il portale sta su internet, e l'accesso è tutto qui: conto, verifica dell'e-mail, password
/// del conto.
///
/// In un unico processo basta questo. Se domani le copie fossero due, la finestra andrebbe in
/// Redis e di qui non si toccherebbe niente — il contratto è «Consentito o quanto aspettare».
public sealed class LimiteRichieste
{
    private readonly ConcurrentDictionary<string, List<DateTimeOffset>> _bussate = new();
    private readonly Func<DateTimeOffset> _adesso;
    private const int TroppeChiavi = 10_000;

    public LimiteRichieste(Func<DateTimeOffset> adesso) => _adesso = adesso;

    public Esito Chiedi(string chiave, int quante, TimeSpan finestra)
    {
        var ora = _adesso();
        var da = ora - finestra;

        // Le chiavi si pulivano solo quando ci bussava qualcuno, e una già vista non si toccava
        // mai: a regime restavano tutte. Oltre le diecimila si fa pulizia, e chi ha finito la
        // finestra se ne va — chi resta ha ancora da aspettare.
        if (_bussate.Count > TroppeChiavi)
            Pulisci(da);

        riprova:
        var quando = _bussate.GetOrAdd(chiave, static _ => []);

        lock (quando)
        {
            if (!_bussate.TryGetValue(chiave, out var attuale) || !ReferenceEquals(attuale, quando))
                goto riprova;

            quando.RemoveAll(q => q < da);

            if (quando.Count >= quante)
            {
                var riparte = quando[0] + finestra - ora;
                return new Esito(false, riparte > TimeSpan.Zero ? riparte : TimeSpan.FromSeconds(1));
            }

            quando.Add(ora);
            return new Esito(true, TimeSpan.Zero);
        }
    }

    /// Quanto aspetta *adesso* — senza bussare: è quello che chi arriva su un'azione
    /// (il cambio password) deve guardare prima di cominciare, e resta fermo.
    public Esito Guarda(string chiave, int quante, TimeSpan finestra)
    {
        var ora = _adesso();
        var da = ora - finestra;

        if (!_bussate.TryGetValue(chiave, out var quando))
            return new Esito(Consentito: true, Attesa: TimeSpan.Zero);

        lock (quando)
        {
            var recenti = quando.Where(q => q >= da).ToList();
            if (recenti.Count < quante)
                return new Esito(Consentito: true, Attesa: TimeSpan.Zero);

            var riparte = recenti[0] + finestra - ora;
            return new Esito(false, riparte > TimeSpan.Zero ? riparte : TimeSpan.FromSeconds(1));
        }
    }

    private void Pulisci(DateTimeOffset da)
    {
        foreach (var (chiave, quando) in _bussate)
        {
            lock (quando)
            {
                quando.RemoveAll(q => q < da);
                if (quando.Count == 0)
                    _bussate.TryRemove(new KeyValuePair<string, List<DateTimeOffset>>(chiave, quando));
            }
        }
    }

    /// Dietro al proxy, l'indirizzo che arriva è quello del proxy: senza correggerlo il limite
    /// varrebbe per tutti insieme. Nginx porta quello vero in X-Real-IP, e gli si crede solo
    /// quando la connessione arriva dalla macchina stessa.
    public static string Chiamante(HttpContext ctx)
    {
        var rete = ctx.Connection.RemoteIpAddress;

        if (rete is not null && System.Net.IPAddress.IsLoopback(rete))
        {
            var vero = ctx.Request.Headers["X-Real-IP"].ToString();
            if (!string.IsNullOrWhiteSpace(vero))
                return vero.Trim();
        }

        return rete?.ToString() ?? "sconosciuto";
    }

    public sealed record Esito(bool Consentito, TimeSpan Attesa);
}
