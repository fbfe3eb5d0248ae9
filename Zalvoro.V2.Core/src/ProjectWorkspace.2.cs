namespace Zalvoro.V2.Core;

/// <summary>
/// I quattro spazi del progetto. Separazione netta: originali, lavoro, artefatti, prove.
/// </summary>
public sealed record ProjectWorkspace(string ProjectId, string RootPath)
{
    public string OriginalsPath => Path.Combine(RootPath, "originali");
    public string WorkPath => Path.Combine(RootPath, "lavoro");
    public string ArtifactsPath => Path.Combine(RootPath, "artefatti");
    public string EvidencePath => Path.Combine(RootPath, "prove");

    public void EnsureCreated()
    {
        Directory.CreateDirectory(RootPath);
        Directory.CreateDirectory(OriginalsPath);
        Directory.CreateDirectory(WorkPath);
        Directory.CreateDirectory(ArtifactsPath);
        Directory.CreateDirectory(EvidencePath);
    }

    /// <summary>
    /// Risolve un percorso relativo dentro uno spazio e ne garantisce il confinamento.
    /// Esegue DUE controlli: quello lessicale (legge solo la stringa) e quello *reale* — dopo
    /// aver risolto le giunzioni (junction/symlink) di tutti i componenti esistenti — che impedisce
    /// l'escape via link simbolico. Il check reale sorveglia il percorso così com'è in questo momento:
    /// una giunzione cambiata *tra* il check e la scrittura non viene rilevata.
    /// </summary>
    public string ResolveInside(string area, string relativePath)
    {
        var root = area switch
        {
            "originali" => OriginalsPath,
            "lavoro" => WorkPath,
            "artefatti" => ArtifactsPath,
            "prove" => EvidencePath,
            _ => throw new PolicyViolationException(
                $"Area di progetto sconosciuta: '{area}'. Ammesse: originali, lavoro, artefatti, prove.")
        };

        if (Path.IsPathRooted(relativePath))
            throw new PolicyViolationException(
                $"Percorso assoluto non ammesso: '{relativePath}'. Usare un percorso relativo all'area '{area}'.");
        var candidate = Path.GetFullPath(Path.Combine(root, relativePath));
        var rootFull = Path.GetFullPath(root);

        // Controllo 1 — lessicale: "media/../../x" risolve fuori dalla radice.
        EnsureUnder(rootFull, candidate, relativePath);

        // Controllo 2 — anti link-simbolico: se nel percorso esistente compare una giunzione
        // (junction, symlink), risolviamo il target reale e verifichiamo che resti lì dentro.
        var realCandidate = RealPath(candidate);
        if (realCandidate is not null)
            EnsureUnder(RealPath(rootFull) ?? rootFull, realCandidate, relativePath);

        return candidate;
    }

    /// <summary>
    /// Verifica il prefisso di percorso a confine di separatore ("/a/bc" non è "dentro" "/a/b").
    /// </summary>
    private static void EnsureUnder(string root, string candidate, string original)
    {
        if (candidate.Equals(root, StringComparison.OrdinalIgnoreCase)) return;
        if (candidate.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return;
        throw new PolicyViolationException(
            $"Percorso fuori dallo spazio del progetto: '{original}' risolve in '{candidate}', fuori da '{root}'.");
    }

    /// <summary>
    /// Risolve ogni componente esistente del percorso seguendo eventuali link simbolici (reparse point).
    /// Per i componenti inesistenti lascia il nome così com'è.
    /// </summary>
    private static string? RealPath(string path)
    {
        try
        {
            var full = Path.GetFullPath(path);
            var root = Path.GetPathRoot(full);
            if (string.IsNullOrEmpty(root)) return null;
            var components = full[root.Length..].Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
            var current = root;
            foreach (var c in components)
            {
                // .ResolveLinkTarget(true) restituisce il target *reale finale* (segue l'intera catena).
                current = Path.Combine(current, c);
                FileSystemInfo? info = Directory.Exists(current) ? new DirectoryInfo(current) : File.Exists(current) ? new FileInfo(current) : null;
                var target = info?.ResolveLinkTarget(returnFinalTarget: true);
                if (target is not null) current = Path.GetFullPath(target.FullName);
            }
            return current;
        }
        catch (IOException) { return null; }                     // illeggibile: trattalo come assente.
        catch (UnauthorizedAccessException) { return null; }
        catch (ArgumentException) { return null; }                // percorso malformato (NUL, troppo lungo).
    }
}
