/*
 * STAND-IN for TIA Portal Openness (Siemens.Engineering): the project, its devices and the PLC
 * software, as live views over the project's XML file. Not the vendor's library.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Siemens.Engineering.HW;

namespace Siemens.Engineering
{
    public sealed class LanguageSettings
    {
        internal LanguageSettings(string c) { ActiveLanguages = new[] { new Language(c) }; }
        public IList<Language> ActiveLanguages { get; private set; }
    }

    public sealed partial class Project : IEngineeringServiceProvider
    {
        public T GetService<T>() where T : class, IEngineeringService
        {
            return typeof(T) == typeof(ObjectIdentifierProvider) ? (T)(object)new ObjectIdentifierProvider() : null;
        }

        internal readonly XDocument Doc;
        private readonly ProjectComposition _padre;

        private Project(string file, XDocument doc, ProjectComposition padre) { Path = new FileInfo(file); Doc = doc; _padre = padre; }

        internal static Project Leggi(string file, ProjectComposition padre)
        {
            var doc = XDocument.Load(file);
            if (doc.Root == null || doc.Root.Name != "ProgettoTia") throw new InvalidOperationException("Not a project of this TIA Portal version: " + file);
            return new Project(file, doc, padre);
        }

        internal static Project Nuovo(string file, string nome)
        {
            return new Project(file, new XDocument(new XElement("ProgettoTia", new XAttribute("Nome", nome), new XAttribute("Versione", Registro.Versione + ".0"), new XAttribute("Lingua", "it-IT"))), null);
        }

        public string Name { get { return (string)Doc.Root.Attribute("Nome"); } }
        public FileInfo Path { get; private set; }
        public bool IsModified { get; internal set; }
        public DeviceComposition Devices { get { return new DeviceComposition(this, Doc.Root); } }
        /// <summary>
        /// In this stub, DeviceGroups always returns a new empty list, so the project never shows
        /// any user-defined device groups. Openness returns the groups the project actually
        /// contains.
        /// </summary>
        public IList<DeviceUserGroup> DeviceGroups { get { return new List<DeviceUserGroup>(); } }
        public LanguageSettings LanguageSettings { get { return new LanguageSettings((string)Doc.Root.Attribute("Lingua") ?? "it-IT"); } }

        internal void Modificato() { IsModified = true; }

        public void Save()
        {
            var t = Path.FullName + ".tmp";
            Doc.Save(t);
            if (File.Exists(Path.FullName)) File.Delete(Path.FullName);
            File.Move(t, Path.FullName);
            // Come TIA, il salvataggio aggiorna anche i dati persistenti del progetto (System/PEData.plf).
            var plf = System.IO.Path.Combine(Path.DirectoryName, "System", "PEData.plf");
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(plf));
            File.WriteAllText(plf, DateTime.UtcNow.Ticks + "\n" + Path.Name + "\n");
            IsModified = false;
        }

        public void SaveAs(DirectoryInfo targetDirectory)
        {
            Directory.CreateDirectory(targetDirectory.FullName);
            Path = new FileInfo(System.IO.Path.Combine(targetDirectory.FullName, Name + Path.Extension));
            Save();
            if (_padre != null) _padre.Carica(Path.FullName);
        }

        public void Close() { if (_padre != null) _padre.Chiuso(this); }
    }
}

namespace Siemens.Engineering.HW
{
    public sealed class DeviceUserGroup
    {
        /// <summary>
        /// In this stub, every DeviceUserGroup has an empty Name and empty Devices and Groups
        /// lists. In Openness, a device user group gives its own name and the devices and subgroups
        /// it holds.
        /// </summary>
        public string Name { get { return ""; } }
        public IList<Device> Devices { get { return new List<Device>(); } }
        public IList<DeviceUserGroup> Groups { get { return new List<DeviceUserGroup>(); } }
    }

    public sealed class DeviceComposition : IEnumerable<Device>
    {
        private readonly Project _p; private readonly XElement _x;
        internal DeviceComposition(Project p, XElement x) { _p = p; _x = x; }
        public IEnumerator<Device> GetEnumerator() { return _x.Elements("Dispositivo").Select(d => new Device(_p, d)).GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        /// <summary>
        /// Una stazione nuova dal catalogo: una CPU va su un rack, in posizione 1, con il suo software
        /// PLC vuoto; ogni altra voce e' l'elemento della stazione.
        /// </summary>
        public Device CreateWithItem(string typeIdentifier, string name, string deviceName)
        {
            var voce = new HardwareCatalog().Find("").FirstOrDefault(v => v.TypeIdentifier == typeIdentifier);
            if (voce == null) throw new InvalidOperationException("The type identifier is not in the hardware catalog: " + typeIdentifier);
            if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(deviceName) || this.Any(d => string.Equals(d.Name, deviceName, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException("The device name is empty or already used: " + deviceName);
            var cpu = voce.CatalogPath.StartsWith("Controllers/", StringComparison.Ordinal);
            var elemento = new XElement("Elemento", new XAttribute("Nome", name), new XAttribute("TypeIdentifier", typeIdentifier), new XAttribute("Firmware", voce.Version), new XAttribute("Posizione", cpu ? "1" : "0"));
            if (cpu) elemento.Add(new XElement("Software", new XAttribute("Nome", name)));
            var dispositivo = new XElement("Dispositivo", new XAttribute("Nome", deviceName), new XAttribute("TypeIdentifier", cpu ? "System:Device.S71500" : "System:Device.Generic"),
                cpu ? new XElement("Elemento", new XAttribute("Nome", "Rack_0"), new XAttribute("TypeIdentifier", "System:Rack.S71500"), new XAttribute("Posizione", "0"), elemento) : elemento);
            _x.Add(dispositivo);
            _p.Modificato();
            return new Device(_p, dispositivo);
        }
    }

    public sealed class Device : IEngineeringServiceProvider
    {
        private readonly Project _p; private readonly XElement _x;
        internal Device(Project p, XElement x) { _p = p; _x = x; }
        public string Name { get { return (string)_x.Attribute("Nome"); } }
        public string TypeIdentifier { get { return (string)_x.Attribute("TypeIdentifier") ?? ""; } }
        public DeviceItemComposition DeviceItems { get { return new DeviceItemComposition(_p, _x); } }

        public T GetService<T>() where T : class, IEngineeringService
        {
            return typeof(T) == typeof(Compiler.ICompilable) ? (T)(object)new CompilatoreHardware(_p, _x, true) : null;
        }
    }

    public sealed class DeviceItemComposition : IEnumerable<DeviceItem>
    {
        private readonly Project _p; private readonly XElement _x;
        internal DeviceItemComposition(Project p, XElement x) { _p = p; _x = x; }
        public IEnumerator<DeviceItem> GetEnumerator() { return _x.Elements("Elemento").Select(d => new DeviceItem(_p, d)).GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public sealed class DeviceItem : IEngineeringServiceProvider
    {
        private readonly Project _p; private readonly XElement _x;
        internal DeviceItem(Project p, XElement x) { _p = p; _x = x; }
        public string Name { get { return (string)_x.Attribute("Nome"); } }
        public string TypeIdentifier { get { return (string)_x.Attribute("TypeIdentifier") ?? ""; } }
        public string FirmwareVersion { get { return (string)_x.Attribute("Firmware") ?? ""; } }
        public int PositionNumber { get { return (int?)_x.Attribute("Posizione") ?? 0; } }
        public DeviceItemComposition DeviceItems { get { return new DeviceItemComposition(_p, _x); } }
        public IList<Address> Addresses { get { return _x.Elements("Indirizzo").Select(a => new Address(a)).ToList(); } }

        /// <summary>Un modulo si innesta su un rack, in una posizione libera, con un nome nuovo e una voce di I/O del catalogo.</summary>
        public bool CanPlugNew(string typeIdentifier, string name, int positionNumber)
        {
            var voce = new HardwareCatalog().Find("").FirstOrDefault(v => v.TypeIdentifier == typeIdentifier);
            return voce != null && !voce.CatalogPath.StartsWith("Controllers/", StringComparison.Ordinal) && TypeIdentifier.StartsWith("System:Rack", StringComparison.Ordinal)
                && positionNumber > 1 && !string.IsNullOrWhiteSpace(name)
                && !DeviceItems.Any(d => d.PositionNumber == positionNumber || string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Innesta il modulo; le sue aree I/O partono dopo le ultime dello stesso tipo nella stazione.</summary>
        public DeviceItem PlugNew(string typeIdentifier, string name, int positionNumber)
        {
            if (!CanPlugNew(typeIdentifier, name, positionNumber)) throw new InvalidOperationException("The module cannot be plugged at position " + positionNumber + ".");
            var voce = new HardwareCatalog().Find("").First(v => v.TypeIdentifier == typeIdentifier);
            var modulo = new XElement("Elemento", new XAttribute("Nome", name), new XAttribute("TypeIdentifier", typeIdentifier), new XAttribute("Posizione", positionNumber));
            var tipo = voce.CatalogPath.StartsWith("DI", StringComparison.Ordinal) ? "Input" : voce.CatalogPath.StartsWith("DQ", StringComparison.Ordinal) ? "Output" : null;
            if (tipo != null)
            {
                var stazione = _x.Ancestors("Dispositivo").First();
                var inizio = stazione.Descendants("Indirizzo").Where(a => (string)a.Attribute("Tipo") == tipo)
                    .Select(a => ((int?)a.Attribute("Inizio") ?? 0) + (((int?)a.Attribute("Lunghezza") ?? 0) + 7) / 8).DefaultIfEmpty(0).Max();
                modulo.Add(new XElement("Indirizzo", new XAttribute("Tipo", tipo), new XAttribute("Inizio", inizio), new XAttribute("Lunghezza", "16")));
            }
            _x.Add(modulo);
            _p.Modificato();
            return new DeviceItem(_p, modulo);
        }

        public object GetAttribute(string name)
        {
            switch (name)
            {
                case "Name": return Name;
                case "TypeIdentifier": return TypeIdentifier;
                case "FirmwareVersion": return FirmwareVersion;
                case "PositionNumber": return PositionNumber;
                default: throw new InvalidOperationException("Attribute '" + name + "' does not exist on DeviceItem.");
            }
        }

        public T GetService<T>() where T : class, IEngineeringService
        {
            if (typeof(T) == typeof(Features.SoftwareContainer))
            {
                var sw = _x.Element("Software");
                var hmi = _x.Element("Hmi");
                if (sw == null && hmi != null) return (T)(object)new Features.SoftwareContainer(new Hmi.HmiTarget(_p, hmi));
                return sw == null ? null : (T)(object)new Features.SoftwareContainer(new SW.PlcSoftware(_p, sw));
            }
            if (typeof(T) == typeof(Compiler.ICompilable)) return (T)(object)new CompilatoreHardware(_p, _x, false);
            if (typeof(T) == typeof(Download.DownloadProvider) && _x.Element("Software") != null) return (T)(object)new Download.DownloadProvider(_p, _x);
            return null;
        }
    }
}

namespace Siemens.Engineering.HW
{
    public enum AddressIoType { None, Input, Output, Diagnosis }

    /// <summary>Un'area di indirizzi di un modulo: tipo, inizio in byte, lunghezza in bit.</summary>
    public sealed class Address
    {
        private readonly XElement _x;
        internal Address(XElement x) { _x = x; }
        public AddressIoType IoType { get { AddressIoType t; return Enum.TryParse((string)_x.Attribute("Tipo"), out t) ? t : AddressIoType.None; } }
        public int StartAddress { get { return (int?)_x.Attribute("Inizio") ?? 0; } }
        public int Length { get { return (int?)_x.Attribute("Lunghezza") ?? 0; } }
    }
}

namespace Siemens.Engineering.HW.Features
{
    public sealed class SoftwareContainer : IEngineeringService
    {
        internal SoftwareContainer(object software) { Software = software; }
        public object Software { get; private set; }
    }
}
