using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Zalvoro.V2.Commerce;

/// <summary>
/// Verifica della firma degli avvisi di Stripe (<c>Stripe-Signature</c>).
///
/// È difensiva per scelta: niente libreria di Stripe, niente conferma dalla parte del client che
/// venga accettata all'istante. L'avviso <c>checkout.session.completed</c> è l'unica cosa che
/// attesta un pagamento; tutto il resto della pagina di successo è un invito a controllare.
/// </summary>
public static class FirmaStripe
{
    /// <summary>
    /// Stripe firma «{timestamp}.{corpo}», con il timestamp in secondi. Si respinge un avviso più
    /// vecchio di cinque minuti (o datato oltre cinque minuti nel futuro), così un avviso
    /// intercettato non resta riutilizzabile per sempre.
    /// </summary>
    public static readonly TimeSpan Tolleranza = TimeSpan.FromMinutes(5);

    /// <returns>Se la firma corrisponde. <paramref name="errore"/> dice perché no, in chiaro,
    /// perché finisce nei log e non nelle mani di chi allega l'avviso.</returns>
    public static bool Verifica(string corpo, string intestazione, string segreto,
        DateTimeOffset adesso, out string? errore)
    {
        errore = null;
        if (string.IsNullOrWhiteSpace(segreto))
        {
            // Senza segreto non si può controllare nulla: si respinge, mai «passa di sicuro».
            errore = "Segreto del webhook non configurato: l'avviso non è verificabile e non viene accettato.";
            return false;
        }
        if (string.IsNullOrWhiteSpace(intestazione))
        {
            errore = "Intestazione Stripe-Signature assente.";
            return false;
        }

        long? tempo = null;
        var firme = new List<string>();
        foreach (var pezzo in intestazione.Split(','))
        {
            var coppia = pezzo.Split('=', 2);
            if (coppia.Length != 2) continue;
            var chiave = coppia[0].Trim();
            var valore = coppia[1].Trim();
            if (chiave == "t" && long.TryParse(valore, NumberStyles.None,
                    CultureInfo.InvariantCulture, out var t))
            {
                tempo = t;
            }
            else if (chiave == "v1")
            {
                firme.Add(valore);
            }
        }
        if (tempo == null) { errore = "Intestazione senza marca temporale."; return false; }
        if (firme.Count == 0) { errore = "Intestazione senza firma v1."; return false; }

        var avviso = DateTimeOffset.FromUnixTimeSeconds(tempo.Value);
        if (avviso < adesso - Tolleranza || avviso > adesso + Tolleranza)
        {
            errore = $"Avviso fuori dalla finestra di {Tolleranza.TotalMinutes:0} minuti: " +
                     "potrebbe essere una ripetizione.";
            return false;
        }

        var atteso = Calcola(tempo.Value, corpo, segreto);
        var attesoBytes = Encoding.UTF8.GetBytes(atteso);
        var coincide = firme.Any(f =>
        {
            var b = Encoding.UTF8.GetBytes(f);
            return b.Length == attesoBytes.Length &&
                   CryptographicOperations.FixedTimeEquals(b, attesoBytes);
        });
        if (!coincide) { errore = "Firma non valida."; return false; }
        return true;
    }

    /// <summary>La firma che il mittente costruisce: HMAC-SHA256 in esadecimale.</summary>
    public static string Calcola(long tempoUnix, string corpo, string segreto)
    {
        var payload = Encoding.UTF8.GetBytes($"{tempoUnix}.{corpo}");
        var hash = HMACSHA256.HashData(Encoding.UTF8.GetBytes(segreto), payload);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>Costruisce un'intestazione firmata allo stesso modo di Stripe. Serve ai test.</summary>
    public static string Intestazione(long tempoUnix, string corpo, string segreto)
        => $"t={tempoUnix},v1={Calcola(tempoUnix, corpo, segreto)}";
}
