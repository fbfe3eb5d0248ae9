/*
 * Keeps a project's variable catalogue cached for 45 seconds and serves filtered, paged searches
 * and per-group import listings from it. It also checks that writes and CPU run/stop commands are
 * allowed by the operator's write-enable flag, and sends CPU commands either to a simulated
 * instance through a bridge or to the configured controller. A background polling loop runs until
 * it goes idle, refreshes live rows with change counts and min/max, and lists recent CSV
 * recordings with their sidecar metadata. Shared session state is read and written under _lock,
 * while controller I/O for CPU commands and logger reads is serialised by _ioGate.
 */
using System.Diagnostics;
using System.Text.Json;
using Zalvoro.V2.Core;
using Zalvoro.V2.Drivers;

namespace Zalvoro.V2.Tools;

public sealed partial class GestoreMonitorLoggerPlc : IBancoMonitorControlloPlc, IBancoMonitorLetturaPlc, IDisposable
{
    private sealed partial class SessioneProgetto : IDisposable
    {
        /// <summary>
        /// A fast check under _lock returns a fresh cache without touching the semaphore. A forced
        /// rescan skips both cache checks but still waits on _catalogoGate, so only one scan runs
        /// at a time.
        /// </summary>
        public async Task<CatalogoVariabiliProgetto> OttieniCatalogoAsync(
            Project project, bool forzaRiscansione, CancellationToken ct)
        {
            if (!forzaRiscansione)
            {
                lock (_lock)
                {
                    // The cache counts as fresh only while clock.Now is strictly before the
                    // expiry; a null cache always falls through to a scan.
                    if (_catalogoCache is not null && _padre.clock.Now < _catalogoScadenza) return _catalogoCache;
                }
            }
            // Only one caller at a time may scan; the others queue here instead of starting
            // parallel scans.
            await _catalogoGate.WaitAsync(ct);
            try
            {
                if (!forzaRiscansione)
                {
                    lock (_lock)
                    {
                        // The second check lets callers that queued behind a running scan reuse
                        // its result rather than scan again.
                        if (_catalogoCache is not null && _padre.clock.Now < _catalogoScadenza) return _catalogoCache;
                    }
                }
                var salvato = CaricaOSalvaDefault(project);
                string? bersaglio;
                Dictionary<string, int>? mappa;
                // The target and a case-insensitive copy of the saved DB-number map are taken
                // under the lock, so the scan, which runs outside the lock, works on a stable
                // snapshot.
                lock (_lock)
                {
                    bersaglio = _bersaglioSelezionato;
                    mappa = salvato.MappaNumeriDb is null
                        ? null : new Dictionary<string, int>(salvato.MappaNumeriDb, StringComparer.OrdinalIgnoreCase);
                }
                // The PLC configuration delegate is always invoked, while the TIA and folder
                // delegates are optional and give null when unset.
                var plc = _padre.configurazionePlc(project.ProjectId);
                var tia = _padre.ambienteTia?.Invoke(project.ProjectId);
                var cartella = _padre.cartellaCommessa?.Invoke(project.ProjectId);
                var catalogo = await EstrazioneVariabiliProgettoPlc.CostruisciAsync(
                    project, plc, _padre.tagModello, tia, _padre._pontePlcsim, bersaglio, cartella, mappa, ct);
                // The expiry counts from the end of the scan: a scan that finishes at 10:00:00 is
                // served from cache until 10:00:45.
                lock (_lock) { _catalogoCache = catalogo; _catalogoScadenza = _padre.clock.Now.AddSeconds(45); }
                return catalogo;
            }
            finally { _catalogoGate.Release(); }
        }

