/*
 * Opens a package ZIP read-only and decides whether it can be used. A missing file, a ZIP that
 * cannot be read or a missing, unreadable or null manifest stops the check at once with a single
 * fault. Once the manifest is read, every later problem is added to one list so the report shows
 * them all. The list covers the contract version, the minimum runtime, the drivers, each asset's
 * presence and SHA-256, and the closed inventory. Three project checks then reread commands,
 * devices and the SCADA base; an exception in one becomes a fault and the next check still runs.
 * Both the command check and the SCADA check build the tag catalog from the text of
 * progetto/tag.json through LeggiTag.
 */
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Zalvoro.V2.Pacchetto;

/// <summary>Apre un pacchetto e dice se posso usarlo, senza scrivere nulla.</summary>
/// <remarks>
/// Controlla il formato dichiarato (<c>VersioneContratto</c>), il
/// <c>RuntimeMinimo</c> sulla versione di <b>questo</b> runtime, i <c>Driver</c>
/// sul catalogo, la presenza e l'hash di ogni asset dichiarato e che nessun
/// file del pacchetto resti fuori dal manifesto; poi rilegge comandi,
/// dispositivi e la base dello SCADA.
/// </remarks>
public static class Verificatore
{
    /// <summary>Apre lo zip e raccoglie i guasti che impediscono di usarlo.</summary>
    public static EsitoVerifica Verifica(string percorsoZip, string versioneRuntime)
    {
        // A missing path is reported before opening, so a not-found exception is not the way this
        // case shows up.
        if (!File.Exists(percorsoZip))
            return EsitoVerifica.Rotto("pacchetto", "Il file non esiste: " + percorsoZip);
        // The archive is declared outside the try so that the using block can start after the
        // catch. Only InvalidDataException is turned into a fault; other exceptions from OpenRead
        // leave this method.
        ZipArchive zip;
        try
        {
            zip = ZipFile.OpenRead(percorsoZip);
        }
        catch (InvalidDataException ex)
        {
            return EsitoVerifica.Rotto("pacchetto", "Non è uno ZIP leggibile: " + ex.Message);
        }
        // The using disposes the archive on every return inside it, including the early returns
        // for the manifest.
        using (zip)
        {
            var voceManifesto = zip.GetEntry("manifest.json");
            if (voceManifesto is null)
                return EsitoVerifica.Rotto("manifest.json",
                    "Manca il manifesto: non so che cosa contenga questo pacchetto.");

            Manifest manifest;
            // Any exception from reading or parsing the manifest becomes one fault carrying the
            // exception message.
            try { manifest = Manifest.DaJson(Leggi(voceManifesto)); }
            catch (Exception ex)
            { return EsitoVerifica.Rotto("manifest.json", "Manifesto illeggibile: " + ex.Message); }
            // A manifest that parses to null is rejected separately, because the catch above does
            // not cover it.
            if (manifest is null)
                return EsitoVerifica.Rotto("manifest.json", "Manifesto vuoto.");

            // From here on, faults are collected instead of returned, so a single report lists
            // every problem at once.
            var guasti = new List<Guasto>();

            // Only contract version 1 is accepted. A package that declares 2 gets this fault, and
            // the remaining checks still run.
            if (manifest.VersioneContratto != 1)
                guasti.Add(new Guasto("versioneContratto",
                    $"Il pacchetto dichiara la versione di contratto {manifest.VersioneContratto} e questo runtime " +
                    "legge la 1. Non lo apro: leggerei un manifesto con una forma diversa da quella " +
                    "che mi aspetto, e gli indirizzi potrebbero non significare più la stessa cosa."));

            // The checks are chained: if the manifest's minimum cannot be parsed, the runtime
            // version is not even parsed. Versione.Prova cuts the text at the first '+' or '-', so
            // "2.40.0-rev.1" is compared as 2.40.0 and a runtime "2.39.5" gets a fault. A two-part
            // "2.40" has an undefined build component, which System.Version orders below "2.40.0".
            if (!Versione.Prova(manifest.RuntimeMinimo, out var chiesto))
                guasti.Add(new Guasto("runtimeMinimo",
                    $"'{manifest.RuntimeMinimo}' non è una versione leggibile."));
            else if (!Versione.Prova(versioneRuntime, out var attuale))
                guasti.Add(new Guasto("runtimeMinimo",
                    $"La versione di questo runtime ('{versioneRuntime}') non è leggibile."));
            else if (attuale < chiesto)
                guasti.Add(new Guasto("runtimeMinimo",
                    $"Questo pacchetto chiede almeno la versione {manifest.RuntimeMinimo} e qui c'è la {versioneRuntime}. " +
                    "Aggiorna il runtime: aprirlo lo stesso significherebbe ignorare quello che non so leggere."));

            // Each unknown driver gets its own fault.
            foreach (var driver in manifest.Driver)
                if (!Driver.Conosciuto(driver))
                    guasti.Add(new Guasto("driver", Driver.NonConosciuto(driver)));
            // An empty driver list is checked separately, because the loop above adds nothing when
            // the list is empty.
            if (manifest.Driver.Count == 0)
                guasti.Add(new Guasto("driver", "Nessun driver dichiarato: non saprei con che cosa parlare."));

            foreach (var voce in manifest.Asset)
            {
                // The lookup uses the declared path exactly. A missing entry gets a fault and is
                // not hashed.
                var entrata = zip.GetEntry(voce.Percorso);
                if (entrata is null)
                { guasti.Add(new Guasto(voce.Percorso, "Dichiarato nel manifesto e assente dal pacchetto.")); continue; }
                // The stream is disposed at the end of each loop pass, before the next asset is
                // opened.
                using var flussoAsset = entrata.Open();
                // The hash is taken over the decompressed content and written as lowercase hex.
                // The comparison ignores case, so an uppercase declared hash still matches. A null
                // declared hash never matches and shows up in the message as an empty prefix.
                var hash = Convert.ToHexString(SHA256.HashData(flussoAsset)).ToLowerInvariant();
                if (!string.Equals(hash, voce.Sha256, StringComparison.OrdinalIgnoreCase))
                    guasti.Add(new Guasto(voce.Percorso,
                        $"Il contenuto non corrisponde all'hash dichiarato. Atteso {new string((voce.Sha256 ?? "").Take(12).ToArray())}…, trovato {hash[..12]}…. " +
                        "Il pacchetto è stato modificato dopo la costruzione, o si è rovinato: non lo attivo."));
            }

            // Inventario chiuso, in entrambi i sensi.
            var dichiarati = manifest.Asset.Select(a => a.Percorso)
                .Append("manifest.json").Append("SHA256SUMS.txt").ToHashSet(StringComparer.Ordinal);
            // Entries whose names end in '/' are directories and are skipped. The two fixed names
            // are allowed on top of the declared assets. Names are compared ordinally, so a
            // difference only in letter case counts as an undeclared file.
            foreach (var voce in zip.Entries)
                if (!voce.FullName.EndsWith('/') && !dichiarati.Contains(voce.FullName))
                    guasti.Add(new Guasto(voce.FullName,
                        "Nel pacchetto e non nel manifesto: un file che nessuno dichiara non si sa da dove viene."));

            // `comandi.json` lo rileggo con la stessa verifica di Zalvoro.V2.Scada.
            try { ControllaComandi(zip, guasti); }
            catch (Exception ex)
            { guasti.Add(new Guasto("progetto/comandi.json",
                $"Non si è potuto rileggere i comandi del pacchetto: {ex.GetType().Name}: {ex.Message}. " +
                "Il pacchetto è rovinato o è stato modificato dopo la costruzione.")); }

            // L'elenco dei protocolli è la base dell'I/O: lo rileggo oltre i
            // driver del manifesto (controllati qui sopra).
            try { ControllaProtocolli(zip, guasti); }
            catch (Exception ex)
            { guasti.Add(new Guasto("progetto/dispositivi.json",
                $"Non si è potuto rileggere i dispositivi del pacchetto: {ex.GetType().Name}: {ex.Message}.")); }

            // All three project checks are wrapped the same way, so an exception thrown by one
            // still lets the others add their faults.
            try { ControllaBaseScada(zip, guasti); }
            catch (Exception ex)
            { guasti.Add(new Guasto("progetto",
                $"Non si è potuta rileggere la base dello SCADA del pacchetto: {ex.GetType().Name}: {ex.Message}.")); }

            // The package is valid only when no fault was added. The manifest is returned even
            // when the package is invalid.
            var valido = guasti.Count == 0;
            return new EsitoVerifica(valido, manifest, guasti);
        }
    }

