using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Zalvoro.V2.Codex;

/// <summary>
/// Il canale con la copia locale dell'agente. Avvia il motore con il sottocomando
/// <c>app-server</c> e scambia con lui righe JSON-RPC sul suo ingresso e sulla sua uscita.
/// Copre le due direzioni dello scambio: le richieste rivolte al motore e quelle che il
/// motore rivolge a chi lo usa. Ogni attesa ha un termine, e ogni chiusura libera le attese
/// rimaste.
/// </summary>
public sealed class ClienteAppServer : IAsyncDisposable
{
    private readonly Process _proc;
    private readonly ConcurrentDictionary<string, TaskCompletionSource<MessaggioInArrivo>> _attese = new();
    private readonly SemaphoreSlim _penna = new(1, 1);
    private long _prossimoId;
    private volatile bool _finito;
    private readonly CancellationTokenSource _chiusura = new();
    private readonly List<string> _diagnostica = [];
    private readonly object _serraturaDiagnostica = new();
    private string[] _segretiAmbiente = [];

    /// <summary>Le notifiche del motore: il metodo e i suoi parametri.</summary>
    public event Action<string, JsonNode?>? Notifica;

    /// <summary>
    /// Richieste che il motore rivolge a chi lo usa: il motore attende la risposta, che va
    /// data una volta sola. Senza ascoltatori la richiesta viene respinta.
    /// </summary>
    public event Action<RichiestaDalServitore>? Richiesta;

    /// <summary>
    /// Ciò che il motore scrive fuori dal protocollo e gli incidenti del canale, ripuliti dai
    /// segreti. Restano le ultime 200 righe.
    /// </summary>
    public IReadOnlyList<string> Diagnostica
    {
        get { lock (_serraturaDiagnostica) return [.. _diagnostica]; }
    }

    /// <summary>Vero finché il canale è aperto e il processo del motore non è uscito.</summary>
    public bool Vivo => !_finito && !_proc.HasExited;

    /// <summary>Un termine perché una richiesta non resti sospesa per sempre.</summary>
    public TimeSpan Attesa { get; init; } = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Entro quanto il processo deve accettare ciò che gli si scrive. Vale per ogni scrittura
    /// verso il suo ingresso.
    /// </summary>
    public TimeSpan AttesaPenna { get; init; } = TimeSpan.FromSeconds(15);

    private ClienteAppServer(Process p) => _proc = p;

