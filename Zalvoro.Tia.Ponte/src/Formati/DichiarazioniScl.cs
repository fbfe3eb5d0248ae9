/*
 * Scans SCL text one character at a time, tracking the line number, whether any word has appeared
 * yet on the current line, and whether a block is open, and returns each block header with its
 * keyword, name and line. Comments, strings, REGION lines and header attribute lines are passed
 * over so that keywords inside them are not taken for headers. GeneratiInattesi compares the
 * objects TIA reports against the single expected one and describes the extras in a message.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalvoro.V2.Formati {
    // Legge da un testo SCL le intestazioni dei blocchi con il loro nome e la riga, saltando commenti e stringhe.
    public static class DichiarazioniScl {
        /// <summary>
        /// Matched against the upper-cased word; "END_" followed by one of these closes a block.
        /// </summary>
        static readonly string[] Intestazioni = new[] { "FUNCTION_BLOCK", "ORGANIZATION_BLOCK", "DATA_BLOCK", "FUNCTION", "TYPE" };

        /// <summary>
        /// Riga is the keyword's line, even when the name follows on a later line.
        /// </summary>
        public sealed class Voce { public string Tipo; public string Nome; public int Riga; }

        public static List<Voce> Leggi(string testo) {
            string t = testo ?? ""; var o = new List<Voce>();
            int riga = 1;
            bool dentroUnBlocco = false;
            bool attesoIntestazione = true;   // nessuna parola ancora su questa riga
            bool restoInerte = false;         // REGION o attributo: il resto della riga non apre commenti ne' stringhe

            int i = 0;
            while (i < t.Length) {
                char c = t[i];
                if (Acapo(t, ref i)) { riga++; attesoIntestazione = true; restoInerte = false; continue; }
                if (char.IsWhiteSpace(c)) { i++; continue; }
                // On an inert line, slashes and quotes are ordinary characters.
                if (!restoInerte && SaltaCommento(t, ref i, ref riga, ref attesoIntestazione)) continue;

                if (!restoInerte && (c == '\'' || c == '"')) {   // stringa: avanza FINO IN FONDO
                    // An unclosed string ends at the end of its line, never later.
                    Chiusura(t, ref i, c);
                    attesoIntestazione = false; continue;
                }
                if (!InizioParola(c)) { i++; attesoIntestazione = false; continue; }

                int p0 = i; while (i < t.Length && DiParola(t[i])) i++;
                string parola = t.Substring(p0, i - p0).ToUpperInvariant();
                bool suRigaVergine = attesoIntestazione;
                attesoIntestazione = false;

                // REGION counts anywhere; TITLE followed by "=" and AUTHOR, FAMILY, NAME or
                // VERSION followed by ":" count only as the first word of a line.
                if (parola == "REGION" || parola == "END_REGION" ||
                    (suRigaVergine && (parola == "TITLE" ? Segue(t, i, '=') :
                        (parola == "AUTHOR" || parola == "FAMILY" || parola == "NAME" || parola == "VERSION") && Segue(t, i, ':')))) {
                    restoInerte = true;
                    continue;
                }

                // Example: END_FUNCTION_BLOCK strips to FUNCTION_BLOCK, which is listed, so the
                // block closes.
                if (parola.StartsWith("END_", StringComparison.Ordinal) && Intestazioni.Contains(parola.Substring(4))) {
                    dentroUnBlocco = false;
                    continue;
                }

                if (!Intestazioni.Contains(parola)) continue;
                // Example: inside a block, "x := FUNCTION y" mid-line is ignored, while FUNCTION
                // at the start of a line opens a new header.
                if (dentroUnBlocco && !suRigaVergine) continue;       // aperto dentro un altro blocco e non a inizio riga
                int rigaDichiarazione = riga;
                int j = i, rigaNome = riga;
                bool ignora = false;
                // Skips blanks, line breaks and comments between keyword and name, counting lines
                // in rigaNome; ignora only absorbs the line-start flag.
                while (j < t.Length) {
                    if (Acapo(t, ref j)) { rigaNome++; continue; }
                    if (char.IsWhiteSpace(t[j])) { j++; continue; }
                    if (!SaltaCommento(t, ref j, ref rigaNome, ref ignora)) break;
                }
                string nome = null;
                if (j < t.Length && t[j] == '"') {
                    int aprire = j + 1;
                    bool chiuso = Chiusura(t, ref j, '"');
                    // Example: "Motore" gives Motore; an empty "" or a quote left open on its line
                    // gives no name.
                    if (chiuso && j - 1 > aprire) nome = t.Substring(aprire, (j - 1) - aprire);
                } else if (j < t.Length && InizioParola(t[j])) {
                    int n0 = j;
                    while (j < t.Length && DiParola(t[j])) j++;
                    nome = t.Substring(n0, j - n0);
                }
                // Without a name the keyword is dropped and scanning resumes right after it, not
                // after the lookahead.
                if (nome != null) {
                    o.Add(new Voce { Tipo = parola, Nome = nome, Riga = rigaDichiarazione });
                    dentroUnBlocco = true;
                    // Scanning resumes past the name, with the line count carried over.
                    i = j; riga = rigaNome;
                }
            }
            return o;
        }

        /// <summary>
        /// Only spaces and tabs are skipped, so the sign must be on the same line.
        /// </summary>
        static bool Segue(string t, int i, char atteso) {
            while (i < t.Length && (t[i] == ' ' || t[i] == '\t')) i++;
            return i < t.Length && t[i] == atteso;
        }
        static bool InizioParola(char c) { return (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || c == '_'; }
        static bool DiParola(char c) { return InizioParola(c) || (c >= '0' && c <= '9'); }

        static bool Acapo(string t, ref int i) {
            // CRLF counts as one line break, as does a lone CR.
            if (t[i] == '\r') { i += (i + 1 < t.Length && t[i + 1] == '\n') ? 2 : 1; return true; }
            if (t[i] == '\n') { i++; return true; }
            return false;
        }

        // Salta un commento `//` fino a fine riga, o un commento `(* *)` / `/* */` fino alla sua chiusura.
        // Un commento a blocchi non chiuso arriva fino alla fine del testo.
        static bool SaltaCommento(string t, ref int i, ref int riga, ref bool primaDellaRiga) {
            if (i + 1 >= t.Length) return false;
            // Stops before the line break so the caller counts it.
            if (t[i] == '/' && t[i + 1] == '/') { while (i < t.Length && t[i] != '\n' && t[i] != '\r') i++; return true; }
            string chiusura;
            if (t[i] == '(' && t[i + 1] == '*') chiusura = "*)";
            else if (t[i] == '/' && t[i + 1] == '*') chiusura = "*/";
            else return false;
            // Only the first opening character is passed, so the second is tested as the start of
            // the closing pair: "(*)" counts as closed.
            i++;
            while (i < t.Length) {
                if (i + 1 < t.Length && t[i] == chiusura[0] && t[i + 1] == chiusura[1]) { i += 2; return true; }
                // After a line break inside a comment, the next word counts as first on its line.
                if (Acapo(t, ref i)) { riga++; primaDellaRiga = true; continue; }
                i++;
            }
            return true;
        }

        // Avanza fino al delimitatore di chiusura sulla stessa riga; nelle stringhe fra apici singoli `$` protegge
        // il carattere che segue. Falso se la riga finisce prima della chiusura.
        static bool Chiusura(string t, ref int i, char delimitatore) {
            i++;
            while (i < t.Length && t[i] != '\r' && t[i] != '\n') {
                if (delimitatore == '\'' && t[i] == '$' && i + 1 < t.Length && t[i + 1] != '\r' && t[i + 1] != '\n')
                { i += 2; continue; }
                // On success i stands just past the closing delimiter.
                if (t[i++] == delimitatore) return true;
            }
            return false;
        }

        // Descrive gli oggetti che TIA ha generato oltre a quello atteso. Vuoto = nessun oggetto inatteso.
        public static string GeneratiInattesi(IList<KeyValuePair<string, string>> generati, IEnumerable<string> nomiNuovi, string tipoAtteso, string nomeAtteso) {
            var fuori = new List<string>();
            // A null list skips this check and only nomiNuovi is examined.
            if (generati != null) {
                if (generati.Count == 0) return "TIA non ha restituito nessun oggetto generato";
                // An object is out of place if its name differs, or if it carries a type that
                // differs from the expected one.
                foreach (var g in generati)
                    if (!string.Equals(g.Value, nomeAtteso, StringComparison.OrdinalIgnoreCase) ||
                        (!string.IsNullOrEmpty(g.Key) && !string.Equals(g.Key, tipoAtteso, StringComparison.OrdinalIgnoreCase)))
                        fuori.Add((string.IsNullOrEmpty(g.Key) ? "oggetto" : g.Key) + " " + g.Value);
                // Nessun oggetto sbagliato, ma non esattamente uno: anche questo e' inatteso.
                if (fuori.Count == 0 && generati.Count != 1) return "TIA ha restituito " + generati.Count + " oggetti generati invece di uno";
            }
            // Names already listed from generati are not repeated; example: "FC Extra" already
            // listed keeps "Extra" from being added again.
            foreach (var n in nomiNuovi ?? Enumerable.Empty<string>())
                if (!string.Equals(n, nomeAtteso, StringComparison.OrdinalIgnoreCase) && !fuori.Any(e => e.EndsWith(" " + n, StringComparison.OrdinalIgnoreCase)))
                    fuori.Add("oggetto " + n);
            return fuori.Count == 0 ? "" : "TIA ha generato anche: " + string.Join(", ", fuori);
        }
    }
}
