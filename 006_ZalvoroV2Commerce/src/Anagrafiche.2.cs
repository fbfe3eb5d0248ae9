using System.Text.RegularExpressions;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Commerce;

/// <summary>
/// I dati dell'azienda che emette la fattura: il venditore sulla copia cartacea e sul
/// file XML <c>&lt;CedentePrestatore&gt;</c>, con la lista dei regimi presa dal decreto.
/// </summary>
public sealed record DatiAzienda(
    string Denominazione, string PartitaIva, string CodiceFiscale,
    string Indirizzo, string Cap, string Comune, string Provincia, string Nazione,
    /// <summary>RF01 ordinario, RF18 per esempio altro regime, RF19 forfetario, RF02 minimi: codice del
    /// decreto del Mef, di sole maiuscole.</summary>
    string RegimeFiscale,
    string Pec = null, string Telefono = null,
    /// <summary>Il conto su cui ricevere i pagamenti.</summary>
    string Iban = null, string Rea = null)
{
    /// <summary>I codici del regime fiscale del decreto del Mef.</summary>
    public static readonly IReadOnlyDictionary<string, string> RegimiFiscali = new Dictionary<string, string>
    {
        ["RF01"] = "ordinario", ["RF02"] = "contribuenti minimi", ["RF04"] = "agricoltura e attività connesse",
        ["RF05"] = "vendita sali e tabacchi", ["RF11"] = "agenzie viaggi e turismo",
        ["RF16"] = "IVA per cassa P.A.", ["RF17"] = "IVA per cassa", ["RF18"] = "altro", ["RF19"] = "regime forfettario",
    };
}

/// <summary>
/// Il cliente a cui si fattura: da registrare una volta, riusabile.
/// </summary>
public sealed record DatiCliente(
    /// <summary>Persona giuridica (Azienda = true) o privato.</summary>
    bool Azienda,
    /// <summary>Denominazione per l'azienda, NomeCognome per il privato.</summary>
    string Denominazione,
    /// <summary>Obbligatoria per l'azienda.</summary>
    string PartitaIva, string CodiceFiscale,
    string Indirizzo, string Cap, string Comune, string Provincia, string Nazione,
    /// <summary>Codice destinatario SDI di sette caratteri; per gli esteri il segnaposto <c>XXXXXXX</c>.</summary>
    string CodiceDestinatario = null, string Pec = null);

/// <summary>Un'anagrafica non utilizzabile: controllate prima di mandarla in stampa.</summary>
public sealed class DatiNonValidiException : Exception
{
    public DatiNonValidiException(string message) : base(message) { }
}

