namespace Zalvoro.V2.Tools;

using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Zalvoro.V2.Core;

/// <summary>
/// Esecuzione di comandi ed eseguibili, con ammissione umana.
///
/// Non è uno strumento in più: è uno strumento che comprime quelli che mancano.
/// Oggi l'agente può generare il tag, il worklet, il worksheet o l'extractor,
/// ma non può ricompilarli, né confrontarli, né provarli: fa il passo che rimane
/// solo in mano all'umano e lascia la macchina davanti a un N/P. Con questo
/// strumento — compilazione, generazione e prova sotto ammissione, artefatto
/// registrato con la provenienza del comando e il digest del risultato —
/// l'agente verifica da sé quello che adesso gli tocca chiedere di fare.
///
/// L'esecuzione non è "prudente per costruzione" e nemmeno "appartenente al
/// perimetro": appartiene a un perimetro deliberatamente più ampio — chi lo
/// autorizza sa che può leggere, modificare e interrogare fuori dal progetto se
/// il comando glielo permette — e per questo le autorizzazioni devono essere al
/// minimo ragionevole.
///
/// Limiti dichiarati, perché non sono difetti ma scelte:
///  - un comando dà accesso alla rete e al resto del sistema ospite: non è un
///    contenitore. Il recinto è autorizzazione più area locale, non isolamento;
///  - il percorso di lavoro vive dentro il progetto;
///  - le uscite sono registrate al massimo per 1 000 000 di caratteri per
///    flusso, su file dentro 'prove/' (scrittura fino alla soglia, poi solo
///    troncatura), con una coda di 60 000 caratteri restituita in anteprima:
///    il totale dei caratteri emessi resta misurato.
/// </summary>
public sealed class EseguiComandoTool : IToolHandler
{
    private readonly IClockSource clock;

    public EseguiComandoTool(IClockSource clock)
    {
        this.clock = clock;
        Definition = new(
            "esegui_comando",
            "Esegue un comando dentro lo spazio di lavoro del progetto e restituisce codice di uscita, uscita standard ed errori. " +
            "Serve per compilare, generare, lanciare prove, confrontare. " +
            "Non è un modo per aggirare le autorizzazioni: gli strumenti che toccano l'impianto restano quelli, con i loro assensi. LIMITE DICHIARATO: la cartella di partenza è dentro il progetto, ma questo NON è un recinto. Un comando può leggere e scrivere fuori dal progetto e può usare la rete, compresa la rete dell'impianto. Autorizzalo sapendolo, e delimita il permesso alle sole operazioni che servono.",
            EffectClass.EngineeringWrite,
            new[]
            {
                new ToolParameter("comando", "string", "Il comando o script da eseguire nella shell scelta, anche su piu righe.", Required: true),
                new ToolParameter("shell", "string", "sistema (predefinito compatibile: cmd su Windows, sh altrove) | powershell (Windows) | pwsh | sh | bash. Su Windows preferisci powershell per nuovi script. Nessun interprete viene installato automaticamente."),
                new ToolParameter("cartella", "string", "Cartella di lavoro, relativa all'area 'lavoro' del progetto. Vuota per la radice di 'lavoro'."),
                new ToolParameter("timeout_secondi", "integer", $"Tempo massimo, default {TimeoutPredefinito}, massimo {TimeoutMassimo}."),
            });
    }

    public ToolDefinition Definition { get; }

    // L'impronta di un comando è shell + cartella + testo esatto: l'assenso vale per quel comando e basta.
    public string TargetFingerprint(Project project, JsonElement arguments) =>
        Fingerprint.Of("SHELL", Args.Str(arguments, "shell", "sistema").Trim().ToLowerInvariant(),
            Args.Str(arguments, "cartella", ""), Args.Str(arguments, "comando").Trim());

    private const int MassimoCaratteriPerFlusso = 60000;
    private const int MassimoCaratteriRegistrati = 1000000;
    private const int TimeoutPredefinito = 120;
    private const int TimeoutMassimo = 900;

