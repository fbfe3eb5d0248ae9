/*
 * Loads the legal texts embedded in the assembly and strips their internal notes. Each text
 * becomes a full HTML page, and the SHA-256 of that exact page is its fingerprint. Both caches are
 * lazy: the texts load together on first access, and the clauses are derived afterwards from the
 * conditions' Markdown, so reading Clausole also loads every document. Clauses come from the
 * bulleted list under the "Art. 33" heading. Each bold reference there is resolved against a map
 * of numbered paragraphs; their text is flattened to plain lines and hashed, and a combined hash
 * covers the whole set.
 */
using System.Globalization;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Zalvoro.V2.Commerce;

/// <summary>
/// I documenti dell'attività commerciale, resi pagine pubbliche.
///
/// Le pagine sono ricavate dai Markdown compilati nel portale, senza le note interne, e ne portano
/// l'impronta. Le clausole da approvare si ricavano dall'art. 33 delle condizioni in vigore così
/// come sono scritte.
/// </summary>
public static class TestiLegali
{
    /// <summary>
    /// Shown HTML-encoded in the footer of every page, so changing it changes every page
    /// fingerprint.
    /// </summary>
    public const string RigaAzienda = "NORVATIA Engineering S.r.l.s. · Via Esempio 1, 00100 Città Esempio · "
                                    + "C.F., P.IVA e Registro Imprese di Città Esempio 00000000000 · REA XX-000000 · "
                                    + "info@azienda.example · PEC pec@azienda.example";

    /// <summary>I documenti pubblicati, con il loro indirizzo pubblico.</summary>
    public static readonly IReadOnlyList<(string Codice, string File)> Documenti =
    [
        ("condizioni-generali", "CONDIZIONI_GENERALI.md"),
        ("privacy",             "PRIVACY.md"),
        ("cookie",              "COOKIE.md"),
        ("note-legali",         "NOTE_LEGALI.md"),
        ("modulo-di-recesso",   "MODULO_RECESSO.md"),
    ];

    /// <summary>
    /// The default Lazy mode caches a thrown exception, so a missing resource or an unreadable
    /// header fails this and every later access the same way.
    /// </summary>
    private static readonly Lazy<IReadOnlyDictionary<string, TestoLegale>> _testi = new(Carica);
    /// <summary>
    /// Reads Condizioni, so the first access here forces the loading of every text before the
    /// article 33 list is parsed.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<ClausolaDaApprovare>> _clausole
        = new(() => ClausoleDa(Condizioni.Markdown));

    /// <summary>
    /// Follows the order of Documenti, not the dictionary's.
    /// </summary>
    public static IReadOnlyList<TestoLegale> Tutti => [.. Documenti.Select(d => _testi.Value[d.Codice])];

    /// <summary>
    /// A null or unknown code gives null instead of throwing; the lookup is ordinal and
    /// case-sensitive, so "Privacy" finds nothing.
    /// </summary>
    public static TestoLegale? Di(string? codice)
        => codice is not null && _testi.Value.TryGetValue(codice, out var testo) ? testo : null;

    /// <summary>Le condizioni in vigore.</summary>
    public static TestoLegale Condizioni => _testi.Value["condizioni-generali"];

    /// <summary>La privacy.</summary>
    public static TestoLegale Privacy => _testi.Value["privacy"];

    /// <summary>Le clausole delle condizioni in vigore da approvare a parte.</summary>
    public static IReadOnlyList<ClausolaDaApprovare> Clausole => _clausole.Value;

    /// <summary>
    /// L'impronta dell'insieme delle clausole: l'identificativo e l'impronta di ciascuna, una per riga.
    /// </summary>
    public static string ImprontaDelleClausole(IEnumerable<ClausolaDaApprovare> clausole)
        => Sha256(string.Join("\n", clausole.Select(c => c.Id + " " + c.Impronta)));

    /// <summary>L'impronta SHA-256 di un testo in UTF-8, in esadecimale minuscolo.</summary>
    public static string Sha256(string testo) => Sha256(Encoding.UTF8.GetBytes(testo));

