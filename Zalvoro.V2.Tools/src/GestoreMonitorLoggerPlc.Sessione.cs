/*
 * SessioneProgetto keeps one project's monitor state in memory: the watch-table collection, live
 * readings and held values keyed by address and type, trend samples and a short list of events,
 * all guarded by one lock object. StatoAsync is the read path. It checks the PLC fingerprint,
 * loads or creates the table file, and runs a polling round when connected if asked or if none has
 * run yet. It then builds an anonymous snapshot for the UI under the lock. BloccaEDisconnetti and
 * VerificaImprontaPlc both drop write access and held values, and tables are written to disk
 * through a temporary file.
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
        /// The parent supplies the clock and the per-project PLC configuration lookup used
        /// throughout the session.
        /// </summary>
        private readonly GestoreMonitorLoggerPlc _padre;
        private readonly string _projectId;
        /// <summary>
        /// Guards every mutable field below; methods ending in SottoLock expect the caller to
        /// already hold it.
        /// </summary>
        private readonly object _lock = new();
        private readonly SemaphoreSlim _ioGate = new(1, 1);
        /// <summary>
        /// A value starting with "plcsim_adv:" selects a simulator instance; anything else is
        /// described as the project's own PLC.
        /// </summary>
        private string _bersaglioSelezionato = "plc_commessa";
        /// <summary>
        /// Null until CaricaOSalvaDefault first runs; after that it is returned as is, without
        /// reading the file again.
        /// </summary>
        private CollezioneWatchPlc? _collezione;
        /// <summary>
        /// Keys come from ChiaveIndirizzo(address, type) and compare case-insensitively.
        /// </summary>
        private readonly Dictionary<string, StatoLiveRiga> _livePerIndirizzo = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, MantenimentoCiclico> _mantenuti = new(StringComparer.OrdinalIgnoreCase);
        private readonly Queue<PuntoTrendLive> _trend = new();
        /// <summary>
        /// Newest event first, trimmed to 40 entries by RegistraEventoSottoLock.
        /// </summary>
        private readonly LinkedList<EventoMonitorPlc> _eventi = new();
        private readonly Stopwatch _cronometroSessione = Stopwatch.StartNew();
        /// <summary>
        /// Null before the first check, so the first fingerprint seen is only recorded and does not
        /// trigger a reset.
        /// </summary>
        private string? _ultimaImprontaPlc;
        private int _intervalloPollingMs = 250;
        private bool _connessoRichiesto;
        private bool _scritturaAbilitata;
        private DateTimeOffset _ultimaRichiestaUi = DateTimeOffset.MinValue;
        private DateTimeOffset _ultimoAggiornamentoCpu = DateTimeOffset.MinValue;
        private PlcCpuState? _statoCpu;
        private CancellationTokenSource? _pollingCts;
        private Task? _pollingTask;
        /// <summary>
        /// Read with Interlocked.Read in StatoAsync; zero means no polling round has completed yet.
        /// </summary>
        private long _cicliPolling;
        private double _durataUltimaLetturaMs;
        private string? _ultimoErroreConnessione;
        private LoggerContinuo? _loggerAttivo;
        private bool _disposed;
        private CatalogoVariabiliProgetto? _catalogoCache;
        /// <summary>
        /// Cleared to MinValue together with the cache by InvalidaCatalogoCache.
        /// </summary>
        private DateTimeOffset _catalogoScadenza;
        private readonly SemaphoreSlim _catalogoGate = new(1, 1);

        public SessioneProgetto(GestoreMonitorLoggerPlc padre, string projectId)
        {
            _padre = padre;
            _projectId = projectId;
        }

        public string BersaglioSelezionato { get { lock (_lock) return _bersaglioSelezionato; } }

        /// <summary>
        /// Clears write access, held values, the connect request and CPU state, and records a
        /// safety event under the lock. It then stops polling and waits for any active logger
        /// outside the lock.
        /// </summary>
        public void BloccaEDisconnetti(string motivo)
        {
            LoggerContinuo? loggerToStop = null;
            lock (_lock)
            {
                _scritturaAbilitata = false;
                _mantenuti.Clear();
                _connessoRichiesto = false;
                _statoCpu = null;
                // The logger is only captured here and stopped after the lock is released, so the
                // blocking wait below does not hold _lock.
                loggerToStop = _loggerAttivo;
                RegistraEventoSottoLock("sicurezza", _bersaglioSelezionato, motivo, true);
            }
            FermaPolling();
            if (loggerToStop is not null)
            {
                // Waits synchronously for the stop; any exception is swallowed so a failing logger
                // cannot prevent the disconnect from finishing.
                try { loggerToStop.FermaAsync("Bersaglio PLC cambiato o disconnesso.").GetAwaiter().GetResult(); }
                catch { }
            }
        }

        /// <summary>
        /// Returns the cached collection, or reads the JSON file and accepts it only if it has at
        /// least one table. A missing file or an empty table list falls through to a fresh default
        /// table that is saved at once; a read or parse error is passed on and the file is kept.
        /// </summary>
        private CollezioneWatchPlc CaricaOSalvaDefault(Project project)
        {
            lock (_lock)
            {
                if (_collezione is not null) return _collezione;
                string percorso = FileTabelle(project);
                if (File.Exists(percorso))
                {
                    CollezioneWatchPlc? letta = JsonSerializer.Deserialize<CollezioneWatchPlc>(File.ReadAllText(percorso), JsonOpts.Default);
                    if (letta?.Tabelle is { Count: > 0 })
                    {
                        // If the stored active id names no table, the first table's id becomes
                        // active, e.g. active "x" with tables ["principale"] gives
                        // "principale".
                        string attiva = letta.Tabelle.Any(t => t.Id == letta.TabellaAttivaId)
                            ? letta.TabellaAttivaId : letta.Tabelle[0].Id;
                        _collezione = letta with { TabellaAttivaId = attiva };
                        return _collezione;
                    }
                }
                var t = new TabellaWatchPlc("principale", "Watch Table 1", _padre.clock.Now, new List<RigaWatchPlc>());
                _collezione = new CollezioneWatchPlc(t.Id, new List<TabellaWatchPlc> { t }, null);
                SalvaCollezioneSottoLock(project);
                return _collezione;
            }
        }

        /// <summary>
        /// The file sits in a hidden folder under the workspace's WorkPath, so each project keeps
        /// its own tables.
        /// </summary>
        private static string FileTabelle(Project project) => Path.Combine(project.Workspace.WorkPath, ".zalvoro-monitor", "tabelle-watch.json");

        /// <summary>
        /// Writes to a ".tmp" sibling and then moves it over the real file, so a crash mid-write
        /// leaves the old file intact. The caller must hold _lock, and a null collection writes
        /// nothing.
        /// </summary>
        private void SalvaCollezioneSottoLock(Project project)
        {
            if (_collezione is null) return;
            string percorso = FileTabelle(project);
            Directory.CreateDirectory(Path.GetDirectoryName(percorso)!);
            string temp = percorso + ".tmp";
            string json = JsonSerializer.Serialize(_collezione, new JsonSerializerOptions(JsonOpts.Default) { WriteIndented = true });
            File.WriteAllText(temp, json, new System.Text.UTF8Encoding(false));
            File.Move(temp, percorso, overwrite: true);
        }

        // Aggiunge nella tabella le voci di un array JSON saltando gli indirizzi già presenti, fino a MaxRighePerTabella.
        private static int AggiungiVociATabellaSottoLock(TabellaWatchPlc tab, JsonElement arr)
        {
            int importate = 0;
            foreach (JsonElement v in arr.EnumerateArray())
            {
                // The cap is checked before each item, so once the table is full the rest of the
                // array is ignored and not counted.
                if (tab.Righe.Count >= MaxRighePerTabella) break;
                string ind = Args.Str(v, "indirizzo", "").Trim();
                // Entries with a blank address are skipped and not counted.
                if (ind.Length == 0) continue;
                string tipo = NormalizzaNomeTipo(Args.Str(v, "tipo", "Bool"));
                // An unrecognised type name falls back to Bool rather than rejecting the entry.
                if (IndirizziPlc.Tipo(tipo) is null) tipo = "Bool";
                // Duplicates are matched on address alone, case-insensitively, regardless of type;
                // repeats inside the same array are skipped too, because earlier ones have already
                // been added.
                if (tab.Righe.Any(r => r.Indirizzo.Equals(ind, StringComparison.OrdinalIgnoreCase))) continue;
                string simbolo = Args.Str(v, "simbolo", ind).Trim();
                string gruppo = Args.Str(v, "gruppo", "").Trim();
                string commento = Args.Str(v, "commento", "").Trim();
                // Ogni nuova voce entra nel logger; nel trend vanno solo quelle tra le prime dieci righe della tabella.
                tab.Righe.Add(new RigaWatchPlc("r-" + Guid.NewGuid().ToString("n")[..8],
                    simbolo.Length > 0 ? simbolo : ind, ind, tipo, gruppo, commento,
                    true, tab.Righe.Count < 10, null, null));
                // The returned count covers only rows actually added.
                importate++;
            }
            return importate;
        }

        /// <summary>
        /// CaricaOSalvaDefault takes and releases the lock itself, so the lookup takes it again; an
        /// unmatched active id falls back to the first table.
        /// </summary>
        private TabellaWatchPlc TabellaAttiva(Project project)
        {
            var col = CaricaOSalvaDefault(project);
            lock (_lock)
            {
                return col.Tabelle.FirstOrDefault(t => t.Id == col.TabellaAttivaId) ?? col.Tabelle[0];
            }
        }

        private void RegistraEventoSottoLock(string tipo, string bersaglio, string dettaglio, bool riuscito)
        {
            // Inserted at the head; the loop drops the oldest from the tail, so a 41st event
            // removes one entry.
            _eventi.AddFirst(new EventoMonitorPlc(_padre.clock.Now, tipo, bersaglio, dettaglio, riuscito));
            while (_eventi.Count > 40) _eventi.RemoveLast();
        }

        /// <summary>
        /// Resets write access, held values and CPU state when the configuration fingerprint
        /// changes, but leaves the connect request untouched. Going from "A" to null resets, while
        /// going from null to "B" does not, because a null last value skips the comparison.
        /// </summary>
        private void VerificaImprontaPlc(ConfigurazionePlc? cfg)
        {
            lock (_lock)
            {
                string? impronta = cfg?.Impronta;
                if (_ultimaImprontaPlc is not null && _ultimaImprontaPlc != impronta)
                {
                    _scritturaAbilitata = false;
                    _mantenuti.Clear();
                    _statoCpu = null;
                    RegistraEventoSottoLock("sicurezza", "plc_commessa",
                        "Connessione PLC cambiata: blocco scritture ripristinato in sola lettura.", true);
                }
                _ultimaImprontaPlc = impronta;
            }
        }

        public async Task<object> StatoAsync(Project project, bool rinfrescaSubito, CancellationToken ct)
        {
            ConfigurazionePlc? cfg = _padre.configurazionePlc(project.ProjectId);
            VerificaImprontaPlc(cfg);
            var col = CaricaOSalvaDefault(project);
            // The UI request time and the connected flag are taken together under one lock so they
            // are consistent.
            bool connesso; lock (_lock) { _ultimaRichiestaUi = _padre.clock.Now; connesso = _connessoRichiesto; }
            if (connesso)
            {
                AssicuraPollingAvviato();
                // Forces a read when the caller asks for one or when no polling cycle has run yet,
                // so the first snapshot is not empty.
                if (rinfrescaSubito || Interlocked.Read(ref _cicliPolling) == 0)
                    await EseguiCicloLetturaAsync(project, rinfrescaSubito, ct);
            }

            // Recordings are listed from disk before taking the lock, keeping file access out of
            // the critical section.
            var loggerList = ElencaRegistrazioniSuDisco(project);

            lock (_lock)
            {
                var attiva = col.Tabelle.FirstOrDefault(t => t.Id == col.TabellaAttivaId) ?? col.Tabelle[0];
                var bersaglioInfo = DescriviBersaglioPerUiSottoLock(cfg);
                var righeUi = attiva.Righe.Select(r =>
                {
                    // A row without a reading shows "—" and quality "Absent", with zero
                    // variations.
                    _livePerIndirizzo.TryGetValue(ChiaveIndirizzo(r.Indirizzo, r.Tipo), out var live);
                    _mantenuti.TryGetValue(ChiaveIndirizzo(r.Indirizzo, r.Tipo), out var mant);
                    // On a simulator target every row counts as direct; otherwise the address is
                    // checked against the configured protocol.
                    bool indirizzoDiretto = bersaglioInfo.IndirizziDiretti || EstrazioneVariabiliProgettoPlc.EIndirizzoProtocolloDiretto(r.Indirizzo, cfg?.Protocollo);
                    return new
                    {
                        id = r.Id, simbolo = r.Simbolo, indirizzo = r.Indirizzo, indirizzoDiretto, tipo = r.Tipo, gruppo = r.Gruppo, commento = r.Commento,
                        inLogger = r.InLogger, inTrend = r.InTrend, scalaMin = r.ScalaMin, scalaMax = r.ScalaMax,
                        valore = live?.Valore, valoreTesto = live?.ValoreTesto ?? "—", qualita = live?.Qualita ?? "Absent", istante = live?.Istante,
                        errore = live?.Errore, minimo = live?.Minimo, massimo = live?.Massimo, variazioni = live?.Variazioni ?? 0, ultimoCambiamento = live?.UltimoCambiamento,
                        mantenuto = mant is not null, valoreMantenuto = mant?.ValoreTesto
                    };
                }).ToArray();
                var trend = _trend.Select(p => new { offsetMs = p.OffsetMs, istante = p.Istante, valori = p.Valori }).ToArray();
                return new
                {
                    progettoId = project.ProjectId, nomeProgetto = project.Name, costruttore = project.Costruttore,
                    // Una tupla si serializza vuota: i suoi campi passano per nome.
                    bersaglio = new { bersaglioInfo.Id, bersaglioInfo.Tipo, bersaglioInfo.Etichetta, bersaglioInfo.Protocollo, bersaglioInfo.Descrizione, bersaglioInfo.Disponibile, bersaglioInfo.IndirizziDiretti, bersaglioInfo.Avviso },
                    connessoRichiesto = _connessoRichiesto, scritturaAbilitata = _scritturaAbilitata, mantenimentiAttivi = _mantenuti.Count,
                    intervalloPollingMs = _intervalloPollingMs, cicliPolling = _cicliPolling, durataUltimaLetturaMs = Math.Round(_durataUltimaLetturaMs, 1),
                    ultimoErroreConnessione = _ultimoErroreConnessione,
                    cpu = _statoCpu is null
                        ? new
                        {
                            protocollo = bersaglioInfo.Protocollo, destinazione = bersaglioInfo.Descrizione, statoOperativo = _connessoRichiesto ? "CONNESSO" : "OFFLINE",
                            connesso = false, puoControllareRunStop = false, osservatoIl = default(DateTimeOffset?),
                            motivoLimite = bersaglioInfo.Avviso, errore = _ultimoErroreConnessione
                        }
                        : new
                        {
                            protocollo = _statoCpu.Protocol, destinazione = _statoCpu.Endpoint, statoOperativo = _statoCpu.OperatingState,
                            connesso = _statoCpu.IsConnected, puoControllareRunStop = _statoCpu.CanControlRunStop, osservatoIl = new DateTimeOffset?(_statoCpu.ObservedAt),
                            motivoLimite = _statoCpu.LimitationReason, errore = _statoCpu.Error
                        },
                    tabellaAttivaId = attiva.Id,
                    tabelle = col.Tabelle.Select(t => new { id = t.Id, nome = t.Nome, numeroRighe = t.Righe.Count, aggiornataIl = t.AggiornataIl }).ToArray(),
                    righe = righeUi, trend, logger = _loggerAttivo?.StatoSnapshot() ?? LoggerContinuo.StatoInattivo(), registrazioni = loggerList, eventi = _eventi.ToArray()
                };
            }
        }

        // Etichetta/tipo/protocollo/descrizione per la UI, tenendo conto della scelta attuale
        // (PLC della commessa vs. PLCSIM Advanced). Va chiamato con _lock già acquisito.
        private (string Id, string Tipo, string Etichetta, string Protocollo, string Descrizione, bool Disponibile, bool IndirizziDiretti, string? Avviso) DescriviBersaglioPerUiSottoLock(ConfigurazionePlc? cfg)
        {
            // The prefix is matched case-insensitively and the rest is trimmed, e.g. "plcsim_adv:
            // L1" gives name "L1"; an empty name marks the target unavailable.
            if (_bersaglioSelezionato.StartsWith("plcsim_adv:", StringComparison.OrdinalIgnoreCase))
            {
                string nome = _bersaglioSelezionato["plcsim_adv:".Length..].Trim();
                return (_bersaglioSelezionato, "plcsim_adv", "PLCSIM Advanced · " + nome, "PLCSIM_ADV",
                    "Istanza locale «" + nome + "»", nome.Length > 0, true, null);
            }
            // With no configuration the project PLC is reported as unavailable, with guidance in
            // the warning.
            if (cfg is null) return ("plc_commessa", "plc_commessa", "PLC commessa (non configurato)", "—",
                                    "Nessun PLC configurato in PLC / Comunicazione", false, false, "Configura prima indirizzo e protocollo in PLC / Comunicazione o scegli un'istanza PLCSIM Advanced.");
            // Falls back to the host when the configured target has no description.
            string descrizione = cfg.Bersaglio().Bersaglio?.Describe() ?? cfg.Host;
            string etichetta = string.IsNullOrWhiteSpace(cfg.Famiglia) ? cfg.Protocollo : cfg.Protocollo + " · " + cfg.Famiglia;
            // Only the S7 protocol gets no run/stop warning.
            string? avviso = cfg.Protocollo == "S7" ? null : "Il protocollo " + cfg.Protocollo + " non prevede comandi remoti RUN/STOP della CPU.";
            return ("plc_commessa", "plc_commessa", etichetta + " (" + descrizione + ")", cfg.Protocollo, descrizione, true, false, avviso);
        }

        /// <summary>
        /// Clears the cached catalogue and its expiry together under the lock.
        /// </summary>
        private void InvalidaCatalogoCache()
        {
            lock (_lock)
            {
                _catalogoCache = null;
                _catalogoScadenza = DateTimeOffset.MinValue;
            }
        }
    }

    private sealed partial record MantenimentoCiclico
    {
        public DateTimeOffset AttivatoIl { get; init; }

        /// <summary>
        /// Out parameters come in a fixed order (address, type, value, text, activation time);
        /// positional deconstruction depends on it.
        /// </summary>
        public void Deconstruct(out string indirizzo, out PlcDataType tipo, out object valore, out string valoreTesto, out DateTimeOffset attivatoIl)
        {
            indirizzo = Indirizzo;
            tipo = Tipo;
            valore = Valore;
            valoreTesto = ValoreTesto;
            attivatoIl = AttivatoIl;
        }
    }

    /// <summary>
    /// One trend sample: offset in milliseconds, timestamp and a value per key, null where no
    /// number is available; StatoAsync copies these directly into the snapshot.
    /// </summary>
    private sealed record PuntoTrendLive(double OffsetMs, DateTimeOffset Istante, Dictionary<string, double?> Valori);
}
