/*
 * Records chosen controller channels for one project on a background task and keeps per-channel
 * statistics plus a bounded preview for status queries. Each sampling cycle goes through
 * AggiornaStatEAppendiRiga, which updates the shared counters, statistics and preview under one
 * lock and then appends one CSV row. StatoSnapshot reads the same state under that lock, so it
 * sees a consistent picture while the sampling task writes. Avvia must run before FermaAsync has
 * anything to wait on, and Dispose on the session stops polling and then the active logger.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using Zalvoro.V2.Core;
using Zalvoro.V2.Drivers;

namespace Zalvoro.V2.Tools;

/// <summary>
/// Gestore MON / LOG su PLC per progetto: monitor real-time e logger con modalità a tempo o con trigger.
/// </summary>
public sealed partial class GestoreMonitorLoggerPlc : IBancoMonitorControlloPlc, IBancoMonitorLetturaPlc, IDisposable
{
    // ── Sessione per progetto ────────────────────────────────────────────────

    private sealed partial class SessioneProgetto : IDisposable
    {
        public void Dispose()
        {
            // The flag is set before any stopping work, so a second Dispose returns at once
            // instead of stopping the logger twice.
            if (_disposed)
                return;

            _disposed = true;
            FermaPolling();
            // The logger reference is taken and cleared before stopping it, so the session no
            // longer holds it even if stopping throws; any exception is swallowed and Dispose
            // blocks until FermaAsync returns.
            LoggerContinuo? logger = _loggerAttivo;
            _loggerAttivo = null;
            if (logger is not null)
            {
                try { logger.FermaAsync("Chiusura servizio Zalvoro.").GetAwaiter().GetResult(); } catch { /* best-effort */ }
            }
        }

        // ── Statistiche per canale ───────────────────────────────────────────

        private sealed class StatCanaleLogger
        {
            public StatCanaleLogger(RigaWatchPlc riga, PlcDataType tipo)
            {
                Riga = riga;
                Tipo = tipo;
                // The preview list is halved each time it reaches 400 entries, so it never
                // outgrows this initial capacity.
                CampioniAnteprima = new List<string>(420);
            }

            public RigaWatchPlc Riga { get; }
            public PlcDataType Tipo { get; }
            /// <summary>
            /// Min, Max, Somma and ConteggioNumerico change only for Good samples that yield a
            /// number; Min and Max stay null until the first such sample.
            /// </summary>
            public double? Min;
            public double? Max;
            public double Somma;
            public long ConteggioNumerico;
            public long CampioniBuoni;
            public long Variazioni;
            public string? UltimoTesto;
            public readonly List<string> CampioniAnteprima;
        }

        // ── Logger continuo ──────────────────────────────────────────────────
        // Acquisizione indipendente dal polling dell'UI: thread dedicato, varianti di campionamento,
        // scrittura CSV in crescita + anteprima a dimensione fissa + statistiche per canale.

        private sealed partial class LoggerContinuo
        {
            private readonly SessioneProgetto _sessione;
            private readonly Project _project;
            private readonly string _bersaglio;
            private readonly List<StatCanaleLogger> _canali;
            private readonly int _intervalloMs;
            private readonly double _durataSec;
            private readonly string _nomeSessione;
            private readonly string _triggerIndirizzo;
            private readonly string _triggerCondizione;
            private readonly string _triggerValore;
            private readonly int _preTriggerMax;
            private readonly string _taskId;

            /// <summary>
            /// _statoLock guards every counter and list below that the sampling task writes and
            /// StatoSnapshot or CampioniRegistrati read.
            /// </summary>
            private readonly CancellationTokenSource _cts = new();
            private Task? _task;
            private readonly object _statoLock = new();
            private DateTimeOffset _inizio;
            private bool _inCorso;
            private bool _completato;
            private bool _triggerScattato;
            private double? _triggerOffsetMs;
            private string? _triggerDettaglio;
            private int _campioniRegistrati;
            private long _byteScritti;
            private double _ultimoOffsetMs;
            private string? _errore;
            private readonly Stopwatch _sw = new();
            private readonly List<double> _istantiAnteprimaMs = new(420);
            private readonly List<double> _deltaCicliMs = new();
            /// <summary>
            /// One preview point is kept every _passoSottocampionamento samples; the step doubles
            /// each time the preview is thinned.
            /// </summary>
            private int _passoSottocampionamento = 1;

            public LoggerContinuo(
                SessioneProgetto sessione,
                Project project,
                string bersaglio,
                IReadOnlyList<RigaWatchPlc> canali,
                int intervalloMs,
                double durataSec,
                string nomeSessione,
                string triggerIndirizzo,
                string triggerCondizione,
                string triggerValore,
                int preTriggerCampioni,
                string taskId)
            {
                _sessione = sessione;
                _project = project;
                _bersaglio = bersaglio;
                _intervalloMs = intervalloMs;
                _durataSec = durataSec;
                _nomeSessione = nomeSessione;
                _triggerIndirizzo = triggerIndirizzo;
                _triggerCondizione = triggerCondizione;
                _triggerValore = triggerValore;
                _preTriggerMax = preTriggerCampioni;
                _taskId = taskId;
                // Channel order here matches the order of samples passed to
                // AggiornaStatEAppendiRiga, which pairs them by index; an unrecognised type
                // falls back to the default PlcDataType.
                _canali = canali.Select(r => new StatCanaleLogger(r, IndirizziPlc.Tipo(r.Tipo) ?? default)).ToList();

                // The CSV and JSON names share the timestamp prefix and slug, so for example
                // "Prova 1" started at 14:05:09 gives registrazioni/yyyyMMdd-140509-prova-1.csv
                // and its matching .registrazione-plc.json.
                string prefisso = sessione._padre.clock.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
                string slug = SlugSicuro(nomeSessione);
                NomeFileCsv = $"{prefisso}-{slug}.csv";
                PercorsoRelativoCsv = $"registrazioni/{NomeFileCsv}";
                PercorsoRelativoJson = $"registrazioni/{prefisso}-{slug}.registrazione-plc.json";
            }

            public string NomeFileCsv { get; }
            public string PercorsoRelativoCsv { get; }
            public string PercorsoRelativoJson { get; }
            public int CampioniRegistrati { get { lock (_statoLock) return _campioniRegistrati; } }

            public void Avvia()
            {
                // The start time, the running flag and the stopwatch are set before the task
                // starts, so the sampling loop and StatoSnapshot see a running logger from its
                // first cycle.
                _inizio = _sessione._padre.clock.Now;
                _inCorso = true;
                _sw.Start();
                _task = Task.Run(RegistraAsync);
            }

            public async Task FermaAsync(string motivo)
            {
                // Cancellation is only requested; the wait below is capped at five seconds and any
                // timeout or fault is swallowed, so returning does not prove the task has ended.
                try { _cts.Cancel(); } catch { /* best-effort */ }
                if (_task is not null)
                {
                    try { await _task.WaitAsync(TimeSpan.FromSeconds(5)); } catch { /* tollerante */ }
                }
            }

            public static object StatoInattivo()
            {
                return new
                {
                    attivo = false,
                    inAttesaTrigger = false,
                    triggerConfigurato = false,
                    triggerScattato = false,
                    triggerDettaglio = (string?)null,
                    nomeSessione = (string?)null,
                    percorsoRelativoCsv = (string?)null,
                    campioniRegistrati = 0,
                    byteCsv = 0L,
                    durataMs = 0d,
                    intervalloRichiestoMs = 200,
                    intervalloMedianoMs = 0d,
                    intervalloMaxMs = 0d,
                    errore = (string?)null,
                    canali = Array.Empty<object>()
                };
            }

            public object StatoSnapshot()
            {
                lock (_statoLock)
                {
                    // A trigger counts as configured only when its address is non-empty; until it
                    // fires while running, the snapshot reports waiting for the trigger.
                    bool haTrigger = _triggerIndirizzo.Length > 0;
                    // With no measured cycle gaps yet, median and maximum report the requested
                    // interval.
                    double mediana = _deltaCicliMs.Count > 0 ? Mediana(_deltaCicliMs) : (double)_intervalloMs;
                    double massimo = _deltaCicliMs.Count > 0 ? _deltaCicliMs.Max() : (double)_intervalloMs;
                    bool inAttesa = _inCorso && haTrigger && !_triggerScattato;

                    return new
                    {
                        attivo = _inCorso,
                        completato = _completato,
                        inAttesaTrigger = inAttesa,
                        triggerConfigurato = haTrigger,
                        triggerIndirizzo = haTrigger ? _triggerIndirizzo : null,
                        triggerCondizione = haTrigger ? _triggerCondizione : null,
                        triggerScattato = _triggerScattato,
                        triggerOffsetMs = _triggerOffsetMs,
                        triggerDettaglio = _triggerDettaglio,
                        nomeSessione = _nomeSessione,
                        percorsoRelativoCsv = PercorsoRelativoCsv,
                        percorsoRelativoJson = PercorsoRelativoJson,
                        campioniRegistrati = _campioniRegistrati,
                        byteCsv = _byteScritti,
                        durataMs = Math.Round(_inCorso
                            ? _sw.Elapsed.TotalMilliseconds
                            : _ultimoOffsetMs, 0),
                        durataRichiestaSecondi = _durataSec,
                        intervalloRichiestoMs = _intervalloMs,
                        intervalloMedianoMs = Math.Round(mediana, 1),
                        intervalloMaxMs = Math.Round(massimo, 1),
                        errore = _errore,
                        canali = _canali.Select(c => new
                        {
                            simbolo = c.Riga.Simbolo,
                            indirizzo = c.Riga.Indirizzo,
                            tipo = c.Tipo.ToString(),
                            min = c.Min,
                            max = c.Max,
                            media = c.ConteggioNumerico > 0 ? (double?)Math.Round(c.Somma / c.ConteggioNumerico, 4) : (double?)null,
                            campioniBuoni = c.CampioniBuoni,
                            variazioni = c.Variazioni
                        }).ToArray()
                    };
                }
            }

            private static double Mediana(List<double> valori)
            {
                // Callers pass a non-empty list; for an even count the upper middle value is
                // returned, e.g. [3,1,2,4] sorts to [1,2,3,4] and index 4/2=2 gives 3.
                var ordine = valori.OrderBy(x => x).ToList();
                int n = ordine.Count;
                return ordine[n / 2];
            }

            // ── CSV con quoting minimo ────────────────────────────────────────

            private static string CsvQuota(string? s)
            {
                if (string.IsNullOrEmpty(s))
                    return "";

                // A field is wrapped in quotes only if it holds a comma, quote or line break, with
                // inner quotes doubled, so a"b becomes "a""b"; null and empty give an empty field.
                if (s.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0)
                    return s;

                return "\"" + s.Replace("\"", "\"\"") + "\"";
            }

            private static string SlugSicuro(string? raw)
            {
                // Lower-cases and trims, then turns each run of other characters into one dash; "
                // Prova 1! " becomes "prova-1-" and then "prova-1" after the dash trim.
                string pulito = System.Text.RegularExpressions.Regex.Replace(
                    (raw ?? "logger").Trim().ToLowerInvariant(),
                    @"[^a-z0-9\-_]+", "-")
                    .Trim('-');
                // An empty result falls back to "logger", and the slug is cut to 40 characters.
                return pulito.Length == 0 ? "logger" : pulito.Substring(0, Math.Min(40, pulito.Length));
            }

            private void AggiornaStatEAppendiRiga(double offMs, DateTimeOffset ist,
                IReadOnlyList<PlcSample> campioni, string notaTrig, ref double? offsetPrecedente, TextWriter writer)
            {
                int nCSV;
                // The counter, statistics and preview are updated in one locked block, and the row
                // number is copied into nCSV so the CSV line can be built outside the lock.
                lock (_statoLock)
                {
                    _campioniRegistrati++;
                    nCSV = _campioniRegistrati;
                    _ultimoOffsetMs = offMs;

                    // The caller keeps the previous offset through the ref parameter; the first
                    // sample has none, so it adds no gap. At most 10,000 gaps are stored.
                    if (offsetPrecedente is not null)
                    {
                        double delta = Math.Round(offMs - offsetPrecedente.Value, 2);
                        if (_deltaCicliMs.Count < 10_000)
                            _deltaCicliMs.Add(delta);
                    }

                    offsetPrecedente = offMs;

                    for (int idx = 0; idx < _canali.Count && idx < campioni.Count; ++idx)
                    {
                        var ch = _canali[idx];
                        var s = campioni[idx];
                        // Only Good samples feed statistics. A change is counted when a Good
                        // value's formatted text differs ordinally from the previous Good value's
                        // text, so the first one never counts.
                        if (s.Quality != SampleQuality.Good)
                            continue;

                        ch.CampioniBuoni++;
                        string testo = FormattaValore(s.Value);
                        if (ch.UltimoTesto is not null && !string.Equals(ch.UltimoTesto, testo, StringComparison.Ordinal))
                            ch.Variazioni++;
                        ch.UltimoTesto = testo;

                        double? num = ProvaNumero(s.Value, "Good");
                        if (num is not null)
                        {
                            ch.Min = ch.Min is null ? num : Math.Min(ch.Min.Value, num.Value);
                            ch.Max = ch.Max is null ? num : Math.Max(ch.Max.Value, num.Value);
                            ch.Somma += num.Value;
                            ch.ConteggioNumerico++;
                        }
                    }

                    // Rows 1, 1+step, 1+2·step and so on enter the preview, and each channel gets
                    // its value whatever its quality, keeping every channel list parallel to the
                    // timestamp list.
                    if ((nCSV - 1) % _passoSottocampionamento == 0)
                    {
                        _istantiAnteprimaMs.Add(offMs);
                        for (int idx = 0; idx < _canali.Count && idx < campioni.Count; ++idx)
                            _canali[idx].CampioniAnteprima.Add(FormattaValore(campioni[idx].Value));

                        // At 400 points every odd index is dropped, walking backwards so the
                        // indices still to visit stay valid, leaving 200; the step doubles. With
                        // step 1, rows 1 to 400 leave rows 1, 3, …, 399, and row 401 is the next
                        // kept, since (401−1)%2 is 0.
                        if (_istantiAnteprimaMs.Count >= 400)
                        {
                            for (int k = _istantiAnteprimaMs.Count - 1; k >= 0; k--)
                            {
                                if (k % 2 == 1)
                                {
                                    _istantiAnteprimaMs.RemoveAt(k);
                                    foreach (var ch in _canali)
                                        ch.CampioniAnteprima.RemoveAt(k);
                                }
                            }

                            _passoSottocampionamento *= 2;
                        }
                    }
                }

                // The row holds the sample number, the round-trip ISO 8601 timestamp, the offset
                // with at most two decimals, the quoted trigger note, then a value and quality
                // pair per channel; values that are not Good are written as empty fields.
                var sb = new StringBuilder(128);
                sb.Append((nCSV).ToString(CultureInfo.InvariantCulture)).Append(',');
                sb.Append(ist.ToString("O", CultureInfo.InvariantCulture)).Append(',');
                sb.Append(offMs.ToString("0.##", CultureInfo.InvariantCulture)).Append(',');
                sb.Append(CsvQuota(notaTrig));
                for (int i = 0; i < _canali.Count && i < campioni.Count; ++i)
                {
                    var s = campioni[i];
                    string vt = s.Quality == SampleQuality.Good ? FormattaValore(s.Value) : "";
                    sb.Append(',');
                    sb.Append(CsvQuota(vt));
                    sb.Append(',');
                    sb.Append(s.Quality.ToString());
                }

                writer.WriteLine(sb.ToString());
            }
        }
    }
}