    /// <summary>
    /// Convert.ToHexString yields uppercase, hence the lowering; the result is always 64
    /// characters.
    /// </summary>
    public static string Sha256(byte[] byteDelTesto)
        => Convert.ToHexString(SHA256.HashData(byteDelTesto)).ToLowerInvariant();

    /// <summary>
    /// Builds every text in one pass; a single missing or malformed document aborts the whole load.
    /// </summary>
    private static IReadOnlyDictionary<string, TestoLegale> Carica()
    {
        var assemblea = typeof(TestiLegali).Assembly;
        var trovati = new Dictionary<string, TestoLegale>(StringComparer.Ordinal);
        foreach (var (codice, file) in Documenti)
        {
            // The name must match the embedded resource exactly, including the case of the file
            // name.
            var risorsa = "Zalvoro.V2.Commerce.legale." + file;
            using Stream flusso = assemblea.GetManifestResourceStream(risorsa)
                ?? throw new InvalidOperationException($"Il testo legale «{file}» non è compilato nel portale ({risorsa}).");
            // With this overload the reader still honours a byte-order mark, so a BOM does not end
            // up in the first line.
            using var lettore = new StreamReader(flusso, Encoding.UTF8);
            // Costruisci can also throw, when version or date is missing.
            trovati[codice] = Costruisci(codice, lettore.ReadToEnd());
        }
        return trovati;
    }

    /// <summary>Costruisce il testo legale: l'impronta vale sulla pagina reale.</summary>
    public static TestoLegale Costruisci(string codice, string documento)
    {
        // Stripping comes first, so the title, version and date are read from public text only,
        // and the fingerprint never covers internal notes.
        var pubblico = Pubblicabile(documento);
        // Only a level-one heading counts; the first one wins, and without one the code itself
        // becomes the title.
        var titolo = Regex.Match(pubblico, "^# (.+)$", RegexOptions.Multiline) is { Success: true } t
            ? t.Groups[1].Value.Trim() : codice;
        // Version and date must appear within the first 12 lines of the stripped text. They are
        // matched independently, so the date may come before the version.
        var inTesta = string.Join(" ",
            pubblico.Split('\n').Take(12));
        // At least one dot is required: "Versione 1.2" gives "1.2", while "Versione 3" fails.
        var versioneIn = Regex.Match(inTesta, @"Versione (\d+(?:\.\d+)+)");
        var dataIn = Regex.Match(inTesta, @"(\d{2}/\d{2}/\d{4})");
        if (!versioneIn.Success || !dataIn.Success)
            throw new InvalidOperationException(
                $"Il testo legale «{codice}» non dice in cima versione e data («Versione 1.2 del 25/09/2026»).");

        // Html and Impronta start empty because Pagina needs the other fields; the with expression
        // then fills both.
        var testo = new TestoLegale(codice, titolo, versioneIn.Groups[1].Value,
            dataIn.Groups[1].Value, pubblico, Html: "", Impronta: "");
        var pagina = Pagina(testo, InHtml(pubblico));
        // The hash covers the whole page, navigation and footer included, not just the Markdown.
        return testo with { Html = pagina, Impronta = Sha256(pagina) };
    }

