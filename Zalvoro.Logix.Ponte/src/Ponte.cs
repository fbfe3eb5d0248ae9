using System.Collections.Concurrent;
using System.IO.Compression;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace Zalvoro.V2.Logix.Ponte;

/// <summary>
/// Risolve gli assembly che mancano cercandoli in una cartella, se richiesto solo quando firmati.
/// </summary>
public static class Risolutore
{
    private static readonly object Serratura = new();
    private static readonly HashSet<string> Registrate = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Registra una volta sola il risolutore sul contesto di caricamento predefinito.
    /// </summary>
    public static void Registra(string cartella, bool soloFirmate)
    {
        lock (Serratura)
        {
            if (!Registrate.Add(cartella + "|" + soloFirmate)) return;
        }

        AssemblyLoadContext.Default.Resolving += (contesto, nome) =>
        {
            var simpleName = nome.Name ?? "";
            if (simpleName.Length == 0 ||
                simpleName.IndexOfAny(new[] { '\\', '/', ':' }) >= 0 ||
                simpleName.Contains("..", StringComparison.Ordinal))
                return null;

            var candidato = Path.Combine(cartella, simpleName + ".dll");
            if (!File.Exists(candidato)) return null;
            if (soloFirmate && !FirmaAuthenticode.Verifica(candidato).Valida) return null;
            return contesto.LoadFromAssemblyPath(candidato);
        };
    }
}

/// <summary>
/// Lo "strumento" vero: l'oggetto dell'SDK di Rockwell, raggiungibile solo con
/// riflessione. Non c'e' compilazione contro l'SDK: i metodi si chiamano con
/// <see cref="Riflessione"/>.
/// </summary>
public sealed class ProgettoSdk(object istanza, RegistroSdk registro) : IDisposable
{
    public object Istanza { get; } = istanza;

    public RegistroSdk Registro { get; } = registro;

    public Task<object?> ChiamaAsync(string metodo, CancellationToken ct, params object?[] argomenti)
        => Riflessione.ChiamaAsync(Istanza.GetType(), Istanza, metodo, Registro, ct, argomenti);

    public bool Espone(string metodo) => Riflessione.Trova(Istanza.GetType(), metodo, 0) != null;

    public void Dispose()
    {
        if (Istanza is IDisposable d)
        {
            try { d.Dispose(); }
            catch (Exception ex) { Registro.Eccezione("Dispose", ex); }
        }
    }
}

/// <summary>
/// Il Logix Designer SDK non espone la firma che serve al ponte, o vuole un
/// parametro obbligatorio che Zalvoro non sa valorizzare.
/// </summary>
public sealed class FirmaSdkException(string messaggio) : InvalidOperationException(messaggio);

/// <summary>
/// La riflessione fatta BENE: argomenti per TIPO, nessuna "prova" alla cieca.
/// </summary>
public static class Riflessione
{
    /// <summary>
    /// Metodi per cui Zalvoro non inventa un valore: se manca un parametro obbligatorio
    /// senza predefinito, la chiamata si ferma prima di partire invece di ricevere
    /// uno zero o un null scelto dal ponte.
    /// </summary>
    public static readonly IReadOnlyList<string> SenzaValoriIndovinati = ["BuildAsync"];

    /// <summary>
    /// Vero se la firma statica scelta ha, dopo i dati, un parametro che riceve il registratore dei dettagli.
    /// </summary>
    public static bool PasseraRegistratore(Type tipo, string nome, object?[] dati)
    {
        var metodo = Scegli(tipo, true, nome, dati);
        return metodo != null && metodo.GetParameters().Skip(dati.Length)
            .Any(p => p.ParameterType.IsInterface && p.ParameterType != typeof(IDisposable));
    }

