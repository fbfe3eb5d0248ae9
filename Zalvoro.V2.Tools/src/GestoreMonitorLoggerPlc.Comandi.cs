/*
 * Dispatches one monitor-and-logger command, given as a JSON object with an "azione" field,
 * against the runtime session of a single project. Each action follows the same pattern: read and
 * clamp arguments from the JSON, change the shared session state (target, write unlock, cyclic
 * rewrites, watch table collection, logger) inside _lock, persist the table collection with
 * SalvaCollezioneSottoLock where it changed, log an event, and finish by returning the result of
 * StatoAsync. Any await (catalogue fetch, polling round, write, CPU command, logger stop) happens
 * outside the lock, because C# forbids await inside a lock statement. Actions that touch the
 * physical plant are gated twice: by the caller's consentiOperazioniOperatore flag and by
 * VerificaSbloccoOperatore.
 */
using System.Text.Json;
using Zalvoro.V2.Core;
using Zalvoro.V2.Drivers;
using ZalvoroProject = Zalvoro.V2.Core.Project;

namespace Zalvoro.V2.Tools;

/// <summary>
/// Sostituto navigabile di PLC Monitor &amp; Logger v1.0: stato tabelle/logger cablato nella
/// commessa, con strumenti IA, comandi UI e job per scrittura/riscrittura ciclica/mutua esclusione
/// mediate dalla guardia consenso/PhysicalOperation.
/// </summary>
public sealed partial class GestoreMonitorLoggerPlc : IBancoMonitorControlloPlc, IBancoMonitorLetturaPlc, IDisposable
{
    /// <summary>Stato runtime per una <see cref="Project"/>: una sessione per commessa (PlcDriver singleton).</summary>
    private sealed partial class SessioneProgetto : IDisposable
    {
        /// <summary>
        /// Returns whatever StatoAsync builds after the action; invalid input is reported by
        /// throwing ArgumentException, and refused or disallowed operations by throwing
        /// InvalidOperationException, so a caller never gets a partial result object for a failed
        /// action. taskId is only used to name a newly started logger.
        /// </summary>
        public async Task<object?> EseguiComandoMonitorPlcAsync(JsonElement cmd, ZalvoroProject project, string? taskId, bool consentiOperazioniOperatore, CancellationToken ct)
        {
            // The action name is trimmed and lower-cased before matching, so "  CPU_Run " selects
            // the "cpu_run" case; a missing field defaults to empty and is rejected on the next
            // line.
            var azione = Args.Str(cmd, "azione", "").Trim().ToLowerInvariant();
            if (azione.Length == 0) throw new ArgumentException("Parametro 'azione' obbligatorio.");

            switch (azione)
            {
                case "seleziona_bersaglio":
                {
                    var bersaglio = Args.Str(cmd, "bersaglio", "plc_commessa").Trim();
                    // Only two target forms are accepted: the project PLC, in any letter case, or
                    // any string starting with "plcsim_adv:". The part after the colon is not
                    // checked here.
                    if (!bersaglio.Equals("plc_commessa", StringComparison.OrdinalIgnoreCase)
                        && !bersaglio.StartsWith("plcsim_adv:", StringComparison.OrdinalIgnoreCase))
                        throw new ArgumentException("Bersaglio non valido: usa 'plc_commessa' oppure 'plcsim_adv:<istanza>'.");
                    lock (_lock)
                    {
                        // Nothing is reset when the same target is selected again, compared
                        // without regard to case. A real change drops the write unlock, all cyclic
                        // rewrites, the CPU state and the last connection error, so a new target
                        // always starts read-only.
                        if (!string.Equals(_bersaglioSelezionato, bersaglio, StringComparison.OrdinalIgnoreCase))
                        {
                            // The project target is stored in its canonical lower-case spelling,
                            // while a plcsim target keeps the caller's spelling.
                            _bersaglioSelezionato = bersaglio.Equals("plc_commessa", StringComparison.OrdinalIgnoreCase)
                                ? "plc_commessa" : bersaglio;
                            _scritturaAbilitata = false;
                            _mantenuti.Clear();
                            _statoCpu = null;
                            _ultimoErroreConnessione = null;
                            RegistraEventoSottoLock("bersaglio", _bersaglioSelezionato,
                                $"Bersaglio impostato su {_bersaglioSelezionato} (sola lettura).", riuscito: true);
                        }
                    }
                    // The catalogue cache is cleared outside the lock, after the target changed,
                    // so the next catalogue request is built again for the new target.
                    InvalidaCatalogoCache();
                    // The second StatoAsync argument here is the current connection request,
                    // unchanged by this action.
                    return await StatoAsync(project, _connessoRichiesto, ct);
                }

                case "connetti":
                {
                    // A numeric "intervallo_ms" is clamped to 100..5000 ms (50 becomes 100, 9000
                    // becomes 5000); if it is absent or not a number, the current polling interval
                    // is kept.
                    var intervallo = cmd.TryGetProperty("intervallo_ms", out var pi) && pi.ValueKind == JsonValueKind.Number
                        ? Math.Clamp(pi.GetInt32(), 100, 5000) : _intervalloPollingMs;
                    lock (_lock)
                    {
                        _intervalloPollingMs = intervallo;
                        _connessoRichiesto = true;
                        _ultimoErroreConnessione = null;
                        // Records the time of this UI request from the injected clock rather than
                        // from the system clock.
                        _ultimaRichiestaUi = _padre.clock.Now;
                    }
                    // One polling round runs with forzaSettaggi set and is awaited before the
                    // background polling is ensured, so connection errors from this first round
                    // are already in the state that StatoAsync returns.
                    await EseguiCicloLetturaAsync(project, forzaStatoCpu: true, ct);
                    AssicuraPollingAvviato();
                    return await StatoAsync(project, false, ct);
                }

                case "disconnetti":
                    // Disconnecting also locks writes and drops every cyclic rewrite and the CPU
                    // state, so reconnecting never resumes earlier writes on its own.
                    lock (_lock)
                    {
                        _connessoRichiesto = false;
                        _scritturaAbilitata = false;
                        _mantenuti.Clear();
                        _statoCpu = null;
                        RegistraEventoSottoLock("connessione", _bersaglioSelezionato,
                            "Monitoraggio live disconnesso e scritture bloccate.", riuscito: true);
                    }
                    // Polling is stopped after the lock is released.
                    FermaPolling();
                    return await StatoAsync(project, false, ct);

                case "imposta_polling":
                {
                    // Unlike "connetti", a missing value here falls back to 250 ms and not to the
                    // current interval; the result is clamped to 100..5000 ms.
                    var intervallo = Math.Clamp(Args.Int(cmd, "intervallo_ms", 250), 100, 5000);
                    lock (_lock) _intervalloPollingMs = intervallo;
                    return await StatoAsync(project, false, ct);
                }

                case "sblocca_scritture":
                    // Only the unlock needs the operator flag; "blocca_scritture" below has no
                    // such check, so going back to read-only is always allowed.
                    if (!consentiOperazioniOperatore)
                        throw new InvalidOperationException("Lo sblocco continuo delle scritture è riservato all'operatore umano nel banco Monitor & Logger.");
                    lock (_lock)
                    {
                        _scritturaAbilitata = true;
                        RegistraEventoSottoLock("sicurezza", _bersaglioSelezionato,
                            "Scritture abilitate manualmente dall'operatore.", riuscito: true);
                    }
                    return await StatoAsync(project, false, ct);

                case "blocca_scritture":
                    lock (_lock)
                    {
                        // Locking writes also clears every cyclic rewrite, since those rewrites
                        // are writes too.
                        _scritturaAbilitata = false;
                        _mantenuti.Clear();
                        RegistraEventoSottoLock("sicurezza", _bersaglioSelezionato,
                            "Tornato in Sola Lettura; eventuali riscritture cicliche rilasciate.", riuscito: true);
                    }
                    return await StatoAsync(project, false, ct);

                case "nuova_tabella":
                case "crea_tabella":
                {
                    var nome = Args.Str(cmd, "nome", "").Trim();
                    // CaricaOSalvaDefault is called before the lock and returns the collection
                    // record whose table list is then changed inside it.
                    var col = CaricaOSalvaDefault(project);
                    TabellaWatchPlc tabella;
                    lock (_lock)
                    {
                        // An empty name gets a numbered default from the current count, so with
                        // two tables it becomes "Watch Table 3".
                        if (nome.Length == 0) nome = $"Watch Table {col.Tabelle.Count + 1}";
                        var esistente = col.Tabelle.FirstOrDefault(t =>
                            t.Nome.Equals(nome, StringComparison.OrdinalIgnoreCase));
                        // An existing table with the same name, compared without regard to case,
                        // is reused only if "riusa_se_esiste" is JSON true; otherwise a second
                        // table with the same name is created.
                        if (esistente is not null
                            && cmd.TryGetProperty("riusa_se_esiste", out var rs)
                            && rs.ValueKind == JsonValueKind.True)
                            tabella = esistente;
                        else
                        {
                            // The id is "wt-" followed by the first 8 hex digits of a new Guid:
                            // slicing to 11 characters keeps 3 prefix characters plus 8 digits.
                            tabella = new(
                                $"wt-{Guid.NewGuid():n}"[..11],
                                nome,
                                _padre.clock.Now,
                                new List<RigaWatchPlc>());
                            col.Tabelle.Add(tabella);
                        }
                        // A record with-expression makes a shallow copy, so the new _collezione
                        // shares the same Tabelle list as col; that is why the list changes made
                        // through col elsewhere in this method are visible in _collezione.
                        _collezione = col with { TabellaAttivaId = tabella.Id };
                        // Optional initial entries are added to the new or reused table under the
                        // same lock, before the single save.
                        if (cmd.TryGetProperty("voci", out var voci) && voci.ValueKind == JsonValueKind.Array)
                            AggiungiVociATabellaSottoLock(tabella, voci);
                        SalvaCollezioneSottoLock(project);
                    }
                    // A refresh is requested only when a connection is wanted and the table has at
                    // least one row.
                    return await StatoAsync(project, _connessoRichiesto && tabella.Righe.Count > 0, ct);
                }

                case "rinomina_tabella":
                {
                    var tabId = Args.Str(cmd, "tabella_id", "").Trim();
                    var nome = Args.Str(cmd, "nome", "").Trim();
                    if (nome.Length == 0) throw new ArgumentException("Nome tabella obbligatorio.");
                    var col = CaricaOSalvaDefault(project);
                    lock (_lock)
                    {
                        // An empty "tabella_id" means the active table. Only the name and the
                        // update time change; the id and the rows stay.
                        int i = col.Tabelle.FindIndex(t => t.Id == (tabId.Length > 0 ? tabId : col.TabellaAttivaId));
                        if (i < 0) throw new ArgumentException("Watch Table non trovata.");
                        col.Tabelle[i] = col.Tabelle[i] with { Nome = nome, AggiornataIl = _padre.clock.Now };
                        SalvaCollezioneSottoLock(project);
                    }
                    return await StatoAsync(project, false, ct);
                }

                case "seleziona_tabella":
                {
                    var tabId = Args.Str(cmd, "tabella_id", "").Trim();
                    var nomeTab = Args.Str(cmd, "nome", "").Trim();
                    var col = CaricaOSalvaDefault(project);
                    lock (_lock)
                    {
                        // A table matches either by exact id or by name without regard to case;
                        // when both are given, the first table that matches either one wins.
                        var trovata = col.Tabelle.FirstOrDefault(t =>
                            (tabId.Length > 0 && t.Id == tabId)
                            || (nomeTab.Length > 0 && t.Nome.Equals(nomeTab, StringComparison.OrdinalIgnoreCase)));
                        if (trovata is null) throw new ArgumentException("Watch Table non trovata.");
                        _collezione = col with { TabellaAttivaId = trovata.Id };
                        SalvaCollezioneSottoLock(project);
                    }
                    return await StatoAsync(project, _connessoRichiesto, ct);
                }

                case "elimina_tabella":
                {
                    var tabId = Args.Str(cmd, "tabella_id", "").Trim();
                    var col = CaricaOSalvaDefault(project);
                    lock (_lock)
                    {
                        var bersaglioId = tabId.Length > 0 ? tabId : col.TabellaAttivaId;
                        // The last remaining table is never removed: its rows are cleared and its
                        // time stamp renewed, so the collection always keeps one table and an
                        // active id.
                        if (col.Tabelle.Count <= 1)
                        {
                            col.Tabelle[0].Righe.Clear();
                            col.Tabelle[0] = col.Tabelle[0] with { AggiornataIl = _padre.clock.Now };
                        }
                        else
                        {
                            // Removing an id that is not present changes nothing. If the active
                            // table was the one removed, the first remaining table becomes active.
                            col.Tabelle.RemoveAll(t => t.Id == bersaglioId);
                            if (!col.Tabelle.Any(t => t.Id == col.TabellaAttivaId))
                                _collezione = col with { TabellaAttivaId = col.Tabelle[0].Id };
                        }
                        SalvaCollezioneSottoLock(project);
                    }
                    return await StatoAsync(project, false, ct);
                }

                case "aggiungi_variabile":
                case "aggiungi_riga":
                case "aggiorna_riga":
                {
                    var rigaId = Args.Str(cmd, "riga_id", "").Trim();
                    var indirizzo = Args.Str(cmd, "indirizzo", "").Trim();
                    // The type name is normalized first and then resolved by IndirizziPlc.Tipo; a
                    // null result means the type is unknown and the command is rejected before any
                    // state changes.
                    var tipoStr = NormalizzaNomeTipo(Args.Str(cmd, "tipo", "Bool"));
                    if (indirizzo.Length == 0) throw new ArgumentException("Indirizzo variabile obbligatorio.");
                    var tipoPlc = IndirizziPlc.Tipo(tipoStr)
                        ?? throw new ArgumentException($"Tipo dato «{tipoStr}» non riconosciuto.");
                    // Address validation runs before the lock and before any row is built, so a
                    // rejected address leaves the table untouched.
                    ValidaIndirizzoSePlcCommessa(project, indirizzo, tipoStr);
                    var simbolo = Args.Str(cmd, "simbolo", "").Trim();
                    if (simbolo.Length == 0) simbolo = indirizzo;
                    var gruppo = Args.Str(cmd, "gruppo", "").Trim();
                    var commento = Args.Str(cmd, "commento", "").Trim();
                    // The logger and trend flags default to on and are turned off only by an
                    // explicit JSON false; for example "in_logger": 0 still counts as on.
                    var inLogger = !cmd.TryGetProperty("in_logger", out var il) || il.ValueKind != JsonValueKind.False;
                    var inTrend = !cmd.TryGetProperty("in_trend", out var it) || it.ValueKind != JsonValueKind.False;

                    var col = CaricaOSalvaDefault(project);
                    lock (_lock)
                    {
                        // Rows are always added to the active table, which must exist in the
                        // collection for First to succeed.
                        var tabella = col.Tabelle.First(t => t.Id == col.TabellaAttivaId);
                        // With "riga_id" the row is found by id. Without it, the row is found by
                        // the address and type pair without regard to case, so the same address
                        // with another type becomes a separate row.
                        int i = rigaId.Length > 0
                            ? tabella.Righe.FindIndex(r => r.Id == rigaId)
                            : tabella.Righe.FindIndex(r =>
                                r.Indirizzo.Equals(indirizzo, StringComparison.OrdinalIgnoreCase)
                                && r.Tipo.Equals(tipoStr, StringComparison.OrdinalIgnoreCase));
                        // An updated row keeps its old id; a new row gets "r-" followed by 8 hex
                        // digits of a Guid (10 characters).
                        var riga = new RigaWatchPlc(
                            i < 0 ? $"r-{Guid.NewGuid():n}"[..10] : tabella.Righe[i].Id,
                            simbolo, indirizzo, tipoStr, gruppo, commento, inLogger, inTrend);
                        if (i >= 0)
                            tabella.Righe[i] = riga;
                        else
                        {
                            // The row limit applies only to additions, so an existing row can
                            // still be updated when the table is full.
                            if (tabella.Righe.Count >= MaxRighePerTabella)
                                throw new InvalidOperationException(
                                    $"Massimo {MaxRighePerTabella} variabili per Watch Table: crea una seconda tabella per altri segnali.");
                            tabella.Righe.Add(riga);
                        }
                        AggiornaTimestampTabellaSottoLock(col, tabella.Id);
                        SalvaCollezioneSottoLock(project);
                    }
                    return await StatoAsync(project, _connessoRichiesto, ct);
                }

                case "aggiungi_variabili":
                case "importa_variabili":
                {
                    // The bulk add needs "voci" to be a JSON array; any other kind, or a missing
                    // field, is rejected before the collection is loaded.
                    if (!cmd.TryGetProperty("voci", out var voci) || voci.ValueKind != JsonValueKind.Array)
                        throw new ArgumentException("Parametro 'voci' obbligatorio (array di variabili).");
                    var nuovaTab = Args.Str(cmd, "nuova_tabella_nome", "").Trim();
                    var col = CaricaOSalvaDefault(project);
                    int aggiunte = 0;
                    lock (_lock)
                    {
                        TabellaWatchPlc tabella;
                        // A non-empty "nuova_tabella_nome" creates a new table and makes it
                        // active; otherwise entries go to the current active table.
                        if (nuovaTab.Length > 0)
                        {
                            tabella = new($"wt-{Guid.NewGuid():n}"[..11], nuovaTab, _padre.clock.Now, new List<RigaWatchPlc>());
                            col.Tabelle.Add(tabella);
                            _collezione = col with { TabellaAttivaId = tabella.Id };
                        }
                        else
                        {
                            tabella = col.Tabelle.First(t => t.Id == col.TabellaAttivaId);
                        }
                        aggiunte = AggiungiVociATabellaSottoLock(tabella, voci);
                        // The collection is saved only if rows were added or a table was created,
                        // so an import where every entry is skipped writes nothing.
                        if (aggiunte > 0 || nuovaTab.Length > 0)
                        {
                            AggiornaTimestampTabellaSottoLock(col, tabella.Id);
                            SalvaCollezioneSottoLock(project);
                        }
                    }
                    return await StatoAsync(project, _connessoRichiesto && aggiunte > 0, ct);
                }

                case "importa_da_catalogo":
                {
                    // The catalogue is awaited before any lock is taken. forzaRipristino is false
                    // here, so a cached catalogue may be used.
                    var catalogo = await OttieniCatalogoAsync(project, forzaRiscansione: false, ct);
                    var grpId = Args.Str(cmd, "gruppo_id", "").Trim();
                    // "query" takes precedence; "filtro" is read only as its default value.
                    var cfg = Args.Str(cmd, "query", Args.Str(cmd, "filtro", "")).Trim();
                    var catFiltro = Args.Str(cmd, "categoria", "").Trim();
                    // Either of the two field names turns on the direct-address filter; if both
                    // this and "solo_simbolici" are true, the direct filter wins (see below).
                    var soloDiretti = (cmd.TryGetProperty("solo_diretti", out var sd) && sd.ValueKind == JsonValueKind.True)
                                      || (cmd.TryGetProperty("solo_indirizzi_diretti", out var sdx) && sdx.ValueKind == JsonValueKind.True);
                    var soloSimbolici = cmd.TryGetProperty("solo_simbolici", out var ss) && ss.ValueKind == JsonValueKind.True;
                    // The import limit defaults to 400 and is clamped to 1..MaxRighePerTabella.
                    var limite = Math.Clamp(Args.Int(cmd, "limite", 400), 1, MaxRighePerTabella);
                    var nuovaTabella = Args.Str(cmd, "nuova_tabella_nome", Args.Str(cmd, "nuova_tabella", "")).Trim();
                    HashSet<string>? idsRichiesti = null;
                    if (cmd.TryGetProperty("ids", out var idsEl) && idsEl.ValueKind == JsonValueKind.Array)
                        idsRichiesti = idsEl.EnumerateArray()
                            .Where(x => x.ValueKind == JsonValueKind.String)
                            .Select(x => x.GetString()?.Trim() ?? "")
                            .Where(s => s.Length > 0)
                            .ToHashSet(StringComparer.OrdinalIgnoreCase);

                    var candidate = catalogo.Gruppi.SelectMany(g => g.Variabili);
                    // A non-empty "ids" list selects variables by catalogue id and skips the
                    // group, category, address-kind and text filters entirely.
                    if (idsRichiesti is { Count: > 0 })
                    {
                        candidate = candidate.Where(v => idsRichiesti.Contains(v.Id));
                    }
                    else
                    {
                        // A group id takes precedence over a category; with neither, candidates
                        // come from every group.
                        if (grpId.Length > 0)
                            candidate = catalogo.Gruppi.Where(g => g.Id.Equals(grpId, StringComparison.OrdinalIgnoreCase))
                                .SelectMany(g => g.Variabili);
                        else if (catFiltro.Length > 0)
                            candidate = catalogo.Gruppi.Where(g => g.Categoria.Equals(catFiltro, StringComparison.OrdinalIgnoreCase))
                                .SelectMany(g => g.Variabili);
                        if (soloDiretti) candidate = candidate.Where(v => v.IndirizzoDiretto);
                        else if (soloSimbolici) candidate = candidate.Where(v => !v.IndirizzoDiretto);
                        if (cfg.Length > 0)
                        {
                            // Every space-separated term must occur, without regard to case, in at
                            // least one of symbol, address, group or comment; for example "motor
                            // temp" keeps only variables that match both words.
                            var termini = cfg.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                            candidate = candidate.Where(v => termini.All(t =>
                                v.Simbolo.Contains(t, StringComparison.OrdinalIgnoreCase)
                                || v.Indirizzo.Contains(t, StringComparison.OrdinalIgnoreCase)
                                || v.Gruppo.Contains(t, StringComparison.OrdinalIgnoreCase)
                                || v.Commento.Contains(t, StringComparison.OrdinalIgnoreCase)));
                        }
                    }

                    // The limit is applied before duplicates are skipped, so with limite 10 and 3
                    // of those 10 already in the table at most 7 rows are added.
                    var scelte = candidate.Take(limite).ToList();
                    // No match throws before the collection is touched, so no empty table is
                    // created.
                    if (scelte.Count == 0)
                        throw new InvalidOperationException("Nessuna variabile del catalogo corrisponde ai criteri selezionati.");

                    var col = CaricaOSalvaDefault(project);
                    int aggiunte = 0;
                    lock (_lock)
                    {
                        TabellaWatchPlc tabella;
                        if (nuovaTabella.Length > 0)
                        {
                            tabella = new($"wt-{Guid.NewGuid():n}"[..11], nuovaTabella, _padre.clock.Now, new List<RigaWatchPlc>());
                            col.Tabelle.Add(tabella);
                            _collezione = col with { TabellaAttivaId = tabella.Id };
                        }
                        else
                        {
                            tabella = col.Tabelle.First(t => t.Id == col.TabellaAttivaId);
                        }
                        foreach (var v in scelte)
                        {
                            if (tabella.Righe.Count >= MaxRighePerTabella) break;
                            // Duplicates are detected by address alone, ignoring type, unlike
                            // "aggiungi_riga", which matches address and type.
                            if (tabella.Righe.Any(r => r.Indirizzo.Equals(v.Indirizzo, StringComparison.OrdinalIgnoreCase)))
                                continue;
                            // Imported rows always go to the logger; trend is on only while the
                            // table has fewer than 8 rows before the add, so only the first 8 rows
                            // of a table get trend.
                            tabella.Righe.Add(new RigaWatchPlc(
                                $"r-{Guid.NewGuid():n}"[..10],
                                v.Simbolo, v.Indirizzo, v.Tipo, v.Gruppo, v.Commento,
                                InLogger: true, InTrend: tabella.Righe.Count < 8));
                            aggiunte++;
                        }
                        if (aggiunte > 0 || nuovaTabella.Length > 0)
                        {
                            AggiornaTimestampTabellaSottoLock(col, tabella.Id);
                            SalvaCollezioneSottoLock(project);
                            // The import event is logged only when something changed, in the same
                            // condition as the save.
                            RegistraEventoSottoLock("import", _bersaglioSelezionato,
                                $"Importate {aggiunte} variabili nella tabella «{tabella.Nome}».", riuscito: true);
                        }
                    }
                    return await StatoAsync(project, _connessoRichiesto && aggiunte > 0, ct);
                }

                case "genera_tabelle_automatiche":
                {
                    // Generation needs at least one catalogue group; an empty catalogue throws
                    // before anything is changed.
                    var catalogo = await OttieniCatalogoAsync(project, forzaRiscansione: false, ct);
                    if (catalogo.Gruppi.Count == 0)
                        throw new InvalidOperationException("Nessuna variabile rilevata nelle fonti della commessa.");
                    var cfgPlc = _padre.configurazionePlc.Invoke(project.ProjectId);
                    bool dirette;
                    // Direct addresses are used only for the project PLC, only when its protocol
                    // is neither "OpcUa" nor "EtherNetIp", and only when the catalogue has direct
                    // addresses; a plcsim target or one of those protocols always uses all
                    // variables.
                    lock (_lock)
                        dirette = _bersaglioSelezionato.StartsWith("plcsim_adv:", StringComparison.OrdinalIgnoreCase)
                            ? false
                            : cfgPlc?.Protocollo is "OpcUa" or "EtherNetIp"
                                ? false
                                : catalogo.TotaleDiretti > 0;
                    // At most 8 groups are used, ordered by their count of direct variables or of
                    // all variables. If direct mode leaves no group, the fallback takes the 6
                    // largest groups by total.
                    var gruppi = (dirette
                            ? catalogo.Gruppi.Where(g => g.Diretti > 0).OrderByDescending(g => g.Diretti)
                            : catalogo.Gruppi.OrderByDescending(g => g.Totale))
                        .Take(8).ToList();
                    if (gruppi.Count == 0)
                        gruppi = catalogo.Gruppi.OrderByDescending(g => g.Totale).Take(6).ToList();

                    var col = CaricaOSalvaDefault(project);
                    int creati = 0, totaleVar = 0;
                    lock (_lock)
                    {
                        // A collection made only of one empty table is cleared first, so the
                        // generated tables replace that placeholder instead of sitting beside it.
                        if (col.Tabelle.Count == 1 && col.Tabelle[0].Righe.Count == 0)
                            col.Tabelle.Clear();

                        string? primaTab = null;
                        foreach (var g in gruppi)
                        {
                            // Each group adds at most 200 candidates, and each table is still
                            // capped at MaxRighePerTabella rows.
                            var candidati = (dirette ? g.Variabili.Where(v => v.IndirizzoDiretto) : g.Variabili).Take(200).ToList();
                            if (candidati.Count == 0) continue;
                            // Table names are cut to 42 characters, and a table whose name already
                            // exists is filled again instead of duplicated; only newly created
                            // tables count in "creati".
                            var nomeTab = g.Nome.Length > 42 ? g.Nome[..42] : g.Nome;
                            var esistente = col.Tabelle.FirstOrDefault(t => t.Nome.Equals(nomeTab, StringComparison.OrdinalIgnoreCase));
                            var tabella = esistente ?? new TabellaWatchPlc(
                                $"wt-{Guid.NewGuid():n}"[..11], nomeTab, _padre.clock.Now, new List<RigaWatchPlc>());
                            if (esistente is null)
                            {
                                col.Tabelle.Add(tabella);
                                creati++;
                            }
                            // The first table used, new or existing, becomes the active one.
                            primaTab ??= tabella.Id;
                            foreach (var v in candidati)
                            {
                                if (tabella.Righe.Count >= MaxRighePerTabella) break;
                                if (tabella.Righe.Any(r => r.Indirizzo.Equals(v.Indirizzo, StringComparison.OrdinalIgnoreCase))) continue;
                                tabella.Righe.Add(new RigaWatchPlc(
                                    $"r-{Guid.NewGuid():n}"[..10],
                                    v.Simbolo, v.Indirizzo, v.Tipo, v.Gruppo, v.Commento,
                                    InLogger: true, InTrend: tabella.Righe.Count < 8));
                                totaleVar++;
                            }
                            AggiornaTimestampTabellaSottoLock(col, tabella.Id);
                        }
                        // If every group had no candidates and the placeholder was cleared, a
                        // table with the fixed id "principale" is created, so the active id always
                        // points at an existing table.
                        if (col.Tabelle.Count == 0)
                            col.Tabelle.Add(new TabellaWatchPlc("principale", "Watch Table 1", _padre.clock.Now, new List<RigaWatchPlc>()));
                        _collezione = col with { TabellaAttivaId = primaTab ?? col.Tabelle[0].Id };
                        SalvaCollezioneSottoLock(project);
                        RegistraEventoSottoLock("import", _bersaglioSelezionato,
                            $"Generate {creati} Watch Table tematiche ({totaleVar} variabili importate dal progetto).", riuscito: true);
                    }
                    return await StatoAsync(project, _connessoRichiesto && totaleVar > 0, ct);
                }

                case "assegna_numero_db":
                {
                    // The block name comes from "blocco" or else "db", with surrounding quotes
                    // removed; the number comes from "numero_db" or else "numero".
                    var blocco = Args.Str(cmd, "blocco", Args.Str(cmd, "db", "")).Trim().Trim('"');
                    var numeroDb = Args.Int(cmd, "numero_db", Args.Int(cmd, "numero", 0));
                    if (blocco.Length == 0) throw new ArgumentException("Nome del Data Block obbligatorio (es. DB_THERMAL_TEST).");
                    // 0 removes the mapping for the block; values from 1 to 65535 set it.
                    if (numeroDb is < 0 or > 65535) throw new ArgumentException("Numero DB non valido (usa 1..65535, oppure 0 per rimuovere l'associazione).");
                    var col = CaricaOSalvaDefault(project);
                    lock (_lock)
                    {
                        // The map is copied into a new case-insensitive dictionary and swapped in
                        // with a with-expression, so the dictionary held by the previous
                        // collection record is not changed by this code.
                        var mappa = col.MappaNumeriDb is not null
                            ? new Dictionary<string, int>(col.MappaNumeriDb, StringComparer.OrdinalIgnoreCase)
                            : new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                        if (numeroDb == 0) mappa.Remove(blocco);
                        else mappa[blocco] = numeroDb;
                        _collezione = col with { MappaNumeriDb = mappa };
                        SalvaCollezioneSottoLock(project);
                    }

                    // Se il simbolo o l'indirizzo di una riga corrisponde a una variabile del blocco nel catalogo,
                    // riscrive il campo `indirizzo` delle righe in WatchTable con l'indirizzo del catalogo.
                    var miniCatalogo = await OttieniCatalogoAsync(project, forzaRiscansione: true, ct);
                    if (numeroDb > 0)
                    {
                        // The lookup maps each catalogue symbol that contains the block name, with
                        // quotes stripped, to its catalogue address.
                        var nomiCatalogo = miniCatalogo.Gruppi
                            .SelectMany(g => g.Variabili)
                            .Where(v => v.Simbolo.Contains(blocco, StringComparison.OrdinalIgnoreCase)
                                    || v.Simbolo.Contains(blocco.Trim('"'), StringComparison.OrdinalIgnoreCase))
                            .ToDictionary(v => v.Simbolo.Replace("\"", ""), v => v.Indirizzo, StringComparer.OrdinalIgnoreCase);
                        if (nomiCatalogo.Count > 0)
                        {
                            lock (_lock)
                            {
                                // The loop walks the tables of _collezione, which share their list
                                // with col, and matches each row by its symbol or else its
                                // address, both with quotes stripped; for example a row with
                                // symbol "\"DB_X\".Temp" matches key DB_X.Temp and gets the
                                // catalogue address.
                                foreach (var tab in _collezione.Tabelle)
                                {
                                    for (int i = 0; i < tab.Righe.Count; i++)
                                    {
                                        var r = tab.Righe[i];
                                        var sim = r.Simbolo.Replace("\"", "");
                                        var ind = r.Indirizzo.Replace("\"", "");
                                        if (nomiCatalogo.TryGetValue(sim, out var nuovoIndirizzo) ||
                                            nomiCatalogo.TryGetValue(ind, out nuovoIndirizzo))
                                            tab.Righe[i] = r with { Indirizzo = nuovoIndirizzo };
                                    }
                                }
                                // The collection is saved a second time only when the catalogue
                                // had matching symbols; the map itself was already saved above.
                                SalvaCollezioneSottoLock(project);
                            }
                        }
                    }

                    lock (_lock)
                    {
                        // The event is logged in its own lock after the awaited catalogue fetch.
                        RegistraEventoSottoLock("import", _bersaglioSelezionato,
                            numeroDb > 0 ? $"Associato blocco «{blocco}» → DB{numeroDb}." : $"Rimossa associazione numero DB per «{blocco}».", riuscito: true);
                    }
                    return await StatoAsync(project, _connessoRichiesto, ct);
                }

                case "collega_sessione_tia":
                {
                    // A missing Openness environment, either because no factory is set or because
                    // it returns null, throws before the arguments are read.
                    var tia = _padre.ambienteTia?.Invoke(project.ProjectId)
                        ?? throw new InvalidOperationException("Ambiente TIA Portal Openness non disponibile per questa commessa.");
                    var pid = Args.Int(cmd, "pid", 0);
                    var percorso = Args.Str(cmd, "percorso_progetto", "").Trim();
                    // Both a positive pid and a non-empty project path are needed before Attach is
                    // called.
                    if (pid <= 0 || percorso.Length == 0)
                        throw new ArgumentException("Indica pid e percorso_progetto della sessione TIA aperta.");
                    var sessione = tia.Attach(project.ProjectId, pid, percorso);
                    // The catalogue cache is cleared after a successful attach, so later imports
                    // are built with the linked session.
                    InvalidaCatalogoCache();
                    lock (_lock)
                    {
                        RegistraEventoSottoLock("import", _bersaglioSelezionato,
                            $"Collegata in lettura sessione TIA Portal PID {sessione.Pid} ({Path.GetFileName(sessione.ProjectPath)}).",
                            riuscito: true);
                    }
                    return await StatoAsync(project, false, ct);
                }

                case "rimuovi_riga":
                {
                    var rigaId = Args.Str(cmd, "riga_id", "").Trim();
                    var ind = Args.Str(cmd, "indirizzo", "").Trim();
                    var col = CaricaOSalvaDefault(project);
                    lock (_lock)
                    {
                        var tabella = col.Tabelle.First(t => t.Id == col.TabellaAttivaId);
                        // Rows can be removed by id, by address without regard to case, or by
                        // both; every matching row in the active table is removed.
                        var daRimuovere = tabella.Righe
                            .Where(r => (rigaId.Length > 0 && r.Id == rigaId)
                                     || (ind.Length > 0 && r.Indirizzo.Equals(ind, StringComparison.OrdinalIgnoreCase)))
                            .ToList();
                        foreach (var r in daRimuovere)
                        {
                            tabella.Righe.Remove(r);
                            // Any cyclic rewrite keyed by the removed row's address and type is
                            // dropped as well.
                            _mantenuti.Remove(ChiaveIndirizzo(r.Indirizzo, r.Tipo));
                        }
                        // Nothing is saved when no row matched.
                        if (daRimuovere.Count > 0)
                        {
                            AggiornaTimestampTabellaSottoLock(col, tabella.Id);
                            SalvaCollezioneSottoLock(project);
                        }
                    }
                    return await StatoAsync(project, false, ct);
                }

                case "svuota_tabella":
                {
                    var col = CaricaOSalvaDefault(project);
                    lock (_lock)
                    {
                        var tabella = col.Tabelle.First(t => t.Id == col.TabellaAttivaId);
                        // Besides the active table's rows, this clears every cyclic rewrite and
                        // all trend data, including entries for rows in other tables.
                        tabella.Righe.Clear();
                        _mantenuti.Clear();
                        _trend.Clear();
                        AggiornaTimestampTabellaSottoLock(col, tabella.Id);
                        SalvaCollezioneSottoLock(project);
                    }
                    return await StatoAsync(project, false, ct);
                }

                case "imposta_flag_riga":
                {
                    var rigaId = Args.Str(cmd, "riga_id", "").Trim();
                    var col = CaricaOSalvaDefault(project);
                    lock (_lock)
                    {
                        var tabella = col.Tabelle.First(t => t.Id == col.TabellaAttivaId);
                        int i = tabella.Righe.FindIndex(r => r.Id == rigaId);
                        if (i < 0) throw new ArgumentException("Variabile non trovata nella tabella attiva.");
                        var riga = tabella.Righe[i];
                        // Each flag changes only when the JSON value is a boolean; a missing or
                        // non-boolean value keeps the current setting of the row.
                        bool inLogger = cmd.TryGetProperty("in_logger", out var il)
                                        && il.ValueKind is JsonValueKind.True or JsonValueKind.False
                            ? il.GetBoolean() : riga.InLogger;
                        bool inTrend = cmd.TryGetProperty("in_trend", out var it)
                                       && it.ValueKind is JsonValueKind.True or JsonValueKind.False
                            ? it.GetBoolean() : riga.InTrend;
                        tabella.Righe[i] = riga with { InLogger = inLogger, InTrend = inTrend };
                        AggiornaTimestampTabellaSottoLock(col, tabella.Id);
                        SalvaCollezioneSottoLock(project);
                    }
                    return await StatoAsync(project, false, ct);
                }

                case "azzera_statistiche":
                    lock (_lock)
                    {
                        // Each live value's minimum and maximum are reset to its current value as
                        // converted by ProvaNumero, and its change count goes back to zero; trend
                        // history is cleared as well.
                        foreach (var v in _livePerIndirizzo.Values)
                        {
                            var numero = ProvaNumero(v.Valore, v.Qualita);
                            v.Minimo = numero;
                            v.Massimo = numero;
                            v.Variazioni = 0;
                        }
                        _trend.Clear();
                    }
                    return await StatoAsync(project, false, ct);

                case "scrivi":
                case "impulso":
                {
                    // Writes need both the caller's operator flag and the session's operator
                    // unlock, checked in that order.
                    if (!consentiOperazioniOperatore)
                        throw new InvalidOperationException("La scrittura richiede lo strumento plc_scrivi_indirizzo con consenso PhysicalOperation.");
                    VerificaSbloccoOperatore();
                    var indirizzo = Args.Str(cmd, "indirizzo", "").Trim();
                    var tipo = Args.Str(cmd, "tipo", "Bool").Trim();
                    cmd.TryGetProperty("valore", out var valore);
                    // Only "impulso" uses a duration, defaulting to 500 ms and clamped to
                    // 100..10000; a plain write passes 0.
                    var durata = azione == "impulso"
                        ? Math.Clamp(Args.Int(cmd, "durata_ms", 500), 100, 10000) : 0;
                    // The rest value, if present, is passed as the raw JsonElement boxed as an
                    // object; otherwise null is passed.
                    object? riposo = cmd.TryGetProperty("valore_riposo", out var rip) ? rip : null;
                    // The gate was already checked above, and ScriviAsync is called with
                    // consentiOperazioniOperatore false and origin "operatore".
                    var esito = await InviaImpulsoAsync(project, indirizzo, tipo, valore, origine: "operatore",
                        motivo: azione == "impulso" ? $"Impulso {durata} ms dal banco" : "Scrittura manuale dal banco", ct,
                        autorizzataEsplicitamente: false, bersaglioRichiesto: null, impulsoMs: durata, valoreRiposoRaw: riposo);
                    // A refused write becomes an exception carrying the controller error or a
                    // default message.
                    if (!esito.Accettata)
                        throw new InvalidOperationException(esito.Errore ?? "Scrittura rifiutata dal controllore.");
                    return await StatoAsync(project, false, ct);
                }

                case "mantieni":
                {
                    // A cyclic rewrite uses the same two checks as a single write.
                    if (!consentiOperazioniOperatore)
                        throw new InvalidOperationException("La riscrittura ciclica da PC è riservata all'operatore umano nel banco Monitor & Logger.");
                    VerificaSbloccoOperatore();
                    var indirizzo = Args.Str(cmd, "indirizzo", "").Trim();
                    var tipo = NormalizzaNomeTipo(Args.Str(cmd, "tipo", "Bool"));
                    var tipoPlc = IndirizziPlc.Tipo(tipo)
                        ?? throw new ArgumentException($"Tipo «{tipo}» non valido.");
                    // The rewrite is turned on unless "attivo" is JSON false; the key built from
                    // address and type identifies it in _mantenuti.
                    var attivo = !cmd.TryGetProperty("attivo", out var at) || at.ValueKind != JsonValueKind.False;
                    var chiave = ChiaveIndirizzo(indirizzo, tipo);
                    // Turning the rewrite off only removes the entry and logs it; no value is
                    // written.
                    if (!attivo)
                    {
                        lock (_lock)
                        {
                            _mantenuti.Remove(chiave);
                            RegistraEventoSottoLock("mantieni", _bersaglioSelezionato,
                                $"Rilasciata riscrittura ciclica PC su {indirizzo}.", riuscito: true);
                        }
                        return await StatoAsync(project, _connessoRichiesto, ct);
                    }
                    // Prima scrittura confermata; la riscrittura ciclica è registrata solo se ha successo.
                    string? erroreValore = null;
                    object? valore = null;
                    // The value must be present and convertible to the resolved PLC type;
                    // conversion errors from PlcValueParser become the exception message.
                    if (!cmd.TryGetProperty("valore", out var rawValore)
                        || !PlcValueParser.TryConvert(rawValore, tipoPlc, out valore, out erroreValore))
                        throw new ArgumentException(erroreValore ?? "Valore non valido per la riscrittura ciclica.");
                    var esito = await InviaImpulsoAsync(project, indirizzo, tipo, valore, origine: "operatore",
                        motivo: "Attivazione riscrittura ciclica PC", ct,
                        autorizzataEsplicitamente: false, bersaglioRichiesto: null, impulsoMs: 0, valoreRiposoRaw: null);
                    if (!esito.Accettata)
                        throw new InvalidOperationException(esito.Errore ?? "Scrittura iniziale rifiutata.");
                    lock (_lock)
                    {
                        // The entry stores the converted value, its text form and the start time;
                        // the same key replaces any earlier rewrite on that address and type.
                        _mantenuti[chiave] = new MantenimentoCiclico(indirizzo, tipoPlc, valore,
                            FormattaValore(valore), _padre.clock.Now);
                        // A rewrite also turns on the connection request and makes sure polling
                        // runs.
                        _connessoRichiesto = true;
                        RegistraEventoSottoLock("mantieni", _bersaglioSelezionato,
                            $"Riscrittura ciclica PC attiva su {indirizzo} = {FormattaValore(valore)} (nota: non è forzatura hardware FRCE).", riuscito: true);
                    }
                    AssicuraPollingAvviato();
                    return await StatoAsync(project, false, ct);
                }

                case "rilascia_tutto":
                    lock (_lock)
                    {
                        // Release needs no operator check; the event is logged only if at least
                        // one rewrite was active.
                        var n = _mantenuti.Count;
                        _mantenuti.Clear();
                        if (n > 0)
                            RegistraEventoSottoLock("mantieni", _bersaglioSelezionato,
                                $"Rilasciate tutte le {n} riscritture cicliche PC.", riuscito: true);
                    }
                    return await StatoAsync(project, _connessoRichiesto, ct);

                case "cpu_stop":
                case "cpu_run":
                {
                    // CPU run or stop uses the same two checks as writes.
                    if (!consentiOperazioniOperatore)
                        throw new InvalidOperationException("Il cambio stato CPU richiede lo strumento plc_comanda_cpu con consenso PhysicalOperation.");
                    VerificaSbloccoOperatore();
                    var run = azione == "cpu_run";
                    var stato = await ComandaCpuAsync(project, null, run, autorizzataEsplicitamente: false,
                        origine: "operatore", motivo: $"Comando manuale {(run ? "RUN" : "STOP")} dal banco", ct);
                    // A non-blank Error in the returned CPU state becomes an exception, so a
                    // failed command does not return a normal state.
                    if (!string.IsNullOrWhiteSpace(stato.Error))
                        throw new InvalidOperationException(stato.Error);
                    return await StatoAsync(project, false, ct);
                }

                case "logger_avvia":
                {
                    // Sampling interval defaults to 200 ms, clamped to 50..60000. A numeric
                    // "durata_secondi" is clamped to 0..86400; 0, also used when the field is
                    // missing, is logged as continuous recording.
                    var intervallo = Math.Clamp(Args.Int(cmd, "intervallo_ms", 200), 50, 60000);
                    var durataSec = cmd.TryGetProperty("durata_secondi", out var dur)
                                    && dur.ValueKind == JsonValueKind.Number
                        ? Math.Clamp(dur.GetDouble(), 0, 86400) : 0.0;
                    var nome = Args.Str(cmd, "nome", "").Trim();

                    var triggerInd = Args.Str(cmd, "trigger_indirizzo", "").Trim();
                    var triggerCond = Args.Str(cmd, "trigger_condizione", "cambiamento").Trim().ToLowerInvariant();
                    var triggerVal = Args.StrOrNull(cmd, "trigger_valore");
                    // The trigger condition defaults to "cambiamento", and pre-trigger samples
                    // default to 20, clamped to 1..500.
                    var preTrigger = Math.Clamp(Args.Int(cmd, "pre_trigger_campioni", 20), 1, 500);

                    var tabella = TabellaAttiva(project);
                    var canali = tabella.Righe.Where(r => r.InLogger).ToList();
                    // If no row is marked for the logger, every row of the active table is
                    // recorded instead; an empty table throws.
                    if (canali.Count == 0) canali = tabella.Righe.ToList();
                    if (canali.Count == 0)
                        throw new InvalidOperationException("Aggiungi o importa almeno una variabile nella Watch Table prima di avviare il Data Logger.");
                    // A trigger address, if given, must match one of the recorded channels without
                    // regard to case.
                    if (triggerInd.Length > 0
                        && !canali.Any(c => c.Indirizzo.Equals(triggerInd, StringComparison.OrdinalIgnoreCase)))
                        throw new ArgumentException($"Il canale di trigger «{triggerInd}» deve essere tra le variabili selezionate per il logger.");

                    LoggerContinuo? vecchio;
                    LoggerContinuo nuovo;
                    lock (_lock)
                    {
                        // The new logger is created and published under the lock, and the previous
                        // one is kept so it can be stopped after the lock is released.
                        vecchio = _loggerAttivo;
                        var bersaglio = _bersaglioSelezionato;
                        _connessoRichiesto = true;
                        nuovo = new LoggerContinuo(this, project, bersaglio, canali, intervallo, durataSec,
                            nome.Length > 0 ? nome : tabella.Nome,
                            triggerInd, triggerCond, triggerVal, preTrigger,
                            string.IsNullOrWhiteSpace(taskId) ? "monitor-logger" : taskId!);
                        _loggerAttivo = nuovo;
                        RegistraEventoSottoLock("logger", bersaglio,
                            $"Data Logger avviato ({canali.Count} canali @ {intervallo} ms"
                            + (durataSec > 0 ? $", {durataSec:0.#} s" : ", continuo") + ").", riuscito: true);
                    }
                    // The old logger is stopped and awaited before the new one starts.
                    if (vecchio is not null)
                        await vecchio.FermaAsync("Sostituito da una nuova registrazione.");
                    nuovo.Avvia();
                    AssicuraPollingAvviato();
                    // Waits min(150, interval) ms before reading the state, so the result can
                    // include the first sample: 150 ms for the default 200 ms interval, 50 ms for
                    // a 50 ms interval.
                    await Task.Delay(Math.Min(150, intervallo), ct); // primo campione
                    return await StatoAsync(project, false, ct);
                }

                case "logger_ferma":
                {
                    LoggerContinuo? logger;
                    // The active logger is read under the lock and stopped outside it, because
                    // FermaAsync is awaited.
                    lock (_lock) logger = _loggerAttivo;
                    if (logger is not null)
                    {
                        await logger.FermaAsync("Registrazione fermata.");
                        lock (_lock)
                        {
                            // _loggerAttivo is cleared only if it still refers to the logger that
                            // was stopped, so a logger started by another "logger_avvia" during
                            // the await is left in place.
                            if (ReferenceEquals(_loggerAttivo, logger)) _loggerAttivo = null;
                            RegistraEventoSottoLock("logger", _bersaglioSelezionato,
                                $"Data Logger salvato ({logger.CampioniRegistrati} campioni → {logger.PercorsoRelativoCsv}).", riuscito: true);
                        }
                    }
                    return await StatoAsync(project, false, ct);
                }

                default:
                    // Any other action name is rejected and quoted in the message.
                    throw new ArgumentException($"Azione Monitor & Logger non riconosciuta: «{azione}».");
            }
        }
    }
}
