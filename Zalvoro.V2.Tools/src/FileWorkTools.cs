/*
 * Three write tools that only change the lavoro area. CopyToWorkTool copies a file or a whole
 * folder tree out of originali; WriteWorkFileTool replaces a whole file. EditWorkFileTool replaces
 * exactly one occurrence of a passage, first adapting the search text when the file and the search
 * text use different line endings. Every path goes through ResolveInside for its area. The copy
 * refuses to overwrite link targets, and the write and edit tools report SHA-256 hashes of the
 * file before and after.
 */
using System.Text.Json;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Tools;

/// <summary>Crea una copia di lavoro modificabile di un file o di una cartella trovati negli originali.</summary>
public sealed class CopyToWorkTool : IToolHandler
{
    public ToolDefinition Definition { get; } = new(
        "copia_in_lavoro",
        "Copia un file o una cartella dagli originali all'area di lavoro, dove si può modificare. Gli originali non si toccano mai.",
        EffectClass.LocalWrite,
        [new ToolParameter("origine", "string", "Percorso relativo dentro 'originali'.", true), new ToolParameter("destinazione", "string", "Percorso relativo dentro 'lavoro'.", true)]);

    public string TargetFingerprint(Zalvoro.V2.Core.Project project, JsonElement arguments) => "";

    public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        // The source is resolved only under originali and the destination only under lavoro, so
        // the copy never writes back into originali.
        string origine = ctx.Project.Workspace.ResolveInside("originali", Args.Str(a, "origine"));
        string destinazione = ctx.Project.Workspace.ResolveInside("lavoro", Args.Str(a, "destinazione"));
        if (Directory.Exists(origine))
        {
            // Scansiona checks only the entries below a folder, so the root folder itself must be
            // rejected here if it is a link or junction.
            if ((File.GetAttributes(origine) & FileAttributes.ReparsePoint) != 0)
                throw new PolicyViolationException("L'origine richiesta è un collegamento simbolico o una giunzione e non viene attraversata.");
            var scansione = NavigazioneFile.Scansiona(ctx.Project.Workspace, "originali", origine, ct);
            string radiceDestinazione = ctx.Project.Workspace.ResolveInside("lavoro", "");
            int copiati = 0;
            foreach (string origineFile in scansione.Percorsi)
            {
                ct.ThrowIfCancellationRequested();
                // The file is checked again before copying; a failure is not caught here, so it
                // ends the copy, and files already copied stay in place.
                NavigazioneFile.VerificaFile(ctx.Project.Workspace, "originali", origineFile);
                // The tree is mirrored: a source folder "src" holding "src/a/b.txt", copied to
                // destination "dst", yields "dst/a/b.txt".
                string destinazioneFile = Path.Combine(destinazione, Path.GetRelativePath(origine, origineFile));
                // The resolved path is discarded; the call only has ResolveInside vet each
                // destination file under lavoro before anything is written.
                ctx.Project.Workspace.ResolveInside("lavoro", Path.GetRelativePath(radiceDestinazione, destinazioneFile));
                if (File.Exists(destinazioneFile) && (File.GetAttributes(destinazioneFile) & FileAttributes.ReparsePoint) != 0)
                    throw new PolicyViolationException("La destinazione contiene un collegamento simbolico e non viene sovrascritta.");
                Directory.CreateDirectory(Path.GetDirectoryName(destinazioneFile)!);
                // Existing work copies are overwritten without warning, which makes repeating a
                // copy reset the work files to the originals.
                File.Copy(origineFile, destinazioneFile, overwrite: true);
                copiati++;
            }
            return Task.FromResult(ToolResult.Success(new
            {
                tipo = "cartella", fileCopiati = copiati, collegamentiEsclusi = scansione.CollegamentiEsclusi,
                nota = scansione.CollegamentiEsclusi > 0
                    ? $"Copia di lavoro creata escludendo {scansione.CollegamentiEsclusi} collegamenti. Gli originali restano invariati."
                    : "Copia di lavoro creata. Gli originali restano invariati."
            }));
        }
        // Past this point the source was not a directory, so it must be a plain file or the call
        // fails.
        if (!File.Exists(origine)) return Task.FromResult(ToolResult.Failure("Origine non presente in originali: " + Args.Str(a, "origine")));
        NavigazioneFile.VerificaFile(ctx.Project.Workspace, "originali", origine);
        if (File.Exists(destinazione) && (File.GetAttributes(destinazione) & FileAttributes.ReparsePoint) != 0)
            throw new PolicyViolationException("La destinazione è un collegamento simbolico e non viene sovrascritta.");
        Directory.CreateDirectory(Path.GetDirectoryName(destinazione)!);
        File.Copy(origine, destinazione, overwrite: true);
        // The source and copy hashes are both returned so that the caller can confirm the copy
        // matches byte for byte.
        return Task.FromResult(ToolResult.Success(new { tipo = "file", sha256Origine = Fingerprint.Sha256File(origine),
            sha256Copia = Fingerprint.Sha256File(destinazione), nota = "Copia di lavoro creata. L'originale resta invariato." }));
    }
}