    /// <summary>
    /// Il testo del documento senza ciò che non è per il cliente: le sezioni il cui titolo contiene
    /// «nota interna», fino al primo titolo uguale o superiore, e i blocchi introdotti da
    /// «> **Nota interna».
    /// </summary>
    public static string Pubblicabile(string documento)
    {
        var entrata = documento.Replace("\r\n", "\n").Split('\n');
        var uscita = new List<string>();
        // Level of the open internal-note heading; while it is set, every line is dropped.
        int? livelloNota = null;
        var saltoBlocco = false;
        foreach (var riga in entrata)
        {
            if (Regex.Match(riga, @"^(#{1,6})\s+(.*)$") is { Success: true } titolo)
            {
                var livello = titolo.Groups[1].Value.Length;
                // A heading at the same or a higher level (fewer #) closes the note. After "##
                // Nota interna", a "### X" is dropped and a "## Art. 5" is kept.
                if (livelloNota is { } aperto && livello <= aperto)
                    livelloNota = null;
                // Checked after closing, so a note heading that directly follows another note
                // reopens skipping; the heading line itself is dropped.
                if (livelloNota is null && titolo.Groups[2].Value.Contains("nota interna",
                        StringComparison.OrdinalIgnoreCase))
                {
                    livelloNota = livello;
                    continue;
                }
            }
            if (livelloNota is not null)
                continue;
            // Only the exact opening "> **Nota interna" starts a block; the match is ordinal and
            // case-sensitive.
            if (riga.StartsWith("> **Nota interna", StringComparison.Ordinal))
            {
                // «> **Nota interna — ...**» apre un blocco: va via lui e le righe citate che
                // seguono.
                saltoBlocco = true;
                continue;
            }
            // The block ends at the first line not starting with '>', even a blank one, which is
            // then kept.
            if (saltoBlocco && riga.StartsWith('>'))
                continue;
            // Any kept line resets the flag, so a later quote is not swallowed.
            saltoBlocco = false;
            uscita.Add(riga);
        }
        // Un passaggio tolto lascia un «---» appeso o un doppio separatore: si netta.
        while (uscita.Count > 0 && (string.IsNullOrWhiteSpace(uscita[^1]) || uscita[^1].Trim() == "---"))
            uscita.RemoveAt(uscita.Count - 1);
        // A "---" is dropped when the last non-blank kept line is also "---"; the blank lines
        // between them remain.
        var pulite = new List<string>();
        foreach (var riga in uscita)
        {
            if (riga.Trim() == "---" && pulite.LastOrDefault(r => !string.IsNullOrWhiteSpace(r))?.Trim() == "---")
                continue;
            pulite.Add(riga);
        }
        // Exactly one trailing newline, whatever the input ended with.
        return string.Join("\n", pulite) + "\n";
    }

    /// <summary>I titoli, i paragrafi, le liste, le citazioni e le tabelle. Niente altro.</summary>
    public static string InHtml(string md)
    {
        static bool Vuota(string r) => string.IsNullOrWhiteSpace(r);
        // Lines that end a paragraph. List items are not among them, so a "- x" right after
        // paragraph text, with no blank line between, joins the paragraph.
        static bool Blocco(string r) => Titolo.IsMatch(r) || r.StartsWith('|') || r.StartsWith('>') || r.Trim() == "---";

        var righe = md.Replace("\r\n", "\n").Split('\n');
        var sb = new StringBuilder();
        var i = 0;
        while (i < righe.Length)
        {
            var riga = righe[i];
            // Blank lines only separate blocks and produce no output.
            if (Vuota(riga)) { i++; continue; }

            if (Titolo.Match(riga) is { Success: true } titolo)
            {
                var livello = titolo.Groups[1].Value.Length;
                var testo = titolo.Groups[2].Value.Trim();
                // The heading text is encoded by Riga; two headings with the same text get the
                // same id.
                sb.Append(CultureInfo.InvariantCulture, $"<h{livello} id=\"{Ancora(testo)}\">{Riga(testo)}</h{livello}>\n");
                i++;
                continue;
            }
            if (riga.Trim() == "---")
            {
                sb.Append("<hr>\n");
                i++;
                continue;
            }
            // A line counts only if its first character is '|', so an indented table is read as a
            // paragraph.
            if (riga.StartsWith('|'))
            {
                var tabella = new List<string>();
                while (i < righe.Length && righe[i].StartsWith('|'))
                    tabella.Add(righe[i++]);
                sb.Append(Tabella(tabella));
                continue;
            }
            // Consecutive quoted lines become one paragraph: "> a" and "> b" give
            // "<blockquote><p>a b</p></blockquote>".
            if (riga.StartsWith('>'))
            {
                var citazione = new List<string>();
                while (i < righe.Length && righe[i].StartsWith('>'))
                    citazione.Add(righe[i++].TrimStart('>').Trim());
                sb.Append("<blockquote><p>").Append(Riga(string.Join(" ", citazione))).Append("</p></blockquote>\n");
                continue;
            }
            // "10.3. text" is not a list item, because VoceNumerata needs a space right after the
            // first number's dot.
            if (VocePuntata.IsMatch(riga) || VoceNumerata.IsMatch(riga))
            {
                // The first line fixes the list type; a line of the other type ends the list and
                // starts a new one.
                var ordinata = !VocePuntata.IsMatch(riga);
                var voci = new List<string>();
                // "3. x" gives start="3"; later numbers are ignored and items render in order. The
                // value is compared as a string, so "01" is emitted as is.
                var partenza = ordinata ? VoceNumerata.Match(riga).Groups[1].Value : "1";
                while (i < righe.Length)
                {
                    var r = righe[i];
                    var m = ordinata ? VoceNumerata.Match(r) : VocePuntata.Match(r);
                    if (m.Success)
                    {
                        voci.Add(ordinata ? m.Groups[2].Value : m.Groups[1].Value);
                        i++;
                    }
                    else if (!Vuota(r) && r.StartsWith("  ", StringComparison.Ordinal) && voci.Count > 0)
                    {
                        // Continuation needs two leading spaces. A blank line ends the list, so
                        // items separated by blanks become separate lists.
                        voci[^1] += " " + r.Trim();   // continuazione della voce
                        i++;
                    }
                    else break;
                }
                var etichetta = ordinata ? "ol" : "ul";
                sb.Append($"<{etichetta}");
                if (ordinata && partenza != "1") sb.Append($" start=\"{partenza}\"");
                sb.Append(">\n");
                foreach (var voce in voci) sb.Append("<li>").Append(Riga(voce)).Append("</li>\n");
                sb.Append($"</{etichetta}>\n");
                continue;
            }

            var paragrafo = new List<string>();
            // The first line is always taken, so the loop always advances; later lines stop at a
            // blank or a block line.
            while (i < righe.Length && !Vuota(righe[i]) && (paragrafo.Count == 0 || !Blocco(righe[i])))
                paragrafo.Add(righe[i++].Trim());
            var testoRiga = string.Join(" ", paragrafo);
            // Un paragrafo numerato («10.3. ...») porta il suo numero come ancora, per citarlo da fuori.
            var articolo = Regex.Match(testoRiga, @"^(\d+\.\d+)\. ");
            // "10.3. Il venditore..." gets id="art-10-3"; "10. ..." or "10.3.1. ..." get no id.
            sb.Append(articolo.Success ? $"<p id=\"art-{articolo.Groups[1].Value.Replace('.', '-')}\">" : "<p>")
              .Append(Riga(testoRiga)).Append("</p>\n");
        }
        return sb.ToString();
    }

