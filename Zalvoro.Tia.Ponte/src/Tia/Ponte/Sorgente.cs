using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Zalvoro.V2.Formati;

namespace Zalvoro.V2.Tia.Ponte
{
    /// <summary>
    /// Legge un sorgente per elencarne le dichiarazioni di blocco: tipo, nome e riga.
    /// Due formati: il XML (pacchetto V2, un blocco solo) e l'ST/SCL (una o piu'
    /// dichiarazioni).
    /// </summary>
    internal static class Sorgente
    {
        /// <summary>
        /// Primo token di intestazione, seguito dal nome tra virgolette o semplice.
        /// Include TYPE.
        /// </summary>
        private static readonly Regex Intestazione =
            new Regex(@"^\s*(?<k>FUNCTION_BLOCK|ORGANIZATION_BLOCK|DATA_BLOCK|FUNCTION|TYPE)\s+" +
                      @"(""(?<q>[^""]+)""|(?<n>[A-Za-z_][A-Za-z0-9_]*))",
                      RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public sealed class Dichiarato
        {
            public string Tipo;     // FUNCTION_BLOCK | ORGANIZATION_BLOCK | DATA_BLOCK | FUNCTION | TYPE
            public string Nome;
            public int Riga;
        }

        /// <summary>
        /// Restituisce le dichiarazioni trovate nel sorgente. Un file .xml da' un solo
        /// blocco alla riga 1; un sorgente ST/SCL si legge riga per riga, saltando i
        /// commenti.
        /// </summary>
        public static List<Dichiarato> Leggi(string percorso)
        {
            if (Path.GetExtension(percorso).Equals(".xml", StringComparison.OrdinalIgnoreCase))
            {
                var xml = Formati.BloccoXml.Leggi(percorso);
                return new List<Dichiarato> { new Dichiarato { Tipo = xml.Tipo, Nome = xml.Nome, Riga = 1 } };
            }

            var trovati = new List<Dichiarato>();
            int riga = 0;
            bool dentro = false;

            foreach (string raw in File.ReadAllLines(percorso))
            {
                riga++;
                string riga1 = raw;

                // Un commento che prosegue dalla riga precedente resta tale fino a
                // chiudersi: qui si toglie fino a *) prima di guardare l'intestazione.
                if (dentro)
                {
                    int fine = riga1.IndexOf("*)", StringComparison.Ordinal);
                    if (fine < 0) continue;
                    riga1 = riga1.Substring(fine + 2);
                    dentro = false;
                }

                // (* ... *) puo' chiudersi sulla stessa riga: allora si toglie solo il
                // commento. Quando non si chiude, la riga resta spoglia e il commento
                // continua in quelle dopo.
                int apro = riga1.IndexOf("(*", StringComparison.Ordinal);
                if (apro >= 0)
                {
                    int chiudo = riga1.IndexOf("*)", apro + 2, StringComparison.Ordinal);
                    if (chiudo < 0) { riga1 = riga1.Substring(0, apro); dentro = true; }
                    else            { riga1 = riga1.Substring(0, apro) + riga1.Substring(chiudo + 2); }
                }

                int doppio = riga1.IndexOf("//", StringComparison.Ordinal);
                if (doppio >= 0) riga1 = riga1.Substring(0, doppio);

                var m = Intestazione.Match(riga1);
                if (!m.Success) continue;

                string nome = m.Groups["q"].Success ? m.Groups["q"].Value : m.Groups["n"].Value;
                trovati.Add(new Dichiarato
                {
                    Tipo = m.Groups["k"].Value.ToUpperInvariant(),
                    Nome = nome,
                    Riga = riga
                });
            }
            return trovati;
        }
    }
}
