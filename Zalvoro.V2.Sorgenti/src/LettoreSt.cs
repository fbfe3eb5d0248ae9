/*
 * Finds IEC 61131-3 unit headers in ST text one line at a time. Dichiarazioni strips comments with
 * Lettura.SenzaCommenti, carrying the open-comment flag from line to line. It matches a header at
 * the start of each cleaned line and records the upper-cased keyword, the name as written, a
 * 1-based line number and language "ST". Osservazioni reports either no header at all or more than
 * one.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Zalvoro.V2.Sorgenti
{
    /// <summary>
    /// Le intestazioni delle unita' di programma IEC 61131-3 in un testo ST: PROGRAM,
    /// FUNCTION_BLOCK, FUNCTION, INTERFACE e TYPE.
    /// </summary>
    public sealed class LettoreSt : ILettoreSorgente
    {
        public string Formato => "ST IEC 61131-3";

        public IReadOnlyList<Dichiarazione> Dichiarazioni(string testo)
        {
            var res = new List<Dichiarazione>();
            // Shared across lines, so a header inside a (* ... *) block spanning several lines is
            // not counted.
            bool commento = false;
            int numero = 0;
            foreach (var r in Lettura.Righe(testo))
            {
                // Incremented before use, so the first line is 1.
                numero++;
                var pulita = Lettura.SenzaCommenti(r, ref commento);
                var m = Intestazione.Match(pulita);
                if (m.Success)
                {
                    var tipo = m.Groups[1].Value.ToUpperInvariant();
                    var nome = m.Groups["n"].Value;
                    // Le parole dopo l'intestazione (EXTENDS, IMPLEMENTS...) non sono nomi.
                    if (!Riservata(nome)) res.Add(new Dichiarazione(tipo, nome, numero, "ST"));
                }
            }
            return res;
        }

        public IReadOnlyList<string> Osservazioni(string testo)
        {
            var d = new List<string>();
            var dic = Dichiarazioni(testo);
            if (dic.Count == 0) d.Add("nessuna intestazione PROGRAM, FUNCTION_BLOCK, FUNCTION, INTERFACE o TYPE trovata");
            if (dic.Count > 1) d.Add($"{dic.Count} unita' dichiarate nello stesso file: l'import ne accetta una sola per file");
            return d;
        }

        /// <summary>
        /// A captured word in this set is not taken as a name, and the header is dropped.
        /// </summary>
        private static bool Riservata(string nome) => nome.ToUpperInvariant() switch
        {
            "EXTENDS" or "IMPLEMENTS" or "VAR_OUTPUT" or "VAR" or "VAR_INPUT" or "STRUCT" or "END_TYPE" => true,
            _ => false,
        };

        /// <summary>
        /// Anchored at the line start, so END_FUNCTION_BLOCK never matches; it is case-insensitive,
        /// so "function_block PUBLIC Motore" gives FUNCTION_BLOCK and Motore. Only the first header
        /// on a line is seen.
        /// </summary>
        private static readonly Regex Intestazione = new Regex(
            @"^\s*(FUNCTION_BLOCK|FUNCTION|PROGRAM|INTERFACE|TYPE)\b" +
            @"(?:\s+(?:PUBLIC|PRIVATE|PROTECTED|INTERNAL|FINAL|ABSTRACT)\b)*" +
            @"\s+(?<n>[A-Za-z_][A-Za-z0-9_]*)",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);
    }
}