    private static string Tabella(List<string> righe)
    {
        // Outer pipes are removed, then the row is split on every '|', so a pipe inside cell text
        // splits the cell.
        static string[] Celle(string r) => [.. r.Trim().Trim('|').Split('|').Select(c => c.Trim())];
        var sb = new StringBuilder("<div class=\"tabella\"><table>\n");
        var intestazione = Celle(righe[0]);
        // True when the second row is a separator such as "|---|:--:|". Then the first row is the
        // header, and both rows are left out of the body; without one, every row, the first
        // included, is a body row.
        var corpoSenzaIntestazione = righe.Count > 1 && Regex.IsMatch(righe[1], @"^\|[\s\-:|]+\|?\s*$");
        if (corpoSenzaIntestazione)
        {
            // A header of empty cells is skipped, but its row is still kept out of the body.
            if (intestazione.Any(c => c.Length > 0))
            {
                sb.Append("<thead><tr>");
                foreach (var c in intestazione) sb.Append("<th>").Append(Riga(c)).Append("</th>");
                sb.Append("</tr></thead>\n");
            }
        }
        sb.Append("<tbody>\n");
        foreach (var r in righe.Skip(corpoSenzaIntestazione ? 2 : 0))
        {
            sb.Append("<tr>");
            foreach (var cella in Celle(r)) sb.Append("<td>").Append(Riga(cella)).Append("</td>");
            sb.Append("</tr>\n");
        }
        return sb.Append("</tbody></table></div>\n").ToString();
    }

