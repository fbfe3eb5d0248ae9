/*
 * STAND-IN for TIA Portal Openness (Siemens.Engineering): the PLC's external sources (the text of an
 * SCL file kept in the project's XML file), the generation of blocks and PLC data types from them,
 * the generation of a block's SCL source into a file, and the PLC data types (UDT) themselves.
 * Not the vendor's library.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Siemens.Engineering.Compiler;
using Siemens.Engineering.SW.Blocks;
using Siemens.Engineering.SW.Types;

namespace Siemens.Engineering.SW.ExternalSources
{
    public enum GenerateBlockOption { None }
    /// <summary>
    /// Only None exists here and GenerateSource ignores its options argument, so dependent blocks
    /// are never written alongside the chosen ones; Openness also offers WithDependencies for that.
    /// </summary>
    public enum GenerateOptions { None }
    public interface IGenerateSource { }

    public sealed class PlcExternalSourceSystemGroup
    {
        private readonly PlcSoftware _sw;
        internal PlcExternalSourceSystemGroup(PlcSoftware sw) { _sw = sw; }
        public PlcExternalSourceComposition ExternalSources { get { return new PlcExternalSourceComposition(_sw); } }

        /// <summary>
        /// Scrive nel file la sorgente SCL di ogni blocco: intestazione, sezioni dell'interfaccia
        /// (membro : tipo [:= valore iniziale];), BEGIN, il testo SCL delle reti, END_. Un blocco che
        /// non e' in SCL ne' un DB non ha testo da scrivere, un file che esiste gia' non si sovrascrive:
        /// errore e file non scritto.
        /// </summary>
        public void GenerateSource(IEnumerable<IGenerateSource> plcBlocks, FileInfo sourceFile, GenerateOptions generateOptions)
        {
            if (sourceFile.Exists) throw new IOException("The file already exists: " + sourceFile.FullName);
            var testo = new StringBuilder();
            foreach (PlcBlock b in plcBlocks)
            {
                if (b.ProgrammingLanguage != ProgrammingLanguage.SCL && b.ProgrammingLanguage != ProgrammingLanguage.DB)
                    throw new InvalidOperationException("The block '" + b.Name + "' is programmed in " + b.ProgrammingLanguage + ": no source can be generated from it.");
                var tipo = b is FB ? "FUNCTION_BLOCK" : b is FC ? "FUNCTION" : b is OB ? "ORGANIZATION_BLOCK" : "DATA_BLOCK";
                var sezioni = b.Corpo.Elements("AttributeList").Elements("Interface").Elements().Elements().ToList();
                var ritorno = sezioni.Where(x => (string)x.Attribute("Name") == "Return").Elements().Select(m => (string)m.Attribute("Datatype")).FirstOrDefault();
                testo.Append(tipo + " \"" + b.Name + "\"" + (b is FC ? " : " + (ritorno ?? "Void") : b is InstanceDB ? " \"" + ((InstanceDB)b).InstanceOfName + "\"" : "") + "\r\n");
                foreach (var x in sezioni.Where(x => Sezioni.ContainsKey((string)x.Attribute("Name") ?? "")))
                    testo.Append(Sezioni[(string)x.Attribute("Name")] + "\r\n" + string.Concat(x.Elements().Where(m => m.Name.LocalName == "Member").Select(m => "  " + (string)m.Attribute("Name") + " : " + (string)m.Attribute("Datatype")
                        + string.Concat(m.Elements().Where(v => v.Name.LocalName == "StartValue").Select(v => " := " + v.Value)) + ";\r\n")) + "END_VAR\r\n");
                testo.Append("BEGIN\r\n" + string.Join("\r\n", b.Corpo.Descendants().Where(t => t.Name.LocalName == "StructuredText").Select(t => t.Value.Trim())) + "\r\nEND_" + tipo + "\r\n\r\n");
            }
            File.WriteAllText(sourceFile.FullName, testo.ToString());
        }

        private static readonly Dictionary<string, string> Sezioni = new Dictionary<string, string>
            { { "Input", "VAR_INPUT" }, { "Output", "VAR_OUTPUT" }, { "InOut", "VAR_IN_OUT" }, { "Static", "VAR" }, { "Temp", "VAR_TEMP" }, { "Constant", "VAR CONSTANT" } };
    }

    public sealed class PlcExternalSourceComposition
    {
        private readonly PlcSoftware _sw;
        internal PlcExternalSourceComposition(PlcSoftware sw) { _sw = sw; }

        /// <summary>La sorgente resta nel progetto con il testo del file, sotto il nome dato.</summary>
        public PlcExternalSource CreateFromFile(string name, string path)
        {
            if (_sw.X.Elements("SorgenteEsterna").Any(s => string.Equals((string)s.Attribute("Nome"), name, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException("An external source named '" + name + "' already exists.");
            var x = new XElement("SorgenteEsterna", new XAttribute("Nome", name), File.ReadAllText(path));
            _sw.X.Add(x);
            _sw.Progetto.Modificato();
            return new PlcExternalSource(_sw, x);
        }
    }

    public sealed class PlcExternalSource
    {
        private readonly PlcSoftware _sw; private readonly XElement _x;
        internal PlcExternalSource(PlcSoftware sw, XElement x) { _sw = sw; _x = x; }
        public string Name { get { return (string)_x.Attribute("Nome"); } }
        public void Delete() { _x.Remove(); _sw.Progetto.Modificato(); }

        private static readonly Regex Inerte = new Regex(@"\(\*[\s\S]*?\*\)|/\*[\s\S]*?\*/|//[^\r\n]*|'(?:\$.|[^'$\r\n])*'");
        private static readonly Regex Parola = new Regex(@"(?<![#.""\w])(END_)?(FUNCTION_BLOCK|FUNCTION|ORGANIZATION_BLOCK|DATA_BLOCK|TYPE)\b", RegexOptions.IgnoreCase);
        private static readonly Regex Nome = new Regex(@"\G\s+(?:""([^""]+)""|([A-Za-z_]\w*))");

        /// <summary>
        /// Genera ogni blocco o tipo che il testo dichiara (FUNCTION_BLOCK, FUNCTION, ORGANIZATION_BLOCK,
        /// DATA_BLOCK, TYPE, ognuno chiuso dal suo END_): un nome nuovo prende il primo numero libero
        /// della sua famiglia, un nome esistente dello stesso tipo e' sostituito col suo numero. Il codice
        /// dopo BEGIN resta nella rete SCL del blocco. Nessuna dichiarazione, o una non chiusa: errore e
        /// niente generato.
        /// </summary>
        public IList<object> GenerateBlocksFromSource(GenerateBlockOption options)
        {
            var testo = (string)_x;
            var pulito = Inerte.Replace(testo, m => Regex.Replace(m.Value, @"[^\r\n]", " "));
            var dichiarati = new List<Dichiarato>();
            Dichiarato aperto = null;
            foreach (Match m in Parola.Matches(pulito))
            {
                var tipo = m.Groups[2].Value.ToUpperInvariant();
                if (m.Groups[1].Success)
                {
                    if (aperto != null && aperto.Tipo == tipo) { aperto.Fine = m.Index; dichiarati.Add(aperto); aperto = null; }
                    continue;
                }
                if (aperto != null) throw new InvalidOperationException("Source " + Name + ": the declaration of '" + aperto.Nome + "' is not closed with END_" + aperto.Tipo + " before " + tipo + ".");
                var n = Nome.Match(pulito, m.Index + m.Length);
                if (!n.Success) throw new InvalidOperationException("Source " + Name + ": " + tipo + " without a name.");
                aperto = new Dichiarato { Tipo = tipo, Nome = n.Groups[1].Success ? n.Groups[1].Value : n.Groups[2].Value, Inizio = n.Index + n.Length };
            }
            if (aperto != null) throw new InvalidOperationException("Source " + Name + ": the declaration of '" + aperto.Nome + "' is not closed with END_" + aperto.Tipo + ".");
            if (dichiarati.Count == 0) throw new InvalidOperationException("Source " + Name + ": the text declares no block or PLC data type.");

            var generati = new List<object>();
            foreach (var d in dichiarati)
            {
                if (d.Tipo == "TYPE")
                {
                    // A PLC data type generated in this stub gets only its name, and the members
                    // declared between TYPE and END_TYPE are dropped; TIA Portal builds the type
                    // with those members.
                    var tipo = new XElement("Tipo", new XElement("Document", new XElement("Engineering", new XAttribute("version", "V" + Registro.Versione)),
                        new XElement("SW.Types.PlcStruct", new XAttribute("ID", "0"), new XElement("AttributeList", new XElement("Name", d.Nome)))));
                    var gia = _sw.X.Elements("Tipo").FirstOrDefault(t => string.Equals(new PlcType(_sw, t).Name, d.Nome, StringComparison.OrdinalIgnoreCase));
                    if (gia != null) gia.ReplaceWith(tipo); else _sw.X.Add(tipo);
                    generati.Add(new PlcType(_sw, tipo));
                    continue;
                }
                var classe = d.Tipo == "FUNCTION_BLOCK" ? "FB" : d.Tipo == "FUNCTION" ? "FC" : d.Tipo == "ORGANIZATION_BLOCK" ? "OB" : "GlobalDB";
                var esistente = _sw.BlockGroup.Blocks.FirstOrDefault(b => string.Equals(b.Name, d.Nome, StringComparison.OrdinalIgnoreCase));
                if (esistente != null && esistente.GetType().Name != classe) throw new InvalidOperationException("Source " + Name + ": '" + d.Nome + "' already exists as another kind of block.");
                var numero = esistente != null ? esistente.Number : 1;
                var usati = _sw.BlockGroup.Blocks.Where(b => Famiglia(b.GetType().Name) == Famiglia(classe)).Select(b => b.Number).ToList();
                while (esistente == null && usati.Contains(numero)) numero++;
                // Only the text after BEGIN is kept, as the network's SCL. The VAR sections before
                // it give the block no interface here, and a DATA_BLOCK gets neither members nor
                // start values, whereas TIA Portal generates them from the declarations.
                var inizio = Regex.Match(pulito.Substring(d.Inizio, d.Fine - d.Inizio), @"\bBEGIN\b", RegexOptions.IgnoreCase);
                var corpo = new XElement("SW.Blocks." + classe, new XAttribute("ID", "0"),
                    new XElement("AttributeList", new XElement("Name", d.Nome), new XElement("Number", numero), new XElement("ProgrammingLanguage", classe == "GlobalDB" ? "DB" : "SCL")));
                if (classe != "GlobalDB") corpo.Add(new XElement("ObjectList", new XElement("SW.Blocks.CompileUnit", new XAttribute("ID", "1"), new XAttribute("CompositionName", "CompileUnits"),
                    new XElement("AttributeList", new XElement("NetworkSource", new XElement("StructuredText", new XElement("Text", inizio.Success ? testo.Substring(d.Inizio + inizio.Index + inizio.Length, d.Fine - d.Inizio - inizio.Index - inizio.Length).Trim() : ""))),
                        new XElement("ProgrammingLanguage", "SCL")))));
                var blocco = new XElement("Blocco", new XAttribute("Coerente", "false"), new XElement("Document", new XElement("Engineering", new XAttribute("version", "V" + Registro.Versione)), corpo));
                if (esistente != null) esistente.X.ReplaceWith(blocco); else _sw.X.Add(blocco);
                generati.Add(PlcBlock.Da(_sw, blocco));
            }
            _sw.Progetto.Modificato();
            return generati;
        }

        private static string Famiglia(string classe) { return classe == "GlobalDB" || classe == "InstanceDB" ? "DB" : classe; }
        private sealed class Dichiarato { public string Tipo, Nome; public int Inizio, Fine; }
    }
}

