/*
 * Exposes the engineering environment's compile, export, save, archive and import operations as
 * tool handlers derived from StrumentoEngineering, each wrapping one call on IAmbienteEngineering.
 * Every ExecuteAsync first gets the open session with Env.Richiedi for the project id, and an
 * InvalidOperationException there becomes a failure result through Fallito. Compile, save and
 * import also refuse any session not flagged as a working copy. Results are anonymous objects
 * wrapped in ToolResult.Success together with a Provenienza label that names the project path.
 * Import is the only tool classed EngineeringWrite, and it also supplies target attributes and a
 * fingerprint so that a consent is tied to one exact source file, unit name, device and session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Zalvoro.V2.Core;
using Zalvoro.V2.Sorgenti;

namespace Zalvoro.V2.Tools;

/// <summary>
/// Runs a compile through Env.Compila and turns the outcome into a structured report. An unverified
/// outcome is kept apart from a counted one.
/// </summary>
public sealed class EngCompilaTool : StrumentoEngineering
{
    /// <summary>
    /// The tool is named "compila" and takes two optional parameters, solo_errori and
    /// id_dispositivo. Its description text is assembled from the profile's Ambiente.
    /// </summary>
    public EngCompilaTool(IAmbienteEngineering env, ProfiloEngineering p)
        : base(env, p, "compila", "Compila il progetto " + p.Ambiente + " aperto e restituisce i messaggi " +
              "strutturati (gravita', oggetto, riga, colonna, codice), errori per primi. Una compilazione " +
              "riuscita e' una compilazione: non e' un'installazione, non e' un collaudo e non avvia " +
              "nessun trasferimento.", EffectClass.EngineeringOffline,
              new ToolParameter("solo_errori", "boolean", "Lascia fuori avvisi e informazioni. " +
                  "Chiedilo quando stai correggendo.", false),
              new ToolParameter("id_dispositivo", "string", ParametroCpu, false))
    { }

    public override Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        SessioneEngineering s;
        // Without an open session for this project id there is nothing to compile, so the
        // InvalidOperationException becomes a failure result instead of propagating.
        try { s = Env.Richiedi(ctx.Project.ProjectId); } catch (InvalidOperationException ex) { return Task.FromResult(Fallito(ex)); }

        // The working-copy check runs before any version check or IDE call, so a compile is never
        // attempted on a session whose CopiaDiLavoro is false.
        if (!s.CopiaDiLavoro)
        {
            return Task.FromResult(ToolResult.Failure(
                "Il progetto aperto '" + s.Percorso + "' non risulta una copia di lavoro. La compilazione e' " +
                "rifiutata: compilare l'originale di un impianto non si annulla. Apri una copia."));
        }
        // The profile decides from the session's Versione whether compiling is possible. On false,
        // motivo is put into the failure text after "Compilazione non tentata: ".
        var (puo, motivo) = Profilo.PuoCompilare(s.Versione);
        if (!puo)
            return Task.FromResult(ToolResult.Failure("Compilazione non tentata: " + motivo + "."));

        EsitoCompilazione e;
        // solo_errori defaults to false. An absent id_dispositivo is passed as an empty string
        // rather than null.
        try { e = Env.Compila(ctx.Project.ProjectId, Args.Bool(a, "solo_errori", false), Args.Str(a, "id_dispositivo", "")); }
        catch (InvalidOperationException x) { return Task.FromResult(Fallito(x)); }

        // prove stays null unless the raw IDE response was actually written to disk. That null is
        // what the caller sees as risposta.
        string? prove = null;
        // Only a non-empty raw JSON response is saved. A null or empty GrezzoJson skips the
        // evidence file entirely.
        if (e.GrezzoJson is { Length: >0 })
        {
            // A failure to write the evidence file does not fail the compile. The IOException is
            // caught and the report goes on with prove set to null.
            try
            {
                // The evidence goes under the workspace area "prove" in the profile's tool-prefix
                // folder. The file name carries local time down to milliseconds, so two compiles
                // only collide if they land in the same millisecond.
                string dir = ctx.Project.Workspace.ResolveInside("prove", Profilo.PrefissoStrumenti);
                Directory.CreateDirectory(dir);
                string file = Path.Combine(dir, "compilazione-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".json");
                File.WriteAllText(file, e.GrezzoJson);
                // The path reported back is relative and joined with forward slashes, whatever
                // separator Path.Combine used on disk.
                prove = "prove/" + Profilo.PrefissoStrumenti + "/" + Path.GetFileName(file);
            }
            catch (IOException) { prove = null; }
        }
        // When the IDE gave no confirmation, errori is reported as null rather than 0 so the
        // result can't be read as a clean build. Messages are left in the order received, and
        // stato stays "Implemented".
        if (!e.Verificata)
        {
            return Task.FromResult(ToolResult.Success(new
            {
                richiesta = Qualifica,
                esito = "compilazione non verificata: l'IDE non ha dato riscontri",
                certezza = e.Certezza.Length > 0 ? e.Certezza : null,
                risposta = prove,
                errori = (int?)null,
                avvisi = e.Avvisi,
                messaggi = e.Messaggi
                    .Select(m => new { m.Gravita, oggetto = m.Oggetto, riga = m.Riga, colonna = m.Colonna, m.Codice, testo = m.Testo }).ToArray(),
                messaggi_totali = e.QuantiInTutto > 0 ? e.QuantiInTutto : e.Messaggi.Count,
                messaggi_troncati = e.Troncato,
                stato = "Implemented",
                prossima_azione = "Nessun riepilogo, nessun esito e nessun errore letti: il numero " +
                    "degli errori non e' noto, e questo NON e' «compilato». Guarda la risposta grezza " +
                    "(rispostaGrezza) e fai controllare la compilazione in " + Profilo.Ambiente + " prima di salvare."
            },
                Provenienza("compilazione di " + s.Percorso)));
        }
        // ok requires an error count of exactly zero. interrotta separates a compile whose
        // Certezza is "fallita" (an IDE exception) from one that simply reported errors, and it
        // picks the guidance text below.
        bool ok = e.Errori == 0;
        bool interrotta = !ok && e.Certezza == "fallita";
        // Messages are sorted errors (key 0), then warnings (1), then everything else (2). OrderBy
        // is stable, so each group keeps the IDE's order. messaggi_totali falls back to the
        // returned count when QuantiInTutto is not positive; for example, QuantiInTutto 0 with 3
        // messages reports 3.
        return Task.FromResult(ToolResult.Success(new
        {
            richiesta = Qualifica,
            esito = ok ? "compilazione riuscita" : "compilazione fallita",
            certezza = e.Certezza.Length > 0 ? e.Certezza : null,
            risposta = prove,
            errori = e.Errori, avvisi = e.Avvisi,
            messaggi = e.Messaggi.OrderBy(m => m.Gravita == "errore" ? 0 : m.Gravita == "avviso" ? 1 : 2)
                .Select(m => new { m.Gravita, oggetto = m.Oggetto, riga = m.Riga, colonna = m.Colonna, m.Codice, testo = m.Testo }).ToArray(),
            messaggi_totali = e.QuantiInTutto > 0 ? e.QuantiInTutto : e.Messaggi.Count,
            messaggi_troncati = e.Troncato, stato = ok ? "Compiled" : "Implemented",
            prossima_azione = ok
                ? "Compilato con 0 errori. NON trasferito nel PLC, NON collaudato. Zalvoro non avvia trasferimenti."
                : (interrotta
                    ? "La compilazione si e' interrotta con un'eccezione dell'IDE (nei messaggi). Leggila " +
                      "prima di toccare il codice: se nomina una riga o un oggetto del progetto correggilo e " +
                      "ricompila; se parla di licenza, servizio o identita', il codice non c'entra e va detto " +
                      "alla persona. Non aggirare l'errore rimuovendo il controllo."
                    : "Correggi gli errori indicati e ricompila. Non aggirare l'errore rimuovendo il controllo.")
        },
            Provenienza("compilazione di " + s.Percorso)));
    }
}

/// <summary>
/// Exports one unit of the open project into a new file under the workspace area "lavoro". The tool
/// name is "esporta_" followed by the profile's UnitaNelNome.
/// </summary>
public sealed class EngEsportaTool : StrumentoEngineering
{
    public EngEsportaTool(IAmbienteEngineering env, ProfiloEngineering p)
        : base(env, p, "esporta_" + p.UnitaNelNome,
              "Esporta una " + p.Unita + " del progetto " + p.Ambiente + " aperto in un file nuovo dell'area " +
              "di lavoro, per leggerla o modificarla. Non cambia il progetto.",
              EffectClass.EngineeringOffline,
              new ToolParameter("nome", "string", "Nome esatto dell'unita' (" + p.Unita + ") come la mostra l'elenco.", true),
              new ToolParameter("destinazione", "string", "Percorso del file da scrivere, relativo a 'lavoro'.", true),
              new ToolParameter("id_dispositivo", "string", ParametroCpu, false)) { }

    public override Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        SessioneEngineering s;
        try { s = Env.Richiedi(ctx.Project.ProjectId); } catch (InvalidOperationException e) { return Task.FromResult(Fallito(e)); }

        // destinazione is required, and it is resolved inside "lavoro" before the environment is
        // called. The same relative text is echoed back as "lavoro/" + dest.
        string dest = Args.Str(a, "destinazione", null);
        string file = ctx.Project.Workspace.ResolveInside("lavoro", dest);
        EsitoExport r;
        // The two exception types are kept apart. A session or IDE refusal goes through Fallito,
        // and a disk error becomes "Export non scritto" with the exception message.
        try { r = Env.Esporta(ctx.Project.ProjectId, Args.Str(a, "nome", null), file, Args.Str(a, "id_dispositivo", "")); }
        catch (InvalidOperationException e) { return Task.FromResult(Fallito(e)); }
        catch (IOException e) { return Task.FromResult(ToolResult.Failure("Export non scritto: " + e.Message)); }

        // The SHA-256 is computed from the file after the export returns, so it fingerprints what
        // was actually written. The note depends on Env.Simulato, so a simulated export is never
        // presented as coming from the IDE.
        return Task.FromResult(ToolResult.Success(new
        {
            richiesta = Qualifica,
            blocco = r.Blocco, linguaggio = r.Linguaggio,
            percorso = "lavoro/" + dest, byte_del_file = r.Byte,
            sha256 = Fingerprint.Sha256File(file),
            nota = Env.Simulato
                ? "Export SIMULATO: non proviene da un IDE. Non usarlo per concludere niente sul progetto vero."
                : "Export dall'IDE. Leggilo prima di scrivere."
        },
            Provenienza("export di " + r.Blocco + " da " + s.Percorso)));
    }
}

/// <summary>
/// Saves the open working copy to disk. It takes no parameters.
/// </summary>
public sealed class EngSalvaTool : StrumentoEngineering
{
    public EngSalvaTool(IAmbienteEngineering env, ProfiloEngineering p)
        : base(env, p, "salva_progetto", "Salva su disco la copia " + p.Ambiente + " aperta. Da chiamare " +
              "dopo una compilazione a zero errori.", EffectClass.EngineeringOffline) { }

    public override Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        SessioneEngineering s;
        try { s = Env.Richiedi(ctx.Project.ProjectId); } catch (InvalidOperationException e) { return Task.FromResult(Fallito(e)); }

        // Saving is refused on any session not flagged as a working copy, before Env.Salva is
        // reached.
        if (!s.CopiaDiLavoro)
        {
            return Task.FromResult(ToolResult.Failure("'" + s.Percorso + "' non risulta una copia di lavoro: " +
                "Zalvoro non salva sull'originale di un impianto."));
        }
        try
        {
            EsitoSalvataggio r = Env.Salva(ctx.Project.ProjectId);
            // There are three notes. Gia with Salvato means the copy was already on disk; Gia
            // without Salvato means nothing was touched; when Gia is false the note is "Copia
            // salvata su disco" whatever Salvato says.
            string nota = r.Gia
                ? (r.Salvato
                    ? "Niente da rifare: la copia e' gia' su disco, salvata dall'operazione che l'ha " +
                      "scritta (con questo IDE ogni operazione e' un'esecuzione a se')."
                    : "Non c'era niente da salvare: il file non e' stato toccato.")
                : "Copia salvata su disco.";
            return Task.FromResult(ToolResult.Success(new
            {
                richiesta = Qualifica, salvato = r.Salvato,
                progetto = r.Progetto, percorso = r.Percorso,
                nota
            },
                Provenienza(r.Percorso)));
        }
        catch (InvalidOperationException e) { return Task.FromResult(Fallito(e)); }
    }
}

/// <summary>
/// Archives the open copy into the workspace area "prove" under the profile's tool prefix, and
/// reports the path, size and SHA-256 that Env.Archivia returns. No working-copy check is made
/// here.
/// </summary>
public sealed class EngArchiviaTool : StrumentoEngineering
{
    public EngArchiviaTool(IAmbienteEngineering env, ProfiloEngineering p)
        : base(env, p, "archivia", "Archivia la copia " + p.Ambiente + " aperta nell'area 'prove' del " +
              "progetto, con data e impronta. Non cambia il progetto.", EffectClass.EngineeringOffline) { }

    public override Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        SessioneEngineering s;
        try { s = Env.Richiedi(ctx.Project.ProjectId); } catch (InvalidOperationException e) { return Task.FromResult(Fallito(e)); }
        // The archive folder is resolved outside the try block. Only InvalidOperationException and
        // IOException from Env.Archivia are turned into failure results.
        string dir = ctx.Project.Workspace.ResolveInside("prove", Profilo.PrefissoStrumenti);
        try
        {
            EsitoArchivio r = Env.Archivia(ctx.Project.ProjectId, dir);
            // The environment's own note is appended after a single space, and only when it is
            // non-empty.
            return Task.FromResult(ToolResult.Success(new
            {
                richiesta = Qualifica, percorso = r.Percorso, byte_del_file = r.Byte, sha256 = r.Sha256,
                nota = "Archivio fatto. Il progetto non e' stato cambiato." + (r.Nota.Length > 0 ? " " + r.Nota : "")
            },
                Provenienza("archivio di " + s.Percorso)));
        }
        catch (InvalidOperationException e) { return Task.FromResult(Fallito(e)); }
        catch (IOException e) { return Task.FromResult(ToolResult.Failure("Archivio non scritto: " + e.Message)); }
    }
}

/// <summary>
/// Fa entrare nel progetto un sorgente appena scritto nell'area di lavoro: un solo file = una sola unita'.
/// Scrive nel progetto, e per questo e' il piu' protetto.
/// </summary>
public sealed class EngImportaTool : StrumentoEngineering
{
    /// <summary>
    /// The description lists the profile's accepted extensions and marks the tool EngineeringWrite.
    /// It is the only handler here with that effect class.
    /// </summary>
    public EngImportaTool(IAmbienteEngineering env, ProfiloEngineering p)
        : base(env, p, "importa_" + p.UnitaNelNome,
              "Fa entrare nel progetto " + p.Ambiente + " aperto un sorgente scritto nell'area di lavoro (" +
              string.Join(", ", p.Estensioni) + "), una " + p.Unita + " per file. " +
              "SCRITTURA NEL PROGETTO: richiede un assenso esplicito per questo esatto contenuto, valido " +
              "una volta sola. Prima di scrivere si archivia il progetto e si salva una copia di quello che " +
              "si sostituisce. Non trasferisce niente nel PLC.",
              EffectClass.EngineeringWrite,
              new ToolParameter("percorso", "string", "Percorso del sorgente dentro 'lavoro'.", true),
              new ToolParameter("nome", "string", "Nome dell'unita' (" + p.Unita +
                                ") che il file dichiara. Viene verificato dentro il file.", true),
              new ToolParameter("id_dispositivo", "string", ParametroCpu, false)) { }

    /// <summary>
    /// L'unita' importata, gia' nel bersaglio: il permesso copre QUELL'oggetto, non il
    /// cartellone. Senza, <c>blocco</c> restava solo nei dati dello strumento e un assenso
    /// dato per un file non valeva nulla per un file diverso.
    /// </summary>
    public override IReadOnlyDictionary<string, string> AttributiBersaglio(Project project, JsonElement a)
    {
        // The base attributes are copied into a new ordinal-keyed dictionary, and blocco is added
        // only for a non-empty nome. Consent is then bound to that named unit.
        var attr = new Dictionary<string, string>(base.AttributiBersaglio(project, a), StringComparer.Ordinal);
        string nome = Args.Str(a, "nome", "");
        if (nome.Length > 0) attr["blocco"] = nome;

        // Il tipo si ricava dal contenuto, non va chiesto: un assenso dato sulla prosa
        // non vale per la trama, ne' l'uno per l'altro. Un file che non si legge non
        // arriva qui con un tipo, e il bersaglio resta quello per il nome.
        try
        {
            // The unit's declaration is read from the source file by name. Any exception in
            // resolving or reading is swallowed, which leaves the attributes bound to the name
            // alone.
            string file = project.Workspace.ResolveInside("lavoro", Args.Str(a, "percorso", ""));
            Dichiarazione? d = Lettura.Unica(Profilo.Lettore, file, nome);
            if (d != null)
            {
                // tipoBlocco is set only for a non-empty type, and sicurezzaDichiarata is set to
                // "1" only when the declaration is marked as safety. Consent given for one type
                // then does not match a file that declares another.
                if (d.Tipo.Length > 0) attr["tipoBlocco"] = d.Tipo;
                if (d.DiSicurezza) attr["sicurezzaDichiarata"] = "1";
            }
        }
        catch (Exception) { /* il percorso o il file non si sono risolti: non si vincola un dato che manca */ }

        return attr;
    }

    /// <summary>
    /// The fingerprint combines the project id, the connected session's pid and path (empty when
    /// Env.Collegata returns null), the device id, the unit name, and either the SHA-256 of the
    /// source or the marker "assente" or "irrisolvibile". Changing one byte of the file yields a
    /// different fingerprint.
    /// </summary>
    public override string TargetFingerprint(Project project, JsonElement a)
    {
        SessioneEngineering? s = Env.Collegata(project.ProjectId);
        string file;
        try
        {
            string path = project.Workspace.ResolveInside("lavoro", Args.Str(a, "percorso", ""));
            file = File.Exists(path) ? Fingerprint.Sha256File(path) : "assente";
        }
        catch (Exception) { file = "irrisolvibile"; }
        return Fingerprint.Of(project.ProjectId, s?.Pid?.ToString() ?? "", s?.Percorso ?? "",
            Args.Str(a, "id_dispositivo", ""), Args.Str(a, "nome", ""), file);
    }

    public override Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        SessioneEngineering s;
        try { s = Env.Richiedi(ctx.Project.ProjectId); } catch (InvalidOperationException e) { return Task.FromResult(Fallito(e)); }

        // A simulated environment is refused first, because a simulated result here could not be
        // told apart from a real write.
        if (Env.Simulato)
        {
            return Task.FromResult(ToolResult.Failure("L'ambiente " + Profilo.Ambiente + " e' simulato: non c'e' " +
                "nessun progetto in cui scrivere. Un esito inventato qui sarebbe indistinguibile da una scrittura " +
                "avvenuta davvero."));
        }
        // As with compile and save, a session that is not a working copy is refused before any
        // file is read.
        if (!s.CopiaDiLavoro)
        {
            return Task.FromResult(ToolResult.Failure("'" + s.Percorso + "' non risulta una copia di lavoro. " +
                "La scrittura e' rifiutata: quello che finisce nell'originale di un impianto non si annulla."));
        }

        string dest = Args.Str(a, "percorso", null);
        string nome = Args.Str(a, "nome", null);
        string file = ctx.Project.Workspace.ResolveInside("lavoro", dest);
        // A missing source is reported with its "lavoro/" relative path, so the caller can see
        // which file to write.
        if (!File.Exists(file))
            return Task.FromResult(ToolResult.Failure("Il file non c'e': lavoro/" + dest + ". Scrivilo prima."));

        // The extension is lowercased and includes the leading dot, as Path.GetExtension returns
        // it. A file without an extension yields an empty string and is matched against the list
        // like any other value.
        string estensione = Path.GetExtension(file).ToLowerInvariant();
        if (!Profilo.Estensioni.Contains(estensione))
        {
            return Task.FromResult(ToolResult.Failure(Profilo.Ambiente + " importa " + string.Join(", ", Profilo.Estensioni) +
                ": «" + estensione + "» non e' un sorgente di questo costruttore."));
        }
        // A limit of zero or less turns the size check off. With a limit of 1000, a 1000-byte file
        // passes and a 1001-byte file is refused.
        if (Profilo.LimiteSorgenteByte > 0)
        {
            long misura = new FileInfo(file).Length;
            if (misura > Profilo.LimiteSorgenteByte)
            {
                return Task.FromResult(ToolResult.Failure(
                    $"Il file e' di {misura} byte, oltre il limite di {Profilo.LimiteSorgenteByte} per un'operazione di import di {Profilo.Ambiente}, " +
                    "e un file di scambio non si divide a mano senza rompere l'import. Una sola " + Profilo.Unita +
                    " oltre il limite dall'automazione non entra: riducila, o la persona la importa a mano in " +
                    Profilo.Ambiente + ". Se il file ne porta piu' d'una, generane una per file."));
            }
        }

        // The whole source is read into memory, and its declarations are parsed by the profile's
        // reader.
        string sorgente = File.ReadAllText(file);
        IReadOnlyList<Dichiarazione> dich = Profilo.Lettore.Dichiarazioni(sorgente);
        // The file must declare exactly one unit, and its name must match nome ignoring case.
        // "Motore" passes for "motore", but a file with two declarations fails even if one of them
        // matches.
        if (dich.Count != 1 || !string.Equals(dich[0].Nome, nome, StringComparison.OrdinalIgnoreCase))
        {
            string cosa = dich.Count == 0
                ? "Non ne dichiara nessuna."
                : "Dichiara: " + string.Join(", ", dich.Select(x => x.Tipo + " " + x.Nome)) + ".";
            return Task.FromResult(ToolResult.Failure("Il file deve dichiarare una e una sola unita' chiamata «" + nome +
                                     "» (" + Profilo.Lettore.Formato + "). " + cosa));
        }

        // Un sorgente malformato non finisce dentro il progetto.
        IReadOnlyList<string> osservazioni = Profilo.Lettore.Osservazioni(sorgente);
        // Any form observation from the reader blocks the import, and all of them are joined into
        // one failure message before the IDE is involved.
        if (osservazioni.Count > 0)
        {
            return Task.FromResult(ToolResult.Failure("Il sorgente ha problemi di forma, e non vale il viaggio fino " +
                                     "all'IDE: " + string.Join("; ", osservazioni) + "."));
        }

        // The archive folder is passed to Env.Importa, which archives the project there before it
        // writes.
        string archivio = ctx.Project.Workspace.ResolveInside("prove", Profilo.PrefissoStrumenti);
        EsitoImportazione r;
        try { r = Env.Importa(ctx.Project.ProjectId, file, nome, archivio, Args.Str(a, "id_dispositivo", "")); }
        catch (InvalidOperationException e) { return Task.FromResult(Fallito(e)); }

        // The source hash is recomputed after the import. dettagli is the parsed details JSON, or
        // null when empty. The follow-up checklist differs for a replaced unit (callers,
        // instances, address-based references) and a newly created one (something must call it).
        return Task.FromResult(ToolResult.Success(new
        {
            richiesta = Qualifica,
            nome = r.Nome, tipo = r.Tipo, sostituita = r.Sostituita,
            linguaggio_prima = r.LinguaggioPrima, linguaggio = r.Linguaggio,
            parti = r.Parti, progetto = r.Progetto, percorso = r.Percorso,
            sha256 = Fingerprint.Sha256File(file),
            archivio_progetto = r.ArchivioProgetto,
            nota_archivio = NotaSullArchivio(r.DettagliJson),
            copia_precedente = r.CopiaPrecedente,
            finestre = r.Finestre,
            dettagli = string.IsNullOrEmpty(r.DettagliJson) ? (JsonElement?)null : JsonSerializer.Deserialize<JsonElement>(r.DettagliJson),
            se_e_chiamata_in_programma = r.Sostituita
                ? new[] { "Chi richiama " + r.Nome + ": i parametri di chiamata, se l'interfaccia e' cambiata.",
                          "Le istanze e i loro valori iniziali, se l'interfaccia e' cambiata.",
                          "I riferimenti da HMI o da client esterni che indirizzano per indirizzo: la " +
                          "compilazione del PLC non li vede." }
                : new[] { "Chi deve richiamare " + r.Nome + ": crearla non la mette in esecuzione." },
            stato = "Scritto nella copia del progetto. NON compilato da questa operazione, NON trasferito nel " +
                    "PLC. Il permesso e' stato consumato: una seconda scrittura richiede un nuovo assenso."
        },
            Provenienza("import di " + r.Nome + " in " + s.Percorso)));
    }

    /// <summary>La nota sull'archivio nei dettagli dell'import, se ce n'e' una non vuota.</summary>
    private static string? NotaSullArchivio(string? dettagli)
    {
        // Returns null for absent details, for malformed JSON, for a notaArchivio that is missing
        // or not a string, and for an empty one. Otherwise it returns that string.
        if (string.IsNullOrEmpty(dettagli)) return null;
        try
        {
            using JsonDocument doc = JsonDocument.Parse(dettagli);
            return doc.RootElement.TryGetProperty("notaArchivio", out JsonElement n) && n.ValueKind == JsonValueKind.String
                && n.GetString() is { Length: > 0 } nota
                ? nota : null;
        }
        catch (JsonException) { return null; }
    }
}