    /// <summary>
    /// Cerca per nome e tiene il metodo con MENO parametri fra quelli che ne hanno
    /// almeno <paramref name="minimoParametri"/>.
    /// </summary>
    public static MethodInfo? Trova(Type tipo, string nome, int minimoParametri) =>
        tipo.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)
            .Where(m => m.Name == nome && !m.IsGenericMethodDefinition && m.GetParameters().Length >= minimoParametri)
            .OrderBy(m => m.GetParameters().Length)
            .FirstOrDefault();

    /// <summary>
    /// Chiama un metodo trovando da solo la versione giusta: quella che dopo i dati
    /// riceve il registratore dei dettagli, ma solo se i dati di Zalvoro vanno bene per
    /// i suoi primi parametri (così non si sceglie a caso una firma vecchia). I parametri
    /// in più ricevono, quando possibile, un registratore dei dettagli di Zalvoro; gli altri
    /// restano al loro predefinito.
    /// </summary>
    public static async Task<object?> ChiamaAsync(Type tipo, object? istanza, string nome,
        RegistroSdk registro, CancellationToken ct, params object?[] dati)
    {
        // Prima di tutto: solo i metodi ammessi. Se un domani qualcuno lo usasse per
        // scaricare, disconnettere, andare online, pulire o sbloccare, fallisce PRIMA
        // di cercarlo sull'oggetto di Rockwell.
        if (!ClienteSdk.MetodiAmmessi.Contains(nome, StringComparer.Ordinal))
            throw new InvalidOperationException(
                "«" + nome + "» non e' fra i metodi dell'SDK che il ponte di Zalvoro usa. " +
                "Il ponte non scarica, non va online, non cambia modo, non scrive tag e non sblocca: " +
                "quei metodi non si chiamano.");

        var metodo = Scegli(tipo, istanza == null, nome, dati)
                     ?? throw new FirmaSdkException(
                         $"Questo Logix Designer SDK non espone {nome} con {dati.Length} argomenti " +
                         $"({tipo.FullName}). Versione dell'SDK non compatibile con questa funzione.");
        var parametri = metodo.GetParameters();
        var ricevuti = new object?[parametri.Length];
        var origini = new string[parametri.Length];

        for (var i = 0; i < parametri.Length; i++)
        {
            var p = parametri[i];
            if (i < dati.Length)
            {
                ricevuti[i] = Converti(dati[i], p.ParameterType);
                origini[i] = "dato";
            }
            else if (p.ParameterType == typeof(CancellationToken))
            {
                ricevuti[i] = ct;
                origini[i] = "annullamento";
            }
            else if (p.ParameterType.IsInterface &&
                     RegistratoreEventi.Per(p.ParameterType, registro) is { } registratore)
            {
                ricevuti[i] = registratore;
                origini[i] = "registratore di Zalvoro";
            }
            else if (p.HasDefaultValue)
            {
                ricevuti[i] = p.DefaultValue == null || p.DefaultValue is DBNull
                    ? (p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null)
                    : Converti(p.DefaultValue, p.ParameterType);
                origini[i] = "predefinito del metodo";
            }
            else if (SenzaValoriIndovinati.Contains(nome))
            {
                // Un parametro obbligatorio di cui Zalvoro non sa dare il valore giusto:
                // si FERMA prima della chiamata, cosi' chi affronta l'istruzione vede
                // la firma di Rockwell e il tipo che le serve, invece di uno zero
                // scelto dal ponte.
                throw new FirmaSdkException(
                    $"Questo Logix Designer SDK vuole per {nome} il parametro obbligatorio " +
                    $"«{p.Name}» ({p.ParameterType.Name}), che Zalvoro non " +
                    $"sa valorizzare: non passo un valore a caso. Firma trovata: {Firma(metodo)}. " +
                    "Annotala nella procedura di prova (docs/ROCKWELL.md).");
            }
            else
            {
                ricevuti[i] = p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null;
                origini[i] = p.ParameterType.IsValueType ? "zero del tipo (nessun predefinito)" : "null (nessun predefinito)";
            }
        }

        registro.Chiamata(nome, Firma(metodo), parametri.Select((p, i) =>
            $"{p.Name} = {Valore(ricevuti[i], origini[i])} [{origini[i]}]").ToList());

        object? risultato;
        try
        {
            risultato = metodo.Invoke(istanza, ricevuti);
        }
        catch (TargetInvocationException tie) when (tie.InnerException != null)
        {
            registro.Eccezione(nome, tie.InnerException);
            throw tie.InnerException;
        }

        if (risultato is Task t)
        {
            try { await t.ConfigureAwait(false); }
            catch (Exception ex) { registro.Eccezione(nome, ex); throw; }
            var tipoRitorno = metodo.ReturnType;
            risultato = tipoRitorno.IsGenericType && tipoRitorno.GetGenericTypeDefinition() == typeof(Task<>)
                ? tipoRitorno.GetProperty("Result")!.GetValue(t)
                : null;
        }

        return risultato;
    }

    public static string Firma(MethodInfo m) =>
        $"{m.DeclaringType?.Name}.{m.Name}(" +
        string.Join(", ", m.GetParameters().Select(p =>
            $"{p.ParameterType.Name} {p.Name}{(p.HasDefaultValue ? " = …" : "")}")) +
        $") : {m.ReturnType.Name}";

    private static string Valore(object? v, string origine) => v switch
    {
        null => "null",
        // Le interfacce di registrazione sono fini a se stesse: niente Descrizione.Testo
        // qui, che per un oggetto senza proprietà rifletterebbe il tipo del proxy per niente.
        _ when origine == "registratore di Zalvoro" => "registratore",
        CancellationToken => "token",
        Enum en => $"{en.GetType().Name}.{Enum.GetName(en.GetType(), en) ?? en.ToString()} ({Convert.ToInt64(en, System.Globalization.CultureInfo.InvariantCulture)})",
        string s => "«" + (s.Length <= 300 ? s : s[..300] + "…") + "»",
        _ => Descrizione.Testo(v)
    };

    /// <summary>
    /// Fra i metodi che accettano i dati di Zalvoro (statici se manca l'istanza, d'istanza
    /// altrimenti) vince chi, dopo i dati, ha un parametro interfaccia; a parità, quello
    /// con meno parametri.
    /// </summary>
    private static MethodInfo? Scegli(Type tipo, bool statico, string nome, object?[] dati)
    {
        var f = BindingFlags.Public | (statico ? BindingFlags.Static : BindingFlags.Instance);
        return tipo.GetMethods(f)
            .Where(m => m.Name == nome && !m.IsGenericMethodDefinition)
            .Where(m => m.GetParameters().Length >= dati.Length)
            .Where(m => m.GetParameters().Take(dati.Length).Select((p, i) => Compatibile(dati[i], p.ParameterType)).All(x => x))
            .OrderByDescending(m => m.GetParameters().Skip(dati.Length).Any(p => p.ParameterType.IsInterface))
            .ThenBy(m => m.GetParameters().Length)
            .FirstOrDefault();
    }

    private static bool Compatibile(object? valore, Type tipo)
    {
        if (valore == null) return !tipo.IsValueType || Nullable.GetUnderlyingType(tipo) != null;
        if (tipo.IsInstanceOfType(valore)) return true;
        if (tipo.IsEnum && valore is string s && Enum.GetNames(tipo).Contains(s)) return true;
        if (tipo == typeof(string[]) && valore is IEnumerable<string>) return true;
        return false;
    }

    private static object? Converti(object? valore, Type tipo)
    {
        if (valore == null) return null;
        if (tipo.IsInstanceOfType(valore)) return valore;
        if (tipo.IsEnum && valore is string s) return Enum.Parse(tipo, s);
        if (tipo.IsEnum) return Enum.ToObject(tipo, valore);
        if (tipo == typeof(string[]) && valore is IEnumerable<string> es) return es.ToArray();
        return Convert.ChangeType(valore, tipo, System.Globalization.CultureInfo.InvariantCulture);
    }
}

