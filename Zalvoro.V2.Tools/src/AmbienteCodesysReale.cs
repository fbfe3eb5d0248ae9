/*
 * Drives a CODESYS-family IDE through a script runner to list, open, read, compile, export and
 * write program units of a .project file, but only for files under a configured working-copy
 * folder. Apri checks the file and runs the "apri" script, then stores the session under its
 * project id; every later call looks that session up through Richiedi, so Apri must come first.
 * Each operation builds a field map, and Esegui sends it with the project path, a timestamped run
 * folder and a timeout to the IDE executor. The JSON that comes back is mapped into result
 * records. Write operations recheck the folder rule and archive the project file before the script
 * runs.
 */
using System.ComponentModel;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Zalvoro.V2.Tools;

public sealed class AmbienteCodesysReale : IAmbienteEngineering
{
    private readonly ProfiloEngineering _profilo;
    private readonly IEsecutoreScriptIde _ide;
    private readonly Func<string> _radiceCopie;
    private readonly Func<string> _cartellaProve;
    private readonly string _versione;
    /// <summary>
    /// Sessions opened by Apri, keyed by project id with ordinal comparison; held only in memory,
    /// replaced on reopen and removed by Chiudi.
    /// </summary>
    private readonly Dictionary<string, SessioneEngineering> _aperte = new(StringComparer.Ordinal);
    /// <summary>
    /// Timeouts handed to the executor: reads wait 10 minutes, compilation and writes wait 30.
    /// </summary>
    private static readonly TimeSpan AttesaLettura = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan AttesaCompilazione = TimeSpan.FromMinutes(30);
    private static readonly TimeSpan AttesaScrittura = TimeSpan.FromMinutes(30);

    public AmbienteCodesysReale(ProfiloEngineering profilo, IEsecutoreScriptIde ide, Func<string> radiceCopie, Func<string> cartellaProve, string versione)
    {
        // Any other profile id, null included, is rejected before any field is set.
        if (profilo.Id is not ("schneider-machine-expert" or "codesys"))
            throw new ArgumentException($"Il ponte a script di CODESYS vale per Machine Expert e CODESYS, non per «{profilo.Id}».");
        _profilo = profilo;
        _ide = ide;
        _radiceCopie = radiceCopie;
        _cartellaProve = cartellaProve;
        // A null version becomes empty, so Versione and every session built here never carry null.
        _versione = versione ?? "";
    }

    public string Costruttore => _profilo.Id;
    public bool Simulato => false;
    public string Provenienza => $"{_profilo.Ambiente} (reale, con lo script fisso di Zalvoro; implementato, non provato con l'IDE)";
    public string Versione => _versione;

