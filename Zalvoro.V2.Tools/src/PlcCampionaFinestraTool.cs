/*
 * Polls up to 32 PLC addresses in a timed read-only loop and turns the scans into a saved
 * multichannel trace plus a summary result. Arguments are validated first and any error returns a
 * Failure before a connection is opened. The loop then records every scan, or with a trigger keeps
 * a bounded ring buffer of recent scans until the trigger channel meets its condition, flushes
 * that buffer and goes on for the post-trigger window. Afterwards the recorded scans yield the
 * measured interval statistics, the chronology of value changes and the per-channel traces. These
 * are written as JSON under the workspace's artefatti folder and returned with provenance taken
 * from the last scan.
 */
using System.Diagnostics;
using System.Text.Json;
using Zalvoro.V2.Core;
using Zalvoro.V2.Drivers;

namespace Zalvoro.V2.Tools;

/// <summary>
/// <c>plc_campiona_finestra</c> — campionatura sincrona in sola lettura da PC verso il PLC di una
/// finestra temporale di segnali (multi-canale, <c>intervallo_ms</c>, <c>durata_secondi</c>,
/// <c>pre_trigger_campioni</c>, trigger on-change) per catturare micro-cadute di consensi, rimbalzi
/// di sensori e l'ordine cronologico esatto di attivazione, con dichiarazione esplicita del jitter
/// reale misurato. Nessuna scrittura, nessun Trace caricato sulla CPU.
/// </summary>
public sealed class PlcCampionaFinestraTool : IToolHandler
{
    /// <summary>
    /// Upper bound on the number of entries in voci, checked right after the array length is read.
    /// </summary>
    public const int MaxCanali = 32;
    /// <summary>
    /// Cap on saved scans; the loop stops when registrati reaches it and troncato is then true,
    /// while the pre-trigger ring buffer is not counted here.
    /// </summary>
    public const int MaxCampioniTotali = 1200;

    /// <summary>
    /// Maps a project id to its PLC configuration; a null result is handled both in ExecuteAsync
    /// and in TargetFingerprint.
    /// </summary>
    private readonly Func<string, ConfigurazionePlc> _configurazione;
    /// <summary>
    /// Creates the reader for a project and configuration; ExecuteAsync owns the instance and
    /// disposes it when the sampling block ends.
    /// </summary>
    private readonly Func<string, ConfigurazionePlc, IPlcReader> _apri;
    /// <summary>
    /// Supplies only wall-clock timestamps; all elapsed offsets come from Stopwatch instead.
    /// </summary>
    private readonly IClockSource _clock;

    public PlcCampionaFinestraTool(Func<string, ConfigurazionePlc> configurazione,
        Func<string, ConfigurazionePlc, IPlcReader> apri, IClockSource clock)
    {
        _configurazione = configurazione;
        _apri = apri;
        _clock = clock;
        Definition = new ToolDefinition(
            "plc_campiona_finestra",
            "Campiona in sola lettura dal PC una finestra temporale di segnali PLC (da 1 a 32 indirizzi) con buffer pre-trigger e post-trigger, per catturare micro-cadute di consensi, rimbalzi di sensori e l'ordine cronologico esatto di chi si è mosso per primo prima di un fermo. Zero scritture verso il PLC e nessun caricamento di Trace sulla CPU. Salva la traccia multicanale interattiva in artefatti/campionamenti/*.campionamento-plc.json apribile come Logic Analyzer nell'anteprima. Dichiara sempre il jitter reale di rete/PC misurato: impulsi più brevi di 2x l'intervallo effettivo possono non essere visti dal polling esterno.",
            EffectClass.RuntimeRead,
            new ToolParameter[]
            {
                new("voci", "array", "Array (1..32) di oggetti {\"indirizzo\":\"...\",\"tipo\":\"Bool|Byte|Int|Word|DInt|DWord|Real\",\"etichetta\":\"...\"}.", true),
                new("intervallo_ms", "integer", "Periodo di campionamento richiesto in millisecondi (50..2000, default 100).", false),
                new("durata_secondi", "number", "Durata massima di osservazione in secondi (0.5..120, default 10).", false),
                new("pre_trigger_campioni", "integer", "Campioni da trattenere nel buffer circolare prima dello scatto del trigger (1..300, default 25).", false),
                new("trigger_indirizzo", "string", "Indirizzo (tra quelli in voci) che fa scattare l'acquisizione. Se omesso registra l'intera finestra.", false),
                new("trigger_condizione", "string", "fronte_discesa | fronte_salita | cambiamento | uguale | diverso | maggiore | minore (default cambiamento).", false),
                new("trigger_valore", "string", "Valore soglia per uguale/diverso/maggiore/minore (es. 'false', '0', '120.5').", false),
                new("post_trigger_ms", "integer", "Millisecondi da continuare a registrare dopo il trigger per vedere la cascata (0..30000, default 1000).", false),
                new("nome_artefatto", "string", "Nome base facoltativo per il file salvato in artefatti/campionamenti/.", false)
            });
    }