/// <summary>
/// I controlli sui dati di cui hanno bisogno Fatture, Contratti e Firme: il codice fiscale, la
/// partita IVA italiana con la cifra di controllo e la forma dei numeri IVA dell'Unione. Tenuti insieme
/// perché fatturazione, contratti e portale vogliono la stessa idea di cliente.
/// </summary>
public static class Anagrafiche
{
    /// <summary>I paesi dell'Unione di cui si controlla la forma del numero IVA.</summary>
    public static readonly IReadOnlySet<string> PaesiUe = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "IT", "AT", "BE", "BG", "CY", "CZ", "DE", "DK", "EE", "ES", "FI", "FR", "GR", "HR",
        "HU", "IE", "LT", "LU", "LV", "MT", "NL", "PL", "PT", "RO", "SE", "SI", "SK",
    };

    /// <summary>
    /// La forma del numero IVA di ogni paese dell'Unione, senza il prefisso del paese. La cifra di
    /// controllo dei singoli paesi non si verifica: basta la forma.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, Regex> FormaIvaUe = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["AT"] = @"U\d{8}", ["BE"] = @"[01]\d{9}", ["BG"] = @"\d{9,10}", ["CY"] = @"\d{8}[A-Z]", ["CZ"] = @"\d{8,10}",
        ["DE"] = @"\d{9}", ["DK"] = @"\d{8}", ["EE"] = @"\d{9}", ["GR"] = @"\d{9}", ["ES"] = @"[0-9A-Z]\d{7}[0-9A-Z]",
        ["FI"] = @"\d{8}", ["FR"] = @"[0-9A-Z]{2}\d{9}", ["HR"] = @"\d{11}", ["HU"] = @"\d{8}",
        ["IE"] = @"\d{7}[A-W][A-I]?|\d[A-Z+*]\d{5}[A-W]", ["IT"] = @"\d{11}", ["LT"] = @"\d{9}|\d{12}", ["LU"] = @"\d{8}",
        ["LV"] = @"\d{11}", ["MT"] = @"\d{8}", ["NL"] = @"\d{9}B\d{2}", ["PL"] = @"\d{10}", ["PT"] = @"\d{9}",
        ["RO"] = @"[1-9]\d{1,9}", ["SE"] = @"\d{10}01", ["SI"] = @"\d{8}", ["SK"] = @"\d{10}",
    }.ToDictionary(x => x.Key, x => new Regex("^(?:" + x.Value + ")$", RegexOptions.CultureInvariant), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Controlla la partita IVA italiana: undici cifre, con o senza il prefisso IT, e la cifra di
    /// controllo che torna.
    /// </summary>
    public static bool PartitaIvaItalianaValida(string piva)
    {
        var p = (piva ?? "").Trim().Replace(" ", "");
        if (p.StartsWith("IT", StringComparison.OrdinalIgnoreCase)) p = p[2..];
        if (p.Length != 11 || !p.All(char.IsAsciiDigit)) return false;
        int somma = 0;
        for (int i = 0; i < 10; i++)
        {
            int d = p[i] - '0';
            if (i % 2 == 0) somma += d; else { int t = d * 2; somma += t > 9 ? t - 9 : t; }
        }
        return (10 - somma % 10) % 10 == p[10] - '0';
    }

    /// <summary>La partita IVA di un paese UE nella sua forma, su quel paese.</summary>
    public static bool PartitaIvaUeInForma(string paese, string piva)
    {
        var nazione = (paese ?? "").Trim().ToUpperInvariant();
        if (!FormaIvaUe.TryGetValue(nazione, out var forma)) return false;
        if (nazione == "IT") return PartitaIvaItalianaValida(piva);
        var p = new string((piva ?? "").Where(c => !char.IsWhiteSpace(c) && c != '-' && c != '.').ToArray()).ToUpperInvariant();
        var prefisso = nazione == "GR" ? "EL" : nazione; // in Grecia il prefisso è EL, non GR
        if (p.StartsWith(prefisso, StringComparison.Ordinal)) p = p[prefisso.Length..];
        return forma.IsMatch(p);
    }

    /// <summary>
    /// Il codice fiscale: undici cifre per l'azienda, sedici caratteri alfanumerici per le persone,
    /// senza guardare il carattere di controllo finale.
    /// </summary>
    public static bool CodiceFiscaleValido(string cf)
    {
        var c = (cf ?? "").Trim().ToUpperInvariant();
        if (c.Length == 11) return c.All(char.IsAsciiDigit);
        if (c.Length == 16) return c.All(char.IsAsciiLetterOrDigit);
        return false;
    }

    /// <summary>
    /// I dati dell'azienda quando diventano una fattura: sul venditore di un documento italiano
    /// servono tutti, tra questi il regime fiscale.
    /// </summary>
    public static void Controlla(DatiAzienda a)
    {
        Richiedi(a.Denominazione, "denominazione"); Richiedi(a.Indirizzo, "indirizzo"); Richiedi(a.Cap, "CAP");
        Richiedi(a.Comune, "comune"); Richiedi(a.Nazione, "nazione");
        if (!DatiAzienda.RegimiFiscali.ContainsKey(a.RegimeFiscale ?? ""))
            throw new DatiNonValidiException($"Regime fiscale «{a.RegimeFiscale}» non riconosciuto. Ammessi: {string.Join(", ", DatiAzienda.RegimiFiscali.Keys)}.");
        if (a.Nazione.Equals("IT", StringComparison.OrdinalIgnoreCase))
        {
            if (!PartitaIvaItalianaValida(a.PartitaIva)) throw new DatiNonValidiException($"Partita IVA «{a.PartitaIva}» non valida: la cifra di controllo non torna.");
            if (!CodiceFiscaleValido(a.CodiceFiscale)) throw new DatiNonValidiException($"Codice fiscale «{a.CodiceFiscale}» non valido.");
            if (a.Cap.Length != 5 || !a.Cap.All(char.IsAsciiDigit)) throw new DatiNonValidiException($"CAP «{a.Cap}» non valido: cinque cifre.");
            if ((a.Provincia ?? "").Length != 2) throw new DatiNonValidiException("La provincia è di due lettere (per esempio VI).");
        }
    }

    /// <summary>
    /// Cliente pronto alla fattura: controlli obbligatori per intestazione e indirizzo, poi quelli che
    /// dipendono dal paese. Partita IVA solo dove ce n'è una da controllare.
    /// </summary>
    public static void Controlla(DatiCliente c)
    {
        if (string.IsNullOrWhiteSpace(c.Denominazione)) throw new DatiNonValidiException("Dati cliente: manca la denominazione (o nome e cognome).");
        if (string.IsNullOrWhiteSpace(c.Indirizzo) || string.IsNullOrWhiteSpace(c.Comune)) throw new DatiNonValidiException("Dati cliente: manca l'indirizzo.");
        if (string.IsNullOrWhiteSpace(c.Nazione) || c.Nazione.Trim().Length != 2)
            throw new DatiNonValidiException("Dati cliente: la nazione è il codice di due lettere (IT, DE, FR…).");
        bool italiano = c.Nazione.Trim().Equals("IT", StringComparison.OrdinalIgnoreCase);
        if (c.Azienda)
        {
            if (string.IsNullOrWhiteSpace(c.PartitaIva)) throw new DatiNonValidiException("Un cliente azienda deve avere la partita IVA.");
            if (italiano && !PartitaIvaItalianaValida(c.PartitaIva))
                throw new DatiNonValidiException($"Partita IVA «{c.PartitaIva}» non valida: la cifra di controllo non torna.");
            if (!italiano && PaesiUe.Contains(c.Nazione.Trim()) && !PartitaIvaUeInForma(c.Nazione, c.PartitaIva))
                throw new DatiNonValidiException($"Il numero IVA «{c.PartitaIva}» non è nella forma di {c.Nazione.Trim().ToUpperInvariant()}: " +
                    $"controllalo (per esempio DE123456789 per la Germania).");
        }
        else if (italiano && !CodiceFiscaleValido(c.CodiceFiscale)) throw new DatiNonValidiException("Un cliente privato italiano deve avere il codice fiscale.");
        if (italiano)
        {
            if ((c.Cap ?? "").Length != 5 || !c.Cap.All(char.IsAsciiDigit)) throw new DatiNonValidiException($"CAP «{c.Cap}» non valido: cinque cifre.");
            if ((c.Provincia ?? "").Length != 2) throw new DatiNonValidiException("La provincia è di due lettere.");
            var sdi = (c.CodiceDestinatario ?? "").Trim();
            if (sdi.Length > 0 && sdi.Length != 7) throw new DatiNonValidiException("Il codice destinatario SDI è di sette caratteri.");
            if (c.Azienda && sdi.Length == 0 && string.IsNullOrWhiteSpace(c.Pec))
                throw new DatiNonValidiException("Per un cliente italiano serve il codice destinatario SDI oppure la PEC: senza, la fattura non arriva.");
        }
    }

    /// <summary>Cliente che il portale può invitare a firmare: gli stessi controlli della fattura.</summary>
    public static void ControllaPerIlPortale(DatiCliente c)
    {
        Controlla(c);
    }

    /// <summary>
    /// L'identità contrattuale del cliente: aziende su partita IVA, privati italiani sul codice fiscale
    /// e privati esteri sull'impronta dell'anagrafica.
    /// </summary>
    public static (string Nazione, string Chiave) IdentitaContrattuale(DatiCliente c)
    {
        if (c.Azienda) return PartiteIva.Chiave(c);
        var nazione = c.Nazione.Trim().ToUpperInvariant();
        var identita = nazione == "IT"
            ? (c.CodiceFiscale ?? "").Trim().ToUpperInvariant()
            : TestiLegali.Sha256(Json(c with { PartitaIva = null, CodiceDestinatario = null, Pec = null }));
        return (nazione, "PRIVATO:" + identita);
    }

    /// <summary>
    /// Il codice destinatario del file elettronico: quello del cliente se c'è, altrimenti il
    /// segnaposto previsto dallo SdI, diverso per l'Italia e per l'estero.
    /// </summary>
    public static string CodiceDestinatarioDa(DatiCliente c)
    {
        var sdi = (c.CodiceDestinatario ?? "").Trim();
        if (sdi.Length == 7) return sdi.ToUpperInvariant();
        return c.Nazione.Trim().Equals("IT", StringComparison.OrdinalIgnoreCase) ? "0000000" : "XXXXXXX"; // segnaposti del tracciato
    }

    internal static void Richiedi(string valore, string campo)
    {
        if (string.IsNullOrWhiteSpace(valore)) throw new DatiNonValidiException($"Dati azienda: manca «{campo}». Una fattura non si emette a metà.");
    }

    public static string Json(object dati) => Zalvoro.V2.Core.JsonOpts.Default is var o
        ? System.Text.Json.JsonSerializer.Serialize(dati, o) : "";
    public static T? Da<T>(string json) where T : class =>
        string.IsNullOrWhiteSpace(json) ? null : System.Text.Json.JsonSerializer.Deserialize<T>(json, Zalvoro.V2.Core.JsonOpts.Default);
}
