/*
 * Builds a FatturaPA v1.2 invoice as an XML string. Each invoice has one detail line and one VAT
 * summary, and is paid in full by card. Genera first builds the VAT summary, the detail line and
 * the general document data as separate elements, then nests them under the header and body
 * together with the two parties. It uses Sede, SoloCodice and Progressivo to build the parties and
 * the header, and Causali to supply the optional reasons. Optional elements are written as null
 * content, which LINQ to XML skips, so absent data leaves no empty tag. NomeFile reuses SoloCodice
 * and Progressivo, so for the same Fattura the file name matches IdTrasmittente and
 * ProgressivoInvio.
 */
namespace Zalvoro.V2.Commerce;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

/// <summary>
/// Genera la fattura elettronica nel formato FatturaPA (trasmissione FPR12,
/// schema v1.2).
///
/// E un file XML con nome standard
///     {NazioneEmittente}{IdCodice}_{Progressivo}.xml
/// nel quale ogni campo ha un formato preciso, un valore ammesso e una
/// cardinalita.
///
/// Genera una fattura TD01 con una sola riga, pagata con carta.
/// </summary>
public static class FatturaXml
{
    /// <summary>
    /// Only the root element is created in this namespace. Every child uses a plain name, so
    /// children carry no namespace. With the xmlns:p declaration, the root is serialized with the p
    /// prefix.
    /// </summary>
    private const string Ns = "http://ivaservizi.agenziaentrate.gov.it/docs/xsd/fatture/v1.2";
    /// <summary>
    /// The same value goes into the root's versione attribute and into FormatoTrasmissione.
    /// </summary>
    private const string Versione = "FPR12";

