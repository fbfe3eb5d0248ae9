using System;
using System.Collections.Generic;
using System.Text;

namespace Zalvoro.V2.Sorgenti
{
    /// <summary>
    /// Il linguaggio Ladder nel suo corpo testuale, cioe' come sta nei rung di una routine
    /// Logix 5000: non un file L5X intero.
    /// </summary>
    public sealed class LettoreRll : ILettoreSorgente
    {
        public string Formato => "Ladder RLL (testo neutro Logix)";

        /// <summary>Un rung non porta intestazione: nessuna dichiarazione.</summary>
        public IReadOnlyList<Dichiarazione> Dichiarazioni(string testo) => Array.Empty<Dichiarazione>();

        /// <summary>
        /// Le osservazioni su ciascun rung del testo, numerati da zero.
        /// </summary>
        public IReadOnlyList<string> Osservazioni(string testo)
        {
            var d = new List<string>();
            var rung = Rung(testo);
            if (rung.Count == 0) { d.Add("nessun rung: il testo e' vuoto"); return d; }
            for (int i = 0; i < rung.Count; i++)
                foreach (var n in Controlla(rung[i].testo, rung[i].chiuso))
                    d.Add($"rung {i}: {n}");
            return d;
        }

        /// <summary>I nomi delle istruzioni: le parole seguite da una parentesi tonda, al livello esterno.</summary>
        public static IReadOnlyList<string> Istruzioni(string rung)
        {
            var nomi = new List<string>();
            int profondita = 0;
            var parola = new StringBuilder();
            string r = rung ?? "";
            for (int i = 0; i < r.Length; i++)
            {
                var c = r[i];
                if (profondita == 0 && (char.IsLetterOrDigit(c) || c == '_')) { parola.Append(c); continue; }
                if (c == '(') { if (profondita == 0 && parola.Length > 0) nomi.Add(parola.ToString().ToUpperInvariant()); profondita++; }
                else if (c == ')' && profondita > 0) profondita--;
                if (profondita == 0) parola.Clear();
            }
            return nomi;
        }

        /// <summary>
        /// Dove un rung e' scritto male: parentesi o rami non bilanciati, virgole fuori posto,
        /// testo fuori da un'istruzione.
        ///
        /// <paramref name="chiuso"/>: se il rung terminava col punto e virgola; se no, la mancanza
        /// e' segnalata.
        /// </summary>
        public static IReadOnlyList<string> Controlla(string? rung, bool chiuso = true)
        {
            var d = new List<string>();
            string r = (rung ?? "").Trim();
            if (r.Length == 0) { d.Add("rung vuoto"); return d; }
            if (!chiuso) d.Add("manca il punto e virgola finale");
            int tonde = 0, basse = 0, argomenti = 0;
            var parola = new StringBuilder();
            foreach (var c in r)
            {
                if (c == '(') { if (tonde == 0 && (parola.Length == 0 || parola.ToString().Trim().IndexOf(' ') >= 0)) argomenti++; tonde++; parola.Clear(); }
                else if (c == ')') { tonde--; if (tonde < 0) { d.Add("una parentesi tonda si chiude senza essere aperta"); tonde = 0; } }
                else if (c == '[') { if (tonde == 0) basse++; }
                else if (c == ']') { if (tonde == 0) { basse--; if (basse < 0) { d.Add("un ramo si chiude senza essere aperto"); basse = 0; } } }
                else if (c == ',') { if (tonde == 0 && parola.Length > 0) { argomenti++; parola.Clear(); } if (tonde == 0 && basse == 0) d.Add("una virgola fuori da un ramo e da un'istruzione"); }
                else if (tonde == 0)
                {
                    if (char.IsLetterOrDigit(c) || c == '_') parola.Append(c);
                    else if (char.IsWhiteSpace(c)) { if (parola.Length > 0) parola.Append(' '); }
                    else argomenti++;
                }
            }
            if (tonde > 0) d.Add("una parentesi tonda resta aperta");
            if (basse > 0) d.Add("un ramo resta aperto");
            if (parola.Length > 0) argomenti++;
            if (argomenti > 0) d.Add("testo fuori da un'istruzione MNEMONICO(argomenti)");
            return d;
        }

        /// <summary>
        /// I rung di un corpo, separati dal punto e virgola fuori dalle parentesi tonde. Un resto
        /// senza `;` in fondo e' preso com'e' e il secondo campo resta false: chi controlla lo
        /// segnala invece di ripararlo in silenzio.
        /// </summary>
        public static IReadOnlyList<(string testo, bool chiuso)> Rung(string testo)
        {
            var res = new List<(string testo, bool chiuso)>();
            var b = new StringBuilder();
            int tonde = 0;
            foreach (var c in testo ?? "")
            {
                if (c == '(') tonde++; else if (c == ')' && tonde > 0) tonde--;
                if (c == ';' && tonde == 0) { res.Add((b.ToString().Trim(), true)); b.Clear(); } else b.Append(c);
            }
            var resto = b.ToString().Trim();
            if (resto.Length > 0) res.Add((resto, false));
            return res;
        }
    }
}
