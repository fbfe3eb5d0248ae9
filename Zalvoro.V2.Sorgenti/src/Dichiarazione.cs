using System;
using System.Collections.Generic;

namespace Zalvoro.V2.Sorgenti
{
    /// <summary>
    /// Un oggetto dichiarato dentro un testo sorgente: tipo, nome, riga e linguaggio.
    /// </summary>
    public sealed class Dichiarazione
    {
        /// <param name="linguaggio">
        /// Il linguaggio dichiarato dell'oggetto, vuoto se il formato non lo dice.
        /// </param>
        public Dichiarazione(string tipo, string nome, int riga,
                             string linguaggio = "", bool diSicurezza = false)
        {
            Tipo = tipo ?? "";
            Nome = nome ?? "";
            Riga = riga;
            Linguaggio = linguaggio ?? "";
            DiSicurezza = diSicurezza;
        }

        /// <summary>Normalizzato a maiuscolo ("FUNCTION_BLOCK", "FUNCTION", "PROGRAM", "ROUTINE"...).</summary>
        public string Tipo { get; }
        public string Nome { get; }
        /// <summary>0 quando la riga non e' nota.</summary>
        public int Riga { get; }
        /// <summary>"ST", "RLL", il tipo della routine, oppure vuoto se sconosciuto.</summary>
        public string Linguaggio { get; }
        public bool DiSicurezza { get; }

        public override string ToString() => Tipo + " " + Nome + " (riga " + Riga + ")";
    }

    /// <summary>Le utilita' di lettura comuni ai lettori.</summary>
    public static class Lettura
    {
        /// <summary>
        /// Le dichiarazioni del file, o nessuna se il file manca o non si sa leggerlo. Non lancia.
        /// </summary>
        public static IReadOnlyList<Dichiarazione> Leggi(ILettoreSorgente lettore, string percorso)
        {
            try
            {
                return System.IO.File.Exists(percorso)
                    ? lettore.Dichiarazioni(System.IO.File.ReadAllText(percorso))
                    : Array.Empty<Dichiarazione>();
            }
            catch (Exception)
            {
                return Array.Empty<Dichiarazione>();
            }
        }

        /// <summary>Il tipo dell'unica dichiarazione del file col nome atteso, "" se non c'e'.</summary>
        public static string TipoDi(ILettoreSorgente lettore, string percorso, string nomeAtteso)
        {
            var t = Leggi(lettore, percorso);
            if (t.Count != 1) return "";
            return string.Equals(t[0].Nome, nomeAtteso, StringComparison.OrdinalIgnoreCase) ? t[0].Tipo : "";
        }

        /// <summary>L'unica dichiarazione col nome atteso, oppure null.</summary>
        public static Dichiarazione? Unica(ILettoreSorgente lettore, string percorso, string nomeAtteso)
        {
            var t = Leggi(lettore, percorso);
            if (t.Count != 1) return null;
            return string.Equals(t[0].Nome, nomeAtteso, StringComparison.OrdinalIgnoreCase) ? t[0] : null;
        }

        /// <summary>
        /// La riga senza i suoi commenti; <paramref name="dentroCommento"/> dice se un commento
        /// (* ... *) resta aperto dalla riga precedente e viene aggiornato per la successiva.
        /// </summary>
        public static string SenzaCommenti(string riga, ref bool dentroCommento)
        {
            var s = riga;
            if (dentroCommento) { int f = s.IndexOf("*)", StringComparison.Ordinal); if (f < 0) return ""; s = s.Substring(f + 2); dentroCommento = false; }
            while (true)
            {
                int a = s.IndexOf("(*", StringComparison.Ordinal);
                if (a < 0) break;
                int d = s.IndexOf("//", StringComparison.Ordinal);
                if (d >= 0 && d < a) break;
                int b = s.IndexOf("*)", a + 2, StringComparison.Ordinal);
                if (b < 0) { s = s.Substring(0, a); dentroCommento = true; break; }
                s = s.Substring(0, a) + " " + s.Substring(b + 2);
            }
            int c = s.IndexOf("//", StringComparison.Ordinal);
            if (c >= 0) s = s.Substring(0, c);
            return s;
        }

        /// <summary>Le righe del testo, nell'ordine in cui compaiono.</summary>
        public static string[] Righe(string testo)
            => (testo ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
    }
}
