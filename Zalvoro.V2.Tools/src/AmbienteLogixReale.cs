/*
 * Drives a project-file engineering tool through a child bridge process wrapped by ClientePonte.
 * Each per-job operation first checks with Richiedi that the job has an open session, then sends
 * one named request with a timeout and maps the JSON reply into result records through the lenient
 * helpers Elenco, Testo and Intero. Sessions opened per job are kept in _aperte under _serratura
 * and wiped when the bridge restarts, so Apri must succeed again before any per-job call. Import
 * and save are the only requests sent with scrittura set.
 */
using System.Text.Json;

namespace Zalvoro.V2.Tools;

/// <summary>
/// Studio 5000 Logix Designer attraverso il ponte verso il Logix Designer SDK
/// (Zalvoro.Logix.Ponte): un processo figlio che parla a righe JSON, una richiesta per riga.
/// Il ponte apre solo file .ACD sotto la cartella delle copie; qui si tiene quale copia ha
/// aperto ogni commessa. Le scritture (importa, salva) rimaste senza risposta congelano la
/// sessione attraverso il Gelo condiviso.
/// </summary>
public sealed class AmbienteLogixReale : IAmbienteEngineering, IDisposable
{
    /// <summary>
    /// Five minutes covers listing, closing and the device list; thirty minutes covers opening,
    /// units, tags, compiling, exporting, importing, saving and archiving.
    /// </summary>
    private static readonly TimeSpan AttesaNormale = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan AttesaLunga = TimeSpan.FromMinutes(30);

    private readonly ClientePonte _ponte;
    /// <summary>
    /// Invoked on every Radice call rather than read once, so a changed copies-folder setting
    /// applies from the next request.
    /// </summary>
    private readonly Func<string> _copie;
    /// <summary>
    /// Job id to the session it opened, with ordinal keys, so ids that differ only in case are
    /// separate jobs. Only Apri adds entries, Chiudi removes them, and a bridge restart clears them
    /// all.
    /// </summary>
    private readonly Dictionary<string, SessioneEngineering> _aperte = new(StringComparer.Ordinal);
    private readonly object _serratura = new();

    /// <summary>
    /// cliente is wrapped in a lambda, so its value is read whenever ClientePonte invokes it, with
    /// null turned into an empty string.
    /// </summary>
    public AmbienteLogixReale(string ponte, Func<string> copie, Func<string> cliente, Gelo? gelo = null)
    {
        _copie = copie;
        _ponte = new ClientePonte(() => PonteLogix.Avvio(ponte),
            () => new { cliente = cliente() ?? "" }, "Studio 5000 Logix Designer", gelo);
        // Un ponte ripartito ha perso i progetti aperti: nessuna commessa resta collegata a una sessione che non c'e' piu'.
        _ponte.Ripartito += () => { lock (_serratura) _aperte.Clear(); };
    }