    public ToolDefinition Definition { get; }

    /// <summary>
    /// Without a configuration the literal "assente" stands in for the configuration fingerprint,
    /// so the target fingerprint is still defined.
    /// </summary>
    public string TargetFingerprint(Project p, JsonElement a) =>
        Fingerprint.Of(p.ProjectId, _configurazione(p.ProjectId)?.Impronta ?? "assente");

    public async Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        ConfigurazionePlc? conf = _configurazione(ctx.Project.ProjectId);
        if (conf is null)
        {
            return ToolResult.Failure("Nessuna connessione PLC dichiarata. Configura PLC / Comunicazione; nessun campionamento eseguito.");
        }

        // Anything other than a JSON array, including a missing property, fails before a
        // connection is attempted.
        if (!a.TryGetProperty("voci", out JsonElement vociElem) || vociElem.ValueKind != JsonValueKind.Array)
        {
            return ToolResult.Failure("Parametro 'voci' obbligatorio: array di oggetti {\"indirizzo\",\"tipo\",\"etichetta\"}.");
        }

        int nCanali = vociElem.GetArrayLength();
        if (nCanali < 1 || nCanali > MaxCanali)
        {
            return ToolResult.Failure($"Indica da 1 a {MaxCanali} canali da campionare (ricevuti: {nCanali}).");
        }

        // Channel order follows voci, and later code indexes every read result and every Campioni
        // list by this same position.
        var canali = new List<CanaleConfig>(nCanali);
        // Duplicates are detected on the trimmed address ignoring case, so two entries differing
        // only in letter case are rejected.
        var visti = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int istanza = 0;
        foreach (JsonElement el in vociElem.EnumerateArray())
        {
            istanza++;
            if (el.ValueKind != JsonValueKind.Object)
            {
                return ToolResult.Failure($"Voce #{istanza} non valida: atteso oggetto {{\"indirizzo\",\"tipo\"}}.");
            }

            string indRaw = Args.Str(el, "indirizzo").Trim();
            PlcDataType? tipoLavoro = IndirizziPlc.Tipo(Args.Str(el, "tipo"));
            if (tipoLavoro is null)
            {
                return ToolResult.Failure($"Voce #{istanza} ('{indRaw}'): tipo PLC sconosciuto.");
            }

            // The address is checked against the configured protocol, the declared type and the
            // options; the out value is discarded.
            string? erroreIndirizzo = IndirizziPlc.Controlla(conf.Protocollo, indRaw, tipoLavoro.Value, conf.Opzioni, out _);
            if (erroreIndirizzo is not null)
            {
                return ToolResult.Failure($"Voce #{istanza} ('{indRaw}'): {erroreIndirizzo}");
            }

            if (!visti.Add(indRaw))
            {
                return ToolResult.Failure($"Indirizzo duplicato in voci: '{indRaw}'.");
            }

            // The label defaults to the address, and a whitespace-only label also falls back to
            // the address after trimming.
            string etichetta = Args.Str(el, "etichetta", indRaw).Trim();
            canali.Add(new CanaleConfig(indRaw, tipoLavoro.Value, etichetta.Length > 0 ? etichetta : indRaw));
        }

