/*
 * Collects local evidence of installed software for an inventory: OS facts, PATH entries,
 * uninstall and vendor registry entries, subfolders and file versions. Registry scanning runs only
 * on Windows and yields entries lazily, so cancellation is checked per subkey as a caller
 * enumerates. Folder and file queries first go through AccessoLocale. It accepts only paths that
 * InventarioSoftwareTool.Locale approves, that are not on a network drive and that have no reparse
 * point among their existing segments. Any other path makes the queries yield nothing or return
 * null.
 */
using Microsoft.Win32;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Zalvoro.V2.Tools;

public sealed class FonteInventarioSoftwareLocale : IFonteInventarioSoftware
{
    public bool Windows => OperatingSystem.IsWindows();
    public string Piattaforma => RuntimeInformation.OSDescription;
    public string Cartella(Environment.SpecialFolder tipo) => Environment.GetFolderPath(tipo);
    /// <summary>
    /// An unset PATH gives an empty list; blank entries are dropped and each entry is trimmed, so
    /// on Windows "a; ;b" gives a and b.
    /// </summary>
    public IReadOnlyList<string> CartellePath() => (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    public IEnumerable<IndizioRegistroSoftware> Registro(CancellationToken ct) => OperatingSystem.IsWindows() ? RegistroWindows(ct) : [];
    [SupportedOSPlatform("windows")] private static IEnumerable<IndizioRegistroSoftware> RegistroWindows(CancellationToken ct)
    {
        // Both the machine and user hives are read in the 64- and 32-bit views. Subkeys are sorted
        // ordinally so the output order is stable. Only entries whose DisplayName Identifica
        // recognises are yielded, each with a source string naming hive, view and subkey, and with
        // the final flag false.
        foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                using var key = baseKey.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall", false);
                if (key is null) continue;
                foreach (var nome in key.GetSubKeyNames().Order(StringComparer.Ordinal))
                {
                    ct.ThrowIfCancellationRequested();
                    using var sub = key.OpenSubKey(nome, false);
                    if (sub is null) continue;
                    var display = Testo(sub, "DisplayName");
                    if (InventarioSoftwareTool.Identifica(display) is not null)
                        yield return new(display, Testo(sub, "DisplayVersion"), Testo(sub, "InstallLocation"), Testo(sub, "DisplayIcon"), $"{hive}/{view}/SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall/{nome}", false);
                }
            }
        // The two vendor keys are read only from the machine hive's 64-bit view; here key is the
        // hive root and baseKey the vendor key. Each subkey can yield up to three entries, one for
        // each Path, InstallPath or TIA_Portal_Path value that Locale accepts, with the final flag
        // true.
        foreach (var vendorKey in new[] { "SOFTWARE\\Siemens\\Automation\\Openness", "SOFTWARE\\Siemens\\Automation\\_InstalledSW" })
        {
            using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var baseKey = key.OpenSubKey(vendorKey, false);
            if (baseKey is null) continue;
            foreach (var nome in baseKey.GetSubKeyNames().Order(StringComparer.Ordinal))
            {
                ct.ThrowIfCancellationRequested();
                using var sub = baseKey.OpenSubKey(nome, false);
                if (sub is null) continue;
                foreach (var campo in new[] { "Path", "InstallPath", "TIA_Portal_Path" })
                {
                    var valore = Testo(sub, campo);
                    if (InventarioSoftwareTool.Locale(valore)) yield return new("TIA Portal: " + nome, "", valore, "", $"LocalMachine/Registry64/{vendorKey}/{nome}/{campo}", true);
                }
            }
        }
    }
    /// <summary>
    /// Environment references stay unexpanded. A missing value, a non-string value such as a DWORD,
    /// or text over 2048 characters all give an empty string.
    /// </summary>
    [SupportedOSPlatform("windows")] private static string Testo(RegistryKey key, string name) => key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string is { Length: <= 2048 } s ? s : "";
    /// <summary>
    /// This is lazy, so the access checks run on the first MoveNext. Only direct children matching
    /// modello are listed and reparse points are skipped. Because IgnoreInaccessible is false, an
    /// unreadable folder raises an error instead of being skipped.
    /// </summary>
    public IEnumerable<string> Sottocartelle(string radice, string modello, CancellationToken ct)
    {
        if (AccessoLocale(radice))
        {
            if (!Directory.Exists(radice)) yield break;
            foreach (var f in Directory.EnumerateDirectories(radice, modello, new EnumerationOptions { RecurseSubdirectories = false, IgnoreInaccessible = false, AttributesToSkip = FileAttributes.ReparsePoint })) { ct.ThrowIfCancellationRequested(); yield return f; }
        }
    }
    public FileSoftwareOsservato? File(string percorso)
    {
        if (!AccessoLocale(percorso) || !System.IO.File.Exists(percorso))
            return null;
        // The version is ProductVersion, else FileVersion, else empty, and the path is returned in
        // full form.
        var v = FileVersionInfo.GetVersionInfo(percorso);
        return new(Path.GetFullPath(percorso), v.ProductVersion ?? v.FileVersion ?? "");
    }
    private static bool AccessoLocale(string path)
    {
        if (!InventarioSoftwareTool.Locale(path))
            return false;
        // On Windows a path on a network drive is refused.
        if (OperatingSystem.IsWindows())
        {
            var root = new DriveInfo(Path.GetPathRoot(path)!);
            if (root.DriveType == DriveType.Network)
                return false;
        }
        // The path is walked one segment at a time from its root, so C:\a\b checks C:\a and then
        // C:\a\b, and it is refused if any existing segment is a reparse point. The first missing
        // segment ends the walk with true, since nothing below it exists; other exceptions
        // propagate.
        var root2 = Path.GetPathRoot(path)!;
        var current = root2;
        foreach (var segment in path[root2.Length..].Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar], StringSplitOptions.RemoveEmptyEntries))
        {
            current = Path.Combine(current, segment);
            try
            {
                if ((System.IO.File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    return false;
            }
            catch (FileNotFoundException) { return true; }
            catch (DirectoryNotFoundException) { return true; }
        }
        return true;
    }
}