/// <summary>Scrittura di un file testuale nell'area di lavoro.</summary>
public sealed class WriteWorkFileTool : IToolHandler
{
    public ToolDefinition Definition { get; } = new(
        "scrivi_file_di_lavoro",
        "Scrive o sostituisce un intero file di testo nell'area di lavoro. " +
        "Per cambiare poche righe di un file che esiste usa 'modifica_file_di_lavoro': " +
        "riscrivere tutto un blocco da cinquecento righe per cambiarne due è il modo in cui si perde " +
        "per strada codice che era già giusto.",
        EffectClass.LocalWrite,
        [new ToolParameter("percorso", "string", "Percorso relativo dentro 'lavoro'.", true),
         new ToolParameter("contenuto", "string", "Contenuto completo del file.", true)]);

    public string TargetFingerprint(Zalvoro.V2.Core.Project project, JsonElement arguments) => "";

    public async Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        string rel = Args.Str(a, "percorso"), content = Args.Str(a, "contenuto");
        string full = ctx.Project.Workspace.ResolveInside("lavoro", rel);
        // Parent folders are created first, so a new nested path such as "a/b/c.txt" needs no
        // earlier step.
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        // Existence and the old hash are captured before the write, since the write replaces them.
        bool existed = File.Exists(full);
        string? primaSha = existed ? Fingerprint.Sha256File(full) : null;
        // No encoding is passed, so the text is written as UTF-8 without a byte order mark,
        // whatever the file used before.
        await File.WriteAllTextAsync(full, content, ct);
        // The line count is the number of '\n'-separated pieces, so "a\nb\n" reports 3.
        return ToolResult.Success(new
        {
            percorso = "lavoro/" + rel, sostituito = existed, righe = content.Split('\n').Length,
            @byte = new FileInfo(full).Length,
            sha256Prima = primaSha, sha256 = Fingerprint.Sha256File(full)
        });
    }
}

/// <summary>Modifica mirata di un file di lavoro: cerca un pezzo, lo sostituisce, lascia il resto intatto.</summary>
public sealed class EditWorkFileTool : IToolHandler
{
    public ToolDefinition Definition { get; } = new(
        "modifica_file_di_lavoro",
        "Sostituisce un pezzo esatto di testo dentro un file di 'lavoro', lasciando intatto tutto il resto. " +
        "Il testo da sostituire deve comparire una volta sola: se compare zero volte o più di una, lo " +
        "strumento rifiuta invece di indovinare. Includi righe di contesto per renderlo unico.",
        EffectClass.LocalWrite,
        [new ToolParameter("percorso", "string", "Percorso relativo dentro 'lavoro'.", true),
         new ToolParameter("testo_da_sostituire", "string", "Il testo esatto da cercare, com'è nel file. Deve essere unico.", true),
         new ToolParameter("testo_nuovo", "string", "Il testo che prende il suo posto. Vuoto per cancellare.", true)]);

    public string TargetFingerprint(Zalvoro.V2.Core.Project project, JsonElement arguments) => "";

    public async Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        // The new text defaults to empty, which makes the edit delete the matched passage.
        string rel = Args.Str(a, "percorso"), cercato = Args.Str(a, "testo_da_sostituire"),
               nuovo = Args.Str(a, "testo_nuovo", "");
        string full = ctx.Project.Workspace.ResolveInside("lavoro", rel);
        if (!File.Exists(full)) return ToolResult.Failure("File non presente: lavoro/" + rel + ". Per crearlo usa scrivi_file_di_lavoro.");
        // An empty search string would match at index 0, so it is rejected.
        if (cercato.Length == 0) return ToolResult.Failure("Il testo da sostituire non può essere vuoto: sostituirebbe il nulla all'inizio del file.");

