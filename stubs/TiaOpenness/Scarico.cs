/*
 * STAND-IN for TIA Portal Openness (Siemens.Engineering): hardware compilation of a device and of a
 * CPU device item, and the download provider of a CPU, which here only writes the compiled memory
 * of the CPU for PLCSIM Advanced into a local folder (SIMATIC_MC). Not the vendor's library.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Siemens.Engineering.Compiler;
using Siemens.Engineering.SW;

namespace Siemens.Engineering.HW
{
    /// <summary>
    /// Compila l'hardware: posizioni uniche tra i moduli fratelli, aree I/O dello stesso tipo che non
    /// si sovrappongono; con il software, anche il software PLC del dispositivo.
    /// </summary>
    internal sealed class CompilatoreHardware : ICompilable
    {
        private readonly Project _p; private readonly XElement _x; private readonly bool _software;
        internal CompilatoreHardware(Project p, XElement x, bool software) { _p = p; _x = x; _software = software; }

        public CompilerResult Compile()
        {
            var figli = new List<CompilerResultMessage>();
            var nome = (string)_x.Attribute("Nome") ?? "";
            foreach (var e in _x.DescendantsAndSelf().Where(e => e.Name == "Dispositivo" || e.Name == "Elemento"))
            {
                var doppie = e.Elements("Elemento").GroupBy(m => (string)m.Attribute("Posizione") ?? "0").Where(g => g.Count() > 1);
                foreach (var g in doppie)
                    figli.Add(new CompilerResultMessage(nome + "/" + (string)e.Attribute("Nome"), CompilerResultState.Error, "Slot " + g.Key + " is used by more than one module.", null));
            }
            var aree = _x.Descendants("Indirizzo").Select(a => new { Modulo = (string)a.Parent.Attribute("Nome"), Tipo = (string)a.Attribute("Tipo"), Inizio = (int?)a.Attribute("Inizio") ?? 0, Byte = (((int?)a.Attribute("Lunghezza") ?? 0) + 7) / 8 }).ToList();
            foreach (var a in aree)
                foreach (var b in aree.Where(b => b != a && b.Tipo == a.Tipo && string.CompareOrdinal(b.Modulo, a.Modulo) > 0 && b.Inizio < a.Inizio + a.Byte && a.Inizio < b.Inizio + b.Byte))
                    figli.Add(new CompilerResultMessage(nome + "/" + a.Modulo, CompilerResultState.Error, a.Tipo + " addresses overlap with '" + b.Modulo + "'.", null));
            int errori = figli.Count, avvisi = 0;
            if (_software)
                foreach (var sw in _x.Descendants("Software"))
                {
                    var r = new PlcSoftware(_p, sw).GetService<ICompilable>().Compile();
                    errori += r.ErrorCount; avvisi += r.WarningCount;
                    figli.AddRange(r.Messages);
                }
            var stato = errori > 0 ? CompilerResultState.Error : avvisi > 0 ? CompilerResultState.Warning : CompilerResultState.Success;
            var radice = new CompilerResultMessage(nome, stato, "Compiling finished (errors: " + errori + "; warnings: " + avvisi + ")", figli);
            return new CompilerResult(stato, errori, avvisi, new List<CompilerResultMessage> { radice });
        }
    }
}

namespace Siemens.Engineering.Download
{
    public enum TargetForSoftwareSelections { None, DownloadToDevice, PlcSimulationAdvanced }
    public enum OverwriteOnMemoryCardSelections { NoAction, Load }
    public enum ConsistentBlocksDownloadSelections { ConsistentDownload }
    public enum DownloadResultState { Success, Information, Warning, Error }

    public abstract class DownloadConfiguration { public string Message { get; internal set; } }
    public sealed class TargetForSoftware : DownloadConfiguration { public TargetForSoftwareSelections CurrentSelection { get; set; } }
    public sealed class OverwriteOnMemoryCard : DownloadConfiguration { public OverwriteOnMemoryCardSelections CurrentSelection { get; set; } }
    public sealed class ConsistentBlocksDownload : DownloadConfiguration { public ConsistentBlocksDownloadSelections CurrentSelection { get; set; } }

    public delegate void DownloadConfigurationDelegate(DownloadConfiguration downloadConfiguration);

    public sealed class DownloadResultMessage
    {
        internal DownloadResultMessage(DownloadResultState s, string m) { State = s; Message = m; Messages = new List<DownloadResultMessage>(); }
        public DownloadResultState State { get; private set; }
        public string Message { get; private set; }
        public IList<DownloadResultMessage> Messages { get; private set; }
    }

    public sealed class DownloadResult
    {
        internal DownloadResult(DownloadResultState s, IList<DownloadResultMessage> m) { State = s; Messages = m; }
        public DownloadResultState State { get; private set; }
        public IList<DownloadResultMessage> Messages { get; private set; }
    }

    /// <summary>
    /// Il caricamento di una CPU. Qui non c'e' rete: si accetta soltanto la destinazione PLCSIM
    /// Advanced, per la quale la memoria compilata (il software della CPU e il suo articolo) va nella
    /// cartella indicata.
    /// </summary>
    public sealed class DownloadProvider : IEngineeringService
    {
        private readonly Project _p; private readonly XElement _cpu;
        internal DownloadProvider(Project p, XElement cpu) { _p = p; _cpu = cpu; }

        /// <summary>
        /// Takes a target folder and one pre-download delegate, unlike Openness, whose Download
        /// takes a connection configuration, pre- and post-download delegates and download options
        /// and loads over the network.
        /// </summary>
        public DownloadResult Download(DirectoryInfo targetDirectory, DownloadConfigurationDelegate preDownloadConfigurationDelegate)
        {
            var sw = new PlcSoftware(_p, _cpu.Element("Software"));
            var compilato = sw.GetService<ICompilable>().Compile();
            if (compilato.ErrorCount > 0)
                return new DownloadResult(DownloadResultState.Error, new List<DownloadResultMessage> { new DownloadResultMessage(DownloadResultState.Error, "The software contains errors: download cancelled.") });
            var destinazione = new TargetForSoftware { Message = "Target of the download" };
            preDownloadConfigurationDelegate(destinazione);
            if (destinazione.CurrentSelection != TargetForSoftwareSelections.PlcSimulationAdvanced)
                return new DownloadResult(DownloadResultState.Error, new List<DownloadResultMessage> { new DownloadResultMessage(DownloadResultState.Error, "No device reachable: only PLCSIM Advanced is available here.") });
            preDownloadConfigurationDelegate(new OverwriteOnMemoryCard { Message = "Overwrite the memory card" });
            preDownloadConfigurationDelegate(new ConsistentBlocksDownload { Message = "Consistent download" });
            Directory.CreateDirectory(targetDirectory.FullName);
            new XDocument(new XElement("MemoriaCpu", new XAttribute("Articolo", (string)_cpu.Attribute("TypeIdentifier") ?? ""), new XElement(_cpu.Element("Software"))))
                .Save(Path.Combine(targetDirectory.FullName, "programma.xml"));
            return new DownloadResult(DownloadResultState.Success, new List<DownloadResultMessage> { new DownloadResultMessage(DownloadResultState.Success, "Download to PLCSIM Advanced memory completed.") });
        }
    }
}
