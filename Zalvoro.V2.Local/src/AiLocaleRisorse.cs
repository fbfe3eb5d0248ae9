using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace Zalvoro.V2.Local;

/// <summary>Le risorse del PC per il modello locale: se è adatto, perché no, memoria, disco e processori.</summary>
public sealed record HardwareAiLocale(
    bool Compatibile,
    string? Motivo,
    long RamDisponibileByte,
    long DiscoDisponibileByte,
    int ProcessoriLogici);

/// <summary>Legge le risorse del PC: la memoria disponibile, lo spazio libero sotto la cartella dati, i processori.</summary>
public static class RilevaHardwareAiLocale
{
    public static async Task<HardwareAiLocale> LeggiAsync(string radice, CancellationToken ct)
    {
        long ram = await RamDisponibileAsync(ct);
        string cartella = Path.GetFullPath(radice);
        while (!Directory.Exists(cartella) && Path.GetDirectoryName(cartella) is { } padre) cartella = padre;
        long disco = new DriveInfo(cartella).AvailableFreeSpace;
        bool sistema64 = RuntimeInformation.OSArchitecture is Architecture.X64 or Architecture.Arm64;
        return new HardwareAiLocale(sistema64, sistema64 ? null : "L'AI locale richiede un sistema a 64 bit.",
            ram, disco, Environment.ProcessorCount);
    }

    /// <summary>MemAvailable di /proc/meminfo dove c'è; altrimenti la memoria che il runtime vede libera.</summary>
    private static async Task<long> RamDisponibileAsync(CancellationToken ct)
    {
        if (File.Exists("/proc/meminfo"))
            foreach (string riga in await File.ReadAllLinesAsync("/proc/meminfo", ct))
                if (riga.StartsWith("MemAvailable:", StringComparison.Ordinal)
                    && long.TryParse(riga[13..].Trim().Split(' ')[0], NumberStyles.None, CultureInfo.InvariantCulture, out long kb))
                    return kb * 1024;
        var memoria = GC.GetGCMemoryInfo();
        return Math.Max(0, memoria.TotalAvailableMemoryBytes - memoria.MemoryLoadBytes);
    }
}

/// <summary>Avvia il server del modello (llama.cpp «llama-server») come processo figlio sul loopback.</summary>
public sealed class ProcessiAiLocale : IAiLocaleProcessi
{
    public Task<IAiLocaleProcesso> AvviaAsync(AvvioProcessoAiLocale avvio, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Estratto da un archivio zip, il server non porta con sé il permesso di esecuzione.
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(avvio.Eseguibile, File.GetUnixFileMode(avvio.Eseguibile) | UnixFileMode.UserExecute);
        var info = new ProcessStartInfo(avvio.Eseguibile)
        {
            WorkingDirectory = avvio.Cartella,
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true,
        };
        foreach (string a in new[] { "-m", avvio.Modello, "--chat-template-file", avvio.Template, "--jinja",
                     "--host", "127.0.0.1", "--port", avvio.Porta.ToString(CultureInfo.InvariantCulture),
                     "-t", avvio.Thread.ToString(CultureInfo.InvariantCulture), "--alias", avvio.Alias,
                     "-c", avvio.Contesto.ToString(CultureInfo.InvariantCulture) })
            info.ArgumentList.Add(a);
        // Il gettone passa per l'ambiente, non per la riga di comando che altri processi vedono.
        info.Environment["LLAMA_API_KEY"] = avvio.Gettone;
        var processo = Process.Start(info) ?? throw new InvalidOperationException("Il runtime locale non si è avviato.");
        processo.OutputDataReceived += (_, _) => { };
        processo.ErrorDataReceived += (_, _) => { };
        processo.BeginOutputReadLine();
        processo.BeginErrorReadLine();
        return Task.FromResult<IAiLocaleProcesso>(new Processo(processo, avvio.Porta));
    }

    private sealed class Processo(Process processo, int porta) : IAiLocaleProcesso
    {
        public bool Terminato => processo.HasExited;

        /// <summary>
        /// La porta è di questo processo: su Linux, il socket in ascolto su quella porta è fra i
        /// descrittori del processo; altrove, il processo è vivo e la porta è quella data all'avvio.
        /// </summary>
        public bool ProprietarioPorta(int p)
        {
            if (p != porta || Terminato) return false;
            if (!OperatingSystem.IsLinux()) return true;
            var nodi = new HashSet<string>(StringComparer.Ordinal);
            foreach (string tabella in new[] { "/proc/net/tcp", "/proc/net/tcp6" })
            {
                if (!File.Exists(tabella)) continue;
                foreach (string riga in File.ReadLines(tabella).Skip(1))
                {
                    string[] campi = riga.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    // local_address «IP:PORTA» in esadecimale, stato 0A = in ascolto, inode al campo 9.
                    if (campi.Length > 9 && campi[3] == "0A"
                        && int.Parse(campi[1][(campi[1].LastIndexOf(':') + 1)..], NumberStyles.HexNumber, CultureInfo.InvariantCulture) == p)
                        nodi.Add("socket:[" + campi[9] + "]");
                }
            }
            if (nodi.Count == 0) return false;
            try
            {
                foreach (string fd in Directory.EnumerateFileSystemEntries($"/proc/{processo.Id}/fd"))
                    if (new FileInfo(fd).LinkTarget is { } bersaglio && nodi.Contains(bersaglio)) return true;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
            return false;
        }

        public async Task FermaAsync(CancellationToken ct)
        {
            if (!processo.HasExited)
            {
                try { processo.Kill(entireProcessTree: true); }
                catch (InvalidOperationException) { }
            }
            await processo.WaitForExitAsync(ct);
        }

        public async ValueTask DisposeAsync()
        {
            using var limite = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            try { await FermaAsync(limite.Token); }
            catch (OperationCanceledException) { }
            finally { processo.Dispose(); }
        }
    }
}

public sealed partial class AiLocaleInstallazione
{
    /// <summary>
    /// La ricevuta dell'installazione (installazione.json), scritta alla fine di Installa: se è di
    /// questo catalogo l'AI locale risulta installata, sulla porta assegnata allora. Una ricevuta di
    /// un altro catalogo o illeggibile vale come nessuna installazione: si reinstalla.
    /// </summary>
    void LeggiRicevuta()
    {
        string percorso = Percorso("installazione.json");
        if (!File.Exists(percorso)) return;
        Ricevuta? r;
        try { r = JsonSerializer.Deserialize<Ricevuta>(File.ReadAllBytes(percorso), Json); }
        catch (JsonException) { return; }
        if (r is null || r.Catalogo != _catalogo.Impronta || r.Porta is < 1024 or > 65535) return;
        _porta = r.Porta;
        _installata = true;
        _fase = "installed";
    }
}