        /// <summary>
        /// Filters the cached catalogue by group or category, by address kind and by free text,
        /// then returns one page of variables along with every group's summary and the catalogue
        /// totals.
        /// </summary>
        public async Task<object> CercaCatalogoAsync(
            Project project, string? query, string? gruppoId, string? categoria,
            string? filtroIndirizzo, int offset, int limite, bool forzaRiscansione, CancellationToken ct)
        {
            var catalogo = await OttieniCatalogoAsync(project, forzaRiscansione, ct);
            var q = (query ?? "").Trim();
            var grpId = (gruppoId ?? "").Trim();
            var catFiltro = (categoria ?? "").Trim();
            // Only "diretti"/"diretto" and "simbolici"/"simbolico" filter; "tutti", null and any
            // other value leave the sequence unfiltered.
            var ind = (filtroIndirizzo ?? "tutti").Trim().ToLowerInvariant();
            var off = Math.Max(0, offset);
            // A limit of zero or less becomes 250, and the result is kept between 1 and 600: a
            // limit of 1000 gives 600, and a limit of -5 gives 250.
            var lim = Math.Clamp(limite <= 0 ? 250 : limite, 1, 600);

            IEnumerable<VariabileCatalogoPlc> seq = catalogo.Gruppi.SelectMany(g => g.Variabili);
            // A group id takes precedence over the category. It matches either Id or Nome,
            // ignoring case, so several groups can contribute.
            if (grpId.Length > 0)
            {
                seq = catalogo.Gruppi.Where(g => g.Id.Equals(grpId, StringComparison.OrdinalIgnoreCase)
                                                 || g.Nome.Equals(grpId, StringComparison.OrdinalIgnoreCase))
                      .SelectMany(g => g.Variabili);
            }
            else if (catFiltro.Length > 0)
            {
                seq = catalogo.Gruppi.Where(g => g.Categoria.Equals(catFiltro, StringComparison.OrdinalIgnoreCase))
                      .SelectMany(g => g.Variabili);
            }
            if (ind is "diretti" or "diretto") seq = seq.Where(v => v.IndirizzoDiretto);
            else if (ind is "simbolici" or "simbolico") seq = seq.Where(v => !v.IndirizzoDiretto);
            if (q.Length > 0)
            {
                // Every term must appear in at least one of the six fields: "DB10 Real" matches a
                // variable whose address holds DB10 and whose type holds Real.
                var termini = q.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                seq = seq.Where(v => termini.All(t =>
                    v.Simbolo.Contains(t, StringComparison.OrdinalIgnoreCase)
                    || v.Indirizzo.Contains(t, StringComparison.OrdinalIgnoreCase)
                    || v.Gruppo.Contains(t, StringComparison.OrdinalIgnoreCase)
                    || v.Commento.Contains(t, StringComparison.OrdinalIgnoreCase)
                    || v.Tipo.Contains(t, StringComparison.OrdinalIgnoreCase)
                    || v.Fonte.Contains(t, StringComparison.OrdinalIgnoreCase)));
            }
            // The filtered sequence is materialised once, so the total count and the page come
            // from the same list; an offset past the end gives an empty page.
            var filtrate = seq.ToList();
            var pagina = filtrate.Skip(off).Take(lim).ToArray();
            // The group summaries list every group whatever the filters, while only the variables
            // are filtered and paged.
            return new
            {
                protocolloCommessa = catalogo.ProtocolloCommessa,
                destinazioneCommessa = catalogo.DestinazioneCommessa,
                cartellaCommessa = catalogo.CartellaCommessa,
                progettiTiaRilevati = catalogo.ProgettiTiaRilevati,
                sessioniTia = catalogo.SessioniTia,
                istanzePlcsim = catalogo.IstanzePlcsim,
                notaPlcsim = catalogo.NotaPlcsim,
                mappaNumeriDb = catalogo.MappaNumeriDb,
                blocchiDbSenzaNumero = catalogo.BlocchiDbSenzaNumero,
                totaleVariabili = catalogo.TotaleVariabili,
                totaleDiretti = catalogo.TotaleDiretti,
                totaleSimbolici = catalogo.TotaleSimbolici,
                fileAnalizzati = catalogo.FileAnalizzati,
                durataScansioneMs = catalogo.DurataScansioneMs,
                gruppi = catalogo.Gruppi.Select(g => new
                {
                    id = g.Id, categoria = g.Categoria, etichettaCategoria = g.EtichettaCategoria,
                    nome = g.Nome, fonte = g.Fonte, totale = g.Totale, diretti = g.Diretti,
                    simbolici = g.Simbolici, nomeBloccoDb = g.NomeBloccoDb,
                    numeroDbAssegnato = g.NumeroDbAssegnato
                }).ToArray(),
                totaleFiltrate = filtrate.Count,
                offset = off,
                limite = lim,
                variabili = pagina
            };
        }

