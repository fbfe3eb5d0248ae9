/*
 * Renders an invoice as a single self-contained HTML page that serves as the readable courtesy
 * copy. Genera fills a fixed template with the supplier and customer blocks, a one-line amounts
 * table and the totals. It then appends the optional annotation, the free note and a closing
 * payment block. Every text value passes through E and every amount through Euro, and the method
 * only reads the Fattura it is given.
 */
namespace Zalvoro.V2.Commerce;

using System.Globalization;
using System.Net;
using System.Text;

/// <summary>
/// Rappresentazione leggibile della fattura: la copia di cortesia che va accanto a quella elettronica.
/// Usa solo HTML e un foglio di stile inline: niente immagini, niente JavaScript.
/// </summary>
public static class FatturaHtml
{
    /// <summary>
    /// A null value becomes empty text, so a missing field prints blank. Encoding keeps characters
    /// such as &lt; or &amp; in names from being read as markup.
    /// </summary>
    private static string E(string s) => WebUtility.HtmlEncode(s ?? "");
    /// <summary>
    /// The culture is fixed to it-IT, so amounts use a comma as decimal separator and the euro sign
    /// whatever the server culture is.
    /// </summary>
    private static string Euro(decimal d) => d.ToString("C2", CultureInfo.GetCultureInfo("it-IT"));

    /// <summary>Pagina HTML della fattura, copia di cortesia accanto all'XML.</summary>
    public static string Genera(Fattura f)
    {
        var a = f.Azienda;
        var c = f.Cliente;

        var sb = new StringBuilder();
        // In this verbatim interpolated string, doubled braces in the CSS print as single braces
        // and doubled quotes as one quote. Optional fields use ternaries that give empty text when
        // blank, so no label is left dangling. In the VAT column, a zero Aliquota shows Natura, or
        // a dash when Natura is null. Any other rate shows with at most two decimals, so 22 prints
        // as "22%".
        sb.Append($@"<!DOCTYPE html>
<html lang=""it"">
<head>
<meta charset=""utf-8"">
<title>Fattura {E(f.NumeroDocumento)}</title>
<style>
  body {{ font-family: Segoe UI, system-ui, sans-serif; color: #111; margin: 32px; font-size: 14px; }}
  h1 {{ font-size: 20px; margin: 0 0 4px; }}
  .riga {{ display: flex; gap: 40px; margin-bottom: 26px; }}
  .riga > div {{ flex: 1; }}
  .etichetta {{ font-size: 11px; text-transform: uppercase; letter-spacing: .08em; color: #666; margin-bottom: 4px; }}
  table {{ width: 100%; border-collapse: collapse; margin-top: 18px; }}
  th, td {{ text-align: left; padding: 8px 6px; border-bottom: 1px solid #ddd; }}
  td.n, th.n {{ text-align: right; }}
  tfoot td {{ border: none; padding-top: 6px; }}
  tfoot tr:last-child td {{ font-weight: 700; border-top: 2px solid #111; }}
  .nota {{ margin-top: 22px; font-size: 12px; color: #444; }}
  @media print {{ body {{ margin: 0; }} }}
</style>
</head>
<body>
<h1>Fattura {E(f.NumeroDocumento)}</h1>
<div>{f.Data:dd/MM/yyyy}</div>

<div class=""riga"" style=""margin-top:22px"">
  <div>
    <div class=""etichetta"">Fornitore</div>
    <strong>{E(a?.Denominazione)}</strong><br>
    {E(a?.Indirizzo)}<br>
    {E(a?.Cap)} {E(a?.Comune)} {E(a?.Provincia)} — {E(a?.Nazione)}<br>
    P. IVA {E(a?.PartitaIva)}{(string.IsNullOrWhiteSpace(a?.CodiceFiscale) ? "" : " · C.F. " + E(a?.CodiceFiscale))}<br>
    {(string.IsNullOrWhiteSpace(a?.Pec) ? "" : "PEC " + E(a?.Pec) + "<br>")}
    Regime fiscale {E(a?.RegimeFiscale)}
  </div>
  <div>
    <div class=""etichetta"">Cliente</div>
    <strong>{E(c?.Denominazione)}</strong><br>
    {E(c?.Indirizzo)}<br>
    {E(c?.Cap)} {E(c?.Comune)} {E(c?.Provincia)} — {E(c?.Nazione)}<br>
    {(string.IsNullOrWhiteSpace(c?.PartitaIva) ? "" : "P. IVA " + E(c?.PartitaIva) + "<br>")}
    {(string.IsNullOrWhiteSpace(c?.CodiceFiscale) ? "" : "C.F. " + E(c?.CodiceFiscale) + "<br>")}
    {(string.IsNullOrWhiteSpace(c?.CodiceDestinatario) ? "" : "Codice destinatario " + E(c?.CodiceDestinatario) + "<br>")}
    {(string.IsNullOrWhiteSpace(c?.Pec) ? "" : "PEC " + E(c?.Pec))}
  </div>
</div>

<table>
  <thead>
    <tr><th>Descrizione</th><th class=""n"">Imponibile</th><th class=""n"">IVA</th><th class=""n"">Imposta</th></tr>
  </thead>
  <tbody>
    <tr>
      <td>{E(f.Descrizione)}</td>
      <td class=""n"">{Euro(f.Imponibile)}</td>
      <td class=""n"">{(f.Aliquota == 0 ? E(f.Natura ?? "—") : f.Aliquota.ToString("0.##") + "%")}</td>
      <td class=""n"">{Euro(f.Imposta)}</td>
    </tr>
  </tbody>
  <tfoot>
    <tr><td colspan=""3"" class=""n"">Imponibile</td><td class=""n"">{Euro(f.Imponibile)}</td></tr>
    <tr><td colspan=""3"" class=""n"">Imposta</td><td class=""n"">{Euro(f.Imposta)}</td></tr>
    <tr><td colspan=""3"" class=""n"">Totale documento</td><td class=""n"">{Euro(f.Totale)}</td></tr>
  </tfoot>
</table>");

        // The legal reference is printed only after an annotation, joined by a dash; without an
        // annotation it never appears.
        if (!string.IsNullOrEmpty(f.Annotazione))
        {
            sb.Append($@"<div class=""nota"">{E(f.Annotazione)}{(string.IsNullOrEmpty(f.RiferimentoNormativo) ? "" : " — " + E(f.RiferimentoNormativo!))}</div>");
        }

        if (!string.IsNullOrEmpty(f.Note))
        {
            sb.Append($@"<div class=""nota"">{E(f.Note)}</div>");
        }

        // This block always states card payment and closes the body and html tags, so it must be
        // appended last. The credits sentence appears only when Crediti is above zero, with
        // Italian grouping, so 1500 gives "1.500".
        sb.Append($@"<div class=""nota"">Pagata con carta.{(f.Crediti > 0 ? " " + E(f.Crediti.ToString("N0", CultureInfo.GetCultureInfo("it-IT"))) + " crediti Zalvoro accreditati." : "")}
{(string.IsNullOrWhiteSpace(a?.Iban) ? "" : "IBAN " + E(a?.Iban))}</div>
</body>
</html>");

        return sb.ToString();
    }
}
