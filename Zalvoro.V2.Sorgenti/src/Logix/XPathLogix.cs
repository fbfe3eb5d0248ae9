using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Zalvoro.V2.Sorgenti.Logix
{
    /// <summary>
    /// Gli indirizzi di un pezzo di un progetto Logix, come li vuole
    /// <c>ControlProject.Addresses.GetRoutineWithXPath</c>: la forma con <c>[@Name='…']</c>.
    /// </summary>
    public static class XPathLogix
    {
        // Il nome messo nell'indirizzo.
        static readonly Regex NomeNellIndirizzo = new Regex(@"^[A-Za-z_][A-Za-z0-9_]*$", RegexOptions.CultureInvariant);

        static string N(string nome, string cosa)
        {
            var n = nome ?? "";
            if (n.Length == 0 || n.Length > NomiLogix.LunghezzaMassima || !NomeNellIndirizzo.IsMatch(n))
                throw new ArgumentException($"«{n}» non e' un nome Logix valido per {cosa} (lettera o trattino basso in testa, poi lettere, cifre e trattini bassi, " +
                                            $"al massimo {NomiLogix.LunghezzaMassima} caratteri): non lo metto in un indirizzo dell'SDK.");
            return n;
        }

        /// <summary>L'indirizzo di una routine.</summary>
        /// <example>
        /// <code>
        /// // una routine Structured Text di un programma
        /// var xpath = XPathLogix.Routine("MainProgram", "AlimentaPsu");
        /// </code>
        /// </example>
        public static string Routine(string programma, string routine)
        { return $"Controller/Programs/Program[@Name='{N(programma, "un programma")}']/Routines/Routine[@Name='{N(routine, "una routine")}']"; }

        /// <summary>L'indirizzo di un programma.</summary>
        public static string Programma(string programma)
        { return $"Controller/Programs/Program[@Name='{N(programma, "un programma")}']"; }

        /// <summary>L'indirizzo di un Add-On Instruction.</summary>
        public static string Aoi(string nome)
        { return $"Controller/AddOnInstructionDefinitions/AddOnInstructionDefinition[@Name='{N(nome, "un AOI")}']"; }

        /// <summary>L'indirizzo di un tipo.</summary>
        public static string Tipo(string nome)
        { return $"Controller/DataTypes/DataType[@Name='{N(nome, "un tipo")}']"; }

        /// <summary>L'indirizzo di un tag del controllore.</summary>
        public static string TagController(string nome)
        { return $"Controller/Tags/Tag[@Name='{N(nome, "un tag")}']"; }

        /// <summary>L'indirizzo di un tag di programma.</summary>
        public static string TagProgramma(string programma, string nome)
        { return $"Controller/Programs/Program[@Name='{N(programma, "un programma")}']/Tags/Tag[@Name='{N(nome, "un tag")}']"; }

        /// <summary>L'indirizzo dei tag del controllore o, se si da' un programma, dei tag di quel programma.</summary>
        public static string TuttiITag(string programma = "")
        {
            return string.IsNullOrEmpty(programma) ? "Controller/Tags/Tag" : $"Controller/Programs/Program[@Name='{N(programma, "un programma")}']/Tags/Tag";
        }

        static readonly Regex Parte = new Regex(@"(\w+)\[@Name='([^']*)'\]", RegexOptions.CultureInvariant);

        /// <summary>Le coppie <c>tag</c> / nome di un indirizzo dell'SDK, nell'ordine in cui stanno.</summary>
        public static IReadOnlyList<KeyValuePair<string, string>> Parti(string xpath)
        {
            return Parte.Matches(xpath ?? "").Cast<Match>()
                .Select(m => new KeyValuePair<string, string>(m.Groups[1].Value, m.Groups[2].Value)).ToList();
        }
    }
}
