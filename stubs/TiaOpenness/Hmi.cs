/*
 * STAND-IN for TIA Portal Openness (Siemens.Engineering): the classic WinCC HMI software of a panel
 * (HmiTarget), with its screens and HMI tag tables kept as SimaticML documents in the project's XML
 * file, listed and exported as the bridge's hmi_* verbs ask. Not the vendor's library.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Siemens.Engineering.Compiler;

namespace Siemens.Engineering.Hmi
{
    public sealed class HmiTarget : IEngineeringServiceProvider
    {
        internal readonly Project Progetto; internal readonly XElement X;
        internal HmiTarget(Project p, XElement x) { Progetto = p; X = x; }
        public string Name { get { return (string)X.Attribute("Nome"); } }
        public Screen.ScreenFolder ScreenFolder { get { return new Screen.ScreenFolder(this, "Schermata"); } }
        public Screen.ScreenTemplateFolder ScreenTemplateFolder { get { return new Screen.ScreenTemplateFolder(this); } }
        public Tag.TagFolder TagFolder { get { return new Tag.TagFolder(this); } }
        /// <summary>
        /// Always a new empty list in this stub, whereas Openness lists the text lists of the
        /// panel.
        /// </summary>
        public IList<TextGraphicList.TextList> TextLists { get { return new List<TextGraphicList.TextList>(); } }
        /// <summary>
        /// Always a new empty list in this stub, whereas Openness lists the connections configured
        /// for the panel.
        /// </summary>
        public IList<Communication.Connection> Connections { get { return new List<Communication.Connection>(); } }
        public T GetService<T>() where T : class, IEngineeringService
        {
            return typeof(T) == typeof(ICompilable) ? (T)(object)new CompilatoreHmi(this) : null;
        }
    }

    /// <summary>
    /// Compila l'HMI: ogni schermata ha un nome e un numero, unici nel pannello; le tabelle tag hanno
    /// un nome unico.
    /// </summary>
    internal sealed class CompilatoreHmi : ICompilable
    {
        private readonly HmiTarget _t;
        internal CompilatoreHmi(HmiTarget t) { _t = t; }

        public CompilerResult Compile()
        {
            var schermate = _t.ScreenFolder.Screens.ToList();
            var tabelle = _t.TagFolder.TagTables;
            var figli = new List<CompilerResultMessage>();
            foreach (var s in schermate)
            {
                var percorso = _t.Name + "/Screens/" + s.Name;
                if (s.Name.Length == 0 || s.Number <= 0)
                    figli.Add(new CompilerResultMessage(percorso, CompilerResultState.Error, "The screen has no valid name or number.", null));
                else if (schermate.Any(x => x.X != s.X && (x.Number == s.Number || x.Name == s.Name)))
                    figli.Add(new CompilerResultMessage(percorso, CompilerResultState.Error, "Screen name or number " + s.Number + " is used twice.", null));
            }
            foreach (var t in tabelle.Where(x => x.Name.Length == 0 || tabelle.Count(y => y.Name == x.Name) > 1))
                figli.Add(new CompilerResultMessage(_t.Name + "/HMI tags/" + t.Name, CompilerResultState.Error, "The HMI tag table has no name or a repeated one.", null));
            int errori = figli.Count;
            var stato = errori > 0 ? CompilerResultState.Error : CompilerResultState.Success;
            var radice = new CompilerResultMessage(_t.Name, stato, "Compiling finished (errors: " + errori + "; warnings: 0)", figli);
            return new CompilerResult(stato, errori, 0, new List<CompilerResultMessage> { radice });
        }
    }

    /// <summary>Un oggetto HMI salvato come documento SimaticML: nome, numero ed export.</summary>
    public abstract class OggettoHmi
    {
        internal XElement X;
        internal XElement Corpo { get { return X.Element("Document").Elements().First(e => e.Name.LocalName.StartsWith("Hmi.", StringComparison.Ordinal)); } }
        internal string Attributo(string nome) { var a = Corpo.Element("AttributeList"); return a == null ? "" : ((string)a.Element(nome) ?? "").Trim(); }
        public string Name { get { return Attributo("Name"); } }

        public void Export(FileInfo path, ExportOptions exportOptions)
        {
            if (path.Exists) throw new IOException("The file already exists: " + path.FullName);
            new XDocument(new XDeclaration("1.0", "utf-8", null), new XElement(X.Element("Document"))).Save(path.FullName);
        }
    }

    /// <summary>Gli oggetti di un tipo sotto l'HMI, nell'ordine del file.</summary>
    internal static class Elenco
    {
        internal static IList<T> Di<T>(HmiTarget t, string elemento) where T : OggettoHmi, new()
        {
            return t.X.Elements(elemento).Select(x => new T { X = x }).ToList();
        }
    }
}

namespace Siemens.Engineering.Hmi.Screen
{
    public sealed class Screen : OggettoHmi
    {
        public int Number { get { int n; return int.TryParse(Attributo("Number"), out n) ? n : 0; } }
    }

    public sealed class ScreenTemplate : OggettoHmi { }

    /// <summary>Le schermate del pannello; Import aggiunge o sostituisce una schermata da un export SimaticML.</summary>
    public sealed class ScreenComposition : IEnumerable<Screen>
    {
        private readonly HmiTarget _t;
        internal ScreenComposition(HmiTarget t) { _t = t; }
        public IEnumerator<Screen> GetEnumerator() { return Elenco.Di<Screen>(_t, "Schermata").GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
        public int Count { get { return Elenco.Di<Screen>(_t, "Schermata").Count; } }

        public IList<Screen> Import(FileInfo path, ImportOptions importOptions)
        {
            var doc = XDocument.Load(path.FullName);
            var corpo = doc.Root == null || doc.Root.Name != "Document" ? null : doc.Root.Element("Hmi.Screen.Screen");
            if (corpo == null) throw new InvalidOperationException("The file is not a SimaticML screen export: " + path.FullName);
            var lista = corpo.Element("AttributeList");
            var nome = lista == null ? "" : ((string)lista.Element("Name") ?? "").Trim();
            if (nome.Length == 0) throw new InvalidOperationException("The screen in the file has no name.");
            var esistente = this.FirstOrDefault(x => x.Name == nome);
            var nuovo = new XElement("Schermata", new XElement(doc.Root));
            if (esistente != null)
            {
                if ((importOptions & ImportOptions.Override) == 0) throw new InvalidOperationException("The screen '" + nome + "' already exists.");
                esistente.X.ReplaceWith(nuovo);
            }
            else _t.X.Add(nuovo);
            _t.Progetto.Modificato();
            return new List<Screen> { new Screen { X = nuovo } };
        }
    }

    public sealed class ScreenFolder
    {
        private readonly HmiTarget _t;
        internal ScreenFolder(HmiTarget t, string elemento) { _t = t; }
        public string Name { get { return "Screens"; } }
        public ScreenComposition Screens { get { return new ScreenComposition(_t); } }
        /// <summary>
        /// Always empty in this stub, unlike Openness, which lists the user folders under the
        /// screens folder.
        /// </summary>
        public IList<ScreenFolder> Folders { get { return new List<ScreenFolder>(); } }
    }

    public sealed class ScreenTemplateFolder
    {
        private readonly HmiTarget _t;
        internal ScreenTemplateFolder(HmiTarget t) { _t = t; }
        public string Name { get { return "Templates"; } }
        public IList<ScreenTemplate> ScreenTemplates { get { return Elenco.Di<ScreenTemplate>(_t, "Modello"); } }
        /// <summary>
        /// Always empty in this stub, unlike Openness, which lists the user folders under the
        /// templates folder.
        /// </summary>
        public IList<ScreenTemplateFolder> Folders { get { return new List<ScreenTemplateFolder>(); } }
    }
}

namespace Siemens.Engineering.Hmi.Tag
{
    public sealed class TagTable : OggettoHmi
    {
        /// <summary>
        /// Always a new empty list in this stub, whereas Openness lists the HMI tags held by the
        /// table.
        /// </summary>
        public IList<object> Tags { get { return new List<object>(); } }
    }

    public sealed class TagFolder
    {
        private readonly HmiTarget _t;
        internal TagFolder(HmiTarget t) { _t = t; }
        public string Name { get { return "HMI tags"; } }
        public IList<TagTable> TagTables { get { return Elenco.Di<TagTable>(_t, "TabellaTagHmi"); } }
        /// <summary>
        /// Always empty in this stub, unlike Openness, which lists the user folders of HMI tag
        /// tables.
        /// </summary>
        public IList<TagFolder> Folders { get { return new List<TagFolder>(); } }
    }
}

namespace Siemens.Engineering.Hmi.TextGraphicList
{
    public sealed class TextList : OggettoHmi { }
}

namespace Siemens.Engineering.Hmi.Communication
{
    public sealed class Connection : OggettoHmi { }
}