        // Out-of-range values are pulled into range instead of rejected, e.g. intervallo_ms 20
        // becomes 50 and 5000 becomes 2000.
        int intervalloMs = Math.Clamp(Args.Int(a, "intervallo_ms", 100), 50, 2000);
        // Read only when it is a JSON number, so a string such as "5" falls back to 10 seconds.
        double durataSec = a.TryGetProperty("durata_secondi", out JsonElement durataEl) && durataEl.ValueKind == JsonValueKind.Number
            ? Math.Clamp(durataEl.GetDouble(), 0.2, 120.0)
            : 10.0;
        int preTrigger = Math.Clamp(Args.Int(a, "pre_trigger_campioni", 25), 1, 300);
        int postTriggerMs = Math.Clamp(Args.Int(a, "post_trigger_ms", 1000), 0, 30000);

        // An empty or absent address means no trigger, and the whole window is recorded.
        string triggerInd = Args.Str(a, "trigger_indirizzo", "").Trim();
        bool triggerAttivo = triggerInd.Length > 0;
        int indiceCanaleTrigger = -1;
        if (triggerAttivo)
        {
            // The trigger lookup ignores case like the duplicate check, and the index found
            // selects the trigger sample inside each read result.
            indiceCanaleTrigger = canali.FindIndex(c => c.Indirizzo.Equals(triggerInd, StringComparison.OrdinalIgnoreCase));
            if (indiceCanaleTrigger < 0)
            {
                return ToolResult.Failure($"trigger_indirizzo '{triggerInd}' deve essere presente nell'elenco 'voci'.");
            }
        }

        // The condition is validated only when a trigger is active; otherwise it is ignored and
        // left out of the saved file.
        string condizioneTrigger = Args.Str(a, "trigger_condizione", "cambiamento").Trim().ToLowerInvariant();
        if (triggerAttivo && condizioneTrigger is not
            ("fronte_discesa" or "fronte_salita" or "cambiamento" or "uguale" or "minore" or "diverso" or "maggiore"))
        {
            return ToolResult.Failure("trigger_condizione non valida. Ammesse: fronte_discesa, fronte_salita, cambiamento, uguale, diverso, maggiore, minore.");
        }

        string? soglia = Args.StrOrNull(a, "trigger_valore");
        // Only the four comparison conditions need a threshold; the edge and change conditions
        // compare with the previous trigger sample instead.
        if (triggerAttivo && condizioneTrigger is "uguale" or "diverso" or "maggiore" or "minore"
            && string.IsNullOrWhiteSpace(soglia))
        {
            return ToolResult.Failure($"trigger_valore obbligatorio per la condizione '{condizioneTrigger}'.");
        }

        // The request list is built once and reused for every read.
        List<(string Indirizzo, PlcDataType Tipo)> etichetteLettura = canali.Select(c => (c.Indirizzo, c.Tipo)).ToList();
        // Pre-trigger ring buffer, holding at most preTrigger scans while waiting for the trigger;
        // the extra capacity only sizes the initial allocation.
        var scatolaNera = new Queue<ScansioneAcquisita>(preTrigger + 2);
        // Scans that will be saved, in acquisition order; it stays contiguous because the buffer
        // always holds the latest consecutive scans.
        var registrati = new List<ScansioneAcquisita>();
        bool limiteRaggiunto = false;
        bool triggerScattato = false;
        double? triggerTempoRelativoMs = null;
        int? triggerIndiceGiro = null;
        string? motivoTrigger = null;

