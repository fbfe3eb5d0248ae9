/*
 * Checks a technical lesson before it is shared and fingerprints it. Controllata cleans every
 * field through Pulisci, restricts the category to three values, and rejects the lesson if the
 * joined text matches either regex. Any failure throws ConoscenzaException. Impronta hashes only
 * the checked copy, so a lesson that fails the checks has no fingerprint.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Zalvoro.V2.Core;

/// <summary>
/// Lezione tecnica condivisibile. La superficie utile resta software, engineering e diagnostica; manovre
/// fisiche e stati di sicurezza non escono dalla macchina.
/// </summary>
public sealed record LezioneTecnica(string Categoria, string Prodotto, string Versione, string Problema,
                                    string Soluzione, string Verifica)
{
    // Il filtro è regex, non sottostringhe; il timeout limita i tempi di risposta su input malevolo.
    private static readonly Regex Riservato = new(
        @"(?:\b(?:\d{1,3}\.){3}\d{1,3}\b|\b(?:[0-9a-f]{1,4}:){5,7}[0-9a-f]{1,4}\b|" +
        @"(?<![\w:])(?=[0-9a-f:]*\d)(?:[0-9a-f]{1,4}(?::[0-9a-f]{1,4}){0,6})?::" +
        @"(?:[0-9a-f]{1,4}(?::[0-9a-f]{1,4}){0,6})?(?![\w:])|" +
        @"[\w.+-]+@[\w.-]+\.[a-z]{2,}|https?://|[a-z]:[\\/]|\\\\|/(?:home|users|var|mnt|opt)/|" +
        @"\b(?:sk|rk)_(?:live|test)_|\bgh[pousr]_|-----BEGIN|\b(?:password|secret|token|api.?key)\s*[:=]|" +
        @"%(?:I|Q|M|DB)|\bDB\d+\b|\b[A-Z]{1,4}\d{3,}[A-Z]\b)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
    /// <summary>
    /// Like Riservato, this has a 100 ms limit. If matching runs past it, IsMatch throws
    /// RegexMatchTimeoutException instead of returning false.
    /// </summary>
    private static readonly Regex Fisico = new(
        @"\b(?:bypass|forzatura|forzare|setpoint|interlock|download\s+(?:sulla?|alla?)\s+CPU|" +
        @"disabilit\w*\s+(?:la\s+)?sicurezza)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));

    /// <summary>
    /// Returns a new record and leaves the receiver unchanged. Fields are cleaned in order, so the
    /// first bad field decides the error.
    /// </summary>
    public LezioneTecnica Controllata()
    {
        // Categoria is lowercased before the check, so "Diagnostica" passes.
        var p = new LezioneTecnica(
            Pulisci(Categoria, 30).ToLowerInvariant(), Pulisci(Prodotto, 100), Pulisci(Versione, 60),
            Pulisci(Problema, 1600), Pulisci(Soluzione, 4000), Pulisci(Verifica, 1600));

        if (p.Categoria is not ("software" or "engineering" or "diagnostica"))
            throw new ConoscenzaException("Categoria ammessa: software, engineering o diagnostica.");

        // Categoria is left out of the scanned text. The newline separators keep a match from
        // running across the end of one field and the start of the next.
        string testo = string.Join('\n', p.Prodotto, p.Versione, p.Problema, p.Soluzione, p.Verifica);
        if (Riservato.IsMatch(testo))
            throw new ConoscenzaException(
                "Togli indirizzi, recapiti, percorsi, credenziali e identificativi d'impianto " +
                "prima di condividere.");
        if (Fisico.IsMatch(testo))
            throw new ConoscenzaException(
                "Le lezioni condivise riguardano software ed engineering: escludere manovre, sicurezze " +
                "e parametri di processo.");
        return p;
    }

    /// <summary>
    /// Two lessons that differ only in surrounding whitespace or category case give the same
    /// lowercase hex SHA-256.
    /// </summary>
    public string Impronta() =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            JsonSerializer.Serialize(Controllata(), JsonOpts.Default)))).ToLowerInvariant();

    internal static string Pulisci(string? s, int max)
    {
        // The limit applies to the raw input, before trimming. For example, with max 30, a
        // 31-character value that ends in a space is rejected.
        if (string.IsNullOrWhiteSpace(s) || s.Length > max)
            throw new ConoscenzaException($"Compilare tutti i campi, entro {max} caratteri.");
        string r = s.Normalize(NormalizationForm.FormKC).Trim();
        // Tab, CR and LF are allowed. Any other control character left after NFKC normalization is
        // rejected.
        if (r.Any(c => char.IsControl(c) && c is not ('\n' or '\r' or '\t')))
            throw new ConoscenzaException("Il testo contiene caratteri di controllo.");
        return r;
    }
}

public sealed class ConoscenzaException(string messaggio) : Exception(messaggio);

/// <summary>Contributo visto dal catalogo. Numero è il seq del log; Segnalazioni la quarantena emergente.</summary>
public sealed record ContributoConoscenza(
    string Id, LezioneTecnica Lezione, string Impronta, string Stato, DateTimeOffset CreatoIl, string NotaRevisione,
    long Numero = 0, int Segnalazioni = 0);