    /// <summary>
    /// Rilegge ogni comando e domanda a <c>Automazione</c> se ci crede: stesso
    /// catalogo dei tag, e il periodo del dispositivo letto da
    /// <c>dispositivi.json</c>.
    /// </summary>
    private static void ControllaComandi(ZipArchive zip, List<Guasto> guasti)
    {
        var voceTag = zip.GetEntry("progetto/tag.json");
        var voceComandi = zip.GetEntry("progetto/comandi.json");
        // Without either file this check adds no fault and returns.
        if (voceTag is null || voceComandi is null) return; // i file mancanti li dice già l'inventario del manifesto
        Dictionary<string, Zalvoro.V2.Scada.Tag> tag;
        Dictionary<string, int> periodi;
        JsonDocument documento;
        // This try covers only the loading step. It catches JSON syntax errors and the
        // InvalidOperationException raised when a value has the wrong JSON kind. Any other
        // exception, or anything thrown later in the loop, reaches the catch in Verifica.
        try
        {
            tag = LeggiTag(Leggi(voceTag));
            periodi = LeggiPeriodi(zip);
            documento = JsonDocument.Parse(Leggi(voceComandi));
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            guasti.Add(new Guasto("progetto/comandi.json", "Non leggibile: " + ex.Message));
            return;
        }
        // If the root is not an array, EnumerateArray throws, and the catch in Verifica reports
        // it. A throw from any command stops the checks for the commands after it.
        using (documento)
        foreach (var elemento in documento.RootElement.EnumerateArray())
        {
            // A command without a string name is reported with an empty name.
            var nome = Stringa(elemento, "nome") ?? "";
            var riferimento = Stringa(elemento, "tag") ?? "";
            // The mode is parsed ignoring case. A missing or non-string "genere" fails here, and
            // the command gets no further checks.
            if (!Enum.TryParse<Zalvoro.V2.Scada.GenereComando>(Stringa(elemento, "genere"), true, out var genere))
            {
                guasti.Add(new Guasto("progetto/comandi.json",
                    $"Il comando '{nome}' chiede la modalità '{Stringa(elemento, "genere")}', che questo runtime non sa eseguire. " +
                    $"Conosce: {string.Join(", ", Enum.GetNames<Zalvoro.V2.Scada.GenereComando>())}."));
                continue;
            }
            if (!Enum.TryParse<Zalvoro.V2.Scada.Ruolo>(Stringa(elemento, "ruoloMinimo"), true, out var ruolo))
            {
                guasti.Add(new Guasto("progetto/comandi.json",
                    $"Il comando '{nome}' dichiara un ruolo minimo sconosciuto."));
                continue;
            }
            // Only the fields read from the JSON are filled; every other constructor argument is
            // an empty string.
            var comando = new Zalvoro.V2.Scada.Comando(nome, "", nome, genere, riferimento, ruolo, Stringa(elemento, "confermaChiave") ?? "", "");
            // `contratto` è la coppia innesco→esito: dove il pacchetto la
            // nomina la riporto, altrimenti il comando resta nudo.
            Zalvoro.V2.Scada.ContrattoComando contratto;
            // "esitoAttivoQuandoVero" defaults to true when it is absent. "finestraOsservazioneMs"
            // defaults to 3000 when it is absent or not a number. A non-boolean
            // "esitoAttivoQuandoVero" makes GetBoolean throw.
            if (elemento.TryGetProperty("contratto", out var fb) && fb.ValueKind == JsonValueKind.Object)
                contratto = new Zalvoro.V2.Scada.ContrattoComando(nome, "",
                    Stringa(fb, "innesco"), Stringa(fb, "sequenza"), Stringa(fb, "ack"), Stringa(fb, "argomento"),
                    Stringa(fb, "esito"),
                    !fb.TryGetProperty("esitoAttivoQuandoVero", out var atv) || atv.GetBoolean(),
                    fb.TryGetProperty("finestraOsservazioneMs", out var fin) && fin.ValueKind == JsonValueKind.Number ? fin.GetInt32() : 3000,
                    "");
            else
                contratto = Zalvoro.V2.Scada.ContrattoComando.Nudo(nome, "", "");
            // A tag reference that is not in the catalog gives a null target, and Automazione
            // receives that null.
            var bersaglio = tag.GetValueOrDefault(riferimento);
            // The period is the polling interval of the target's device. It stays null when there
            // is no target or the device has no polling entry.
            int? periodo = bersaglio is not null && periodi.TryGetValue(bersaglio.DeviceId, out var ms) ? ms : null;
            foreach (var difetto in Zalvoro.V2.Scada.Automazione.Comando(comando, bersaglio))
                guasti.Add(new Guasto("progetto/comandi.json", $"Comando '{nome}' [{difetto.Campo}] {difetto.Motivo}"));
            // The lambda lets the contract check resolve any further tag name against the same
            // catalog.
            foreach (var difetto in Zalvoro.V2.Scada.Automazione.Contratto(comando, contratto, bersaglio, id => tag.GetValueOrDefault(id), periodo))
                guasti.Add(new Guasto("progetto/comandi.json", $"Comando '{nome}' [{difetto.Campo}] {difetto.Motivo}"));
        }
    }