    /// <summary>
    /// Avvia il comando indicato con il sottocomando <c>app-server</c> e apre il canale con
    /// il processo.
    /// </summary>
    /// <param name="eseguibile">Il comando da eseguire.</param>
    /// <param name="casa">La cartella che il processo riceve come <c>CODEX_HOME</c>.</param>
    /// <param name="cartellaLavoro">La cartella di lavoro del processo; se non esiste, quella corrente.</param>
    /// <param name="argomentiPrima">Gli argomenti da mettere PRIMA del sottocomando di servitore.</param>
    /// <param name="ambiente">Le variabili da aggiungere all'ambiente del processo; i valori di quelle che hanno nome di token o chiave vengono tolti dalla diagnostica.</param>
    /// <param name="attesaPenna">Il termine per ogni scrittura; se manca, 15 secondi.</param>
    /// <param name="senzaCredenzialiCloud">Se il processo deve girare senza le credenziali del cloud e senza proxy (il motore locale).</param>
    public static ClienteAppServer Avvia(string eseguibile, string casa,
        string cartellaLavoro, IReadOnlyList<string>? argomentiPrima = null,
        IReadOnlyDictionary<string, string>? ambiente = null, TimeSpan? attesaPenna = null,
        bool senzaCredenzialiCloud = false)
    {
        var psi = new ProcessStartInfo(eseguibile)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Directory.Exists(cartellaLavoro) ? cartellaLavoro : Environment.CurrentDirectory,
            StandardInputEncoding = new UTF8Encoding(false),
            StandardOutputEncoding = new UTF8Encoding(false),
            StandardErrorEncoding = new UTF8Encoding(false),
        };
        foreach (var a in argomentiPrima ?? [])
            psi.ArgumentList.Add(a);
        psi.ArgumentList.Add("app-server");
        psi.Environment["CODEX_HOME"] = casa;
        foreach (var (chiave, valore) in ambiente ?? new Dictionary<string, string>())
            psi.Environment[chiave] = valore;
        if (senzaCredenzialiCloud)
        {
            // Le credenziali cloud presenti nell'ambiente, anche quelle passate dal
            // chiamante, non devono raggiungere questo processo.
            RimuoviCredenzialiCloud(psi.Environment);
            // Il motore locale non deve passare per un proxy dichiarato nell'ambiente.
            foreach (var n in psi.Environment.Keys.Where(n =>
                n.Equals("HTTP_PROXY", StringComparison.OrdinalIgnoreCase) ||
                n.Equals("HTTPS_PROXY", StringComparison.OrdinalIgnoreCase) ||
                n.Equals("ALL_PROXY", StringComparison.OrdinalIgnoreCase) ||
                n.Equals("NO_PROXY", StringComparison.OrdinalIgnoreCase)).ToArray())
                psi.Environment.Remove(n);
            psi.Environment["NO_PROXY"] = "*";
            psi.Environment["no_proxy"] = "*";
        }
        Process p;
        try
        {
            p = Process.Start(psi) ?? throw new PonteCodexException($"Il motore dell'agente non è partito: {eseguibile}");
        }
        catch (Exception ex) when (ex is not PonteCodexException)
        {
            throw new PonteCodexException($"Il motore dell'agente non è partito ({ex.GetBaseException().Message}): {eseguibile}", ex);
        }

