/*
 * STAND-IN for TIA Portal Openness (Siemens.Engineering): exclusive access with transactions,
 * project archive/retrieve (a .zapNN here is a zip of the project folder) and a small hardware
 * catalogue. Not the vendor's library.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

namespace Siemens.Engineering
{
    public enum ProjectArchivationMode { None, Compressed, DiscardRestorableData, DiscardRestorableDataAndCompressed }

    public sealed class ExclusiveAccess : IDisposable
    {
        /// <summary>
        /// Text is only stored here. In TIA Portal, exclusive access shows it in a dialog that
        /// blocks the user interface while the access is held.
        /// </summary>
        internal ExclusiveAccess(string text) { Text = text; }
        public string Text { get; set; }
        private bool _chiuso;

        public Transaction Transaction(Project project, string undoDescription)
        {
            if (_chiuso) throw new ObjectDisposedException("ExclusiveAccess");
            // This stub ignores the undo description, whereas TIA Portal lists the transaction
            // under that name in its undo history.
            return new Transaction(project);
        }

        public void Dispose() { _chiuso = true; }
    }

    /// <summary>Senza CommitOnDispose, alla chiusura il progetto torna com'era all'apertura.</summary>
    public sealed class Transaction : IDisposable
    {
        private readonly Project _progetto;
        private readonly XElement _prima;
        private readonly bool _modificatoPrima;
        private bool _conferma, _chiusa;

        internal Transaction(Project p) { _progetto = p; _prima = new XElement(p.Doc.Root); _modificatoPrima = p.IsModified; }

        public void CommitOnDispose() { _conferma = true; }

        public void Dispose()
        {
            if (_chiusa) return;
            _chiusa = true;
            if (_conferma) return;
            _progetto.Doc.Root.ReplaceWith(_prima);
            _progetto.IsModified = _modificatoPrima;
        }
    }

    public sealed class HardwareCatalogEntry
    {
        internal HardwareCatalogEntry(string articolo, string versione, string tipo, string descrizione, string percorso)
        {
            ArticleNumber = articolo; Version = versione; TypeName = tipo; Description = descrizione; CatalogPath = percorso;
            TypeIdentifier = "OrderNumber:" + articolo + "/" + versione;
        }
        public string TypeIdentifier { get; private set; }
        public string ArticleNumber { get; private set; }
        public string Version { get; private set; }
        public string TypeName { get; private set; }
        public string Description { get; private set; }
        public string CatalogPath { get; private set; }
    }

    /// <summary>Un catalogo piccolo: alcune CPU S7-1500 e alcune schede di I/O.</summary>
    public sealed class HardwareCatalog
    {
        /// <summary>
        /// A fixed list of five entries stands in for the whole catalogue that an installed TIA
        /// Portal searches.
        /// </summary>
        private static readonly HardwareCatalogEntry[] Voci =
        {
            new HardwareCatalogEntry("6ES7 511-1AK02-0AB0", "V2.9", "CPU 1511-1 PN", "CPU 1511-1 PN, 150 KB program memory", "Controllers/SIMATIC S7-1500/CPU/CPU 1511-1 PN"),
            new HardwareCatalogEntry("6ES7 513-1AL02-0AB0", "V2.9", "CPU 1513-1 PN", "CPU 1513-1 PN, 300 KB program memory", "Controllers/SIMATIC S7-1500/CPU/CPU 1513-1 PN"),
            new HardwareCatalogEntry("6ES7 515-2AM02-0AB0", "V2.9", "CPU 1515-2 PN", "CPU 1515-2 PN, 500 KB program memory", "Controllers/SIMATIC S7-1500/CPU/CPU 1515-2 PN"),
            new HardwareCatalogEntry("6ES7 521-1BH00-0AB0", "V2.1", "DI 16x24VDC BA", "Digital input module, 16 inputs", "DI/DI 16x24VDC BA"),
            new HardwareCatalogEntry("6ES7 522-1BH01-0AB0", "V2.1", "DQ 16x24VDC/0.5A BA", "Digital output module, 16 outputs", "DQ/DQ 16x24VDC/0.5A BA"),
        };

        public IList<HardwareCatalogEntry> Find(string filter)
        {
            var f = (filter ?? "").Trim();
            return Voci.Where(v => f.Length == 0 || new[] { v.ArticleNumber, v.TypeName, v.Description, v.CatalogPath, v.TypeIdentifier }
                .Any(t => t.IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0)).ToList();
        }

        public IList<HardwareCatalogEntry> Find(string filter, string compatibleTo)
        {
            var famiglia = (compatibleTo ?? "").IndexOf("6ES7 5", StringComparison.OrdinalIgnoreCase) >= 0 ? "S7-1500" : null;
            return Find(filter).Where(v => famiglia == null || v.CatalogPath.Contains(famiglia) || v.CatalogPath.StartsWith("D", StringComparison.Ordinal)).ToList();
        }
    }

    public sealed partial class Project
    {
        public void Archive(DirectoryInfo targetDirectory, string targetName, ProjectArchivationMode archivationMode)
        {
            var estensione = ".zap" + Path.Extension.Substring(3);
            var nome = targetName.EndsWith(estensione, StringComparison.OrdinalIgnoreCase) ? targetName : targetName + estensione;
            var file = System.IO.Path.Combine(targetDirectory.FullName, nome);
            if (File.Exists(file)) throw new IOException("The archive already exists: " + file);
            Directory.CreateDirectory(targetDirectory.FullName);
            var tmp = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "tia-archivio-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tmp);
            try
            {
                Doc.Save(System.IO.Path.Combine(tmp, Path.Name));
                // Here the modes that discard restorable data differ from the others only in
                // compression. In TIA Portal they leave that data out of the archive.
                ZipFile.CreateFromDirectory(tmp, file, archivationMode == ProjectArchivationMode.None ? CompressionLevel.NoCompression : CompressionLevel.Optimal, false);
            }
            finally { Directory.Delete(tmp, true); }
        }
    }

    public sealed partial class ProjectComposition
    {
        public Project Retrieve(FileInfo sourcePath, DirectoryInfo targetDirectory)
        {
            if (Directory.Exists(targetDirectory.FullName) && Directory.EnumerateFileSystemEntries(targetDirectory.FullName).Any())
                throw new InvalidOperationException("The target directory is not empty: " + targetDirectory.FullName);
            Directory.CreateDirectory(targetDirectory.FullName);
            ZipFile.ExtractToDirectory(sourcePath.FullName, targetDirectory.FullName);
            var file = Directory.GetFiles(targetDirectory.FullName, "*.ap*").FirstOrDefault()
                ?? throw new InvalidOperationException("The archive holds no project.");
            return Open(new FileInfo(file));
        }
    }

    public sealed partial class TiaPortal
    {
        public HardwareCatalog HardwareCatalog { get { return new HardwareCatalog(); } }
        public ExclusiveAccess ExclusiveAccess(string text) { return new ExclusiveAccess(text); }
        public ExclusiveAccess ExclusiveAccess() { return new ExclusiveAccess(""); }
    }
}
