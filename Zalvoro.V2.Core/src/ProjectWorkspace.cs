/*
 * Confines file access to a project folder with four fixed areas, mapping an area name plus a
 * relative path to an absolute path or throwing PolicyViolationException. ResolveInside first
 * checks the lexical full path against the area root with EnsureUnder. It then has RealPath walk
 * both paths segment by segment, following links and junctions, and repeats the check on the real
 * forms. Only segments at or below the area root are strict, rejecting links there that cannot be
 * resolved or verified. EnsureCreated is separate and only creates the folders.
 */
namespace Zalvoro.V2.Core;

/// <summary>
/// Lo spazio cartella di un progetto. Le attivita di un agente lavorano solo
/// qui dentro: un percorso esterno non e ammissibile per contratto.
/// Struttura canonica: <i>originali</i>, <i>lavoro</i>, <i>artefatti</i>, <i>prove</i>.
/// </summary>
public sealed record ProjectWorkspace(string ProjectId, string RootPath)
{
    /// <summary>
    /// Each area is RootPath plus a fixed folder name, recomputed on every access, and these are
    /// the only roots ResolveInside accepts.
    /// </summary>
    public string OriginalsPath => Path.Combine(RootPath, "originali");
    public string WorkPath => Path.Combine(RootPath, "lavoro");
    public string ArtifactsPath => Path.Combine(RootPath, "artefatti");
    public string EvidencePath => Path.Combine(RootPath, "prove");

    /// <summary>Crea le quattro aree se non esistono. Fallisce se il percorso gia esiste come file.</summary>
    public void EnsureCreated()
    {
        // CreateDirectory also creates missing parents and does nothing when a folder already
        // exists, so repeated calls are harmless.
        Directory.CreateDirectory(RootPath);
        Directory.CreateDirectory(OriginalsPath);
        Directory.CreateDirectory(WorkPath);
        Directory.CreateDirectory(ArtifactsPath);
        Directory.CreateDirectory(EvidencePath);
    }

    /// <summary>
    /// Risolve un percorso relativo all'interno dello spazio del progetto.
    /// Rifiuta un tentativo di uscire con <c>..</c>, percorsi assoluti o collegamenti.
    /// </summary>
    public string ResolveInside(string area, string relativePath)
    {
        // The area must match one of the four names exactly, with case counting; anything else is
        // rejected before any path work.
        var root = area switch
        {
            "originali" => OriginalsPath,
            "lavoro" => WorkPath,
            "artefatti" => ArtifactsPath,
            "prove" => EvidencePath,
            _ => throw new PolicyViolationException($"Area di progetto sconosciuta: '{area}'. Ammesse: originali, lavoro, artefatti, prove.")
        };

        // A rooted path would make Path.Combine discard the area root, so it is rejected up front.
        if (Path.IsPathRooted(relativePath))
        {
            throw new PolicyViolationException($"Percorso assoluto non ammesso: '{relativePath}'. Usare un percorso relativo all'area '{area}'.");
        }

        // GetFullPath collapses "..": in area "lavoro", "a/../b.txt" becomes RootPath/lavoro/b.txt
        // and passes, while "../prove/x" becomes RootPath/prove/x and fails EnsureUnder.
        var absolute = Path.GetFullPath(Path.Combine(root, relativePath));
        var rootFull = Path.GetFullPath(root);
        EnsureUnder(rootFull, absolute, relativePath);

        // Forma reale delle due estremita: cosi anche un accesso attraverso un link
        // o una giunzione intermedi viene catturato prima di toccare qualunque file.
        var rootReal = RealPath(rootFull) ?? rootFull;
        // Only the candidate is walked with the area root as its strict boundary; the root's own
        // real form falls back to rootFull. A null result leaves only the lexical check.
        var absoluteReal = RealPath(absolute, relativePath, rootFull);
        if (absoluteReal is not null)
        {
            EnsureUnder(rootReal, absoluteReal, relativePath);
        }
        // The lexical path is returned, not the real one, once both checks have passed.
        return absolute;
    }