        // Wall-clock start for the file header, paired with a monotonic tick that every offset is
        // measured from.
        DateTimeOffset inizioUtc = _clock.Now;
        long inizioTick = Stopwatch.GetTimestamp();
        double limiteMs = durataSec * 1000.0;
        // Last trigger-channel sample seen before the trigger fires; edge and change conditions
        // need it.
        PlcSample? campionePrecedente = null;
        try
        {
            using IPlcReader plc = _apri(ctx.Project.ProjectId, conf);
            if (!await plc.ConnectAsync(ct))
            {
                return ToolResult.Failure("Connessione PLC non riuscita; nessun campionamento avviato.");
            }

            int iterazione = 0;
            while (!ct.IsCancellationRequested)
            {
                // Elapsed time at the start of this iteration; it is also reused to measure how
                // long the iteration took.
                double msProssima = (double)(Stopwatch.GetTimestamp() - inizioTick) * 1000.0 / Stopwatch.Frequency;
                // Past the duration the loop stops unless the trigger has fired and its post
                // window is still open. E.g. durata 10 s, trigger at 9800 ms and post 1000 ms
                // keeps sampling until about 10800 ms. triggerTempoRelativoMs is always set once
                // triggerScattato is true.
                if (msProssima > limiteMs && (!triggerScattato || msProssima - triggerTempoRelativoMs!.Value >= postTriggerMs))
                {
                    break;
                }
                // When the cap is reached the loop stops and the result is marked as truncated.
                if (registrati.Count >= MaxCampioniTotali)
                {
                    limiteRaggiunto = true;
                    break;
                }

                IReadOnlyList<PlcSample> lettura = await plc.ReadManyAsync(etichetteLettura, ct);
                // The offset is taken after the read completes, so it includes the read latency,
                // and it is rounded to 0.01 ms.
                double sfasamento = Math.Round((double)(Stopwatch.GetTimestamp() - inizioTick) * 1000.0 / Stopwatch.Frequency, 2);
                DateTimeOffset istante = _clock.Now;
                // One-based and counted over every iteration, including scans later dropped from
                // the ring buffer.
                int indiceGiro = ++iterazione;
                var scansione = new ScansioneAcquisita(indiceGiro, sfasamento, istante, lettura);

                if (!triggerAttivo)
                {
                    registrati.Add(scansione);
                }
                else if (!triggerScattato)
                {
                    // Only the trigger channel takes part in the evaluation; the other channels
                    // are just carried in the scan.
                    PlcSample campioneTrigger = lettura[indiceCanaleTrigger];
                    if (ValutaTrigger(campionePrecedente, campioneTrigger, condizioneTrigger, soglia, out string? dettaglio))
                    {
                        triggerScattato = true;
                        triggerTempoRelativoMs = sfasamento;
                        triggerIndiceGiro = indiceGiro;
                        motivoTrigger = dettaglio;
                        // The buffer is flushed oldest first and the trigger scan is appended
                        // after it, so the file starts up to preTrigger scans before the trigger.
                        while (scatolaNera.Count > 0)
                        {
                            registrati.Add(scatolaNera.Dequeue());
                        }
                        registrati.Add(scansione);
                    }
                    else
                    {
                        // The oldest scan is evicted when the buffer is full. E.g. with preTrigger
                        // 3, after scans 1 to 5 without a trigger it holds 3, 4 and 5.
                        if (scatolaNera.Count >= preTrigger)
                        {
                            scatolaNera.Dequeue();
                        }
                        scatolaNera.Enqueue(scansione);
                    }
                    // Bad-quality samples are stored too, so on the next scan the edge and change
                    // conditions cannot fire, because they need a Good previous sample.
                    campionePrecedente = campioneTrigger;
                }
                else
                {
                    // After the trigger every scan is kept, and the loop stops once this scan's
                    // own offset covers the post-trigger window.
                    registrati.Add(scansione);
                    if (sfasamento - triggerTempoRelativoMs!.Value >= postTriggerMs)
                    {
                        break;
                    }
                }

                double msPost = (double)(Stopwatch.GetTimestamp() - inizioTick) * 1000.0 / Stopwatch.Frequency;
                // Before the trigger, stopping needs at least two iterations and elapsed time at
                // or past the limit; after it, stopping needs the post window to be covered.
                if ((!triggerScattato && msPost + intervalloMs > limiteMs && iterazione >= 2 && msPost >= limiteMs)
                    || (triggerScattato && msPost - triggerTempoRelativoMs!.Value >= postTriggerMs))
                {
                    break;
                }

                // Time spent in this iteration, read included, is subtracted from the interval,
                // with a floor of 1 ms. E.g. interval 100 ms and 37.4 ms used gives a wait of 63
                // ms; 130 ms used gives 1 ms.
                double msDopoLettura = (double)(Stopwatch.GetTimestamp() - inizioTick) * 1000.0 / Stopwatch.Frequency;
                double occupato = msDopoLettura - msProssima;
                int attesaMs = (int)Math.Max(1, Math.Round(intervalloMs - occupato));
                double msAttuale = (double)(Stopwatch.GetTimestamp() - inizioTick) * 1000.0 / Stopwatch.Frequency;
                // Before the trigger the wait is shortened so the next iteration starts near the
                // limit. E.g. limit 10000 ms, now 9950 ms and a wait of 63 ms becomes ceil(50) =
                // 50 ms.
                if (msAttuale + attesaMs > limiteMs && !triggerScattato)
                {
                    attesaMs = (int)Math.Max(1, Math.Ceiling(limiteMs - msAttuale));
                }

                // Cancellation during the delay throws OperationCanceledException, which is
                // rethrown below so the caller sees a cancellation and not a Failure.
                await Task.Delay(attesaMs, ct);
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Any other error, from connecting or reading, ends the call without writing an
            // artifact.
            return ToolResult.Failure($"Errore durante il campionamento PLC: {ex.Message}");
        }

        // If the trigger never fired, only the scans still in the ring buffer are saved, which is
        // at most the last preTrigger scans of the window.
        if (triggerAttivo && !triggerScattato)
        {
            while (scatolaNera.Count > 0)
            {
                registrati.Add(scatolaNera.Dequeue());
            }
        }

        // This happens when the loop ends before its first read, for example when the elapsed time
        // is already past the limit.
        if (registrati.Count == 0)
        {
            return ToolResult.Failure("Nessun campione acquisito nella finestra richiesta.");
        }

        // Gaps between consecutive saved scans are sorted so that the minimum, median and maximum
        // can be read by position.
        var deltaMisurati = new List<double>();
        for (int i = 1; i < registrati.Count; i++)
        {
            deltaMisurati.Add(Math.Round(registrati[i].OffsetMs - registrati[i - 1].OffsetMs, 2));
        }
        deltaMisurati.Sort();
        // With a single scan there are no gaps, and the requested interval is reported as min,
        // median and max.
        double minMs = deltaMisurati.Count > 0 ? deltaMisurati[0] : intervalloMs;
        double maxMs = deltaMisurati.Count > 0 ? deltaMisurati[^1] : intervalloMs;
        // The median is the element at Count/2, the upper middle for an even count. E.g. gaps [98,
        // 100, 103, 140] give 103.
        double medianaMs = deltaMisurati.Count > 0 ? deltaMisurati[deltaMisurati.Count / 2] : intervalloMs;
        // Twice the slowest measured gap, rounded to 0.1 ms, e.g. a maximum of 140.37 ms gives
        // 280.7 ms.
        double transitorioMinimoGarantito = Math.Round(maxMs * 2.0, 1);

        // Transitions are collected pair by pair of consecutive scans and, within one scan, in
        // voci order. Changes seen in the same scan are therefore ordered by channel position, not
        // by when they happened. ordine is 1-based.
        var eventiRilevati = new List<object>();
        object? primoEvento = null;
        for (int r = 1; r < registrati.Count; r++)
        {
            ScansioneAcquisita precedente = registrati[r - 1];
            ScansioneAcquisita attuale = registrati[r];
            for (int c = 0; c < canali.Count; c++)
            {
                PlcSample p1 = precedente.Campioni[c];
                PlcSample p2 = attuale.Campioni[c];
                // The pair is skipped if either sample is not Good, so a change that spans a bad
                // read, as in A then bad then B, is not reported.
                if (p1.Quality != SampleQuality.Good || p2.Quality != SampleQuality.Good)
                {
                    continue;
                }

                // Values are compared as invariant text, the same form that is written to the
                // trace.
                string prima = FormattaValore(p1.Value);
                string dopo = FormattaValore(p2.Value);
                if (string.Equals(prima, dopo, StringComparison.Ordinal))
                {
                    continue;
                }

                // Null when no trigger fired; negative for changes found in the pre-trigger scans.
                double? tempoRelativo = triggerTempoRelativoMs.HasValue ? Math.Round(attuale.OffsetMs - triggerTempoRelativoMs.Value, 2) : null;
                var evento = new
                {
                    ordine = eventiRilevati.Count + 1,
                    indirizzo = canali[c].Indirizzo,
                    etichetta = canali[c].Etichetta,
                    tipo = canali[c].Tipo.ToString(),
                    da = prima,
                    a = dopo,
                    offsetMs = attuale.OffsetMs,
                    deltaDalTriggerMs = tempoRelativo,
                    istante = attuale.Istante
                };
                eventiRilevati.Add(evento);
                // The first event in the collection order above, or null when nothing changed.
                primoEvento ??= evento;
            }
        }

        // valori and qualitaBuona run parallel to istantiMs. minimo and massimo use only Good
        // numeric values, with booleans as 0 and 1, and are null when there are none.
        var tracceCanali = canali.Select((canale, idxCanale) =>
        {
            string[] stringheValori = registrati.Select(r => FormattaValore(r.Campioni[idxCanale].Value)).ToArray();
            int[] qualita = registrati.Select(r => r.Campioni[idxCanale].Quality == SampleQuality.Good ? 1 : 0).ToArray();
            double[] numeri = registrati.Select(r => ProvalaNumerica(r.Campioni[idxCanale])).Where(d => d.HasValue).Select(d => d!.Value).ToArray();
            return new
            {
                indirizzo = canale.Indirizzo,
                etichetta = canale.Etichetta,
                tipo = canale.Tipo.ToString(),
                digitale = canale.Tipo == PlcDataType.Bool,
                minimo = numeri.Length == 0 ? (double?)null : numeri.Min(),
                massimo = numeri.Length == 0 ? (double?)null : numeri.Max(),
                campioniBuoni = qualita.Sum(),
                valori = stringheValori,
                qualitaBuona = qualita
            };
        }).ToArray();

        // With no nome_artefatto the base name is trigger- plus the trigger address, or finestra-
        // plus the first channel address, before SlugFile is applied.
        string nome = RisolutoreTagPlc.SlugFile(
            Args.StrOrNull(a, "nome_artefatto") ?? (triggerAttivo ? $"trigger-{triggerInd}" : $"finestra-{canali[0].Indirizzo}"),
            "campionamento-plc");
        string rel = $"campionamenti/{nome}.campionamento-plc.json";
        // Because File.WriteAllTextAsync replaces an existing file, a second run with the same
        // name overwrites the earlier trace.
        string completo = ctx.Project.Workspace.ResolveInside("artefatti", rel);
        Directory.CreateDirectory(Path.GetDirectoryName(completo)!);

        DateTimeOffset fineUtc = _clock.Now;
        // In the trigger block, indiceCampione is the trigger scan's position in registrati, which
        // equals the number of buffered scans flushed before it.
        var doc = new
        {
            formatoZalvoro = "campionamento-plc/v1",
            progetto = ctx.Project.Name,
            protocollo = conf.Protocollo,
            destinazione = conf.Bersaglio().Bersaglio.Describe(),
            inizio = inizioUtc,
            fine = fineUtc,
            tempi = new
            {
                campioniRegistrati = registrati.Count,
                intervalloRichiestoMs = intervalloMs,
                intervalloMinMs = minMs,
                intervalloMedianoMs = medianaMs,
                intervalloMaxMs = maxMs,
                limiteImpulsiBreviMs = transitorioMinimoGarantito,
                durataCopertaMs = registrati.Count > 1 ? Math.Round(registrati[^1].OffsetMs - registrati[0].OffsetMs, 2) : 0.0
            },
            trigger = new
            {
                configurato = triggerAttivo,
                indirizzo = triggerAttivo ? triggerInd : null,
                condizione = triggerAttivo ? condizioneTrigger : null,
                valoreSoglia = soglia,
                scattato = triggerScattato,
                offsetMs = triggerTempoRelativoMs,
                indiceCampione = triggerIndiceGiro == null ? (int?)null : registrati.FindIndex(r => r.IndiceGiro == triggerIndiceGiro.Value),
                dettaglio = motivoTrigger
            },
            istantiMs = registrati.Select(r => r.OffsetMs).ToArray(),
            canali = tracceCanali,
            primoEventoOsservato = primoEvento,
            cronologiaTransizioni = eventiRilevati,
            troncato = limiteRaggiunto,
            limiti = $"Campionamento esterno da PC in sola lettura ({conf.Protocollo}): intervallo misurato {minMs:0.#}..{maxMs:0.#} ms (mediana {medianaMs:0.#} ms). " +
                     $"Transitori di durata inferiore a ~{transitorioMinimoGarantito:0.#} ms o interni a un singolo ciclo scansione PLC non sono garantiti visibili." +
                     (limiteRaggiunto ? $" Acquisizione arrestata al tetto di {MaxCampioniTotali} scansioni." : "")
        };
        // The options are copied from JsonOpts.Default so that indentation is added without
        // changing the shared instance.
        string json = JsonSerializer.Serialize(doc, new JsonSerializerOptions(JsonOpts.Default) { WriteIndented = true });
        await File.WriteAllTextAsync(completo, json, ct);

        // An artifact whose scans contain no Good sample at all is recorded with stage Fallito.
        bool almenoUnaBuona = registrati.Any(r => r.Campioni.Any(s => s.Quality == SampleQuality.Good));
        // The hash and the size are taken from the file just written.
        var artefatto = new Artifact(
            Guid.NewGuid().ToString("n"),
            ctx.Project.ProjectId,
            ctx.TaskId,
            rel,
            "json",
            Fingerprint.Sha256File(completo),
            new FileInfo(completo).Length,
            almenoUnaBuona ? WorkStage.FieldVerified : WorkStage.Unknown,
            $"Scatola Nera PLC ({canali.Count} canali, {registrati.Count} campioni, med. {medianaMs:0.#} ms" +
            (triggerAttivo ? (triggerScattato ? ", trigger SCATTATO" : ", trigger non scattato") : "") + ")",
            fineUtc);

        TimeSpan validita = TimeSpan.FromSeconds(conf.FreschezzaSecondi);
        // Provenance comes from the last scan's first Good sample, or from its first sample when
        // none is Good, valid for FreschezzaSecondi seconds.
        Provenance provenance = registrati[^1].Campioni.FirstOrDefault(s => s.Quality == SampleQuality.Good)?.ToProvenance(validita)
            ?? registrati[^1].Campioni[0].ToProvenance(validita);

        // Only the first 30 transitions are returned here; the full list is in the file, and
        // transizioniOsservate gives the total.
        return ToolResult.Success(new
        {
            artefatto = $"artefatti/{rel}",
            artifactId = artefatto.ArtifactId,
            protocollo = conf.Protocollo,
            destinazione = doc.destinazione,
            tempi = doc.tempi,
            trigger = doc.trigger,
            primoEventoOsservato = doc.primoEventoOsservato,
            transizioniOsservate = eventiRilevati.Count,
            cronologiaTransizioni = eventiRilevati.Take(30).ToArray(),
            nota = doc.limiti
        }, provenance, new[] { artefatto });
    }

