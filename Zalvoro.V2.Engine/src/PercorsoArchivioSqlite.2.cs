/*
 * Checks whether the SQLite file actually opened lies in a Windows package cache that the
 * requested path does not show. Leggi asks the native SQLite library for the Win32 handle of the
 * "main" database file, then resolves that handle to its final path. Verifica compares that
 * physical path with the requested one under the Packages folder. It throws only when the physical
 * file sits under Packages\<family>\LocalCache but the requested path is not under Packages.
 * Normalizza strips the \\?\ prefixes so the two paths compare as plain strings.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Data.Sqlite;

namespace Zalvoro.V2.Engine;

// Windows può reindirizzare una richiesta MSIX a
// %LOCALAPPDATA%\Packages\<package>\LocalCache\Local\Zalvoro. Il percorso richiesto
// non mostra questo reindirizzamento, quindi migrazioni e backup rischiano di agire
// su un archivio diverso da quello aperto da SQLite.
internal static class PercorsoArchivioSqlite
{
    /// <summary>
    /// The file-control operation that asks SQLite for the OS handle of the database file.
    /// </summary>
    private const int Win32GetHandle = 29;

    /// <summary>
    /// If e_sqlite3 or this entry point cannot be found, Leggi reports it as an IOException.
    /// </summary>
    [DllImport("e_sqlite3", CallingConvention = CallingConvention.Cdecl)]
    private static extern int sqlite3_file_control(
        SafeHandle database,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name,
        int operation,
        out IntPtr handle);

    /// <summary>
    /// Flags 0 request the normalized path with a drive letter. The return value is the path length
    /// on success, or the required size when the buffer is too small.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = true)]
    private static extern uint GetFinalPathNameByHandleW(
        IntPtr handle,
        StringBuilder path,
        uint length,
        uint flags);

    internal static string? Leggi(SqliteConnection connection)
    {
        // Off Windows there is no Win32 handle, so no physical path is returned.
        if (!OperatingSystem.IsWindows()) return null;

        int result;
        IntPtr handle;
        try
        {
            result = sqlite3_file_control(
                connection.Handle ?? throw new InvalidOperationException("La connessione SQLite non è aperta."),
                "main",
                Win32GetHandle,
                out handle);
        }
        catch (Exception exception) when (
            exception is DllNotFoundException or EntryPointNotFoundException)
        {
            throw new IOException(
                "Impossibile verificare il percorso fisico dell'archivio SQLite: " +
                "il componente nativo installato non supporta la verifica. Contatta l'assistenza Zalvoro.",
                exception);
        }

        // SQLite success is 0; a zero or -1 handle also counts as failure.
        if (result != 0 || handle == IntPtr.Zero || handle == new IntPtr(-1))
            throw new IOException($"Impossibile verificare il percorso fisico dell'archivio SQLite (esito {result}).");

        var buffer = new StringBuilder(512);
        while (true)
        {
            // Example: a 600-character path with a 512 buffer returns 601, the buffer grows to
            // 602, and the next call returns 600, which is below capacity.
            var required = GetFinalPathNameByHandleW(handle, buffer, (uint)buffer.Capacity, 0);
            if (required == 0)
                throw new IOException(
                    "Impossibile verificare il percorso fisico dell'archivio SQLite.",
                    new Win32Exception(Marshal.GetLastWin32Error()));
            if (required < buffer.Capacity) return Normalizza(buffer.ToString());
            // checked raises OverflowException instead of wrapping if the size exceeds int.
            buffer = new StringBuilder(checked((int)required + 1));
        }
    }

    internal static void Verifica(string richiesto, string fisico, string cartellaPackages)
    {
        // The trailing backslash stops a folder such as "PackagesX" from matching the prefix.
        var root = Normalizza(cartellaPackages).TrimEnd('\\') + '\\';
        var requestedNorm = Normalizza(richiesto);
        var actualNorm = Normalizza(fisico);
        // A requested path already under Packages is accepted as is, and so is a physical path
        // outside Packages.
        if (requestedNorm.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return;
        if (!actualNorm.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return;

        // Forma reale: Packages\<famiglia>\LocalCache\Local\Zalvoro\zalvoro.db.
        var relative = actualNorm[root.Length..].Split('\\');
        // Example: ...\Packages\Fam\LocalCache\Local\Zalvoro\zalvoro.db splits to Fam, LocalCache,
        // Local, Zalvoro, zalvoro.db, which throws. An empty family segment or another second
        // segment returns silently.
        if (relative.Length < 3 || relative[0].Length == 0 ||
            !string.Equals(relative[1], "LocalCache", StringComparison.OrdinalIgnoreCase)) return;

        throw new IOException(
            "Archivio Zalvoro reindirizzato da Windows: il percorso richiesto " +
            $"«{richiesto}» apre invece «{fisico}». L'apertura è stata interrotta prima " +
            "delle migrazioni per non usare un archivio diverso. Chiudi Zalvoro e aprilo " +
            "dal desktop in un normale contesto Windows; se il problema rimane, contatta " +
            "l'assistenza Zalvoro. Nessun archivio è stato spostato o copiato automaticamente.");
    }

    /// <summary>
    /// Example: \\?\UNC\srv\share\x becomes \\srv\share\x, and \\?\C:\x becomes C:\x.
    /// </summary>
    private static string Normalizza(string path)
    {
        var p = path.Replace('/', '\\');
        if (p.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase)) return @"\\" + p[8..];
        return p.StartsWith(@"\\?\", StringComparison.Ordinal) ? p[4..] : p;
    }
}
