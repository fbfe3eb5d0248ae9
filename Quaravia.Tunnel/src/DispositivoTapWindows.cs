/*
 * Drives the TAP driver's device file with overlapped Win32 I/O. Ioctl, Leggi and Scrivi each
 * follow the same path: allocate unmanaged buffers and a zeroed OVERLAPPED block tied to a fresh
 * event, start the call, treat a pending status as started, then block in GetOverlappedResult
 * until the driver finishes. Data is copied back into the managed array and all unmanaged memory
 * is freed in finally. AnnullaLetture is the only way to end a blocked Leggi, which then throws
 * OperationCanceledException. The handle is owned by the instance and closed by Dispose.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace Quaravia.Tunnel;

/// <summary>Il dispositivo con cui Windows consegna la scheda, aperto come se fosse un file.</summary>
/// <remarks>Le letture e le scritture sono sovrapposte: la scheda risponde quando le pare e non vuole che tutto si fermi ad aspettarla.</remarks>
[SupportedOSPlatform("windows")]
internal sealed class DispositivoTapWindows : IDispositivoTap
{
    /// <summary>
    /// Win32 ERROR_IO_PENDING: the request was queued and will complete later.
    /// </summary>
    private const int ErroreInCorso = 997;
    /// <summary>
    /// Win32 ERROR_OPERATION_ABORTED, raised when CancelIoEx cancels an outstanding request.
    /// </summary>
    private const int ErroreAnnullato = 995;
    /// <summary>
    /// Byte offset of the event field inside OVERLAPPED, so NuovoSovrapposto can write the event
    /// handle into a raw block.
    /// </summary>
    private static readonly int OffsetEvento = (int)Marshal.OffsetOf<NativeOverlapped>("EventHandle");
    private readonly SafeFileHandle _file;

    private DispositivoTapWindows(SafeFileHandle file) { _file = file; }

    /// <summary>Apre la scheda chiamata <paramref name="guid"/> e le dà il nome <paramref name="nome"/>.</summary>
    public static DispositivoTapWindows Apri(string nome, string guid)
    {
        // Share mode 0 asks for exclusive access. FILE_FLAG_OVERLAPPED is required here, because
        // every later call passes an OVERLAPPED block.
        var file = CreateFileW(@"\\.\Global\" + guid + ".tap",
            GenericRead | GenericWrite, 0, IntPtr.Zero, OpenExisting,
            FileAttributeSystem | FileFlagOverlapped, IntPtr.Zero);
        if (file.IsInvalid)
        {
            // The error code is captured before the handle is disposed, while it still belongs to
            // the failed CreateFileW.
            var errore = Marshal.GetLastWin32Error();
            file.Dispose();
            throw new SchedaException(SchedaTap.PercheNonSiApre(nome, errore));
        }
        return new DispositivoTapWindows(file);
    }

    public int Ioctl(uint codice, byte[]? ingresso, byte[] uscita)
    {
        using var evento = new ManualResetEvent(false);
        // Math.Max keeps each allocation at least 1 byte; with a null ingresso a 1-byte block is
        // allocated but length 0 is passed to the driver.
        var dentroNativo = Marshal.AllocHGlobal(Math.Max(1, ingresso?.Length ?? 0));
        var fuoriNativo = Marshal.AllocHGlobal(Math.Max(1, uscita.Length));
        var sovrapposto = NuovoSovrapposto(evento);
        try
        {
            if (ingresso is not null) Marshal.Copy(ingresso, 0, dentroNativo, ingresso.Length);

            // A false return with ERROR_IO_PENDING means the request is running, not that it
            // failed; any other error stops here.
            if (!DeviceIoControl(_file, codice, dentroNativo, ingresso?.Length ?? 0,
                    fuoriNativo, uscita.Length, IntPtr.Zero, sovrapposto)
                && Marshal.GetLastWin32Error() is var errore && errore != ErroreInCorso)
                throw new SchedaException(
                    $"Il driver TAP non risponde (IOCTL {codice:x}): {new Win32Exception(errore).Message}");

            // aspetta true blocks on the event until the driver completes, so the unmanaged
            // buffers stay valid until they are freed.
            if (!GetOverlappedResult(_file, sovrapposto, out var trasferiti, aspetta: true))
                throw new SchedaException(
                    $"Il driver TAP non risponde (IOCTL {codice:x}): {new Win32Exception(Marshal.GetLastWin32Error()).Message}");

            // The clamp keeps the copy inside uscita: a reported count of 12 with an 8-byte array
            // copies 8 and returns 8.
            var letti = Math.Min(trasferiti, uscita.Length);
            Marshal.Copy(fuoriNativo, uscita, 0, letti);
            return letti;
        }
        finally
        {
            Marshal.FreeHGlobal(sovrapposto);
            Marshal.FreeHGlobal(fuoriNativo);
            Marshal.FreeHGlobal(dentroNativo);
        }
    }

    public int Leggi(byte[] buffer)
    {
        using var evento = new ManualResetEvent(false);
        var buf = Marshal.AllocHGlobal(buffer.Length);
        var sovrapposto = NuovoSovrapposto(evento);
        try
        {
            // An aborted read can fail already at start, so cancellation is checked here as well
            // as after the wait.
            if (!ReadFile(_file, buf, buffer.Length, IntPtr.Zero, sovrapposto)
                && Marshal.GetLastWin32Error() is var errore)
            {
                if (errore == ErroreAnnullato) throw new OperationCanceledException();
                if (errore != ErroreInCorso) throw new SchedaException(new Win32Exception(errore).Message);
            }
            if (!GetOverlappedResult(_file, sovrapposto, out var letti, aspetta: true))
            {
                var quale = Marshal.GetLastWin32Error();
                // Annullata di proposito: è la fine, non un errore.
                if (quale == ErroreAnnullato) throw new OperationCanceledException();
                throw new SchedaException(new Win32Exception(quale).Message);
            }
            // A zero-byte completion skips the copy and returns 0.
            if (letti > 0) Marshal.Copy(buf, buffer, 0, letti);
            return letti;
        }
        finally
        {
            Marshal.FreeHGlobal(sovrapposto);
            Marshal.FreeHGlobal(buf);
        }
    }

    public void Scrivi(ReadOnlySpan<byte> trama)
    {
        using var evento = new ManualResetEvent(false);
        var buf = Marshal.AllocHGlobal(trama.Length);
        var sovrapposto = NuovoSovrapposto(evento);
        try
        {
            // The span is copied into a temporary array because Marshal.Copy needs an array
            // source.
            Marshal.Copy(trama.ToArray(), 0, buf, trama.Length);
            if (!WriteFile(_file, buf, trama.Length, IntPtr.Zero, sovrapposto)
                && Marshal.GetLastWin32Error() is var errore && errore != ErroreInCorso)
                throw new SchedaException("Scrittura sulla scheda TAP: " + new Win32Exception(errore).Message);
            // The written count is ignored; only success or failure matters to the caller.
            if (!GetOverlappedResult(_file, sovrapposto, out _, aspetta: true))
                throw new SchedaException("Scrittura sulla scheda TAP: " +
                    new Win32Exception(Marshal.GetLastWin32Error()).Message);
        }
        finally
        {
            Marshal.FreeHGlobal(sovrapposto);
            Marshal.FreeHGlobal(buf);
        }
    }

    /// <summary>
    /// A null OVERLAPPED cancels every pending request on the handle, from any thread, so a blocked
    /// Leggi wakes with OperationCanceledException.
    /// </summary>
    public void AnnullaLetture() => CancelIoEx(_file, IntPtr.Zero);

    public void Dispose() => _file.Dispose();

    private static IntPtr NuovoSovrapposto(ManualResetEvent evento)
    {
        var ptr = Marshal.AllocHGlobal(Marshal.SizeOf<NativeOverlapped>());
        // Zeroing clears the offset and status fields before the event handle is stored; the
        // caller frees the block with FreeHGlobal.
        Marshal.Copy(new byte[Marshal.SizeOf<NativeOverlapped>()], 0, ptr, Marshal.SizeOf<NativeOverlapped>());
        Marshal.WriteIntPtr(ptr, OffsetEvento, evento.SafeWaitHandle.DangerousGetHandle());
        return ptr;
    }

    private const uint GenericRead = 0x8000_0000, GenericWrite = 0x4000_0000;
    private const uint OpenExisting = 3;
    private const uint FileAttributeSystem = 0x4, FileFlagOverlapped = 0x4000_0000;

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFileW(string nome, uint accesso, uint condivisione,
        IntPtr sicurezza, uint creazione, uint attributi, IntPtr modello);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool ReadFile(SafeFileHandle f, IntPtr buffer, int n, IntPtr letti, IntPtr sovrapposto);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool WriteFile(SafeFileHandle f, IntPtr buffer, int n, IntPtr scritti, IntPtr sovrapposto);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle f, uint codice, IntPtr dentro, int nDentro,
        IntPtr fuori, int nFuori, IntPtr restituiti, IntPtr sovrapposto);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetOverlappedResult(SafeFileHandle f, IntPtr sovrapposto, out int trasferiti, bool aspetta);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CancelIoEx(SafeFileHandle f, IntPtr sovrapposto);
}