    // La differenza tra l'uscita scritta e quella restituita inline non è mai
    // silenziosa: entrambe sono conosciute, misurate e indicate qui, e il
    // registro su file dentro 'prove/' resta il racconto fino alla soglia.
    public async Task<ToolResult> ExecuteAsync(
        ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        var comando = Args.Str(a, "comando").Trim();
        if (comando.Length == 0) return ToolResult.Failure("Comando vuoto.");
        var shell = Args.Str(a, "shell", "sistema").Trim().ToLowerInvariant();
        var relativa = Args.Str(a, "cartella", "");

        string cartella;
        try { cartella = ctx.Project.Workspace.ResolveInside("lavoro", relativa); }
        catch (Exception e) { return ToolResult.Failure("Cartella di lavoro non valida: " + e.Message); }
        Directory.CreateDirectory(cartella);

        var secondi = Math.Clamp(Args.Int(a, "timeout_secondi", TimeoutPredefinito), 1, TimeoutMassimo);

        var avvio = new ProcessStartInfo
        {
            WorkingDirectory = cartella,
            RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true,
            UseShellExecute = false, CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
        };
        try { ConfiguraShell(avvio, shell, comando); }
        catch (ArgumentException e) { return ToolResult.Failure(e.Message); }

        // Le chiavi non si ereditano: quello che un comando non ha, non lo ha.
        foreach (var nome in DaNonPassare) avvio.Environment.Remove(nome);

        var marcatore = $"comandi/{Guid.NewGuid():N}";
        var nomeUscita = ctx.Project.Workspace.ResolveInside("prove", marcatore + "/stdout.log");
        var nomeErrore = ctx.Project.Workspace.ResolveInside("prove", marcatore + "/stderr.log");
        Directory.CreateDirectory(Path.GetDirectoryName(nomeUscita)!);
        using var uscita = new FlussoRegistrato(nomeUscita, "prove/" + marcatore + "/stdout.log");
        using var errori = new FlussoRegistrato(nomeErrore, "prove/" + marcatore + "/stderr.log");

        var iniziato = clock.Now;
        using var processo = new Process { StartInfo = avvio, EnableRaisingEvents = true };
        try { processo.Start(); }
        catch (Exception e)
        {
            return ToolResult.Failure(
                $"La shell '{shell}' ({avvio.FileName}) non è partita: {e.GetBaseException().Message}. Verifica che l'interprete sia installato.");
        }

        using var lettura = new CancellationTokenSource();
        var letturaUscita = uscita.LeggiAsync(processo.StandardOutput, lettura.Token);
        var letturaErrori = errori.LeggiAsync(processo.StandardError, lettura.Token);
        processo.StandardInput.Close();

        using var scadenza = CancellationTokenSource.CreateLinkedTokenSource(ct);
        scadenza.CancelAfter(TimeSpan.FromSeconds(secondi));

        bool scaduto = false, annullato = false;
        try { await processo.WaitForExitAsync(scadenza.Token); }
        catch (OperationCanceledException)
        {
            scaduto = !ct.IsCancellationRequested;
            annullato = ct.IsCancellationRequested;
            try { processo.Kill(entireProcessTree: true); } catch { /* già finito */ }
            try { await processo.WaitForExitAsync(CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(5), CancellationToken.None); }
            catch { }
        }

        // I figli che tengono i flussi aperti sono stati chiusi con l'albero: gli
        // ultimi byte di un programma terminato devono comunque raggiungere il
        // registro prima che esito e digest vengano dichiarati.
        var registriCompleti = true;
        try { await Task.WhenAll(letturaUscita, letturaErrori).WaitAsync(TimeSpan.FromSeconds(5)); }
        catch (TimeoutException)
        {
            registriCompleti = false;
            lettura.Cancel();
            await Task.WhenAll(letturaUscita, letturaErrori);
        }

        var durata = clock.Now - iniziato;
        // Una scadenza o un annullamento sono casi normali per il contratto di
        // esecuzione: un processo ucciso non restituisce mai un codice di uscita.
        int? codiceUscita = scaduto || annullato ? null : SafeExitCode(processo);

        return ToolResult.Success(new
        {
            comando,
            shell,
            programma = avvio.FileName,
            cartella_lavoro = relativa.Length == 0 ? "lavoro" : "lavoro/" + relativa,
            codiceUscita,
            riuscito = codiceUscita == 0,
            scaduto = scaduto,
            annullato = annullato,
            durata_secondi = Math.Round(durata.TotalSeconds, 1),
            uscita = uscita.Anteprima,
            errori = errori.Anteprima,
            uscita_troncata = uscita.Caratteri > MassimoCaratteriPerFlusso,
            errori_troncati = errori.Caratteri > MassimoCaratteriPerFlusso,
            registro = new { uscita = uscita.Risultato(), errori = errori.Risultato(), completo = registriCompleti,
                              descrizione = "Registri UTF-8 rileggibili con leggi_file, area=prove. Ogni file conserva l'inizio del flusso fino al limite dichiarato; l'anteprima conserva la coda." },
            suggerimento = scaduto
                ? $"Il comando non è finito entro {secondi} secondi ed è stato chiuso con i suoi processi figli. " +
                  "Quello che aveva già fatto resta fatto: non è stato annullato, è stato interrotto."
                : annullato
                ? "L'attività è stata interrotta mentre il comando girava. Il processo è stato chiuso: quello che aveva già fatto resta fatto."
                : codiceUscita == 0
                ? "Codice di uscita 0. Leggi comunque l'uscita: molti strumenti falliscono restituendo 0."
                : "Codice di uscita diverso da zero: leggi gli errori qui sopra prima di riprovare.",
        }, new Provenance(
            SourceKind.ToolResult, "comando: " + Primo(comando, TimeoutPredefinito), iniziato, null, null,
            SampleQuality.Good));
    }