    /// <summary>
    /// Calls the delegate on each use, so a changed setting applies at once; the path is made
    /// absolute and loses its trailing separator before the breadth checks.
    /// </summary>
    private string Radice()
    {
        var raw = (_radiceCopie() ?? "").Trim();
        if (raw.Length == 0)
            throw new InvalidOperationException(
                $"Nessuna cartella delle copie dichiarata per {_profilo.Nome}: Zalvoro apre solo copie di lavoro. " +
                $"Indicala con «/impostazioni {_profilo.Id} copie <cartella>».");
        var radice = Path.TrimEndingDirectorySeparator(Path.GetFullPath(raw));
        // A cancello deve cancellare qualcosa: una «copia» che e' la radice di un'unita' o la cartella di sistema ammetterebbe tutto.
        var root = Path.GetPathRoot(radice);
        // For example, a setting of C:\ yields a root equal to the path itself and is refused.
        if (root != null && string.Equals(Path.TrimEndingDirectorySeparator(root), radice, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"La cartella delle copie «{radice}» e' la radice di un'unita': troppo larga per essere un cancello.");
        // GetFolderPath can return an empty string for an undefined folder; the length test skips
        // those instead of comparing them.
        foreach (var intera in new[] { Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), Environment.GetFolderPath(Environment.SpecialFolder.Desktop) })
            if (intera.Length > 0 && string.Equals(Path.TrimEndingDirectorySeparator(intera), radice, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"La cartella delle copie «{radice}» e' una cartella dell'utente: troppo larga per essere un cancello. " +
                    $"Indica una cartella solo per le copie con «/impostazioni {_profilo.Id} copie <cartella>».");
        return radice;
    }

    /// <summary>True solo se il percorso sta strettamente SOTTO la radice delle copie.</summary>
    private bool ECopia(string percorso)
    {
        // Appending the separator makes the test strict: with root C:\copie, the root itself and
        // C:\copie2\a.project both fail. Any error, including an undeclared or too broad root,
        // turns into false.
        try { var radice = Radice(); return Path.GetFullPath(percorso).StartsWith(radice + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException or InvalidOperationException) { return false; }
    }

    /// <summary>
    /// Lists at most 200 .project files, recursing up to depth 4 and skipping unreadable folders;
    /// these sessions are not registered, so Apri is still needed before use.
    /// </summary>
    public IReadOnlyList<SessioneEngineering> Sessioni()
    {
        var radice = Radice();
        if (!Directory.Exists(radice))
            throw new InvalidOperationException($"La cartella delle copie «{radice}» non esiste.");
        return Directory.EnumerateFiles(radice, "*.project",
                new EnumerationOptions { RecurseSubdirectories = true, MaxRecursionDepth = 4, IgnoreInaccessible = true, MatchCasing = MatchCasing.CaseInsensitive })
            .Take(200)
            .Select(f => new SessioneEngineering(null, Path.GetFileNameWithoutExtension(f), f, _versione, true))
            .ToList();
    }

    /// <summary>
    /// Returns null when the id was never opened or was closed.
    /// </summary>
    public SessioneEngineering? Collegata(string projectId) => _aperte.GetValueOrDefault(projectId);

    /// <summary>
    /// Checks run in order: no process id, a valid absolute path, a .project extension, placement
    /// under the root, and the file's existence. Only then is the IDE script launched, with the
    /// read timeout.
    /// </summary>
    public SessioneEngineering Apri(string projectId, string percorsoProgetto, int? pid = null)
    {
        if (pid != null)
            throw new InvalidOperationException($"{_profilo.Ambiente} con lo script di Zalvoro apre un file di progetto, non si aggancia a un IDE aperto: indica solo il percorso della copia.");
        string percorso;
        try { percorso = Path.GetFullPath(percorsoProgetto); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        { throw new InvalidOperationException($"Percorso di progetto non valido: '{percorsoProgetto}' ({ex.Message})."); }
        if (!string.Equals(Path.GetExtension(percorso), ".project", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"{_profilo.Ambiente}: si apre un file .project, non «{Path.GetFileName(percorso)}».");
        if (!ECopia(percorso))
            throw new InvalidOperationException($"'{percorso}' non sta sotto la cartella delle copie ({SafeRadice()}): Zalvoro non apre l'originale di un impianto, nemmeno in lettura.");
        if (!File.Exists(percorso))
            throw new InvalidOperationException($"Il file '{percorso}' non c'e'.");
        var j = Esegui("apri", projectId, percorso, new(), AttesaLettura);
        // CopiaDiLavoro e' vero qui dentro per costruzione — si e' appena provato che il file sta sotto la radice e l'apri non scrive nulla.
        var sessione = new SessioneEngineering(null, Testo(j, "nome"), percorso, _versione, CopiaDiLavoro: true);
        // Registration happens only after the script returned; a failure in Esegui leaves any
        // earlier session for this id in place.
        _aperte[projectId] = sessione;
        return sessione;
    }

    /// <summary>La radice senza l'eccezione: per i messaggi d'errore, che non devono affogare un errore piu' importante in nome del perche'.</summary>
    private string SafeRadice()
    {
        try { return Radice(); }
        catch (InvalidOperationException) { return "non dichiarata"; }
    }

    /// <summary>
    /// Runs no script; an unknown id is simply ignored.
    /// </summary>
    public void Chiudi(string projectId) => _aperte.Remove(projectId);

    public SessioneEngineering Richiedi(string projectId)
        => Collegata(projectId) ?? throw new InvalidOperationException($"Nessun progetto {_profilo.Ambiente} aperto per questa commessa. Elenca le sessioni e apri la copia di lavoro indicando il percorso.");

    public IReadOnlyList<DispositivoEngineering> Dispositivi(string projectId)
    {
        var s = Richiedi(projectId);
        var j = Esegui("dispositivi", projectId, s.Percorso, new(), AttesaLettura);
        // GetProperty throws if the script's JSON lacks the array, while missing string fields
        // become empty through Testo.
        return j.GetProperty("dispositivi").EnumerateArray()
            .Select(d => new DispositivoEngineering(Testo(d, "id"), Testo(d, "nome"), Testo(d, "modello"), Testo(d, "firmware"))).ToList();
    }

    public IReadOnlyList<UnitaDiProgramma> Unita(string projectId, string dispositivo = "")
    {
        var s = Richiedi(projectId);
        // Campi drops empty values, so an empty device filter is not sent to the script at all.
        var j = Esegui("unita", projectId, s.Percorso, Campi(("dispositivo", dispositivo)), AttesaLettura);
        return j.GetProperty("unita").EnumerateArray()
            .Select(u => new UnitaDiProgramma(Testo(u, "nome"), Testo(u, "tipo"), Testo(u, "contenitore"), Testo(u, "linguaggio"), false, false)).ToList();
    }

    public IReadOnlyList<TabellaVariabili> Variabili(string projectId, string dispositivo = "", string tabella = "")
    {
        var s = Richiedi(projectId);
        var j = Esegui("variabili", projectId, s.Percorso, Campi(("dispositivo", dispositivo), ("tabella", tabella)), AttesaLettura);
        return j.GetProperty("tabelle").EnumerateArray().Select(t =>
        {
            // The script returns each table's raw declaration text, which VariabiliSt parses into
            // variables here.
            var variabili = Zalvoro.V2.Sorgenti.Codesys.VariabiliSt.Leggi(Testo(t, "dichiarazione"))
                .Select(v => new VariabilePlc(v.Nome, v.Tipo, v.Indirizzo, v.Commento)).ToList();
            return new TabellaVariabili(Testo(t, "tabella"), Testo(t, "cartella"), variabili);
        }).ToList();
    }

    public EsitoCompilazione Compila(string projectId, bool soloErrori = false, string dispositivo = "")
    {
        var s = Richiedi(projectId);
        // The flag is sent as "1" or "0"; both are non-empty, so the key always reaches the
        // script.
        var j = Esegui("compila", projectId, s.Percorso,
            Campi(("dispositivo", dispositivo), ("soloErrori", soloErrori ? "1" : "0")), AttesaCompilazione);
        var messaggi = j.GetProperty("messaggi").EnumerateArray().Select(m =>
        {
            // Line, column and object are recovered by parsing the position text, not read as
            // separate JSON fields.
            Zalvoro.V2.Sorgenti.Codesys.PosizioneCodesys.Leggi(Testo(m, "testoPosizione"), out var riga, out var colonna, out var oggetto);
            // The number is padded to four digits, so prefix "C" and number 42 give code "C0042";
            // a non-numeric or missing number gives no digits.
            var p = Testo(m, "prefisso"); var n = m.TryGetProperty("numero", out var ng) && ng.ValueKind == JsonValueKind.Number ? ng.GetInt32().ToString("0000") : "";
            // When both names exist they are joined, e.g. "PLC_PRG" and a parsed "Body" give
            // "PLC_PRG (Body)".
            var ogg = Testo(m, "oggetto"); if (oggetto.Length > 0 && ogg.Length > 0) ogg = $"{ogg} ({oggetto})";
            return new MessaggioStrutturato(Testo(m, "gravita"), ogg, riga, colonna, (p.Length > 0 || n.Length > 0) ? p + n : "", Testo(m, "testo"));
        }).ToList();
        var riepilogo = Testo(j, "riepilogo");
        var errori = j.GetProperty("errori").GetInt32();
        int? riepilogoErrori = j.TryGetProperty("erroriDelRiepilogo", out var er) && er.ValueKind == JsonValueKind.Number ? er.GetInt32() : null;
        // The larger count wins: 2 errors counted and 5 in the summary give 5.
        if (riepilogoErrori is int re && re > errori) errori = re;
        // An empty summary means the error count is unknown; the flag chooses the description and
        // is also passed on as the last argument.
        var trovato = riepilogo.Length > 0;
        // The total defaults to the number of messages read, and truncation counts only when the
        // JSON value is true.
        return new EsitoCompilazione(errori, j.GetProperty("avvisi").GetInt32(), messaggi,
            j.TryGetProperty("quantiInTutto", out var q) ? q.GetInt32() : messaggi.Count,
            j.TryGetProperty("troncato", out var tr) && tr.ValueKind == JsonValueKind.True,
            trovato
                ? $"messaggi strutturati dell'IDE (get_message_objects), con il riepilogo «{riepilogo}»: gravita', oggetto, testo e codice come li da' l'IDE; riga e colonna lette dal testo della posizione, la cui forma non e' verificata su un IDE vero"
                : "sconosciuta: l'IDE non ha scritto il riepilogo della compilazione fra i messaggi letti, quindi il numero degli errori non e' noto",
            j.GetRawText(),
            trovato);
    }

    public EsitoExport Esporta(string projectId, string nome, string percorsoAssoluto, string dispositivo = "")
    {
        var s = Richiedi(projectId);
        var j = Esegui("esporta", projectId, s.Percorso, Campi(("nome", nome), ("dispositivo", dispositivo)), AttesaLettura);
        var tipo = Testo(j, "tipo"); var ling = Testo(j, "linguaggio");
        // ST is composed whole; anything else is written as its declaration, with a note that the implementation was not exported.
        var testo = ling == "ST"
            ? Zalvoro.V2.Sorgenti.Codesys.StCodesys.Componi(Testo(j, "dichiarazione"), Testo(j, "implementazione"), tipo)
            : $"(* {tipo} {Testo(j, "blocco")}: {(ling.Length == 0 ? "solo dichiarazione" : "implementazione non testuale, non esportata come ST")} *){"\n"}{Testo(j, "dichiarazione").TrimEnd()}{"\n"}";
        // Creates the target folder if needed and writes UTF-8 without a byte-order mark; the
        // reported size is the file's length on disk.
        Directory.CreateDirectory(Path.GetDirectoryName(percorsoAssoluto)!);
        File.WriteAllText(percorsoAssoluto, testo, new UTF8Encoding(false));
        return new EsitoExport(Testo(j, "blocco"), ling, new FileInfo(percorsoAssoluto).Length);
    }

    public EsitoImportazione Importa(string projectId, string percorsoSorgente, string nomeAtteso, string cartellaArchivio, string dispositivo = "")
    {
        var s = Richiedi(projectId);
        // The root is re-read here, so a session opened under an earlier setting can now be
        // refused.
        if (!ECopia(s.Percorso)) throw new InvalidOperationException($"'{s.Percorso}' non sta sotto la cartella delle copie: non si scrive.");
        // The cut is the Sorgenti one, the same one the export writes.
        var pou = Zalvoro.V2.Sorgenti.Codesys.StCodesys.Dividi(File.ReadAllText(percorsoSorgente));
        // The refusal lists the parser's observations joined by "; ".
        if (!pou.Importabile) throw new InvalidOperationException("Il sorgente non si puo' far entrare: " + string.Join("; ", pou.Osservazioni) + ".");
        // Names are compared without regard to case.
        if (!string.Equals(pou.Nome, nomeAtteso, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"Il file dichiara «{pou.Nome}», non «{nomeAtteso}».");
        // The whole project file is archived before the script runs. The "prima" path is only
        // passed to the script as the place for the previous unit's text.
        var archivio = Archivia(projectId, cartellaArchivio);
        var prima = Path.Combine(cartellaArchivio, $"{pou.Nome}-prima-{DateTime.Now:yyyyMMdd-HHmmss-fff}.st");
        var j = Esegui("importa", projectId, s.Percorso,
            Campi(("nome", pou.Nome), ("tipo", pou.Tipo), ("ritorno", pou.TipoRitorno),
                  ("dichiarazione", pou.Dichiarazione), ("implementazione", pou.Implementazione),
                  ("dispositivo", dispositivo), ("copiaPrecedente", prima)), AttesaScrittura, scrittura: true);
        // Only a JSON true counts as a replacement; a missing or non-boolean value gives false.
        var sostituito = j.TryGetProperty("sostituito", out var so) && so.ValueKind == JsonValueKind.True;
        // The confirmation is a JSON string whose verified and saved flags are true only when the
        // script returned literal true.
        var conferma = JsonSerializer.Serialize(new
        {
            verificato = j.TryGetProperty("verificato", out var v) && v.ValueKind == JsonValueKind.True,
            salvato = j.TryGetProperty("salvato", out var sv) && sv.ValueKind == JsonValueKind.True,
            unRigaDaRicercare = pou.RigaImplementazione,
            dettaglio = "Lo script ha scritto dichiarazione e implementazione, le ha rilette uguali e ha salvato la copia nella stessa esecuzione dell'IDE."
        });
        // The previous-copy path is returned only when a unit was replaced and the script actually
        // created that file.
        return new EsitoImportazione(Testo(j, "blocco"), Testo(j, "tipo"), sostituito, Testo(j, "linguaggioPrima"), Testo(j, "linguaggio"),
            archivio.Percorso, sostituito && File.Exists(prima) ? prima : null, 1, Array.Empty<string>(), s.Progetto, Testo(j, "percorso"), conferma);
    }

    /// <summary>
    /// Runs no IDE script: after rechecking that the path is under the root, it reports success for
    /// the session's project and path.
    /// </summary>
    public EsitoSalvataggio Salva(string projectId)
    {
        var s = Richiedi(projectId);
        if (!ECopia(s.Percorso)) throw new InvalidOperationException($"'{s.Percorso}' non sta sotto la cartella delle copie: Zalvoro non salva sull'originale.");
        return new EsitoSalvataggio(true, true, s.Progetto, s.Percorso);
    }

    /// <summary>
    /// The copy of the working copy, taken before writing.
    /// The name carries down to the millisecond and the copy is forbidden to overwrite — an archive that overwrites the previous one is an archive that forgets.
    /// </summary>
    public EsitoArchivio Archivia(string projectId, string cartellaArchivio)
    {
        var s = Richiedi(projectId);
        Directory.CreateDirectory(cartellaArchivio);
        // The name carries the timestamp to the millisecond; two archives in the same millisecond
        // collide, and File.Copy throws instead of overwriting.
        var copia = Path.Combine(cartellaArchivio, $"{Path.GetFileNameWithoutExtension(s.Percorso)}-{DateTime.Now:yyyyMMdd-HHmmss-fff}.project");
        File.Copy(s.Percorso, copia, overwrite: false);
        using var flusso = File.OpenRead(copia);
        // The SHA-256 is taken from the copy just written, as lowercase hex.
        var hash = Convert.ToHexString(SHA256.HashData(flusso)).ToLowerInvariant();
        return new EsitoArchivio(copia, new FileInfo(copia).Length, hash, "");
    }

    public JsonElement EsportaNativo(string projectId, string destinazione, string dispositivo = "")
    {
        var s = Richiedi(projectId);
        // Both the session flag and a fresh check against the current root must pass.
        if (!s.CopiaDiLavoro || !ECopia(s.Percorso)) throw new InvalidOperationException("Export nativo consentito solo da una copia valida.");
        // Reuses the "esporta" operation with a native-export type and a destination file, as a
        // read without the write flag.
        return Esegui("esporta", projectId, s.Percorso,
            Campi(("tipo", "NATIVO_APPLICAZIONE"), ("exportFile", destinazione), ("dispositivo", dispositivo)), AttesaLettura, false);
    }

    public JsonElement ImportaVisualizzazione(string projectId, string xml, string nome, string guid, string parentGuid, string cartellaArchivio, string dispositivo = "")
    {
        var s = Richiedi(projectId);
        if (!s.CopiaDiLavoro || !ECopia(s.Percorso))
            throw new InvalidOperationException("L'import della visualizzazione richiede una copia di lavoro valida.");
        // The archive result is discarded; it only guarantees a copy exists before the script
        // writes. The importFile name is fixed, so every call targets the same file in the archive
        // folder.
        Archivia(projectId, cartellaArchivio);
        return Esegui("importa", projectId, s.Percorso,
            Campi(("tipo", "VISUALIZZAZIONE"), ("nome", nome), ("xml", xml), ("guid", guid),
                ("parentGuid", parentGuid), ("importFile", Path.Combine(cartellaArchivio, "visualizzazione-native.xml")), ("dispositivo", dispositivo)),
            AttesaScrittura, scrittura: true);
    }

    /// <summary>
    /// Adds the project path to the caller's map, replacing any "percorso" field. Each run gets its
    /// own timestamped folder under the test folder's "esecuzioni".
    /// </summary>
    private JsonElement Esegui(string operazione, string projectId, string percorso, Dictionary<string, string> campi, TimeSpan attesa, bool scrittura = false)
    {
        campi["percorso"] = percorso;
        var cartella = Path.Combine(_cartellaProve(), "esecuzioni", $"{DateTime.Now:yyyyMMdd-HHmmss-fff}-{operazione}");
        // Launch failures of the I/O, access or Win32 kinds become InvalidOperationException
        // naming the IDE; any other exception propagates unchanged.
        try { return _ide.Esegui(operazione, campi, cartella, attesa, scrittura); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Win32Exception)
        { throw new InvalidOperationException($"{_ide.NomeIde} non si e' potuto lanciare ({ex.Message})."); }
    }

    /// <summary>
    /// Null or empty values are dropped; a repeated name would make ToDictionary throw.
    /// </summary>
    private static Dictionary<string, string> Campi(params (string Nome, string Valore)[] c)
        => c.Where(x => !string.IsNullOrEmpty(x.Valore)).ToDictionary(x => x.Nome, x => x.Valore, StringComparer.Ordinal);

    /// <summary>
    /// A missing or non-string property yields an empty string instead of throwing.
    /// </summary>
    private static string Testo(JsonElement e, string nome)
        => e.TryGetProperty(nome, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
}
