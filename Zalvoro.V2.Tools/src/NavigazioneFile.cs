/*
 * Walks a folder tree inside an area and gathers plain files, sorted by their relative path, so
 * that repeated paged calls see a stable order. Links and junctions are never followed: they are
 * skipped and counted, and entries that cannot be read or checked are counted as errors. Up to 20
 * examples of each exclusion are kept. The listing, search and copy tools share this scan object.
 * They record their own errors on it while they loop, and build their closing note with Nota.
 */
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Tools;

/// <summary>Scansione e paginazione stabili dei percorsi relativi all'interno di un'area.</summary>
internal sealed class NavigazioneFile
{
    public int CollegamentiEsclusi { get; private set; }
    public int ErroriLettura { get; private set; }
    public List<string> Percorsi { get; } = [];
    public List<object> EsempiEsclusioni { get; } = [];
    /// <summary>
    /// A single skipped link or unreadable entry makes the scan incomplete, and callers then
    /// withhold totals.
    /// </summary>
    public bool Completa => CollegamentiEsclusi == 0 && ErroriLettura == 0;

    public static NavigazioneFile Scansiona(ProjectWorkspace workspace, string area, string dir, CancellationToken ct)
    {
        // The area root is resolved first; the result is unused, so only ResolveInside's handling
        // of the area name matters here.
        workspace.ResolveInside(area, "");
        var scansione = new NavigazioneFile();
        // A missing folder yields an empty scan with no errors, so it counts as complete.
        if (!Directory.Exists(dir)) return scansione;
        // A stack gives depth-first order, but the final sort makes that order irrelevant.
        var da = new Stack<string>([dir]);
        while (da.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            string cartella = da.Pop();
            IEnumerable<string> enumerazione;
            try { enumerazione = Directory.EnumerateFileSystemEntries(cartella); }
            catch (Exception ex) when (ErroreDiAccesso(ex)) { scansione.RegistraErrore(dir, cartella); continue; }
            foreach (string voce in enumerazione)
            {
                ct.ThrowIfCancellationRequested();
                bool collegamento;
                // Attributes are read before the directory test, so a link to a folder is excluded
                // rather than descended into.
                try { collegamento = (File.GetAttributes(voce) & FileAttributes.ReparsePoint) != 0; }
                catch (Exception ex) when (ErroreDiAccesso(ex))
                {
                    scansione.RegistraErrore(dir, voce);
                    continue;
                }
                if (collegamento) { scansione.RegistraCollegamento(dir, voce); continue; }
                if (Directory.Exists(voce)) { da.Push(voce); continue; }
                try { VerificaFile(workspace, area, voce); scansione.Percorsi.Add(voce); }
                catch (Exception ex) when (ErroreDiAccesso(ex)) { scansione.RegistraErrore(dir, voce); }
            }
        }
        // The ordinal sort on forward-slash relative paths puts "B.txt" before "a.txt" and gives
        // the same order on every platform and call.
        scansione.Percorsi.Sort((a, b) => StringComparer.Ordinal.Compare(Relativo(dir, a), Relativo(dir, b)));
        return scansione;
    }

    /// <summary>
    /// The relative path is resolved again under the area, and the file is then rejected if it is
    /// now a reparse point.
    /// </summary>
    public static void VerificaFile(ProjectWorkspace workspace, string area, string percorso)
    {
        string radice = workspace.ResolveInside(area, "");
        workspace.ResolveInside(area, Path.GetRelativePath(radice, percorso));
        if ((File.GetAttributes(percorso) & FileAttributes.ReparsePoint) != 0)
            throw new PolicyViolationException("Il file è diventato un collegamento durante la scansione.");
    }

    /// <summary>
    /// Only these exceptions become counted errors; any other exception, cancellation included,
    /// propagates to the caller.
    /// </summary>
    public static bool ErroreDiAccesso(Exception ex) =>
        ex is IOException or UnauthorizedAccessException or PolicyViolationException;

    public static string Relativo(string dir, string percorso) =>
        Path.GetRelativePath(dir, percorso).Replace('\\', '/');

    public void RegistraErrore(string dir, string percorso)
    {
        ErroriLettura++;
        AggiungiEsempio(dir, percorso, "non leggibile o non confinato");
    }

    private void RegistraCollegamento(string dir, string percorso)
    {
        CollegamentiEsclusi++;
        AggiungiEsempio(dir, percorso, "collegamento non attraversato");
    }

    private void AggiungiEsempio(string dir, string percorso, string motivo)
    {
        // The counters keep growing, but the examples stop at 20 to keep results small.
        if (EsempiEsclusioni.Count < 20)
            EsempiEsclusioni.Add(new { percorso = Relativo(dir, percorso), motivo });
    }

    public static string? Nota(bool presente, bool completa, int? prossimoOffset)
    {
        // When the scan is incomplete and no next offset exists, the null continuation adds
        // nothing to the concatenated message.
        string? continuazione = prossimoOffset is null
            ? null : $"Continua con offset {prossimoOffset}, mantenendo gli stessi filtri. Ogni pagina rilegge lo stato corrente.";
        if (!completa)
            return "Scansione incompleta: collegamenti esclusi o errori di lettura; totale non determinabile. Gli esempi di esclusione sono limitati a 20. " + continuazione;
        // For a complete scan the note is the continuation hint, null on the last page, or a
        // folder-missing message when the folder did not exist.
        return presente ? continuazione : "cartella non presente";
    }
}
