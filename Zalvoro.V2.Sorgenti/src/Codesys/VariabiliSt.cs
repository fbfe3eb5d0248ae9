using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Zalvoro.V2.Sorgenti.Codesys
{
    /// <summary>Una variabile dichiarata in un blocco VAR: nome, tipo, indirizzo AT (vuoto se non e' located) e commento.</summary>
    public sealed class VariabileSt
    {
        public string Nome { get; set; } = "";
        public string Tipo { get; set; } = "";
        public string Indirizzo { get; set; } = "";
        public string Commento { get; set; } = "";
    }

    /// <summary>
    /// Le variabili dei blocchi VAR...END_VAR di una dichiarazione ST (una GVL, o la parte dichiarativa di una
    /// POU), nell'ordine in cui compaiono.
    /// </summary>
    public static class VariabiliSt
    {
        private static readonly Regex InizioVar = new Regex(@"^VAR(_[A-Z_]+)?\b", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        private static readonly Regex FineVar = new Regex(@"^END_VAR\b", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        /// <summary>
        /// One or more comma-separated names, an optional AT address running up to a space or
        /// colon, then a «:» not followed by «=», so that «x := 5» is not taken as a declaration.
        /// «Start AT %IX0.0 : BOOL := TRUE» gives nomi «Start», ind «%IX0.0» and resto «BOOL :=
        /// TRUE».
        /// </summary>
        private static readonly Regex Dichiarazione = new Regex(
            @"^(?<nomi>[A-Za-z_][A-Za-z0-9_]*(?:\s*,\s*[A-Za-z_][A-Za-z0-9_]*)*)\s*(?:AT\s+(?<ind>%[^\s:]+))?\s*:(?!=)\s*(?<resto>.+)$",
            RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex Pragma = new Regex(@"\{[^}]*\}", RegexOptions.Compiled);

        /// <summary>
        /// Ogni nome dichiarato e' una variabile: «a, b : INT» ne da' due. Il commento e' quello sulle righe della
        /// dichiarazione, o altrimenti quello delle righe di solo commento subito sopra.
        /// </summary>
        public static IReadOnlyList<VariabileSt> Leggi(string dichiarazione)
        {
            var res = new List<VariabileSt>();
            // dentroCommento lasts across lines. istruzione holds code that has no closing «;»
            // yet. commentoIstruzione collects comments written on the statement's own lines, and
            // commentoSopra collects comment-only lines above it.
            bool dentroVar = false, dentroCommento = false;
            var istruzione = new StringBuilder();
            var commentoIstruzione = new List<string>();
            var commentoSopra = new List<string>();

            foreach (var riga in Lettura.Righe(dichiarazione ?? ""))
            {
                var (codice, commento) = Separa(riga, ref dentroCommento);
                codice = Pragma.Replace(codice, " ").Trim();
                if (!dentroVar)
                {
                    // A block starts with no comment pending.
                    if (InizioVar.IsMatch(codice)) { dentroVar = true; commentoSopra.Clear(); }
                    continue;
                }
                // END_VAR drops an unfinished statement and any comment not yet used.
                if (FineVar.IsMatch(codice)) { dentroVar = false; istruzione.Clear(); commentoIstruzione.Clear(); commentoSopra.Clear(); continue; }
                // A comment-only line belongs to the statement in progress if there is one,
                // otherwise to the next declaration. A blank line between declarations clears
                // commentoSopra, so a comment separated from the declaration by a blank line is
                // not attached.
                if (codice.Length == 0)
                {
                    if (commento.Length > 0)
                        (istruzione.Length > 0 ? commentoIstruzione : commentoSopra).Add(commento);
                    else if (istruzione.Length == 0)
                        commentoSopra.Clear();
                    continue;
                }

                // The trailing space keeps words apart when a statement spans several lines.
                istruzione.Append(codice).Append(' ');
                if (commento.Length > 0) commentoIstruzione.Add(commento);
                // Yields no statement while the «;» is still missing, and more than one when a
                // line holds «a : INT; b : INT;».
                foreach (var pezzo in Complete(istruzione))
                {
                    // In «a : INT; b : INT; // x», the first statement takes «x». The lists are
                    // cleared after it, so b gets no comment.
                    var testoCommento = string.Join(" ", commentoIstruzione.Count > 0 ? commentoIstruzione : commentoSopra);
                    var m = Dichiarazione.Match(pezzo);
                    if (m.Success)
                    {
                        // Whitespace is collapsed, so «ARRAY [1..2]  OF\tINT := [1, 2]» becomes
                        // «ARRAY [1..2] OF INT».
                        var tipo = Regex.Replace(PrimaDiAssegnazione(m.Groups["resto"].Value), @"\s+", " ").Trim();
                        // Each name gets the same type, address and comment.
                        foreach (var nome in m.Groups["nomi"].Value.Split(',').Select(x => x.Trim()))
                            res.Add(new VariabileSt { Nome = nome, Tipo = tipo, Indirizzo = m.Groups["ind"].Value, Commento = testoCommento });
                    }
                    // The lists are cleared even when the statement does not match, so a comment
                    // is never carried past it.
                    commentoIstruzione.Clear();
                    commentoSopra.Clear();
                }
            }
            return res;
        }

        // Le istruzioni chiuse da «;» fuori da parentesi e stringhe; quel che resta aspetta la riga dopo.
        private static IEnumerable<string> Complete(StringBuilder istruzione)
        {
            var pezzi = new List<string>();
            var s = istruzione.ToString();
            int livello = 0, inizio = 0;
            char stringa = '\0';
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // Inside a string, «$» skips the next character, so «$'» does not close the
                // string.
                if (stringa != '\0') { if (c == '$') i++; else if (c == stringa) stringa = '\0'; continue; }
                if (c == '\'' || c == '"') stringa = c;
                else if (c == '(' || c == '[') livello++;
                else if (c == ')' || c == ']') livello--;
                else if (c == ';' && livello <= 0)
                {
                    var p = s.Substring(inizio, i - inizio).Trim();
                    if (p.Length > 0) pezzi.Add(p);
                    inizio = i + 1;
                }
            }
            // The unclosed tail stays in the buffer: «a : INT; b : BO» yields «a : INT» and keeps
            // «b : BO».
            istruzione.Clear().Append(s.Substring(inizio).TrimStart());
            return pezzi;
        }

        // Il tipo finisce dove comincia il valore iniziale («:=» fuori da parentesi).
        private static string PrimaDiAssegnazione(string resto)
        {
            int livello = 0;
            // The loop stops one character early because it reads the pair at i and i + 1.
            for (int i = 0; i + 1 < resto.Length; i++)
            {
                char c = resto[i];
                if (c == '(' || c == '[') livello++;
                else if (c == ')' || c == ']') livello--;
                else if (c == ':' && resto[i + 1] == '=' && livello <= 0) return resto.Substring(0, i);
            }
            return resto;
        }

        // Il codice e il testo dei commenti di una riga; «dentro» dice se un commento (* ... *) resta aperto.
        private static (string Codice, string Commento) Separa(string riga, ref bool dentro)
        {
            var codice = new StringBuilder();
            var commento = new StringBuilder();
            int i = 0;
            char stringa = '\0';
            while (i < riga.Length)
            {
                if (dentro)
                {
                    // Comments do not nest: the first «*)» closes.
                    int f = riga.IndexOf("*)", i, System.StringComparison.Ordinal);
                    // No close on this line: the rest is comment and dentro stays true.
                    if (f < 0) { commento.Append(riga, i, riga.Length - i).Append(' '); break; }
                    commento.Append(riga, i, f - i).Append(' ');
                    // A space replaces the comment so that the code on either side does not merge.
                    i = f + 2; dentro = false; codice.Append(' ');
                    continue;
                }
                char c = riga[i];
                char d = i + 1 < riga.Length ? riga[i + 1] : '\0';
                if (stringa != '\0')
                {
                    codice.Append(c);
                    if (c == '$' && d != '\0') { codice.Append(d); i += 2; continue; }
                    if (c == stringa) stringa = '\0';
                    i++; continue;
                }
                if (c == '\'' || c == '"') { stringa = c; codice.Append(c); i++; continue; }
                // «//» outside a string makes the rest of the line a comment.
                if (c == '/' && d == '/') { commento.Append(riga, i + 2, riga.Length - i - 2); break; }
                if (c == '(' && d == '*') { dentro = true; i += 2; continue; }
                codice.Append(c); i++;
            }
            return (codice.ToString(), Regex.Replace(commento.ToString(), @"\s+", " ").Trim());
        }
    }
}