namespace Siemens.Engineering.SW.Types
{
    public sealed class PlcTypeSystemGroup
    {
        private readonly PlcSoftware _sw;
        internal PlcTypeSystemGroup(PlcSoftware sw) { _sw = sw; }
        public IList<PlcType> Types { get { return _sw.X.Elements("Tipo").Select(t => new PlcType(_sw, t)).ToList(); } }
        /// <summary>
        /// This is always empty in this stub, so every PLC data type sits at the top level; in TIA
        /// Portal, data types can also be kept in user groups.
        /// </summary>
        public IList<PlcTypeSystemGroup> Groups { get { return new List<PlcTypeSystemGroup>(); } }
    }

    public sealed class PlcType : IEngineeringServiceProvider
    {
        private readonly PlcSoftware _sw; private readonly XElement _x;
        internal PlcType(PlcSoftware sw, XElement x) { _sw = sw; _x = x; }
        public string Name { get { return PlcBlock.Attributo(_x.Element("Document").Element("SW.Types.PlcStruct"), "Name"); } }

        public void Export(FileInfo path, ExportOptions exportOptions)
        {
            if (path.Exists) throw new IOException("The file already exists: " + path.FullName);
            new XDocument(new XDeclaration("1.0", "utf-8", null), new XElement(_x.Element("Document"))).Save(path.FullName);
        }