    /// <summary>
    /// Qui i dispositivi hanno la forma del catalogo (<c>"modbus-tcp"</c>):
    /// <c>Protocolli</c> trasla, e un codice che non conosco me lo dice per
    /// nome invece di far finta che funzioni.
    /// </summary>
    private static void ControllaProtocolli(ZipArchive zip, List<Guasto> guasti)
    {
        var voce = zip.GetEntry("progetto/dispositivi.json");
        // A missing file, like a non-array root a few lines below, adds no fault here. A JSON
        // syntax error propagates to the catch in Verifica.
        if (voce is null) return;

        using var documento = JsonDocument.Parse(Leggi(voce));
        if (documento.RootElement.ValueKind != JsonValueKind.Array) return;
        foreach (var riga in documento.RootElement.EnumerateArray())
        {
            // A string "driver" field wins; otherwise the text of "protocollo" is used. Either one
            // passes through Protocolli.DiUnPacchetto before the catalog check.
            var codice = Zalvoro.V2.Drivers.Protocolli.DiUnPacchetto(
                riga.TryGetProperty("driver", out var d) && d.ValueKind == JsonValueKind.String ? d.GetString()
                : Stringa(riga, "protocollo"));
            if (!Driver.Conosciuto(codice))
            {
                // A device without a string name is reported as "?".
                var nome = riga.TryGetProperty("nome", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString() : "?";
                guasti.Add(new Guasto("progetto/dispositivi.json", $"Il dispositivo «{nome}»: {Driver.NonConosciuto(codice)}"));
            }
        }
    }

    /// <summary>
    /// La base dello SCADA, parte per parte: tema, navigazione, ricette e
    /// storico, letti con <c>BaseScada.Leggi</c> e controllati da
    /// <c>Zalvoro.V2.Scada</c>.
    /// </summary>
    private static void ControllaBaseScada(ZipArchive zip, List<Guasto> guasti)
    {
        // The catalog is loaded on the first call to Cerca and then reused by the recipe and
        // history checks. Without tag.json it is an empty dictionary, so every lookup returns
        // null.
        Dictionary<string, Zalvoro.V2.Scada.Tag>? tag = null;
        Zalvoro.V2.Scada.Tag? Cerca(string nome)
        {
            if (tag is null)
            {
                var voceTag = zip.GetEntry("progetto/tag.json");
                tag = voceTag is not null ? LeggiTag(Leggi(voceTag)) : [];
            }
            return tag.GetValueOrDefault(nome);
        }
        // A missing entry is skipped. Only a JsonException becomes a fault for that file; any
        // other exception reaches the catch in Verifica.
        void Verifica<T>(string percorso, Func<T, IEnumerable<Zalvoro.V2.Scada.Difetto>> difetti)
        {
            var voce = zip.GetEntry(percorso);
            if (voce is null) return;
            T? valore;
            try { valore = Zalvoro.V2.Scada.BaseScada.Leggi<T>(Leggi(voce)); }
            catch (JsonException ex) { guasti.Add(new Guasto(percorso, "Non leggibile: " + ex.Message)); return; }
            foreach (var d in difetti(valore!))
                guasti.Add(new Guasto(percorso, $"[{d.Campo}] {d.Motivo}"));
        }

        Verifica<Zalvoro.V2.Scada.TemaScada>("progetto/tema.json", Zalvoro.V2.Scada.Tema.Difetti);
        Verifica<Zalvoro.V2.Scada.NavigazioneScada>("progetto/navigazione.json", n =>
        {
            // Page ids come from pagine.json. Without that file the set is empty, and a JSON null
            // id is skipped.
            var ids = new HashSet<string>(StringComparer.Ordinal);
            var voce = zip.GetEntry("progetto/pagine.json");
            if (voce is not null)
                using (var doc = JsonDocument.Parse(Leggi(voce)))
                    foreach (var p in doc.RootElement.EnumerateArray())
                        if (p.TryGetProperty("id", out var id) && id.GetString() is { } i) ids.Add(i);
            return Zalvoro.V2.Scada.BaseScada.Navigazione(n, ids);
        });
        Verifica<List<Zalvoro.V2.Scada.RicettaScada>>("progetto/ricette.json", elenco =>
        {
            var difetti = new List<Zalvoro.V2.Scada.Difetto>();
            // For example, 51 recipes give the fault "51 ricette: al massimo 50.".
            if (elenco.Count > 50)
                difetti.Add(new("ricette", $"{elenco.Count} ricette: al massimo 50."));
            // Names are grouped ignoring case, so "Base" and "base" count as the same recipe.
            foreach (var dup in elenco.GroupBy(r => r.Nome, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1))
                difetti.Add(new("ricette", $"La ricetta «{dup.Key}» compare due volte."));
            // Every recipe is checked against the lazily loaded catalog through Cerca.
            foreach (var r in elenco)
                difetti.AddRange(Zalvoro.V2.Scada.BaseScada.Ricetta(r, Cerca));
            return difetti;
        });
        Verifica<Zalvoro.V2.Scada.StoricoScada>("progetto/storico.json",
            s => Zalvoro.V2.Scada.BaseScada.Storico(s, Cerca));
    }

    /// <summary>Il <b>catalogo</b> dei tag del pacchetto, letto dal testo di <c>progetto/tag.json</c>.</summary>
    public static IReadOnlyDictionary<string, Zalvoro.V2.Scada.Tag> TagDelPacchetto(string json) => LeggiTag(json);

    /// <summary>
    /// Property names must match exactly: "Nome", "Tipo" and "Indirizzo" are capitalised, and the
    /// other properties are lowercase. Entries without a name are skipped, and a repeated name
    /// overwrites the earlier entry. Enum values that cannot be parsed fall back to their default,
    /// and "scadutoDopo" defaults to 5000. A non-array root throws.
    /// </summary>
    private static Dictionary<string, Zalvoro.V2.Scada.Tag> LeggiTag(string json)
    {
        var tag = new Dictionary<string, Zalvoro.V2.Scada.Tag>(StringComparer.Ordinal);
        using var documento = JsonDocument.Parse(json);
        foreach (var e in documento.RootElement.EnumerateArray())
        {
            var nome = e.TryGetProperty("Nome", out var n) ? n.GetString() ?? "" : "";
            if (nome.Length == 0) continue;
            tag[nome] = new Zalvoro.V2.Scada.Tag(nome, "",
                e.TryGetProperty("dispositivo", out var d) ? d.GetString() ?? "" : "",
                nome,
                e.TryGetProperty("Tipo", out var tp) ? tp.GetString() ?? "" : "",
                e.TryGetProperty("unita", out var u) ? u.GetString() ?? "" : "",
                0, null,
                Enum.TryParse<Zalvoro.V2.Scada.OrigineTag>(e.TryGetProperty("origine", out var o) ? o.GetString() : null, true, out var ot) ? ot : default,
                Enum.TryParse<Zalvoro.V2.Scada.AccessoTag>(e.TryGetProperty("accesso", out var a) ? a.GetString() : null, true, out var at) ? at : default,
                e.TryGetProperty("Indirizzo", out var i) ? i.GetString() ?? "" : "",
                null,
                e.TryGetProperty("scadutoDopo", out var s) ? s.GetInt32() : 5000,
                "", "", null);
        }
        return tag;
    }

    /// <summary>
    /// Maps each device id to the polling value of its first contact that has one. Devices without
    /// an id or without "recapiti" are skipped, and a repeated id keeps the last value.
    /// </summary>
    private static Dictionary<string, int> LeggiPeriodi(ZipArchive zip)
    {
        var periodi = new Dictionary<string, int>(StringComparer.Ordinal);
        var voce = zip.GetEntry("progetto/dispositivi.json");
        if (voce is null) return periodi;
        using var documento = JsonDocument.Parse(Leggi(voce));
        foreach (var r in documento.RootElement.EnumerateArray())
        {
            var id = r.TryGetProperty("id", out var i) ? i.GetString() ?? "" : "";
            if (id.Length == 0 || !r.TryGetProperty("recapiti", out var elenco)) continue;
            foreach (var rec in elenco.EnumerateArray())
                if (rec.TryGetProperty("polling", out var p)) { periodi[id] = p.GetInt32(); break; }
        }
        return periodi;
    }

    /// <summary>
    /// StreamReader still detects byte order marks here, so a UTF-8 BOM is stripped from the
    /// returned text.
    /// </summary>
    private static string Leggi(ZipArchiveEntry voce)
    {
        using var flusso = voce.Open();
        using var lettura = new StreamReader(flusso, new UTF8Encoding(false));
        return lettura.ReadToEnd();
    }

    /// <summary>
    /// A missing or non-string field reads as null instead of throwing. This lets the callers
    /// choose their own defaults.
    /// </summary>
    internal static string? Stringa(JsonElement e, string campo) =>
        e.TryGetProperty(campo, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
