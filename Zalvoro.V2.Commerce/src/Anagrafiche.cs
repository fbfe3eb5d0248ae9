/*
 * Checks Italian and EU tax identifiers, company and customer master data, and works out a
 * customer's contractual key and electronic-invoicing recipient code. The checksum functions are
 * the base: the Italian VAT check is reused by the EU format check, the fiscal-code check and both
 * Controlla overloads. The Controlla methods raise DatiNonValidiException at the first rule
 * broken, so a caller sees one message per attempt. IdentitaContrattuale and CodiceDestinatarioDa
 * read the same DatiCliente after it has been checked, and the foreign private key hashes the
 * canonical JSON from Json, so that serializer's output must stay stable.
 */
using Microsoft.Data.Sqlite;
using Zalvoro.V2.Engine;

using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Zalvoro.V2.Commerce;

/* =========================================================================== *
 *  Anagrafiche — checksum di P.IVA e CF, normalizzazione di chiavi/CAP
 *
 *  La validazione qui e' il controllo di FORMATO e di CHECKSUM, quello che si
 *  puo' fare senza rete:
 *    - partita IVA: 11 cifre, cifra di controllo (algoritmo ufficiale);
 *    - codice fiscale persona fisica: 16 caratteri, carattere di controllo;
 *    - UE in forma: prefisso paese + formato del paese;
 *    - destinatario SDI: 7 caratteri.
 *
 *  Nessun controllo di esistenza, qui.
 * =========================================================================== */