    /// <summary>
    /// Formats with invariant culture: always a dot and exactly two decimals, with no thousands
    /// separator. For example, 1234.5m becomes "1234.50".
    /// </summary>
    private static string N(decimal d) => d.ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>XML conforme a FatturaPA v1.2.</summary>
    public static string Genera(Fattura f)
    {
        // Converts the namespace string once, so the root name can be built as ns +
        // "FatturaElettronica".
        XNamespace ns = Ns;
        var a = f.Azienda;
        var c = f.Cliente;

        // ------------------------------------------------------------------
        // Riepilogo IVA: aliquota, natura, imponibile, imposta e
        // riferimento normativo.
        // ------------------------------------------------------------------
        var riepilogo = new XElement("DatiRiepilogo", new XElement("AliquotaIVA", N(f.Aliquota)));

        // Adding children in sequence keeps the order the schema expects: AliquotaIVA, Natura,
        // ImponibileImporto, Imposta, RiferimentoNormativo. Natura appears only when it has a
        // value.
        if (!string.IsNullOrEmpty(f.Natura))
        {
            riepilogo.Add(new XElement("Natura", f.Natura));
        }

        // The taxable amount and the tax are written as given. Nothing here checks that Imposta
        // matches Imponibile times Aliquota.
        riepilogo.Add(new XElement("ImponibileImporto", N(f.Imponibile)));
        riepilogo.Add(new XElement("Imposta", N(f.Imposta)));

        if (!string.IsNullOrEmpty(f.RiferimentoNormativo))
        {
            riepilogo.Add(new XElement("RiferimentoNormativo", f.RiferimentoNormativo));
        }

        // ------------------------------------------------------------------
        // Una sola riga di dettaglio.
        // ------------------------------------------------------------------
        var linea = new XElement("DettaglioLinee", new object[]
        {
            new XElement("NumeroLinea", 1),
            new XElement("Descrizione", f.Descrizione),
            new XElement("Quantita", "1.00"),
            new XElement("PrezzoUnitario", N(f.Imponibile)),
            new XElement("PrezzoTotale", N(f.Imponibile)),
            new XElement("AliquotaIVA", N(f.Aliquota))
        });
        // Natura is appended after AliquotaIVA, the last element of the line, and only when the
        // summary also carries it. This keeps the line and the summary consistent.
        if (!string.IsNullOrEmpty(f.Natura))
        {
            linea.Add(new XElement("Natura", f.Natura));
        }

        // TipoDocumento TD01 = fattura.
        var dati = new XElement("DatiGeneraliDocumento", new object[]
        {
            new XElement("TipoDocumento", "TD01"),
            new XElement("Divisa", "EUR"),
            new XElement("Data", f.Data.ToString("yyyy-MM-dd")),
            new XElement("Numero", f.NumeroDocumento),
            new XElement("ImportoTotaleDocumento", N(f.Totale))
        });

        // Adds zero, one or two Causale elements after ImportoTotaleDocumento, with Annotazione
        // before Note.
        foreach (var causale in Causali(f))
        {
            dati.Add(new XElement("Causale", causale));
        }

        // ------------------------------------------------------------------
        // Header: chi trasmette, la versione del formato e dove consegnare.
        // PECDestinatario solo se il codice destinatario e «0000000».
        // ------------------------------------------------------------------
        var root = new XElement(ns + "FatturaElettronica",
            new XAttribute(XNamespace.Xmlns + "p", Ns),
            new XAttribute("versione", Versione),
            new XElement("FatturaElettronicaHeader",
                new XElement("DatiTrasmissione", new object[]
                {
                    new XElement("IdTrasmittente", new object[]
                    {
                        new XElement("IdPaese", a.Nazione.ToUpperInvariant()),
                        new XElement("IdCodice", SoloCodice(a.PartitaIva))
                    }),
                    new XElement("ProgressivoInvio", Progressivo(f)),
                    new XElement("FormatoTrasmissione", Versione),
                    new XElement("CodiceDestinatario", Anagrafiche.CodiceDestinatarioDa(c)),
                    string.IsNullOrEmpty(c.Pec) || Anagrafiche.CodiceDestinatarioDa(c) != "0000000"
                        ? (XElement?)null : new XElement("PECDestinatario", c.Pec)
                }),
                new XElement("CedentePrestatore", new object[]
                {
                    new XElement("DatiAnagrafici", new object[]
                    {
                        new XElement("IdFiscaleIVA", new object[]
                        {
                            new XElement("IdPaese", a.Nazione.ToUpperInvariant()),
                            new XElement("IdCodice", SoloCodice(a.PartitaIva))
                        }),
                        string.IsNullOrEmpty(a.CodiceFiscale) ? null! : new XElement("CodiceFiscale", a.CodiceFiscale.ToUpperInvariant()),
                        new XElement("Anagrafica", new XElement("Denominazione", a.Denominazione)),
                        new XElement("RegimeFiscale", a.RegimeFiscale)
                    }),
                    Sede(a.Indirizzo, a.Cap, a.Comune, a.Provincia, a.Nazione),
                    string.IsNullOrEmpty(a.Rea) ? null! : new XElement("IscrizioneREA", new object[]
                    {
                        new XElement("Ufficio", (a.Provincia ?? "").ToUpperInvariant()),
                        new XElement("NumeroREA", a.Rea),
                        new XElement("StatoLiquidazione", "LN")
                    }),
                    string.IsNullOrEmpty(a.Telefono) && string.IsNullOrEmpty(a.Pec) ? null! : new XElement("Contatti", new object[]
                    {
                        string.IsNullOrEmpty(a.Telefono) ? null! : new XElement("Telefono", a.Telefono),
                        string.IsNullOrEmpty(a.Pec) ? null! : new XElement("Email", a.Pec)
                    })
                }),
                new XElement("CessionarioCommittente", new object[]
                {
                    new XElement("DatiAnagrafici", new object[]
                    {
                        // I privati non hanno partita IVA: l'elemento va omesso, non lasciato vuoto.
                        string.IsNullOrEmpty(c.PartitaIva) ? null! : new XElement("IdFiscaleIVA",
                            new XElement("IdPaese", c.Nazione.ToUpperInvariant()),
                            new XElement("IdCodice", SoloCodice(c.PartitaIva))),
                        string.IsNullOrEmpty(c.CodiceFiscale) ? null! : new XElement("CodiceFiscale", c.CodiceFiscale.ToUpperInvariant()),
                        new XElement("Anagrafica", new XElement("Denominazione", c.Denominazione))
                    }),
                    Sede(c.Indirizzo, c.Cap, c.Comune, c.Provincia, c.Nazione)
                })),
            new XElement("FatturaElettronicaBody", new object[]
            {
                new XElement("DatiGenerali", dati),
                new XElement("DatiBeniServizi", linea, riepilogo),
                new XElement("DatiPagamento", new object[]
                {
                    new XElement("CondizioniPagamento", "TP02"),         // Pagamento completo.
                    new XElement("DettaglioPagamento", new object[]
                    {
                        new XElement("ModalitaPagamento", "MP08"),       // Pagamento elettronico / carta di pagamento.
                        new XElement("DataScadenzaPagamento", f.Data.ToString("yyyy-MM-dd")),
                        new XElement("ImportoPagamento", N(f.Totale)),
                        string.IsNullOrEmpty(a.Iban) ? null! : new XElement("IBAN", a.Iban.Replace(" ", ""))
                    })
                })
            }));

        // The XDocument is built only to get its declaration. The result is the declaration text,
        // a newline, and then the root's indented ToString output. Because standalone is null,
        // that attribute is left out of the declaration.
        return new XDocument(new XDeclaration("1.0", "UTF-8", null), root)
            .Declaration + Environment.NewLine + root;
    }