    private sealed record CanaleConfig(string Indirizzo, PlcDataType Tipo, string Etichetta);

    /// <summary>
    /// One loop iteration: its 1-based index, the Stopwatch offset from the start, the wall-clock
    /// time and the samples in voci order.
    /// </summary>
    private sealed record ScansioneAcquisita(int IndiceGiro, double OffsetMs, DateTimeOffset Istante, IReadOnlyList<PlcSample> Campioni);

    /// <summary>
    /// Returns true when the current trigger sample meets the condition and sets dettaglio to a
    /// readable reason. A current sample that is not Good never fires. Edge and change conditions
    /// also need a Good previous sample, so they cannot fire on the first read. E.g. for
    /// fronte_salita a previous 0 and a current 1 read as false and true and fire; values ComeBool
    /// cannot read give null and do not fire.
    /// </summary>
    private static bool ValutaTrigger(PlcSample? prec, PlcSample attuale, string condizione, string? soglia, out string? dettaglio)
    {
        dettaglio = null;
        if (attuale.Quality != SampleQuality.Good)
        {
            return false;
        }

        switch (condizione)
        {
            case "fronte_salita":
                if (prec is null || prec.Quality != SampleQuality.Good)
                {
                    return false;
                }
                bool? bPrec = ComeBool(prec.Value), bAtt = ComeBool(attuale.Value);
                if (bPrec == false && bAtt == true)
                {
                    dettaglio = $"Fronte di salita FALSE -> TRUE su {attuale.Address}";
                    return true;
                }
                return false;

            case "fronte_discesa":
                if (prec is null || prec.Quality != SampleQuality.Good)
                {
                    return false;
                }
                bool? bPrecD = ComeBool(prec.Value), bAttD = ComeBool(attuale.Value);
                if (bPrecD == true && bAttD == false)
                {
                    dettaglio = $"Fronte di discesa TRUE -> FALSE su {attuale.Address}";
                    return true;
                }
                return false;

            case "cambiamento":
                if (prec is null || prec.Quality != SampleQuality.Good)
                {
                    return false;
                }
                string valPrec = FormattaValore(prec.Value), valAtt = FormattaValore(attuale.Value);
                if (!string.Equals(valPrec, valAtt, StringComparison.Ordinal))
                {
                    dettaglio = $"Cambiamento {valPrec} -> {valAtt} su {attuale.Address}";
                    return true;
                }
                return false;

            case "uguale":
            case "diverso":
                // Equal means matching text ignoring case after the 1/0 normalization, or
                // invariant numbers within 1e-9. E.g. 120.5 against "120.50" is equal numerically,
                // and true against "1" is equal as text. diverso needs no previous sample, so it
                // fires on the first scan that does not match.
                string valAttuale = FormattaValore(attuale.Value);
                string sogliaTesto = NormalizzaSogliaTesto(soglia ?? "");
                bool uguale = string.Equals(valAttuale, sogliaTesto, StringComparison.OrdinalIgnoreCase)
                              || (double.TryParse(valAttuale, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double da) &&
                                  double.TryParse(sogliaTesto, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double ds) &&
                                  Math.Abs(da - ds) < 1e-9);
                bool scatta = condizione == "uguale" ? uguale : !uguale;
                if (scatta)
                {
                    dettaglio = $"{attuale.Address} = {valAttuale} ({condizione} a {sogliaTesto})";
                }
                return scatta;

            case "minore":
            case "maggiore":
                // Booleans count as 0 and 1 through ProvalaNumerica, and a threshold that does not
                // parse as an invariant number never fires. E.g. maggiore with "120.5" fires when
                // the value is 121.
                double? numAttuale = ProvalaNumerica(attuale);
                if (numAttuale is null || !double.TryParse(soglia, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double dSoglia))
                {
                    return false;
                }
                bool scattaNum = condizione == "maggiore" ? numAttuale.Value > dSoglia : numAttuale.Value < dSoglia;
                if (scattaNum)
                {
                    dettaglio = $"{attuale.Address} = {numAttuale.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)} ({condizione} di {soglia})";
                }
                return scattaNum;

            default:
                return false;
        }
    }