/// <summary>
/// Anagrafiche: i checksum di partita IVA e codice fiscale, i controlli dei dati
/// dell'azienda e dei clienti, e l'identità contrattuale del cliente.
/// </summary>
public static class Anagrafiche
{
    /// <summary>Paesi dell'Unione Europea.</summary>
    public static readonly IReadOnlySet<string> PaesiUe = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "IT","AT","BE","BG","CY","CZ","DE","DK","EE","ES","FI","FR","GR","HR","HU","IE","LT","LU","LV","MT","NL","PL","PT","RO","SE","SI","SK" };

    // Forma della partita IVA per paese, senza il prefisso del paese.
    // Il VAT comunitario greco ha prefisso EL anziche' GR, e qui si accetta.
    private static readonly IReadOnlyDictionary<string, Regex> FormaIvaUe = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["AT"] = @"U\d{8}",
        ["BE"] = @"[01]\d{9}",
        ["BG"] = @"\d{9,10}",
        ["CY"] = @"\d{8}[A-Z]",
        ["CZ"] = @"\d{8,10}",
        ["DE"] = @"\d{9}",
        ["DK"] = @"\d{8}",
        ["EE"] = @"\d{9}",
        ["GR"] = @"\d{9}",
        ["ES"] = @"[0-9A-Z]\d{7}[0-9A-Z]",
        ["FI"] = @"\d{8}",
        ["FR"] = @"[0-9A-Z]{2}\d{9}",
        ["HR"] = @"\d{11}",
        ["HU"] = @"\d{8}",
        ["IE"] = @"\d{7}[A-W][A-I]?|\d[A-Z+*]\d{5}[A-W]",
        ["IT"] = @"\d{11}",
        ["LT"] = @"\d{9}|\d{12}",
        ["LU"] = @"\d{8}",
        ["LV"] = @"\d{11}",
        ["MT"] = @"\d{8}",
        ["NL"] = @"\d{9}B\d{2}",
        ["PL"] = @"\d{10}",
        ["PT"] = @"\d{9}",
        ["RO"] = @"[1-9]\d{1,9}",
        ["SE"] = @"\d{10}01",
        ["SI"] = @"\d{8}",
        ["SK"] = @"\d{10}",
    }.ToDictionary(x => x.Key, x => new Regex("^(?:" + x.Value + ")$", RegexOptions.CultureInvariant),
                  StringComparer.OrdinalIgnoreCase);

    // ----------------------------------------------------------------- checksum IVA

    /// <summary>
    /// Il numero di partita IVA italiano e' valido? Undici cifre, il prefisso «IT» e' ammesso.
    /// L'algoritmo e' quello ufficiale dell'Agenzia delle Entrate: somma alterna con il 2.
    /// </summary>
    public static bool PartitaIvaItalianaValida(string piva)
    {
        // Null becomes empty, and only plain spaces are removed after trimming, so a number
        // written with dashes or dots fails the length test below.
        var s = (piva ?? "").Trim().Replace(" ", "");
        // The «IT» prefix is optional and matched in any case, so "it12345678903" and
        // "12345678903" give the same result.
        if (s.StartsWith("IT", StringComparison.OrdinalIgnoreCase)) s = s[2..];
        // Exactly eleven ASCII digits are required; this also makes the s[i] - '0' arithmetic
        // below always yield 0 to 9.
        if (s.Length != 11 || !s.All(char.IsAsciiDigit)) return false;

        // Worked example on 12345678903: the first ten digits add 1, 4, 3, 8, 5, 3, 7, 7, 9, 0 for
        // a sum of 47.
        var somma = 0;
        for (var i = 0; i < 10; i++)
        {
            var cifra = s[i] - '0';
            if (i % 2 == 0) somma += cifra;                 // posizioni dispari: valore com'e'
            else
            {
                // The doubled digit is at most 18, and subtracting 9 equals adding its two digits,
                // for example 8 doubles to 16 and counts 7.
                var d = cifra * 2;                          // posizioni pari: raddoppio...
                somma += d > 9 ? d - 9 : d;                 // ...e se sfora 9 si somma le cifre
            }
        }
        // The outer modulo maps a sum ending in 0 to check digit 0 rather than 10; for the sum 47
        // it gives (10 - 7) % 10 = 3, matching the last digit of 12345678903.
        var controllo = (10 - somma % 10) % 10;
        return controllo == s[10] - '0';
    }

    /// <summary>
    /// Il numero IVA e' della forma giusta per il paese indicato? Controlla il <b>formato</b>
    /// (prefisso compreso), non l'esistenza: per l'IVA italiana c'e' anche la cifra di controllo.
    /// </summary>
    public static bool PartitaIvaUeInForma(string paese, string piva)
    {
        // The country code is upper-cased here, and any code missing from the per-country table,
        // including non-EU ones, is reported as not well formed.
        var p = (paese ?? "").Trim().ToUpperInvariant();
        if (!FormaIvaUe.TryGetValue(p, out var forma)) return false;
        // Italy gets the full checksum rather than the pattern, so the Italian separator rules
        // apply there: only spaces are stripped, not dashes or dots.
        if (p == "IT") return PartitaIvaItalianaValida(piva);

        // Whitespace, dashes and dots are all removed and letters upper-cased, so "de 123.456-789"
        // becomes DE123456789 before the prefix is taken off.
        var s = new string((piva ?? "").Where(c => !char.IsWhiteSpace(c) && c != '-' && c != '.').ToArray())
                .ToUpperInvariant();
        // il prefisso di paese va tolto, ma «GR» si abbrevia «EL» sul VAT comunitario
        var prefisso = p == "GR" ? "EL" : p;
        // Removing the prefix is optional, so both DE123456789 and 123456789 match; for Greece
        // only EL is removed, and a leading GR is left in place and matched as part of the number.
        if (s.StartsWith(prefisso, StringComparison.Ordinal)) s = s[prefisso.Length..];
        return forma.IsMatch(s);
    }

    // ----------------------------------------------------------------- codice fiscale di persona

    // Tavole posizionali del carattere di controllo del codice fiscale di persona fisica:
    // le cifre e le lettere valgono diversamente a seconda che la posizione sia pari o dispari.
    private static readonly int[] DispariCifre = { 1, 0, 5, 7, 9, 13, 15, 17, 19, 21 };
    /// <summary>
    /// Indexed by c - 'A', so it needs one entry for each letter A to Z; the shorter table beside
    /// it is indexed by the digit value.
    /// </summary>
    private static readonly int[] DispariLettere =
        { 1, 0, 5, 7, 9, 13, 15, 17, 19, 21, 2, 4, 18, 20, 11, 3, 6, 8, 12, 14, 16, 10, 22, 25, 24, 23 };

    /// <summary>Il codice fiscale in maiuscolo e senza spazi.</summary>
    public static string CodiceFiscaleNormale(string cf) =>
        new string((cf ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();

    /// <summary>
    /// Il carattere di controllo che va messo al sedicesimo posto di un codice fiscale di
    /// persona fisica, calcolato sui primi quindici. <c>null</c> se i primi quindici non sono
    /// quindici caratteri alfanumerici.
    /// </summary>
    public static char? CarattereDiControlloCf(string primiQuindici)
    {
        // Normalizing again lets callers pass the fifteen characters with spaces or in lower case.
        var s = CodiceFiscaleNormale(primiQuindici);
        // After upper-casing, this test guarantees every character is 0-9 or A-Z, which keeps the
        // table indexes below in range.
        if (s.Length != 15 || !s.All(char.IsAsciiLetterOrDigit)) return null;

        var somma = 0;
        for (var i = 0; i < 15; i++)                       // posizione di stampa i+1
        {
            var c = s[i];
            // Even index i is an odd printed position and takes its value from the tables; odd
            // index i is an even printed position where a digit counts its face value and a letter
            // counts A=0 up to Z=25.
            somma += i % 2 == 0                            // posizione dispari di stampa
                ? (char.IsAsciiDigit(c) ? DispariCifre[c - '0'] : DispariLettere[c - 'A'])
                : (char.IsAsciiDigit(c) ? c - '0' : c - 'A');
        }
        // The sum is reduced modulo 26 onto a letter, for example a sum of 53 gives 53 % 26 = 1,
        // which is B.
        return (char)('A' + somma % 26);
    }

    /// <summary>
    /// Il codice fiscale e' valido? Accetta sia il CF di persona fisica (sedici caratteri,
    /// con carattere di controllo verificato) sia quello di un'azienda o un ente, che e' la
    /// partita IVA scritta negli undici caratteri del CF.
    /// </summary>
    public static bool CodiceFiscaleValido(string cf)
    {
        var s = CodiceFiscaleNormale(cf);
        // An eleven-character code must be all digits and pass the Italian VAT checksum, the same
        // number written as a company's fiscal code.
        if (s.Length == 11) return s.All(char.IsAsciiDigit) && PartitaIvaItalianaValida(s);
        // The sixteenth character must be a letter, and it is compared with the one recomputed
        // from the first fifteen; any other length is rejected.
        if (s.Length == 16 && s.All(char.IsAsciiLetterOrDigit) && char.IsAsciiLetter(s[15]))
            return CarattereDiControlloCf(s[..15]) == s[15];
        return false;
    }

    // ----------------------------------------------------------------- controlli di struttura

    /// <summary>Controlla i dati propri. Niente fattura senza dati propri verificabili.</summary>
    public static void Controlla(DatiAzienda a)
    {
        // The fields are checked in this order and the first missing one throws, so only one field
        // is named per failed attempt.
        Chiedi(a.Denominazione, "denominazione");
        Chiedi(a.Indirizzo, "indirizzo");
        Chiedi(a.Cap, "CAP");
        Chiedi(a.Comune, "comune");
        Chiedi(a.Nazione, "nazione");
        // A null regime is looked up as the empty key, so it fails with a message that lists the
        // accepted keys.
        if (!DatiAzienda.RegimiFiscali.ContainsKey(a.RegimeFiscale ?? ""))
            throw new DatiNonValidiException($"Regime fiscale «{a.RegimeFiscale}» non riconosciuto. Ammessi: {string.Join(", ", DatiAzienda.RegimiFiscali.Keys)}.");

        // Nazione is already known to be non-blank from Chiedi above; the Italian-only rules
        // follow only when it is exactly IT in any case.
        if (a.Nazione.Equals("IT", StringComparison.OrdinalIgnoreCase))
        {
            if (!PartitaIvaItalianaValida(a.PartitaIva))
                throw new DatiNonValidiException($"Partita IVA «{a.PartitaIva}» non valida: la cifra di controllo non torna.");
            if (!CodiceFiscaleValido(a.CodiceFiscale))
                throw new DatiNonValidiException($"Codice fiscale «{a.CodiceFiscale}» non valido.");
            // Chiedi has already ruled out a null or blank CAP, so here it must be exactly five
            // ASCII digits.
            if (a.Cap.Length != 5 || !a.Cap.All(char.IsAsciiDigit))
                throw new DatiNonValidiException($"CAP «{a.Cap}» non valido: cinque cifre.");
            // Only the length of the province is enforced, so any two characters pass.
            if ((a.Provincia ?? "").Length != 2) throw new DatiNonValidiException("La provincia è di due lettere (per esempio VI).");
        }
    }

    /// <summary>
    /// Controlla i dati del cliente per un documento: denominazione o nome e cognome,
    /// indirizzo, comune, nazione, e l'identificativo fiscale — partita IVA per l'azienda,
    /// codice fiscale per il privato italiano. Per il cliente italiano anche CAP, provincia
    /// e codice destinatario SDI o PEC per l'azienda.
    /// </summary>
    public static void Controlla(DatiCliente c)
    {
        if (string.IsNullOrWhiteSpace(c.Denominazione))
            throw new DatiNonValidiException("Dati cliente: manca la denominazione (o nome e cognome).");
        if (string.IsNullOrWhiteSpace(c.Indirizzo) || string.IsNullOrWhiteSpace(c.Comune))
            throw new DatiNonValidiException("Dati cliente: manca l'indirizzo.");
        // The country must be a two-character code once trimmed; every later test compares the
        // trimmed value.
        if (string.IsNullOrWhiteSpace(c.Nazione) || c.Nazione.Trim().Length != 2)
            throw new DatiNonValidiException("Dati cliente: la nazione è il codice di due lettere (IT, DE, FR…).");
        var italiano = c.Nazione.Trim().Equals("IT", StringComparison.OrdinalIgnoreCase);

        if (c.Azienda)
        {
            if (string.IsNullOrWhiteSpace(c.PartitaIva))
                throw new DatiNonValidiException("Un cliente azienda deve avere la partita IVA.");
            // An Italian company must pass the full VAT checksum, not only the format.
            if (italiano && !PartitaIvaItalianaValida(c.PartitaIva))
                throw new DatiNonValidiException($"Partita IVA «{c.PartitaIva}» non valida: la cifra di controllo non torna.");
            // Other EU companies need a number in their country's format; companies outside the EU
            // only need a non-blank VAT field.
            if (!italiano && PaesiUe.Contains(c.Nazione.Trim()) && !PartitaIvaUeInForma(c.Nazione, c.PartitaIva))
                throw new DatiNonValidiException($"Il numero IVA «{c.PartitaIva}» non è nella forma di {c.Nazione.Trim().ToUpperInvariant()}: " +
                                                  "controllalo (per esempio DE123456789 per la Germania).");
        }
        else
        {
            // Only Italian private customers must carry a fiscal code; foreign private customers
            // pass with no tax identifier.
            if (italiano && string.IsNullOrWhiteSpace(c.CodiceFiscale))
                throw new DatiNonValidiException("Un cliente privato italiano deve avere il codice fiscale.");
            if (italiano && !CodiceFiscaleValido(c.CodiceFiscale))
                throw new DatiNonValidiException("Controlla il codice fiscale: un carattere non torna. Sono sedici fra lettere e cifre, come sulla tessera sanitaria.");
        }

        if (italiano)
        {
            // For Italian customers the CAP must be five ASCII digits and the province two
            // characters, whether the customer is a company or private.
            if ((c.Cap ?? "").Length != 5 || !c.Cap.All(char.IsAsciiDigit))
                throw new DatiNonValidiException($"CAP «{c.Cap}» non valido: cinque cifre.");
            if ((c.Provincia ?? "").Length != 2) throw new DatiNonValidiException("La provincia è di due lettere.");

            var sdi = (c.CodiceDestinatario ?? "").Trim();
            // The recipient code may be blank, but if given it must be exactly seven characters
            // once trimmed.
            if (sdi.Length > 0 && sdi.Length != 7)
                throw new DatiNonValidiException("Il codice destinatario SDI è di sette caratteri.");
            // An Italian company needs the recipient code or a PEC address, while an Italian
            // private customer may have neither and later gets the conventional code from
            // CodiceDestinatarioDa.
            if (c.Azienda && sdi.Length == 0 && string.IsNullOrWhiteSpace(c.Pec))
                throw new DatiNonValidiException("Per un cliente italiano serve il codice destinatario SDI oppure la PEC: senza, la fattura non arriva.");
        }
    }

    /// <summary>Gli stessi controlli di <see cref="Controlla(DatiCliente)"/>.</summary>
    public static void ControllaPerIlPortale(DatiCliente c)
    {
        // It delegates without extra checks, so portal input and document input are held to one
        // set of rules.
        Controlla(c);
    }

    // ----------------------------------------------------------------- identita' contrattuale

    /// <summary>
    /// L'identità del cliente ai fini contrattuali: per l'azienda la chiave della partita IVA,
    /// per il privato italiano il codice fiscale, per il privato estero l'impronta dei suoi dati.
    /// </summary>
    public static (string Paese, string Chiave) IdentitaContrattuale(DatiCliente c)
    {
        if (c.Azienda) return PartiteIva.Chiave(c);
        var paese = c.Nazione.Trim().ToUpperInvariant();
        // The Italian key is the fiscal code trimmed and upper-cased, but inner spaces are kept
        // because CodiceFiscaleNormale is not used; abroad it is a SHA-256 over the canonical JSON
        // with the VAT number, recipient code and PEC set to null, so changing those leaves the
        // key the same while changing the name or address changes it.
        var forma = paese == "IT"
            ? (c.CodiceFiscale ?? "").Trim().ToUpperInvariant()
            : TestiLegali.Sha256(Json(c with { PartitaIva = null, CodiceDestinatario = null, Pec = null }));
        // Every private key carries the PRIVATO: prefix, for example ("IT", "PRIVATO:" plus the
        // fiscal code).
        return (paese, "PRIVATO:" + forma);
    }

    /// <summary>Il codice destinatario SDI così come lo si scrive sul documento: sette caratteri.</summary>
    public static string CodiceDestinatarioDa(DatiCliente c)
    {
        var cd = (c.CodiceDestinatario ?? "").Trim();
        // A seven-character code is kept and upper-cased, for example abc1234 becomes ABC1234; any
        // other length, blank included, gives 0000000 for an Italian customer and XXXXXXX
        // otherwise.
        if (cd.Length == 7) return cd.ToUpperInvariant();
        // il convenzionale del privato e di chi invia dall'estero
        return c.Nazione.Trim().Equals("IT", StringComparison.OrdinalIgnoreCase) ? "0000000" : "XXXXXXX";
    }

    // ----------------------------------------------------------------- json di stampa

    /// <summary>JSON canonico dei dati, per i campi <c>*Json</c> del documento.</summary>
    public static string Json(object dati) => JsonSerializer.Serialize(dati, Zalvoro.V2.Core.JsonOpts.Default);

    /// <summary>Il dato dal JSON del documento, tollerando la colonna vuota.</summary>
    public static T? Da<T>(string json) where T : class =>
        string.IsNullOrWhiteSpace(json) ? null : JsonSerializer.Deserialize<T>(json, Zalvoro.V2.Core.JsonOpts.Default);

    /// <summary>Il campo dei dati azienda è obbligatorio.</summary>
    internal static void Chiedi(string valore, string campo)
    {
        // A null, empty or whitespace value throws, and the message names the field.
        if (string.IsNullOrWhiteSpace(valore))
            throw new DatiNonValidiException("Dati azienda: manca «" + campo + "». Una fattura non si emette a metà.");
    }
}
