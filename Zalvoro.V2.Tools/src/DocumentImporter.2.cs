using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using Zalvoro.V2.Core;
using Zalvoro.V2.Documenti;

namespace Zalvoro.V2.Tools;

public sealed record ImportResult(
    PlantDocument Document,
    IReadOnlyList<(string Line, string Pattern)> InstructionAttempts,
    bool GiaPresente = false,
    bool OriginaleRicopiato = false);

/// <summary>
/// Reads a plant document and slices its text into small, citable chunks.
///
/// Deliberately simple: lines, fixed-size chunks. Formats with an extractor
/// in the documents project are read through it; plain text files are read
/// as they are.
/// </summary>
public sealed class DocumentImporter(IDocumentStore store, IClockSource clock)
{
    private readonly IDocumentStore _store = store;
    private readonly IClockSource _clock = clock;
    private readonly ConcurrentDictionary<string, object> _importazioni = new(StringComparer.Ordinal);

    public const long MaxBytes = 20 * 1024 * 1024;

    public const int LinesPerChunk = 60;

    public static readonly string[] TextExtensions =
    [
        ".txt", ".md", ".csv", ".json", ".xml", ".scl", ".st", ".awl", ".db", ".udt", ".log", ".ini", ".cfg", ".yaml", ".yml", ".sql", ".cs", ".ts", ".js", ".py"
    ];

    public ImportResult Import(
        Project project, string sourceFilePath, string revision,
        string? kindOverride = null, string? sourceRelativePath = null)
    {
        lock (this._importazioni.GetOrAdd(project.ProjectId, _ => new object()))
        {
            return this.ImportCore(project, sourceFilePath, revision,
                kindOverride, sourceRelativePath);
        }
    }

