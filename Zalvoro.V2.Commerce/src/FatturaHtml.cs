/*
 * Builds the printable invoice page as one HTML string from a Fattura. A fixed template holds the
 * supplier and customer blocks, a single-line amounts table and the totals, and optional notes are
 * appended after it. Every text value goes through E for HTML encoding and every amount through
 * Euro for Italian formatting. The method only reads the invoice and returns the markup.
 */
using System.Globalization;
using System.Net;
using System.Text;

namespace Zalvoro.V2.Commerce;

/// <summary>
/// La rappresentazione della fattura per la stampa e per l'invio al cliente. È un documento
/// gestionale e tanto basta: la <b>fattura elettronica</b> — l'XML FatturaPA destinato al
/// Sistema di Interscambio — si genera separatamente.
/// </summary>
/// <remarks>
/// HTML generato in codice, come il certificato di acquisto: i valori sono codificati e il
/// formato indipendente dalla cultura quando serve. Stesso principio di <see cref="FatturaXml"/>.
/// </remarks>
public static class FatturaHtml
{
    /// <summary>
    /// A null value becomes empty text, so a missing field prints as blank, and encoding stops
    /// characters such as &lt; or &amp; in names from being read as markup.
    /// </summary>
    private static string E(string? s) => WebUtility.HtmlEncode(s ?? "");
    /// <summary>
    /// The it-IT culture is fixed, so amounts always show a comma as decimal separator and the euro
    /// symbol whatever the server culture is.
    /// </summary>
    private static string Euro(decimal d) => d.ToString("C2", CultureInfo.GetCultureInfo("it-IT"));

    public static string Genera(Fattura f)
    {
        var az = f.Azienda; var cl = f.Cliente;
        var h = new StringBuilder();
        // The $$ raw string leaves single CSS braces literal, so only double-brace holes
        // interpolate. Optional fields use ternaries that give empty text when blank, so no label
        // is left dangling. In the VAT column a zero Aliquota shows Natura, or a dash if Natura is
        // null; otherwise it shows the rate with at most two decimals, so 22 prints as "22%".
        h.Append($$"""
<!DOCTYPE html>
<html lang="it">
<head>
<meta charset="utf-8">
<title>Fattura {{E(f.NumeroDocumento)}}</title>
<style>
  body { font-family: Segoe UI, system-ui, sans-serif; color: #111; margin: 32px; font-size: 14px; }
  h1 { font-size: 20px; margin: 0 0 4px; }
  .riga { display: flex; gap: 40px; margin-bottom: 26px; }
  .riga > div { flex: 1; }
  .etichetta { font-size: 11px; text-transform: uppercase; letter-spacing: .08em; color: #666; margin-bottom: 4px; }
  table { width: 100%; border-collapse: collapse; margin-top: 18px; }
  th, td { text-align: left; padding: 8px 6px; border-bottom: 1px solid #ddd; }
  td.n, th.n { text-align: right; }
  tfoot td { border: none; padding-top: 6px; }
  tfoot tr:last-child td { font-weight: 700; border-top: 2px solid #111; }
  .nota { margin-top: 22px; font-size: 12px; color: #444; }
  @media print { body { margin: 0; } }
</style>
</head>
<body>
<h1>Fattura {{E(f.NumeroDocumento)}}</h1>
<div>{{f.Data:dd/MM/yyyy}}</div>

<div class="riga" style="margin-top:22px">
  <div>
    <div class="etichetta">Fornitore</div>
    <strong>{{E(az?.Denominazione)}}</strong><br>
    {{E(az?.Indirizzo)}}<br>
    {{E(az?.Cap)}} {{E(az?.Comune)}} {{E(az?.Provincia)}} — {{E(az?.Nazione)}}<br>
    P. IVA {{E(az?.PartitaIva)}}{{(string.IsNullOrWhiteSpace(az?.CodiceFiscale) ? "" : " · C.F. " + E(az?.CodiceFiscale))}}<br>
    {{(string.IsNullOrWhiteSpace(az?.Pec) ? "" : "PEC " + E(az?.Pec) + "<br>")}}
    Regime fiscale {{E(az?.RegimeFiscale)}}
  </div>
  <div>
    <div class="etichetta">Cliente</div>
    <strong>{{E(cl?.Denominazione)}}</strong><br>
    {{E(cl?.Indirizzo)}}<br>
    {{E(cl?.Cap)}} {{E(cl?.Comune)}} {{E(cl?.Provincia)}} — {{E(cl?.Nazione)}}<br>
    {{(string.IsNullOrWhiteSpace(cl?.PartitaIva) ? "" : "P. IVA " + E(cl?.PartitaIva) + "<br>")}}
    {{(string.IsNullOrWhiteSpace(cl?.CodiceFiscale) ? "" : "C.F. " + E(cl?.CodiceFiscale) + "<br>")}}
    {{(string.IsNullOrWhiteSpace(cl?.CodiceDestinatario) ? "" : "Codice destinatario " + E(cl?.CodiceDestinatario) + "<br>")}}
    {{(string.IsNullOrWhiteSpace(cl?.Pec) ? "" : "PEC " + E(cl?.Pec))}}
  </div>
</div>

<table>
  <thead>
    <tr><th>Descrizione</th><th class="n">Imponibile</th><th class="n">IVA</th><th class="n">Imposta</th></tr>
  </thead>
  <tbody>
    <tr>
      <td>{{E(f.Descrizione)}}</td>
      <td class="n">{{Euro(f.Imponibile)}}</td>
      <td class="n">{{(f.Aliquota == 0 ? E(f.Natura ?? "—") : f.Aliquota.ToString("0.##") + "%")}}</td>
      <td class="n">{{Euro(f.Imposta)}}</td>
    </tr>
  </tbody>
  <tfoot>
    <tr><td colspan="3" class="n">Imponibile</td><td class="n">{{Euro(f.Imponibile)}}</td></tr>
    <tr><td colspan="3" class="n">Imposta</td><td class="n">{{Euro(f.Imposta)}}</td></tr>
    <tr><td colspan="3" class="n">Totale documento</td><td class="n">{{Euro(f.Totale)}}</td></tr>
  </tfoot>
</table>
""");

        // The legal reference is printed only after an annotation, joined by a dash; without an
        // annotation it never appears.
        if (!string.IsNullOrEmpty(f.Annotazione))
            h.Append($"<div class=\"nota\">{E(f.Annotazione)}{(string.IsNullOrEmpty(f.RiferimentoNormativo) ? "" : " — " + E(f.RiferimentoNormativo))}</div>");
        if (!string.IsNullOrEmpty(f.Note))
            h.Append($"<div class=\"nota\">{E(f.Note)}</div>");
        // This block always states card payment and closes the body and html tags, so it must be
        // appended last. The credits sentence appears only when Crediti is above zero, with
        // Italian thousands grouping (1500 gives "1.500"), and the IBAN line appears only when the
        // supplier has one.
        h.Append($"""
<div class="nota">Pagata con carta.{(f.Crediti > 0 ? " " + E(f.Crediti.ToString("N0", CultureInfo.GetCultureInfo("it-IT"))) + " crediti Zalvoro accreditati." : "")}
{(string.IsNullOrWhiteSpace(az?.Iban) ? "" : "IBAN " + E(az?.Iban))}</div>
</body>
</html>
""");
        return h.ToString();
    }
}