    /// <summary>Il grassetto, il codice e gli indirizzi di rete. Tutto il resto è testo codificato.</summary>
    private static string Riga(string testo)
    {
        // Odd-indexed pieces lie between backticks: in "a `b` c", "b" is code.
        var pezzi = testo.Split('`');
        var sb = new StringBuilder();
        for (var i = 0; i < pezzi.Length; i++)
        {
            // Encoding comes before bold and links, so the inserted tags survive while the text is
            // escaped. An "&" in a URL becomes "&amp;" in href, which browsers read back as "&".
            var dentro = WebUtility.HtmlEncode(pezzi[i]);
            // A closed pair is emitted as code, without bold or links.
            if (i % 2 == 1 && i < pezzi.Length - 1)
            {
                sb.Append("<code>").Append(dentro).Append("</code>");
                continue;
            }
            // An odd last piece means an unmatched backtick: "a `b" gives "a `b", with "b" still
            // formatted.
            if (i % 2 == 1) sb.Append('`');          // un backtick solitario resta com'è
            dentro = Grassetto.Replace(dentro, "<strong>$1</strong>");
            dentro = Indirizzo.Replace(dentro, m =>
            {
                // La punteggiatura che segue un indirizzo non è dell'indirizzo.
                var solo = m.Value.TrimEnd('.', ',', ';', ':');
                var coda = m.Value[solo.Length..];
                return $"<a href=\"{solo}\" rel=\"noopener\">{solo}</a>{coda}";
            });
            sb.Append(dentro);
        }
        return sb.ToString();
    }

    /// <summary>L'ancora di un titolo: testo minuscolo, accenti via, il resto a trattino.</summary>
    public static string Ancora(string testo)
    {
        var senzaAccenti = new StringBuilder();
        // FormD splits "é" into "e" plus a combining mark, which the loop drops.
        var spogliato = testo.Normalize(NormalizationForm.FormD);
        for (var i = 0; i < spogliato.Length; i++)
            if (CharUnicodeInfo.GetUnicodeCategory(spogliato[i]) != UnicodeCategory.NonSpacingMark)
                senzaAccenti.Append(spogliato[i]);
        // Runs of anything else become one hyphen. "Art. 5 — Recesso" gives "art-5-recesso".
        var pulito = Regex.Replace(senzaAccenti.ToString().ToLowerInvariant(), @"[^a-z0-9]+", "-").Trim('-');
        // A text with no letter or digit, such as "§", still gets an id.
        return pulito.Length == 0 ? "sezione" : pulito;
    }

    /// <summary>La pagina, con intestazione, versione e piede.</summary>
    private static string Pagina(TestoLegale t, string corpo)
    {
        // Used twice, in the header and the footer; the current document is an unlinked span.
        var archivio = string.Join(" · ",
            Documenti.Select(d => d.Codice == t.Codice
                ? $"<span aria-current=\"page\">{WebUtility.HtmlEncode(NomeBreve(d.Codice))}</span>"
                : $"<a href=\"/legale/{d.Codice}\">{WebUtility.HtmlEncode(NomeBreve(d.Codice))}</a>"));
        // The $$ raw string keeps single braces literal. Version and date are not encoded, but the
        // version regex allows only digits and dots. The blank last line ends the page with a
        // newline, which the hash includes.
        return $$"""
            <!DOCTYPE html>
            <html lang="it">
            <head>
            <meta charset="utf-8">
            <meta name="viewport" content="width=device-width, initial-scale=1">
            <title>{{WebUtility.HtmlEncode(t.Titolo)}} · versione {{t.Versione}} · Zalvoro</title>
            <link rel="stylesheet" href="/legale/legale.css">
            </head>
            <body>
            <header class="testata"><a class="marchio" href="/">ZALVORO</a><nav>{{archivio}}</nav></header>
            <main class="testo">
            <p class="versione">Versione {{t.Versione}} del {{t.Data}} · <a href="/legale/{{t.Codice}}" download="{{t.NomeFile}}">Scarica questo testo</a></p>
            {{corpo}}
            </main>
            <footer class="piede"><p>{{WebUtility.HtmlEncode(RigaAzienda)}}</p><p>{{archivio}}</p></footer>
            </body>
            </html>

            """;
    }

    /// <summary>Il nome breve di un documento, nell'intestazione e nel piede.</summary>
    public static string NomeBreve(string codice) => codice switch
    {
        "condizioni-generali" => "Condizioni generali",
        "privacy"             => "Privacy",
        "cookie"              => "Cookie",
        "note-legali"         => "Note legali",
        "modulo-di-recesso"   => "Modulo di recesso",
        _ => codice,
    };

