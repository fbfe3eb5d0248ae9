/*
 * STAND-IN for TIA Portal Openness (Siemens.Engineering): not the vendor's library, no TIA Portal
 * behind it. A "TIA process" is an entry in a folder shared by the processes of this machine
 * (setting TIA_FINTO_DATI, else <temp>/TiaPortalFinto/processi) naming the project it holds; a
 * project is one XML file (<nome>.ap17) holding devices, the CPU's blocks (as SimaticML documents)
 * and tag tables. Blocks export the stored document and import one back; compiling checks block
 * numbers, instance DBs and SCL text and marks blocks consistent; Save writes the file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("TiaPortal.Host")]

namespace Siemens.Engineering
{
    public enum TiaPortalMode { WithUserInterface, WithoutUserInterface }
    [Flags] public enum ExportOptions { None = 0, WithDefaults = 1, WithReadOnly = 2 }
    [Flags] public enum ImportOptions { None = 0, Override = 1 }

    public interface IEngineeringService { }
    public interface IEngineeringServiceProvider
    {
        T GetService<T>() where T : class, IEngineeringService;
    }

    public sealed class Language { internal Language(string c) { Culture = new CultureInfo(c); } public CultureInfo Culture { get; private set; } }
    public sealed class MultilingualTextItem
    {
        private string _testo; private readonly Action<string> _scrivi;
        internal MultilingualTextItem(string c, string t, Action<string> scrivi) { Language = new Language(c); _testo = t; _scrivi = scrivi; }
        public Language Language { get; private set; }
        public string Text { get { return _testo; } set { if (_scrivi == null) throw new InvalidOperationException("This text is read-only."); _testo = value ?? ""; _scrivi(_testo); } }
    }
    public sealed class MultilingualText
    {
        internal MultilingualText(string c, string t, Action<string> scrivi = null) { Items = new List<MultilingualTextItem> { new MultilingualTextItem(c, t ?? "", scrivi) }; }
        public IList<MultilingualTextItem> Items { get; private set; }
    }

    /// <summary>Identita' stabile di un oggetto del progetto: salvata nel progetto alla prima richiesta.</summary>
    public sealed class ObjectIdentifierProvider : IEngineeringService
    {
        /// <summary>
        /// Only PLC tags get an identifier in this stub and any other object throws
        /// NotSupportedException, while Openness also gives identifiers to other engineering
        /// objects.
        /// </summary>
        public string GetIdentifier(object engineeringObject)
        {
            var tag = engineeringObject as SW.Tags.PlcTag;
            if (tag == null) throw new NotSupportedException("No identifier for " + (engineeringObject == null ? "null" : engineeringObject.GetType().Name) + ".");
            var id = (string)tag.X.Attribute("Id");
            if (string.IsNullOrEmpty(id)) { id = Guid.NewGuid().ToString("D"); tag.X.SetAttributeValue("Id", id); }
            return id;
        }
    }

    /// <summary>Registro dei "processi TIA" di questa macchina: un file per processo.</summary>
    internal static class Registro
    {
        internal static string Cartella
        {
            get
            {
                var r = Environment.GetEnvironmentVariable("TIA_FINTO_DATI");
                if (string.IsNullOrWhiteSpace(r)) r = Path.Combine(Path.GetTempPath(), "TiaPortalFinto");
                var c = Path.Combine(r, "processi");
                Directory.CreateDirectory(c);
                return c;
            }
        }

        /// <summary>
        /// La versione di TIA che questo sostituto impersona: TIA_FINTO_VERSIONE, altrimenti la cartella
        /// PublicAPI\Vnn da cui e' caricato, altrimenti 17.
        /// </summary>
        internal static int Versione
        {
            get
            {
                int v;
                if (int.TryParse(Environment.GetEnvironmentVariable("TIA_FINTO_VERSIONE"), out v)) return v;
                var cartella = Path.GetFileName(Path.GetDirectoryName(typeof(Registro).Assembly.Location) ?? "");
                if (cartella.Length > 1 && cartella[0] == 'V' && int.TryParse(cartella.Substring(1), out v)) return v;
                return 17;
            }
        }

        internal static int Nuovo(TiaPortalMode modo)
        {
            for (int id = 1000 + Process.GetCurrentProcess().Id % 1000 * 10; ; id++)
            {
                var f = Path.Combine(Cartella, id + ".txt");
                try
                {
                    using (var s = new FileStream(f, FileMode.CreateNew))
                    using (var w = new StreamWriter(s)) { w.Write(Process.GetCurrentProcess().Id + "\n" + modo + "\n\n" + Versione + ".0\n"); }
                    return id;
                }
                catch (IOException) { if (!File.Exists(f)) throw; }
            }
        }

        internal static string[] Leggi(int id)
        {
            var f = Path.Combine(Cartella, id + ".txt");
            if (!File.Exists(f)) return null;
            var r = File.ReadAllText(f).Split('\n');
            int pid;
            bool vivo = int.TryParse(r[0], out pid);
            if (vivo) try { vivo = !Process.GetProcessById(pid).HasExited; } catch (ArgumentException) { vivo = false; }
            if (!vivo) { try { File.Delete(f); } catch (IOException) { } return null; }
            return r;
        }

        internal static void Progetto(int id, string percorso)
        {
            var r = Leggi(id);
            if (r == null) return;
            File.WriteAllText(Path.Combine(Cartella, id + ".txt"), r[0] + "\n" + r[1] + "\n" + (percorso ?? "") + "\n" + (r.Length > 3 ? r[3] : "") + "\n");
        }

        internal static void Togli(int id) { try { File.Delete(Path.Combine(Cartella, id + ".txt")); } catch (IOException) { } }

        internal static IEnumerable<int> Tutti()
        {
            foreach (var f in Directory.GetFiles(Cartella, "*.txt"))
            {
                int id;
                if (int.TryParse(Path.GetFileNameWithoutExtension(f), out id) && Leggi(id) != null) yield return id;
            }
        }
    }

    public sealed class TiaPortalProcess
    {
        internal TiaPortalProcess(int id) { Id = id; }
        public int Id { get; private set; }
        private string[] Voce { get { var v = Registro.Leggi(Id); if (v == null) throw new InvalidOperationException("The TIA Portal process " + Id + " is no longer running."); return v; } }
        public FileInfo ProjectPath { get { var p = Voce[2].Trim(); return p.Length == 0 ? null : new FileInfo(p); } }
        public string Version { get { var v = Voce; return v.Length > 3 ? v[3].Trim() : ""; } }
        public TiaPortalMode Mode { get { return (TiaPortalMode)Enum.Parse(typeof(TiaPortalMode), Voce[1].Trim()); } }
        public bool AcquiredWriteAccess { get { return false; } }
        /// <summary>
        /// The project is read again from its file, so changes another instance has not saved are
        /// not seen, whereas attaching in Openness works on the project held by that running TIA
        /// Portal process.
        /// </summary>
        public TiaPortal Attach()
        {
            var percorso = ProjectPath;
            var portale = new TiaPortal(Id);
            if (percorso != null) portale.Projects.Carica(percorso.FullName);
            return portale;
        }
    }

    public sealed partial class TiaPortal : IDisposable
    {
        private readonly int _id;
        private readonly bool _proprio;

        public TiaPortal() : this(TiaPortalMode.WithoutUserInterface) { }

        public TiaPortal(TiaPortalMode mode)
        {
            _id = Registro.Nuovo(mode);
            _proprio = true;
            Projects = new ProjectComposition(this);
        }

        internal TiaPortal(int processoAgganciato)
        {
            _id = processoAgganciato;
            Projects = new ProjectComposition(this);
        }

        internal int Id { get { return _id; } }

        public ProjectComposition Projects { get; private set; }

        /// <summary>
        /// Lists the entries of the shared folder whose owning process still runs, not running TIA
        /// Portal processes of the machine as Openness does.
        /// </summary>
        public static IList<TiaPortalProcess> GetProcesses() { return Registro.Tutti().Select(i => new TiaPortalProcess(i)).ToList(); }

        public TiaPortalProcess GetCurrentProcess() { return new TiaPortalProcess(_id); }

        public void Dispose()
        {
            // Un portale proprio chiude il suo processo; uno agganciato si stacca soltanto.
            if (_proprio) Registro.Togli(_id);
            Projects.Svuota();
        }
    }

    public sealed partial class ProjectComposition : IEnumerable<Project>
    {
        private readonly TiaPortal _portale;
        private readonly List<Project> _progetti = new List<Project>();
        internal ProjectComposition(TiaPortal portale) { _portale = portale; }

        public IEnumerator<Project> GetEnumerator() { return _progetti.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        internal Project Carica(string file)
        {
            var p = Project.Leggi(file, this);
            _progetti.Clear();
            _progetti.Add(p);
            Registro.Progetto(_portale.Id, p.Path.FullName);
            return p;
        }

        internal void Chiuso(Project p) { _progetti.Remove(p); Registro.Progetto(_portale.Id, ""); }
        internal void Svuota() { _progetti.Clear(); }

        public Project Open(FileInfo path)
        {
            if (_progetti.Count > 0) throw new InvalidOperationException("A project is already open in this TIA Portal instance.");
            if (!path.Exists) throw new FileNotFoundException("Project not found.", path.FullName);
            return Carica(path.FullName);
        }

        public Project Create(DirectoryInfo targetDirectory, string name)
        {
            if (_progetti.Count > 0) throw new InvalidOperationException("A project is already open in this TIA Portal instance.");
            var cartella = System.IO.Path.Combine(targetDirectory.FullName, name);
            if (Directory.Exists(cartella)) throw new InvalidOperationException("The project folder already exists: " + cartella);
            Directory.CreateDirectory(cartella);
            var file = System.IO.Path.Combine(cartella, name + ".ap" + Registro.Versione);
            Project.Nuovo(file, name).Save();
            return Carica(file);
        }
    }
}
