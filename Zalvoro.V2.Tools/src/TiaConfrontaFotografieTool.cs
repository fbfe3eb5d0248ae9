/*
 * Compares two offline PLC software snapshot manifests from the same project and CPU, and reports
 * each block or variable table as added, removed, changed, unchanged or not comparable. Leggi
 * loads and checks one manifest, then re-hashes each export file listed in it, so one tampered or
 * missing export aborts the whole comparison. ExecuteAsync rejects manifests whose target or CPU
 * differ and decides from both completeness flags whether the scopes can be compared. It then keys
 * entries with Chiave, classifies the union of keys, and sorts, filters and pages the results.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Tools;

/// <summary>
/// Confronta due snapshot OFFLINE di software PLC. Non apre progetti TIA, non integra tag o simboli
/// e non prova che due blocchi eseguano la stessa logica: un SHA256 diverso è cambiamento provato,
/// mentre uno uguale significa soltanto che il contenuto esportato è identico.
/// </summary>
public sealed class TiaConfrontaFotografieTool : IToolHandler
{
    public ToolDefinition Definition { get; } = new(
        "tia_confronta_fotografie",
        "Confronta due manifest prodotti da tia_fotografa_software nella stessa commessa e CPU. Verifica prima gli hash degli export locali; restituisce aggiunti, rimossi, cambiati e non confrontabili. Un file uguale non prova equivalenza di comportamento; una raccolta parziale non prova la rimozione di un blocco.",
        EffectClass.ReadOnlyAnalysis, new[]
        {
            new ToolParameter("prima", "string", "Manifest precedente, percorso relativo a prove/.", true),
            new ToolParameter("dopo", "string", "Manifest successivo, percorso relativo a prove/.", true),
            new ToolParameter("offset", "integer", "Primo risultato, default 0.", false),
            new ToolParameter("limite", "integer", "Risultati per pagina 1..200, default 50.", false)
        });

    public string TargetFingerprint(Project p, JsonElement a) => "";

    /// <summary>
    /// Builds the identity of an entry as a JSON array of kind, folder and name, so separators
    /// inside names cannot make two keys collide. Variable tables keep their type and folder. Every
    /// other type becomes "blocco" with an empty folder. For example, table "Motori" in folder
    /// "Impianto" gives ["tabella_variabili","Impianto","Motori"], while an FB "Motori" gives
    /// ["blocco","","Motori"]. So a block whose type or folder changes keeps its key and is judged
    /// in the hash comparison.
    /// </summary>
    private static string Chiave(VoceFotografiaTia v) => JsonSerializer.Serialize(new[]
    {
        v.Tipo == "tabella_variabili" ? v.Tipo : "blocco",
        v.Tipo == "tabella_variabili" ? v.Cartella : "",
        v.Nome
    });

    /// <summary>
    /// Throws InvalidOperationException on any defect, so ExecuteAsync only compares manifests
    /// whose every entry passed these checks.
    /// </summary>
    private static FotografiaTia Leggi(Project p, string relativo, CancellationToken ct)
    {
        var percorso = p.Workspace.ResolveInside("prove", relativo);
        // The 10,000,000-byte cap is checked before File.ReadAllText loads the whole manifest into
        // memory.
        if (!File.Exists(percorso) || new FileInfo(percorso).Length > 10_000_000)
            throw new InvalidOperationException("Manifest assente o troppo grande.");
        var f = JsonSerializer.Deserialize<FotografiaTia>(File.ReadAllText(percorso), JsonOpts.Default)
            ?? throw new InvalidOperationException("Manifest vuoto.");
        // Only format 1 for the current project is accepted. A null Voci is rejected here, which
        // is what lets ExecuteAsync use Voci! later.
        if (f.Formato != 1 || f.ProjectId != p.ProjectId || f.Voci is null)
            throw new InvalidOperationException("Formato o commessa del manifest non corrispondenti.");
        // Identità e perimetro sono dati di prova: un campo vuoto non rappresenta "tutto il progetto".
        if (string.IsNullOrWhiteSpace(f.Cpu)
            || string.IsNullOrWhiteSpace(f.ProgettoTia)
            || string.IsNullOrWhiteSpace(f.VersioneTia)
            || f.BlocchiAttesi < 0
            || f.Stato is not ("in_corso" or "conclusa" or "interrotta"))
            throw new InvalidOperationException("Identita o stato della fotografia non validi.");
        // Ordinal set of Chiave values. Because blocks ignore their folder in the key, two blocks
        // with the same name in different folders count as duplicates, and the manifest is
        // rejected.
        var unici = new HashSet<string>(StringComparer.Ordinal);
        foreach (var v in f.Voci)
        {
            // Checked once per entry, because each entry may hash an export file.
            ct.ThrowIfCancellationRequested();
            if (v is null || string.IsNullOrWhiteSpace(v.Nome) || string.IsNullOrWhiteSpace(v.Tipo)
                || v.Cartella is null || !unici.Add(Chiave(v)))
                throw new InvalidOperationException("Voce del manifest assente, ambigua o duplicata.");
            // An entry must have exactly one of a hash or a non-blank error. If both are missing
            // or both are present, it is rejected. With a hash, Errore must be exactly null and
            // the hash must be 64 hex digits.
            if (v.Sha256 is null == string.IsNullOrWhiteSpace(v.Errore) || v.Sha256 is not null &&
                (v.Errore is not null || v.Sha256.Length != 64 || !v.Sha256.All(Uri.IsHexDigit)))
                throw new InvalidOperationException("Hash ed esito export incoerenti nel manifest.");
            if (v.Sha256 is not null)
            {
                // The export must be a bare file name with no directory part and no slash of
                // either kind.
                if (string.IsNullOrWhiteSpace(v.File) || Path.GetFileName(v.File) != v.File || v.File.Contains('/') || v.File.Contains('\\'))
                    throw new InvalidOperationException("Percorso export non valido nel manifest.");
                // Exports are looked up in the same folder as the manifest, inside prove.
                var percorsoFile = p.Workspace.ResolveInside("prove", Path.Combine(Path.GetDirectoryName(relativo) ?? "", v.File));
                // A missing file or a hash mismatch fails the whole call rather than marking the
                // one entry as not comparable.
                if (!File.Exists(percorsoFile) || Fingerprint.Sha256File(percorsoFile) != v.Sha256)
                    throw new InvalidOperationException(
                        $"Export assente o modificato: {v.Nome}. Nessun confronto dichiarato valido.");
            }
        }
        return f;
    }

    public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        try
        {
            ct.ThrowIfCancellationRequested();
            var prima = Leggi(ctx.Project, Args.Str(a, "prima", null), ct);
            var dopo = Leggi(ctx.Project, Args.Str(a, "dopo", null), ct);
            // Project identity is checked again here, and both manifests must name the same
            // non-blank target fingerprint and the same CPU, compared ordinally.
            if (prima.ProjectId != ctx.Project.ProjectId || dopo.ProjectId != ctx.Project.ProjectId ||
                string.IsNullOrWhiteSpace(prima.TargetFingerprint) || prima.TargetFingerprint != dopo.TargetFingerprint ||
                !string.Equals(prima.Cpu, dopo.Cpu, StringComparison.Ordinal))
                throw new InvalidOperationException("I manifest appartengono a commesse o CPU differenti.");
            // If both manifests are complete, the scope is "completa". If exactly one is complete,
            // it is "non_confrontabile". If neither is complete, the blocks and variables
            // inclusion flags must match, and then the "prima" scope is used. For example, a
            // complete "prima" and a partial "dopo" are not comparable, even with the same Ambito.
            var amb = prima.CompletaPerAmbito && dopo.CompletaPerAmbito ? "completa"
                : prima.CompletaPerAmbito || dopo.CompletaPerAmbito ? "non_confrontabile"
                : prima.BlocchiInclusi != dopo.BlocchiInclusi || prima.VariabiliIncluse != dopo.VariabiliIncluse
                    ? "non_confrontabile" : prima.Ambito;
            // Returns Success with an explanation and no entries, because a mismatched perimeter
            // gives no result that can be interpreted.
            if (amb == "non_confrontabile")
                return Task.FromResult(ToolResult.Success("Il confronto non è interpretabile: uno o entrambi i manifest hanno "
                    + $"ambito {prima.Ambito}/{dopo.Ambito}, completezza {prima.CompletaPerAmbito}/{dopo.CompletaPerAmbito} "
                    + $"e perimetro {prima.BlocchiInclusi}/{dopo.BlocchiInclusi}-{prima.VariabiliIncluse}/{dopo.VariabiliIncluse}. "
                    + "Serve un perimetro comune e completo; un sottoinsieme non dimostra rimozioni, cambianti o equivalenze. "
                    + $"Variabilita': prima {prima.Variabilita}; dopo {dopo.Variabilita}.", Onesta.Provenienza()));
            // Set only when neither manifest was complete but their perimeters matched. It tells
            // the reader that absences prove nothing.
            string? mancanza = amb is not "completa"
                ? Onesta.Mancanza(Onesta.OrigineStatica(), "confronto parziale", "Il perimetro non è interamente completo: i risultati valgono soltanto per gli oggetti presenti e verificati.", "Raccogli un perimetro omogeneo e completo prima di concludere assenze o rimozioni.")
                : null;
            var offset = Args.Int(a, "offset", 0);
            var limite = Args.Int(a, "limite", 50);
            if (offset < 0 || limite is < 1 or > 200) return Task.FromResult(ToolResult.Failure("Paginazione non valida."));
            // ToDictionary cannot throw on duplicates here, because Leggi already rejected
            // duplicate keys.
            var vecchie = prima.Voci!.ToDictionary(Chiave, StringComparer.Ordinal);
            var nuove = dopo.Voci!.ToDictionary(Chiave, StringComparer.Ordinal);
            var risultati = vecchie.Keys.Union(nuove.Keys, StringComparer.Ordinal).Select(k =>
        {
            vecchie.TryGetValue(k, out var v1); nuove.TryGetValue(k, out var v2);
            // An entry missing from "prima" counts as added, and one missing from "dopo" counts as
            // removed, only if that side is complete. An export error on either side makes the
            // entry not comparable. An equal hash still gives "cambiato" if Tipo or Cartella
            // differ. For example, with neither side complete, a block present only in "dopo" is
            // "non_confrontabile".
            var esito = v1 is null
                ? prima.CompletaPerAmbito ? "aggiunto" : "non_confrontabile"
                : v2 is null
                    ? dopo.CompletaPerAmbito ? "rimosso" : "non_confrontabile"
                    : v1.Sha256 is null || v2.Sha256 is null ? "non_confrontabile"
                    : v1.Sha256 == v2.Sha256 && v1.Tipo == v2.Tipo && v1.Cartella == v2.Cartella ? "invariato" : "cambiato";
            // The reported name and type come from "dopo" when present, otherwise from "prima".
            var v = v2 ?? v1!; return new { nome = v.Nome, tipo = v.Tipo, esito, hashPrecedente = v1?.Sha256, hashNuovo = v2?.Sha256 };
        }).OrderBy(x => x.esito, StringComparer.Ordinal).ThenBy(x => x.nome, StringComparer.Ordinal).ToArray();
            // Optional filter on an exact outcome string. A non-string value makes GetString throw
            // InvalidOperationException, which the catch turns into a Failure.
            var filtrati = a.TryGetProperty("esito", out var e)
                ? risultati.Where(x => string.Equals(x.esito, e.GetString(), StringComparison.Ordinal)).ToArray() : risultati;
            var pagina = filtrati.Skip(offset).Take(limite).ToArray();
            // Counts are taken over the filtered results, not just the current page.
            var riepilogo = filtrati.GroupBy(x => x.esito).OrderBy(g => g.Key, StringComparer.Ordinal)
                .Select(g => new { esito = g.Key, qui = g.Count() });
        // For example, with 120 filtered results, offset 0 and limit 50, the page has 50 results
        // and restanti is 70. With offset 100, the page has 20 and restanti is 0.
        return Task.FromResult(ToolResult.Success(new
        {
            ambitoPrecedente = prima.Ambito, ambitoSuccessivo = dopo.Ambito, ambitoConfronto = amb,
            variabilitaPrecedente = prima.Variabilita, variabilitaSuccessiva = dopo.Variabilita,
            confrontoCompleto = amb == "completa",
            variabilitaQualificata = true, origine = Onesta.OrigineStatica(), mancanza,
            riepilogo,
            pagina,
            paginazione = new
            {
                offset,
                limite,
                risultatiFiltrati = filtrati.Length,
                risultatiTotali = risultati.Length,
                restanti = Math.Max(0, filtrati.Length - offset - pagina.Length)
            }
        }, Onesta.Provenienza()));
        }
        catch (Exception e) when (e is InvalidOperationException or ArgumentException or JsonException
                                   or FormatException or ArgumentOutOfRangeException)
        { return Task.FromResult(ToolResult.Failure(e.Message)); }
    }
}
