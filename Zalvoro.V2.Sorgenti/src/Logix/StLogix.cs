using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Zalvoro.V2.Sorgenti.Logix
{
    /// <summary>
    /// Il corpo di una routine Structured Text di Logix: come si legge dall'L5X e cosa
    /// la GUI di Logix rifiuterebbe.
    /// </summary>
    public static class StLogix
    {
        /// <summary>
        /// Le righe del corpo di una routine, una per riga, senza le righe vuote in fondo.
        /// </summary>
        public static IReadOnlyList<string> Righe(string testo)
        {
            var righe = Lettura.Righe(testo).ToList();
            // Il «\n» che chiude l'ultima riga non crea una riga vuota in piu'.
            while (righe.Count > 0 && righe[righe.Count - 1].Trim().Length == 0)
                righe.RemoveAt(righe.Count - 1);
            return righe;
        }

        /// <summary>Il testo ST di una routine: si riassembla dalle sue <c>Line</c>, ognuna col suo <c>Number</c>.</summary>
        public static string Testo(XElement routine)
        {
            var contenuto = routine.Elements().FirstOrDefault(e => e.Name.LocalName == "STContent" && e.Attribute("OnlineEditType") == null);
            if (contenuto == null) contenuto = routine.Elements().FirstOrDefault(e => e.Name.LocalName == "STContent");
            if (contenuto == null) return "";
            var righe = contenuto.Elements().Where(e => e.Name.LocalName == "Line")
                .Select(e => (n: int.TryParse((string)e.Attribute("Number"), out var n) ? n : int.MaxValue, t: e.Value))
                .OrderBy(x => x.n).Select(x => x.t);
            return string.Join("\n", righe) + "\n";
        }

        // Un pezzo di cio' che Logix non accetta fin dentro il codice, con quello che ci va al posto.
        static readonly IReadOnlyDictionary<string, string> AltriDialetti = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["TON"] = "TONR su un tag FBD_TIMER (TIMER e' dei ladder)",
            ["TOF"] = "TOFR su un tag FBD_TIMER (TIMER e' dei ladder)",
            ["RTO"] = "RTOR su un tag FBD_TIMER (TIMER e' dei ladder)",
            ["TP"] = "un TONR su un tag FBD_TIMER, con la logica dell'impulso",
            ["CTU"] = "CTUD su un tag FBD_COUNTER (COUNTER e' dei ladder)",
            ["CTD"] = "CTUD su un tag FBD_COUNTER (COUNTER e' dei ladder)",
            ["R_TRIG"] = "OSRI su un tag FBD_ONESHOT",
            ["F_TRIG"] = "OSFI su un tag FBD_ONESHOT",
        };

        // Un'intestazione di blocco IEC fra le istruzioni: in Logix i tag stanno nella sua
        // base dei tag, e al posto delle funzioni ci sono gli AOI.
        static readonly string[] Intestazioni = { "FUNCTION_BLOCK", "END_FUNCTION_BLOCK", "FUNCTION", "END_FUNCTION",
            "PROGRAM", "END_PROGRAM", "VAR", "VAR_INPUT", "VAR_OUTPUT", "VAR_IN_OUT", "VAR_TEMP", "VAR_GLOBAL", "END_VAR", "METHOD", "PROPERTY" };

        // I costrutti che si aprono con una parola e si chiudono con la sua <c>END_*</c>.
        static readonly (string, string)[] Costrutti = { ("IF", "END_IF"), ("CASE", "END_CASE"), ("FOR", "END_FOR"), ("WHILE", "END_WHILE"), ("REPEAT", "END_REPEAT") };

        static readonly Regex Parola = new Regex(@"[A-Za-z_][A-Za-z0-9_]*", RegexOptions.CultureInvariant);

        /// <summary>
        /// Cio' che la GUI di Logix rifiuta, riga per riga.
        /// </summary>
        public static IReadOnlyList<string> Controlla(string testo)
        {
            var errori = new List<string>();
            var righe = Righe(testo);
            if (righe.All(r => r.Trim().Length == 0)) { errori.Add("il corpo ST e' vuoto"); return errori; }

            var pila = new Stack<(string fine, int riga)>();
            var dentro = Commento.Nessuno;
            int inizioCommento = 0;
            for (int i = 0; i < righe.Count; i++)
            {
                int n = i + 1;
                var riga = righe[i];
                if (riga.Contains("]]>")) errori.Add($"riga {n}: contiene «]]>», che chiude la sezione CDATA dell'L5X in mezzo al codice");

                var nuda = SenzaCommentiEStringhe(riga, ref dentro);
                if (dentro != Commento.Nessuno && inizioCommento == 0) inizioCommento = n;
                if (dentro == Commento.Nessuno) inizioCommento = 0;

                foreach (Match p in Parola.Matches(nuda))
                {
                    var nome = p.Value.ToUpperInvariant();
                    if (Intestazioni.Contains(nome))
                    { errori.Add($"riga {n}: «{p.Value}» non va in una routine Logix — i tag stanno nella base dei tag e al posto delle funzioni si usano gli AOI"); continue; }

                    if (AltriDialetti.TryGetValue(nome, out var diventa) && System.Text.RegularExpressions.Regex.IsMatch(nuda.Substring(p.Index + p.Length), @"^\s*\("))
                        errori.Add($"riga {n}: «{p.Value}(…)» non e' un'istruzione ST di Logix: usa {diventa}");

                    foreach (var (apre, chiude) in Costrutti)
                    {
                        if (nome == apre) { pila.Push((chiude, n)); continue; }
                        if (nome != chiude) continue;
                        if (pila.Count == 0 || pila.Peek().fine != chiude) errori.Add($"riga {n}: «{p.Value}» non chiude niente di aperto" + (pila.Count > 0 ? $" (e' aperto un blocco che si chiude con {pila.Peek().fine}, dalla riga {pila.Peek().riga})" : ""));
                        else pila.Pop();
                    }
                }

                foreach (Match end in System.Text.RegularExpressions.Regex.Matches(nuda, @"\bEND_(IF|CASE|FOR|WHILE|REPEAT)\b(?!\s*;)", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                    errori.Add($"riga {n}: «{end.Value}» senza punto e virgola");
            }
            if (dentro != Commento.Nessuno) errori.Add($"un commento aperto alla riga {inizioCommento} non si chiude");
            foreach (var (fine, riga) in pila) errori.Add($"il blocco aperto alla riga {riga} non si chiude: manca {fine};");
            return errori;
        }

        static readonly HashSet<string> ParoleChiave = new HashSet<string>(StringComparer.Ordinal)
        {
            "IF", "THEN", "ELSIF", "ELSE", "END_IF", "CASE", "OF", "END_CASE", "FOR", "TO", "BY", "DO", "END_FOR",
            "WHILE", "END_WHILE", "REPEAT", "UNTIL", "END_REPEAT", "EXIT", "RETURN", "AND", "OR", "XOR", "NOT", "MOD", "TRUE", "FALSE",
        };

        /// <summary>I nomi che un corpo ST usa, ognuno una volta sola, senza parole chiave e senza chiamate di funzione.</summary>
        public static IReadOnlyList<string> NomiUsati(string testo)
        {
            var usati = new List<string>();
            var visti = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var dentro = Commento.Nessuno;
            foreach (var riga in Righe(testo))
            {
                var nuda = SenzaCommentiEStringhe(riga, ref dentro);
                foreach (Match p in System.Text.RegularExpressions.Regex.Matches(nuda, @"(?<![\w.#])([A-Za-z_][A-Za-z0-9_]*)"))
                {
                    var nome = p.Groups[1].Value;
                    if (ParoleChiave.Contains(nome.ToUpperInvariant())) continue;
                    if (System.Text.RegularExpressions.Regex.IsMatch(nuda.Substring(p.Index + p.Length), @"^\s*\(")) continue;   // una chiamata di funzione
                    if (p.Index > 0 && nuda[p.Index - 1] == '#') continue;                                                       // un nome preceduto da #
                    if (visti.Add(nome)) usati.Add(nome);
                }
            }
            return usati;
        }

        // I commenti (* … *) e /* … */ e le stringhe ci finiscono in mezzo senza diventare codice.
        enum Commento { Nessuno, Tondo, Barra }

        static string SenzaCommentiEStringhe(string riga, ref Commento dentro)
        {
            var sb = new System.Text.StringBuilder(riga.Length);
            int i = 0;
            while (i < riga.Length)
            {
                if (dentro == Commento.Tondo) { int fine = riga.IndexOf("*)", i, StringComparison.Ordinal); if (fine < 0) return sb.ToString(); i = fine + 2; dentro = Commento.Nessuno; sb.Append(' '); continue; }
                if (dentro == Commento.Barra) { int fine = riga.IndexOf("*/", i, StringComparison.Ordinal); if (fine < 0) return sb.ToString(); i = fine + 2; dentro = Commento.Nessuno; sb.Append(' '); continue; }
                char c = riga[i];
                char d = i + 1 < riga.Length ? riga[i + 1] : '\0';
                if (c == '/' && d == '/') break;                                // il resto della riga e' un commento
                if (c == '(' && d == '*') { dentro = Commento.Tondo; i += 2; continue; }
                if (c == '/' && d == '*') { dentro = Commento.Barra; i += 2; continue; }
                if (c == '\'' || c == '"') { int fine = riga.IndexOf(c, i + 1); if (fine < 0) { fine = riga.Length - 1; } sb.Append(' ', fine - i + 1); i = fine + 1; continue; }
                sb.Append(c); i++;
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// Un rilievo di un controllo statico: un <c>&lt;L5X&gt;</c> che Studio 5000 non aprirebbe, in
    /// parole proprie e con il suo riferimento.
    /// </summary>
    public sealed class RilievoL5x
    {
        /// <param name="gravita"><c>errore</c> oppure <c>avviso</c>.</param>
        /// <param name="codice">Il codice del controllo, per filtrare.</param>
        /// <param name="dove">Dove sta dentro l'L5X: un tag, un membro, una riga del codice.</param>
        /// <param name="testo">Cosa non va, in parole proprie.</param>
        /// <param name="fonte">Il riferimento del rilievo.</param>
        public RilievoL5x(string gravita, string codice, string dove, string testo, string fonte)
        {
            Gravita = gravita; Codice = codice; Dove = dove; Testo = testo; Fonte = fonte;
        }

        /// <summary><c>errore</c> o <c>avviso</c>.</summary>
        public string Gravita { get; }
        /// <summary>Il codice del controllo.</summary>
        public string Codice { get; }
        /// <summary>Il posto, dentro il progetto.</summary>
        public string Dove { get; }
        /// <summary>Cosa non va.</summary>
        public string Testo { get; }
        /// <summary>Il riferimento del rilievo.</summary>
        public string Fonte { get; }

        /// <summary>Se la gravita' e' <c>errore</c>.</summary>
        public bool EErrore { get { return Gravita == "errore"; } }

        /// <summary>Come una riga del log.</summary>
        public override string ToString() { return Gravita + " " + Codice + " " + Dove + ": " + Testo + " (" + Fonte + ")"; }
    }
}
