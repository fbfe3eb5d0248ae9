/*
 * Turns descriptions of routines, programs, Add-On Instructions, user types and tags into complete
 * L5X import documents, returned as text. Each public builder first validates the context with
 * Richiedi and each name with RichiediNome. It then checks Function Block calls in the Structured
 * Text bodies against the declared operand types, and builds its target element with the shared
 * helpers Tag, TagLocale, Parametro, Dati and AggiungiDescrizione. The target is wrapped in the
 * element from Controller and passed to Documento, which adds the RSLogix5000Content root and
 * serialises the tree. No state is kept between calls, and rejected input is reported with an
 * ArgumentException before any text is produced.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace Zalvoro.V2.Sorgenti.Logix
{
    /// <summary>
    /// Genera i documenti «ad albero intero» che Studio 5000 importa con Import File.
    /// </summary>
    /// <remarks>
    /// Tutto il contenuto di un documento sta sotto &lt;Controller&gt;. Le righe del corpo sono
    /// elementi Line numerati in CDATA: per questo «]]>» nel codice viene rifiutato.
    /// </remarks>
    public static class GeneratoreL5x
    {
        /// <summary>Revisione dello schema dichiarata nei documenti generati.</summary>
        public const string SchemaRevision = "1.0";

        /// <summary>Opzioni per gli oggetti dell'integrazione dentro il Controller context.</summary>
        public const string OpzioniExport = "Context";

        /// <summary>Prefisso del membro che ospita i BOOL: nascosto, SINT, e' la convenzione con cui
        /// Studio 5000 impacchetta i BOOL di un tipo (RM014D pp. 68-70).</summary>
        public const string PrefissoOspite = "ZZZZZZZZZZ";

        /// <summary>
        /// Una routine di un programma, in Structured Text.
        /// </summary>
        /// <param name="programma">Il programma in cui va: <i>MainProgram</i>, se la routine e' il punto di
        /// ingresso del controllore.</param>
        public static string Routine(ContestoL5x ctx, string programma, RoutineSt routine,
            IReadOnlyList<TagNuovo>? tagController = null, IReadOnlyList<TagNuovo>? tagProgramma = null)
        {
            // Validation runs before any XML is built, so a bad controller name, software revision
            // or routine name fails without partial output.
            Richiedi(ctx);
            RichiediNome(programma, "programma");
            RichiediNome(routine.Nome, "routine");
            // Program tags are listed before controller tags, and ControllaOperandiFbd keeps the
            // first declaration of each name, so a program tag shadows a controller tag with the
            // same name in this check.
            ControllaOperandiFbd(new[] { routine.Corpo }, Dichiarati(tagProgramma, tagController));

            // In this single-routine form the program is only context, with Use taken from
            // OpzioniExport, while the routine is marked as the target; no MainRoutineName or
            // other program attributes are written here.
            var prog = new XElement("Program",
                new XAttribute("Use", OpzioniExport),
                new XAttribute("Name", programma));
            // A null or empty program tag list produces no Tags element at all.
            if (tagProgramma is { Count: > 0 })
            {
                prog.Add(new XElement("Tags",
                    new XAttribute("Use", OpzioniExport), tagProgramma.Select(Tag)));
            }
            prog.Add(new XElement("Routines",
                new XAttribute("Use", OpzioniExport), RoutineElemento(routine, bersaglio: true)));

            // I tag del controller stanno sul controller.
            var controller = Controller(ctx);
            // Controller tags are attached to the Controller element, outside Programs, so their
            // scope in the document is the controller, not the program.
            if (tagController is { Count: > 0 })
            {
                controller.Add(new XElement("Tags",
                    new XAttribute("Use", OpzioniExport), tagController.Select(Tag)));
            }
            controller.Add(new XElement("Programs", new XAttribute("Use", OpzioniExport), prog));
            // The document is named after the routine and gets the subtype ST, which only this
            // builder sets.
            return Documento(ctx, routine.Nome, "Routine", "ST", controller);
        }

        /// <summary>
        /// Un programma: contenitore di una o piu' routine.
        /// </summary>
        /// <param name="nome">Il nome del programma.</param>
        /// <param name="descrizione">Testo semplice oppure null: diventa il &lt;Description&gt; in CDATA.</param>
        /// <param name="routinePrincipale">La routine principale, fra quelle del programma; se e' vuota
        /// il programma non ne dichiara una.</param>
        public static string Programma(ContestoL5x ctx, string nome, string? descrizione,
            string? routinePrincipale, IReadOnlyList<RoutineSt> routine,
            IReadOnlyList<TagNuovo>? tagProgramma = null,
            IReadOnlyList<TagNuovo>? tagController = null)
        {
            Richiedi(ctx);
            RichiediNome(nome, "programma");
            // An empty routine list is rejected before the main routine is looked up.
            if (routine.Count == 0)
            {
                throw new ArgumentException(
                    "Un programma senza routine non ha niente da eseguire.");
            }
            // The main routine name is matched case-insensitively; null or empty skips both this
            // check and the MainRoutineName attribute. For example "main" matches a routine named
            // "Main", but the attribute keeps the spelling passed in, "main".
            if (routinePrincipale is { Length: > 0 } && !routine.Any(r =>
                string.Equals(r.Nome, routinePrincipale, StringComparison.OrdinalIgnoreCase)))
            {
                throw new ArgumentException(
                    $"La routine principale «{routinePrincipale}» non e' fra quelle del programma.");
            }
            // Every routine body is checked against one combined declaration list, with program
            // tags first.
            ControllaOperandiFbd(routine.Select(r => r.Corpo),
                Dichiarati(tagProgramma, tagController));

            // Here the whole program is the target. Attributes are added in steps so that
            // MainRoutineName, when present, lands between TestEdits and Disabled.
            var prog = new XElement("Program",
                new XAttribute("Use", "Target"),
                new XAttribute("Name", nome),
                new XAttribute("TestEdits", "false"));
            if (routinePrincipale is { Length: > 0 })
            {
                prog.Add(new XAttribute("MainRoutineName", routinePrincipale));
            }
            prog.Add(new XAttribute("Disabled", "false"),
                new XAttribute("UseAsFolder", "false"));
            AggiungiDescrizione(prog, descrizione);

            // Unlike Routine, this always writes a Tags element, which is empty when there are no
            // program tags.
            prog.Add(new XElement("Tags",
                (tagProgramma ?? Array.Empty<TagNuovo>()).Select(Tag)));

            // The routines are built with bersaglio false, so none of them carries a Use
            // attribute.
            prog.Add(new XElement("Routines",
                routine.Select(r => RoutineElemento(r, bersaglio: false))));

            // I tag del controller vanno sul controller.
            var controller = Controller(ctx);
            if (tagController is { Count: > 0 })
            {
                controller.Add(new XElement("Tags",
                    new XAttribute("Use", OpzioniExport), tagController.Select(Tag)));
            }
            controller.Add(new XElement("Programs",
                new XAttribute("Use", OpzioniExport), prog));
            // Program documents are written without a subtype.
            return Documento(ctx, nome, "Program", null, controller);
        }

        // Le istruzioni FBD chiamate in Structured Text vogliono operandi dei tipi FBD_*: un tag
        // dichiarato con un altro tipo si segnala prima dell'import.
        private static void ControllaOperandiFbd(
            IEnumerable<string> corpi,
            IEnumerable<(string Nome, string Tipo)> dichiarati)
        {
            // Case-insensitive map from each declared tag name to its type. The type is passed
            // through NomiLogix.Normalizza before it is stored, and that stored form is what gets
            // compared with the values of OperandiFbd.
            var tipi = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var (nome, tipo) in dichiarati)
            {
                // Blank names are ignored. For a repeated name the first declaration wins, and
                // later ones are skipped rather than overwriting it.
                if (string.IsNullOrWhiteSpace(nome) || tipi.ContainsKey(nome))
                {
                    continue;
                }
                tipi[nome] = NomiLogix.Normalizza(tipo);
            }

            foreach (var riga in corpi)
            {
                // Each body is scanned as a whole, and a null body counts as empty. For text such
                // as "TONR(Ritardo, ...)" group 1 is TONR and group 2 is Ritardo; only the first
                // argument is captured.
                foreach (Match chiamata in ChiamataFbd.Matches(riga ?? ""))
                {
                    var funzione = chiamata.Groups[1].Value.ToUpperInvariant();
                    var argomento = chiamata.Groups[2].Value;
                    // The regex alternatives are exactly the keys of OperandiFbd, so this lookup
                    // always finds an entry.
                    var atteso = OperandiFbd[funzione];
                    // Only arguments declared in the given lists are checked, so an undeclared
                    // name passes. Suppose Ritardo's stored type is TIMER and it is used with
                    // TONR: TIMER differs from FBD_TIMER, so this throws, and the message adds the
                    // note about ladder types.
                    if (tipi.TryGetValue(argomento, out var dichiarato) && dichiarato != atteso)
                    {
                        throw new ArgumentException(
                            $"«{argomento}» e' dichiarato {dichiarato}, ma {funzione} in Structured Text di Logix lavora su un tag " +
                            $"{atteso}{(dichiarato == "TIMER" || dichiarato == "COUNTER" ? $" ({dichiarato} e' il tipo delle istruzioni ladder)" : "")}. " +
                            $"Dichiara «{argomento}» come {atteso}.");
                    }
                }
            }
        }

        /// <summary>
        /// Flattens the given tag lists in argument order into name and type pairs, skipping null
        /// lists. The order matters because ControllaOperandiFbd keeps the first pair it sees for
        /// each name.
        /// </summary>
        private static IEnumerable<(string Nome, string Tipo)> Dichiarati(
            params IReadOnlyList<TagNuovo>?[] elenchi) =>
            elenchi.Where(e => e != null).SelectMany(e => e!)
                .Select(t => (t.Nome, t.Tipo));

        /// <summary>
        /// With bersaglio true the routine itself is the import target. Every routine gets Type ST,
        /// then its optional description, then the numbered STContent, in that order.
        /// </summary>
        private static XElement RoutineElemento(RoutineSt r, bool bersaglio)
        {
            RichiediNome(r.Nome, "routine");
            var e = new XElement("Routine");
            if (bersaglio)
            {
                e.Add(new XAttribute("Use", "Target"));
            }
            e.Add(new XAttribute("Name", r.Nome), new XAttribute("Type", "ST"));
            AggiungiDescrizione(e, r.Descrizione);
            e.Add(ContenutoSt(r.Corpo));
            return e;
        }

        /// <summary>
        /// StLogix.Righe does the splitting into lines. Each line becomes a Line element, numbered
        /// from zero in order, with its text in a CDATA section; a body split into two lines gives
        /// Number 0 and 1.
        /// </summary>
        private static XElement ContenutoSt(string corpo)
        {
            var righe = StLogix.Righe(corpo);
            if (righe.Count == 0)
            {
                throw new ArgumentException("Il corpo ST e' vuoto.");
            }
            // The check is made line by line, because each line gets its own CDATA section.
            if (righe.Any(r => r.Contains("]]>")))
            {
                throw new ArgumentException("Il corpo ST contiene «]]>», che chiuderebbe la " +
                    "sezione CDATA dell'L5X in mezzo al codice.");
            }
            return new XElement("STContent",
                righe.Select((riga, i) => new XElement("Line",
                    new XAttribute("Number", i.ToString(CultureInfo.InvariantCulture)),
                    new XCData(riga))));
        }

        /// <summary>
        /// Un'Add-On Instruction: i parametri, i tag locali e la logica, che diventa il corpo della
        /// routine <i>Logic</i>.
        /// </summary>
        /// <param name="parametri">I parametri in ordine; <i>EnableIn</i> ed <i>EnableOut</i> sono di sistema,
        /// si aggiungono da soli.</param>
        /// <param name="tagLocali">I tag locali.</param>
        /// <param name="revisione">Revisione nel formato <i>maggiore.minore</i> (RM014D p. 98); se manca
        /// vale 1.0.</param>
        /// <param name="logica">Il corpo Structured Text della routine Logic.</param>
        public static string Aoi(ContestoL5x ctx, string nome, string? descrizione,
            string? revisione, IReadOnlyList<ParametroAoi> parametri,
            IReadOnlyList<TagNuovo> tagLocali, string logica)
        {
            Richiedi(ctx);
            RichiediNome(nome, "Add-On Instruction");
            // A null or blank revision falls back to SchemaRevision, "1.0". Otherwise surrounding
            // spaces are trimmed before the format check.
            var rev = string.IsNullOrWhiteSpace(revisione) ? SchemaRevision : revisione!.Trim();
            // Accepts one to five digits, optionally followed by a dot and one to five more
            // digits. So "2" and "1.10" pass, while "1.2.3" and "v1.0" fail.
            if (!System.Text.RegularExpressions.Regex.IsMatch(rev, @"^\d{1,5}(\.\d{1,5})?$"))
            {
                throw new ArgumentException($"Revisione dell'AOI «{rev}» non valida: la forma e' " +
                    "Maggiore.Minore, per esempio 1.0 (RM014D p. 98).");
            }

            // Nomi unici fra parametri e tag locali; «EnableIn» ed «EnableOut» sono riservati.
            var visti = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "EnableIn", "EnableOut" };
            // Parameters and local tags share one case-insensitive name set that starts with the
            // two system parameters. So "enablein" is rejected as a parameter or local tag, and a
            // local tag cannot reuse a parameter name.
            foreach (var p in parametri)
            {
                RichiediNome(p.Nome, "parametro");
                if (!visti.Add(p.Nome))
                {
                    throw new ArgumentException($"Il parametro «{p.Nome}» compare due volte " +
                        "(EnableIn ed EnableOut sono di sistema).");
                }
            }
            foreach (var t in tagLocali)
            {
                RichiediNome(t.Nome, "tag locale");
                if (!visti.Add(t.Nome))
                {
                    throw new ArgumentException($"Il nome «{t.Nome}» e' gia' un parametro o un tag locale.");
                }
            }

            // Local tags come before parameters in the declaration list. All names are already
            // known to be unique, so this order does not change the outcome.
            ControllaOperandiFbd(new[] { logica },
                Dichiarati(tagLocali).Concat(parametri.Select(p => (p.Nome, p.Tipo))));
            // One timestamp, the context's Quando converted to UTC by Iso, serves as both the
            // creation and the edit date. CreatedBy and EditedBy both take ctx.Autore.
            var now = Iso(ctx.Quando);
            // The AOI's SoftwareRevision carries a leading "v", as in "v37.00"; the root attribute
            // written by Documento has no prefix.
            var aoi = new XElement("AddOnInstructionDefinition",
                new XAttribute("Use", "Target"),
                new XAttribute("Name", nome),
                new XAttribute("Revision", rev),
                new XAttribute("ExecutePrescan", "false"),
                new XAttribute("ExecutePostscan", "false"),
                new XAttribute("ExecuteEnableInFalse", "false"),
                new XAttribute("CreatedDate", now),
                new XAttribute("CreatedBy", ctx.Autore),
                new XAttribute("EditedDate", now),
                new XAttribute("EditedBy", ctx.Autore),
                new XAttribute("SoftwareRevision", "v" + ctx.RevisioneSoftware));
            AggiungiDescrizione(aoi, descrizione);

            // The two system BOOL parameters always come first, followed by the caller's
            // parameters in the order given.
            var par = new XElement("Parameters",
                ParametroDiSistema("EnableIn", "Input", "Enable Input - System Defined Parameter"),
                ParametroDiSistema("EnableOut", "Output", "Enable Output - System Defined Parameter"));
            foreach (var p in parametri)
            {
                par.Add(Parametro(p));
            }
            aoi.Add(par);
            // Local tags go through TagLocale, which writes LocalTag elements whose initial data
            // sits under DefaultData rather than Data.
            aoi.Add(new XElement("LocalTags", tagLocali.Select(TagLocale)));
            // The logic always becomes a single ST routine named Logic, with no Use attribute and
            // no description.
            aoi.Add(new XElement("Routines",
                new XElement("Routine",
                    new XAttribute("Name", "Logic"),
                    new XAttribute("Type", "ST"),
                    ContenutoSt(logica))));

            // Il nome del documento e' quello dell'AOI, cosi' il file si riconosce da se'.
            var controller = Controller(ctx);
            controller.Add(new XElement("AddOnInstructionDefinitions",
                new XAttribute("Use", OpzioniExport), aoi));
            // AOI documents are written without a subtype.
            return Documento(ctx, nome, "AddOnInstructionDefinition", null, controller);
        }

        // External access di sistema e' Read Only (RM014D p. 108).
        private static XElement ParametroDiSistema(string nome, string uso, string descrizione) => new("Parameter",
            new XAttribute("Name", nome), new XAttribute("TagType", "Base"),
            new XAttribute("DataType", "BOOL"), new XAttribute("Usage", uso),
            new XAttribute("Radix", "Decimal"),
            new XAttribute("Required", "false"), new XAttribute("Visible", "false"),
            new XAttribute("ExternalAccess", "Read Only"),
            new XElement("Description", new XCData(descrizione)),
            new XElement("DefaultData", new XAttribute("Format", "Decorated"),
                new XElement("DataValue",
                    new XAttribute("DataType", "BOOL"), new XAttribute("Radix", "Decimal"),
                    new XAttribute("Value", "0"))));

        /// <summary>
        /// Builds one caller parameter. It normalises the usage and the type, enforces the
        /// Input/Output restrictions, writes the attributes in a fixed order, and adds default data
        /// only for Input and Output.
        /// </summary>
        private static XElement Parametro(ParametroAoi p)
        {
            // An unrecognised usage, such as "both", makes UsoNormalizzato return null, and the ??
            // turns that into the exception.
            var uso = UsoNormalizzato(p.Uso) ?? throw new ArgumentException(
                $"Il parametro «{p.Nome}» ha uso «{p.Uso}»: ammessi Input, Output, InOut (RM014D p. 107).");
            var tipo = NomiLogix.TipoScritto(p.Tipo);
            RichiediNome(tipo, "tipo del parametro");
            // An Input or Output must have a type listed in NomiLogix.AmmessiInputOutputAoi and
            // must be a scalar; anything else has to be declared InOut. As a result, a Dimensions
            // attribute can only appear on an InOut parameter.
            if (uso != "InOut")
            {
                if (!NomiLogix.AmmessiInputOutputAoi.Contains(tipo))
                {
                    throw new ArgumentException($"Il parametro {uso} «{p.Nome}» e' {tipo}: un Input o un Output di un " +
                        "AOI puo' essere solo BOOL, SINT, INT, DINT o REAL (RM014D p. 103). " +
                        "Un tipo strutturato, un array o un LINT va passato come InOut.");
                }
                if (p.Dimensione > 0)
                {
                    throw new ArgumentException($"Il parametro {uso} «{p.Nome}» e' un array: gli array si passano come InOut (RM014D p. 104).");
                }
            }

            var e = new XElement("Parameter",
                new XAttribute("Name", p.Nome), new XAttribute("TagType", "Base"),
                new XAttribute("DataType", tipo), new XAttribute("Usage", uso));
            if (p.Dimensione > 0)
            {
                e.Add(new XAttribute("Dimensions", p.Dimensione.ToString(CultureInfo.InvariantCulture)));
            }
            // Radix is written only when NomiLogix.EAtomico accepts the type, so structured InOut
            // parameters carry none.
            if (NomiLogix.EAtomico(tipo))
            {
                e.Add(new XAttribute("Radix", NomiLogix.Radix(tipo)));
            }
            // InOut forces both Required and Visible to true, whatever the caller asked. For Input
            // and Output the caller's flags decide.
            e.Add(
                new XAttribute("Required", p.Richiesto || uso == "InOut" ? "true" : "false"),
                new XAttribute("Visible", p.Visibile || uso == "InOut" ? "true" : "false"));
            // External access solo per Input e Output, non per InOut.
            if (uso != "InOut")
            {
                // An Output is read-only from outside, while an Input is read/write.
                e.Add(new XAttribute("ExternalAccess", uso == "Output" ? "Read Only" : "Read/Write"));
            }
            AggiungiDescrizione(e, p.Descrizione);

            // InOut parameters get no default data. For Input and Output the initial value must
            // convert for the type; when ValoreDecorato returns null, the parameter is rejected.
            if (uso != "InOut")
            {
                var valore = NomiLogix.ValoreDecorato(tipo, p.Valore)
                    ?? throw new ArgumentException(
                        $"Il valore iniziale «{p.Valore}» del parametro «{p.Nome}» non e' un {tipo}.");
                e.Add(new XElement("DefaultData", new XAttribute("Format", "Decorated"),
                    new XElement("DataValue",
                        new XAttribute("DataType", tipo),
                        new XAttribute("Radix", NomiLogix.Radix(tipo)),
                        new XAttribute("Value", valore))));
            }
            return e;
        }

        /// <summary>
        /// Usage names are trimmed, matched case-insensitively, and accepted in English or Italian.
        /// " Uscita " gives "Output" and "IN_OUT" gives "InOut"; null or any other text gives null.
        /// </summary>
        private static string? UsoNormalizzato(string? uso) => (uso ?? "").Trim().ToLowerInvariant() switch
        {
            "input" or "ingresso" => "Input",
            "output" or "uscita" => "Output",
            "inout" or "in_out" => "InOut",
            _ => null,
        };

        /// <summary>
        /// AOI local tags always get Read/Write access and no Constant attribute, and their initial
        /// data comes from Dati under the element name DefaultData.
        /// </summary>
        private static XElement TagLocale(TagNuovo t)
        {
            var tipo = NomiLogix.TipoScritto(t.Tipo);
            RichiediNome(tipo, "tipo del tag locale");
            var e = new XElement("LocalTag",
                new XAttribute("Name", t.Nome), new XAttribute("DataType", tipo));
            if (t.Dimensione > 0)
            {
                e.Add(new XAttribute("Dimensions", t.Dimensione.ToString(CultureInfo.InvariantCulture)));
            }

            if (NomiLogix.EAtomico(tipo))
            {
                e.Add(new XAttribute("Radix", NomiLogix.Radix(tipo)));
            }
            e.Add(new XAttribute("ExternalAccess", "Read/Write"));
            AggiungiDescrizione(e, t.Descrizione);

            // Dati returns null for non-atomic types other than a scalar TIMER, and in that case
            // no default data is written.
            var dati = Dati(tipo, t.Dimensione, t.Valore, t.Nome, "DefaultData");
            if (dati != null)
            {
                e.Add(dati);
            }
            return e;
        }

        // Il valore iniziale in forma Decorated: un atomico, un array di atomici a zero o un TIMER a
        // riposo; per gli altri tipi nessun dato.
        private static XElement? Dati(string tipo, int dimensione, string? valore, string nome, string elemento)
        {
            // There are four outcomes. An atomic scalar gets its converted value, an atomic array
            // gets the same value in every element, a scalar TIMER gets all members at zero, and
            // anything else gets null. A value supplied for an array or a non-atomic type is an
            // error.
            if (NomiLogix.EAtomico(tipo))
            {
                // A scalar atomic needs a value that ValoreDecorato accepts for the type; a null
                // result rejects the tag.
                if (dimensione == 0)
                {
                    var v = NomiLogix.ValoreDecorato(tipo, valore) ?? throw new ArgumentException(
                        $"Il valore iniziale «{valore}» di «{nome}» non e' un {tipo}.");
                    return new XElement(elemento, new XAttribute("Format", "Decorated"),
                        new XElement("DataValue",
                            new XAttribute("DataType", tipo),
                            new XAttribute("Radix", NomiLogix.Radix(tipo)),
                            new XAttribute("Value", v)));
                }
                if (!string.IsNullOrWhiteSpace(valore))
                {
                    throw new ArgumentException($"«{nome}» e' un array: i valori iniziali di un array non si scrivono da qui, parte a zero.");
                }
                // Il valore zero del tipo, per ogni elemento.
                var zero = NomiLogix.ValoreDecorato(tipo, "");
                // A DINT of dimension 3 gives an Array with Dimensions "3" and three Element
                // children indexed "[0]", "[1]" and "[2]", each with the same Value.
                return new XElement(elemento,
                    new XAttribute("Format", "Decorated"),
                    new XElement("Array",
                        new XAttribute("DataType", tipo),
                        new XAttribute("Dimensions", dimensione.ToString(CultureInfo.InvariantCulture)),
                        new XAttribute("Radix", NomiLogix.Radix(tipo)),
                        Enumerable.Range(0, dimensione).Select(i => new XElement("Element",
                            new XAttribute("Index", "[" + i.ToString(CultureInfo.InvariantCulture) + "]"),
                            new XAttribute("Value", zero)))));
            }

            // A non-atomic tag cannot take an initial value from here, and that includes a TIMER.
            if (!string.IsNullOrWhiteSpace(valore))
            {
                throw new ArgumentException($"«{nome}» e' di tipo {tipo}: il valore iniziale si scrive solo per i tipi atomici.");
            }

            // Un TIMER a riposo: tutti i membri a zero.
            if (tipo == "TIMER" && dimensione == 0)
            {
                // The structure lists the members in the order PRE, ACC, EN, TT, DN, each with
                // value "0".
                return new XElement(elemento,
                    new XAttribute("Format", "Decorated"),
                    new XElement("Structure",
                        new XAttribute("DataType", "TIMER"),
                        Membro("PRE", "DINT", "0"),
                        Membro("ACC", "DINT", "0"),
                        Membro("EN", "BOOL", "0"),
                        Membro("TT", "BOOL", "0"),
                        Membro("DN", "BOOL", "0")));
            }
            // Other structured types and TIMER arrays get no data element.
            return null;
        }

        /// <summary>
        /// Radix is left out for BOOL members and fixed to Decimal for all other types.
        /// </summary>
        private static XElement Membro(string nome, string tipo, string valore)
        {
            var e = new XElement("DataValueMember", new XAttribute("Name", nome),
                new XAttribute("DataType", tipo));
            if (tipo != "BOOL")
            {
                e.Add(new XAttribute("Radix", "Decimal"));
            }
            e.Add(new XAttribute("Value", valore));
            return e;
        }

        // Il tipo di utente, membro per membro. I BOOL consecutivi stanno come bit in un SINT nascosto
        // (RM014D p. 70), otto per ospite.
        public static string Udt(ContestoL5x ctx, string nome, string? descrizione, IReadOnlyList<MembroUdt> membri)
        {
            Richiedi(ctx);
            RichiediNome(nome, "tipo");
            // A type with no members is rejected before anything is built.
            if (membri.Count == 0)
            {
                throw new ArgumentException("Un tipo senza membri non ha niente da contenere.");
            }

            // Member names must be unique, compared case-insensitively. ospite is the currently
            // open hidden SINT that receives BOOL bits, and bit is the next free bit number in it,
            // from 0 to 7.
            var visti = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var elenco = new XElement("Members");
            XElement? ospite = null;
            int bit = 0;
            foreach (var m in membri)
            {
                RichiediNome(m.Nome, "membro");
                if (!visti.Add(m.Nome))
                {
                    throw new ArgumentException($"Il membro «{m.Nome}» compare due volte.");
                }
                var tipo = NomiLogix.TipoScritto(m.Tipo);
                RichiediNome(tipo, "tipo del membro");
                // Negative dimensions are rejected; zero means a scalar member.
                if (m.Dimensione < 0)
                {
                    throw new ArgumentException($"Dimensione negativa per «{m.Nome}».");
                }

                if (tipo == "BOOL")
                {
                    if (m.Dimensione > 0)
                    {
                        throw new ArgumentException($"«{m.Nome}» e' un array di BOOL: il manuale non descrive come si scrive in un UDT, e non lo invento. Usa un DINT e i suoi bit.");
                    }
                    // A new host is opened when none is open or the open one already holds eight
                    // bits, so consecutive BOOLs share hosts eight at a time.
                    if (ospite == null || bit == 8)
                    {
                        // Nessun ospite o ospite pieno: nuovo byte.
                        var nome2 = PrefissoOspite + nome + elenco.Elements().Count().ToString(CultureInfo.InvariantCulture);
                        // The host name is PrefissoOspite, then the type name, then the count of
                        // members written so far. Take type "Valvola" with BOOLs A and B, then
                        // DINT C, then BOOL D. A opens host "…Valvola0" (count 0) and takes bit 0,
                        // and B takes bit 1. C closes the host, and D opens "…Valvola4" (four
                        // members written) at bit 0. Any name over 40 characters is rejected.
                        if (nome2.Length > 40)
                        {
                            throw new ArgumentException($"Il membro nascosto che ospita i BOOL si " +
                                $"chiamerebbe «{nome2}», oltre i {40} caratteri. Accorcia il nome del tipo.");
                        }
                        ospite = new XElement("Member",
                            new XAttribute("Name", nome2), new XAttribute("DataType", "SINT"),
                            new XAttribute("Dimension", "0"), new XAttribute("Radix", "Decimal"),
                            new XAttribute("Hidden", "true"), new XAttribute("ExternalAccess", "Read/Write"));
                        elenco.Add(ospite);
                        bit = 0;
                    }
                    // Each BOOL becomes a visible BIT member that points at its hidden host
                    // through Target and BitNumber.
                    var b = new XElement("Member",
                        new XAttribute("Name", m.Nome), new XAttribute("DataType", "BIT"),
                        new XAttribute("Dimension", "0"), new XAttribute("Radix", "Decimal"),
                        new XAttribute("Hidden", "false"),
                        new XAttribute("Target", (string)ospite.Attribute("Name")!),
                        new XAttribute("BitNumber", bit.ToString(CultureInfo.InvariantCulture)),
                        new XAttribute("ExternalAccess", "Read/Write"));
                    AggiungiDescrizione(b, m.Descrizione);
                    elenco.Add(b);
                    // After the eighth BOOL in a host, bit reaches 8, so the next BOOL opens a new
                    // host.
                    bit++;
                    continue;
                }

                // A member whose type name equals the name of the type being defined, in any
                // letter case, is rejected.
                if (string.Equals(tipo, nome, StringComparison.OrdinalIgnoreCase))
                {
                    throw new ArgumentException($"Il tipo «{nome}» non puo' contenere se stesso.");
                }
                // A non-BOOL member ends the current run of BOOLs, so the next BOOL opens a new
                // host even if the previous one still had free bits.
                ospite = null;
                bit = 0;
                // Non-atomic members still get Radix Decimal, and the dimension is written as
                // given, with 0 for a scalar.
                var e = new XElement("Member",
                    new XAttribute("Name", m.Nome), new XAttribute("DataType", tipo),
                    new XAttribute("Dimension", m.Dimensione.ToString(CultureInfo.InvariantCulture)),
                    new XAttribute("Radix", NomiLogix.EAtomico(tipo) ? NomiLogix.Radix(tipo) : "Decimal"),
                    new XAttribute("Hidden", "false"),
                    new XAttribute("ExternalAccess", "Read/Write"));
                AggiungiDescrizione(e, m.Descrizione);
                elenco.Add(e);
            }

            var dt = new XElement("DataType",
                new XAttribute("Use", "Target"), new XAttribute("Name", nome),
                new XAttribute("Family", "NoFamily"), new XAttribute("Class", "User"));
            // The description, if any, goes into DataType before the Members element.
            AggiungiDescrizione(dt, descrizione);
            dt.Add(elenco);
            var controller = Controller(ctx);
            controller.Add(new XElement("DataTypes", new XAttribute("Use", OpzioniExport), dt));
            return Documento(ctx, nome, "DataType", null, controller);
        }

        // Il tag del documento: «Base», con il valore iniziale se ce n'e' uno.
        private static XElement Tag(TagNuovo t)
        {
            RichiediNome(t.Nome, "tag");
            var tipo = NomiLogix.TipoScritto(t.Tipo);
            RichiediNome(tipo, "tipo del tag");
            // Negative dimensions are rejected here, before Dati sees them; zero means a scalar
            // tag.
            if (t.Dimensione < 0)
            {
                throw new ArgumentException($"Dimensione negativa per «{t.Nome}».");
            }

            var e = new XElement("Tag",
                new XAttribute("Name", t.Nome), new XAttribute("TagType", "Base"),
                new XAttribute("DataType", tipo));
            if (t.Dimensione > 0)
            {
                e.Add(new XAttribute("Dimensions", t.Dimensione.ToString(CultureInfo.InvariantCulture)));
            }
            if (NomiLogix.EAtomico(tipo))
            {
                e.Add(new XAttribute("Radix", NomiLogix.Radix(tipo)));
            }
            // Every tag is written as non-constant, with Read/Write access.
            e.Add(
                new XAttribute("Constant", "false"), new XAttribute("ExternalAccess", "Read/Write"));
            AggiungiDescrizione(e, t.Descrizione);

            // Controller and program tags put their initial data under Data, while AOI local tags
            // use DefaultData; the rules in Dati are otherwise the same.
            var dati = Dati(tipo, t.Dimensione, t.Valore, t.Nome, "Data");
            if (dati != null)
            {
                e.Add(dati);
            }
            return e;
        }

        // Il contenitore di un documento ad albero intero, con il nome del controller.
        private static XElement Controller(ContestoL5x ctx) => new("Controller",
            new XAttribute("Use", OpzioniExport),
            new XAttribute("Name", ctx.Controller));

        /// <summary>
        /// Wraps a controller element in the RSLogix5000Content root, whose TargetName and
        /// TargetType name the object being imported, and serialises the result to text.
        /// </summary>
        private static string Documento(ContestoL5x ctx, string bersaglio, string tipo,
            string? sottotipo, XElement controller)
        {
            // The root's SoftwareRevision is the context revision exactly as given, for example
            // "37.00", with no "v" prefix.
            var root = new XElement("RSLogix5000Content",
                new XAttribute("SchemaRevision", SchemaRevision),
                new XAttribute("SoftwareRevision", ctx.RevisioneSoftware),
                new XAttribute("TargetName", bersaglio),
                new XAttribute("TargetType", tipo));
            if (sottotipo != null)
            {
                root.Add(new XAttribute("TargetSubType", sottotipo));
            }
            // ExportDate uses the DataExport text form, not the ISO form used for the AOI dates.
            root.Add(
                new XAttribute("ContainsContext", "true"),
                new XAttribute("ExportDate", DataExport(ctx.Quando)),
                new XAttribute("ExportOptions", OpzioniExport));
            root.Add(new XComment(" Generato da Zalvoro: PROPOSTO, non importato e non " +
                "compilato finche' Studio 5000 non l'ha fatto. "));
            root.Add(controller);

            // The XML declaration reuses SchemaRevision as its version, so it reads "1.0".
            var doc = new XDocument(new XDeclaration(SchemaRevision, "UTF-8", "yes"), root);
            // Output is UTF-8 without a byte order mark, indented with tabs, with CRLF line ends.
            var impostazioni = new XmlWriterSettings
            {
                Encoding = new UTF8Encoding(false),
                Indent = true,
                IndentChars = "\t",
                NewLineChars = "\r\n",
                OmitXmlDeclaration = false,
            };
            using var ms = new MemoryStream();
            // The writer must be disposed before ms.ToArray is called, so that its buffered output
            // is flushed into the stream; reading earlier could return an incomplete document.
            using (var w = XmlWriter.Create(ms, impostazioni))
            {
                doc.Save(w);
            }
            return Encoding.UTF8.GetString(ms.ToArray());
        }

        /// <summary>
        /// Null, empty or whitespace-only text adds nothing. Otherwise the untrimmed text goes into
        /// a CDATA Description appended at the current end of the element, so callers invoke this
        /// at the point where the description must appear.
        /// </summary>
        private static void AggiungiDescrizione(XElement e, string? testo)
        {
            if (string.IsNullOrWhiteSpace(testo))
            {
                return;
            }
            if (testo!.Contains("]]>"))
            {
                throw new ArgumentException("Una descrizione non puo' contenere «]]>».");
            }
            e.Add(new XElement("Description", new XCData(testo)));
        }

        /// <summary>
        /// Checks the two context fields every public builder relies on: the controller name,
        /// through RichiediNome, and the format of the software revision.
        /// </summary>
        private static void Richiedi(ContestoL5x ctx)
        {
            RichiediNome(ctx.Controller, "controllore");
            // The revision needs one to three digits, a dot and exactly two digits. So "37.00" and
            // "5.10" pass, while "37.0" and "v37.00" fail; a null revision is treated as empty and
            // fails.
            if (!Regex.IsMatch(ctx.RevisioneSoftware ?? "", @"^\d{1,3}\.\d{2}$"))
            {
                throw new ArgumentException(
                    $"Versione di Logix Designer «{ctx.RevisioneSoftware}» non valida: si scrive " +
                    "come negli export, per esempio 37.00. E' quella del progetto in cui il file " +
                    "entrera', non si indovina.");
            }
        }

        // Il tipo di operando che ogni istruzione FBD vuole in Structured Text.
        public static readonly IReadOnlyDictionary<string, string> OperandiFbd =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["TONR"] = "FBD_TIMER",
                ["TOFR"] = "FBD_TIMER",
                ["RTOR"] = "FBD_TIMER",
                ["CTUD"] = "FBD_COUNTER",
                ["OSRI"] = "FBD_ONESHOT",
                ["OSFI"] = "FBD_ONESHOT",
            };

        /// <summary>
        /// Finds a call to one of the six FBD instructions, ignoring case, and captures the
        /// instruction name plus the identifier right after the opening parenthesis. The \b
        /// prevents a match inside a longer word such as "XTONR(".
        /// </summary>
        private static readonly Regex ChiamataFbd = new(
            @"\b(TONR|TOFR|RTOR|CTUD|OSRI|OSFI)\s*\(\s*([A-Za-z_][A-Za-z0-9_]*)",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        /// <summary>
        /// Writes the weekday, month, day, time and year in the invariant culture, using the
        /// offset's own clock time without converting it to UTC.
        /// </summary>
        public static string DataExport(DateTimeOffset quando) =>
            quando.ToString("ddd MMM dd HH:mm:ss yyyy", CultureInfo.InvariantCulture);

        /// <summary>
        /// Converts to UTC and writes milliseconds plus a literal Z, so the same instant gives the
        /// same text whatever its offset.
        /// </summary>
        public static string Iso(DateTimeOffset quando) =>
            quando.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

        /// <summary>
        /// All name checking is delegated to NomiLogix.Problema; a non-null result becomes an
        /// ArgumentException whose message names the role passed in che.
        /// </summary>
        private static void RichiediNome(string? nome, string che)
        {
            var problema = NomiLogix.Problema(nome);
            if (problema != null)
            {
                throw new ArgumentException($"Nome del {che} non valido: {problema}.");
            }
        }
    }
}
