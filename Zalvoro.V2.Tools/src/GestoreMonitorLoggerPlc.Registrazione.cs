/*
 * Runs one recording session from start to finish. It reads every channel each cycle through the
 * owning session and passes each row to RigaCampioneLogger, which also gets the previous offset by
 * reference. While a trigger is awaited, samples wait in a bounded queue and are written only once
 * the trigger decides their label. Progress, the trigger result and errors are written under
 * _statoLock, which other members share. At the end this instance clears itself as the session's
 * active logger, builds a summary snapshot under the same lock, then writes the summary and
 * registers both files as artifacts.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.Win32;
using Zalvoro.V2.Core;
using Zalvoro.V2.Documenti;
using Zalvoro.V2.Drivers;
using Zalvoro.V2.Sorgenti;
using Zalvoro.V2.Tools;

namespace Zalvoro.V2.Tools;

public sealed partial class GestoreMonitorLoggerPlc : IBancoMonitorControlloPlc, IBancoMonitorLetturaPlc, IDisposable
{
    private sealed partial class SessioneProgetto : IDisposable
    {
        private sealed partial class LoggerContinuo
        {
            public async Task RegistraAsync()
            {
                string percorsoCsvAssoluto = _project.Workspace.ResolveInside("artefatti", PercorsoRelativoCsv);
                string percorsoJsonAssoluto = _project.Workspace.ResolveInside("artefatti", PercorsoRelativoJson);
                // Only the CSV's folder is created here; the JSON write later expects its own
                // folder to exist.
                Directory.CreateDirectory(Path.GetDirectoryName(percorsoCsvAssoluto)!);
                // The schema keeps the order of _canali, and the loop indexes the returned samples
                // by that same position (ss[idxTrg]).
                List<(string ind, PlcDataType tipo)> canaliSchema =
                    _canali.Select(c => (c.Riga.Indirizzo, c.Tipo)).ToList();
                bool conTrigger = _triggerIndirizzo.Length > 0;
                // The trigger address is matched ignoring case; if it names no recorded channel,
                // idxTrg is -1 and the loop records every sample as if no trigger were configured.
                int idxTrg = conTrigger
                    ? _canali.FindIndex(c => c.Riga.Indirizzo.Equals(_triggerIndirizzo, StringComparison.OrdinalIgnoreCase))
                    : -1;
                // The trimming below keeps at most _preTriggerMax entries. For example, with
                // _preTriggerMax = 3 and five cycles without a trigger, the queue holds cycles 3,
                // 4 and 5.
                var buffer = new Queue<(double off, DateTimeOffset ora, IReadOnlyList<PlcSample> ss)>(_preTriggerMax + 2);
                // Stays null until the first cycle that waits for the trigger, so
                // ValutaTriggerLogger first sees no previous sample.
                PlcSample? precedenteTrg = null;
                double? offPrec = null;
                // FileShare.Read lets other readers open the CSV while it is still being written.
                await using (var fs = new FileStream(percorsoCsvAssoluto, FileMode.Create, FileAccess.Write, FileShare.Read))
                {
                    // The UTF-8 encoding is written without a byte-order mark.
                    await using (var writer = new StreamWriter(fs, new UTF8Encoding(false)))
                    {
                        var head = new StringBuilder("Campione,TimestampIso,OffsetMs,EventoTrigger");
                        foreach (StatCanaleLogger c in _canali)
                        {
                            // Uses the address alone when the symbol equals it (ignoring case),
                            // otherwise "Symbol [Address]". For example, symbol Motore with
                            // address DB1.DBX0.0 gives "Motore [DB1.DBX0.0]". Each channel gets a
                            // value column followed by a quality column.
                            string etich = c.Riga.Simbolo.Equals(c.Riga.Indirizzo, StringComparison.OrdinalIgnoreCase)
                                ? c.Riga.Indirizzo
                                : c.Riga.Simbolo + " [" + c.Riga.Indirizzo + "]";
                            head.Append(',').Append(CsvQuota(etich));
                            head.Append(',').Append(CsvQuota(etich + " Qualita"));
                        }
                        await writer.WriteLineAsync(head.ToString());
                        // The header is flushed at once, so the file holds it even if the first
                        // read fails.
                        await writer.FlushAsync();
                        try
                        {
                            // A duration of zero or less means no time limit. For example, 30
                            // seconds becomes 30000 ms.
                            double limiteMs = _durataSec > 0 ? _durataSec * 1000.0 : double.MaxValue;
                            int righeDaFlush = 0;
                            while (!_cts.IsCancellationRequested)
                            {
                                double tCiclo = _sw.Elapsed.TotalMilliseconds;
                                // Both limits are checked before the read, so a cycle that starts
                                // just under the limit still writes its row.
                                if (tCiclo > limiteMs || CampioniRegistrati >= MaxCampioniLogger) break;
                                IReadOnlyList<PlcSample> ss = await _sessione.LeggiPerLoggerAsync(_project, _bersaglio, canaliSchema, _cts.Token);
                                // The offset is taken after the read completes and is rounded to
                                // two decimals.
                                double off = Math.Round(_sw.Elapsed.TotalMilliseconds, 2);
                                DateTimeOffset ora = _sessione._padre.clock.Now;
                                if (!conTrigger || idxTrg < 0)
                                {
                                    AggiornaStatEAppendiRiga(off, ora, ss, "", ref offPrec, writer);
                                    righeDaFlush++;
                                }
                                else if (!_triggerScattato)
                                {
                                    PlcSample cur = ss[idxTrg];
                                    // Compares the previous and current trigger-channel samples;
                                    // desc receives the text used as this row's event label.
                                    if (ValutaTriggerLogger(precedenteTrg, cur, _triggerCondizione, _triggerValore, out string? desc))
                                    {
                                        lock (_statoLock)
                                        {
                                            _triggerScattato = true;
                                            _triggerOffsetMs = off;
                                            _triggerDettaglio = desc;
                                        }
                                        // Buffered rows are written in arrival order before the
                                        // triggering row, which keeps the CSV in time order.
                                        while (buffer.Count > 0)
                                        {
                                            (double o, DateTimeOffset t, IReadOnlyList<PlcSample> s) = buffer.Dequeue();
                                            AggiornaStatEAppendiRiga(o, t, s, "PRE_TRIGGER", ref offPrec, writer);
                                            righeDaFlush++;
                                        }
                                        AggiornaStatEAppendiRiga(off, ora, ss, desc ?? "TRIGGER", ref offPrec, writer);
                                        righeDaFlush++;
                                    }
                                    else
                                    {
                                        // The queue is trimmed before the new entry is added, so
                                        // its size never exceeds _preTriggerMax.
                                        while (buffer.Count >= _preTriggerMax)
                                            buffer.Dequeue();
                                        buffer.Enqueue((off, ora, ss));
                                    }
                                    // Updated only while waiting; once the trigger fires, the
                                    // previous sample is no longer used.
                                    precedenteTrg = cur;
                                }
                                else
                                {
                                    AggiornaStatEAppendiRiga(off, ora, ss, "", ref offPrec, writer);
                                    righeDaFlush++;
                                }
                                // Flushes every five written rows and only then refreshes
                                // _byteScritti, so that count tracks bytes already on disk. Cycles
                                // that only fill the queue add nothing to this counter.
                                if (righeDaFlush >= 5)
                                {
                                    await writer.FlushAsync();
                                    lock (_statoLock) _byteScritti = fs.Length;
                                    righeDaFlush = 0;
                                }
                                double delta = _sw.Elapsed.TotalMilliseconds - tCiclo;
                                // Sleeps for the interval minus the cycle's own time, but at least
                                // 5 ms. With a 100 ms interval, a 37.6 ms cycle sleeps 62 ms and a
                                // 120 ms cycle sleeps 5 ms. Cancellation interrupts the delay with
                                // OperationCanceledException.
                                await Task.Delay(Math.Max(5, (int)Math.Round(_intervalloMs - delta)), _cts.Token);
                            }
                            // Runs only when the loop ends through its own checks. Rows are kept
                            // with their own label when the trigger never fired; a cancellation
                            // thrown during a read or a delay jumps to the catch and skips this
                            // block.
                            if (conTrigger && !_triggerScattato && buffer.Count > 0)
                            {
                                while (buffer.Count > 0)
                                {
                                    (double o, DateTimeOffset t, IReadOnlyList<PlcSample> s) = buffer.Dequeue();
                                    AggiornaStatEAppendiRiga(o, t, s, "BUFFER_SENZA_TRIGGER", ref offPrec, writer);
                                }
                            }
                        }
                        catch (OperationCanceledException) { }
                        catch (Exception ex)
                        {
                            // Any other failure is stored as a message. The writer is still
                            // flushed and closed below, so the rows already written stay in the
                            // file.
                            lock (_statoLock)
                                _errore = ex.Message;
                        }
                        // This runs after normal exit, cancellation and error alike, so the final
                        // byte count always reflects the closed-out data.
                        await writer.FlushAsync();
                        lock (_statoLock) _byteScritti = fs.Length;
                    }
                }

                _sw.Stop();
                DateTimeOffset fine = _sessione._padre.clock.Now;
                // A target that starts with the plcsim_adv: prefix counts as simulated, and its
                // destination text is whatever follows the prefix.
                bool simulato = _bersaglio.StartsWith("plcsim_adv:", StringComparison.OrdinalIgnoreCase);
                ConfigurazionePlc? cfg = _sessione._padre.configurazionePlc(_project.ProjectId);
                string tipoPlc = simulato ? "PLCSIM_ADV" : (cfg?.Protocollo ?? "PLC");
                string destinazione = simulato
                    ? "PLCSIM Advanced (" + _bersaglio.Substring("plcsim_adv:".Length) + ")"
                    : (cfg?.Bersaglio().Bersaglio?.Describe() ?? "PLC commessa");
                int campioni;
                object r;
                // Completion flags, sample count and summary are taken in one lock, so readers
                // never see a finished state with partial figures.
                lock (_statoLock)
                {
                    _inCorso = false;
                    _completato = true;
                    // The session's active logger is cleared only if it still points to this
                    // instance, so a newer logger is left in place.
                    if (ReferenceEquals(_sessione._loggerAttivo, this))
                        _sessione._loggerAttivo = null;
                    campioni = _campioniRegistrati;
                    // With no cycle deltas recorded, the minimum, median and maximum all fall back
                    // to the requested interval.
                    double deltaMin = _deltaCicliMs.Count > 0 ? _deltaCicliMs.Min() : _intervalloMs;
                    double deltaMed = _deltaCicliMs.Count > 0 ? Mediana(_deltaCicliMs) : _intervalloMs;
                    double deltaMax = _deltaCicliMs.Count > 0 ? _deltaCicliMs.Max() : _intervalloMs;
                    // The anonymous object captures values now; serialization happens later,
                    // outside the lock.
                    r = new
                    {
                        formatoZalvoro = "registrazione-plc/v1",
                        progetto = _project.Name,
                        nomeSessione = _nomeSessione,
                        protocollo = tipoPlc,
                        destinazione = destinazione,
                        simulato = simulato,
                        fileCsv = PercorsoRelativoCsv,
                        byteCsv = _byteScritti,
                        inizio = _inizio,
                        fine = fine,
                        tempi = new { campioniRegistrati = _campioniRegistrati, intervalloRichiestoMs = _intervalloMs, intervalloMinMs = deltaMin, intervalloMedianoMs = deltaMed, intervalloMaxMs = deltaMax, durataCopertaMs = Math.Round(_ultimoOffsetMs, 2) },
                        trigger = new { configurato = _triggerIndirizzo.Length > 0, indirizzo = _triggerIndirizzo.Length > 0 ? _triggerIndirizzo : null, condizione = _triggerIndirizzo.Length > 0 ? _triggerCondizione : null, valoreSoglia = _triggerValore, scattato = _triggerScattato, offsetMs = _triggerOffsetMs, dettaglio = _triggerDettaglio },
                        istantiAnteprimaMs = _istantiAnteprimaMs.ToArray(),
                        canali = _canali.Select(c => new
                        {
                            simbolo = c.Riga.Simbolo,
                            indirizzo = c.Riga.Indirizzo,
                            tipo = c.Tipo.ToString(),
                            digitale = c.Tipo == PlcDataType.Bool,
                            minimo = c.Min,
                            massimo = c.Max,
                            media = c.ConteggioNumerico > 0 ? Math.Round(c.Somma / c.ConteggioNumerico, 4) : (double?)null,
                            campioniBuoni = c.CampioniBuoni,
                            variazioni = c.Variazioni,
                            valoriAnteprima = c.CampioniAnteprima.ToArray()
                        }).ToArray()
                    };
                }
                // Failures while writing the summary or registering artifacts are swallowed. The
                // recording is already marked complete and the CSV stays on disk.
                try
                {
                    // Copies the shared default options and adds indentation without altering the
                    // shared instance.
                    string json = JsonSerializer.Serialize(r, new JsonSerializerOptions(JsonOpts.Default) { WriteIndented = true });
                    await File.WriteAllTextAsync(percorsoJsonAssoluto, json, new UTF8Encoding(false));
                    var salvaArt = _sessione._padre.salvaArtefatto;
                    // Artifacts are registered only when the callback is set, at least one sample
                    // was recorded and the CSV exists.
                    if (salvaArt != null && campioni > 0 && File.Exists(percorsoCsvAssoluto))
                    {
                        WorkStage st = simulato ? WorkStage.Simulated : WorkStage.FieldVerified;
                        // Each artifact gets a fresh GUID in "n" format (32 hex digits, no
                        // hyphens), the file's SHA-256 and its current size, with the work stage
                        // chosen by the simulated flag.
                        salvaArt(new Artifact(Guid.NewGuid().ToString("n"), _project.ProjectId, _taskId, PercorsoRelativoCsv, "csv",
                            Fingerprint.Sha256File(percorsoCsvAssoluto), new FileInfo(percorsoCsvAssoluto).Length, st,
                            "Data Logger PLC CSV — " + _nomeSessione + " (" + _canali.Count + " canali, " + campioni + " campioni, " + destinazione + ")", fine));
                        salvaArt(new Artifact(Guid.NewGuid().ToString("n"), _project.ProjectId, _taskId, PercorsoRelativoJson, "json",
                            Fingerprint.Sha256File(percorsoJsonAssoluto), new FileInfo(percorsoJsonAssoluto).Length, st,
                            "Riepilogo Data Logger PLC — " + _nomeSessione + " (" + _canali.Count + " canali, " + campioni + " campioni)", fine));
                    }
                }
                catch
                {
                    /* riepilogo non critico */
                }
            }
        }
    }
}
