using libplctag.NativeImport;

namespace Zalvoro.V2.Drivers;

/// <summary>
/// La libreria nativa di libplctag: si usa solo quella accanto al programma, e di versione almeno
/// Maggiore.Minore.Correzione. Il controllo si fa una volta sola.
/// </summary>
public static class NativaPlcTag
{
  public const int Maggiore = 2;
  public const int Minore = 6;
  public const int Correzione = 0;

  /// <summary>Perché la libreria nativa non si può usare, oppure null quando va bene.</summary>
  public static string? Problema => _problema.Value;

  /// <summary>La versione della libreria caricata, quando si è caricata.</summary>
  public static string? Versione { get; private set; }

  public static string NomeFile =>
    OperatingSystem.IsWindows() ? "plctag.dll" : OperatingSystem.IsMacOS() ? "libplctag.dylib" : "libplctag.so";

  private static string? Prepara()
  {
    var percorso = Path.Combine(AppContext.BaseDirectory, NomeFile);
    if (!File.Exists(percorso))
    {
      return $"la libreria nativa di libplctag ({NomeFile}) non è accanto al programma, in {AppContext.BaseDirectory}: " +
        "il pacchetto installato è incompleto. Il programma non la scrive da sé nella propria cartella; va reinstallato.";
    }
    try { plctag.ForceExtractLibrary = false; }
    catch (InvalidOperationException) { }
    try
    {
      if (plctag.plc_tag_check_lib_version(Maggiore, Minore, Correzione) != 0)
      {
        return $"la libreria nativa di libplctag accanto al programma è più vecchia della {Maggiore}.{Minore}.{Correzione} richiesta.";
      }
      Versione = string.Join('.',
        plctag.plc_tag_get_int_attribute(0, "version_major", -1),
        plctag.plc_tag_get_int_attribute(0, "version_minor", -1),
        plctag.plc_tag_get_int_attribute(0, "version_patch", -1));
      return null;
    }
    catch (Exception e) when (e is DllNotFoundException or BadImageFormatException or EntryPointNotFoundException or TypeLoadException)
    {
      return $"la libreria nativa di libplctag ({percorso}) non si carica: {e.Message}. {Requisiti(OperatingSystem.IsWindows())}";
    }
  }

  /// <summary>Che cosa chiede la libreria nativa al sistema, per il messaggio quando non si carica.</summary>
  public static string Requisiti(bool windows) => windows
    ? "plctag.dll ha bisogno di VCRUNTIME140.dll (runtime C++ di Visual Studio 2015-2022, x64): il pacchetto la porta accanto a plctag.dll; " +
      "se non c'è, il pacchetto è incompleto (va reinstallato) oppure si installa il Visual C++ Redistributable x64 di Microsoft."
    : "libplctag.so chiede glibc 2.34 o successiva (Debian 12, Ubuntu 22.04, Raspberry Pi OS Bookworm; «ldd --version» la dice): " +
      "su un sistema più vecchio il driver EtherNet/IP non parte, gli altri protocolli sì.";

  private static readonly Lazy<string?> _problema = new(Prepara, LazyThreadSafetyMode.ExecutionAndPublication);
}