        /// <summary>
        /// Never forces a rescan. Each group carries at most its first 250 variables, while the
        /// totals still describe the whole catalogue.
        /// </summary>
        public async Task<object> ScopriImportabiliAsync(Project project, CancellationToken ct)
        {
            var catalogo = await OttieniCatalogoAsync(project, false, ct);
            var gruppi = catalogo.Gruppi.Select(g => new GruppoImportabilePlc(
                g.Id, g.Nome, g.Fonte,
                g.Variabili.Take(250).Select(v => new VariabileImportabilePlc(
                    v.Simbolo, v.Indirizzo, v.Tipo, v.Gruppo, v.Commento, v.Fonte)).ToArray())).ToArray();
            return new
            {
                protocolloCommessa = catalogo.ProtocolloCommessa,
                destinazioneCommessa = catalogo.DestinazioneCommessa,
                cartellaCommessa = catalogo.CartellaCommessa,
                progettiTiaRilevati = catalogo.ProgettiTiaRilevati,
                sessioniTia = catalogo.SessioniTia,
                istanzePlcsim = catalogo.IstanzePlcsim,
                notaPlcsim = catalogo.NotaPlcsim,
                blocchiDbSenzaNumero = catalogo.BlocchiDbSenzaNumero,
                gruppi,
                totaleVariabili = catalogo.TotaleVariabili,
                totaleDiretti = catalogo.TotaleDiretti,
                totaleSimbolici = catalogo.TotaleSimbolici,
                fileAnalizzati = catalogo.FileAnalizzati
            };
        }

        // --- Scrittura ---
        private void VerificaSbloccoOperatore()
        {
            // Throws whenever the write-enable flag is off; the polling loop clears that flag once
            // the session goes dormant.
            lock (_lock)
            {
                if (!_scritturaAbilitata)
                {
                    throw new InvalidOperationException("Scritture bloccate (Sola lettura). Sblocca prima «Abilita scritture» nella barra del banco.");
                }
            }
        }

        /// <summary>
        /// Checks the address only when the selected target is "plc_commessa". A missing
        /// configuration or an unrecognised type skips the check silently, and any message returned
        /// by the check becomes an ArgumentException.
        /// </summary>
        private void ValidaIndirizzoSePlcCommessa(Project project, string indirizzo, string tipoStr)
        {
            string bersaglio;
            lock (_lock) { bersaglio = _bersaglioSelezionato; }
            if (!bersaglio.Equals("plc_commessa", StringComparison.OrdinalIgnoreCase)) return;
            var plc = _padre.configurazionePlc.Invoke(project.ProjectId);
            if (plc is null) return;
            var tipo = IndirizziPlc.Tipo(tipoStr);
            if (tipo is null) return;
            var vincolo = IndirizziPlc.Controlla(plc.Protocollo, indirizzo, tipo.Value, plc.Opzioni, out _);
            if (vincolo is not null) throw new ArgumentException(vincolo);
        }

        private static void AggiornaTimestampTabellaSottoLock(CollezioneWatchPlc col, string tabId)
        {
            // Table entries are records, so the matched entry is replaced with a copy stamped with
            // the system UTC time; an unknown id changes nothing, and the caller must already hold
            // the lock.
            var idx = col.Tabelle.FindIndex(t => t.Id == tabId);
            if (idx >= 0) col.Tabelle[idx] = col.Tabelle[idx] with { AggiornataIl = DateTimeOffset.UtcNow };
        }