    /// <summary>
    /// Le clausole elencate nell'art. 33 delle condizioni, ciascuna con il testo dei paragrafi che
    /// richiama e l'impronta di quel testo.
    /// </summary>
    public static IReadOnlyList<ClausolaDaApprovare> ClausoleDa(string condizioni)
    {
        var righe = condizioni.Replace("\r\n", "\n").Split('\n');
        // Built from the whole text, so article 33 may cite any article or annex.
        var paragrafi = Paragrafi(righe);

        // The \b keeps "Art. 330" from matching; the first such heading at level 2 to 4 wins.
        var inizio = Array.FindIndex(righe, r => Regex.IsMatch(r, @"^#{2,4} Art\. 33\b"));
        if (inizio < 0)
            throw new InvalidOperationException("Le condizioni non hanno l'art. 33: non ci sono clausole da approvare.");

        // Le voci dell'elenco «- ...», fino a un titolo, a un «---» o alla prima riga che non ne fa parte.
        var voci = new List<string>();
        // Text before the first item, and blank lines anywhere, are skipped; the first other
        // unindented text after the items ends the list.
        for (var i = inizio + 1; i < righe.Length; i++)
        {
            var riga = righe[i];
            if (Titolo.IsMatch(riga) || riga.Trim() == "---") break;
            if (riga.StartsWith("- ", StringComparison.Ordinal))
                voci.Add(riga[2..].Trim());
            else if (voci.Count > 0 && riga.StartsWith("  ", StringComparison.Ordinal) && riga.Trim().Length > 0)
                voci[^1] += " " + riga.Trim();
            else if (voci.Count > 0 && riga.Trim().Length > 0)
                break;
        }
        if (voci.Count == 0)
            throw new InvalidOperationException("L'art. 33 delle condizioni non elenca nessuna clausola.");

        var clausole = new List<ClausolaDaApprovare>();
        foreach (var voce in voci)
        {
            // "**art. 7 e 10.3** (Recesso)" gives id "art. 7 e 10.3" and title "Recesso"; without
            // parentheses the title is the id.
            var richiamo = Regex.Match(voce, @"^\*\*(.+?)\*\*\s*(?:\((.+)\))?");
            if (!richiamo.Success)
                throw new InvalidOperationException($"Voce dell'art. 33 senza richiamo in grassetto: «{voce}».");
            var id = richiamo.Groups[1].Value.Trim();
            var titolo = richiamo.Groups[2].Success ? richiamo.Groups[2].Value.Trim() : id;

            // Articolo intero -> tutti i suoi paragrafi; paragrafo o sezione di allegato -> quello soltanto.
            var chiavi = new List<string>();
            // In "art. 7 e 10.3", "7" (after the case-sensitive "art. ") means all of article 7,
            // and "10.3" means that paragraph. "A.4" has a dot, so it is looked up directly.
            foreach (Match m in Regex.Matches(id, @"A\.\d+|\d+\.\d+|(?<=art\. )\d+(?![.\d])"))
            {
                var chiave = m.Value;
                if (chiave.Contains('.'))
                {
                    if (!paragrafi.ContainsKey(chiave))
                        throw new InvalidOperationException($"L'art. 33 richiama «{chiave}», che nelle condizioni non c'è.");
                    chiavi.Add(chiave);
                }
                else
                {
                    // The prefix "7." keeps article 7 from taking paragraphs of article 70.
                    var intero = paragrafi.Keys.Where(k => k.StartsWith(chiave + ".", StringComparison.Ordinal)).ToList();
                    if (intero.Count == 0)
                        throw new InvalidOperationException($"L'art. 33 richiama l'art. {chiave}, che nelle condizioni non c'è.");
                    chiavi.AddRange(intero);
                }
            }
            if (chiavi.Count == 0)
                throw new InvalidOperationException($"Voce dell'art. 33 senza articoli: «{voce}».");

            // Distinct keeps "art. 7 e 7.2" from repeating 7.2. The hash covers the plain text, so
            // bold or line breaks can change without changing it, while any change of wording
            // does.
            var testo = string.Join("\n\n", chiavi.Distinct().Select(a => InChiaro(paragrafi[a])));
            // Ids follow list position (c01, c02, ...), so reordering the list changes them.
            clausole.Add(new ClausolaDaApprovare($"c{clausole.Count + 1:00}", id, titolo,
                [.. chiavi.Distinct()], testo, Sha256(testo)));
        }
        return clausole;
    }