        public T GetService<T>() where T : class, IEngineeringService
        {
            return typeof(T) == typeof(ICompilable) ? (T)(object)new CompilatoreTipo(this, _sw) : null;
        }

        /// <summary>Compila il tipo: ha un nome, che nessun blocco usa.</summary>
        private sealed class CompilatoreTipo : ICompilable
        {
            private readonly PlcType _t; private readonly PlcSoftware _sw;
            internal CompilatoreTipo(PlcType t, PlcSoftware sw) { _t = t; _sw = sw; }
            public CompilerResult Compile()
            {
                var percorso = _sw.Name + "/PLC data types/" + _t.Name;
                // Compiling here checks only that the name is not empty and is not used by a
                // block. Member data types are not checked, unlike in TIA Portal's compiler.
                var errore = _t.Name.Length == 0 ? "The PLC data type has no name." : _sw.BlockGroup.Blocks.Any(b => string.Equals(b.Name, _t.Name, StringComparison.OrdinalIgnoreCase)) ? "The name is also used by a block." : null;
                var stato = errore == null ? CompilerResultState.Success : CompilerResultState.Error;
                var figli = errore == null ? null : new List<CompilerResultMessage> { new CompilerResultMessage(percorso, stato, errore, null) };
                return new CompilerResult(stato, errore == null ? 0 : 1, 0, new List<CompilerResultMessage> { new CompilerResultMessage(percorso, stato, errore == null ? "Block was successfully compiled." : "Block was not compiled.", figli) });
            }
        }
    }
}