    public string Costruttore => "rockwell";
    public bool Simulato => false;
    public string Provenienza => "Studio 5000 Logix Designer attraverso il Logix Designer SDK (ponte di Zalvoro)";
    /// <summary>
    /// Empty when Avvio is null or has no string versione; the same value is stamped on every
    /// listed session.
    /// </summary>
    public string Versione => _ponte.Avvio is { } a && a.TryGetProperty("versione", out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>
    /// Copies root sent with every request that may touch files. A blank setting stops the call
    /// before anything reaches the bridge, and a relative value is resolved against the current
    /// directory, e.g. copie under C:\lav becomes C:\lav\copie.
    /// </summary>
    private string Radice()
    {
        var radice = (_copie() ?? "").Trim();
        if (radice.Length == 0)
            throw new InvalidOperationException("Nessuna cartella delle copie dichiarata per Rockwell: Zalvoro apre solo copie di lavoro. " +
                "Indicala con «/impostazioni rockwell copie <cartella>».");
        return Path.GetFullPath(radice);
    }

    /// <summary>
    /// Lists what the bridge finds under the copies root without adding anything to _aperte, so
    /// listing never connects a job.
    /// </summary>
    public IReadOnlyList<SessioneEngineering> Sessioni()
    {
        var j = _ponte.Domanda("sessioni", new { radiceCopie = Radice() }, AttesaNormale);
        return Elenco(j, "progetti")
            .Select(p => new SessioneEngineering(null, Testo(p, "nome"), Testo(p, "percorso"), Versione, true))
            .ToList();
    }

    /// <summary>
    /// Yields null when the job has nothing open; Richiedi relies on that to raise its error.
    /// </summary>
    public SessioneEngineering Collegata(string projectId)
    {
        lock (_serratura) return _aperte.GetValueOrDefault(projectId)!;
    }

    public SessioneEngineering Apri(string projectId, string percorsoProgetto, int? pid = null)
    {
        // A process id is refused because this environment only opens a file; callers must pass
        // the copy path alone.
        if (pid != null)
            throw new InvalidOperationException("Il Logix Designer SDK apre un file .ACD, non si aggancia a un Logix Designer aperto: indica solo il percorso della copia.");
        var j = _ponte.Domanda("apri", new { progetto = projectId, percorso = percorsoProgetto, radiceCopie = Radice() }, AttesaLunga);
        // Bridge values win when non-empty; otherwise the requested path and the start version
        // fill in, e.g. a reply with an empty percorso keeps percorsoProgetto.
        var s = new SessioneEngineering(null, Testo(j, "nome"), Testo(j, "percorso") is { Length: > 0 } p ? p : percorsoProgetto,
            Testo(j, "versione") is { Length: > 0 } v ? v : Versione, true);
        // Recorded only after the bridge answered, so a failed open leaves any earlier session of
        // the job in place; a reopen overwrites the entry.
        lock (_serratura) _aperte[projectId] = s;
        return s;
    }

    public void Chiudi(string projectId)
    {
        bool aperta;
        // Removed locally first and under the lock, so a job missing from _aperte sends nothing;
        // if the close request then fails, the entry is already gone.
        lock (_serratura) aperta = _aperte.Remove(projectId);
        if (aperta) _ponte.Domanda("chiudi", new { progetto = projectId }, AttesaNormale);
    }

    public SessioneEngineering Richiedi(string projectId)
        => Collegata(projectId) ?? throw new InvalidOperationException(
            "Nessun progetto Studio 5000 aperto per questa commessa. Elenca le sessioni e apri la copia di lavoro indicando il percorso.");

    public IReadOnlyList<DispositivoEngineering> Dispositivi(string projectId)
    {
        // Called only to fail fast when no session is open; its result is discarded, as in the
        // other per-job reads.
        Richiedi(projectId);
        var j = _ponte.Domanda("dispositivi", new { progetto = projectId }, AttesaNormale);
        return Elenco(j, "dispositivi")
            .Select(d => new DispositivoEngineering(Testo(d, "id"), Testo(d, "nome"), Testo(d, "tipo"), Testo(d, "rete")))
            .ToList();
    }

    public IReadOnlyList<UnitaDiProgramma> Unita(string projectId, string dispositivo = "")
    {
        Richiedi(projectId);
        var j = _ponte.Domanda("unita", new { progetto = projectId }, AttesaLunga);
        return Elenco(j, "unita")
            .Select(u => new UnitaDiProgramma(Testo(u, "nome"), Testo(u, "tipo"), Testo(u, "contenitore"), Testo(u, "linguaggio")))
            .ToList();
    }

    public IReadOnlyList<TabellaVariabili> Variabili(string projectId, string dispositivo = "", string tabella = "")
    {
        Richiedi(projectId);
        var j = _ponte.Domanda("variabili", new { progetto = projectId, tabella }, AttesaLunga);
        // In Logix un tag non ha indirizzo assoluto: al suo posto va l'alias, quando c'e'.
        return Elenco(j, "tabelle").Select(t => new TabellaVariabili(Testo(t, "nome"), Testo(t, "controller"),
                Elenco(t, "tag").Select(v => new VariabilePlc(Testo(v, "nome"), Testo(v, "dichiarazione"), Testo(v, "alias"), Testo(v, "commento"))).ToList()))
            .ToList();
    }

    /// <summary>
    /// Unlike the plain listings, compiling also sends the copies root.
    /// </summary>
    public EsitoCompilazione Compila(string projectId, bool soloErrori = false, string dispositivo = "")
    {
        Richiedi(projectId);
        var j = _ponte.Domanda("compila", new { progetto = projectId, soloErrori, radiceCopie = Radice() }, AttesaLunga);
        var messaggi = Elenco(j, "messaggi").Select(m => new MessaggioStrutturato(Testo(m, "gravita"), Testo(m, "oggetto"),
            Intero(m, "riga"), Intero(m, "colonna"), Testo(m, "codice"), Testo(m, "testo"))).ToList();
        // Missing counts default to zero and the total to the number of messages received, e.g.
        // three messages and no totale give 3. troncati holds only for a JSON true, while
        // verificata is true unless the reply carries an explicit false; the raw reply text is
        // kept.
        return new EsitoCompilazione(Intero(j, "errori") ?? 0, Intero(j, "avvisi") ?? 0, messaggi,
            Intero(j, "totale") ?? messaggi.Count,
            j.TryGetProperty("troncati", out var tr) && tr.ValueKind == JsonValueKind.True,
            Testo(j, "certezza"), j.GetRawText(),
            !j.TryGetProperty("verificata", out var ve) || ve.ValueKind != JsonValueKind.False);
    }

    public EsitoExport Esporta(string projectId, string nome, string percorsoAssoluto, string dispositivo = "")
    {
        Richiedi(projectId);
        // The destination folder is created before the request; an existing folder is left as it
        // is.
        Directory.CreateDirectory(Path.GetDirectoryName(percorsoAssoluto)!);
        var j = _ponte.Domanda("esporta", new { progetto = projectId, nome, destinazione = percorsoAssoluto }, AttesaLunga);
        // The name falls back to the requested one and the size to the length of the written file
        // when byte is missing or not a number; the format is always reported as L5X.
        return new EsitoExport(Testo(j, "nome") is { Length: > 0 } n ? n : nome, "L5X",
            j.TryGetProperty("byte", out var b) && b.ValueKind == JsonValueKind.Number ? b.GetInt64() : new FileInfo(percorsoAssoluto).Length);
    }

    public EsitoImportazione Importa(string projectId, string percorsoSorgente, string nomeAtteso, string cartellaArchivio, string dispositivo = "")
    {
        // The session is captured before the request so its project name and path can fill the
        // result.
        var s = Richiedi(projectId);
        var j = _ponte.Domanda("importa", new { progetto = projectId, sorgente = percorsoSorgente, nome = nomeAtteso, radiceCopie = Radice(), archivio = cartellaArchivio },
            AttesaLunga, scrittura: true);
        // The count is fixed at 1 with no extra entries, and the project path falls back to the
        // session's when the reply has none.
        return new EsitoImportazione(Testo(j, "nome"), Testo(j, "tipo"),
            j.TryGetProperty("sostituito", out var so) && so.ValueKind == JsonValueKind.True,
            Testo(j, "tipoPrima"), Testo(j, "tipoFile"), Testo(j, "archivio"), Testo(j, "prima"), 1, Array.Empty<string>(),
            s.Progetto, Testo(j, "progetto") is { Length: > 0 } p ? p : s.Percorso, j.GetRawText());
    }

    public EsitoSalvataggio Salva(string projectId)
    {
        var s = Richiedi(projectId);
        var j = _ponte.Domanda("salva", new { progetto = projectId, radiceCopie = Radice() }, AttesaLunga, scrittura: true);
        // salvato holds only for a JSON true; the second flag is always false here.
        return new EsitoSalvataggio(j.TryGetProperty("salvato", out var sv) && sv.ValueKind == JsonValueKind.True, false,
            s.Progetto, Testo(j, "progetto") is { Length: > 0 } p ? p : s.Percorso);
    }

    public EsitoArchivio Archivia(string projectId, string cartellaArchivio)
    {
        Richiedi(projectId);
        // The archive folder is resolved against this process's current directory before it is
        // sent.
        var j = _ponte.Domanda("archivia", new { progetto = projectId, archivio = Path.GetFullPath(cartellaArchivio) }, AttesaLunga);
        return new EsitoArchivio(Testo(j, "copia"), j.TryGetProperty("byte", out var b) && b.ValueKind == JsonValueKind.Number ? b.GetInt64() : 0,
            Testo(j, "sha256"), Testo(j, "nota"));
    }

    public void Dispose() => _ponte.Dispose();

    /// <summary>
    /// Empty sequence when the element is not an object or the property is missing or not an array,
    /// so callers can chain Select without checks.
    /// </summary>
    private static IEnumerable<JsonElement> Elenco(JsonElement e, string nome)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(nome, out var v) && v.ValueKind == JsonValueKind.Array
            ? v.EnumerateArray() : Enumerable.Empty<JsonElement>();

    /// <summary>
    /// Any non-string value, a number included, reads as empty.
    /// </summary>
    private static string Testo(JsonElement e, string nome)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(nome, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>
    /// Null for a missing, non-number or out-of-range value, e.g. 3000000000 gives null; callers
    /// supply defaults with ??.
    /// </summary>
    private static int? Intero(JsonElement e, string nome)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(nome, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : null;
}