    /// <summary>Le sezioni delle condizioni: paragrafi («10.3.») e sezioni di allegato («**A.4.»).</summary>
    private static Dictionary<string, List<string>> Paragrafi(string[] righe)
    {
        var trovati = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        List<string>? corrente = null;
        foreach (var riga in righe)
        {
            // A heading or "---" ends the paragraph; the lines after it belong to none until a new
            // start.
            if (Titolo.IsMatch(riga) || riga.Trim() == "---")
            {
                corrente = null;
                continue;
            }
            var articolo = InizioArticolo.Match(riga);
            // The annex pattern is tried only when the line does not already start an article
            // paragraph.
            var allegato = articolo.Success ? Match.Empty : InizioAllegato.Match(riga);
            if (articolo.Success || allegato.Success)
            {
                var chiave = articolo.Success ? articolo.Groups[1].Value : allegato.Groups[1].Value;
                corrente = [];
                // A repeated key replaces the earlier paragraph.
                trovati[chiave] = corrente;
            }
            // The start line is kept; blank lines are kept too, because InChiaro uses them to
            // split blocks.
            corrente?.Add(riga);
        }
        return trovati;
    }

    /// <summary>
    /// Una clausola in chiaro: senza grassetto né codice, con ogni paragrafo, voce o riga di tabella
    /// su una riga sola.
    /// </summary>
    private static string InChiaro(List<string> righe)
    {
        var blocchi = new List<string>();
        var attuale = new StringBuilder();
        // Adds the pending block, if any, then empties the buffer.
        void Chiudi()
        {
            if (attuale.Length > 0) blocchi.Add(attuale.ToString().Trim());
            attuale.Clear();
        }
        foreach (var riga in righe)
        {
            if (string.IsNullOrWhiteSpace(riga))
            {
                Chiudi();
                continue;
            }
            // Each item starts its own block; following indented lines join it with a space.
            if (VocePuntata.IsMatch(riga) || VoceNumerata.IsMatch(riga))
            {
                Chiudi();
                attuale.Append(riga.Trim());
                continue;
            }
            if (riga.StartsWith('|'))           // una riga di tabella
            {
                // A table row is closed on both sides, so each row is one line.
                Chiudi();
                attuale.Append(riga.Trim());
                Chiudi();
                continue;
            }
            if (attuale.Length > 0) attuale.Append(' ');
            attuale.Append(riga.Trim());
        }
        Chiudi();
        // "Il **cliente**" followed by the line "prosegue." gives "Il cliente prosegue."
        return string.Join("\n", blocchi).Replace("**", "").Replace("`", "");
    }

    /// <summary>
    /// Whitespace is required after the #, so "#tag" is not a heading.
    /// </summary>
    private static readonly Regex Titolo = new(@"^(#{1,6})\s+(.*)$", RegexOptions.Compiled);
    private static readonly Regex VocePuntata = new(@"^- (.*)$", RegexOptions.Compiled);
    private static readonly Regex VoceNumerata = new(@"^(\d+)\. (.*)$", RegexOptions.Compiled);
    private static readonly Regex Grassetto = new(@"\*\*(.+?)\*\*", RegexOptions.Compiled);
    /// <summary>
    /// Stops at whitespace, parentheses and double quotes; it runs on already-encoded text.
    /// </summary>
    private static readonly Regex Indirizzo = new(@"https?://[^\s<>()""]+", RegexOptions.Compiled);
    /// <summary>
    /// The trailing space keeps "10.3.1." from matching.
    /// </summary>
    private static readonly Regex InizioArticolo = new(@"^(\d+\.\d+)\. ", RegexOptions.Compiled);
    /// <summary>
    /// Annex sections start with bold, as in "**A.4. ".
    /// </summary>
    private static readonly Regex InizioAllegato = new(@"^\*\*(A\.\d+)\. ", RegexOptions.Compiled);
}
