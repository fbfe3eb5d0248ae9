/*
 * Runs the PLCSIM Advanced bridge as a one-shot child process for each request. EseguiAsync picks
 * the executable (the constructor path, else Cerca) and writes the serialized request as one line
 * on stdin, then closes stdin. It reads stdout and stderr to the end, waits for exit and parses
 * the last non-empty stdout line as an object carrying "ok". A missing or false "ok" and an
 * unparsable line become InvalidOperationException; otherwise only "risposta" is returned. A
 * timeout kills the process tree and raises TimeoutException, while cancellation by the caller
 * kills it and rethrows.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace Zalvoro.V2.Tools;

/// <summary>
/// Avvia il ponte verso PLCSIM Advanced (Zalvoro.Plcsim.Ponte.exe), un processo per richiesta:
/// una riga JSON su stdin, una riga {ok, risposta|errore} su stdout. Ai chiamanti torna la sola
/// risposta, perche' leggono istanze, tags, statoCpu, scritture e campioni al primo livello.
/// Il ponte si cerca come quello di TIA: variabile d'ambiente, poi accanto a Zalvoro.
/// </summary>
public sealed class PontePlcsim : IPontePlcsim
{
    public const string NomeEseguibile = "Zalvoro.Plcsim.Ponte.exe";
    public const string VariabileAmbiente = "ZALVORO_PONTE_PLCSIM";

    /// <summary>
    /// When set, this path takes precedence over Cerca, and EseguiAsync still checks on every call
    /// that the file exists.
    /// </summary>
    private readonly string? _percorso;

    /// <summary>Senza percorso il ponte si cerca a ogni richiesta, cosi' un'installazione successiva si vede senza riavvio.</summary>
    public PontePlcsim(string? percorsoPonte = null) { _percorso = percorsoPonte; }

    /// <summary>
    /// A non-blank environment variable decides alone: if it names a missing file the result is
    /// null and no folder is tried. Otherwise the candidates are checked in order: the plcsim
    /// subfolder of the application folder, that folder itself, then the Release and Debug net48
    /// outputs under the root found by PonteTia.Radice. The first file that exists wins, and null
    /// means none was found.
    /// </summary>
    public static string? Cerca()
    {
        string? dichiarato = Environment.GetEnvironmentVariable(VariabileAmbiente);
        if (!string.IsNullOrWhiteSpace(dichiarato))
            return File.Exists(dichiarato) ? dichiarato : null;
        string cartella = AppContext.BaseDirectory;
        var candidati = new List<string> { Path.Combine(cartella, "plcsim", NomeEseguibile), Path.Combine(cartella, NomeEseguibile) };
        string? radice = PonteTia.Radice(cartella);
        if (radice is not null)
            foreach (string configurazione in new[] { "Release", "Debug" })
                candidati.Add(Path.Combine(radice, "Zalvoro.Plcsim.Ponte", "bin", configurazione, "net48", NomeEseguibile));
        return candidati.FirstOrDefault(File.Exists);
    }

    public async Task<JsonElement> EseguiAsync(object richiesta, int timeoutMs, string directoryProva, CancellationToken ct)
    {
        string ponte = _percorso ?? Cerca() ?? throw new InvalidOperationException(
            $"Il ponte verso PLCSIM Advanced ({NomeEseguibile}) non c'e' accanto a Zalvoro e {VariabileAmbiente} non lo indica: nessuna istanza simulata raggiungibile.");
        // A path given to the constructor never goes through Cerca, so its existence is checked
        // here.
        if (!File.Exists(ponte)) throw new InvalidOperationException($"Il ponte verso PLCSIM Advanced non c'e': {ponte}.");
        // The folder is created before the start because it becomes the child's working directory
        // below.
        if (!string.IsNullOrWhiteSpace(directoryProva)) Directory.CreateDirectory(directoryProva);

        var avvio = new ProcessStartInfo(ponte)
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            UseShellExecute = false, CreateNoWindow = true,
            StandardInputEncoding = new UTF8Encoding(false), StandardOutputEncoding = new UTF8Encoding(false),
        };
        if (!string.IsNullOrWhiteSpace(directoryProva)) avvio.WorkingDirectory = directoryProva;
        using var processo = Process.Start(avvio) ?? throw new InvalidOperationException("Il ponte verso PLCSIM Advanced non e' partito.");
        using var limite = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Zero or negative timeouts become 1 ms, so they expire almost at once instead of meaning
        // "no limit" or making CancelAfter throw.
        limite.CancelAfter(Math.Max(1, timeoutMs));
        try
        {
            await processo.StandardInput.WriteLineAsync(JsonSerializer.Serialize(richiesta).AsMemory(), limite.Token);
            // Closing stdin marks the end of the single request line.
            processo.StandardInput.Close();
            // Both pipes are drained concurrently before waiting for exit, so a child that fills
            // one pipe buffer cannot stall while this side waits for it to end.
            var uscita = processo.StandardOutput.ReadToEndAsync(limite.Token);
            var errori = processo.StandardError.ReadToEndAsync(limite.Token);
            await processo.WaitForExitAsync(limite.Token);
            string testo = await uscita, voce = await errori;
            // Only the last non-empty line counts, so earlier log lines are ignored:
            // "avvio\n{...}\n" yields "{...}".
            string? riga = testo.Split('\n').Select(r => r.Trim()).LastOrDefault(r => r.Length > 0);
            if (riga is null)
                throw new InvalidOperationException($"Il ponte verso PLCSIM Advanced non ha risposto (uscito con {processo.ExitCode})."
                    + (string.IsNullOrWhiteSpace(voce) ? "" : " Ha scritto: " + voce.Trim()));
            JsonElement r;
            // Cloned because the document is disposed at the end of this statement.
            try { using var doc = JsonDocument.Parse(riga.TrimStart('\uFEFF')); r = doc.RootElement.Clone(); }
            catch (JsonException) { throw new InvalidOperationException("Il ponte verso PLCSIM Advanced ha risposto fuori protocollo: " + (riga.Length > 200 ? riga[..200] + "…" : riga)); }
            if (r.ValueKind != JsonValueKind.Object || !r.TryGetProperty("ok", out var ok))
                throw new InvalidOperationException("Il ponte verso PLCSIM Advanced ha risposto senza esito.");
            if (ok.ValueKind != JsonValueKind.True)
                throw new InvalidOperationException(r.TryGetProperty("errore", out var e) && e.ValueKind == JsonValueKind.String
                    ? e.GetString()! : "Il ponte verso PLCSIM Advanced ha risposto con un errore senza messaggio.");
            // With no "risposta" property the result is a default JsonElement (Undefined), not an
            // error.
            return r.TryGetProperty("risposta", out var risposta) ? risposta.Clone() : default;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Kill throws InvalidOperationException if the process has already exited; that case
            // is ignored.
            try { processo.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            throw new TimeoutException($"Il ponte verso PLCSIM Advanced non ha risposto entro {timeoutMs} ms: processo chiuso.");
        }
        catch (OperationCanceledException)
        {
            try { processo.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            throw;
        }
    }

    /// <summary>
    /// The same folder is both the request field and the working directory, with a fixed 60-second
    /// limit.
    /// </summary>
    public async Task<JsonElement?> PulisciAsync(string directoryProva, CancellationToken ct)
        => await EseguiAsync(new { Comando = "pulisci", DirectoryProva = directoryProva }, 60000, directoryProva, ct);
}
