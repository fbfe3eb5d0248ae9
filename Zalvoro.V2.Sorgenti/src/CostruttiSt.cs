using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Zalvoro.V2.Sorgenti
{
    /// <summary>
    /// Costrutti di linguaggio IEC 61131-3 per le righe testuali: il bilancio delle aperture e
    /// chiusure dei blocchi e la notazione degli identificatori.
    /// </summary>
    public static class CostruttiSt
    {
        private static readonly (string Apre, string Chiude)[] Coppie = new[]
        {
            ("IF", "END_IF"), ("CASE", "END_CASE"), ("FOR", "END_FOR"),
            ("WHILE", "END_WHILE"), ("REPEAT", "END_REPEAT"),
        };

        private static readonly Regex Parola = new Regex(@"[A-Za-z_][A-Za-z0-9_]*",
            RegexOptions.Compiled);
        private static readonly Regex Stringa = new Regex(@"'(?:[^'$]|\$.)*'|""(?:[^""$]|\$.)*""",
            RegexOptions.Compiled);
        private static readonly Regex Identificatore = new Regex(@"^[A-Za-z_][A-Za-z0-9_]*$",
            RegexOptions.Compiled);

        /// <summary>
        /// Il bilancio sull'intero testo, non riga per riga: un blocco aperto su una riga e chiuso
        /// su un'altra e' legittimo. I commenti, anche su piu' righe, sono tolti prima del conteggio.
        /// </summary>
        public static IReadOnlyList<string> Bilancio(string testo)
        {
            var dentro = false;
            var righe = Lettura.Righe(testo).Select(r => Lettura.SenzaCommenti(r, ref dentro)).ToList();
            return BilancioRighe(righe);
        }

        /// <summary>
        /// Il bilancio su righe gia' senza commenti; i testi tra virgolette sono svuotati prima di
        /// cercare le parole chiave.
        /// </summary>
        public static IReadOnlyList<string> BilancioRighe(IEnumerable<string> righePulite)
        {
            var squilibro = Coppie.ToDictionary(c => c.Apre, _ => 0, StringComparer.Ordinal);

            foreach (var riga in righePulite)
            {
                foreach (Match pm in Parola.Matches(Stringa.Replace(riga, "''")))
                {
                    var pd = pm.Value.ToUpperInvariant();
                    foreach (var (Apre, Chiude) in Coppie)
                    {
                        if (pd == Apre) squilibro[Apre]++;
                        else if (pd == Chiude) squilibro[Apre]--;
                    }
                }
            }

            var messaggi = new List<string>();
            foreach (var (Apre, Chiude) in Coppie)
            {
                int d = squilibro[Apre];
                if (d > 0)
                    messaggi.Add(d + " " + Apre + " senza " + Chiude);
                else if (d < 0)
                    messaggi.Add((-d) + " " + Chiude + " senza " + Apre);
            }
            return messaggi;
        }

        /// <summary>
        /// Solo notazione IEC, non parole riservate: lettera o '_' in testa, poi lettere, cifre e
        /// '_', senza "__" e senza '_' finale.
        /// </summary>
        public static bool IdentificatoreIec(string? nome)
            => !string.IsNullOrEmpty(nome) && Identificatore.IsMatch(nome!)
               && nome!.IndexOf("__", StringComparison.Ordinal) < 0
               && !nome.EndsWith("_", StringComparison.Ordinal);
    }
}
