/*
 * Runs one polling cycle and one confirmed single write against the selected target. The target is
 * either a simulator instance, named after a "plcsim_adv:" prefix, or the project's configured
 * controller. The read cycle copies the active table's rows, the held values and the target under
 * _lock. Then, inside _ioGate, it rewrites every held value, reads the readable rows as one batch,
 * and publishes live samples, CPU status and a trend point back under _lock. The write path waits
 * on the same gate, so a write and a read cycle shown here never overlap on the target. The write
 * path then refreshes the live sample from the read-back and records an event.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Zalvoro.V2.Core;
using Zalvoro.V2.Documenti;
using Zalvoro.V2.Drivers;
using Zalvoro.V2.Sorgenti;

namespace Zalvoro.V2.Tools;

/// <summary>
/// Monitor e logger del PLC: la lettura ciclica del lotto di variabili della tabella attiva e la
/// scrittura con rilettura.
/// </summary>
public sealed partial class GestoreMonitorLoggerPlc : IBancoMonitorControlloPlc, IBancoMonitorLetturaPlc, IDisposable
{
    /// <summary>
    /// Thread-safety: i campi mutabili sono tenuti sotto lock(_lock); le operazioni di I/O non sono
    /// mai sotto lock ma vengono serializzate da _ioGate.
    /// </summary>
    private sealed partial class SessioneProgetto : IDisposable
    {
        /// <summary>
        /// When forzaStatoCpu is true, the CPU status is requested whatever its age.
        /// </summary>
        private async Task EseguiCicloLetturaAsync(Project project, bool forzaStatoCpu, CancellationToken ct)
        {
            List<RigaWatchPlc> righe;
            List<MantenimentoCiclico> mantenuti;
            string? bersaglio;
            bool scritturaAbilitata;
            bool chiediCpu;

            // Everything the I/O needs is copied here, so the slow I/O runs without holding _lock.
            // Table edits made during a cycle only take effect in the next one.
            lock (_lock)
            {
                var collezione = _collezione;
                // Picks the table whose id matches TabellaAttivaId, or else the first table. With
                // no collection or no tables, the row list is empty and only the CPU status may be
                // read.
                var tabella = collezione?.Tabelle.FirstOrDefault(t => t.Id == collezione.TabellaAttivaId)
                    ?? collezione?.Tabelle.FirstOrDefault();
                righe = tabella is null ? new List<RigaWatchPlc>() : tabella.Righe.ToList();
                scritturaAbilitata = _scritturaAbilitata;
                // Held values are rewritten only while writing is enabled; otherwise the list is
                // left empty.
                mantenuti = scritturaAbilitata ? _mantenuti.Values.ToList() : new List<MantenimentoCiclico>();
                bersaglio = _bersaglioSelezionato;
                // The CPU status is refreshed when it is forced, missing or stale. For example, a
                // last update 3 s ago exceeds 2.5 s, so it is requested again.
                chiediCpu = forzaStatoCpu
                    || _statoCpu is null
                    || _padre.clock.Now - _ultimoAggiornamentoCpu > TimeSpan.FromSeconds(2.5);
            }

            // The stopwatch starts before the gate wait, so the recorded duration includes any
            // time spent queued behind a write.
            var cronometro = Stopwatch.StartNew();
            await _ioGate.WaitAsync(ct);
            try
            {
                if (mantenuti.Count > 0 & scritturaAbilitata)
                {
                    foreach (var mantenuto in mantenuti)
                    {
                        // Each held value is written in its own try, so one failure does not skip
                        // the remaining held values or the read.
                        try
                        {
                            if (bersaglio!.StartsWith("plcsim_adv:", StringComparison.OrdinalIgnoreCase))
                            {
                                await ScriviSuPlcsimAsync(bersaglio.Substring("plcsim_adv:".Length).Trim(),
                                    mantenuto.Indirizzo, mantenuto.Tipo, mantenuto.Valore, ct);
                            }
                            else
                            {
                                var config = _padre.configurazionePlc(project.ProjectId);
                                if (config is not null)
                                {
                                    // A controller is opened and disposed for each held value. If
                                    // ConnectAsync returns false, that value is skipped without an
                                    // error.
                                    using var controllore = _padre.apriControllore(project.ProjectId, config);
                                    if (await controllore.ConnectAsync(ct))
                                    {
                                        await controllore.WriteAsync(mantenuto.Indirizzo, mantenuto.Tipo, mantenuto.Valore, ct);
                                    }
                                }
                            }
                        }
                        catch
                        {
                            // Un mantenimento non riuscito non interrompe il ciclo di lettura.
                        }
                    }
                }

                var leggibili = new List<(string Indirizzo, PlcDataType Tipo, RigaWatchPlc Riga)>();
                foreach (var riga in righe)
                {
                    // Rows whose type text has no PlcDataType are left out. leggibili keeps row
                    // order, so its indices line up with the returned samples.
                    if (IndirizziPlc.Tipo(riga.Tipo) is { } tipo)
                    {
                        leggibili.Add((riga.Indirizzo, tipo, riga));
                    }
                }

                // The address list is built from leggibili in the same order, which the index
                // pairing below depends on.
                var (campioni, statoCpu, errore) = await LeggiLottoSuBersaglioAsync(
                    project,
                    bersaglio,
                    leggibili.Select(x => (x.Indirizzo, x.Tipo)).ToList(),
                    chiediCpu,
                    ct);
                cronometro.Stop();

                lock (_lock)
                {
                    _durataUltimaLetturaMs = cronometro.Elapsed.TotalMilliseconds;
                    _ultimoErroreConnessione = errore;
                    if (statoCpu is not null)
                    {
                        _statoCpu = statoCpu;
                        _ultimoAggiornamentoCpu = _padre.clock.Now;
                    }
                    // The cycle counts even when errore is set, because the count is incremented
                    // regardless of the read's outcome.
                    Interlocked.Increment(ref _cicliPolling);

                    var valoriTrend = new Dictionary<string, double?>(StringComparer.OrdinalIgnoreCase);
                    // Samples are paired to rows by position and the loop stops at the shorter
                    // list. For example, 5 readable rows with 3 samples update only the first 3
                    // rows.
                    for (var i = 0; i < campioni.Count && i < leggibili.Count; i++)
                    {
                        var riga = leggibili[i].Riga;
                        var campione = campioni[i];
                        AggiornaCampioneLiveSottoLock(riga.Indirizzo, riga.Tipo, campione);
                        if (riga.InTrend)
                        {
                            // Keyed by row Id, case-insensitively, so a duplicate Id keeps the
                            // value of the last row that has it.
                            valoriTrend[riga.Id] = ProvaNumero(campione.Value, campione.Quality.ToString());
                        }
                    }

                    // A trend point is added only when at least one read row is marked InTrend.
                    if (valoriTrend.Count > 0)
                    {
                        // Oldest points are dropped until there is room, so the queue holds at
                        // most MaxPuntiTrendLive points after the enqueue.
                        while (_trend.Count >= MaxPuntiTrendLive)
                        {
                            _trend.Dequeue();
                        }
                        // Each point carries the session offset in milliseconds, rounded to 0.1
                        // ms, together with the clock time.
                        _trend.Enqueue(new PuntoTrendLive(
                            Math.Round(_cronometroSessione.Elapsed.TotalMilliseconds, 1),
                            _padre.clock.Now,
                            valoriTrend));
                    }
                }
            }
            finally
            {
                _ioGate.Release();
            }
        }

        private async Task<EsitoScritturaMonitorPlc> ScriviSuBersaglioAsync(
            Project project,
            string bersaglio,
            string indirizzo,
            PlcDataType tipo,
            object convertito,
            string origine,
            string motivo,
            CancellationToken ct)
        {
            await _ioGate.WaitAsync(ct);
            try
            {
                PlcWriteOutcome esito;
                // The simulator path skips the address check that the controller path performs
                // below.
                if (bersaglio.StartsWith("plcsim_adv:", StringComparison.OrdinalIgnoreCase))
                {
                    var istanza = bersaglio.Substring("plcsim_adv:".Length).Trim();
                    esito = await ScriviSuPlcsimAsync(istanza, indirizzo, tipo, convertito, ct);
                }
                else
                {
                    var config = _padre.configurazionePlc(project.ProjectId)
                        ?? throw new InvalidOperationException("Nessun PLC configurato sulla commessa.");
                    // The address is validated against the configured protocol and options before
                    // any connection is made. Thrown errors leave through the finally block, which
                    // releases the gate.
                    var erroreIndirizzo = IndirizziPlc.Controlla(config.Protocollo, indirizzo, tipo, config.Opzioni, out _);
                    if (erroreIndirizzo != null)
                    {
                        throw new ArgumentException(erroreIndirizzo);
                    }

                    using var controllore = _padre.apriControllore(project.ProjectId, config);
                    if (!await controllore.ConnectAsync(ct))
                    {
                        throw new InvalidOperationException("Collegamento al PLC non riuscito.");
                    }
                    esito = await controllore.WriteAsync(indirizzo, tipo, convertito, ct);
                }

                // The read-back updates the live sample whenever it exists, even when the write
                // was rejected.
                var riletto = esito.ReadBack;
                if (riletto is not null)
                {
                    lock (_lock)
                    {
                        AggiornaCampioneLiveSottoLock(indirizzo, tipo.ToString(), riletto);
                    }
                }

                var valoreRiletto = FormattaValore(esito.ReadBack?.Value);
                var valoreInviato = FormattaValore(convertito);
                // A write is confirmed only when all three hold: the controller accepted it, the
                // read-back has Good quality, and ValoriCoerenti matches the read-back to the sent
                // value.
                var confermata = esito.Accepted
                    && esito.ReadBack is { Quality: SampleQuality.Good }
                    && ValoriCoerenti(esito.ReadBack.Value, convertito);

                lock (_lock)
                {
                    // The detail records either the read-back value and its quality, or the
                    // rejection error. The event is flagged with the Accepted result.
                    var dettaglio = esito.Accepted
                        ? $"inviata, rilettura={valoreRiletto} ({esito.ReadBack?.Quality})"
                        : "rifiutata: " + esito.Error;
                    RegistraEventoSottoLock(
                        "scrittura",
                        bersaglio,
                        $"[{origine}] {indirizzo} ({tipo}) ← {valoreInviato} · {dettaglio} — {motivo}",
                        esito.Accepted);
                }

                // Quality is reported as "Absent" when there is no read-back. The closing message
                // distinguishes confirmed writes, accepted writes that did not match on read-back,
                // and rejected writes.
                return new EsitoScritturaMonitorPlc(
                    esito.Accepted,
                    confermata,
                    bersaglio,
                    indirizzo,
                    tipo.ToString(),
                    convertito,
                    esito.ReadBack?.Value,
                    esito.ReadBack?.Quality.ToString() ?? "Absent",
                    esito.SentAt,
                    esito.Error,
                    confermata
                        ? "Scrittura accettata dal controllore e confermata in rilettura."
                        : esito.Accepted
                            ? "Comando di scrittura accettato, ma il valore riletto non coincide (la logica PLC OB1/task potrebbe sovrascrivere la variabile nello stesso ciclo)."
                            : "Scrittura rifiutata: nessun valore modificato.");
            }
            finally
            {
                _ioGate.Release();
            }
        }

        /// <summary>
        /// Legge un lotto di indirizzi sul bersaglio, con lo stato della CPU se richiesto; chi chiama
        /// tiene gia' _ioGate. Un'istanza PLCSIM passa dal ponte con una richiesta live di lettura;
        /// il PLC della commessa dal lettore del suo protocollo. Un errore di collegamento non lancia:
        /// torna come testo, con nessun campione, e il ciclo lo mostra come ultimo errore.
        /// </summary>
        private async Task<(IReadOnlyList<PlcSample> Campioni, PlcCpuState? StatoCpu, string? Errore)> LeggiLottoSuBersaglioAsync(
            Project project, string? bersaglio, IReadOnlyList<(string Indirizzo, PlcDataType Tipo)> items, bool chiediCpu, CancellationToken ct)
        {
            var nessuno = (IReadOnlyList<PlcSample>)Array.Empty<PlcSample>();
            try
            {
                if (bersaglio is not null && bersaglio.StartsWith("plcsim_adv:", StringComparison.OrdinalIgnoreCase))
                {
                    var istanza = bersaglio.Substring("plcsim_adv:".Length).Trim();
                    var risposta = await _padre._pontePlcsim.EseguiAsync(new
                    {
                        Comando = "live",
                        IstanzaLive = istanza,
                        OperazioneLive = "leggi",
                        ScritturaAbilitata = false,
                        VociLive = items.Select(i => new { Indirizzo = i.Indirizzo, Tipo = i.Tipo.ToString(), Valore = "" }).ToArray()
                    }, 15000, null, ct);
                    var campioni = new List<PlcSample>();
                    if (risposta.TryGetProperty("campioni", out var elenco) && elenco.ValueKind == System.Text.Json.JsonValueKind.Array)
                    {
                        int i = 0;
                        foreach (var c in elenco.EnumerateArray())
                        {
                            if (i >= items.Count) break;
                            var (indirizzo, tipo) = items[i++];
                            var qualita = Enum.TryParse<SampleQuality>(Args.Str(c, "qualita", "Bad"), true, out var q) ? q : SampleQuality.Bad;
                            object? valore = null;
                            if (c.TryGetProperty("valore", out var v) && v.ValueKind != System.Text.Json.JsonValueKind.Null
                                && !PlcValueParser.TryConvert(v, tipo, out valore, out _))
                                valore = v.ToString();
                            var istante = DateTimeOffset.TryParse(Args.Str(c, "istanteUtc", ""), out var t) ? t : _padre.clock.Now;
                            campioni.Add(new PlcSample(indirizzo, tipo, valore, qualita, istante, Args.StrOrNull(c, "errore")));
                        }
                    }
                    PlcCpuState? cpu = null;
                    if (chiediCpu)
                    {
                        var raw = Args.Str(risposta, "statoCpu", "ONLINE")!.ToUpperInvariant();
                        bool puo = risposta.TryGetProperty("puoControllareRunStop", out var p) && p.ValueKind == System.Text.Json.JsonValueKind.True;
                        cpu = new PlcCpuState("PLCSIM_ADV", $"Istanza locale «{istanza}»", raw, raw != "OFF", puo, _padre.clock.Now);
                    }
                    return (campioni, cpu, null);
                }

                var config = _padre.configurazionePlc(project.ProjectId);
                if (config is null) return (nessuno, null, "Nessun PLC configurato sulla commessa.");
                // Lo stato della CPU lo dà il controllore; senza quella domanda basta il lettore.
                using var lettore = chiediCpu ? _padre.apriControllore(project.ProjectId, config) : _padre.apriLettore(project.ProjectId, config);
                if (lettore is null) return (nessuno, null, "Nessun lettore disponibile per il protocollo configurato.");
                if (!await lettore.ConnectAsync(ct)) return (nessuno, null, "Collegamento al PLC non riuscito.");
                var letti = items.Count > 0 ? await lettore.ReadManyAsync(items, ct) : nessuno;
                PlcCpuState? stato = chiediCpu && lettore is IPlcController controllore ? await controllore.ReadCpuStateAsync(ct) : null;
                return (letti, stato, null);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                return (nessuno, null, ex.GetBaseException().Message);
            }
        }
    }
}
