/*
 * Finds the real on-disk path behind an open SQLite connection and rejects a database that Windows
 * redirected into a package's private copy. Leggi gets the main database's OS handle from the
 * native SQLite library and resolves it to a final path. Verifica compares that path with the
 * requested one and throws on a redirect. Normalizza makes both sides comparable.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Data.Sqlite;

namespace Zalvoro.V2.Engine;

/// <summary>
/// Verifica del percorso fisico dell'archivio SQLite aperto. Il contenitore
/// MSIX può reindirizzare una scrittura in una copia privata: aprire il file
/// richiesto otterrebbe un archivio diverso. L'esito viene controllato prima
/// delle migrazioni.
/// </summary>
internal static class PercorsoArchivioSqlite
{
    private const int Win32GetHandle = 29;

    [DllImport("e_sqlite3", CallingConvention = CallingConvention.Cdecl)]
    private static extern int sqlite3_file_control(
        SafeHandle database,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name,
        int operation,
        out IntPtr handle);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = true)]
    private static extern uint GetFinalPathNameByHandleW(
        IntPtr handle,
        StringBuilder path,
        uint length,
        uint flags);

    internal static string Leggi(SqliteConnection connection)
    {
        if (!OperatingSystem.IsWindows())
            return null;
        try
        {
            var esito = sqlite3_file_control(
                connection.Handle ?? throw new InvalidOperationException("La connessione SQLite non è aperta."),
                "main",
                Win32GetHandle,
                out var handle);
            // A nonzero SQLite code, a null handle or INVALID_HANDLE_VALUE (-1) all mean the path
            // cannot be proved.
            if (esito != 0 || handle == IntPtr.Zero || handle == new IntPtr(-1))
                throw new IOException($"Impossibile verificare il percorso fisico dell'archivio SQLite (esito {esito}).");

            var buffer = new StringBuilder(512);
            while (true)
            {
                // Flags 0 asks for a normalized DOS path, which carries a \\?\ prefix. When the
                // buffer is too small, the call returns the needed size including the terminator,
                // so a result below capacity means success. A 600-character path returns 601
                // against 512, then 600 against a 602-character buffer.
                var lunghezza = GetFinalPathNameByHandleW(handle, buffer, (uint)buffer.Capacity, 0);
                if (lunghezza == 0)
                    throw new IOException(
                        "Impossibile verificare il percorso fisico dell'archivio SQLite.",
                        new Win32Exception(Marshal.GetLastWin32Error()));
                if (lunghezza < (uint)buffer.Capacity)
                    return Normalizza(buffer.ToString());
                buffer = new StringBuilder(checked((int)lunghezza + 1));
            }
        }
        catch (Exception errore) when (errore is DllNotFoundException
                                           or EntryPointNotFoundException)
        {
            // Only a missing native library or export is rewrapped here; the IOExceptions thrown
            // above pass through unchanged.
            throw new IOException(
                "Impossibile verificare il percorso fisico dell'archivio SQLite: il componente nativo installato non supporta la verifica. Contatta l'assistenza Zalvoro.",
                errore);
        }
    }

    /// <summary>
    /// Throws only when the requested path lies outside the packages folder while the real path is
    /// &lt;packages&gt;\&lt;package&gt;\LocalCache\...; every other combination returns silently.
    /// </summary>
    internal static void Verifica(string richiesto, string fisico, string cartellaPackages)
    {
        // Appending exactly one backslash keeps a sibling folder such as Packages2 from matching
        // the Packages prefix.
        var radice = Normalizza(cartellaPackages).TrimEnd('\\') + "\\";
        var richiestoNormalizzato = Normalizza(richiesto);
        var fisicoNormalizzato = Normalizza(fisico);
        // Senza radice MSIX non c'è alcun contenitore da valutare.
        if (richiestoNormalizzato.StartsWith(radice, StringComparison.OrdinalIgnoreCase)
            || !fisicoNormalizzato.StartsWith(radice, StringComparison.OrdinalIgnoreCase))
            return;
        var suffisso = fisicoNormalizzato[radice.Length..]
            .Split('\\', StringSplitOptions.None);
        // At least three segments are required: a non-empty package folder, LocalCache, and
        // something beneath it. Splitting with None keeps empty segments, so a doubled backslash
        // fails the check.
        if (suffisso.Length < 3 || suffisso[0].Length == 0
            || !string.Equals(suffisso[1], "LocalCache", StringComparison.OrdinalIgnoreCase))
            return;
        throw new IOException(
            "Archivio Zalvoro reindirizzato da Windows: il percorso richiesto " +
            "«" + richiesto + "» apre invece «" + fisico + "». L'apertura è stata " +
            "interrotta prima delle migrazioni per non usare un archivio diverso. " +
            "Chiudi Zalvoro e aprilo dal desktop in un normale contesto Windows; se " +
            "il problema rimane, contatta l'assistenza Zalvoro. Nessun archivio è " +
            "stato spostato o copiato automaticamente.");
    }

    private static string Normalizza(string path)
    {
        var normalizzato = path.Replace('/', '\\');
        // \\?\UNC\srv\share becomes \\srv\share, and \\?\C:\x becomes C:\x.
        if (normalizzato.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase))
            return @"\\" + normalizzato[8..];
        return normalizzato.StartsWith(@"\\?\", StringComparison.Ordinal) ? normalizzato[4..] : normalizzato;
    }
}