        // The detected encoding is kept so that the rewrite at the end preserves it.
        var (prima, encoding) = await CodificaTesto.LeggiTuttoConCodificaAsync(full, ct);
        // I file Windows usano CRLF e il modello scrive quasi sempre LF: senza questo passaggio
        // la ricerca fallisce proprio sui file che contano, quelli fatti per il mondo reale.
        string cercatoEffettivo = cercato, nuovoEffettivo = nuovo;
        // The exact text is tried first; line endings are adapted only when it is not found at
        // all.
        int trovate = Occorrenze(prima, cercatoEffettivo);
        if (trovate == 0)
        {
            // The file has CRLF and the search text has bare LF: "a\nb" becomes "a\r\nb". The new
            // text is first reduced to LF, so mixed endings in it do not become "\r\r\n".
            if (prima.Contains("\r\n") && !cercato.Contains("\r\n") && cercato.Contains('\n'))
            {
                string variante = cercato.Replace("\n", "\r\n");
                int quante = Occorrenze(prima, variante);
                if (quante > 0) { cercatoEffettivo = variante; nuovoEffettivo = nuovo.Replace("\r\n", "\n").Replace("\n", "\r\n"); trovate = quante; }
            }
            else if (!prima.Contains("\r\n") && cercato.Contains("\r\n"))
            {
                string variante = cercato.Replace("\r\n", "\n");
                int quante = Occorrenze(prima, variante);
                if (quante > 0) { cercatoEffettivo = variante; nuovoEffettivo = nuovo.Replace("\r\n", "\n"); trovate = quante; }
            }
        }
        if (trovate == 0)
            return ToolResult.Failure("Il testo da sostituire non compare in lavoro/" + rel +
                ". Rileggi il file con numerazione:false e copia il pezzo esatto, spazi e indentazione compresi.");
        if (trovate > 1)
            return ToolResult.Failure($"Il testo da sostituire compare {trovate} volte in lavoro/{rel}: non so quale intendi e non tiro a indovinare. " +
                "Allarga il pezzo includendo le righe intorno finché non è unico.");

        // Occorrenze has already shown that the effective text occurs exactly once, so this index
        // is its only position.
        int indice = prima.IndexOf(cercatoEffettivo, StringComparison.Ordinal);
        // Only the matched span is replaced; every other character of the file stays as it was
        // read.
        string dopo = prima.Remove(indice, cercatoEffettivo.Length).Insert(indice, nuovoEffettivo);

        // The old hash is read from disk before the write, because afterwards the file holds the
        // new content.
        string shaPrima = Fingerprint.Sha256File(full);
        await File.WriteAllTextAsync(full, dopo, encoding, ct);
        int rigaDiInizio = prima.Take(indice).Count(c => c == '\n') + 1;
        return ToolResult.Success(new
        {
            percorso = "lavoro/" + rel,
            allaRiga = rigaDiInizio,
            righeTolte = cercatoEffettivo.Split('\n').Length,
            righeMesse = nuovoEffettivo.Length == 0 ? 0 : nuovoEffettivo.Split('\n').Length,
            sha256Prima = shaPrima, sha256 = Fingerprint.Sha256File(full)
        });
    }

    /// <summary>Conta le occorrenze, anche sovrapposte, fermandosi appena ce n'è più di una.</summary>
    private static int Occorrenze(string dentro, string cercato)
    {
        // Each search resumes one character after the previous match, so overlapping matches
        // count: "aa" in "aaa" is found twice, at index 0 and 1. The loop stops at two, since any
        // count above one is rejected the same way.
        int trovate = 0;
        for (int i = dentro.IndexOf(cercato, StringComparison.Ordinal); i >= 0;
             i = dentro.IndexOf(cercato, i + 1, StringComparison.Ordinal))
        {
            if (++trovate > 1) return trovate; // basta sapere che è ambiguo
        }
        return trovate;
    }
}