    /// <summary>
    /// A lazy iterator: nothing is trimmed until the foreach in Genera enumerates it.
    /// </summary>
    private static IEnumerable<string> Causali(Fattura f)
    {
        if (!string.IsNullOrEmpty(f.Annotazione))
        {
            // The null-forgiving operator is safe here because the IsNullOrEmpty check above has
            // already excluded null.
            yield return Taglia(f.Annotazione!);
        }

        if (!string.IsNullOrEmpty(f.Note))
        {
            yield return Taglia(f.Note!);
        }
    }

    /// <summary>
    /// Text of 200 characters or fewer is kept as is. A 250-character text keeps its first 197
    /// characters plus "...", giving exactly 200.
    /// </summary>
    private static string Taglia(string s) =>
        s.Length <= 200 ? s : s[..197] + "...";   // <Causale> ha un limite di 200 caratteri.

    private static XElement Sede(string indirizzo, string cap, string comune, string? provincia, string nazione)
    {
        // Builds Indirizzo, CAP and Comune first. Provincia is then added only when it applies,
        // and Nazione always comes last, which keeps the schema order.
        var sede = new XElement("Sede",
            new XElement("Indirizzo", indirizzo),
            new XElement("CAP", CapValido(cap, nazione)),
            new XElement("Comune", comune));

        // La provincia va dichiarata solo per l'Italia e solo come sigla di due lettere.
        if (nazione.Equals("IT", StringComparison.OrdinalIgnoreCase) && provincia is { Length: 2 })
        {
            // For example, "mi" becomes "MI", while "Milano" has length 6 and is left out.
            sede.Add(new XElement("Provincia", provincia.ToUpperInvariant()));
        }

        // Nazione is upper-cased, but its length and content are not checked here.
        sede.Add(new XElement("Nazione", nazione.ToUpperInvariant()));

        return sede;
    }

    /// <summary>
    /// Per l'Italia il CAP resta quello dell'anagrafica. Per gli altri paesi
    /// vale solo se e di cinque cifre; altrimenti si usa "00000".
    /// </summary>
    private static string CapValido(string? cap, string nazione)
    {
        // A null CAP becomes the empty string, and surrounding spaces are removed.
        var v = (cap ?? "").Trim();

        if (nazione.Equals("IT", StringComparison.OrdinalIgnoreCase))
        {
            // For Italy the trimmed value is returned even if it is empty or not five digits.
            return v;   // per l'Italia la regola resta al chiamante.
        }

        // For example, a French "75001" is kept, while an Austrian "1010" or an empty CAP becomes
        // "00000".
        return v.Length == 5 && v.All(char.IsAsciiDigit) ? v : "00000";
    }

    /// <summary>
    /// Removes spaces and upper-cases the value, then drops the first two characters only when both
    /// are ASCII letters and at least one character follows. So "it 123" becomes "123", and
    /// "12345678901" is unchanged. A bare "IT" is returned as "IT", and null becomes "".
    /// </summary>
    private static string SoloCodice(string codice) =>
        // «IT12345678901»: il paese va in IdPaese, solo il numero in IdCodice.
        (codice ?? "").Trim().Replace(" ", "").ToUpperInvariant() is { Length: > 2 } p
        && char.IsAsciiLetter(p[0]) && char.IsAsciiLetter(p[1])
            ? p[2..]
            : (codice ?? "").Trim().Replace(" ", "").ToUpperInvariant();

    // ------------------------------------------------------------------
    // Nome del file e progressivo.
    // ------------------------------------------------------------------

    /// <summary>Progressivo di invio: cinque caratteri in base 36.</summary>
    public static string Progressivo(Fattura f)
    {
        // (anno % 100) * 100000 piu il numero interno, scritto in base 36;
        // restano le ultime cinque cifre.
        var n = f.Anno % 100 * 100_000 + f.Numero;
        // Builds the base-36 digits into a string. If n is zero or negative, the loop never runs
        // and the result is "00000".
        var b = "";
        for (; n > 0; n /= 36)
        {
            // Each new digit is prepended, so the most significant digit ends up first. For
            // example, Anno 2024 and Numero 42 give n = 2400042, which yields the digits 1, F, F,
            // V, U and the string "1FFVU".
            b = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ"[n % 36] + b;
        }
        // Short results are padded with leading zeros. For example, n = 35 gives "Z", which
        // becomes "0000Z".
        var p = b.PadLeft(5, '0');
        // Keeps the last five characters. When n is 36^5 or more, the high-order digits are
        // dropped. A Numero of 100000 or more spills into the year part of n.
        return p[^5..];
    }

    /// <summary>Nome standard SdI: {Nazione}{IdCodice}_{Progressivo}.xml.</summary>
    public static string NomeFile(Fattura f) =>
        $"{f.Azienda.Nazione.ToUpperInvariant()}{SoloCodice(f.Azienda.PartitaIva)}_{Progressivo(f)}.xml";
}
