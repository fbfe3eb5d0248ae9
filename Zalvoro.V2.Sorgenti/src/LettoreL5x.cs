/*
 * Reads a Logix 5000 L5X export, which is XML, and turns each element marked Use="Target" into a
 * Dichiarazione with its type, name, line, language and safety flag. Osservazioni produces its
 * messages in a fixed order. Unreadable XML or a wrong root is reported alone. Otherwise it
 * reports the target count, then checks each target's rungs through LettoreRll, then adds error
 * results from ValidatoreL5x, then rechecks ST routine text through StLogix. Both public methods
 * parse the text through XmlL5x.Carica.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Zalvoro.V2.Sorgenti.Logix;

namespace Zalvoro.V2.Sorgenti
{
    /// <summary>
    /// L5X, il formato di esportazione di Logix 5000: un bersaglio (Use="Target") per file.
    /// </summary>
    public sealed class LettoreL5x : ILettoreSorgente
    {
        public string Formato => "L5X (Logix 5000)";

        public IReadOnlyList<Dichiarazione> Dichiarazioni(string testo)
        {
            var doc = Carica(testo, out _);
            // Text that cannot be parsed, or that has a different root, gives an empty list rather
            // than an error; Osservazioni is where those cases are reported.
            if (doc?.Root == null || doc.Root.Name.LocalName != "RSLogix5000Content")
                return Array.Empty<Dichiarazione>();

            var res = new List<Dichiarazione>();
            // Descendants excludes the root itself, and the comparison with "Target" is ordinal,
            // so Use="target" is not picked up.
            foreach (var e in doc.Root.Descendants().Where(x => (string?)x.Attribute("Use") == "Target"))
            {
                var tipo = TipoDi(e.Name.LocalName);
                var nome = (string?)e.Attribute("Name") ?? "";
                // A rung exported on its own has no Name, so it takes the name of the nearest
                // enclosing Routine, or "" if there is none.
                if (tipo == "RUNG" && nome.Length == 0)
                    nome = (string?)e.Ancestors().FirstOrDefault(a => a.Name.LocalName == "Routine")
                                     ?.Attribute("Name") ?? "";
                // Only routines and rungs get a language: a Routine with Type="st" gives "ST", and
                // every rung is "RLL".
                var linguaggio = tipo switch
                {
                    "ROUTINE" => ((string?)e.Attribute("Type") ?? "").ToUpperInvariant(),
                    "RUNG" => "RLL",
                    _ => "",
                };
                // The line number is available only if the document was loaded with line
                // information; otherwise it is 0, the "unknown" value Dichiarazione uses.
                var riga = ((IXmlLineInfo)e).HasLineInfo() ? ((IXmlLineInfo)e).LineNumber : 0;
                res.Add(new Dichiarazione(tipo, nome, riga, linguaggio, DiSicurezza(e)));
            }
            return res;
        }

        public IReadOnlyList<string> Osservazioni(string testo)
        {
            var out_ = new List<string>();
            var doc = Carica(testo, out var problema);
            if (doc?.Root == null)
            {
                // Carica's error text is appended after a colon only when it is non-empty.
                out_.Add("il file non e' XML leggibile" + (problema.Length > 0 ? ": " + problema : ""));
                return out_;
            }
            if (doc.Root.Name.LocalName != "RSLogix5000Content")
            {
                out_.Add("la radice e' «" + doc.Root.Name.LocalName + "», non RSLogix5000Content: non e' un L5X");
                return out_;
            }

            // Reparses the same text; zero or several targets are reported, but the checks below
            // still run.
            var bersagli = Dichiarazioni(testo);
            if (bersagli.Count == 0)
                out_.Add("nessun elemento con Use=\"Target\": non si sa che cosa il file vuole importare");
            if (bersagli.Count > 1)
                out_.Add($"{bersagli.Count} bersagli nello stesso file: l'import ne accetta uno solo per file");

            foreach (var e in doc.Root.Descendants().Where(x => (string?)x.Attribute("Use") == "Target"))
            {
                // Solo i rung di questo bersaglio.
                var rung = e.Name.LocalName == "Rung"
                    ? new[] { e }
                    : e.Descendants().Where(x => x.Name.LocalName == "Rung").ToArray();
                // Each rung's Text child is split on top-level semicolons and should give exactly
                // one piece; "XIC(a)OTE(b);XIC(c)OTE(d);" gives "contiene 2 rung invece di uno". A
                // rung without a Number attribute is labelled "?".
                foreach (var r in rung)
                {
                    var numero = (string?)r.Attribute("Number") ?? "?";
                    var testoRung = r.Elements().FirstOrDefault(x => x.Name.LocalName == "Text")?.Value ?? "";
                    var esito = LettoreRll.Rung(testoRung);
                    if (esito.Count != 1)
                        out_.Add("rung " + numero + ": " + (esito.Count == 0
                            ? "vuoto"
                            : "contiene " + esito.Count + " rung invece di uno"));
                    else
                        foreach (var n in LettoreRll.Controlla(esito[0].testo, esito[0].chiuso))
                            out_.Add("rung " + numero + ": " + n);
                }
            }

            // Only errors are kept, and the "bersagli" code is skipped because the target count
            // has already been reported above; each line reads "Dove: Testo (Fonte)".
            foreach (var r in ValidatoreL5x.Valida(doc).Concat(ValidatoreL5x.RegoleDiImport(doc))
                                           .Where(x => x.EErrore && x.Codice != "bersagli"))
                out_.Add(r.Dove + ": " + r.Testo + " (" + r.Fonte + ")");

            // Il testo delle routine ST dei bersagli, riletto.
            foreach (var bersaglio in doc.Root.Descendants().Where(x => (string?)x.Attribute("Use") == "Target"))
                foreach (var rout in bersaglio.DescendantsAndSelf().Where(x =>
                    x.Name.LocalName == "Routine" && (string?)x.Attribute("Type") == "ST"))
                    foreach (var n in StLogix.Controlla(StLogix.Testo(rout)))
                        out_.Add("routine " + (string?)rout.Attribute("Name") + ": " + n);

            return out_;
        }

        /// <summary>Le righe del testo ST di una routine, nell'ordine.</summary>
        public static IReadOnlyList<string> RigheSt(XElement routine)
            => routine.Descendants().Where(x => x.Name.LocalName == "Line").Select(x => x.Value).ToList();

        /// <summary>Il tipo della dichiarazione per il nome dell'elemento L5X.</summary>
        private static string TipoDi(string elemento) => elemento switch
        {
            "Routine" => "ROUTINE",
            "Program" => "PROGRAM",
            "AddOnInstructionDefinition" => "AOI",
            "DataType" => "UDT",
            "Rung" => "RUNG",
            "Controller" => "CONTROLLER",
            _ => elemento.ToUpperInvariant(),
        };

        /// <summary>
        /// Safety is inherited: a Routine inside a Program with Class="safety" counts, because the
        /// comparison ignores case.
        /// </summary>
        private static bool DiSicurezza(XElement e)
        {
            foreach (var a in new[] { e }.Concat(e.Ancestors()))
                if (string.Equals((string?)a.Attribute("Class"), "Safety", StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        /// <summary>
        /// Callers treat a null document as unreadable and use the out text as the reason.
        /// </summary>
        private static XDocument? Carica(string testo, out string errore)
            => XmlL5x.Carica(testo, out errore);
    }
}