    private ImportResult ImportCore(Project project, string sourceFilePath, string revision,
                                    string? kindOverride, string? sourceRelativePath)
    {
        if (!File.Exists(sourceFilePath))
            throw new FileNotFoundException("File non trovato: " + sourceFilePath);

        string detected = sourceRelativePath is null
            ? Path.GetFileName(sourceFilePath)
            : PercorsoFonte(sourceRelativePath);
        if (!IsSupported(detected))
        {
            throw new NotSupportedException(
                $"Formato non supportato: '{Path.GetExtension(detected)}'. " +
                $"Supportati: {string.Join(" ", EstensioniSupportate)}.");
        }

        var info = new FileInfo(sourceFilePath);
        if (info.Length > MaxBytes)
            throw new InvalidOperationException($"File troppo grande: {info.Length} byte, limite {MaxBytes}.");

        string sha = Fingerprint.Sha256File(sourceFilePath);

        // Lo stesso contenuto viene riconosciuto per impronta anche sotto un
        // nome diverso; per una fonte conta anche il suo percorso relativo.
        string? relativo = sourceRelativePath is null ? null : detected;
        PlantDocument? existing = this._store.FindByHash(project.ProjectId, sha, relativo);
        if (existing is not null)
        {
            // Duplicato riconosciuto per impronta: se l'originale manca dal
            // workspace lo si ricopia; se c'è ma non corrisponde all'impronta
            // registrata, ci si ferma senza toccarlo.
            string corrente = Path.Combine(
                project.Workspace.RootPath,
                existing.RelativePath.Replace('/', Path.DirectorySeparatorChar));
            if (File.Exists(corrente))
            {
                if (Fingerprint.Sha256File(corrente) != existing.Sha256)
                {
                    throw new InvalidOperationException(
                        $"L'originale '{existing.RelativePath}' non corrisponde all'impronta " +
                        "registrata. Il file esistente è stato conservato: verifica la copia " +
                        "prima di reimportare.");
                }
                return new ImportResult(existing,
                    Array.Empty<(string, string)>(),
                    GiaPresente: true);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(corrente)!);
            string parziale = corrente + ".parziale-" + Guid.NewGuid().ToString("n")[..8];
            try
            {
                File.Copy(sourceFilePath, parziale, overwrite: true);
                File.Move(parziale, corrente, overwrite: false);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                Pulisci(parziale);
                throw new InvalidOperationException(
                    $"Il documento '{detected}' è registrato ma il suo originale manca, " +
                    $"e non sono riuscito a rimetterlo: {e.Message}", e);
            }
            return new ImportResult(existing,
                Array.Empty<(string, string)>(),
                GiaPresente: true, OriginaleRicopiato: true);
        }

        string text;
        string note = "";
        bool incerto = false;
        IEstrattoreTesto? estrattore = Estrattori.Per(detected);
        if (estrattore is not null)
        {
            try
            {
                var esito = estrattore.Estrai(sourceFilePath);
                text = esito.Testo;
                note = esito.Note;
                incerto = esito.Incerto;
            }
            catch (Exception e)
            {
                throw new InvalidOperationException(
                    $"Non sono riuscito a leggere '{detected}': {e.GetBaseException().Message}. " +
                    "Il file potrebbe essere protetto da password o danneggiato.", e);
            }
        }
        else
        {
            text = File.ReadAllText(sourceFilePath);
        }

        // Screening for instruction-looking text. No fixed list can stop an
        // attacker, so this does not flag files as malicious: it marks them
        // so the UI can tell the user that the content tried to speak to the
        // agent and that the agent will still treat it as data.
        IReadOnlyList<(string Line, string Pattern)> attempts = UntrustedContent.DetectInstructionAttempts(text);

        string id = Guid.NewGuid().ToString("n");
        string[] lines = text.Split(["\r\n", "\n", "\r"], StringSplitOptions.None);
        var chunks = new List<DocumentChunk>();
        for (int start = 0; start < lines.Length; start += LinesPerChunk)
        {
            string[] slice = lines.Skip(start).Take(LinesPerChunk).ToArray();
            if (slice.All(string.IsNullOrWhiteSpace)) continue;

            chunks.Add(new DocumentChunk(
                ChunkId: Guid.NewGuid().ToString("n"),
                DocumentId: id,
                ProjectId: project.ProjectId,
                Index: chunks.Count,
                StartLine: start + 1,
                EndLine: start + slice.Length,
                Text: string.Join("\n", slice)));
        }

        string justKind = kindOverride ?? Path.GetExtension(detected).ToLowerInvariant() switch
        {
            ".scl" or ".awl" or ".udt" or ".xml" or ".st" or ".db" => "sorgente",
            ".csv" or ".yml" or ".json" or ".yaml" or ".xlsx" or ".xlsm" => "dati",
            _ => "documento"
        };

        // Il workspace può non esistere ancora: va inizializzato prima di
        // copiarvi l'originale.
        project.Workspace.EnsureCreated();

        // Se la destinazione è occupata da una cartella o da un file con
        // contenuto diverso, il nome della copia riceve l'impronta e, se
        // serve, un contatore; il nome del documento resta quello rilevato.
        string relativoCopia = detected;
        string destinazione = project.Workspace.ResolveInside("originali", relativoCopia);
        if (Directory.Exists(destinazione)
            || (File.Exists(destinazione) && Fingerprint.Sha256File(destinazione) != sha))
        {
            // Per le fonti l'impronta intera; per i file importati a mano
            // bastano i primi otto caratteri.
            string identificativo = sourceRelativePath is null
                ? sha[..8]
                : sha;
            int tentativo = 0;
            do
            {
                string marcatura = tentativo == 0 ? "" : $"_{tentativo}";
                relativoCopia = Path.Combine(
                    Path.GetDirectoryName(detected) ?? "",
                    Path.GetFileNameWithoutExtension(detected) + "_" + identificativo + marcatura +
                    Path.GetExtension(detected)).Replace('\\', '/');
                destinazione = project.Workspace.ResolveInside("originali", relativoCopia);
                tentativo++;
            } while (Directory.Exists(destinazione)
                    || (File.Exists(destinazione)
                        && Fingerprint.Sha256File(destinazione) != sha));
        }

        var doc = new PlantDocument(
            DocumentId: id,
            ProjectId: project.ProjectId,
            FileName: detected,
            RelativePath: "originali/" + relativoCopia,
            Kind: justKind,
            Sha256: sha,
            SizeBytes: info.Length,
            Revision: revision,
            ImportedAt: _clock.Now,
            ChunkCount: chunks.Count,
            ContainsInstructionAttempts: attempts.Count > 0,
            Notes: string.Join(" ", new[]
            {
                note,
                incerto
                    ? "Il testo estratto NON rappresenta il documento: non e' leggibile " +
                      "dall'agente in questa versione."
                    : "",
                attempts.Count == 0
                    ? "Nessun tentativo di istruzione rilevato."
                    : $"Il documento contiene {attempts.Count} passaggi che tentano di impartire " +
                      "istruzioni all'agente. Trattato come dato."
            }.Where(x => x.Length > 0)),
            SourceFolderId: sourceRelativePath is null ? null : detected);

        // Originale prima di registrare: se la copia fallisce il documento
        // non va in indice senza la propria copia.
        //
        // Si copia su un file parziale e lo si sposta sulla destinazione solo
        // dopo la registrazione; un parziale interrotto viene rimosso.
        Directory.CreateDirectory(Path.GetDirectoryName(destinazione)!);
        string origineParziale = destinazione + ".parziale-" + Guid.NewGuid().ToString("n")[..8];
        try
        {
            File.Copy(sourceFilePath, origineParziale, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Pulisci(origineParziale);
            throw new InvalidOperationException(
                $"Non sono riuscito a copiare l'originale in originali/: {e.Message}. " +
                "Il documento non è stato registrato.", e);
        }

        bool registrato = false;
        try
        {
            doc = this._store.Add(doc, chunks);
            registrato = true;
            if (File.Exists(destinazione)
                && Fingerprint.Sha256File(destinazione) == sha)
            {
                Pulisci(origineParziale);
            }
            else
            {
                File.Move(origineParziale, destinazione, overwrite: false);
            }
        }
        catch
        {
            Pulisci(origineParziale);
            if (registrato)
            {
                // Il documento è in archivio ma la copia non è al suo posto:
                // un nuovo import lo ritrova per impronta e ricopia l'originale.
                throw new InvalidOperationException(
                    $"Il documento '{detected}' è stato registrato ma l'originale non è stato " +
                    "messo al suo posto. Reimportalo: verrà ricopiato invece di essere respinto " +
                    "come duplicato.");
            }
            throw;
        }

        return new ImportResult(doc, attempts);
    }

    private static void Pulisci(string percorso)
    {
        try
        {
            if (File.Exists(percorso))
                File.Delete(percorso);
        }
        catch
        {
            // Un file parziale lasciato indietro è rumore, non un errore.
        }
    }

    /// <summary>
    /// Estensioni testuali piane più i formati che hanno un estrattore nel
    /// progetto documenti.
    /// </summary>
    public static bool IsSupported(string fileName) =>
        TextExtensions.Contains(Path.GetExtension(fileName).ToLowerInvariant())
        || Estrattori.Per(fileName) is not null;

    public static IEnumerable<string> EstensioniSupportate =>
        TextExtensions.Concat(Estrattori.EstensioniSupportate).Distinct().Order();

    /// <summary>
    /// Normalizza il percorso relativo di una fonte e rifiuta percorsi
    /// assoluti o con segmenti vuoti, . o .. .
    /// </summary>
    private static string PercorsoFonte(string relativo)
    {
        string normalizzato = relativo.Replace('\\', '/');
        if (string.IsNullOrWhiteSpace(normalizzato)
            || Path.IsPathRooted(normalizzato)
            || normalizzato.Split('/').Any(p => p is "" or "." or ".."))
        {
            throw new ArgumentException(
                "La fonte deve avere un percorso relativo alla cartella dichiarata, " +
                "senza segmenti vuoti, . o .. .", nameof(relativo));
        }
        return normalizzato;
    }
}
