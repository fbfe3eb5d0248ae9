/*
 * STAND-IN for TIA Portal Openness (Siemens.Engineering): PLC software, blocks, tag tables and the
 * compiler over the project's XML file. Not the vendor's library.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Siemens.Engineering.Compiler;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.Blocks;
using Siemens.Engineering.SW.Tags;

namespace Siemens.Engineering.SW
{
    public sealed class PlcSoftware : IEngineeringServiceProvider
    {
        internal readonly Project Progetto; internal readonly XElement X;
        internal PlcSoftware(Project p, XElement x) { Progetto = p; X = x; }
        public string Name { get { return (string)X.Attribute("Nome"); } }
        public PlcBlockSystemGroup BlockGroup { get { return new PlcBlockSystemGroup(this); } }
        public PlcTagTableSystemGroup TagTableGroup { get { return new PlcTagTableSystemGroup(this); } }
        public ExternalSources.PlcExternalSourceSystemGroup ExternalSourceGroup { get { return new ExternalSources.PlcExternalSourceSystemGroup(this); } }
        public Types.PlcTypeSystemGroup TypeGroup { get { return new Types.PlcTypeSystemGroup(this); } }

        public T GetService<T>() where T : class, IEngineeringService
        {
            return typeof(T) == typeof(ICompilable) ? (T)(object)new CompilatorePlc(this) : null;
        }
    }
}

namespace Siemens.Engineering.SW.Blocks
{
    public enum ProgrammingLanguage { Undef, LAD, FBD, STL, SCL, DB, GRAPH, ProDiag, CEM }

    public sealed class PlcBlockSystemGroup
    {
        private readonly PlcSoftware _sw;
        internal PlcBlockSystemGroup(PlcSoftware sw) { _sw = sw; }
        public string Name { get { return "Program blocks"; } }
        public PlcBlockComposition Blocks { get { return new PlcBlockComposition(_sw); } }
        /// <summary>
        /// Always empty in this stub, whereas Openness lists the user block groups.
        /// </summary>
        public IList<PlcBlockSystemGroup> Groups { get { return new List<PlcBlockSystemGroup>(); } }
        /// <summary>
        /// Always empty in this stub, whereas Openness lists the system block groups of the
        /// software.
        /// </summary>
        public IList<PlcBlockSystemGroup> SystemBlockGroups { get { return new List<PlcBlockSystemGroup>(); } }
    }

    public sealed class PlcBlockComposition : IEnumerable<PlcBlock>
    {
        private readonly PlcSoftware _sw;
        internal PlcBlockComposition(PlcSoftware sw) { _sw = sw; }
        public IEnumerator<PlcBlock> GetEnumerator() { return _sw.X.Elements("Blocco").Select(b => PlcBlock.Da(_sw, b)).GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        public IList<PlcBlock> Import(FileInfo path, ImportOptions importOptions)
        {
            var doc = XDocument.Load(path.FullName);
            var corpo = doc.Root == null || doc.Root.Name != "Document" ? null : doc.Root.Elements().FirstOrDefault(e => e.Name.LocalName.StartsWith("SW.Blocks.", StringComparison.Ordinal));
            if (corpo == null) throw new InvalidOperationException("The file is not a SimaticML block export: " + path.FullName);
            var nome = PlcBlock.Attributo(corpo, "Name");
            if (nome.Length == 0) throw new InvalidOperationException("The block in the file has no name.");
            var esistente = _sw.X.Elements("Blocco").FirstOrDefault(b => string.Equals(PlcBlock.Da(_sw, b).Name, nome, StringComparison.OrdinalIgnoreCase));
            var nuovo = new XElement("Blocco", new XAttribute("Coerente", "false"), new XElement(doc.Root));
            if (esistente != null)
            {
                if ((importOptions & ImportOptions.Override) == 0) throw new InvalidOperationException("The block '" + nome + "' already exists.");
                esistente.ReplaceWith(nuovo);
            }
            else _sw.X.Add(nuovo);
            _sw.Progetto.Modificato();
            return new List<PlcBlock> { PlcBlock.Da(_sw, nuovo) };
        }
    }

    public abstract class PlcBlock : ExternalSources.IGenerateSource
    {
        internal PlcSoftware Sw; internal XElement X;
        internal XElement Corpo { get { return X.Element("Document").Elements().First(e => e.Name.LocalName.StartsWith("SW.Blocks.", StringComparison.Ordinal)); } }

        internal static PlcBlock Da(PlcSoftware sw, XElement x)
        {
            PlcBlock b;
            var tipo = x.Element("Document").Elements().First(e => e.Name.LocalName.StartsWith("SW.Blocks.", StringComparison.Ordinal)).Name.LocalName;
            switch (tipo)
            {
                case "SW.Blocks.OB": b = new OB(); break;
                case "SW.Blocks.FB": b = new FB(); break;
                case "SW.Blocks.FC": b = new FC(); break;
                case "SW.Blocks.GlobalDB": b = new GlobalDB(); break;
                case "SW.Blocks.InstanceDB": b = new InstanceDB(); break;
                default: throw new InvalidOperationException("Unknown block kind " + tipo);
            }
            b.Sw = sw; b.X = x;
            return b;
        }

        internal static string Attributo(XElement corpo, string nome)
        {
            var a = corpo.Element("AttributeList");
            return a == null ? "" : ((string)a.Element(nome) ?? "").Trim();
        }

        public string Name { get { return Attributo(Corpo, "Name"); } }
        public int Number { get { int n; return int.TryParse(Attributo(Corpo, "Number"), out n) ? n : 0; } }
        public ProgrammingLanguage ProgrammingLanguage { get { ProgrammingLanguage l; return Enum.TryParse(Attributo(Corpo, "ProgrammingLanguage"), out l) ? l : ProgrammingLanguage.Undef; } }
        public bool IsConsistent { get { return (string)X.Attribute("Coerente") == "true"; } }
        public bool IsKnowHowProtected { get { return Corpo.Descendants().Any(e => e.Name.LocalName == "KnowHowProtection"); } }

        public void Export(FileInfo path, ExportOptions exportOptions)
        {
            if (path.Exists) throw new IOException("The file already exists: " + path.FullName);
            if (!IsConsistent) throw new InvalidOperationException("The block '" + Name + "' is inconsistent and cannot be exported.");
            new XDocument(new XDeclaration("1.0", "utf-8", null), new XElement(X.Element("Document"))).Save(path.FullName);
        }

        public void Delete() { X.Remove(); Sw.Progetto.Modificato(); }
    }

    public sealed class OB : PlcBlock { }
    public sealed class FB : PlcBlock { }
    public sealed class FC : PlcBlock { }
    public sealed class GlobalDB : PlcBlock { }
    public sealed class InstanceDB : PlcBlock { public string InstanceOfName { get { return Attributo(Corpo, "InstanceOfName"); } } }
}

namespace Siemens.Engineering.SW.Tags
{
    public sealed class PlcTagTableSystemGroup
    {
        private readonly PlcSoftware _sw;
        internal PlcTagTableSystemGroup(PlcSoftware sw) { _sw = sw; }
        public string Name { get { return "PLC tags"; } }
        public IList<PlcTagTable> TagTables { get { return _sw.X.Elements("TabellaTag").Select(t => new PlcTagTable(_sw, t)).ToList(); } }
        /// <summary>
        /// Always empty in this stub, whereas Openness lists the user tag table groups.
        /// </summary>
        public IList<PlcTagTableSystemGroup> Groups { get { return new List<PlcTagTableSystemGroup>(); } }
    }

    public sealed class PlcTagTable
    {
        private readonly PlcSoftware _sw; private readonly XElement _x;
        internal PlcTagTable(PlcSoftware sw, XElement x) { _sw = sw; _x = x; }
        public string Name { get { return (string)_x.Attribute("Nome"); } }
        public PlcTagComposition Tags { get { return new PlcTagComposition(_sw, _x); } }
        /// <summary>
        /// Always a new empty list in this stub, whereas Openness lists the user constants of the
        /// table.
        /// </summary>
        public IList<PlcTag> UserConstants { get { return new List<PlcTag>(); } }
        /// <summary>
        /// Always a new empty list in this stub, whereas Openness lists the system constants of the
        /// table.
        /// </summary>
        public IList<PlcTag> SystemConstants { get { return new List<PlcTag>(); } }

        /// <summary>La tabella come documento SimaticML (SW.Tags.PlcTagTable con i suoi SW.Tags.PlcTag).</summary>
        public void Export(FileInfo path, ExportOptions exportOptions)
        {
            if (path.Exists) throw new IOException("The file already exists: " + path.FullName);
            new XDocument(new XDeclaration("1.0", "utf-8", null), new XElement("Document",
                new XElement("SW.Tags.PlcTagTable", new XAttribute("ID", "0"),
                    new XElement("AttributeList", new XElement("Name", Name)),
                    new XElement("ObjectList", Tags.Select((t, i) => new XElement("SW.Tags.PlcTag", new XAttribute("ID", (i + 1).ToString()),
                        new XElement("AttributeList", new XElement("DataTypeName", t.DataTypeName), new XElement("LogicalAddress", t.LogicalAddress), new XElement("Name", t.Name)),
                        new XElement("ObjectList", new XElement("MultilingualText", new XAttribute("CompositionName", "Comment"),
                            new XElement("ObjectList", new XElement("MultilingualTextItem", new XElement("AttributeList",
                                new XElement("Culture", "it-IT"), new XElement("Text", t.Comment.Items[0].Text))))))))))))
                .Save(path.FullName);
        }
    }

    public sealed class PlcTagComposition : IEnumerable<PlcTag>
    {
        private readonly PlcSoftware _sw; private readonly XElement _x;
        internal PlcTagComposition(PlcSoftware sw, XElement x) { _sw = sw; _x = x; }
        public IEnumerator<PlcTag> GetEnumerator() { return _x.Elements("Tag").Select(t => new PlcTag(_sw, t)).GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        public PlcTag Create(string name, string dataTypeName, string logicalAddress)
        {
            if (_sw.X.Elements("TabellaTag").Elements("Tag").Any(t => string.Equals((string)t.Attribute("Nome"), name, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException("A tag named '" + name + "' already exists.");
            var x = new XElement("Tag", new XAttribute("Nome", name), new XAttribute("Tipo", dataTypeName), new XAttribute("Indirizzo", logicalAddress ?? ""));
            _x.Add(x);
            _sw.Progetto.Modificato();
            return new PlcTag(_sw, x);
        }
    }

    public sealed class PlcTag
    {
        private readonly PlcSoftware _sw; private readonly XElement _x;
        internal PlcTag(PlcSoftware sw, XElement x) { _sw = sw; _x = x; }
        internal XElement X { get { return _x; } }
        public string Name
        {
            get { return (string)_x.Attribute("Nome"); }
            set
            {
                if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException("A tag name is required.");
                if (_sw.X.Elements("TabellaTag").Elements("Tag").Any(t => t != _x && string.Equals((string)t.Attribute("Nome"), value, StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidOperationException("A tag named '" + value + "' already exists.");
                _x.SetAttributeValue("Nome", value); _sw.Progetto.Modificato();
            }
        }
        public string DataTypeName { get { return (string)_x.Attribute("Tipo"); } set { _x.SetAttributeValue("Tipo", value); _sw.Progetto.Modificato(); } }
        public string LogicalAddress { get { return (string)_x.Attribute("Indirizzo") ?? ""; } set { _x.SetAttributeValue("Indirizzo", value); _sw.Progetto.Modificato(); } }
        /// <summary>
        /// Holds a single it-IT item in this stub, whereas Openness gives one item per language of
        /// the project.
        /// </summary>
        public MultilingualText Comment { get { return new MultilingualText("it-IT", (string)_x.Attribute("Commento"), t => { _x.SetAttributeValue("Commento", t); _sw.Progetto.Modificato(); }); } }
        public void Delete() { _x.Remove(); _sw.Progetto.Modificato(); }
    }
}

namespace Siemens.Engineering.Compiler
{
    public enum CompilerResultState { Success, Information, Warning, Error }

    public interface ICompilable : IEngineeringService
    {
        CompilerResult Compile();
    }

    public sealed class CompilerResultMessage
    {
        internal CompilerResultMessage(string path, CompilerResultState state, string description, IList<CompilerResultMessage> figli)
        { Path = path; State = state; Description = description; DateTime = System.DateTime.Now; Messages = figli ?? new List<CompilerResultMessage>(); }
        public string Path { get; private set; }
        public CompilerResultState State { get; private set; }
        public string Description { get; private set; }
        public DateTime DateTime { get; private set; }
        public IList<CompilerResultMessage> Messages { get; private set; }
        public int ErrorCount { get { return Messages.Count(m => m.State == CompilerResultState.Error); } }
        public int WarningCount { get { return Messages.Count(m => m.State == CompilerResultState.Warning); } }
    }

    public sealed class CompilerResult
    {
        internal CompilerResult(CompilerResultState s, int e, int w, IList<CompilerResultMessage> m) { State = s; ErrorCount = e; WarningCount = w; Messages = m; }
        public CompilerResultState State { get; private set; }
        public int ErrorCount { get; private set; }
        public int WarningCount { get; private set; }
        public IList<CompilerResultMessage> Messages { get; private set; }
    }

    /// <summary>
    /// Compila il software: numeri di blocco unici per famiglia (OB, FB, FC, DB), DB di istanza
    /// legati a un FB esistente, blocchi con nome e numero; i blocchi senza errori diventano coerenti.
    /// </summary>
    internal sealed class CompilatorePlc : ICompilable
    {
        private readonly PlcSoftware _sw;
        internal CompilatorePlc(PlcSoftware sw) { _sw = sw; }

        private static string Famiglia(PlcBlock b) { return b is OB ? "OB" : b is FB ? "FB" : b is FC ? "FC" : "DB"; }

        public CompilerResult Compile()
        {
            var blocchi = _sw.BlockGroup.Blocks.ToList();
            var figli = new List<CompilerResultMessage>();
            int errori = 0, avvisi = 0;
            foreach (var b in blocchi)
            {
                var problemi = new List<CompilerResultMessage>();
                var percorso = _sw.Name + "/Program blocks/" + b.Name;
                if (b.Name.Length == 0 || b.Number <= 0)
                    problemi.Add(new CompilerResultMessage(percorso, CompilerResultState.Error, "The block has no valid name or number.", null));
                var doppio = blocchi.FirstOrDefault(x => x != b && Famiglia(x) == Famiglia(b) && x.Number == b.Number);
                if (doppio != null)
                    problemi.Add(new CompilerResultMessage(percorso, CompilerResultState.Error, Famiglia(b) + " " + b.Number + " is also used by '" + doppio.Name + "'.", null));
                var istanza = b as InstanceDB;
                if (istanza != null && !blocchi.Any(x => x is FB && string.Equals(x.Name, istanza.InstanceOfName, StringComparison.OrdinalIgnoreCase)))
                    problemi.Add(new CompilerResultMessage(percorso, CompilerResultState.Error, "The instance data block refers to the missing function block '" + istanza.InstanceOfName + "'.", null));
                if (b is OB && !b.Corpo.Descendants().Any(e => e.Name.LocalName == "SW.Blocks.CompileUnit"))
                    problemi.Add(new CompilerResultMessage(percorso, CompilerResultState.Warning, "The organization block contains no network.", null));
                int e = problemi.Count(p => p.State == CompilerResultState.Error), w = problemi.Count(p => p.State == CompilerResultState.Warning);
                errori += e; avvisi += w;
                if (e == 0) b.X.SetAttributeValue("Coerente", "true");
                figli.Add(new CompilerResultMessage(percorso, e > 0 ? CompilerResultState.Error : w > 0 ? CompilerResultState.Warning : CompilerResultState.Success,
                    e > 0 ? "Block was not compiled." : "Block was successfully compiled.", problemi));
            }
            _sw.Progetto.Modificato();
            var stato = errori > 0 ? CompilerResultState.Error : avvisi > 0 ? CompilerResultState.Warning : CompilerResultState.Success;
            var radice = new CompilerResultMessage(_sw.Name, stato, "Compiling finished (errors: " + errori + "; warnings: " + avvisi + ")", figli);
            return new CompilerResult(stato, errori, avvisi, new List<CompilerResultMessage> { radice });
        }
    }
}
