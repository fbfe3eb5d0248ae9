/*
 * STAND-IN for the PLCSIM Advanced runtime API (SimulationRuntimeManager, IInstance, IIOArea).
 * Not the vendor's library: a plain simulator that keeps each registered instance in files
 * (state, I/Q/M byte images, tag list) under one folder per machine, so separate bridge
 * processes see the same instances. It runs no PLC program: RUN/STOP, single-step sync points
 * and the memory areas are real at this small scale; the tag list is the one declared at
 * registration. Folder: setting PLCSIM_FINTO_DATI, else <temp>/PlcsimAdvancedFinto.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("PlcsimAdvanced.Pannello")]

namespace Siemens.Simatic.Simulation.Runtime
{
    public enum ENetworkMode { Softbus, TCPIP }
    public enum EOperatingState { InvalidOperatingState, Off, Booting, Stop, Startup, Run, Freeze, ShuttingDown, Hold }
    public enum EOperatingMode { Default, SingleStep_C, SingleStep_CP, SingleStep_CT, SingleStep_CPT, ExtendedSingleStep, NonRealTime }
    public enum ECommunicationInterface { None, Softbus, TCPIP }
    public enum ELicenseStatus { InvalidLicense, NoLicense, TrialLicense, ValidLicense }
    public enum EArea { InvalidArea, Input, Marker, Output, Counter, Timer, DataBlock }
    public enum EPrimitiveDataType { Unspecific, Struct, Bool, Int8, Int16, Int32, Int64, UInt8, UInt16, UInt32, UInt64, Float, Double, Char, WChar }

    public struct SInstanceInfo { public int ID; public string Name; }
    public struct SDimension { public uint StartIndex; public uint Count; }
    public struct STagInfo { public string Name; public EArea Area; public string DataType; public EPrimitiveDataType PrimitiveDataType; public ushort Size; public uint Offset; public byte Bit; public SDimension[] Dimension; }
    public struct SOnSyncPointReachedResult { public int ErrorCode; public uint SyncPointCount; public uint Id; public long TimeSinceSameSyncPoint_ns; }

    public interface IIOArea
    {
        byte[] ReadBytes(uint offset, uint count);
        uint WriteBytes(uint offset, byte[] data);
        bool ReadBit(uint offset, byte bit);
        void WriteBit(uint offset, byte bit, bool value);
    }

    public interface IInstance : IDisposable
    {
        int ID { get; }
        string Name { get; }
        string StoragePath { get; set; }
        EOperatingState OperatingState { get; }
        EOperatingMode OperatingMode { get; set; }
        ECommunicationInterface CommunicationInterface { get; }
        ELicenseStatus LicenseStatus { get; }
        string CPUType { get; }
        string ArticleNumber { get; }
        string ControllerName { get; }
        IIOArea InputArea { get; }
        IIOArea OutputArea { get; }
        IIOArea MarkerArea { get; }
        STagInfo[] TagInfos { get; }
        int PowerOn(uint timeoutMs);
        int PowerOff(uint timeoutMs);
        int Run();
        int Run(uint timeoutMs);
        int Stop(uint timeoutMs);
        void RunToNextSyncPoint();
        void RegisterOnSyncPointReachedEvent();
        void UnregisterOnSyncPointReachedEvent();
        SOnSyncPointReachedResult WaitForOnSyncPointReachedEvent(uint timeoutMs);
        void RetrieveStorage(string file);
        void ArchiveStorage(string file);
        void UnregisterInstance();
        void UpdateTagList();
        bool ReadBool(string tag); void WriteBool(string tag, bool v);
        byte ReadUInt8(string tag); void WriteUInt8(string tag, byte v);
        sbyte ReadInt8(string tag); void WriteInt8(string tag, sbyte v);
        short ReadInt16(string tag); void WriteInt16(string tag, short v);
        ushort ReadUInt16(string tag); void WriteUInt16(string tag, ushort v);
        int ReadInt32(string tag); void WriteInt32(string tag, int v);
        uint ReadUInt32(string tag); void WriteUInt32(string tag, uint v);
        long ReadInt64(string tag); void WriteInt64(string tag, long v);
        ulong ReadUInt64(string tag); void WriteUInt64(string tag, ulong v);
        float ReadFloat(string tag); void WriteFloat(string tag, float v);
        double ReadDouble(string tag); void WriteDouble(string tag, double v);
        string ReadString(string tag); void WriteString(string tag, string v);
    }

    public static class SimulationRuntimeManager
    {
        internal static string Radice
        {
            get
            {
                var r = Environment.GetEnvironmentVariable("PLCSIM_FINTO_DATI");
                if (string.IsNullOrWhiteSpace(r)) r = Path.Combine(Path.GetTempPath(), "PlcsimAdvancedFinto");
                Directory.CreateDirectory(Path.Combine(r, "istanze"));
                return r;
            }
        }

        public static ENetworkMode NetworkMode
        {
            get
            {
                var f = Path.Combine(Radice, "rete.txt");
                return File.Exists(f) ? (ENetworkMode)Enum.Parse(typeof(ENetworkMode), File.ReadAllText(f).Trim()) : ENetworkMode.Softbus;
            }
        }

        public static uint Version { get { return 0x00070001u; } }

        public static SInstanceInfo[] RegisteredInstanceInfo
        {
            get
            {
                return Directory.GetDirectories(Path.Combine(Radice, "istanze"))
                    .Select(d => new { d, s = Stato.Leggi(d) }).Where(x => x.s != null)
                    .OrderBy(x => x.s.Id).Select(x => new SInstanceInfo { ID = x.s.Id, Name = x.s.Nome }).ToArray();
            }
        }

        public static IInstance RegisterInstance(string name) { return RegisterInstance("6ES7 518-4AP00-0AB0", name); }

        public static IInstance RegisterInstance(string cpuArticle, string name)
        {
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Instance name required.");
            if (RegisteredInstanceInfo.Any(i => string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException("An instance named '" + name + "' is already registered.");
            using (Blocco())
            {
                int id = Directory.GetDirectories(Path.Combine(Radice, "istanze")).Select(d => { int n; return int.TryParse(Path.GetFileName(d), out n) ? n : 0; }).DefaultIfEmpty(0).Max() + 1;
                var dir = Path.Combine(Radice, "istanze", id.ToString(CultureInfo.InvariantCulture));
                Directory.CreateDirectory(dir);
                var s = new Stato { Id = id, Nome = name, Articolo = cpuArticle ?? "", Storage = Path.Combine(dir, "storage") };
                s.Scrivi(dir);
                File.WriteAllBytes(Path.Combine(dir, "I.bin"), new byte[1024]);
                File.WriteAllBytes(Path.Combine(dir, "Q.bin"), new byte[1024]);
                File.WriteAllBytes(Path.Combine(dir, "M.bin"), new byte[16384]);
                File.WriteAllText(Path.Combine(dir, "tag.txt"), "");
                return new Istanza(dir);
            }
        }

        public static IInstance CreateInterface(string name)
        {
            var i = RegisteredInstanceInfo.Where(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)).ToArray();
            if (i.Length == 0) throw new InvalidOperationException("No instance named '" + name + "' is registered.");
            return new Istanza(Path.Combine(Radice, "istanze", i[0].ID.ToString(CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Un solo processo alla volta modifica i file del simulatore: il file .blocco creato in modo
        /// esclusivo (CreateNew) e tolto alla chiusura; uno rimasto da un processo caduto scade dopo 10 s.
        /// </summary>
        internal static IDisposable Blocco()
        {
            var f = Path.Combine(Radice, ".blocco");
            for (int i = 0; ; i++)
            {
                try { return new Serratura(new FileStream(f, FileMode.CreateNew, FileAccess.Write, FileShare.None), f); }
                catch (IOException) when (i < 1000)
                {
                    try { if (File.Exists(f) && DateTime.UtcNow - File.GetLastWriteTimeUtc(f) > TimeSpan.FromSeconds(10)) File.Delete(f); }
                    catch (IOException) { }
                    Thread.Sleep(5);
                }
            }
        }

        private sealed class Serratura : IDisposable
        {
            private readonly FileStream _s; private readonly string _f;
            public Serratura(FileStream s, string f) { _s = s; _f = f; }
            public void Dispose() { _s.Dispose(); try { File.Delete(_f); } catch (IOException) { } }
        }
    }

    /// <summary>Stato persistente di un'istanza (istanza.txt, righe chiave=valore).</summary>
    internal sealed class Stato
    {
        public int Id; public string Nome = ""; public string Articolo = ""; public string Storage = "";
        public EOperatingState Operativo = EOperatingState.Off; public EOperatingMode Modo = EOperatingMode.Default;
        public uint PuntiSync; public bool EventoRegistrato; public long UltimoPuntoTicks;

        public static Stato Leggi(string dir)
        {
            var f = Path.Combine(dir, "istanza.txt");
            if (!File.Exists(f)) return null;
            var d = File.ReadAllLines(f).Where(l => l.Contains("=")).ToDictionary(l => l.Substring(0, l.IndexOf('=')), l => l.Substring(l.IndexOf('=') + 1));
            Func<string, string> v = k => d.ContainsKey(k) ? d[k] : "";
            return new Stato
            {
                Id = int.Parse(v("ID"), CultureInfo.InvariantCulture), Nome = v("Name"), Articolo = v("ArticleNumber"), Storage = v("StoragePath"),
                Operativo = (EOperatingState)Enum.Parse(typeof(EOperatingState), v("OperatingState")),
                Modo = (EOperatingMode)Enum.Parse(typeof(EOperatingMode), v("OperatingMode")),
                PuntiSync = uint.Parse(v("SyncPoints"), CultureInfo.InvariantCulture), EventoRegistrato = v("SyncEvent") == "1",
                UltimoPuntoTicks = long.Parse(v("LastSyncTicks"), CultureInfo.InvariantCulture),
            };
        }

        public void Scrivi(string dir)
        {
            var sb = new StringBuilder();
            sb.Append("ID=").Append(Id.ToString(CultureInfo.InvariantCulture)).Append('\n');
            sb.Append("Name=").Append(Nome).Append('\n');
            sb.Append("ArticleNumber=").Append(Articolo).Append('\n');
            sb.Append("StoragePath=").Append(Storage).Append('\n');
            sb.Append("OperatingState=").Append(Operativo).Append('\n');
            sb.Append("OperatingMode=").Append(Modo).Append('\n');
            sb.Append("SyncPoints=").Append(PuntiSync.ToString(CultureInfo.InvariantCulture)).Append('\n');
            sb.Append("SyncEvent=").Append(EventoRegistrato ? "1" : "0").Append('\n');
            sb.Append("LastSyncTicks=").Append(UltimoPuntoTicks.ToString(CultureInfo.InvariantCulture)).Append('\n');
            var t = Path.Combine(dir, "istanza.txt.tmp");
            File.WriteAllText(t, sb.ToString());
            if (File.Exists(Path.Combine(dir, "istanza.txt"))) File.Delete(Path.Combine(dir, "istanza.txt"));
            File.Move(t, Path.Combine(dir, "istanza.txt"));
        }
    }

    internal sealed class Area : IIOArea
    {
        private readonly string _file;
        private readonly Func<bool> _acceso;
        public Area(string file, Func<bool> acceso) { _file = file; _acceso = acceso; }

        public byte[] ReadBytes(uint offset, uint count)
        {
            var b = File.ReadAllBytes(_file);
            if ((long)offset + count > b.Length) throw new ArgumentOutOfRangeException("offset", "Area ends at " + b.Length + ".");
            var r = new byte[count];
            Array.Copy(b, offset, r, 0, count);
            return r;
        }

        public uint WriteBytes(uint offset, byte[] data)
        {
            using (SimulationRuntimeManager.Blocco())
            {
                var b = File.ReadAllBytes(_file);
                if (offset >= b.Length) return 0;
                var n = (int)Math.Min(data.Length, b.Length - offset);
                Array.Copy(data, 0, b, offset, n);
                File.WriteAllBytes(_file, b);
                return (uint)n;
            }
        }

        public bool ReadBit(uint offset, byte bit)
        {
            if (bit > 7) throw new ArgumentOutOfRangeException("bit");
            return (ReadBytes(offset, 1)[0] & (1 << bit)) != 0;
        }

        public void WriteBit(uint offset, byte bit, bool value)
        {
            if (bit > 7) throw new ArgumentOutOfRangeException("bit");
            var b = ReadBytes(offset, 1)[0];
            b = value ? (byte)(b | (1 << bit)) : (byte)(b & ~(1 << bit));
            WriteBytes(offset, new[] { b });
        }
    }

    internal sealed class Istanza : IInstance
    {
        private readonly string _dir;
        private STagInfo[] _tag = new STagInfo[0];

        public Istanza(string dir) { _dir = dir; }

        private Stato S
        {
            get
            {
                var s = Stato.Leggi(_dir);
                if (s == null) throw new InvalidOperationException("The instance is no longer registered.");
                return s;
            }
        }

        private void Cambia(Action<Stato> azione)
        {
            using (SimulationRuntimeManager.Blocco()) { var s = S; azione(s); s.Scrivi(_dir); }
        }

        public int ID { get { return S.Id; } }
        public string Name { get { return S.Nome; } }
        public string StoragePath
        {
            get { return S.Storage; }
            set
            {
                if (S.Operativo != EOperatingState.Off) throw new InvalidOperationException("StoragePath can be changed only while the instance is off.");
                Cambia(s => s.Storage = Path.GetFullPath(value));
            }
        }
        public EOperatingState OperatingState { get { return S.Operativo; } }
        public EOperatingMode OperatingMode { get { return S.Modo; } set { Cambia(s => s.Modo = value); } }
        /// <summary>
        /// Always Softbus, even when NetworkMode reads TCPIP from rete.txt; the real runtime
        /// reports the interface the instance actually uses.
        /// </summary>
        public ECommunicationInterface CommunicationInterface { get { return ECommunicationInterface.Softbus; } }
        /// <summary>
        /// Always NoLicense; the real runtime reports the license actually found.
        /// </summary>
        public ELicenseStatus LicenseStatus { get { return ELicenseStatus.NoLicense; } }
        /// <summary>
        /// The same fixed text for every article number passed to RegisterInstance, unlike the real
        /// runtime, which reports the CPU the instance was registered with.
        /// </summary>
        public string CPUType { get { return "CPU1500_Unspecified"; } }
        public string ArticleNumber { get { return S.Articolo; } }
        public string ControllerName { get { return S.Nome; } }
        public IIOArea InputArea { get { return new Area(Path.Combine(_dir, "I.bin"), Acceso); } }
        public IIOArea OutputArea { get { return new Area(Path.Combine(_dir, "Q.bin"), Acceso); } }
        public IIOArea MarkerArea { get { return new Area(Path.Combine(_dir, "M.bin"), Acceso); } }
        public STagInfo[] TagInfos { get { return _tag; } }
        private bool Acceso() { return S.Operativo != EOperatingState.Off; }

        /// <summary>
        /// The timeout is ignored and the state goes straight from Off to Stop with no booting
        /// phase, whereas the real PowerOn waits up to timeoutMs for the instance to come up.
        /// </summary>
        public int PowerOn(uint timeoutMs)
        {
            if (S.Operativo != EOperatingState.Off) return -1;
            Directory.CreateDirectory(S.Storage);
            Cambia(s => s.Operativo = EOperatingState.Stop);
            return 0;
        }

        public int PowerOff(uint timeoutMs) { Cambia(s => { s.Operativo = EOperatingState.Off; s.PuntiSync = 0; }); return 0; }

        public int Run() { return Run(0u); }

        /// <summary>
        /// The timeout is ignored and the change of state takes effect at once in the state file;
        /// the real Run waits up to timeoutMs for the CPU to reach the new state.
        /// </summary>
        public int Run(uint timeoutMs)
        {
            if (S.Operativo == EOperatingState.Off) return -2;
            // In single-step mode the CPU stops at the first sync point (end of the first cycle).
            Cambia(s =>
            {
                if (s.Modo == EOperatingMode.Default) s.Operativo = EOperatingState.Run;
                else { s.Operativo = EOperatingState.Freeze; s.PuntiSync++; s.UltimoPuntoTicks = DateTime.UtcNow.Ticks; }
            });
            return 0;
        }

        public int Stop(uint timeoutMs)
        {
            if (S.Operativo == EOperatingState.Off) return -2;
            Cambia(s => s.Operativo = EOperatingState.Stop);
            return 0;
        }

        public void RunToNextSyncPoint()
        {
            if (S.Modo == EOperatingMode.Default || S.Operativo != EOperatingState.Freeze)
                throw new InvalidOperationException("RunToNextSyncPoint needs a frozen CPU in single-step mode.");
            Cambia(s => s.PuntiSync++);
        }

        public void RegisterOnSyncPointReachedEvent() { Cambia(s => { s.EventoRegistrato = true; s.PuntiSync = 0; }); }
        public void UnregisterOnSyncPointReachedEvent() { Cambia(s => s.EventoRegistrato = false); }

        public SOnSyncPointReachedResult WaitForOnSyncPointReachedEvent(uint timeoutMs)
        {
            var s = S;
            if (!s.EventoRegistrato) return new SOnSyncPointReachedResult { ErrorCode = -3 };
            // With no sync point pending this waits at most one second, so a timeoutMs of 5000
            // still returns -4 after 1000 ms; the real call waits the full timeout for the event.
            if (s.PuntiSync == 0) { Thread.Sleep((int)Math.Min(timeoutMs, 1000u)); return new SOnSyncPointReachedResult { ErrorCode = -4 }; }
            long ora = DateTime.UtcNow.Ticks, prima = s.UltimoPuntoTicks;
            var r = new SOnSyncPointReachedResult { ErrorCode = 0, SyncPointCount = s.PuntiSync, Id = 0, TimeSinceSameSyncPoint_ns = (ora - prima) * 100 };
            Cambia(x => { x.PuntiSync = 0; x.UltimoPuntoTicks = ora; x.Operativo = EOperatingState.Freeze; });
            return r;
        }

        public void RetrieveStorage(string file)
        {
            if (S.Operativo != EOperatingState.Off) throw new InvalidOperationException("RetrieveStorage needs the instance off.");
            var st = S.Storage;
            if (Directory.Exists(st)) Directory.Delete(st, true);
            Directory.CreateDirectory(st);
            ZipFile.ExtractToDirectory(file, st);
        }

        public void ArchiveStorage(string file)
        {
            if (S.Operativo != EOperatingState.Off) throw new InvalidOperationException("ArchiveStorage needs the instance off.");
            Directory.CreateDirectory(S.Storage);
            foreach (var a in new[] { "I.bin", "Q.bin", "M.bin" }) File.Copy(Path.Combine(_dir, a), Path.Combine(S.Storage, a), true);
            if (File.Exists(file)) File.Delete(file);
            ZipFile.CreateFromDirectory(S.Storage, file);
        }

        public void UnregisterInstance()
        {
            using (SimulationRuntimeManager.Blocco())
            {
                if (S.Operativo != EOperatingState.Off) throw new InvalidOperationException("Power the instance off before unregistering it.");
                Directory.Delete(_dir, true);
            }
        }

        /// <summary>tag.txt: one tag a line, "Name;Area;DataType;Offset;Bit" (Area Input/Output/Marker).</summary>
        public void UpdateTagList()
        {
            if (S.Operativo == EOperatingState.Off) throw new InvalidOperationException("The tag list is read from a powered-on instance.");
            _tag = File.ReadAllLines(Path.Combine(_dir, "tag.txt")).Where(l => l.Trim().Length > 0).Select(l =>
            {
                var p = l.Split(';');
                var prim = Primitivo(p[2]);
                return new STagInfo
                {
                    Name = p[0], Area = (EArea)Enum.Parse(typeof(EArea), p[1]), DataType = p[2], PrimitiveDataType = prim,
                    Size = (ushort)Dimensione(prim), Offset = uint.Parse(p[3], CultureInfo.InvariantCulture),
                    Bit = byte.Parse(p.Length > 4 ? p[4] : "0", CultureInfo.InvariantCulture), Dimension = new SDimension[0],
                };
            }).ToArray();
        }

        private static EPrimitiveDataType Primitivo(string tipo)
        {
            switch (tipo.ToLowerInvariant())
            {
                case "bool": return EPrimitiveDataType.Bool;
                case "byte": case "usint": return EPrimitiveDataType.UInt8;
                case "sint": return EPrimitiveDataType.Int8;
                case "int": return EPrimitiveDataType.Int16;
                case "word": case "uint": return EPrimitiveDataType.UInt16;
                case "dint": case "time": return EPrimitiveDataType.Int32;
                case "dword": case "udint": return EPrimitiveDataType.UInt32;
                case "lint": return EPrimitiveDataType.Int64;
                case "lword": case "ulint": return EPrimitiveDataType.UInt64;
                case "real": return EPrimitiveDataType.Float;
                case "lreal": return EPrimitiveDataType.Double;
                default: return EPrimitiveDataType.Unspecific;
            }
        }

        private static int Dimensione(EPrimitiveDataType t)
        {
            switch (t)
            {
                case EPrimitiveDataType.Bool: case EPrimitiveDataType.UInt8: case EPrimitiveDataType.Int8: return 1;
                case EPrimitiveDataType.Int16: case EPrimitiveDataType.UInt16: return 2;
                case EPrimitiveDataType.Int32: case EPrimitiveDataType.UInt32: case EPrimitiveDataType.Float: return 4;
                default: return 8;
            }
        }

        private STagInfo Tag(string nome)
        {
            if (S.Operativo == EOperatingState.Off) throw new InvalidOperationException("Instance is off.");
            foreach (var t in _tag) if (string.Equals(t.Name.Trim('"'), (nome ?? "").Trim('"'), StringComparison.Ordinal)) return t;
            throw new ArgumentException("Tag '" + nome + "' not in the tag list (call UpdateTagList).");
        }

        private IIOArea AreaDi(STagInfo t)
        {
            return t.Area == EArea.Input ? InputArea : t.Area == EArea.Output ? OutputArea : MarkerArea;
        }

        private byte[] Leggi(string nome, EPrimitiveDataType atteso)
        {
            var t = Tag(nome);
            if (t.PrimitiveDataType != atteso) throw new InvalidCastException("Tag '" + nome + "' is " + t.PrimitiveDataType + ", not " + atteso + ".");
            var b = AreaDi(t).ReadBytes(t.Offset, t.Size);
            if (BitConverter.IsLittleEndian) Array.Reverse(b);
            return b;
        }

        private void Scrivi(string nome, EPrimitiveDataType atteso, byte[] le)
        {
            var t = Tag(nome);
            if (t.PrimitiveDataType != atteso) throw new InvalidCastException("Tag '" + nome + "' is " + t.PrimitiveDataType + ", not " + atteso + ".");
            if (BitConverter.IsLittleEndian) Array.Reverse(le);
            AreaDi(t).WriteBytes(t.Offset, le);
        }

        public bool ReadBool(string tag) { var t = Tag(tag); if (t.PrimitiveDataType != EPrimitiveDataType.Bool) throw new InvalidCastException(tag); return AreaDi(t).ReadBit(t.Offset, t.Bit); }
        public void WriteBool(string tag, bool v) { var t = Tag(tag); if (t.PrimitiveDataType != EPrimitiveDataType.Bool) throw new InvalidCastException(tag); AreaDi(t).WriteBit(t.Offset, t.Bit, v); }
        public byte ReadUInt8(string tag) { return Leggi(tag, EPrimitiveDataType.UInt8)[0]; }
        public void WriteUInt8(string tag, byte v) { Scrivi(tag, EPrimitiveDataType.UInt8, new[] { v }); }
        public sbyte ReadInt8(string tag) { return (sbyte)Leggi(tag, EPrimitiveDataType.Int8)[0]; }
        public void WriteInt8(string tag, sbyte v) { Scrivi(tag, EPrimitiveDataType.Int8, new[] { (byte)v }); }
        public short ReadInt16(string tag) { return BitConverter.ToInt16(Leggi(tag, EPrimitiveDataType.Int16), 0); }
        public void WriteInt16(string tag, short v) { Scrivi(tag, EPrimitiveDataType.Int16, BitConverter.GetBytes(v)); }
        public ushort ReadUInt16(string tag) { return BitConverter.ToUInt16(Leggi(tag, EPrimitiveDataType.UInt16), 0); }
        public void WriteUInt16(string tag, ushort v) { Scrivi(tag, EPrimitiveDataType.UInt16, BitConverter.GetBytes(v)); }
        public int ReadInt32(string tag) { return BitConverter.ToInt32(Leggi(tag, EPrimitiveDataType.Int32), 0); }
        public void WriteInt32(string tag, int v) { Scrivi(tag, EPrimitiveDataType.Int32, BitConverter.GetBytes(v)); }
        public uint ReadUInt32(string tag) { return BitConverter.ToUInt32(Leggi(tag, EPrimitiveDataType.UInt32), 0); }
        public void WriteUInt32(string tag, uint v) { Scrivi(tag, EPrimitiveDataType.UInt32, BitConverter.GetBytes(v)); }
        public long ReadInt64(string tag) { return BitConverter.ToInt64(Leggi(tag, EPrimitiveDataType.Int64), 0); }
        public void WriteInt64(string tag, long v) { Scrivi(tag, EPrimitiveDataType.Int64, BitConverter.GetBytes(v)); }
        public ulong ReadUInt64(string tag) { return BitConverter.ToUInt64(Leggi(tag, EPrimitiveDataType.UInt64), 0); }
        public void WriteUInt64(string tag, ulong v) { Scrivi(tag, EPrimitiveDataType.UInt64, BitConverter.GetBytes(v)); }
        public float ReadFloat(string tag) { return BitConverter.ToSingle(Leggi(tag, EPrimitiveDataType.Float), 0); }
        public void WriteFloat(string tag, float v) { Scrivi(tag, EPrimitiveDataType.Float, BitConverter.GetBytes(v)); }
        public double ReadDouble(string tag) { return BitConverter.ToDouble(Leggi(tag, EPrimitiveDataType.Double), 0); }
        public void WriteDouble(string tag, double v) { Scrivi(tag, EPrimitiveDataType.Double, BitConverter.GetBytes(v)); }
        /// <summary>
        /// Both string calls always throw NotSupportedException, whereas the real runtime reads and
        /// writes string tags.
        /// </summary>
        public string ReadString(string tag) { throw new NotSupportedException("String tags are not held by this simulator."); }
        public void WriteString(string tag, string v) { throw new NotSupportedException("String tags are not held by this simulator."); }

        public void Dispose() { }
    }
}