        // --- Comandi CPU ---
        public async Task<PlcCpuState> ComandaCpuAsync(
            Project project, string? bersaglioRichiesto, bool run, bool autorizzataEsplicitamente,
            string origine, string motivo, CancellationToken ct)
        {
            // An explicit authorisation bypasses the read-only flag. The target is resolved from
            // the request or else from the current selection while still under the lock.
            string bersaglio;
            lock (_lock)
            {
                if (!autorizzataEsplicitamente && !_scritturaAbilitata)
                {
                    throw new InvalidOperationException("Cambio stato CPU rifiutato: il banco è in Sola Lettura.");
                }
                bersaglio = GestoreMonitorLoggerPlc.NormalizzaCodiceBersaglio(bersaglioRichiesto, _bersaglioSelezionato);
            }
            // Holding _ioGate keeps the CPU command from overlapping logger reads made through
            // LeggiPerLoggerAsync.
            await _ioGate.WaitAsync(ct);
            try
            {
                PlcCpuState stato;
                // For a simulated target, the instance name is the text after the prefix, trimmed,
                // and it goes to the bridge as a live "modo" request.
                if (bersaglio.StartsWith("plcsim_adv:", StringComparison.OrdinalIgnoreCase))
                {
                    var istanza = bersaglio.Substring("plcsim_adv:".Length).Trim();
                    var risposta = await _padre._pontePlcsim.EseguiAsync(
                        new { Comando = "live", IstanzaLive = istanza, OperazioneLive = "modo", ScritturaAbilitata = true, ModoCpu = run ? "RUN" : "STOP" }, 20000, null, ct);
                    // A missing statoCpu reads as "ONLINE". The value is uppercased, and anything
                    // other than "OFF" sets both flags to true, so "stop" becomes STOP with both
                    // flags true.
                    var raw = Args.Str(risposta, "statoCpu", "ONLINE")!.ToUpperInvariant();
                    stato = new PlcCpuState("PLCSIM_ADV", $"Istanza locale «{istanza}»", raw, raw != "OFF", raw != "OFF", _padre.clock.Now);
                }
                else
                {
                    // A real target needs a PLC configuration. The controller is disposed when the
                    // scope ends, and a failed connection throws before any mode change is sent.
                    var cfg = _padre.configurazionePlc.Invoke(project.ProjectId) ?? throw new InvalidOperationException("Nessun PLC configurato sulla commessa.");
                    using var ctrl = _padre.apriControllore.Invoke(project.ProjectId, cfg);
                    if (!await ctrl.ConnectAsync(ct)) throw new InvalidOperationException("Collegamento al PLC non riuscito.");
                    stato = await ctrl.SetCpuModeAsync(run, ct);
                }
                // The event is logged only after the command returns; if the command throws, no
                // event is recorded and the exception propagates once the gate is released. The
                // motive is appended only when there is no error, and success means Error is null.
                lock (_lock)
                {
                    _statoCpu = stato;
                    _ultimoAggiornamentoCpu = _padre.clock.Now;
                    RegistraEventoSottoLock("cpu", bersaglio,
                        $"[{origine}] Richiesto {(run ? "RUN" : "STOP")} → stato osservato {stato.OperatingState}" + (stato.Error is null ? $" ({motivo})" : $" — {stato.Error}"),
                        stato.Error is null);
                }
                return stato;
            }
            finally { _ioGate.Release(); }
        }

        // --- Polling ---
        private void AssicuraPollingAvviato()
        {
            // Does nothing when the session is disposed, when no connection is requested, or when
            // a loop is still running; otherwise it cancels the old token source before replacing
            // it.
            CancellationToken token;
            lock (_lock)
            {
                if (_disposed || !_connessoRichiesto) return;
                if (_pollingTask is not null && !_pollingTask.IsCompleted) return;
                _pollingCts?.Cancel();
                _pollingCts = new CancellationTokenSource();
                token = _pollingCts.Token;
                // Fire-and-forget intenzionale: il loop termina da solo se non c'è più
                // attività per 90 secondi.
                _pollingTask = Task.Run(() => LoopPollingAsync(token), CancellationToken.None);
            }
        }

