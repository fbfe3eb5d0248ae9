/*
 * Builds the FatturaPA XML for a one-line invoice. The summary, line detail and general-document
 * elements are built first and then nested into a header (transmission, supplier, customer) and a
 * body (general data, goods and services, payment). Helpers put values into the shape the format
 * wants: N gives invariant two-decimal amounts, SoloCodice strips country prefixes from tax
 * numbers, Sede and CapValido build addresses, and Causali truncates notes. Progressivo derives
 * the five-character transmission number from year and number. NomeFile reuses it with the
 * supplier's country and code, so the file name and ProgressivoInvio always agree.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Zalvoro.V2.Commerce;

/// <summary>
/// Genera la fattura elettronica in formato <b>FatturaPA</b> (FPR12), il tracciato che
/// transita dal Sistema di Interscambio.
/// </summary>
public static class FatturaXml
{
    private const string Ns = "http://ivaservizi.agenziaentrate.gov.it/docs/xsd/fatture/v1.2";
    private const string Versione = "FPR12";

    /// <summary>I decimali vanno in formato XML Schema: punto, e lo stesso per tutti.</summary>
    private static string N(decimal d) => d.ToString("0.00", CultureInfo.InvariantCulture);

    public static string Genera(Fattura f)
    {
        XNamespace ns = Ns;
        var az = f.Azienda;
        var cl = f.Cliente;

        // The Add calls set the child order: rate, optional Natura, taxable amount, tax, then
        // optional legal reference. Natura is written only when given, so a zero rate with no
        // Natura produces no Natura element.
        var riepilogo = new XElement("DatiRiepilogo",
            new XElement("AliquotaIVA", N(f.Aliquota)));
        if (!string.IsNullOrEmpty(f.Natura)) riepilogo.Add(new XElement("Natura", f.Natura));
        riepilogo.Add(new XElement("ImponibileImporto", N(f.Imponibile)));
        riepilogo.Add(new XElement("Imposta", N(f.Imposta)));
        if (!string.IsNullOrEmpty(f.RiferimentoNormativo))
            riepilogo.Add(new XElement("RiferimentoNormativo", f.RiferimentoNormativo));

        // The line has quantity 1, and its unit and total price both equal Imponibile, so the line
        // agrees with the summary's taxable amount.
        var linea = new XElement("DettaglioLinee",
            new XElement("NumeroLinea", 1),
            new XElement("Descrizione", f.Descrizione),
            new XElement("Quantita", "1.00"),
            new XElement("PrezzoUnitario", N(f.Imponibile)),
            new XElement("PrezzoTotale", N(f.Imponibile)),
            new XElement("AliquotaIVA", N(f.Aliquota)));
        if (!string.IsNullOrEmpty(f.Natura)) linea.Add(new XElement("Natura", f.Natura));

        // Each non-empty annotation or note becomes a Causale after ImportoTotaleDocumento, with
        // the annotation first.
        var documento = new XElement("DatiGeneraliDocumento",
            new XElement("TipoDocumento", "TD01"),
            new XElement("Divisa", "EUR"),
            new XElement("Data", f.Data.ToString("yyyy-MM-dd")),
            new XElement("Numero", f.NumeroDocumento),
            new XElement("ImportoTotaleDocumento", N(f.Totale)));
        foreach (var c in Causali(f))
            documento.Add(new XElement("Causale", c));

        // Only the root is in the namespace, bound to prefix p, and the children are created
        // without a namespace, so they serialize unprefixed. Null children are dropped by
        // XElement, which is how every optional element here is skipped. PECDestinatario is added
        // only when the customer has a PEC and the destination code is "0000000". IscrizioneREA
        // uses the province in upper case, or empty text when it is null. Payment falls due on the
        // invoice date for the full total, and spaces are removed from the IBAN.
        var root =
            new XElement(ns + "FatturaElettronica",
                new XAttribute(XNamespace.Xmlns + "p", Ns),
                new XAttribute("versione", Versione),
            new XElement("FatturaElettronicaHeader",
                new XElement("DatiTrasmissione",
                    new XElement("IdTrasmittente",
                        new XElement("IdPaese", az.Nazione.ToUpperInvariant()),
                        new XElement("IdCodice", SoloCodice(az.PartitaIva))),
                    new XElement("ProgressivoInvio", Progressivo(f)),
                    new XElement("FormatoTrasmissione", Versione),
                    new XElement("CodiceDestinatario", Anagrafiche.CodiceDestinatarioDa(cl)),
                    !string.IsNullOrEmpty(cl.Pec) && Anagrafiche.CodiceDestinatarioDa(cl) == "0000000"
                        ? new XElement("PECDestinatario", cl.Pec) : null),
                new XElement("CedentePrestatore",
                    new XElement("DatiAnagrafici",
                        new XElement("IdFiscaleIVA",
                            new XElement("IdPaese", az.Nazione.ToUpperInvariant()),
                            new XElement("IdCodice", SoloCodice(az.PartitaIva))),
                        !string.IsNullOrEmpty(az.CodiceFiscale)
                            ? new XElement("CodiceFiscale", az.CodiceFiscale.ToUpperInvariant()) : null,
                        new XElement("Anagrafica", new XElement("Denominazione", az.Denominazione)),
                        new XElement("RegimeFiscale", az.RegimeFiscale)),
                    Sede(az.Indirizzo, az.Cap, az.Comune, az.Provincia, az.Nazione),
                    !string.IsNullOrEmpty(az.Rea)
                        ? new XElement("IscrizioneREA",
                            new XElement("Ufficio", (az.Provincia ?? "").ToUpperInvariant()),
                            new XElement("NumeroREA", az.Rea),
                            new XElement("StatoLiquidazione", "LN"))
                        : null,
                    (!string.IsNullOrEmpty(az.Telefono) || !string.IsNullOrEmpty(az.Pec))
                        ? new XElement("Contatti",
                            !string.IsNullOrEmpty(az.Telefono) ? new XElement("Telefono", az.Telefono) : null,
                            !string.IsNullOrEmpty(az.Pec) ? new XElement("Email", az.Pec) : null)
                        : null),
                new XElement("CessionarioCommittente",
                    new XElement("DatiAnagrafici",
                        !string.IsNullOrEmpty(cl.PartitaIva)
                            ? new XElement("IdFiscaleIVA",
                                new XElement("IdPaese", cl.Nazione.ToUpperInvariant()),
                                new XElement("IdCodice", SoloCodice(cl.PartitaIva)))
                            : null,
                        !string.IsNullOrEmpty(cl.CodiceFiscale)
                            ? new XElement("CodiceFiscale", cl.CodiceFiscale.ToUpperInvariant()) : null,
                        new XElement("Anagrafica", new XElement("Denominazione", cl.Denominazione))),
                    Sede(cl.Indirizzo, cl.Cap, cl.Comune, cl.Provincia, cl.Nazione))),
            new XElement("FatturaElettronicaBody",
                new XElement("DatiGenerali", documento),
                new XElement("DatiBeniServizi", linea, riepilogo),
                new XElement("DatiPagamento",
                    new XElement("CondizioniPagamento", "TP02"),
                    new XElement("DettaglioPagamento",
                        new XElement("ModalitaPagamento", "MP08"),
                        new XElement("DataScadenzaPagamento", f.Data.ToString("yyyy-MM-dd")),
                        new XElement("ImportoPagamento", N(f.Totale)),
                        !string.IsNullOrEmpty(az.Iban) ? new XElement("IBAN", az.Iban.Replace(" ", "")) : null))));

        // XDocument.ToString leaves out the declaration, so it is written separately and joined
        // with a newline. The string is not encoded here, so UTF-8 holds only if the caller writes
        // it as UTF-8.
        var doc = new XDocument(new XDeclaration("1.0", "UTF-8", null), root);
        return doc.Declaration?.ToString() + Environment.NewLine + doc.ToString();
    }

    /// <summary>
    /// <c>&lt;Causale&gt;</c> è a 200 caratteri: i testi più lunghi si troncano con i puntini.
    /// </summary>
    private static IEnumerable<string> Causali(Fattura f)
    {
        if (!string.IsNullOrEmpty(f.Annotazione))
            yield return Taglia(f.Annotazione);
        if (!string.IsNullOrEmpty(f.Note))
            yield return Taglia(f.Note);
    }

    /// <summary>
    /// Truncation keeps the first 197 characters and adds "...", so a 250-character note becomes
    /// exactly 200 characters.
    /// </summary>
    private static string Taglia(string s) =>
        s.Length <= 200 ? s : s.Substring(0, 197) + "...";

    /// <summary>
    /// La sede come lo schema la vuole: <c>&lt;Provincia&gt;</c> solo per l'Italia e solo se
    /// di 2 caratteri.
    /// </summary>
    private static XElement Sede(string indirizzo, string cap, string comune, string provincia, string nazione)
    {
        // Children follow the order address, CAP, city, optional province, country. Provincia is
        // kept only for a two-character Italian value, so "MI" stays while "Milano" is dropped.
        var sede = new XElement("Sede",
            new XElement("Indirizzo", indirizzo),
            new XElement("CAP", CapValido(cap, nazione)),
            new XElement("Comune", comune));
        if (nazione.Equals("IT", StringComparison.OrdinalIgnoreCase)
            && provincia is { Length: 2 })
            sede.Add(new XElement("Provincia", provincia.ToUpperInvariant()));
        sede.Add(new XElement("Nazione", nazione.ToUpperInvariant()));
        return sede;
    }

    /// <summary>
    /// Per l'Italia il CAP così com'è; per l'estero cinque cifre, altrimenti <c>"00000"</c>.
    /// </summary>
    private static string CapValido(string cap, string nazione)
    {
        // An Italian CAP is returned trimmed as it stands, even when empty. A foreign "75001" is
        // kept, while "SW1A 1AA" becomes "00000".
        var c = (cap ?? "").Trim();
        if (nazione.Equals("IT", StringComparison.OrdinalIgnoreCase)) return c;
        return c.Length == 5 && c.All(char.IsAsciiDigit) ? c : "00000";
    }

    /// <summary>
    /// Nel tracciato <c>IdCodice</c> è il solo numero, senza il Paese: quello va in
    /// <c>IdPaese</c>. Un eventuale prefisso di due lettere si toglie.
    /// </summary>
    private static string SoloCodice(string codice)
    {
        // The code is normalized before the prefix check, so "it 123 456" becomes "IT123456" and
        // then "123456". A value of two characters or fewer is kept even if both are letters.
        var c = (codice ?? "").Trim().Replace(" ", "").ToUpperInvariant();
        return c.Length > 2 && char.IsAsciiLetter(c[0]) && char.IsAsciiLetter(c[1])
            ? c.Substring(2)
            : c;
    }

    /// <summary>
    /// Il progressivo d'invio, univoco per trasmittente: anno e numero fattura in base 36
    /// (0-9 poi A-Z), su 5 caratteri.
    /// </summary>
    public static string Progressivo(Fattura f)
    {
        // The last two digits of the year take the positions above five decimal digits. For a year
        // ending in 25 and Numero 42, valore is 2,500,042, which becomes "1HL1M" in base 36.
        int valore = (f.Anno % 100) * 100_000 + f.Numero;

        const string Cifre = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        string b = "";
        // Each step takes the lowest base-36 digit and prepends it, so the digits come out most
        // significant first. A value of zero skips the loop and leaves b empty.
        for (; valore > 0; valore /= 36) b = Cifre[valore % 36] + b;

        string p = b.PadLeft(5, '0');
        // Padding brings short results up to five characters, so zero gives "00000", and the slice
        // keeps only the last five characters of a longer result.
        return p[(p.Length - 5)..];
    }

    /// <summary>Il nome del file: <c>Paese + codice_progressivo.xml</c>.</summary>
    public static string NomeFile(Fattura f) =>
        $"{f.Azienda.Nazione.ToUpperInvariant()}{SoloCodice(f.Azienda.PartitaIva)}_{Progressivo(f)}.xml";
}