    /// <summary>
    /// Accepts the candidate if it equals root or lies under it; otherwise throws, naming the
    /// caller's original path.
    /// </summary>
    private static void EnsureUnder(string root, string candidate, string original)
    {
        // Confronto case-insensitive.
        if (candidate.Equals(root, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        // Appending the separator stops a sibling with a shared prefix from passing, so root
        // "p/lavoro" does not accept "p/lavoro2/x".
        if (candidate.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        throw new PolicyViolationException($"Percorso fuori dallo spazio del progetto: '{original}' risolve in '{candidate}', fuori da '{root}'.");
    }

    /// <summary>
    /// La forma reale di un percorso, seguendo anche i link e le giunzioni
    /// intermedi. Cosi un collegamento interno al progetto e riconosciuto come
    /// tale, mentre uno che esce viene rifiutato. Dove un'estremita non puo
    /// essere verificata la decide il confine del progetto, che vale piu di un
    /// controllo aggirabile: cio che e fuori da esso si rifiuta, il resto si usa.
    /// </summary>
    /// <param name="path">Il percorso di cui si vuole la forma reale.</param>
    /// <param name="originalForPolicy">Il percorso come lo ha dato il chiamante, per il messaggio; <c>null</c> per la radice.</param>
    private static string? RealPath(string path, string? originalForPolicy = null, string? mustEnforceFrom = null)
    {
        string full;
        try
        {
            full = Path.GetFullPath(path);
        }
        catch (ArgumentException) { return null; }

        // Without a path root there is nothing to walk from, so null is returned and the caller
        // skips the real-path check.
        var root = Path.GetPathRoot(full);
        if (string.IsNullOrEmpty(root)) { return null; }

        // For a Windows path such as "C:\p\lavoro\a", root is "C:\" and the segments are p, lavoro
        // and a.
        var segments = full[root.Length..]
            .Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);

        // Cammina un livello alla volta. Su un componente che sta sotto il confine
        // del progetto (radice compresa) un collegamento che non si puo risolvere
        // o verificare si rifiuta; altrove si prosegue.
        var resolved = root;
        // probe keeps the caller's lexical position, while resolved jumps to each link target;
        // later segments are appended to that target.
        var probe = root;
        foreach (var segment in segments)
        {
            probe = Path.Combine(probe, segment);
            resolved = Path.Combine(resolved, segment);

            // The strict rule applies only while the lexical probe is at or below mustEnforceFrom.
            // With no boundary given, as for the root, it never applies.
            var mustEnforceHere = mustEnforceFrom is not null
                && (probe.Equals(mustEnforceFrom, StringComparison.OrdinalIgnoreCase)
                    || probe.StartsWith(mustEnforceFrom + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));

            try
            {
                // A segment that exists neither as folder nor as file has nothing to follow and is
                // appended unchanged, so paths still to be created pass through.
                var info = Directory.Exists(resolved)
                    ? (FileSystemInfo?)new DirectoryInfo(resolved)
                    : File.Exists(resolved) ? new FileInfo(resolved) : null;
                if (info is null) { continue; }
                var attrs = info.Attributes;
                // An attributes value of -1 carries no usable flags, so the segment is treated as
                // a plain entry.
                if (attrs == (FileAttributes)(-1)) { continue; }
                if ((attrs & FileAttributes.ReparsePoint) == 0) { continue; }
                // returnFinalTarget follows a chain of links to its end, so one step here replaces
                // any number of hops.
                var target = info.ResolveLinkTarget(returnFinalTarget: true);
                if (target is null)
                {
                    // An unresolvable link is rejected only inside the boundary and only when a
                    // caller path was given; otherwise the segment stays as is.
                    if (mustEnforceHere && originalForPolicy is not null)
                    {
                        throw new PolicyViolationException(
                            $"Collegamento o giunzione non risolvibile fuori dallo spazio del progetto: '{originalForPolicy}'.");
                    }
                    continue;
                }
                resolved = Path.GetFullPath(target.FullName);
            }
            catch (PolicyViolationException) { throw; }
            catch (IOException ex)
            {
                // Outside the boundary the error is swallowed and the walk continues with resolved
                // unchanged.
                if (mustEnforceHere && originalForPolicy is not null)
                    throw new PolicyViolationException($"Impossibile verificare il collegamento '{originalForPolicy}' fuori dallo spazio del progetto: {ex.Message}");
            }
            catch (UnauthorizedAccessException ex)
            {
                if (mustEnforceHere && originalForPolicy is not null)
                    throw new PolicyViolationException($"Impossibile verificare il collegamento '{originalForPolicy}' fuori dallo spazio del progetto: {ex.Message}");
            }
            catch (ArgumentException ex)
            {
                if (mustEnforceHere && originalForPolicy is not null)
                    throw new PolicyViolationException($"Impossibile verificare il collegamento '{originalForPolicy}' fuori dallo spazio del progetto: {ex.Message}");
            }
        }
        // The result joins every followed link target with the remaining segments, ready for
        // EnsureUnder against the real root.
        return resolved;
    }
}
