// Stand-in for libplctag.NativeImport (the managed binding of the native libplctag library, not served
// by NuGet here). Only the members Zalvoro.V2.Drivers calls. Each tag handle keeps its own TCP link to
// the gateway named in its attributes, and talks to the PLC stand-in (stubs/PlcFinto) with a small line
// protocol of its own, not the EtherNet/IP (CIP) wire. Operations finish inside the call.
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Sockets;
using System.Text;

namespace libplctag.NativeImport;

public enum STATUS_CODES
{
    PLCTAG_STATUS_PENDING = 1,
    PLCTAG_STATUS_OK = 0,
    PLCTAG_ERR_ABORT = -1,
    PLCTAG_ERR_BAD_DATA = -4,
    PLCTAG_ERR_BAD_PARAM = -7,
    PLCTAG_ERR_NOT_ALLOWED = -18,
    PLCTAG_ERR_NOT_FOUND = -19,
    PLCTAG_ERR_REMOTE_ERR = -29,
    PLCTAG_ERR_TIMEOUT = -32,
    PLCTAG_ERR_TOO_LARGE = -33,
    PLCTAG_ERR_UNSUPPORTED = -35,
    PLCTAG_ERR_BUSY = -39,
    PLCTAG_ERR_NO_RESOURCES = -38,
    PLCTAG_ERR_OUT_OF_BOUNDS = -27,
    PLCTAG_ERR_BAD_CONNECTION = -3,
}

public static class plctag
{
    /// <summary>
    /// The reported version is fixed, so the version check and the version attributes of handle 0
    /// always see 2.6.3, whereas libplctag reports its own build.
    /// </summary>
    private const int VersioneMaggiore = 2, VersioneMinore = 6, VersioneCorrezione = 3;

    private sealed class Tag
    {
        public required string Nome;
        public required TcpClient Tcp;
        public required StreamReader In;
        public required StreamWriter Out;
        public byte[] Tipo = [];
        public byte[] Dati = [];
        public int Bit = -1;
        public int Stato;
    }

    private static readonly ConcurrentDictionary<int, Tag> Tag_ = new();
    private static int _ultimo;

    /// <summary>
    /// Nothing here reads this, as no native library is extracted.
    /// </summary>
    public static bool ForceExtractLibrary { get; set; } = true;

    public static int plc_tag_check_lib_version(int req_major, int req_minor, int req_patch)
        => (VersioneMaggiore, VersioneMinore, VersioneCorrezione).CompareTo((req_major, req_minor, req_patch)) >= 0
            ? (int)STATUS_CODES.PLCTAG_STATUS_OK : (int)STATUS_CODES.PLCTAG_ERR_UNSUPPORTED;

    /// <summary>Apre il tag: un handle positivo, il cui stato dice com'è andata; un numero negativo se gli attributi non vanno.</summary>
    public static int plc_tag_create(string lpString, int timeout)
    {
        var attributi = lpString.Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Split('=', 2)).Where(p => p.Length == 2)
            .ToDictionary(p => p[0], p => p[1], StringComparer.OrdinalIgnoreCase);
        // Only gateway and name are used. Protocol, plc, path and elem_size are ignored, though
        // libplctag reads them to pick the PLC family and to size the tag.
        if (!attributi.TryGetValue("gateway", out var gateway) || !attributi.TryGetValue("name", out var nome) || nome.Length == 0)
            return (int)STATUS_CODES.PLCTAG_ERR_BAD_PARAM;
        var dp = gateway.LastIndexOf(':');
        var host = dp > 0 ? gateway[..dp] : gateway;
        var porta = dp > 0 && int.TryParse(gateway[(dp + 1)..], out var p0) ? p0 : 44818;