    /// <summary>Porta le soglie "1"/"0" a "true"/"false", coerenti con il testo prodotto da
    /// <see cref="FormattaValore"/> per i valori booleani.</summary>
    private static string NormalizzaSogliaTesto(string s)
    {
        // The text is trimmed first, so " 1 " also becomes "true".
        string g = s.Trim();
        if (g == "1") return "true";
        if (g == "0") return "false";
        return g;
    }

    /// <summary>
    /// Strings "true"/"false" in any case and "1"/"0" map directly; other convertible values are
    /// true when non-zero, e.g. 2 gives true.
    /// </summary>
    private static bool? ComeBool(object? v) => v switch
    {
        bool b => b,
        string s when bool.TryParse(s, out bool br) => br,
        string s when s == "1" => true,
        string s when s == "0" => false,
        IConvertible conv => Convert.ToDouble(conv, System.Globalization.CultureInfo.InvariantCulture) != 0,
        _ => null
    };

    /// <summary>
    /// Returns null for a sample that is not Good or has a null value, 1 or 0 for booleans, and
    /// null when the invariant conversion throws, e.g. for a non-numeric string.
    /// </summary>
    private static double? ProvalaNumerica(PlcSample s)
    {
        if (s.Quality != SampleQuality.Good || s.Value is null)
        {
            return null;
        }
        if (s.Value is bool b)
        {
            return b ? 1.0 : 0.0;
        }
        if (s.Value is IConvertible conv)
        {
            try
            {
                return Convert.ToDouble(conv, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch
            {
                return null;
            }
        }
        return null;
    }

    /// <summary>
    /// Invariant culture makes 120.5 always format as "120.5". The same text is used for trigger
    /// changes, transitions and saved values, so comparisons match what the file shows.
    /// </summary>
    private static string FormattaValore(object? v) => v switch
    {
        null => "null",
        bool b => b ? "true" : "false",
        IFormattable f => f.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
        _ => v.ToString() ?? ""
    };
}
