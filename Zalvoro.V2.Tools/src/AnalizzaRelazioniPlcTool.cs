/*
 * Scans an area of the project workspace for PLC sources (.xml, .scl, .db, .udt), computes a
 * SHA-256 of each one and passes it to RelazioniSoftwarePlc.Leggi to get its blocks and relations.
 * Files are visited in ordinal path order, so paging stays stable between calls. Each hashed file
 * becomes a Fonte, and relations that match the target and direction become Riscontro records. One
 * of the two lists is then paged with offset and limite, and the result also reports scan
 * completeness, access errors and the next offset.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Zalvoro.V2.Core;
using Zalvoro.V2.Sorgenti;

namespace Zalvoro.V2.Tools;

// Legge in sola lettura sorgenti già salvati. `bersaglio` è un simbolo esatto, senza virgolette,
// confrontato senza distinguere maiuscole. I percorsi dei risultati sono relativi a `area`.
public sealed class AnalizzaRelazioniPlcTool : IToolHandler
{
    /// <summary>
    /// The defaults described here (entranti, relazioni, limite 50) are the same defaults that
    /// ExecuteAsync reads.
    /// </summary>
    public ToolDefinition Definition { get; } = new(
        Name: "analizza_relazioni_plc",
        Description: "Analizza in sola lettura sorgenti SCL ed export XML TIA già salvati nella commessa. Mostra chi richiama o riferisce un simbolo, con file, riga e hash; distingue chiamate, istanze e riferimenti. Usa una sottocartella omogenea (stessa CPU/revisione). Non è un grafo completo o una prova di esecuzione. La vista file dichiara la copertura e gli errori di ogni sorgente.",
        Effect: EffectClass.ReadOnlyAnalysis,
        Parameters:
        [
            new("area", "string", "originali | lavoro | artefatti | prove.", true),
            new("sottocartella", "string", "Sottocartella relativa; vuota per tutta l'area. Preferisci una sola fotografia/CPU/revisione.", false),
            new("bersaglio", "string", "Simbolo esatto senza virgolette; vuoto per tutti. I nomi non distinguono maiuscole.", false),
            new("direzione", "string", "entranti (default, chi usa bersaglio) | uscenti | entrambe.", false),
            new("vista", "string", "relazioni (default) | file (copertura per sorgente, indipendente da bersaglio).", false),
            new("offset", "integer", "Primo risultato da zero.", false),
            new("limite", "integer", "Risultati per pagina 1..200, default 50.", false)
        ]);

    /// <summary>
    /// Returns the same empty string whatever the project and arguments are.
    /// </summary>
    public string TargetFingerprint(Project project, JsonElement arguments) => "";

    /// <summary>
    /// Extensions are compared after ToLowerInvariant, so ".SCL" or ".Xml" also match.
    /// </summary>
    private static readonly string[] Estensioni = [".xml", ".scl", ".db", ".udt"];

    public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        string area = Args.Str(a, "area"), sotto = Args.Str(a, "sottocartella", "");
        // The target is normalized here and each relation end is normalized below, so "FB_Motore"
        // and #FB_Motore compare equal. An empty target turns off filtering.
        string bersaglio = Normalizza(Args.Str(a, "bersaglio", ""));
        string direzione = Args.Str(a, "direzione", "entranti"), vista = Args.Str(a, "vista", "relazioni");
        int offset = Args.Int(a, "offset", 0), limite = Args.Int(a, "limite", 50);
        // All arguments are checked before any filesystem work. For example, offset -1 or limite 0
        // fails at once.
        if (offset < 0 || limite is < 1 or > 200)
            return Task.FromResult(ToolResult.Failure("offset deve essere almeno 0; limite deve essere compreso tra 1 e 200."));
        if (direzione is not ("entranti" or "uscenti" or "entrambe"))
            return Task.FromResult(ToolResult.Failure("direzione: entranti, uscenti oppure entrambe."));
        if (vista is not ("relazioni" or "file"))
            return Task.FromResult(ToolResult.Failure("vista: relazioni oppure file."));

        string dir = ctx.Project.Workspace.ResolveInside(area, sotto);
        // Existence is recorded before scanning and later passed to NavigazioneFile.Nota to choose
        // the note.
        bool presente = Directory.Exists(dir);
        var scansione = NavigazioneFile.Scansiona(ctx.Project.Workspace, area, dir, ct);
        var fonti = new List<Fonte>();
        var riscontri = new List<Riscontro>();
        // Ordinal sorting makes the order independent of how the filesystem enumerates files, so
        // offsets point to the same items on later pages.
        foreach (string file in scansione.Percorsi.OrderBy(x => x, StringComparer.Ordinal))
        {
            ct.ThrowIfCancellationRequested();
            if (!Estensioni.Contains(Path.GetExtension(file).ToLowerInvariant())) continue;
            // Backslashes become forward slashes, so the same file gives the same path on every
            // platform.
            string rel = NavigazioneFile.Relativo(dir, file).Replace('\\', '/');
            string sha;
            try
            {
                // An access error during the check or the read is recorded in the scan, and the
                // file is skipped. It then appears in neither fonti nor fontiLette.
                NavigazioneFile.VerificaFile(ctx.Project.Workspace, area, file);
                sha = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file))).ToLowerInvariant();
            }
            catch (Exception ex) when (NavigazioneFile.ErroreDiAccesso(ex)) { scansione.RegistraErrore(dir, file); continue; }
            try
            {
                var lettura = RelazioniSoftwarePlc.Leggi(file, ct);
                fonti.Add(new Fonte(rel, sha, lettura.Formato, lettura.Linguaggio, lettura.Stato, lettura.Blocchi, lettura.Relazioni.Count, lettura.Copertura ?? ""));
                foreach (var r in lettura.Relazioni)
                {
                    // entra means the relation points to the target (incoming). esce means it
                    // starts from the target (outgoing).
                    bool entra = Normalizza(r.A).Equals(bersaglio, StringComparison.OrdinalIgnoreCase);
                    bool esce = Normalizza(r.Da).Equals(bersaglio, StringComparison.OrdinalIgnoreCase);
                    // Example with target FB_Motore and relation Da=Main, A="FB_Motore": entra is
                    // true, so the relation is kept for entranti and entrambe but not for uscenti.
                    // With an empty target every relation is kept.
                    bool tiene = bersaglio.Length == 0 || direzione switch { "uscenti" => esce, "entrambe" => entra || esce, _ => entra };
                    if (tiene) riscontri.Add(new Riscontro(rel, sha, r));
                }
            }
            catch (Exception ex) when (ex is System.Xml.XmlException or InvalidOperationException or IOException or UnauthorizedAccessException or FormatException)
            {
                // A source that cannot be parsed still gets a Fonte with state "errore", a format
                // taken from its extension (for example "SCL") and zero relations, so
                // fontiConErrore counts it.
                fonti.Add(new Fonte(rel, sha, Path.GetExtension(file).TrimStart('.').ToUpperInvariant(), "non determinato", "errore", Array.Empty<string>(), 0,
                    "Sorgente non letto (" + ex.Message + "): l'assenza di relazioni da questo file non dimostra niente."));
            }
        }

        IReadOnlyList<object> pagina;
        int totale;
        if (vista == "file")
        {
            // The file view counts every source and ignores bersaglio and direzione.
            totale = fonti.Count;
            pagina = fonti.Skip(offset).Take(limite).Select(f => (object)new
            {
                percorso = f.Percorso, sha256 = f.Sha256, formato = f.Formato, linguaggio = f.Linguaggio, stato = f.Stato,
                blocchi = f.Blocchi, relazioniOsservate = f.RelazioniOsservate, copertura = f.Copertura
            }).ToList();
        }
        else
        {
            // totale counts matches before paging, so it can exceed what one page shows.
            totale = riscontri.Count;
            pagina = riscontri.Skip(offset).Take(limite).Select(x => (object)new
            {
                percorso = x.Percorso, sha256 = x.Sha256, da = x.Relazione.Da, a = x.Relazione.A, genere = x.Relazione.Genere,
                tipoBersaglio = x.Relazione.TipoBersaglio, istanza = x.Relazione.Istanza, riga = x.Relazione.Riga,
                rigaDichiarazione = x.Relazione.RigaDichiarazione, posizione = x.Relazione.Posizione
            }).ToList();
        }
        // The long cast keeps the sum from overflowing when offset is large. Example with totale
        // 120: offset 50 and 50 shown gives 100; offset 100 and 20 shown gives null.
        int? prossimo = (long)offset + pagina.Count >= totale ? null : offset + pagina.Count;
        // prossimoOffset is serialized as JSON null on the last page. The default note applies
        // only when Nota returns null.
        return Task.FromResult(ToolResult.Success(new
        {
            area, sottocartella = sotto, bersaglio, direzione, vista,
            fontiLette = fonti.Count, fontiConErrore = fonti.Count(f => f.Stato == "errore"),
            totale, offset, limite, mostrati = pagina.Count, prossimoOffset = JsonSerializer.SerializeToElement(prossimo),
            risultati = pagina,
            scansioneCompleta = scansione.Completa, collegamentiEsclusi = scansione.CollegamentiEsclusi, erroriLettura = scansione.ErroriLettura,
            nota = NavigazioneFile.Nota(presente, scansione.Completa, prossimo)
                ?? "Relazioni lette dai sorgenti salvati: non sono un grafo completo ne' una prova di esecuzione. Controlla la copertura di ogni file con vista=file."
        }, new Provenance(SourceKind.SourceCode, area + "/" + sotto, DateTimeOffset.UtcNow, Quality: SampleQuality.Good,
            Note: "analisi statica dei sorgenti salvati")));
    }

    // Virgolette e # non cambiano il simbolo: "FB_Motore", FB_Motore e #FB_Motore sono lo stesso nome.
    private static string Normalizza(string simbolo) => simbolo.Trim().Trim('"').TrimStart('#').Trim('"');

    /// <summary>
    /// One entry per hashed source. Copertura is "" when the reader gave none.
    /// </summary>
    private sealed record Fonte(string Percorso, string Sha256, string Formato, string Linguaggio,
        string Stato, IReadOnlyList<string> Blocchi, int RelazioniOsservate, string Copertura);
    /// <summary>
    /// Links each kept relation to the path and hash of the file it came from.
    /// </summary>
    private sealed record Riscontro(string Percorso, string Sha256, RelazioneSoftwarePlc Relazione);
}

/// <summary>
/// Da is the end compared for uscenti and A the end compared for entranti. RigaDichiarazione and
/// Posizione are null unless given.
/// </summary>
public sealed record RelazioneSoftwarePlc(string Da, string A, string Genere,
    string TipoBersaglio, string? Istanza, int Riga, int? RigaDichiarazione = null,
    string? Posizione = null);

/// <summary>
/// One reading of one file. A null Copertura is turned into "" when the Fonte is built.
/// </summary>
public sealed record LetturaRelazioniPlc(string Formato, string Linguaggio, string Stato,
    IReadOnlyList<string> Blocchi, IReadOnlyList<RelazioneSoftwarePlc> Relazioni,
    string? Copertura = null);