        var tcp = new TcpClient { NoDelay = true, ReceiveTimeout = 3000, SendTimeout = 3000 };
        try
        {
            // The timeout argument is ignored: connecting and the first read finish inside the
            // call, so a handle never reports PLCTAG_STATUS_PENDING. In libplctag, a timeout of 0
            // returns at once and the work finishes in the background.
            if (!tcp.ConnectAsync(host, porta).Wait(3000)) { tcp.Dispose(); return (int)STATUS_CODES.PLCTAG_ERR_TIMEOUT; }
        }
        catch (Exception) { tcp.Dispose(); return (int)STATUS_CODES.PLCTAG_ERR_BAD_CONNECTION; }
        var s = tcp.GetStream();
        var tag = new Tag
        {
            Nome = nome, Tcp = tcp,
            In = new StreamReader(s, Encoding.ASCII),
            Out = new StreamWriter(s, Encoding.ASCII) { AutoFlush = true, NewLine = "\n" },
        };
        var handle = Interlocked.Increment(ref _ultimo);
        Tag_[handle] = tag;
        tag.Stato = Leggi(tag);
        return handle;
    }

    public static int plc_tag_status(int tag) => Tag_.TryGetValue(tag, out var t) ? t.Stato : (int)STATUS_CODES.PLCTAG_ERR_NOT_FOUND;

    public static int plc_tag_read(int tag, int timeout)
    {
        if (!Tag_.TryGetValue(tag, out var t)) return (int)STATUS_CODES.PLCTAG_ERR_NOT_FOUND;
        lock (t) return t.Stato = Leggi(t);
    }

    public static int plc_tag_write(int tag, int timeout)
    {
        if (!Tag_.TryGetValue(tag, out var t)) return (int)STATUS_CODES.PLCTAG_ERR_NOT_FOUND;
        lock (t) return t.Stato = Chiedi(t, $"SCRIVI {t.Nome} {Convert.ToHexString(t.Dati)}", out _);
    }

    /// <summary>
    /// This only checks the handle, since no operation is ever left pending to abort.
    /// </summary>
    public static int plc_tag_abort(int tag) => Tag_.ContainsKey(tag) ? (int)STATUS_CODES.PLCTAG_STATUS_OK : (int)STATUS_CODES.PLCTAG_ERR_NOT_FOUND;

    public static int plc_tag_destroy(int tag)
    {
        if (!Tag_.TryRemove(tag, out var t)) return (int)STATUS_CODES.PLCTAG_ERR_NOT_FOUND;
        try { t.Tcp.Dispose(); } catch (Exception) { }
        return (int)STATUS_CODES.PLCTAG_STATUS_OK;
    }

    public static int plc_tag_get_size(int tag) => Tag_.TryGetValue(tag, out var t) ? t.Dati.Length : (int)STATUS_CODES.PLCTAG_ERR_NOT_FOUND;

    public static int plc_tag_get_bit(int tag, int offset_bit)
    {
        if (!Tag_.TryGetValue(tag, out var t)) return (int)STATUS_CODES.PLCTAG_ERR_NOT_FOUND;
        var bit = (t.Bit < 0 ? 0 : t.Bit) + offset_bit;
        if (bit / 8 >= t.Dati.Length) return (int)STATUS_CODES.PLCTAG_ERR_OUT_OF_BOUNDS;
        return (t.Dati[bit / 8] >> (bit % 8)) & 1;
    }

    public static int plc_tag_set_bit(int tag, int offset_bit, int val)
    {
        if (!Tag_.TryGetValue(tag, out var t)) return (int)STATUS_CODES.PLCTAG_ERR_NOT_FOUND;
        var bit = (t.Bit < 0 ? 0 : t.Bit) + offset_bit;
        if (bit / 8 >= t.Dati.Length) return (int)STATUS_CODES.PLCTAG_ERR_OUT_OF_BOUNDS;
        if (val != 0) t.Dati[bit / 8] |= (byte)(1 << (bit % 8));
        else t.Dati[bit / 8] &= (byte)~(1 << (bit % 8));
        return (int)STATUS_CODES.PLCTAG_STATUS_OK;
    }

    public static int plc_tag_get_raw_bytes(int tag, int start_offset, byte[] buffer, int buffer_length)
    {
        if (!Tag_.TryGetValue(tag, out var t)) return (int)STATUS_CODES.PLCTAG_ERR_NOT_FOUND;
        if (start_offset < 0 || start_offset + buffer_length > t.Dati.Length) return (int)STATUS_CODES.PLCTAG_ERR_OUT_OF_BOUNDS;
        Array.Copy(t.Dati, start_offset, buffer, 0, buffer_length);
        return (int)STATUS_CODES.PLCTAG_STATUS_OK;
    }

    /// <summary>Scrive nel buffer del tag; oltre la fine il buffer cresce (stringhe).</summary>
    public static int plc_tag_set_raw_bytes(int tag, int start_offset, byte[] buffer, int buffer_length)
    {
        if (!Tag_.TryGetValue(tag, out var t)) return (int)STATUS_CODES.PLCTAG_ERR_NOT_FOUND;
        if (start_offset < 0) return (int)STATUS_CODES.PLCTAG_ERR_OUT_OF_BOUNDS;
        // libplctag answers PLCTAG_ERR_OUT_OF_BOUNDS when the bytes would pass the tag's size, but
        // this stub grows the buffer instead.
        if (start_offset + buffer_length > t.Dati.Length)
        {
            var nuovi = new byte[start_offset + buffer_length];
            t.Dati.CopyTo(nuovi, 0);
            t.Dati = nuovi;
        }
        Array.Copy(buffer, 0, t.Dati, start_offset, buffer_length);
        return (int)STATUS_CODES.PLCTAG_STATUS_OK;
    }

    public static int plc_tag_get_int_attribute(int tag, string attrib_name, int default_value)
    {
        if (tag == 0)
            return attrib_name switch
            {
                "version_major" => VersioneMaggiore,
                "version_minor" => VersioneMinore,
                "version_patch" => VersioneCorrezione,
                _ => default_value,
            };
        if (!Tag_.TryGetValue(tag, out var t)) return default_value;
        return attrib_name switch
        {
            "raw_tag_type_bytes.length" => t.Tipo.Length,
            _ => default_value,
        };
    }

    public static int plc_tag_get_byte_array_attribute(int tag, string attrib_name, byte[] buffer, int buffer_length)
    {
        if (!Tag_.TryGetValue(tag, out var t)) return (int)STATUS_CODES.PLCTAG_ERR_NOT_FOUND;
        if (attrib_name != "raw_tag_type_bytes") return (int)STATUS_CODES.PLCTAG_ERR_UNSUPPORTED;
        if (buffer_length < t.Tipo.Length) return (int)STATUS_CODES.PLCTAG_ERR_TOO_LARGE;
        t.Tipo.CopyTo(buffer, 0);
        return t.Tipo.Length;
    }

    /// <summary>«LEGGI nome» → «OK tipo dati [bit]»: tipo CIP e dati in esadecimale, il bit per un tag nome.n.</summary>
    private static int Leggi(Tag t)
    {
        var stato = Chiedi(t, $"LEGGI {t.Nome}", out var resto);
        if (stato != 0) return stato;
        var parti = resto.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parti.Length < 2) return (int)STATUS_CODES.PLCTAG_ERR_BAD_DATA;
        t.Tipo = Convert.FromHexString(parti[0]);
        t.Dati = parti[1] == "-" ? [] : Convert.FromHexString(parti[1]);
        t.Bit = parti.Length > 2 ? int.Parse(parti[2], CultureInfo.InvariantCulture) : -1;
        return (int)STATUS_CODES.PLCTAG_STATUS_OK;
    }

    private static int Chiedi(Tag t, string richiesta, out string resto)
    {
        resto = "";
        try
        {
            t.Out.WriteLine(richiesta);
            var riga = t.In.ReadLine();
            if (riga is null) return (int)STATUS_CODES.PLCTAG_ERR_BAD_CONNECTION;
            if (riga == "OK") return (int)STATUS_CODES.PLCTAG_STATUS_OK;
            if (riga.StartsWith("OK ", StringComparison.Ordinal)) { resto = riga[3..]; return (int)STATUS_CODES.PLCTAG_STATUS_OK; }
            if (riga.StartsWith("ERR ", StringComparison.Ordinal) && int.TryParse(riga[4..].Split(' ')[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var c) && c < 0)
                return c;
            return (int)STATUS_CODES.PLCTAG_ERR_BAD_DATA;
        }
        catch (IOException) { return (int)STATUS_CODES.PLCTAG_ERR_TIMEOUT; }
        catch (Exception) { return (int)STATUS_CODES.PLCTAG_ERR_BAD_CONNECTION; }
    }
}
