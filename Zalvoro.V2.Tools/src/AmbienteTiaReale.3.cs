/*
 * Talks to a bridge executable over line-delimited JSON on stdin and stdout, one request and one
 * reply line at a time under _serratura. Domanda is the single path to the bridge: it starts the
 * process through Assicura when needed, numbers the request, writes it, waits in LeggiRiga with a
 * per-command timeout and turns an ok:false reply into an InvalidOperationException. Sessions
 * attached per project live in _collegate, and those this side owns are also kept in
 * _istanzePossedute so Dispose can save and detach them. Once project creation is involved,
 * timeouts and bridge exits freeze the object instead of discarding the process and its
 * references; nothing in the class clears a freeze.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Zalvoro.V2.Formati;

namespace Zalvoro.V2.Tools;

/// <summary>
/// TIA reale: il lato Zalvoro parla con il ponte attraverso JSON su stdin/stdout.
/// Un solo processo del ponte per tutte le sessioni.
/// </summary>
public sealed class AmbienteTiaReale : ITiaArchivioFinale, IAmbienteTia, IDisposable, ITiaProjectEngineering,
    ITiaOwnershipEngineering, ITiaHardwareEngineering, IHmiTia, ITiaHmiEngineering, ITiaTagEditing
{
    /// <summary>
    /// Executable path; Assicura checks that it exists on each start.
    /// </summary>
    private readonly string _ponte;
    /// <summary>
    /// Caller predicate for paths outside the managed root; ECopia consults it only after Gestita
    /// fails.
    /// </summary>
    private readonly Func<string, bool> _eCopiaDiLavoro;
    private readonly Func<string> _radiceCopie;
    /// <summary>
    /// Absolute managed copies root, or empty when not configured; empty makes Gestita always false
    /// and PreparaCopia refuse.
    /// </summary>
    private readonly string _radiceGestita;
    private Process? _processo;
    private StreamWriter? _verso;
    private StreamReader? _da;
    /// <summary>
    /// Incremented under the lock for every request, avvia included, and not reset when the bridge
    /// restarts.
    /// </summary>
    private int _contatore;
    /// <summary>
    /// Once set, every later Domanda throws _motivoDelGelo, and Dispose either refuses to close or
    /// skips saving and detaching.
    /// </summary>
    private bool _congelato;
    /// <summary>
    /// Set by the first crea_progetto or by a report listing any instance, and never cleared; from
    /// then on failures keep the bridge and references instead of discarding them.
    /// </summary>
    private bool _gestisceCreazioniEngineering;
    /// <summary>
    /// True while ownership is unconfirmed: raised when a creation is sent, dropped by a successful
    /// CreaProgetto, otherwise reset from the report's completo flag.
    /// </summary>
    private bool _ownershipEngineeringDaRileggere;
    private string _motivoDelGelo = "";
    /// <summary>
    /// _collegate maps project id to attached session; _istanzePossedute holds the ids whose
    /// instance this side owns; _creazioniEngineeringDaVerificare maps an id, or sconosciuta, to
    /// the raw report entry or note of an instance whose state was not confirmed.
    /// </summary>
    private readonly Dictionary<string, TiaSession> _collegate = new(StringComparer.Ordinal);
    private readonly HashSet<string> _istanzePossedute = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _creazioniEngineeringDaVerificare = new(StringComparer.Ordinal);

    /// <summary>
    /// Held for each round trip, so requests never interleave on the pipes; the lock is reentrant,
    /// which lets Dispose and Detach call back into Domanda while holding it.
    /// </summary>
    private readonly object _serratura = new();

    /// <summary>
    /// Two minutes for quick queries, twenty for compiling, exporting and catalog or variable
    /// reads, forty-five for writes and plans.
    /// </summary>
    private static readonly TimeSpan AttesaLunga = TimeSpan.FromMinutes(20);
    private static readonly TimeSpan AttesaNormale = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan AttesaScrittura = TimeSpan.FromMinutes(45);

    public AmbienteTiaReale(string percorsoPonte, string versione,
        Func<string, bool> eCopiaDiLavoro, Func<string> radiceCopie, string radiceGestita = "")
    {
        _ponte = percorsoPonte;
        // Tollera il formato con il prefisso ("V20", come lo scrivono le regole e l'elenco delle installazioni).
        Versione = (versione ?? "").Trim().TrimStart('V', 'v');
        _eCopiaDiLavoro = eCopiaDiLavoro;
        _radiceCopie = radiceCopie;
        // Resolved once here; a blank setting means no managed root.
        _radiceGestita = string.IsNullOrWhiteSpace(radiceGestita) ? "" : Path.GetFullPath(radiceGestita);
    }

    /// <summary>
    /// Prefix match on the absolute path plus a trailing separator, ignoring case: with root
    /// C:\copie, C:\copie\p\x matches, while C:\copie2\x and the root itself do not.
    /// </summary>
    private bool Gestita(string percorso)
        => _radiceGestita.Length > 0
           && Path.GetFullPath(percorso).StartsWith(
               Path.TrimEndingDirectorySeparator(_radiceGestita) + Path.DirectorySeparatorChar,
               StringComparison.OrdinalIgnoreCase);

    private bool ECopia(string percorso) => Gestita(percorso) || _eCopiaDiLavoro(percorso);

    /// <summary>
    /// Requires an attached session; a project inside the managed root gets that root, otherwise
    /// the configured copies root is read afresh.
    /// </summary>
    private string RadicePer(string projectId) => Gestita(Require(projectId).ProjectPath)
        ? _radiceGestita
        : _radiceCopie();

    /// <summary>
    /// La versione di TIA su cui lavora il banco, dall'impostazione «tia.versione»: il ponte la riceve all'avvio.
    /// </summary>
    public string Versione { get; }
    public bool Simulato => false;
    public string Provenienza => "TIA Portal V" + Versione + " reale (Openness)";

    public string? HangOnPhysicalTool => null;

    /// <summary>
    /// Only checks that the file exists; nothing is started.
    /// </summary>
    public static bool Disponibile(string percorsoPonte) => File.Exists(percorsoPonte);

    // -- Ciclo di vita del processo -------------------------------------------

    /// <summary>
    /// Accende il ponte se non c'è già. Un ponte già avviato si lascia stare.
    /// </summary>
    private void Assicura()
    {
        // A running process is reused at once; only a missing or exited one goes on to the checks
        // and the restart.
        if (_processo is { HasExited: false }) return;

        // A dead bridge is not restarted while owned or unconfirmed instances exist, because the
        // restart below would clear _istanzePossedute and lose those references.
        if (_gestisceCreazioniEngineering && (_ownershipEngineeringDaRileggere || _istanzePossedute.Count > 0 || _creazioniEngineeringDaVerificare.Count > 0))
            throw new InvalidOperationException(
                "Il ponte è interrotto con istanze TIA possedute dall'esito da verificare: non vengono dimenticate né riaperte automaticamente.");

        // La versione è un contratto col ponte: sbagliarla apre i progetti CONVERTITI, e la conversione non si annulla.
        if (string.IsNullOrWhiteSpace(Versione))
            throw new InvalidOperationException(
                "Versione di TIA non configurata: impostala prima di collegarti (impostazione «tia.versione»). " +
                "Aprire un progetto con la versione sbagliata lo converte, e la conversione non si annulla.");

        if (!File.Exists(_ponte))
            throw new InvalidOperationException(
                "Il ponte verso TIA non è installato (" + _ponte +
                "). Reinstalla Zalvoro: senza di esso si può lavorare solo sul TIA simulato.");

        // Le sessioni collegate a un ponte caduto non valgono più: si dimenticano e si chiede di ricollegarsi.
        var eranoCollegate = _collegate.Count > 0;
        // Owned ids can be lost here only when creations are not managed; the check above stops
        // the other case.
        _collegate.Clear(); _istanzePossedute.Clear();

        // All three streams are redirected, and UTF-8 without a byte-order mark is used both ways,
        // so the first line exchanged carries no BOM in front of the JSON.
        var avvio = new ProcessStartInfo(_ponte)
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            UseShellExecute = false, CreateNoWindow = true,
            StandardOutputEncoding = new UTF8Encoding(false), StandardInputEncoding = new UTF8Encoding(false),
        };
        _processo = Process.Start(avvio) ?? throw new InvalidOperationException("Il ponte verso TIA non è partito (" + _ponte + ").");
        _verso = _processo.StandardInput;
        _da = _processo.StandardOutput;
        // Domanda skips Assicura for avvia, which avoids recursion, and the reentrant lock lets
        // this nested call run. A failed handshake kills the new process and rethrows.
        try { Domanda("avvia", new { versione = Versione }, AttesaNormale); }
        catch { Chiudi(); throw; }

        // The restart worked but earlier attachments were dropped, so the triggering request is
        // refused and the caller must list and attach again; the new process stays up.
        if (eranoCollegate)
            throw new InvalidOperationException(
                "Il collegamento a TIA si è interrotto (TIA chiuso, oppure il ponte è caduto). " +
                "Elenca di nuovo le sessioni e ricollegati: non do per buono un collegamento che non esiste più.");
    }

    /// <summary>
    /// Request line shape is {id, comando, argomenti}, e.g.
    /// {"id":7,"comando":"sessioni","argomenti":{}} when argomenti is null. The reply must carry ok
    /// true and a dato property; a missing or false ok raises the bridge's errore text.
    /// </summary>
    private JsonElement Domanda(string comando, object? argomenti, TimeSpan attesa, bool scrittura = false)
    {
        lock (_serratura)
        {
            // Checked first, so a frozen object never restarts or writes to the bridge.
            if (_congelato) throw new InvalidOperationException(_motivoDelGelo);
            if (comando != "avvia") Assicura();
            var progressivo = ++_contatore;
            var riga = JsonSerializer.Serialize(new { id = progressivo, comando, argomenti = argomenti ?? new { } });
            // The flags go up before the line is written, so a timeout or crash during creation is
            // already treated as involving owned instances.
            if (comando == "crea_progetto")
            {
                _gestisceCreazioniEngineering = true;
                _ownershipEngineeringDaRileggere = true;
            }
            _verso!.WriteLine(riga);
            _verso.Flush();

            using var risposta = JsonDocument.Parse(LeggiRiga(attesa, comando, scrittura));
            var elemento = risposta.RootElement;
            // Si copia prima di uscire: l'elemento vive nel JsonDocument, che il using chiude.
            var copia = elemento.Clone();
            // A non-boolean ok makes GetBoolean throw instead of reporting the bridge error.
            if (!copia.TryGetProperty("ok", out var ok) || ok.GetBoolean() is false)
            {
                var errore = copia.TryGetProperty("errore", out var e) ? e.GetString() : null;
                // A failure reply may carry the ownership report; it is recorded so owned
                // instances are not lost, and a malformed report appends its own message to the
                // error.
                if (copia.TryGetProperty("possedute", out var istanze))
                    try { RegistraPosseduteEngineering(istanze); }
                    catch (InvalidOperationException analisi) { errore += " " + analisi.Message; }
                throw new InvalidOperationException(errore ?? "Il ponte verso TIA ha risposto con un errore senza messaggio.");
            }
            // Taken from the clone, which stays valid after the document is disposed.
            return copia.GetProperty("dato");
        }
    }

    /// <summary>
    /// The pending read is not cancelled on timeout; every timeout path either kills the bridge
    /// through Chiudi or freezes the object, so no later request reads from the same stream.
    /// </summary>
    private string LeggiRiga(TimeSpan attesa, string comando, bool scrittura = false)
    {
        var lettura = _da!.ReadLineAsync();
        if (!lettura.Wait(attesa))
        {
            // A write that timed out always freezes, whatever the ownership state.
            if (scrittura)
            {
                // Una scrittura interrotta vale il progetto: si congela la sessione e non si ri-domanda più nulla.
                _congelato = true;
                _motivoDelGelo =
                    $"Una scrittura dentro TIA («{comando}») è rimasta senza risposta per {attesa.TotalMinutes:0} minuti. " +
                    "Non so che cosa sia finito nel progetto e non proseguo su una sessione in stato ignoto. " +
                    "Apri TIA e guarda il blocco: prima di scrivere è stato fatto un archivio del progetto, e il percorso è nel registro dell'attività. " +
                    "Poi riavvia Zalvoro e ricollegati.";
                // Paths are gathered before any Chiudi, which would clear _collegate; owned ids
                // without a session are skipped.
                if (_istanzePossedute.Count > 0)
                    _motivoDelGelo += " Candidati di Zalvoro con stato da verificare: " + string.Join("; ",
                        _istanzePossedute.Select(x => _collegate.GetValueOrDefault(x)?.ProjectPath).Where(x => x is not null));
                // Without managed creations the bridge is killed; with them it keeps running so
                // owned instances and their references stay available for checking.
                if (!_gestisceCreazioniEngineering) Chiudi();
                else _motivoDelGelo += " Il ponte e i riferimenti alle nostre istanze sono conservati: la chiusura non è confermata.";
                throw new InvalidOperationException(_motivoDelGelo);
            }
            // Una domanda normale che blocca il ponte: di norma non si congela nulla, si chiude e
            // si dice all'utente dove guardare.
            if (_gestisceCreazioniEngineering && (_ownershipEngineeringDaRileggere || _istanzePossedute.Count > 0 || _creazioniEngineeringDaVerificare.Count > 0))
            {
                _congelato = true;
                _motivoDelGelo = "Lettura TIA scaduta con istanze possedute: il ponte è conservato per il riscontro, nessuna chiusura confermata.";
                throw new InvalidOperationException(_motivoDelGelo);
            }
            Chiudi();
            throw new InvalidOperationException(
                $"TIA non ha risposto entro {attesa.TotalMinutes:0} minuti alla richiesta «{comando}». " +
                "Il collegamento è stato chiuso. Controlla se TIA Portal ha aperto una finestra che aspetta una risposta.");
        }
        // Wait returned true, so Result does not block here.
        var riga = lettura.Result;
        if (riga is null)
        {
            // Un ritorno null è EOF: il ponte ha smesso di parlare.
            var errori = _processo!.StandardError.ReadToEnd();
            if (_gestisceCreazioniEngineering && (_ownershipEngineeringDaRileggere || _istanzePossedute.Count > 0 || _creazioniEngineeringDaVerificare.Count > 0))
            {
                _congelato = true;
                _motivoDelGelo = "Ponte terminato con istanze TIA possedute dall'esito da verificare. Nessun riferimento viene dimenticato. " + errori;
                throw new InvalidOperationException(_motivoDelGelo);
            }
            Chiudi();
            throw new InvalidOperationException("Il ponte verso TIA si è chiuso durante la richiesta «" + comando + "»." +
                                                (string.IsNullOrWhiteSpace(errori) ? "" : " Ha scritto: " + errori.Trim()));
        }
        return riga;
    }

    /// <summary>
    /// Chiude il ponte a cui appartengono queste sessioni. La prossima domanda ne accende uno nuovo, e le
    /// sessioni vanno rielencate: un collegamento perso non si finge ancora vivo.
    /// </summary>
    private void Chiudi()
    {
        // Forgets every attachment and owned id, kills the whole process tree and drops the
        // streams, so the next Domanda goes through Assicura and a fresh handshake.
        _collegate.Clear(); _istanzePossedute.Clear();
        try
        {
            if (_processo is { HasExited: false }) _processo.Kill(true);
        }
        catch { /* il processo era già morto */ }
        try { _processo?.Dispose(); }
        catch { /* i canali del processo erano già chiusi */ }
        _processo = null; _verso = null; _da = null;
    }

    /// <summary>
    /// Fine della sessione con Zalvoro: le istanze TIA PRODOTTE da Zalvoro non restano vive nel processo TIA condiviso.
    /// Prima si salvano e poi si scollegano, solo istanze possedute. Le sessioni nelle mani dell'utente restano intatte.
    /// Va chiamato da ogni uscita dell'app.
    /// </summary>
    public void Dispose()
    {
        // The order is: re-read ownership if unconfirmed, refuse if frozen with managed creations,
        // refuse if owned instances remain on a dead bridge, save and detach each owned instance,
        // then kill the bridge. Any refusal throws before Chiudi, leaving process and references
        // in place.
        lock (_serratura)
        {
            // RileggiPosseduteEngineering throws unless the new report is complete with nothing to
            // verify, which stops the closing here.
            if (_gestisceCreazioniEngineering && (_congelato || _ownershipEngineeringDaRileggere || _creazioniEngineeringDaVerificare.Count > 0))
            {
                if (_congelato) throw new InvalidOperationException(_motivoDelGelo + " Chiusura automatica rifiutata.");
                RileggiPosseduteEngineering();
            }
            if (_gestisceCreazioniEngineering && _istanzePossedute.Count > 0)
            {
                if (_processo is not { HasExited: false })
                    throw new InvalidOperationException("Ponte terminato: chiusura delle istanze TIA possedute non confermata, riferimenti conservati.");
            }
            // Un ponte caduto non risponde a nulla: niente salvataggi né scollegamenti, solo la pulizia locale.
            if (_processo is { HasExited: false } && !_congelato)
                foreach (var id in _istanzePossedute.ToArray())
                    ChiusuraCandidatiTia.SalvaEScollega(id, Require(id), SalvaProgetto, Detach);
            Chiudi();
        }
    }

    // -- Comandi --------------------------------------------------------------

    public JsonElement ArchiviaProgetto(string projectId, string cartella, string nome)
    {
        // Only a session flagged as working copy may be archived; the request goes out as a write
        // with the longest timeout.
        if (!Require(projectId).IsWorkingCopy) throw new InvalidOperationException("Archivio riservato alla copia verificata.");
        return Domanda("archivia", new { progetto = projectId, radice_copie = RadicePer(projectId), cartella, nome }, AttesaScrittura, true);
    }

    public JsonElement PreparaCandidatoDb(string projectId, string sorgente, string blocco, string cartellaArchivio, string piano, string dispositivo = "")
    {
        Require(projectId);
        return Domanda("prepara_candidato_db", new
        {
            progetto = projectId, sorgente, blocco, cartella_archivio = cartellaArchivio, piano, dispositivo,
            radice_copie = RadicePer(projectId),
        }, AttesaScrittura, true).Clone();
    }

    /// <summary>
    /// An uncertain adoption, recognised by an ordinal match on the bridge message, drops the
    /// project's attachment and ownership before rethrowing, so the stale session cannot take
    /// further writes.
    /// </summary>
    public TiaSession AdottaCandidatoDb(string projectId, string manifest, string cartellaProve)
    {
        Require(projectId);
        JsonElement dato;
        try
        {
            dato = Domanda("adotta_candidato_db", new { progetto = projectId, manifest, cartella_prove = cartellaProve, radice_copie = RadicePer(projectId) }, AttesaScrittura, true);
        }
        catch (InvalidOperationException eccezione) when (eccezione.Message.Contains("Esito incerto di adozione", StringComparison.Ordinal))
        {
            _collegate.Remove(projectId);
            _istanzePossedute.Remove(projectId);
            throw;
        }
        // Marked as working copy and owned, but recorded only if its path passes ECopia; on
        // failure the previous attachment stays.
        var sessione = new TiaSession(dato.GetProperty("pid").GetInt32(), Testo(dato, "nome"), Testo(dato, "percorso"), Versione, true, true);
        if (!ECopia(sessione.ProjectPath))
            throw new InvalidOperationException("Candidato restituito fuori dalla radice delle copie: ricollegare e verificare la sessione prima di procedere.");
        _collegate[projectId] = sessione;
        _istanzePossedute.Add(projectId);
        return sessione;
    }

    public TiaSession PreparaCopia(string projectId)
    {
        var attuale = Require(projectId);
        // A session already flagged as working copy is returned without contacting the bridge.
        if (attuale.IsWorkingCopy) return attuale;
        if (_radiceGestita.Length == 0) throw new InvalidOperationException("Cartella gestita delle copie non configurata nel banco.");
        var dato = Domanda("prepara_copia", new { progetto = projectId, radice_copie = _radiceGestita }, AttesaScrittura, true);
        // The new attachment is flagged as a working copy but not owned, and replaces the old one
        // only when its path lies in the managed root.
        var copia = new TiaSession(dato.GetProperty("pid").GetInt32(), Testo(dato, "nome"), Testo(dato, "percorso"), Versione, true, false);
        if (!Gestita(copia.ProjectPath)) throw new InvalidOperationException("Copia restituita fuori dalla destinazione gestita.");
        _collegate[projectId] = copia;
        return copia;
    }

    public IReadOnlyList<TiaSession> Sessioni()
    {
        var dato = Domanda("sessioni", null, AttesaNormale);
        var elenco = new List<TiaSession>();
        // Lists instances without attaching any; pid and percorso are required, an empty percorso
        // means no project is open and is never a working copy, and each entry is reported as not
        // owned.
        foreach (var s in dato.GetProperty("sessioni").EnumerateArray())
        {
            var percorso = s.GetProperty("percorso").GetString() ?? "";
            elenco.Add(new TiaSession(
                s.GetProperty("pid").GetInt32(),
                percorso.Length == 0 ? "(nessun progetto aperto)" : Path.GetFileNameWithoutExtension(percorso),
                percorso,
                s.TryGetProperty("versione", out var v) ? v.GetString() ?? "" : "",
                percorso.Length > 0 && ECopia(percorso), false));
        }
        return elenco;
    }

    /// <summary>
    /// Local lookup only; the entry reflects the last attach, adoption, creation or report.
    /// </summary>
    public TiaSession? Attached(string projectId)
        => _collegate.TryGetValue(projectId, out var s) ? s : null;

    public TiaSession Attach(string projectId, int pid, string projectPath)
    {
        var dato = Domanda("collega", new { progetto = projectId, pid, percorso = projectPath }, AttesaNormale);
        // The bridge's path wins over the requested one, and working-copy status is computed from
        // it.
        var percorso = dato.GetProperty("percorso").GetString() ?? projectPath;
        var sessione = new TiaSession(dato.GetProperty("pid").GetInt32(), dato.GetProperty("nome").GetString() ?? "", percorso, Versione, ECopia(percorso), Vero(dato, "posseduto"));
        _collegate[projectId] = sessione;
        // Ownership follows the reply's posseduto, so a re-attach without it also drops the id
        // from the owned set.
        if (sessione.OwnedByZalvoro) _istanzePossedute.Add(projectId); else _istanzePossedute.Remove(projectId);
        return sessione;
    }

    public void Detach(string projectId)
    {
        // With creations managed and anything pending, ownership is re-read first; that throws
        // when something stays unconfirmed, so nothing is detached on an unclear picture.
        if (_gestisceCreazioniEngineering)
        {
            if (_ownershipEngineeringDaRileggere || _istanzePossedute.Count > 0 || _creazioniEngineeringDaVerificare.Count > 0) RileggiPosseduteEngineering();
        }
        // Un'istanza nostra sta per perdere l'ancora: se non passasse dal ponte non verrebbe mai chiusa.
        if (_istanzePossedute.Contains(projectId))
        {
            // Bridge first, local removal after: if scollega fails, the id stays owned and
            // attached.
            Domanda("scollega", new { progetto = projectId }, AttesaNormale);
            _istanzePossedute.Remove(projectId); _collegate.Remove(projectId);
            return;
        }
        // Unknown ids are a no-op and send nothing.
        if (!_collegate.ContainsKey(projectId)) return;
        // Prima TIA, poi il conto locale.
        Domanda("scollega", new { progetto = projectId }, AttesaNormale);
        _collegate.Remove(projectId);
    }

    /// <summary>
    /// Gate for every per-project call; it does not ask the bridge whether the session is still
    /// alive.
    /// </summary>
    public TiaSession Require(string projectId)
        => Attached(projectId)
           ?? throw new InvalidOperationException("Nessuna sessione TIA collegata per questo progetto. Elenca le sessioni aperte e collegati indicando PID e percorso del progetto.");

    public IReadOnlyList<DispositivoTia> Dispositivi(string projectId)
    {
        Require(projectId);
        var dato = Domanda("dispositivi", new { progetto = projectId }, AttesaNormale);
        // The array itself is required, so a reply without dispositivi throws, while missing
        // fields of an item read as empty.
        return dato.GetProperty("dispositivi").EnumerateArray()
            .Select(d => new DispositivoTia(Testo(d, "id"), Testo(d, "nome"), Testo(d, "articolo"), Testo(d, "firmware")))
            .ToList();
    }

    public IReadOnlyList<TiaBlock> Blocchi(string projectId, string dispositivo = "")
    {
        Require(projectId);
        var dato = Domanda("blocchi", new { progetto = projectId, dispositivo }, AttesaNormale);
        // nome, tipo, cartella and numero are mandatory for each block; protetto accepts a JSON
        // true or the string True.
        return dato.GetProperty("blocchi").EnumerateArray()
            .Select(b => new TiaBlock(
                b.GetProperty("nome").GetString() ?? "", b.GetProperty("tipo").GetString() ?? "",
                b.GetProperty("cartella").GetString() ?? "", b.GetProperty("numero").GetInt32(),
                Vero(b, "protetto"), Testo(b, "istanzaDi"), Testo(b, "linguaggio")))
            .ToList();
    }

    public CompileOutcome Compila(string projectId, bool soloErrori = false, string dispositivo = "")
    {
        Require(projectId);
        var dato = Domanda("compila", new { progetto = projectId, solo_errori = soloErrori, dispositivo }, AttesaLunga);
        var messaggi = dato.GetProperty("messaggi").EnumerateArray()
            .Select(m => new MessaggioCompilazione(Testo(m, "stato"), Testo(m, "dove"), Testo(m, "testo"))).ToList();
        // Each message becomes one line, e.g. dove OB1, stato Error, testo x gives "OB1: [Error]
        // x"; an empty part drops its separator.
        var righe = messaggi.Select(d => (d.Dove.Length > 0 ? d.Dove + ": " : "")
                                         + (d.Stato.Length > 0 ? "[" + d.Stato + "] " : "") + d.Testo).ToList();
        // A truncated list gets one extra hint line, so righe can be one longer than messaggi; the
        // total falls back to the message count without quantiInTutto.
        var tronco = dato.TryGetProperty("troncato", out var tr) && tr.GetBoolean();
        if (tronco) righe.Add("… elenco troncato: chiedi solo_errori per vedere quelli che contano.");
        return new CompileOutcome(
            dato.GetProperty("errori").GetInt32(), dato.GetProperty("avvisi").GetInt32(),
            righe, messaggi, dato.TryGetProperty("quantiInTutto", out var q) ? q.GetInt32() : messaggi.Count, tronco);
    }

    /// <summary>
    /// A plain import is a planned import with an empty plan.
    /// </summary>
    public EsitoImport ImportaBlocco(string projectId, string percorsoSorgente, string bloccoAtteso, string cartellaArchivio, string dispositivo = "")
        => ImportaDbConPiano(projectId, percorsoSorgente, bloccoAtteso, cartellaArchivio, "", dispositivo);

    public System.Text.Json.JsonElement PianificaDb(string projectId, string blocco, string modificheJson, string cartella, string dispositivo = "")
    {
        Require(projectId);
        // Uses the write timeout but is not sent as a write, so a timeout here is handled like a
        // read.
        return Domanda("pianifica_db", new { progetto = projectId, blocco, modifiche = modificheJson, cartella, dispositivo, radice_copie = RadicePer(projectId) }, AttesaScrittura).Clone();
    }

    public EsitoImport ImportaDbConPiano(string projectId, string percorsoSorgente, string bloccoAtteso, string cartellaArchivio, string piano, string dispositivo = "")
    {
        var sessione = Require(projectId);
        var dato = Domanda("importa", new
        {
            progetto = projectId, percorso = percorsoSorgente, blocco_atteso = bloccoAtteso,
            radice_copie = RadicePer(projectId),
            cartella_archivio = cartellaArchivio, piano, dispositivo,
        }, AttesaScrittura, true);
        var tipo = Testo(dato, "tipo");
        // sostituito must be boolean when present; numeroPrima is null unless it is a number.
        var sostituito = dato.TryGetProperty("sostituito", out var so) && so.GetBoolean();
        return new EsitoImport(
            Testo(dato, "blocco"), tipo, sostituito,
            dato.TryGetProperty("numeroPrima", out var np) && np.ValueKind == JsonValueKind.Number ? np.GetInt32() : null,
            Testo(dato, "numero"), Testo(dato, "linguaggioPrima"), Testo(dato, "linguaggio"),
            Testo(dato, "archivioProgetto"),
            Testo(dato, "copiaDelBloccoPrecedente") is { Length: > 0 } c ? c : null,
            dato.TryGetProperty("finestreDiTia", out var fin) ? fin.EnumerateArray().Select(x => x.GetString() ?? "").ToList() : [],
            sessione.ProjectName, Testo(dato, "percorso"),
            Testo(dato, "verificaDopoImport") is { Length: > 0 } v ? v : null,
            dato.TryGetProperty("compilazioneTipo", out var cp) && cp.ValueKind == JsonValueKind.Object ? cp.Clone() : null,
            dato.TryGetProperty("contrattoDati", out var dp) && dp.ValueKind == JsonValueKind.Object ? dp.Clone() : null,
            dato.TryGetProperty("compilazioneDati", out var dm) && dm.ValueKind == JsonValueKind.Object ? dm.Clone() : null);
    }

    private static string Testo(JsonElement e, string nome)
        => e.TryGetProperty(nome, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    // Il ponte .NET serializza i booleani come "True"/"False", non come JSON.
    private static bool Vero(JsonElement e, string nome)
        => e.TryGetProperty(nome, out var v)
           && (v.ValueKind == JsonValueKind.True || v.ValueKind == JsonValueKind.String && string.Equals(v.GetString(), "True", StringComparison.OrdinalIgnoreCase));

    public EsitoExport EsportaBlocco(string projectId, string nomeBlocco, string percorsoAssoluto, string dispositivo = "")
    {
        Require(projectId);
        var dato = Domanda("esporta", new { progetto = projectId, blocco = nomeBlocco, percorso = percorsoAssoluto, dispositivo }, AttesaLunga);
        return new EsitoExport(
            dato.GetProperty("blocco").GetString() ?? nomeBlocco,
            dato.TryGetProperty("linguaggio", out var l) ? l.GetString() ?? "" : "",
            dato.TryGetProperty("byte_", out var b) ? b.GetInt64() : new FileInfo(percorsoAssoluto).Length);
    }

    public IReadOnlyList<TabellaVariabili> Variabili(string projectId, string dispositivo = "", string tabella = "")
    {
        Require(projectId);
        var dato = Domanda("variabili", new { progetto = projectId, dispositivo, tabella }, AttesaLunga);
        // A reply without tabelle gives no tables, and a table without variabili gets an empty
        // list.
        if (!dato.TryGetProperty("tabelle", out var elenco)) return [];
        return elenco.EnumerateArray()
            .Select(t => new TabellaVariabili(
                Testo(t, "tabella"), Testo(t, "cartella"),
                t.TryGetProperty("variabili", out var vars)
                    ? vars.EnumerateArray().Select(v => new VariabilePlc(Testo(v, "nome"), Testo(v, "tipo"), Testo(v, "indirizzo"), Testo(v, "commento"))).ToList()
                    : new List<VariabilePlc>()))
            .ToList();
    }
    public EsitoSalvataggio SalvaProgetto(string projectId)
    {
        var sessione = Require(projectId);
        var dato = Domanda("salva", new { progetto = projectId, radice_copie = RadicePer(projectId) }, AttesaScrittura, true);
        // salvato and gia must be booleans when present; gia becomes the second flag of the
        // result.
        return new EsitoSalvataggio(
            dato.TryGetProperty("salvato", out var s) && s.GetBoolean(),
            dato.TryGetProperty("gia", out var g) && g.GetBoolean(),
            sessione.ProjectName,
            Testo(dato, "percorso"));
    }

    public bool OwnershipEngineeringDaVerificare
    {
        get
        {
            lock (_serratura)
            {
                // True while ownership is unconfirmed, while anything waits to be checked, or when
                // the object froze with owned instances still referenced.
                return _ownershipEngineeringDaRileggere || _creazioniEngineeringDaVerificare.Count > 0
                    || (_congelato && _istanzePossedute.Count > 0);
            }
        }
    }
    private void RegistraPosseduteEngineering(JsonElement report)
    {
        // Without an istanze array, re-reading is required and the call throws before touching any
        // state.
        if (!report.TryGetProperty("istanze", out var istanze) || istanze.ValueKind != JsonValueKind.Array)
        {
            _ownershipEngineeringDaRileggere = true;
            throw new InvalidOperationException("Report di proprietà TIA non valido: nessuna chiusura automatica.");
        }
        // Any reported instance switches on managed-creation handling for good.
        _gestisceCreazioniEngineering |= istanze.GetArrayLength() > 0;
        var viste = new HashSet<string>(StringComparer.Ordinal);
        // Pending checks are rebuilt from this report only, plus owned ids it omits.
        _creazioniEngineeringDaVerificare.Clear();
        foreach (var e in istanze.EnumerateArray())
        {
            var progetto = Testo(e, "progetto"); var percorso = Testo(e, "percorso");
            // A missing pid or one outside int range reads as 0, which fails the acceptance test
            // below.
            var pid = e.TryGetProperty("pid", out var pp) && pp.TryGetInt32(out var p) ? p : 0;
            viste.Add(progetto);
            // An entry is accepted as owned and attached only with an id, a positive pid,
            // progettoPresente, stato collegata and either a managed path or a working-copy path
            // for an id already owned; anything else is kept raw for checking.
            if (progetto.Length > 0 && pid > 0 && Vero(e, "progettoPresente") && Testo(e, "stato") == "collegata" && (Gestita(percorso) || (_istanzePossedute.Contains(progetto) && ECopia(percorso))))
            {
                _collegate[progetto] = new TiaSession(pid, Testo(e, "nome"), percorso, Versione, true, true);
                _istanzePossedute.Add(progetto);
            }
            else _creazioniEngineeringDaVerificare[progetto.Length > 0 ? progetto : "sconosciuta"] = e.GetRawText();
        }
        // Owned ids absent from the report become pending with their last known path, e.g. owned A
        // and B with only A reported leaves B to verify.
        foreach (var mancante in _istanzePossedute.Where(x => !viste.Contains(x)))
            _creazioniEngineeringDaVerificare[mancante] = "Istanza posseduta non più presente nel report del ponte: chiusura non confermata. " + _collegate.GetValueOrDefault(mancante)?.ProjectPath;
        // Only a report whose completo is true or "True" clears the need to re-read.
        _ownershipEngineeringDaRileggere = !Vero(report, "completo");
    }
    private void RileggiPosseduteEngineering()
    {
        // Needs a live bridge, then throws listing the pending notes unless the report came back
        // complete and clean; callers rely on the throw to stop closing.
        if (_processo is not { HasExited: false }) throw new InvalidOperationException("Ponte non disponibile: proprietà e chiusura delle istanze TIA non confermate. Nessun riferimento viene eliminato.");
        RegistraPosseduteEngineering(Domanda("possedute", null, AttesaNormale));
        if (_ownershipEngineeringDaRileggere || _creazioniEngineeringDaVerificare.Count > 0) throw new InvalidOperationException("Istanze TIA possedute da verificare prima della chiusura: " + string.Join("; ", _creazioniEngineeringDaVerificare.Values));
    }

    public string DestinazioneProgetto(string nome, string operazione) => RegoleEngineeringTia.Destinazione(_radiceGestita, nome, operazione);

    public JsonElement CreaProgetto(string projectId, string nome, string operazione, string prove)
    {
        var destinazione = DestinazioneProgetto(nome, operazione);
        // An existing attachment is tolerated only when it already lies under this destination, so
        // a user session is never replaced.
        if (Attached(projectId) is { } senza && !senza.ProjectPath.StartsWith(destinazione + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("C'è già una sessione TIA collegata. Salvala e scollegala prima di creare un nuovo progetto: nessuna sessione utente viene sostituita.");
        var apertura = Domanda("crea_progetto", new { progetto = projectId, nome, operazione = RegoleEngineeringTia.Operazione(operazione), radice_copie = _radiceGestita, progetto_di_prova = prove }, AttesaScrittura, true).Clone();
        var destinazioneEsito = new TiaSession(apertura.GetProperty("pid").GetInt32(), Testo(apertura, "nome"), Testo(apertura, "percorso"), Versione, true, true);
        // The reply must be managed, under the destination and flagged posseduto; otherwise
        // nothing is recorded and the flags raised by Domanda stay up.
        if (!Gestita(destinazioneEsito.ProjectPath) || !destinazioneEsito.ProjectPath.StartsWith(destinazione + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !Vero(apertura, "posseduto")) throw new InvalidOperationException("Esito incerto: il nuovo progetto non corrisponde alla destinazione gestita. Non ripetere la creazione; verifica il PID e il percorso restituiti.");
        _collegate[projectId] = destinazioneEsito; _istanzePossedute.Add(projectId);
        // Recording the owned session confirms ownership, so the re-read flag drops only here.
        _ownershipEngineeringDaRileggere = false; return apertura;
    }
    public JsonElement CercaCatalogo(string projectId, string filtro, string compatibileCon, int inizio, int quanti)
    {
        Require(projectId);
        return Domanda("catalogo_hardware", new { progetto = projectId, filtro, compatibile_con = compatibileCon, inizio, quanti }, AttesaLunga).Clone();
    }
    public JsonElement StatoEngineering(string projectId)
    {
        Require(projectId);
        return Domanda("stato_engineering", new { progetto = projectId }, AttesaNormale).Clone();
    }
    public JsonElement AggiungiDispositivo(string projectId, string typeIdentifier, string nome, string nomeElemento, string improntaHardware, string operazione, string prove)
    {
        Require(projectId);
        // Hardware edits go out as writes carrying the project's copies root, as does the module
        // insert below.
        return Domanda("aggiungi_dispositivo", new { progetto = projectId, typeIdentifier, nome, elemento = nomeElemento, impronta = improntaHardware, operazione, prove, radice_copie = RadicePer(projectId) }, AttesaScrittura, true).Clone();
    }
    public JsonElement InserisciModulo(string projectId, string padre, string typeIdentifier, string nome, int posizione, string improntaHardware, string operazione, string prove)
    {
        Require(projectId);
        return Domanda("inserisci_modulo", new { progetto = projectId, padre, typeIdentifier, nome, posizione, impronta = improntaHardware, operazione, prove, radice_copie = RadicePer(projectId) }, AttesaScrittura, true).Clone();
    }
    public JsonElement CompilaHardware(string progetto, string dispositivo, string prova)
    {
        // Only a session flagged as working copy may be compiled for hardware.
        if (!Require(progetto).IsWorkingCopy) throw new InvalidOperationException("Compilazione hardware consentita soltanto sulla copia TIA verificata.");
        return Domanda("compila_hardware", new { progetto, dispositivo, progetto_di_prova = prova, radice_copie = RadicePer(progetto) }, AttesaScrittura, true).Clone();
    }
    public JsonElement InventarioHmi(string progetto, string dispositivo, string ambito, string tabella, int inizio, int quanti)
    {
        Require(progetto);
        return Domanda("hmi_inventario", new { progetto, dispositivo, ambito, tabella, inizio, quanti }, AttesaNormale).Clone();
    }
    public JsonElement EsportaHmi(string progetto, string dispositivo, string tipo, string oggetto, string destinazione)
    {
        Require(progetto);
        return Domanda("hmi_esporta", new { progetto, dispositivo, tipo, oggetto, destinazione }, AttesaNormale).Clone();
    }
    public JsonElement CompilaHmi(string progetto, string dispositivo, string prova)
    {
        Require(progetto);
        return Domanda("hmi_compila", new {progetto, dispositivo, progetto_di_prova=prova, radice_copie=RadicePer(progetto)}, AttesaLunga).Clone();
    }
    public JsonElement ImportaHmi(string progetto, string dispositivo, string tipo, string oggetto, string sorgente, string improntaPrecedente, string cartellaArchivio)
    {
        // The operation id comes from a fixed tag, the arguments and the source file's hash: the
        // first 32 characters of Fingerprint.Sha256Text over that JSON array, so identical inputs
        // and file content always give the same id.
        var dati=System.Text.Json.JsonSerializer.Serialize(new[]{"HMI_IMPORT_LEGACY_V1",progetto,dispositivo,tipo,oggetto,Zalvoro.V2.Core.Fingerprint.Sha256File(sorgente),improntaPrecedente});
        return ImportaHmiRegistrato(progetto,dispositivo,tipo,oggetto,sorgente,improntaPrecedente,cartellaArchivio,Zalvoro.V2.Core.Fingerprint.Sha256Text(dati)[..32]);
    }
    public JsonElement ImportaHmiRegistrato(string progetto, string dispositivo, string tipo, string oggetto, string sorgente, string improntaPrecedente, string cartellaArchivio, string operazione)
    {
        Require(progetto);
        return Domanda("hmi_importa", new{progetto,dispositivo,tipo,oggetto,sorgente,impronta_precedente=improntaPrecedente,operazione,radice=RadicePer(progetto),archivio=cartellaArchivio}, AttesaScrittura, true).Clone();
    }
    public JsonElement PianificaTag(string progetto, string dispositivo, string modificheJson, string cartella)
    {
        Require(progetto);
        // Planning uses the normal timeout and is not sent as a write.
        return Domanda("pianifica_tag",new{progetto,dispositivo,modifiche=modificheJson,cartella,radice=RadicePer(progetto)},AttesaNormale).Clone();
    }
    public JsonElement ApplicaTag(string progetto,string dispositivo,string piano,string sha256Piano,string prove)
    {
        Require(progetto);
        try
        {
            return Domanda("applica_tag",new{progetto,dispositivo,piano,sha256_piano=sha256Piano,prove,radice=RadicePer(progetto)},AttesaScrittura,true).Clone();
        }
        catch(Exception eccezione) when(eccezione is IOException || eccezione is JsonException || eccezione is InvalidOperationException eccezioneTia && (eccezioneTia.Message.Contains("incerto",StringComparison.OrdinalIgnoreCase) || eccezioneTia.Message.Contains("senza risposta",StringComparison.OrdinalIgnoreCase) || eccezioneTia.Message.Contains("si è chiuso",StringComparison.OrdinalIgnoreCase) || eccezioneTia.Message.Contains("Non ripetere il piano",StringComparison.OrdinalIgnoreCase)))
        {
            _congelato=true;
            _motivoDelGelo="Scrittura dei tag PLC non completata con esito verificabile: non ripetere il piano. Rileggi le prove e verifica la copia in TIA prima di riconnettere. "+eccezione.Message;
            throw new InvalidOperationException(_motivoDelGelo,eccezione);
        }
    }
    public JsonElement ProntezzaHmi(string progetto, string dispositivo)
    {
        Require(progetto);
        return Domanda("hmi_prontezza",new{progetto,dispositivo},AttesaNormale).Clone();
    }
    public JsonElement Hardware(string projectId, string elemento, int inizio, int quanti)
    {
        Require(projectId);
        return Domanda("hardware", new { progetto = projectId, elemento, inizio, quanti }, AttesaNormale).Clone();
    }
    public JsonElement Esplora(string projectId, string riferimento, string azione, string nome, int inizio, int quanti)
    {
        Require(projectId);
        return Domanda("esplora", new
        {
            progetto = projectId,
            riferimento,
            azione,
            nome,
            inizio,
            quanti,
        }, AttesaNormale).Clone();
    }

    /// <summary>
    /// Needs no attached project, so it can start the bridge on its own.
    /// </summary>
    public JsonElement Documentazione(string cerca, string membro, int inizio)
        => Domanda("documentazione", new { cerca, membro, inizio }, AttesaNormale).Clone();

    public JsonElement EsportaMemoriaPlcsim(string projectId, string cartella, string dispositivo)
    {
        // Read-type request with the long timeout that still sends the project's copies root.
        Require(projectId);
        return Domanda("esporta_memoria_plcsim", new
        {
            progetto = projectId,
            cartella,
            dispositivo,
            radice_copie = RadicePer(projectId),
        }, AttesaLunga).Clone();
    }

}
