/*
 * Runs the engineering bridge as a child process and exchanges one JSON line per command over its
 * standard input and output, matching each reply to its request by a rising numeric id. Every
 * project-scoped operation first checks for an attached session through Require, then calls
 * Domanda. Domanda holds a single lock, starts the bridge on demand through Assicura and reads the
 * reply with a time limit in LeggiRiga. Attached sessions and owned instances live in two maps,
 * which are emptied whenever the bridge is closed or restarted. When a write's outcome cannot be
 * known, or owned instances are unconfirmed, the object freezes and records the reason, so later
 * requests and disposal refuse to continue.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Zalvoro.V2.Formati;

namespace Zalvoro.V2.Tools;

/// <summary>
/// TIA sul PC di lavoro, attraverso un ponte Openness che Zalvoro avvia.
/// Parla con il ponte con righe JSON su stdin/stdout, una per comando.
/// </summary>
public sealed partial class AmbienteTiaReale(string percorsoPonte, string versione,
    Func<string, bool> eCopiaDiLavoro, Func<string> radiceCopie,
    string radiceGestita = "", Gelo? gelo = null) : ITiaArchivioFinale, IAmbienteTia, IDisposable
{
    /// <summary>
    /// Path of the bridge executable; Assicura checks that it exists each time it starts the
    /// bridge, not when the object is built.
    /// </summary>
    private readonly string _ponte = percorsoPonte;

    // Una richiesta in volo per volta: due conversazioni si intrecciano
    // sullo stesso tubo e nessuna delle due ha più un senso.
    private readonly object _serratura = new();
    /// <summary>
    /// The bridge process and its streams are set together in Assicura and reset to null together
    /// in Chiudi, so a null process means no bridge has started yet or the last one was closed.
    /// </summary>
    private System.Diagnostics.Process? _processo;
    private StreamWriter? _verso;
    private StreamReader? _da;
    /// <summary>
    /// Standard error is read to its end in the background from start-up; ErroriDelPonte uses this
    /// text only once the bridge's output has ended.
    /// </summary>
    private Task<string>? _stderr;
    /// <summary>
    /// Request id counter, incremented before each send, so the first request has id 1; Chiudi does
    /// not reset it, so ids keep rising across bridge restarts.
    /// </summary>
    private int _contatore;
    /// <summary>
    /// Freeze object keyed by "tia|" plus the full bridge path, or "tia|" alone when no path is
    /// given; Domanda calls Controlla on it before every request, and failed writes call Congela
    /// with the reason.
    /// </summary>
    private readonly Gelo _gelo = gelo ?? Gelo.PerProcesso("tia|" + (string.IsNullOrWhiteSpace(percorsoPonte) ? "" : Path.GetFullPath(percorsoPonte)));
    /// <summary>
    /// Local freeze flag that no code here ever clears; once it is set, every later Domanda throws
    /// _motivoDelGelo before touching the pipe.
    /// </summary>
    private bool _congelato;
    private string _motivoDelGelo = "";

    /// <summary>Copie di lavoro nostre, in radici diverse.</summary>
    private readonly Func<string, bool> _eCopiaDiLavoro = eCopiaDiLavoro;
    /// <summary>
    /// Called on every use, so ECopia and RadicePer always see the current root of tested copies.
    /// </summary>
    private readonly Func<string> _radiceCopie = radiceCopie;

    /// <summary>
    /// Radice di proprietà, separata dalle copie collaudate dalla persona.
    /// Vuota solo nei test unitari; il banco reale la passa sempre.
    /// </summary>
    private readonly string _radiceGestita = string.IsNullOrWhiteSpace(radiceGestita)
        ? ""
        : Path.GetFullPath(radiceGestita);

    /// <summary>
    /// A path counts as managed only when a managed root was configured; with an empty root nothing
    /// is managed.
    /// </summary>
    private bool Gestita(string percorso)
        => _radiceGestita.Length > 0 && ConfineCopie.ECopia(percorso, _radiceGestita);

    /// <summary>
    /// Riconosce sia una copia gestita sia una copia collaudata di una
    /// sessione nata per altra via. Solo le prime possono creare candidati e
    /// chiudere con il salvataggio al rilascio; le seconde restano lavoro della
    /// persona e non entrano tra le istanze possedute da Zalvoro.
    /// </summary>
    private bool ECopia(string percorso)
        => Gestita(percorso) || (_eCopiaDiLavoro(percorso) && ConfineCopie.ECopia(percorso, _radiceCopie()));

    /// <summary>
    /// La radice di copie del progetto dato, secondo chi l'ha aperto:
    /// una copia gestita sta in quella gestita, una assistita in quella
    /// assistita.
    /// </summary>
    private string RadicePer(string projectId)
        => Gestita(Require(projectId).ProjectPath) ? _radiceGestita : _radiceCopie();

    /// <summary>Versione di TIA Portal (es. "20", "21", "22"), senza la «V». È passata
    /// al ponte al primo comando.
    /// </summary>
    public string Versione { get; } = (versione ?? "").Trim().TrimStart('V', 'v');

    /// <summary>
    /// Moves the session for projectId onto a managed copy made by the bridge; a session that is
    /// already a working copy is returned as it is, with no bridge call.
    /// </summary>
    public TiaSession PreparaCopia(string projectId)
    {
        TiaSession sessione = Require(projectId);
        if (sessione.IsWorkingCopy) return sessione;
        // Checked before asking the bridge, so no copy is requested when there is no managed place
        // to put it.
        if (_radiceGestita.Length == 0) throw new InvalidOperationException("Cartella gestita delle copie non configurata nel banco.");

        // Sent as a write with the 45-minute wait, so a missing or malformed reply freezes the
        // object instead of restarting the bridge.
        JsonElement e = Domanda("prepara_copia", new { progetto = projectId, radiceGestita = _radiceGestita }, AttesaScrittura, scrittura: true);
        TiaSession copia = new(e.GetProperty("pid").GetInt32(), Testo(e, "nome"), Testo(e, "percorso"), Versione, true, false);
        // Throwing here comes before the map update, so the person's side keeps pointing at the
        // old session when the returned path is outside the managed root.
        if (!Gestita(copia.ProjectPath)) throw new InvalidOperationException("Copia restituita fuori dalla destinazione gestita.");
        // Il ponte ha già sostituito per questo id nel proprio registro:
        // riallineiamo il lato persona prima di qualunque altra mossa.
        _collegate[projectId] = copia;
        // Only an explicit JSON false counts as a changed original; an absent field is taken as
        // unchanged. The map already points at the copy when this throws, so the caller is warned
        // while already working on the copy.
        if (e.TryGetProperty("originaleInvariato", out JsonElement invariato) && invariato.ValueKind == JsonValueKind.False)
            throw new InvalidOperationException("La copia è stata creata e la sessione lavora ora su '" + copia.ProjectPath + "', ma l'originale non è rimasto com'era. " + Testo(e, "notaOriginale"));
        return copia;
    }

    /// <summary>
    /// Archiving is allowed only on a working copy, and the bridge receives the copy root that
    /// RadicePer picks for the way the session was opened.
    /// </summary>
    public JsonElement ArchiviaProgetto(string projectId, string cartella, string nome)
    {
        if (!Require(projectId).IsWorkingCopy) throw new InvalidOperationException("Archivio riservato alla copia verificata.");
        return Domanda("archivia", new { progetto = projectId, radiceCopie = RadicePer(projectId), cartella, nome }, AttesaScrittura, scrittura: true);
    }

    /// <summary>
    /// Domanda flags this command as an engineering creation before sending it, so from then on
    /// ownership must be re-read before the bridge may be closed or restarted.
    /// </summary>
    public JsonElement PreparaCandidatoDb(string projectId, string sorgente, string blocco, string cartellaArchivio, string piano, string dispositivo = "")
    {
        Require(projectId);
        return Domanda("prepara_candidato_db", new { progetto = projectId, sorgente, blocco, archivio = cartellaArchivio, piano, dispositivo, radiceCopie = RadicePer(projectId) }, AttesaScrittura, scrittura: true).Clone();
    }

    /// <summary>
    /// Adopts a prepared candidate as the session for projectId and adds it to the owned set, so
    /// Dispose will later save and detach it.
    /// </summary>
    public TiaSession AdottaCandidatoDb(string projectId, string manifest, string cartellaProve)
    {
        Require(projectId);
        JsonElement e;
        try
        {
            e = Domanda("adotta_candidato_db", new { progetto = projectId, manifest, prove = cartellaProve, radiceCopie = RadicePer(projectId) }, AttesaScrittura, scrittura: true);
        }
        catch (InvalidOperationException errore) when (errore.Message.Contains("Esito incerto di adozione", StringComparison.Ordinal))
        {
            // When adoption is uncertain, both local references to the project are dropped and the
            // same exception is rethrown, so no later save or detach targets a session the bridge
            // could not confirm.
            _collegate.Remove(projectId);
            _istanzePossedute.Remove(projectId);
            throw;
        }
        TiaSession candidato = new(e.GetProperty("pid").GetInt32(), Testo(e, "nome"), Testo(e, "percorso"), Versione, true, true);
        // ECopia accepts a path in either the managed root or the tested-copy root here, while
        // CreaProgetto requires the managed root.
        if (!ECopia(candidato.ProjectPath))
            throw new InvalidOperationException("Candidato restituito fuori dalla radice delle copie: ricollegare e verificare la sessione prima di procedere.");
        _collegate[projectId] = candidato;
        _istanzePossedute.Add(projectId);
        return candidato;
    }

    public bool Simulato => false;

    /// <summary>
    /// Le istanze aperte da Zalvoro: al rilascio del banco si salvano e si scollegano.
    /// </summary>
    private readonly HashSet<string> _istanzePossedute = new(StringComparer.Ordinal);
    // Le sessioni collegate, per id di progetto.
    private readonly Dictionary<string, TiaSession> _collegate = new(StringComparer.Ordinal);

    /// <summary>
    /// Example: Versione "21" gives "TIA Portal V21 reale (Openness)".
    /// </summary>
    public string Provenienza => "TIA Portal V" + Versione + " reale (Openness)";

    public string? HangOnPhysicalTool => null;

    /// <summary>
    /// Only checks that the executable exists; the bridge is not started.
    /// </summary>
    public static bool Disponibile(string percorsoPonte) => File.Exists(percorsoPonte);

    /// <summary>
    /// Set when a creation-type command is sent, or when an ownership report lists any instance,
    /// and never cleared here; it enables the stricter handling of timeouts, crashes and disposal.
    /// </summary>
    private bool _gestisceCreazioniEngineering;
    /// <summary>
    /// True while the bridge's ownership report is missing or incomplete; set before each creation
    /// command, and cleared by a complete report or by a successful CreaProgetto.
    /// </summary>
    private bool _ownershipEngineeringDaRileggere;
    /// <summary>
    /// Instances the last ownership report could not confirm, keyed by project id ("sconosciuta"
    /// when none is given), holding the raw report entry or an explanatory note.
    /// </summary>
    private readonly Dictionary<string, string> _creazioniEngineeringDaVerificare = new(StringComparer.Ordinal);

    /// <summary>
    /// Read under the lock so the three conditions are seen together; a frozen object with owned
    /// instances always reports that ownership needs checking.
    /// </summary>
    public bool OwnershipEngineeringDaVerificare
    {
        get
        {
            lock (_serratura)
                return _ownershipEngineeringDaRileggere || _creazioniEngineeringDaVerificare.Count > 0 || (_congelato && _istanzePossedute.Count > 0);
        }
    }

    /// <summary>
    /// Rebuilds ownership from a bridge report. An entry is accepted only if it has a project id, a
    /// positive pid, a present project, the state "collegata", and a path that is managed or is a
    /// copy of an already-owned project. Accepted entries replace the attached session and join the
    /// owned set, and every other entry goes to the to-verify map as raw JSON. Example: an entry
    /// with pid 0 is never accepted, even inside the managed root.
    /// </summary>
    private void RegistraPosseduteEngineering(JsonElement report)
    {
        // A report without an "istanze" array leaves ownership unknown, so re-reading stays
        // required and the caller gets an error instead of a guess.
        if (!report.TryGetProperty("voci", out JsonElement istanze) || istanze.ValueKind != JsonValueKind.Array)
        {
            _ownershipEngineeringDaRileggere = true;
            throw new InvalidOperationException("Report di proprietà TIA non valido: nessuna chiusura automatica.");
        }
        // An empty array leaves an earlier true value in place.
        _gestisceCreazioniEngineering |= istanze.GetArrayLength() > 0;
        HashSet<string> viste = new(StringComparer.Ordinal);
        // Emptied before the loop, so each report fully replaces the previous list of instances to
        // verify.
        _creazioniEngineeringDaVerificare.Clear();
        foreach (JsonElement e in istanze.EnumerateArray())
        {
            string progetto = Testo(e, "progetto");
            string percorso = Testo(e, "percorso");
            // A missing or non-integer pid reads as 0, which then fails the acceptance check.
            int pid = e.TryGetProperty("pid", out JsonElement p) && p.TryGetInt32(out int n) ? n : 0;
            // Recorded even for rejected entries, so the check after the loop flags only owned
            // projects the report omits entirely.
            viste.Add(progetto);
            if (progetto.Length > 0 && pid > 0 && Vero(e, "collegata") &&
                Testo(e, "stato") == "collegata" &&
                (Gestita(percorso) ||
                 (_istanzePossedute.Contains(progetto) && ECopia(percorso))))
            {
                _collegate[progetto] = new TiaSession(pid, Testo(e, "nome"), percorso, Versione, true, true);
                _istanzePossedute.Add(progetto);
                continue;
            }
            _creazioniEngineeringDaVerificare[progetto.Length == 0 ? "sconosciuta" : progetto] = e.GetRawText();
        }
        // Example: with owned set {A, B} and a report naming only A, B enters the to-verify map
        // together with its last attached path.
        foreach (string chiave in _istanzePossedute.Where(x => !viste.Contains(x)))
            _creazioniEngineeringDaVerificare[chiave] = "Istanza posseduta non più presente nel report del ponte: chiusura non confermata. " + _collegate.GetValueOrDefault(chiave)?.ProjectPath;
        // Only "completo" given as JSON true or the string "True" ends the need to re-read.
        _ownershipEngineeringDaRileggere = !Vero(report, "complete");
    }

    /// <summary>
    /// Asks the bridge for its ownership report and throws unless the report is complete and
    /// confirms every instance; with no live bridge it throws at once and keeps all references.
    /// </summary>
    private void RileggiPosseduteEngineering()
    {
        if (_processo == null || _processo.HasExited) throw new InvalidOperationException("Ponte non disponibile: proprietà e chiusura delle istanze TIA non confermate. Nessun riferimento viene eliminato.");
        RegistraPosseduteEngineering(Domanda("possedute", null, AttesaNormale));
        if (_ownershipEngineeringDaRileggere || _creazioniEngineeringDaVerificare.Count > 0)
            throw new InvalidOperationException("Istanze TIA possedute da verificare prima della chiusura: " + string.Join("; ", _creazioniEngineeringDaVerificare.Values));
    }

    /// <summary>
    /// Stays false until an engineering creation has been seen; after that, any owned instance or
    /// an unknown report keeps it true.
    /// </summary>
    private bool IstanzePosseduteDaVerificare => _gestisceCreazioniEngineering && (_ownershipEngineeringDaRileggere || _istanzePossedute.Count > 0 || _creazioniEngineeringDaVerificare.Count > 0);

    /// <summary>
    /// Avvia il ponte se non gira già, e gli pone la domanda iniziale con la versione
    /// TIA.
    /// </summary>
    private void Assicura()
    {
        // A running bridge is reused; everything below runs only when no bridge was started or the
        // last one has exited.
        if (_processo is { HasExited: false }) return;
        // Un ponte caduto mentre possiede istanze non
        // si lascia ripartire: trovare il ponte proprietario
        // morto al giro dopo non è gestione ma perdita silenziosa.
        if (_gestisceCreazioniEngineering && (_ownershipEngineeringDaRileggere || _istanzePossedute.Count > 0 || _creazioniEngineeringDaVerificare.Count > 0))
            throw new InvalidOperationException("Il ponte è interrotto con istanze TIA possedute dall'esito da verificare: non vengono dimenticate né riaperte automaticamente.");
        // Niente versione, niente TIA: aprire un progetto con la versione
        // sbagliata lo converte.
        if (string.IsNullOrWhiteSpace(Versione))
            throw new InvalidOperationException("Versione di TIA non configurata: impostala prima di collegarti (impostazione «tia.versione»). Aprire un progetto con la versione sbagliata lo converte, e la conversione non si annulla.");
        if (!File.Exists(_ponte))
            throw new InvalidOperationException($"Il ponte verso TIA non è installato ({_ponte}). Reinstalla Zalvoro: senza di esso si può lavorare solo sul TIA simulato.");
        // Le sessioni che c'erano col ponte di prima non esistono più
        // su quello nuovo: vanno dimenticate, altrimenti un «scollega» o
        // un «salva» mirano a un pid che non c'è.
        bool eranoCollegate = _collegate.Count > 0;
        _collegate.Clear();
        _istanzePossedute.Clear();
        // UTF-8 without a byte-order mark in both directions, so no BOM comes before the first
        // JSON line.
        var info = new ProcessStartInfo(_ponte)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = new UTF8Encoding(false),
            StandardInputEncoding = new UTF8Encoding(false),
        };
        // A null result from Process.Start becomes an exception before the field is assigned.
        _processo = Process.Start(info)
            ?? throw new InvalidOperationException($"Il ponte verso TIA non è partito ({_ponte}).");
        _verso = _processo.StandardInput;
        _da = _processo.StandardOutput;
        // Started here and not awaited; ErroriDelPonte reads the result only after the bridge's
        // output has ended.
        _stderr = _processo.StandardError.ReadToEndAsync();
        // "avvia" è esso stesso la richiesta iniziale a un ponte che inizia solo ora:
        // lo spedisco direttamente, sotto il cancello già vinto.
        try { Domanda("avvia", new { versione = Versione }, AttesaNormale, scrittura: false); }
        catch { Chiudi(); throw; }
        // Le sessioni del ponte vecchio sono perse: lo diciamo, e si
        // ricollega a mano. L'avviso sale dopo «avvia», quando il ponte
        // nuovo gira.
        if (eranoCollegate)
            throw new InvalidOperationException("Il collegamento a TIA si è interrotto (TIA chiuso, oppure il ponte è caduto). Elenca di nuovo le sessioni e ricollegati: non do per buono un collegamento che non esiste più.");
    }

    /// <summary>
    /// Manda una richiesta e aspetta la sua risposta. Un tempo: se il
    /// ponte non risponde entro <paramref name="attesa"/>, chiudiamo il tubo e
    /// dico com'è andata — meglio d'aver fermo senza un perché.
    /// </summary>
    private JsonElement Domanda(string comando, object? argomenti, TimeSpan attesa, bool scrittura = false)
    {
        // Returns the "dato" member of a reply whose id matches and whose "ok" is true. Any other
        // reply becomes an exception; malformed replies go through FuoriProtocollo, which closes
        // the bridge or freezes the object depending on whether the command writes.
        int id;
        string riga;
        // Holding the lock for the whole exchange keeps send, read and checks together; the nested
        // Domanda("avvia") sent from Assicura re-enters the same lock, which a Monitor lock
        // allows.
        lock (_serratura)
        {
            // The local freeze is checked before the shared one and before any bridge start, so a
            // frozen object never touches the pipe again.
            if (_congelato) throw new InvalidOperationException(_motivoDelGelo);
            _gelo.Controlla();
            // Skipped for "avvia", because that request is itself sent from inside Assicura once
            // the new process is running.
            if (comando != "avvia") Assicura();
            // Example: after four requests the next line is {"id":5,"cmd":...,"arg":{...}}, and a
            // null argument is sent as an empty object.
            id = ++_contatore;
            riga = JsonSerializer.Serialize(new { id, cmd = comando, arg = argomenti ?? new { } });
            // The flags are raised before the line is written, so a crash or timeout during these
            // commands already counts as leaving owned instances unconfirmed.
            if (comando == "crea_progetto" || comando == "prepara_candidato_db" || comando == "adotta_candidato_db") { _gestisceCreazioniEngineering = true; _ownershipEngineeringDaRileggere = true; }
            _verso!.WriteLine(riga);
            _verso.Flush();
            // Exactly one line is read per request; a reply split over several lines fails to
            // parse and is handled as out of protocol.
            string risposta = LeggiRiga(attesa, comando, scrittura);
            JsonElement intero;
            try
            {
                using JsonDocument doc = JsonDocument.Parse(risposta);
                // Cloned so the element stays valid after the document is disposed.
                intero = doc.RootElement.Clone();
            }
            catch (JsonException)
            {
                throw FuoriProtocollo(comando, scrittura,
                    $"ha risposto con una riga che non è del protocollo («{Taglia(risposta)}»)");
            }
            // Example: request 7 answered with id 6, with a string id, or with a non-object line
            // is treated as out of protocol rather than accepted, because the pipe is then out of
            // step.
            if (intero.ValueKind != JsonValueKind.Object
                || !intero.TryGetProperty("id", out JsonElement idRisposta)
                || idRisposta.ValueKind != JsonValueKind.Number
                || !idRisposta.TryGetInt32(out int idQui)
                || idQui != id)
            {
                throw FuoriProtocollo(comando, scrittura,
                    $"ha risposto a un'altra richiesta (atteso id {id}, arrivato «{Taglia(risposta)}»)");
            }
            if (!intero.TryGetProperty("ok", out JsonElement ok) || ok.ValueKind != JsonValueKind.True)
            {
                string? dettaglio = intero.TryGetProperty("errore", out JsonElement err) ? err.GetString() : null;
                // A failed reply may carry an ownership report; it is applied even on failure, and
                // any problem it raises is appended to the bridge's message rather than replacing
                // it.
                if (intero.TryGetProperty("possedute", out JsonElement possedute))
                {
                    try { RegistraPosseduteEngineering(possedute); }
                    catch (InvalidOperationException riconciliazione) { dettaglio += " " + riconciliazione.Message; }
                }
                throw new InvalidOperationException(dettaglio ?? "Il ponte verso TIA ha risposto con un errore senza messaggio.");
            }
            // An "ok" reply without "dato" is handled like a wrong id.
            if (!intero.TryGetProperty("dato", out JsonElement dato))
            {
                throw FuoriProtocollo(comando, scrittura, "ha risposto «ok» senza il dato");
            }
            return dato;
        }
    }

    /// <summary>
    /// Example: a 250-character line becomes its first 200 characters followed by an ellipsis.
    /// </summary>
    private static string Taglia(string riga) => riga.Length <= 200 ? riga : riga[..200] + "…";

    /// <summary>
    /// Il tubo dice una cosa che non è una risposta. In lettura si
    /// chiude e si riparte da pulito; in scrittura no, perché può
    /// darsi che la scrittura sia andata comunque a buon fine, e allora
    /// la sessione è in stato ignoto e non si prosegue.
    /// </summary>
    private InvalidOperationException FuoriProtocollo(string comando, bool scrittura, string cosa)
    {
        // Captured before any Chiudi, which would empty the owned set and change this value.
        bool quiConIstanze = IstanzePosseduteDaVerificare;
        // Only a failed read with no owned instances to check closes the bridge and leaves the
        // object usable; the next request starts a new bridge.
        if (!scrittura && !quiConIstanze)
        {
            Chiudi();
            return new InvalidOperationException(
                $"Il ponte verso TIA {cosa} alla richiesta «{comando}». Il collegamento è stato chiuso: " +
                "elenca di nuovo le sessioni e ricollegati, la prossima richiesta riparte da un ponte nuovo.");
        }
        // From here on the object is frozen; only a failed write also calls Congela on the shared
        // freeze object, while a read failure with owned instances freezes just this instance.
        _congelato = true;
        _motivoDelGelo = scrittura
            ? $"Una scrittura dentro TIA («{comando}») è rimasta senza risposta valida: il ponte {cosa}. " +
              "Esito ignoto: non so che cosa sia finito nel progetto e non proseguo su una sessione in stato ignoto. " +
              "Apri TIA e guarda il blocco: prima di scrivere è stato fatto un archivio del progetto, e il percorso è nel registro dell'attività. " +
              "Poi riavvia Zalvoro e ricollegati."
            : $"Il ponte verso TIA {cosa} alla richiesta «{comando}», con istanze TIA possedute dall'esito da verificare.";
        // Con istanze possedute da verificare, ponte e riferimenti restano
        // per il riscontro.
        if (quiConIstanze)
            _motivoDelGelo += " Il ponte e i riferimenti alle nostre istanze sono conservati: la chiusura non è confermata.";
        else Chiudi();
        if (scrittura) _gelo.Congela(_motivoDelGelo);
        // Returned rather than thrown; every caller throws it.
        return new InvalidOperationException(_motivoDelGelo);
    }

    /// <summary>
    /// Waits at most two seconds for the background stderr read; a missing task, a timeout or a
    /// failed read all give an empty string.
    /// </summary>
    private string ErroriDelPonte()
    {
        try { return _stderr is not null && _stderr.Wait(2000) ? _stderr.Result : ""; }
        catch (Exception) { return ""; }
    }

    /// <summary>
    /// Waits up to attesa for one line, and ends in one of three ways: timeout, end of stream, or a
    /// line. A timeout on a write always freezes. A timeout on a read freezes only while owned
    /// instances need checking, and otherwise closes the bridge. End of stream follows the same
    /// split and adds the bridge's stderr text.
    /// </summary>
    private string LeggiRiga(TimeSpan attesa, string comando, bool scrittura = false)
    {
        // The pending read is not cancelled on timeout; the bridge is either killed, so the next
        // request gets fresh streams, or the object is frozen, so no later request reads from this
        // pipe.
        Task<string?> riga = _da!.ReadLineAsync();
        bool squillo;
        // A failed read surfaces as an AggregateException from Wait and is handled like an
        // out-of-protocol reply.
        try { squillo = riga.Wait(attesa); }
        catch (AggregateException errore)
        {
            throw FuoriProtocollo(comando, scrittura, "non ha risposto: la lettura non è riuscita (" + errore.GetBaseException().Message + ")");
        }
        if (!squillo)
        {
            if (scrittura)
            {
                _congelato = true;
                _motivoDelGelo =
                    $"Una scrittura dentro TIA («{comando}») è rimasta senza risposta per {attesa.TotalMinutes:0} minuti. " +
                    "Non so che cosa sia finito nel progetto e non proseguo su una sessione in stato ignoto. " +
                    "Apri TIA e guarda il blocco: prima di scrivere è stato fatto un archivio del progetto, e il percorso è nel registro dell'attività. " +
                    "Poi riavvia Zalvoro e ricollegati.";
                // Example: owned projects A and B with attached paths add "...: pathA; pathB";
                // owned ids without an attached session are left out.
                if (_istanzePossedute.Count > 0)
                    _motivoDelGelo += " Candidati di Zalvoro con stato da verificare: " + string.Join("; ", _istanzePossedute.Select(x => _collegate.GetValueOrDefault(x)?.ProjectPath).Where(x => x != null));
                // Closing is skipped once engineering creations have been seen, so the owned
                // instances stay reachable through the live bridge.
                if (!_gestisceCreazioniEngineering) Chiudi(); else _motivoDelGelo += " Il ponte e i riferimenti alle nostre istanze sono conservati: la chiusura non è confermata.";
                _gelo.Congela(_motivoDelGelo);
                throw new InvalidOperationException(_motivoDelGelo);
            }
            // A read timeout with owned instances to check freezes only this instance; Congela is
            // not called, since scrittura is false here.
            if (_gestisceCreazioniEngineering && (_ownershipEngineeringDaRileggere || _istanzePossedute.Count > 0 || _creazioniEngineeringDaVerificare.Count > 0)) { _congelato = true; _motivoDelGelo = "Lettura TIA scaduta con istanze possedute: il ponte è conservato per il riscontro, nessuna chiusura confermata."; throw new InvalidOperationException(_motivoDelGelo); }
            // A plain read timeout kills the bridge, and the next request starts a new one.
            Chiudi();
            throw new InvalidOperationException(
                $"TIA non ha risposto entro {attesa.TotalMinutes:0} minuti alla richiesta «{comando}». " +
                "Il collegamento è stato chiuso. Controlla se TIA Portal ha aperto una finestra che aspetta una risposta.");
        }
        string? letta = riga.Result;
        // Null means the end of the bridge's output stream.
        if (letta is null)
        {
            // Collected before Chiudi, which drops the stderr task.
            string errori = ErroriDelPonte();
            if (_gestisceCreazioniEngineering && (_ownershipEngineeringDaRileggere || _istanzePossedute.Count > 0 || _creazioniEngineeringDaVerificare.Count > 0))
            {
                _congelato = true;
                _motivoDelGelo = "Ponte terminato con istanze TIA possedute dall'esito da verificare. Nessun riferimento viene dimenticato. " + errori;
                if (scrittura) _gelo.Congela(_motivoDelGelo);
                throw new InvalidOperationException(_motivoDelGelo);
            }
            // Closed before the write check, so both branches below leave no bridge behind.
            Chiudi();
            if (scrittura)
            {
                // Il ponte è caduto dopo aver ricevuto una scrittura: può aver
                // eseguito la mutazione e perso solo la risposta.
                _congelato = true;
                _motivoDelGelo =
                    $"Una scrittura dentro TIA («{comando}») è rimasta senza risposta: il ponte si è chiuso prima di rispondere. " +
                    "Esito ignoto: non so che cosa sia finito nel progetto e non proseguo su una sessione in stato ignoto. " +
                    "Apri TIA e guarda il blocco: prima di scrivere è stato fatto un archivio del progetto, e il percorso è nel registro dell'attività. " +
                    "Poi riavvia Zalvoro e ricollegati." +
                    (string.IsNullOrWhiteSpace(errori) ? "" : " Il ponte ha scritto: " + Taglia(errori.Trim()));
                _gelo.Congela(_motivoDelGelo);
                throw new InvalidOperationException(_motivoDelGelo);
            }
            // A read that reached end of stream only reports the problem; the object stays usable,
            // and because Chiudi emptied the sessions, the next request starts a new bridge
            // without a lost-session error.
            throw new InvalidOperationException(
                $"Il ponte verso TIA si è chiuso durante la richiesta «{comando}»." +
                (string.IsNullOrWhiteSpace(errori) ? "" : " Ha scritto: " + errori.Trim()));
        }
        return letta;
    }

    /// <summary>
    /// Kills the bridge and its child processes, then forgets every session and owned instance;
    /// errors from Kill are ignored and the fields are reset anyway.
    /// </summary>
    private void Chiudi()
    {
        _collegate.Clear();
        // Con le sessioni sparite, non si attingerà mai più a «abbiamo aperto
        // noi questo nome»: una traccia residua lo accenderebbe da sola.
        _istanzePossedute.Clear();
        try { if (_processo is { HasExited: false }) _processo.Kill(entireProcessTree: true); }
        catch { }
        try { _verso?.Dispose(); } catch { }
        try { _da?.Dispose(); } catch { }
        try { _processo?.Dispose(); } catch { }
        _processo = null; _verso = null; _da = null; _stderr = null;
    }

    /// <summary>
    /// Refuses to close while ownership is unconfirmed: a frozen object with engineering creations
    /// throws, and otherwise the ownership report is re-read and must be complete. Owned instances
    /// are then saved and detached through SalvaProgetto and Detach before the bridge is killed.
    /// </summary>
    public void Dispose()
    {
        lock (_serratura)
        {
            if (_gestisceCreazioniEngineering && (_congelato || _ownershipEngineeringDaRileggere || _creazioniEngineeringDaVerificare.Count > 0))
            {
                // Throwing here skips Chiudi, so the bridge and its references stay alive.
                if (_congelato) throw new InvalidOperationException(_motivoDelGelo + " Chiusura automatica rifiutata.");
                RileggiPosseduteEngineering();
            }
            if (_gestisceCreazioniEngineering && _istanzePossedute.Count > 0 &&
                (_processo == null || _processo.HasExited))
                throw new InvalidOperationException("Ponte terminato: chiusura delle istanze TIA possedute non confermata, riferimenti conservati.");
            // A frozen object without engineering creations saves nothing and only closes the
            // bridge. The owned set is copied with ToArray because Detach removes entries while
            // the loop runs.
            if (_processo is { HasExited: false } && !_congelato)
                // Le nostre istanze si salvano e si scollegano col banco.
                foreach (string chiave in _istanzePossedute.ToArray())
                    ChiusuraCandidatiTia.SalvaEScollega(chiave, Require(chiave), SalvaProgetto, Detach);
            Chiudi();
        }
    }

    /// <summary>
    /// Lists every session the bridge reports without attaching any; a session counts as a working
    /// copy only when it has a path that ECopia accepts, and none is marked as owned. Example: an
    /// empty path gives the name "(nessun progetto aperto)".
    /// </summary>
    public IReadOnlyList<TiaSession> Sessioni()
    {
        JsonElement e = Domanda("sessioni", null, AttesaNormale);
        List<TiaSession> sessioni = new();
        foreach (JsonElement s in e.GetProperty("sessioni").EnumerateArray())
        {
            string percorso = s.GetProperty("percorso").GetString() ?? "";
            sessioni.Add(new TiaSession(
                s.GetProperty("pid").GetInt32(),
                percorso.Length == 0 ? "(nessun progetto aperto)" : Path.GetFileNameWithoutExtension(percorso),
                percorso,
                s.TryGetProperty("versione", out JsonElement v) ? v.GetString() ?? "" : "",
                percorso.Length > 0 && ECopia(percorso),
                false));
        }
        return sessioni;
    }

    /// <summary>
    /// Local lookup only; the bridge is never contacted.
    /// </summary>
    public TiaSession? Attached(string projectId) => _collegate.GetValueOrDefault(projectId);

    /// <summary>
    /// Keeps the pid and path returned by the bridge, falling back to the requested path only when
    /// the returned one is null. Ownership follows the bridge's "posseduto" flag each time, so
    /// re-attaching a project can also remove it from the owned set.
    /// </summary>
    public TiaSession Attach(string projectId, int pid, string projectPath)
    {
        JsonElement e = Domanda("collega", new { progetto = projectId, pid, percorso = projectPath }, AttesaNormale);
        string percorso = e.GetProperty("percorso").GetString() ?? projectPath;
        TiaSession sessione = new(e.GetProperty("pid").GetInt32(), e.GetProperty("nome").GetString() ?? "", percorso, Versione, ECopia(percorso), Vero(e, "posseduto"));
        _collegate[projectId] = sessione;
        if (sessione.OwnedByZalvoro) _istanzePossedute.Add(projectId);
        else _istanzePossedute.Remove(projectId);
        return sessione;
    }

    public void Detach(string projectId)
    {
        // When ownership needs checking, the report is re-read first and must be complete;
        // otherwise Detach throws before sending anything.
        if (IstanzePosseduteDaVerificare) RileggiPosseduteEngineering();
        // Owned instances are always sent "scollega", even without an attached session; other
        // projects are sent it only when attached, so detaching an unknown id does nothing.
        if (_istanzePossedute.Contains(projectId))
        {
            // References are removed only after the bridge answers; a failed request leaves them
            // in place.
            Domanda("scollega", new { progetto = projectId }, AttesaNormale);
            _istanzePossedute.Remove(projectId);
            _collegate.Remove(projectId);
            return;
        }
        if (!_collegate.ContainsKey(projectId)) return;
        Domanda("scollega", new { progetto = projectId }, AttesaNormale);
        _collegate.Remove(projectId);
    }

    /// <summary>
    /// Every project-scoped operation calls this first, so none of them reaches the bridge without
    /// a local session for that id.
    /// </summary>
    public TiaSession Require(string projectId)
        => Attached(projectId) ?? throw new InvalidOperationException("Nessuna sessione TIA collegata per questo progetto. Elenca le sessioni aperte e collegati indicando PID e percorso del progetto.");

    public IReadOnlyList<DispositivoTia> Dispositivi(string projectId)
    {
        Require(projectId);
        JsonElement e = Domanda("dispositivi", new { progetto = projectId }, AttesaNormale);
        return e.GetProperty("dispositivi").EnumerateArray()
            .Select(d => new DispositivoTia(Testo(d, "id"), Testo(d, "nome"), Testo(d, "articolo"), Testo(d, "firmware")))
            .ToList();
    }

    /// <summary>
    /// A missing "protetto" reads as false, but nome, tipo, cartella and numero are required, and a
    /// missing one makes GetProperty throw.
    /// </summary>
    public IReadOnlyList<TiaBlock> Blocchi(string projectId, string dispositivo = "")
    {
        Require(projectId);
        JsonElement e = Domanda("blocchi", new { progetto = projectId, dispositivo }, AttesaNormale);
        return e.GetProperty("blocchi").EnumerateArray()
            .Select(b => new TiaBlock(
                b.GetProperty("nome").GetString() ?? "",
                b.GetProperty("tipo").GetString() ?? "",
                b.GetProperty("gruppo").GetString() ?? "",
                b.GetProperty("numero").GetInt32(),
                Vero(b, "protetto_knowhow"),
                Testo(b, "forma"),
                Testo(b, "linguaggio")))
            .ToList();
    }

    /// <summary>
    /// Builds display lines as "where: [state] text", leaving out the empty parts; example: dove
    /// "Main", stato "Errore", testo "x" gives "Main: [Errore] x". On truncation, a hint is added
    /// to the display lines only, and the total falls back to the count of messages received.
    /// </summary>
    public CompileOutcome Compila(string projectId, bool soloErrori = false, string dispositivo = "")
    {
        Require(projectId);
        JsonElement e = Domanda("compila", new { progetto = projectId, soloErrori, dispositivo, radiceCopie = RadicePer(projectId) }, AttesaLunga);
        List<MessaggioCompilazione> messaggi = e.GetProperty("messaggi").EnumerateArray()
            .Select(m => new MessaggioCompilazione(Testo(m, "stato"), Testo(m, "dove"), Testo(m, "testo")))
            .ToList();
        List<string> righe = messaggi
            .Select(m => (m.Dove.Length > 0 ? m.Dove + ": " : "") + (m.Stato.Length > 0 ? "[" + m.Stato + "] " : "") + m.Testo)
            .ToList();
        bool troncato = e.TryGetProperty("troncato", out JsonElement t) && t.GetBoolean();
        if (troncato) righe.Add("… elenco troncato: chiedi solo_errori per vedere quelli che contano.");
        return new CompileOutcome(
            e.GetProperty("errori").GetInt32(),
            e.GetProperty("avvisi").GetInt32(),
            righe,
            messaggi,
            e.TryGetProperty("quantiInTutto", out JsonElement quanti) ? quanti.GetInt32() : messaggi.Count,
            troncato);
    }

    /// <summary>
    /// A plain import is a planned import with an empty plan.
    /// </summary>
    public EsitoImport ImportaBlocco(string projectId, string percorsoSorgente, string bloccoAtteso, string cartellaArchivio, string dispositivo = "")
        => ImportaDbConPiano(projectId, percorsoSorgente, bloccoAtteso, cartellaArchivio, "", dispositivo);

    public JsonElement PianificaDb(string projectId, string blocco, string modificheJson, string cartella, string dispositivo = "")
    {
        Require(projectId);
        // Uses the 45-minute wait but is sent as a read, so without owned instances to check, a
        // bad reply closes the bridge instead of freezing.
        return Domanda("pianifica_db", new { progetto = projectId, blocco, modificheJson, cartella, dispositivo, radiceCopie = RadicePer(projectId) }, AttesaScrittura, scrittura: false).Clone();
    }

    /// <summary>
    /// Copies fields from the reply; empty text for the previous block copy or for the post-import
    /// check becomes null, and "numeroPrima" is kept only when it is a JSON number.
    /// </summary>
    public EsitoImport ImportaDbConPiano(string projectId, string percorsoSorgente, string bloccoAtteso, string cartellaArchivio, string piano, string dispositivo = "")
    {
        TiaSession sessione = Require(projectId);
        JsonElement e = Domanda("importa", new { progetto = projectId, sorgente = percorsoSorgente, blocco = bloccoAtteso, radiceCopie = RadicePer(projectId), archivio = cartellaArchivio, piano, dispositivo }, AttesaScrittura, scrittura: true);
        string copiaPrecedente = Testo(e, "copiaDelBloccoPrecedente");
        string verifica = Testo(e, "verificaDopoImport");
        List<string> finestre = e.TryGetProperty("finestreDiTia", out JsonElement f)
            ? f.EnumerateArray().Select(x => x.GetString() ?? "").ToList()
            : new List<string>();

        // Only JSON objects are kept, cloned; a missing member or any other kind gives null.
        static JsonElement? Oggetto(JsonElement e, string nome)
            => e.TryGetProperty(nome, out JsonElement o) && o.ValueKind == JsonValueKind.Object ? o.Clone() : null;

        return new EsitoImport(
            Testo(e, "blocco"),
            Testo(e, "tipo"),
            e.TryGetProperty("sostituito", out JsonElement sostituito) && sostituito.GetBoolean(),
            e.TryGetProperty("numeroPrima", out JsonElement numeroPrima) && numeroPrima.ValueKind == JsonValueKind.Number ? numeroPrima.GetInt32() : null,
            Testo(e, "numero"),
            Testo(e, "linguaggioPrima"),
            Testo(e, "linguaggio"),
            Testo(e, "archivioProgetto"),
            copiaPrecedente.Length > 0 ? copiaPrecedente : null,
            finestre,
            sessione.ProjectName,
            Testo(e, "percorso"),
            verifica.Length > 0 ? verifica : null,
            Oggetto(e, "compilazioneTipo"),
            Oggetto(e, "contrattoDati"),
            Oggetto(e, "compilazioneDati"));
    }

    public JsonElement Hardware(string projectId, string elemento, int inizio, int quanti)
    {
        Require(projectId);
        return Domanda("hardware", new { progetto = projectId, elemento, inizio, quanti }, AttesaNormale).Clone();
    }

    public JsonElement Esplora(string projectId, string riferimento, string azione, string nome, int inizio, int quanti)
    {
        Require(projectId);
        return Domanda("esplora", new { progetto = projectId, riferimento, azione, nome, inizio, quanti }, AttesaNormale).Clone();
    }

    /// <summary>
    /// Needs no attached session, unlike the project-scoped calls around it.
    /// </summary>
    public JsonElement Documentazione(string cerca, string membro, int inizio)
        => Domanda("documentazione", new { cerca, membro, inizio }, AttesaNormale).Clone();

    public JsonElement EsportaMemoriaPlcsim(string projectId, string cartella, string dispositivo)
    {
        Require(projectId);
        return Domanda("esporta_memoria_plcsim", new { progetto = projectId, cartella, dispositivo, radiceCopie = RadicePer(projectId) }, AttesaLunga).Clone();
    }

    /// <summary>
    /// A missing member and a non-string value both read as empty text, so callers cannot tell them
    /// apart.
    /// </summary>
    private static string Testo(JsonElement e, string nome)
        => e.TryGetProperty(nome, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>
    /// Accepts JSON true or the string "True" in any case; false, numbers and every other value
    /// read as false.
    /// </summary>
    private static bool Vero(JsonElement e, string nome)
        => e.TryGetProperty(nome, out JsonElement v) && v.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.String => string.Equals(v.GetString(), "True", StringComparison.OrdinalIgnoreCase),
            _ => false,
        };

    /// <summary>
    /// When the bridge omits "byte_", the size comes from the exported file on disk, which must
    /// then exist or FileInfo.Length throws.
    /// </summary>
    public EsitoExport EsportaBlocco(string projectId, string nomeBlocco, string percorsoAssoluto, string dispositivo = "")
    {
        Require(projectId);
        JsonElement e = Domanda("esporta", new { progetto = projectId, blocco = nomeBlocco, destinazione = percorsoAssoluto, dispositivo }, AttesaLunga);
        return new EsitoExport(
            e.GetProperty("nome").GetString() ?? nomeBlocco,
            e.TryGetProperty("linguaggio", out JsonElement linguaggio) ? linguaggio.GetString() ?? "" : "",
            e.TryGetProperty("dimensione", out JsonElement byte_) ? byte_.GetInt64() : new FileInfo(percorsoAssoluto).Length);
    }

    public IReadOnlyList<TabellaVariabili> Variabili(string projectId, string dispositivo = "", string tabella = "")
    {
        Require(projectId);
        JsonElement e = Domanda("variabili", new { progetto = projectId, dispositivo, tabella }, AttesaLunga);
        // A reply without "tabelle" gives an empty list, and a table without "variabili" gives a
        // table with no variables.
        if (!e.TryGetProperty("tabelle", out JsonElement tabelle)) return Array.Empty<TabellaVariabili>();
        return tabelle.EnumerateArray()
            .Select(t => new TabellaVariabili(
                Testo(t, "tabella"),
                Testo(t, "gruppo"),
                t.TryGetProperty("tag", out JsonElement variabili)
                    ? variabili.EnumerateArray()
                        .Select(v => new VariabilePlc(Testo(v, "nome"), Testo(v, "tipo"), Testo(v, "indirizzo"), Testo(v, "commento")))
                        .ToList()
                    : new List<VariabilePlc>()))
            .ToList();
    }

    public EsitoSalvataggio SalvaProgetto(string projectId)
    {
        TiaSession sessione = Require(projectId);
        // Dispose also uses this to save owned instances; as a write, a lost reply freezes the
        // object.
        JsonElement e = Domanda("salva", new { progetto = projectId, radiceCopie = RadicePer(projectId) }, AttesaScrittura, scrittura: true);
        return new EsitoSalvataggio(
            e.TryGetProperty("salvato", out JsonElement salvato) && salvato.GetBoolean(),
            e.TryGetProperty("gia", out JsonElement gia) && gia.GetBoolean(),
            sessione.ProjectName,
            Testo(e, "percorso"));
    }

    /// <summary>
    /// Time limits per request kind: 2 minutes for ordinary reads, 20 for long ones such as
    /// compiling and exporting, 45 for writes; timeout messages print them in whole minutes.
    /// </summary>
    private static readonly TimeSpan AttesaLunga = TimeSpan.FromMinutes(20);
    private static readonly TimeSpan AttesaNormale = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan AttesaScrittura = TimeSpan.FromMinutes(45);
}