/// <summary>
/// Controllo della firma Authenticode di un file, chiamando a mano WinVerifyTrust,
/// e lettura del soggetto del certificato del firmatario.
/// </summary>
public static class FirmaAuthenticode
{
    public sealed record Esito(bool Valida, string Firmatario, string Motivo)
    {
        /// <summary>Il soggetto del certificato è di Rockwell Automation.</summary>
        public bool DiRockwell => Valida && DaRockwell(Firmatario);
    }

    private static readonly Guid AzioneVerificaGenerica = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    private const uint NessunaInterfaccia = 2;
    private const uint NessunaRevoca = 0;
    private const uint SceltaFile = 1;
    private const uint AzioneVerifica = 1;
    private const uint AzioneChiudi = 2;
    private const uint SenzaControlloRevoca = 0x00000010;
    private const uint SoloCache = 0x00001000;

    /// <summary>Soggetto del certificato di Rockwell Automation.</summary>
    public static bool DaRockwell(string? soggetto) =>
        System.Text.RegularExpressions.Regex.IsMatch(soggetto ?? "",
            @"(?:^|,\s*)(?:CN|O)=""?Rockwell Automation(?:,?\s*Inc\.?)?""?\s*(?:,|$)",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    public static Esito Verifica(string file)
    {
        if (!OperatingSystem.IsWindows())
            return new Esito(false, "", "la verifica Authenticode c'e' solo su Windows");
        if (!File.Exists(file))
            return new Esito(false, "", "il file non c'e'");

        int rc;
        try
        {
            rc = WinVerify(file);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return new Esito(false, "", "WinVerifyTrust non disponibile: " + ex.Message);
        }

        if (rc != 0)
            return new Esito(false, "", $"firma Authenticode assente o non valida (WinVerifyTrust 0x{rc:X8})");

        try
        {
            using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(file));
            return new Esito(true, cert.Subject, "");
        }
        catch (Exception ex)
        {
            return new Esito(false, "", "il certificato del firmatario non si legge: " + ex.Message);
        }
    }