    private static string Primo(string testo, int quanti) =>
        testo.Length > quanti ? testo[..quanti] + "…" : testo;

    private static int? SafeExitCode(Process p)
    {
        try { return p.ExitCode; }
        catch (InvalidOperationException) { return null; }
    }

    /// <summary>
    /// Ogni interprete gira con l'argomento di comando proprio.
    /// </summary>
    private static void ConfiguraShell(ProcessStartInfo avvio, string shell, string comando)
    {
        switch (shell)
        {
            case "sistema" when OperatingSystem.IsWindows():
                avvio.FileName = Path.Combine(Environment.SystemDirectory, "cmd.exe");
                avvio.Arguments = "/d /s /c \"" + comando + "\"";
                break;
            case "powershell" when OperatingSystem.IsWindows():
                avvio.FileName = Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe");
                avvio.ArgumentList.Add("-NoProfile");
                avvio.ArgumentList.Add("-NonInteractive");
                avvio.ArgumentList.Add("-EncodedCommand");
                avvio.ArgumentList.Add(Convert.ToBase64String(Encoding.Unicode.GetBytes(
                    "[Console]::OutputEncoding = [System.Text.UTF8Encoding]::new($false); " +
                    "$OutputEncoding = [Console]::OutputEncoding;\n" + comando)));
                break;
            case "powershell":
                throw new ArgumentException("La shell 'powershell' richiede Windows. Usa 'pwsh' se PowerShell 7 è installato.");
            case "pwsh":
                avvio.FileName = OperatingSystem.IsWindows() ? "pwsh.exe" : "pwsh";
                avvio.ArgumentList.Add("-NoProfile");
                avvio.ArgumentList.Add("-NonInteractive");
                avvio.ArgumentList.Add("-EncodedCommand");
                avvio.ArgumentList.Add(Convert.ToBase64String(Encoding.Unicode.GetBytes(
                    "[Console]::OutputEncoding = [System.Text.UTF8Encoding]::new($false); " +
                    "$OutputEncoding = [Console]::OutputEncoding;\n" + comando)));
                break;
            case "sistema":
            case "sh":
            case "bash":
                avvio.FileName = shell == "bash" ? "bash" : OperatingSystem.IsWindows() ? "sh" : "/bin/sh";
                avvio.ArgumentList.Add("-c");
                avvio.ArgumentList.Add(comando);
                break;
            default:
                throw new ArgumentException("Shell non riconosciuta. Ammesse: sistema, powershell, pwsh, sh, bash.");
        }
    }

    private static readonly string[] DaNonPassare =
    {
        "ANTHROPIC_API_KEY", "OPENAI_API_KEY", "ZALVORO_API_KEY", "STRIPE_API_KEY",
        "ZALVORO_STRIPE", "ZALVORO_WEBHOOK", "SMTP_PASSWORD", "ZALVORO_SMTP_PASSWORD", "ZALVORO_GETTONE_PORTALE"
    };

    /// <summary>Flusso del processo con registro su file, coda e contatore.</summary>
    private sealed class FlussoRegistrato : IDisposable
    {
        private readonly string file;
        private readonly string relativo;
        private readonly StreamWriter _registro;
        private readonly StringBuilder _coda;
        private int _registrati;

        public FlussoRegistrato(string file, string relativo)
        {
            this.file = file;
            this.relativo = relativo;
            _registro = new StreamWriter(file, append: false, new UTF8Encoding(false));
            _coda = new StringBuilder();
        }

        public long Caratteri { get; private set; }

        public async Task LeggiAsync(StreamReader sorgente, CancellationToken ct)
        {
            var buffer = new char[4096];
            try
            {
                int letti;
                while ((letti = await sorgente.ReadAsync(buffer.AsMemory(), ct)) > 0)
                {
                    Caratteri += letti;
                    _coda.Append(buffer, 0, letti);
                    if (_coda.Length > MassimoCaratteriPerFlusso) _coda.Remove(0, _coda.Length - MassimoCaratteriPerFlusso);
                    var daScrivere = Math.Min(letti, MassimoCaratteriRegistrati - _registrati);
                    if (daScrivere > 0)
                    {
                        await _registro.WriteAsync(buffer.AsMemory(0, daScrivere), CancellationToken.None);
                        _registrati += daScrivere;
                    }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { /* flusso interrotto con il processo */ }
            finally { await _registro.DisposeAsync(); }
        }

        public string Anteprima =>
            (Caratteri > MassimoCaratteriPerFlusso ? "[…inizio tagliato…]\n" : "") + _coda.ToString().TrimEnd();

        public object Risultato() => new
        {
            percorso = relativo,
            sha256 = Fingerprint.Sha256File(file),
            @byte = new FileInfo(file).Length,
            caratteri = Caratteri,
            registrati = _registrati,
            limite_registrazione = MassimoCaratteriRegistrati,
            troncato = Caratteri > _registrati,
        };

        public void Dispose() => _registro.Dispose();
    }
}
