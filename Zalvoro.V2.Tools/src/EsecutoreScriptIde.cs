using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace Zalvoro.V2.Tools;

/// <summary>
/// Un IDE di terze parti reso interrogabile nel modo piu' semplice possibile:
/// avviando il suo eseguibile con uno script fisso. La richiesta passa per un
/// file di righe `chiave=base64`, la risposta torna in un file JSON. Una
/// scrittura rimasta senza risposta congela l'esecutore.
/// </summary>
public sealed class EsecutoreScriptIde : IEsecutoreScriptIde
{
    private readonly object _serratura = new();
    private readonly Gelo _gelo;

    public EsecutoreScriptIde(ComandoIde comando, string cartellaScript,
        string nomeIde, Gelo? gelo = null)
    {
        Comando = comando;
        CartellaScript = cartellaScript;
        NomeIde = nomeIde;
        _gelo = gelo ?? new Gelo();
    }

    public string NomeIde { get; }

    public bool Congelato => _gelo.Congelato;

    public ComandoIde Comando { get; }

    private string CartellaScript { get; }

    public JsonElement Esegui(string operazione,
        IReadOnlyDictionary<string, string> campi,
        string cartellaEsecuzione, TimeSpan attesa, bool scrittura)
    {
        // Il confine sta qui, prima del gelo e prima del lancio.
        ContrattoPonte.Controlla(operazione);

        lock (_serratura)
        {
            _gelo.Controlla();
            if (!File.Exists(Comando.Eseguibile))
                throw new InvalidOperationException(
                    $"{NomeIde}: l'eseguibile indicato non c'e' ({Comando.Eseguibile}).");

            var script = ScriptCodesys.Scrivi(CartellaScript);
            Directory.CreateDirectory(cartellaEsecuzione);
            var richiesta = Path.Combine(cartellaEsecuzione, "richiesta.txt");
            var risposta = Path.Combine(cartellaEsecuzione, "risposta.json");
            // Una risposta rimasta da una prova precedente non deve poter
            // passare per quella di quest'esecuzione.
            if (File.Exists(risposta)) File.Delete(risposta);

            // Valori in base64: le cose da dire passano per ogni coda che si incontra
            // senza che nessuno debba ricordarsi un'escape per canale.
            var righe = new StringBuilder();
            void Riga(string chiave, string? valore)
                => righe.Append(chiave).Append('=')
                    .Append(Convert.ToBase64String(Encoding.UTF8.GetBytes(valore ?? "")))
                    .Append('\n');
            righe.Append("# Richiesta di Zalvoro allo script fisso ")
                .Append(ScriptCodesys.NomeFile).Append(" (sha256 ")
                .Append(ScriptCodesys.Sha256).Append("). Valori in base64.\n");
            Riga("operazione", operazione);
            Riga("uscita", risposta);
            foreach (var (chiave, valore) in campi)
            {
                if (chiave is "operazione" or "uscita" || chiave.Contains('=')
                    || chiave.Contains('\n'))
                    throw new ArgumentException(
                        $"Campo della richiesta non ammesso: «{chiave}».");
                Riga(chiave, valore);
            }
            File.WriteAllText(richiesta, righe.ToString(), new UTF8Encoding(false));

            using var processo = Process.Start(Comando.Avvio(script, richiesta))
                ?? throw new InvalidOperationException($"{NomeIde} non e' partito.");
            try { processo.StandardInput.Close(); } catch { }
            var uscita = processo.StandardOutput.ReadToEndAsync();
            var errori = processo.StandardError.ReadToEndAsync();

            if (!processo.WaitForExit(attesa))
            {
                try { processo.Kill(entireProcessTree: true); } catch { }
                Registra(cartellaEsecuzione, uscita, errori, "TEMPO SCADUTO");
                if (scrittura)
                {
                    // Una scrittura rimasta senza risposta puo' aver salvato
                    // comunque: si ferma qui, prima di esaurire il tempo su
                    // ogni richiesta che arriva dopo.
                    _gelo.Congela(
                        $"Una scrittura dentro {NomeIde} («{operazione}») e' rimasta senza risposta "
                        + $"per {attesa.TotalMinutes:0} minuti. Non so che cosa sia finito nella "
                        + "copia e non proseguo su uno stato ignoto. Prima di scrivere e' stato fatto "
                        + "un archivio del file di progetto (nelle prove del progetto). "
                        + "Riavvia Zalvoro e controlla la copia.");
                    throw new InvalidOperationException(_gelo.Motivo);
                }
                throw new InvalidOperationException(
                    $"{NomeIde} non ha finito entro {attesa.TotalMinutes:0} minuti la richiesta «{operazione}». Il processo e' stato chiuso.");
            }

            // Prima di ogni eccezione possibile: e' la traccia che resta di una
            // prova riuscita a meta' o fallita senza che la risposta si possa leggere.
            var console = Registra(cartellaEsecuzione, uscita, errori,
                $"codice di uscita {processo.ExitCode}");

            if (!File.Exists(risposta))
                throw new InvalidOperationException(
                    $"{NomeIde} e' uscito (codice {processo.ExitCode}) senza scrivere la risposta allo script di Zalvoro. "
                    + (console.Length > 0 ? "Ultime righe dell'IDE: " + Coda(console) : "L'IDE non ha scritto niente sulla console.")
                    + $" Le prove dell'esecuzione sono in {cartellaEsecuzione}.");

            JsonElement documento;
            try
            {
                // Il documento si chiude all'uscita dal using: resta solo il clone.
                using var letto = JsonDocument.Parse(File.ReadAllText(risposta));
                documento = letto.RootElement.Clone();
            }
            catch (JsonException e)
            {
                throw new InvalidOperationException($"La risposta dello script non e' JSON leggibile ({e.Message}). File: {risposta}.");
            }
            if (!documento.TryGetProperty("ok", out var esito) || esito.ValueKind != JsonValueKind.True)
            {
                var errore = documento.TryGetProperty("errore", out var msg) ? msg.GetString() : null;
                throw new InvalidOperationException($"{NomeIde}: {errore ?? "errore senza messaggio"}");
            }

            return documento.GetProperty("dato");
        }
    }

    /// <summary>
    /// Salva le prove dell'esecuzione e restituisce la console per rimettersi
    /// nei diagnostici. Il file e' la traccia: quando l'esecuzione fallisce, e'
    /// li' che sta il motivo.
    /// </summary>
    private static string Registra(string cartella, Task<string> uscita,
        Task<string> errori, string esito)
    {
        var console = "";
        try
        {
            var testoUscita = uscita.Wait(5000) ? uscita.Result : "";
            var testoErrori = errori.Wait(5000) ? errori.Result : "";
            console = (testoUscita + (testoErrori.Length > 0
                ? "\n--- stderr ---\n" + testoErrori : "")).Trim();
            File.WriteAllText(Path.Combine(cartella, "uscita-ide.txt"),
                esito + "\n" + console + "\n", new UTF8Encoding(false));
        }
        catch (IOException) { }
        return console;
    }

    /// <summary>Le ultime righe della console, per stare in un'eccezione leggibile.</summary>
    private static string Coda(string testo)
    {
        var righe = testo.ReplaceLineEndings("\n")
            .Split('\n', StringSplitOptions.RemoveEmptyEntries);
        var ultime = string.Join(" | ", righe.TakeLast(6));
        return ultime.Length > 800 ? ultime[^800..] : ultime;
    }
}