        var c = new ClienteAppServer(p)
        {
            AttesaPenna = attesaPenna ?? TimeSpan.FromSeconds(15),
            _segretiAmbiente = (ambiente ?? new Dictionary<string, string>())
                .Where(x => x.Value.Length >= 8 && (x.Key.Contains("TOKEN", StringComparison.OrdinalIgnoreCase) || x.Key.Contains("KEY", StringComparison.OrdinalIgnoreCase) || x.Key.Contains("GETTONE", StringComparison.OrdinalIgnoreCase)))
                .Select(x => x.Value).Distinct().ToArray(),
        };
        _ = Task.Run(c.LeggiProtocollo);
        _ = Task.Run(c.LeggiDiagnostica);
        return c;
    }

    /// <summary>
    /// Toglie dall'ambiente di un processo tutte le credenziali cloud che riconosce: quelle
    /// che iniziano con <c>ZALVORO_AI_</c> e quelle dei fornitori noti il cui nome contiene
    /// <c>KEY</c>, <c>TOKEN</c>, <c>SECRET</c> o <c>CREDENTIAL</c>. Il gettone del ponte
    /// locale resta.
    /// </summary>
    public static void RimuoviCredenzialiCloud<T>(IDictionary<string, T> ambiente)
    {
        foreach (var k in ambiente.Keys.Where(CredenzialeCloud).ToArray())
            ambiente.Remove(k);
    }

    private static bool CredenzialeCloud(string nome)
    {
        var n = nome.ToUpperInvariant();
        if (n == "ZALVORO_LOCAL_BRIDGE_TOKEN") return false;
        if (n.StartsWith("ZALVORO_AI_", StringComparison.Ordinal)) return true;
        string[] fornitori =
        [
            "OPENAI", "CHATGPT", "CODEX", "ANTHROPIC", "AZURE_OPENAI", "GEMINI", "GOOGLE",
            "MISTRAL", "COHERE", "GROQ", "OPENROUTER", "HF", "HUGGING_FACE", "HUGGINGFACE",
            "AWS", "BEDROCK",
        ];
        return fornitori.Any(p => n.StartsWith(p + "_", StringComparison.Ordinal))
            && (n.Contains("KEY", StringComparison.Ordinal) || n.Contains("TOKEN", StringComparison.Ordinal)
                || n.Contains("SECRET", StringComparison.Ordinal) || n.Contains("CREDENTIAL", StringComparison.Ordinal));
    }

    // --- Lettura -----------------------------------------------------------------

    private async Task LeggiProtocollo()
    {
        try
        {
            while (true)
            {
                var riga = await _proc.StandardOutput.ReadLineAsync(_chiusura.Token);
                if (riga is null) break;
                Smista(riga);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Annota("lettura del protocollo interrotta: " + ex.GetBaseException().Message); }
        finally { Congela("il motore dell'agente ha chiuso il flusso"); }
    }

    private async Task LeggiDiagnostica()
    {
        try
        {
            while (true)
            {
                var riga = await _proc.StandardError.ReadLineAsync(_chiusura.Token);
                if (riga is null) break;
                Annota(riga);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception) { }
    }

    private void Smista(string riga)
    {
        var m = MessaggioInArrivo.Leggi(riga);
        if (m is null)
        {
            Annota("riga non riconosciuta sul canale del protocollo: " + Ripulisci(Taglia(riga)));
            return;
        }

        switch (m.Genere)
        {
            case Protocollo.Genere.Risposta:
            case Protocollo.Genere.Errore:
                if (m.Id is { } id && _attese.TryRemove(id.ToString(), out var tcs))
                    tcs.TrySetResult(m);
                else
                    Annota($"risposta senza nessuno in attesa (id {m.Id}).");
                break;
            case Protocollo.Genere.Notifica:
                try { Notifica?.Invoke(m.Metodo!, m.Params); }
                catch (Exception ex) { Annota("un ascoltatore di notifiche ha lanciato: " + ex.GetBaseException().Message); }
                break;
            case Protocollo.Genere.Richiesta:
                Consegna(m);
                break;
        }
    }

    private static JsonNode Chiave(IdRichiesta id)
        => id.ENumero ? JsonValue.Create(id.Numero)! : JsonValue.Create(id.Testo)!;

    private void Consegna(MessaggioInArrivo m)
    {
        var id = m.Id!.Value;
        // Una risposta sola per richiesta: quelle che seguono la prima vengono ignorate.
        var risposto = 0;
        if (Richiesta is null)
        {
            _ = Rispondi(id, -32601, $"Zalvoro non gestisce «{m.Metodo}» in questa versione.");
            return;
        }
        try
        {
            Richiesta(new RichiestaDalServitore(
                id, m.Metodo, m.Params,
                risultato =>
                {
                    if (Interlocked.Exchange(ref risposto, 1) != 0) return Task.CompletedTask;
                    return ScriviAsync(new JsonObject
                    {
                        ["id"] = Chiave(id), ["result"] = risultato ?? new JsonObject(),
                    });
                },
                (codice, messaggio) =>
                {
                    if (Interlocked.Exchange(ref risposto, 1) != 0) return Task.CompletedTask;
                    return Rispondi(id, codice, messaggio);
                }));
        }
        catch (Exception ex)
        {
            Annota("la gestione di una richiesta del servitore ha lanciato: " + ex.GetBaseException().Message);
            if (Interlocked.Exchange(ref risposto, 1) == 0) _ = Rispondi(id, -32603, "");
        }
    }

    // --- Scrittura -----------------------------------------------------------------

    private async Task ScriviAsync(JsonObject o, CancellationToken ct = default)
    {
        if (_finito) return;
        // Senza un termine proprio si aspetterebbe per sempre la penna tenuta da una
        // scrittura verso un processo che non legge più il proprio ingresso.
        using var limite = CancellationTokenSource.CreateLinkedTokenSource(ct, _chiusura.Token);
        limite.CancelAfter(AttesaPenna);
        await _penna.WaitAsync(limite.Token);
        var presa = true;
        try
        {
        if (_finito) return;
        var riga = o.ToJsonString(Protocollo.Json) + "\n";
        await _proc.StandardInput.WriteAsync(riga).WaitAsync(AttesaPenna, _chiusura.Token);
        await _proc.StandardInput.FlushAsync().WaitAsync(AttesaPenna, _chiusura.Token);
        }
        catch (TimeoutException)
        {
            // Un motore che non legge più il proprio ingresso non produce più nulla: il
            // canale si chiude e il processo viene terminato. La penna resta presa, e chi
            // arriva dopo trova il canale già chiuso.
            presa = false;
            Congela("il motore dell'agente non legge piu' il proprio ingresso");
            try { _proc.Kill(true); } catch { }
            throw new PonteCodexException($"Il motore dell'agente non ha accettato il messaggio entro {AttesaPenna.TotalSeconds:0} secondi: " +
                "il collegamento e' stato chiuso. Riapri la conversazione.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not PonteCodexException)
        { Annota("scrittura fallita: " + ex.GetBaseException().Message); }
        finally
        {
            if (presa) { try { _penna.Release(); } catch (ObjectDisposedException) { } }
        }
    }

    public Task NotificaAsync(string metodo, JsonNode? p = null)
    {
        var o = new JsonObject { ["method"] = metodo };
        if (p is not null) o["params"] = p;
        return ScriviAsync(o);
    }

    private Task Rispondi(IdRichiesta id, long codice, string messaggio)
        => ScriviAsync(new JsonObject { ["id"] = Chiave(id), ["error"] = new JsonObject { ["code"] = codice, ["message"] = messaggio } });

    /// <summary>
    /// Chiamata con risposta. Distingue tre esiti: risposta, errore tipizzato, scadenza —
    /// e nessuno dei tre silenziosamente. In caso di scadenza, se il processo intanto è
    /// uscito, l'eccezione lo dice e porta l'ultima diagnostica.
    /// </summary>
    /// <param name="metodo">Il nome del metodo del protocollo.</param>
    /// <param name="p">I parametri del messaggio, se ce ne sono.</param>
    /// <param name="ct">Per l'annullamento da parte di chi ha fatto la chiamata.</param>
    /// <param name="attesa">Un termine per questa chiamata, diverso da quello comune.</param>
    /// <exception cref="PonteCodexException">Scadenza, processo uscito o collegamento perso.</exception>
    /// <exception cref="RispostaErroreException">Il motore ha risposto con un errore tipizzato.</exception>
    public async Task<JsonNode?> ChiamaAsync(string metodo, JsonNode? p, CancellationToken ct, TimeSpan? attesa = null)
    {
        if (!Vivo) throw new PonteCodexException("Il motore dell'agente non è in esecuzione.");
        var id = IdRichiesta.Da(Interlocked.Increment(ref _prossimoId));
        var tcs = new TaskCompletionSource<MessaggioInArrivo>(TaskCreationOptions.RunContinuationsAsynchronously);
        _attese[id.ToString()] = tcs;

        var o = new JsonObject { ["id"] = id.Numero, ["method"] = metodo };
        if (p is not null) o["params"] = p;

        // Anche la scrittura è legata al termine e all'annullo di questa chiamata.
        using var scadenza = CancellationTokenSource.CreateLinkedTokenSource(ct, _chiusura.Token);
        scadenza.CancelAfter(attesa ?? Attesa);
        try
        {
            await ScriviAsync(o, scadenza.Token);
        }
        catch
        {
            _attese.TryRemove(id.ToString(), out _);
            throw;
        }

        MessaggioInArrivo risp;
        try
        {
            risp = await tcs.Task.WaitAsync(scadenza.Token);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            _attese.TryRemove(id.ToString(), out _);
            throw;
        }
        catch (OperationCanceledException)
        {
            _attese.TryRemove(id.ToString(), out _);
            var dettaglio = _proc.HasExited
                ? $"Il motore dell'agente è uscito ({_proc.ExitCode}) senza rispondere a «{metodo}». {UltimaDiagnostica()}"
                : $"«{metodo}» non ha ricevuto risposta entro {(attesa ?? Attesa).TotalSeconds:0} secondi.";
            throw new PonteCodexException(dettaglio);
        }

        if (risp.Errore is { } err) throw new RispostaErroreException(err);
        return risp.Risultato;
    }

    /// <summary>Versione tipizzata del precedente.</summary>
    /// <typeparam name="T">La forma attesa del risultato.</typeparam>
    /// <param name="metodo">Il nome del metodo del protocollo.</param>
    /// <param name="p">I parametri del messaggio, se ce ne sono.</param>
    /// <param name="ct">Per l'annullamento da parte di chi ha fatto la chiamata.</param>
    /// <param name="attesa">Un termine per questa chiamata, diverso da quello comune.</param>
    /// <exception cref="PonteCodexException">Scadenza, processo uscito o collegamento perso.</exception>
    /// <exception cref="RispostaErroreException">Il motore ha risposto con un errore tipizzato.</exception>
    public async Task<T?> ChiamaAsync<T>(string metodo, JsonNode? p, CancellationToken ct, TimeSpan? attesa = null)
    {
        var r = await ChiamaAsync(metodo, p, ct, attesa);
        return r is null ? default : r.Deserialize<T>(Protocollo.Json);
    }

    private void Congela(string motivo)
    {
        if (_finito) return;
        _finito = true;
        foreach (var k in _attese.Keys.ToArray())
            if (_attese.TryRemove(k, out var tcs)) tcs.TrySetException(new PonteCodexException(motivo + ". " + UltimaDiagnostica()));
    }

    private string UltimaDiagnostica()
    {
        lock (_serraturaDiagnostica)
            return _diagnostica.Count == 0 ? "Nessun messaggio di diagnostica." : "Ultimo messaggio: " + _diagnostica[^1];
    }

    private void Annota(string riga)
    {
        foreach (var s in _segretiAmbiente) riga = riga.Replace(s, "«rimosso»", StringComparison.Ordinal);
        var pulita = Ripulisci(riga);
        lock (_serraturaDiagnostica)
        {
            _diagnostica.Add(pulita);
            if (_diagnostica.Count > 200) _diagnostica.RemoveRange(0, _diagnostica.Count - 200);
        }
    }

    private static string Taglia(string s) => s.Length > 300 ? s[..300] + "…" : s;

    private static readonly Regex Segreti = new(
        """
        (?ix)
          \b (sk-[A-Za-z0-9_\-]{8,})                 # chiavi API
        | \b (ey[A-Za-z0-9_\-]{10,}\.[A-Za-z0-9_\-]{10,}\.[A-Za-z0-9_\-]{5,})   # JWT
        | (?<= "(access_token|id_token|refresh_token|apiKey|api_key|accessToken|authorization)" \s* : \s* " ) [^"]{4,}
        | (?<= \b Bearer \s ) [A-Za-z0-9._\-]{8,}
        """, RegexOptions.Compiled);

    /// <summary>Nasconde i segreti prima di mostrarli: vale per la diagnostica e per gli errori.</summary>
    public static string Ripulisci(string s) => Segreti.Replace(s, "«rimosso»");

    public async ValueTask DisposeAsync()
    {
        Congela("il collegamento al motore dell'agente è stato chiuso");
        try { await _chiusura.CancelAsync(); } catch { }
        try { _proc.StandardInput.Close(); } catch { }
        try
        {
            if (!_proc.WaitForExit(3000))
            {
                try { _proc.Kill(true); } catch { }
                _proc.WaitForExit(2000);
            }
        }
        catch { }
        _proc.Dispose();
        _chiusura.Dispose();
    }
}