    private static int WinVerify(string file)
    {
        var info = new WinTrustFileInfo
        {
            cbStruct = (uint)Marshal.SizeOf<WinTrustFileInfo>(),
            pcwszFilePath = Path.GetFullPath(file)
        };
        var pInfo = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
        try
        {
            Marshal.StructureToPtr(info, pInfo, false);
            var data = new WinTrustData
            {
                cbStruct = (uint)Marshal.SizeOf<WinTrustData>(),
                dwUIChoice = NessunaInterfaccia,
                fdwRevocationChecks = NessunaRevoca,
                dwUnionChoice = SceltaFile,
                pFile = pInfo,
                dwStateAction = AzioneVerifica,
                dwProvFlags = SenzaControlloRevoca | SoloCache
            };
            var rc = WinVerifyTrust(IntPtr.Zero, AzioneVerificaGenerica, ref data);
            data.dwStateAction = AzioneChiudi;
            WinVerifyTrust(IntPtr.Zero, AzioneVerificaGenerica, ref data);
            return rc;
        }
        finally
        {
            Marshal.DestroyStructure<WinTrustFileInfo>(pInfo);
            Marshal.FreeHGlobal(pInfo);
        }
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode, SetLastError = false, ExactSpelling = true)]
    private static extern int WinVerifyTrust(
        IntPtr hwnd,
        [MarshalAs(UnmanagedType.LPStruct)] Guid azione,
        ref WinTrustData dati);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public uint cbStruct;
        [MarshalAs(UnmanagedType.LPWStr)] public string pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    // Le dimensioni e i campi devono stare uguale alla struct nativa, anche se non
    // sono tutti usati da Zalvoro.
    private struct WinTrustData
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }
}