        /// <summary>
        /// The fields are swapped out under the lock and the token is cancelled outside it;
        /// exceptions from Cancel or Dispose, such as on an already disposed source, are swallowed.
        /// </summary>
        private void FermaPolling()
        {
            CancellationTokenSource? cts;
            lock (_lock)
            {
                cts = _pollingCts;
                _pollingCts = null;
                _pollingTask = null;
            }
            try { cts?.Cancel(); cts?.Dispose(); } catch { }
        }

        private async Task LoopPollingAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested && !_disposed)
            {
                int intervallo;
                bool connesso, dormiente;
                lock (_lock)
                {
                    intervallo = _intervalloPollingMs;
                    connesso = _connessoRichiesto;
                    // The loop goes dormant only when more than 90 seconds have passed since the
                    // last UI request, no logger is active and nothing is held in _mantenuti.
                    // Going dormant also turns writes off.
                    dormiente = _padre.clock.Now - _ultimaRichiestaUi > TimeSpan.FromSeconds(90) && _loggerAttivo is null && _mantenuti.Count == 0;
                    if (dormiente)
                    {
                        _connessoRichiesto = false;
                        _scritturaAbilitata = false;
                    }
                }
                if (!connesso || dormiente) break;  // Esce e si svuota: la prossima richiesta riattiva il loop.
                // The project is read again on every cycle, and the loop ends if it no longer
                // exists.
                var progetto = _padre.leggiProgetto(_projectId);
                if (progetto is null) break;
                var sw = Stopwatch.StartNew();
                // Cancellation ends the loop, while any other failure simply waits for the next
                // cycle.
                try { await EseguiCicloLetturaAsync(progetto, forzaStatoCpu: false, ct); }
                catch (OperationCanceledException) { break; }
                catch { /* Errori attesi (PLC fuori rete): si riprova al prossimo ciclo. */ }
                // Pacing subtracts the work time from the interval, with a floor of 25 ms: with a
                // 500 ms interval, 320 ms of work gives a 180 ms wait, and 600 ms of work gives 25
                // ms.
                var attesa = Math.Max(25, intervallo - (int)sw.ElapsedMilliseconds);
                try { await Task.Delay(attesa, ct); }
                catch (OperationCanceledException) { break; }
            }
        }

        /// <summary>
        /// Reads a batch without asking for the CPU state, then pairs each sample with its item by
        /// index up to the shorter of the two lists to update the live rows.
        /// </summary>
        internal async Task<IReadOnlyList<PlcSample>> LeggiPerLoggerAsync(Project project, string bersaglio, IReadOnlyList<(string Indirizzo, PlcDataType Tipo)> items, CancellationToken ct)
        {
            await _ioGate.WaitAsync(ct);
            try
            {
                var dati = (await LeggiLottoSuBersaglioAsync(project, bersaglio, items, chiediCpu: false, ct)).Item1;
                lock (_lock)
                {
                    for (int i = 0; i < dati.Count && i < items.Count; i++)
                    {
                        AggiornaCampioneLiveSottoLock(items[i].Indirizzo, items[i].Tipo.ToString(), dati[i]);
                    }
                }
                return dati;
            }
            finally { _ioGate.Release(); }
        }

        // --- Aggiornamenti live per le pagine Operazioni ---
        private void AggiornaCampioneLiveSottoLock(string indirizzo, string tipo, PlcSample s)
        {
            // Addresses are trimmed and uppercased, so " db1.dbx0.0 " and "DB1.DBX0.0" with the
            // same normalised type share a row.
            var chiave = ChiaveIndirizzo(indirizzo, tipo);
            if (!_livePerIndirizzo.TryGetValue(chiave, out var stato))
            {
                stato = new StatoLiveRiga();
                _livePerIndirizzo[chiave] = stato;
            }
            var valoreTesto = s.Quality == SampleQuality.Good ? FormattaValore(s.Value) : "—";
            // A change counts only when both the new and the previous samples are Good and their
            // formatted text differs, so the first sample or a recovery from bad quality never
            // counts.
            if (s.Quality == SampleQuality.Good && stato.Qualita == "Good" && !string.Equals(stato.ValoreTesto, valoreTesto, StringComparison.Ordinal))
            {
                stato.Variazioni++;
                stato.UltimoCambiamento = s.CapturedAt;
            }
            stato.Valore = s.Value;
            stato.ValoreTesto = valoreTesto;
            stato.Qualita = s.Quality.ToString();
            stato.Istante = s.CapturedAt;
            stato.Errore = s.Error;
            // Min and max follow only the values that ProvaNumero turns into numbers, and nothing
            // here resets them.
            var numero = ProvaNumero(s.Value, stato.Qualita);
            if (numero is not null)
            {
                stato.Minimo = stato.Minimo is null ? numero.Value : Math.Min(stato.Minimo.Value, numero.Value);
                stato.Massimo = stato.Massimo is null ? numero.Value : Math.Max(stato.Massimo.Value, numero.Value);
            }
        }

        private static string ChiaveIndirizzo(string indirizzo, string tipo)
            => $"{indirizzo.Trim().ToUpperInvariant()}::{GestoreMonitorLoggerPlc.NormalizzaNomeTipo(tipo).ToUpperInvariant()}";

        // --- Registrazioni ---
        private static List<object> ElencaRegistrazioniSuDisco(Project project)
        {
            var cartella = Path.Combine(project.Workspace.ArtifactsPath, "registrazioni");
            var lista = new List<object>();
            if (!Directory.Exists(cartella)) return lista;
            // Takes at most the 30 most recently written CSV files in the top-level folder, newest
            // first.
            foreach (var file in Directory.EnumerateFiles(cartella, "*.csv", SearchOption.TopDirectoryOnly)
                         .Select(f => new FileInfo(f)).OrderByDescending(fi => fi.LastWriteTimeUtc).Take(30))
            {
                string relativo = "registrazioni/" + file.Name;
                // The sidecar shares the CSV's base name, with ".registrazione-plc.json" in place
                // of the extension.
                string? sidecar = Path.Combine(cartella, Path.GetFileNameWithoutExtension(file.Name) + ".registrazione-plc.json");
                int? campioni = null, canali = null;
                string? dest = null; double? copertaSec = null;
                if (File.Exists(sidecar))
                {
                    try
                    {
                        // A parse or read failure is swallowed; fields already read keep their
                        // values and the rest stay null.
                        using var doc = JsonDocument.Parse(File.ReadAllText(sidecar));
                        var root = doc.RootElement;
                        dest = Args.StrOrNull(root, "destinazione");
                        if (root.TryGetProperty("tempi", out var tempi))
                        {
                            if (tempi.TryGetProperty("campioniRegistrati", out var c) && c.ValueKind == JsonValueKind.Number) campioni = c.GetInt32();
                            // Milliseconds become seconds rounded to one decimal, so 12345 gives
                            // 12.3.
                            if (tempi.TryGetProperty("durataCopertaMs", out var d) && d.ValueKind == JsonValueKind.Number) copertaSec = Math.Round(d.GetDouble() / 1000d, 1);
                        }
                        if (root.TryGetProperty("canali", out var arr) && arr.ValueKind == JsonValueKind.Array) canali = arr.GetArrayLength();
                    }
                    catch { }
                }
                // The JSON path is null when there is no sidecar, and the timestamp is the file's
                // UTC write time with a zero offset.
                lista.Add(new
                {
                    nomeFile = file.Name, percorsoRelativoCsv = relativo,
                    percorsoRelativoJson = File.Exists(sidecar) ? "registrazioni/" + Path.GetFileName(sidecar) : null,
                    byteCsv = file.Length,
                    aggiornatoIl = new DateTimeOffset(file.LastWriteTimeUtc, TimeSpan.Zero),
                    campioni, canali, durataSecondi = copertaSec,
                    destinazione = dest
                });
            }
            return lista;
        }
    }
}
