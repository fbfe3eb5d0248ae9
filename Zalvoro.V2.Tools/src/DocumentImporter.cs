/*
 * Turns one external file into a registered project document. It rejects network paths, symbolic
 * links, unsupported extensions and files over the size limit, then fingerprints the content. A
 * file already registered returns the existing document, and its original is copied back into the
 * archive if it is missing. Otherwise the text is extracted, split into 60-line chunks tagged with
 * page and sheet, given a free archive name under originali/ and registered. Imports for the same
 * project run one at a time under a per-project lock, and the original is copied to a temporary
 * sibling file that is moved into place only after the store accepts the document.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using Zalvoro.V2.Core;
using Zalvoro.V2.Documenti;

namespace Zalvoro.V2.Tools
{
    /// <summary>Esito di un'importazione: il documento, i passaggi che tentano di impartire istruzioni,
    /// se era già presente e se l'originale mancante è stato ricopiato.</summary>
    public sealed record ImportResult(
        PlantDocument Document,
        IReadOnlyList<(string Line, string Pattern)> InstructionAttempts,
        bool GiaPresente = false,
        bool OriginaleRicopiato = false);

    /// <summary>
    /// Unico punto che trasforma un file esterno in un documento del progetto: copia l'originale in originali/,
    /// lo spezza in frammenti ricercabili, ne calcola l'impronta e lo registra.
    /// </summary>
    public sealed class DocumentImporter
    {
        // Un oggetto di blocco per progetto: le importazioni sullo stesso progetto si serializzano.
        private readonly ConcurrentDictionary<string, object> _importazioni =
            new ConcurrentDictionary<string, object>(StringComparer.Ordinal);

        /// <summary>
        /// 20 MiB, i.e. 20,971,520 bytes; compared against the source file's length before any
        /// hashing or copying.
        /// </summary>
        public const long MaxBytes = 20L * 1024 * 1024;
        public const int LinesPerChunk = 60;

        /// <summary>Le estensioni lette come testo grezzo. Il resto passa per un estrattore.</summary>
        public static readonly string[] TextExtensions =
        {
            ".txt", ".md", ".csv", ".json", ".xml", ".scl", ".st", ".awl", ".db", ".udt", ".l5x", ".xst", ".xsy", ".export", ".pou", ".tcpou", ".tcdut", ".tcgvl", ".aml", ".gsd", ".gsdml",
            ".sdf", ".log", ".ini", ".cfg", ".yaml", ".yml", ".sql", ".cs", ".ts", ".js", ".py"
        };

        private IDocumentStore _store;
        private IClockSource _clock;

        public DocumentImporter(IDocumentStore store, IClockSource clock)
        {
            _store = store;
            _clock = clock;
        }

        /// <summary>
        /// Rimozione best-effort di un file temporaneo rimasto dopo un fallimento.
        /// </summary>
        private static void Pulisci(string percorso)
        {
            // Any exception from the check or the delete is swallowed, so cleanup never replaces
            // the error that led here.
            try { if (File.Exists(percorso)) File.Delete(percorso); } catch { }
        }

        public static bool IsSupported(string fileName)
        {
            // The comparison ignores case: "MANUALE.SCL" matches ".scl". A name with no extension
            // gives an empty string, which is accepted only if an extractor claims the name.
            var estensione = Path.GetExtension(fileName).ToLowerInvariant();
            return TextExtensions.Contains(estensione) || Estrattori.Per(fileName) != null;
        }

        /// <summary>Tutte le estensioni accettate, per il messaggio di errore e per l'interfaccia.</summary>
        public static IEnumerable<string> EstensioniSupportate =>
            TextExtensions.Concat(Estrattori.EstensioniSupportate).Distinct().OrderBy(s => s);

        /// <param name="sourceRelativePath">
        /// Percorso della fonte dentro la sua cartella: è il nome del documento, così
        /// revisioni/3/scl/FunzioneDiBlocco.scl non è più confondibile con un omonimo. Null per chi non lavora
        /// per cartelle.
        /// </param>
        public ImportResult Import(Project project, string sourceFilePath, string revision,
                                    string kindOverride = null, string sourceRelativePath = null)
        {
            // Serializza per progetto: nome d'archivio, indice dei frammenti e riconoscimento dei duplicati
            // dipendono dallo stato corrente del progetto.
            lock (_importazioni.GetOrAdd(project.ProjectId, _ => new object()))
                return ImportCore(project, sourceFilePath, revision, kindOverride, sourceRelativePath);
        }

        /// <summary>
        /// Runs only inside the per-project lock taken by Import. Every rejection happens before
        /// anything is written; the first write is either the recopy of a missing original or the
        /// temporary copy made just before registration.
        /// </summary>
        private ImportResult ImportCore(Project project, string sourceFilePath, string revision,
                                         string kindOverride, string sourceRelativePath)
        {
            // I percorsi di rete UNC sono respinti.
            var sorgente = (sourceFilePath ?? "").Trim();
            // Checked on the trimmed text so leading spaces do not hide the double separator; both
            // slash styles are refused.
            if (sorgente.StartsWith(@"\\", StringComparison.Ordinal) ||
                sorgente.StartsWith("//", StringComparison.Ordinal))
                throw new InvalidOperationException("I percorsi di rete UNC non sono ammessi: copia prima il file su un disco locale.");

            if (!File.Exists(sourceFilePath))
                throw new FileNotFoundException("File non trovato: " + sourceFilePath);

            // Se viene da una cartella, il NOME è il percorso relativo: due file omonimi in cartelle diverse
            // restano due documenti distinti.
            var nomeFile = sourceRelativePath == null
                ? Path.GetFileName(sourceFilePath)
                : PercorsoFonte(sourceRelativePath);

            // The check runs on the document name, so for folder imports the extension comes from
            // the relative path, not from the file on disk.
            if (!IsSupported(nomeFile))
                throw new NotSupportedException($"Formato non supportato: '{Path.GetExtension(nomeFile)}'. " +
                    $"Supportati: {string.Join(" ", EstensioniSupportate)}.");

            var info = new FileInfo(sourceFilePath);
            if (info.LinkTarget != null)
                throw new InvalidOperationException("I collegamenti simbolici non sono ammessi: importa il file reale.");
            if (info.Length > MaxBytes)
                throw new InvalidOperationException($"File troppo grande: {info.Length} byte, limite {MaxBytes}.");

            // The hash is computed once and reused for the duplicate lookup, the archive-name
            // collision checks and the registered document.
            var sha = Fingerprint.Sha256File(sourceFilePath);
            // Only folder imports pass a name to the lookup, so their duplicate check also
            // involves the relative path; single-file imports pass null.
            var portataNome = sourceRelativePath == null ? null : nomeFile;
            var esistente = _store.FindByHash(project.ProjectId, sha, portataNome);
            if (esistente is not null)
            {
                // Documento già registrato: se il suo originale manca nell'archivio lo si ricopia.
                var daScrivere = Path.Combine(project.Workspace.RootPath, esistente.RelativePath.Replace('/', Path.DirectorySeparatorChar));
                // An intact original ends the import as AlreadyPresent. An original whose hash
                // differs from the registered one is left untouched, and the import fails instead
                // of overwriting it.
                if (File.Exists(daScrivere))
                {
                    if (Fingerprint.Sha256File(daScrivere) != esistente.Sha256)
                        throw new InvalidOperationException($"L'originale '{esistente.RelativePath}' non corrisponde all'impronta registrata. Il file esistente è stato conservato: verifica la copia prima di reimportare.");
                    return new ImportResult(esistente, Array.Empty<(string Text, string Reason)>(), GiaPresente: true);
                }
                Directory.CreateDirectory(Path.GetDirectoryName(daScrivere)!);
                // The temporary name sits in the same folder with 8 hex characters of a new GUID.
                // The move refuses to overwrite, so a file that appears at the target meanwhile
                // makes it fail, and the temporary copy is then removed.
                var deposito = daScrivere + ".parziale-" + Guid.NewGuid().ToString("n").Substring(0, 8);
                try
                {
                    File.Copy(sourceFilePath, deposito, overwrite: true);
                    File.Move(deposito, daScrivere, overwrite: false);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    Pulisci(deposito);
                    throw new InvalidOperationException($"Il documento '{nomeFile}' è registrato ma il suo originale manca, e non sono riuscito a rimetterlo: {ex.Message}", ex);
                }
                return new ImportResult(esistente, Array.Empty<(string Text, string Reason)>(), GiaPresente: true, OriginaleRicopiato: true);
            }

            string testo;
            var inferito = "";
            var incerto = false;
            var segnalaIncerto = false;
            var estrattore = Estrattori.Per(nomeFile);
            if (estrattore != null)
            {
                // Page and sheet markers are read only from extractor output; a plain text file
                // containing marker-like lines gets no page or sheet coordinates.
                segnalaIncerto = true;
                try
                {
                    var esito = estrattore.Estrai(sourceFilePath);
                    testo = esito.Testo;
                    inferito = esito.Note;
                    incerto = esito.Incerto;
                }
                catch (Exception ex)
                {
                    // Any extractor failure, whatever its type, becomes an
                    // InvalidOperationException carrying the innermost message; nothing has been
                    // written at this point.
                    throw new InvalidOperationException($"Non sono riuscito a leggere '{nomeFile}': {ex.GetBaseException().Message}. " +
                        "Il file potrebbe essere protetto da password o danneggiato.", ex);
                }
            }
            else
            {
                testo = CodificaTesto.LeggiTutto(sourceFilePath);
            }

            // Detection scans the whole text before chunking. The count sets the document's flag
            // and its note, and the attempts are returned to the caller.
            var tentativi = Zalvoro.V2.Core.UntrustedContent.DetectInstructionAttempts(testo);
            var importedDocumentId = Guid.NewGuid().ToString("n");

            // "\r\n" is listed first so a Windows line break counts as one separator, not two. An
            // empty text gives a single empty line, which is skipped below, leaving zero chunks.
            var righe = testo.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None);

            var chunks = new List<DocumentChunk>();
            // Ogni frammento porta, oltre alle righe, la pagina e il foglio in cui si trova il suo inizio.
            int? paginaCorrente = null;
            string fcCorrente = null;
            // A chunk starting at index i begins at line i+1. Line numbers keep counting across
            // skipped chunks, so they always match the extracted text.
            for (int i = 0; i < righe.Length; i += LinesPerChunk)
            {
                var pezzoDiRighe = righe.Skip(i).Take(LinesPerChunk).ToArray();
                var paginaEreditata = paginaCorrente;
                var fcEreditato = fcCorrente;
                if (segnalaIncerto)
                    foreach (var riga in pezzoDiRighe)
                    {
                        // A page line is not tested as a sheet line, and a sheet marker leaves the
                        // current page unchanged.
                        if (TryLeggiPagina(riga, out var p)) { paginaCorrente = p; paginaEreditata ??= p; continue; }
                        if (TryLeggiFoglio(riga, out var fc)) { fcCorrente = fc; fcEreditato ??= fc; }
                    }
                    // This runs for every source, not only extractor output: chunks made only of
                    // blank lines are dropped. The index taken from chunks.Count stays contiguous,
                    // while the line ranges then have gaps.
                    if (pezzoDiRighe.All(string.IsNullOrWhiteSpace)) continue;
                chunks.Add(new DocumentChunk(
                    Guid.NewGuid().ToString("n"), importedDocumentId, project.ProjectId,
                    chunks.Count,
                    StartLine: i + 1,
                    EndLine: i + pezzoDiRighe.Length,
                    Text: string.Join("\n", pezzoDiRighe),
                    Page: segnalaIncerto ? paginaEreditata : null,
                    Sheet: segnalaIncerto ? fcEreditato : null));
            }

            // An explicit kind wins. Otherwise common PLC source extensions map to "sorgente",
            // tabular and structured data to "dati", and every other extension, such as ".l5x" or
            // ".md", to "documento".
            var tipo = kindOverride ?? Path.GetExtension(nomeFile).ToLowerInvariant() switch
            {
                ".scl" or ".awl" or ".udt" or ".xml" or ".st" or ".db" => "sorgente",
                ".csv" or ".yml" or ".json" or ".yaml" or ".xlsx" or ".xlsm" => "dati",
                _ => "documento"
            };

            project.Workspace.EnsureCreated();
            var relativeArchivePath = nomeFile;

            // The archive name starts as the document name itself, keeping any subfolders of a
            // folder import.
            var archivePath = project.Workspace.ResolveInside("originali", relativeArchivePath);
            // Un nome già occupato da un contenuto diverso riceve come suffisso l'impronta, e poi un numero
            // finché non se ne trova uno libero.
            if (Directory.Exists(archivePath) ||
                (File.Exists(archivePath) && Fingerprint.Sha256File(archivePath) != sha))
            {
                // Folder imports get the full hash as suffix, single files only its first 8
                // characters. Example: if manuale.txt holds other content and the hash starts with
                // a1b2c3d4, a single-file import tries manuale_a1b2c3d4.txt, then
                // manuale_a1b2c3d4_1.txt, _2 and so on. A candidate holding identical content ends
                // the loop and is reused.
                var suffissoId = portataNome == null ? sha.Substring(0, 8) : sha;
                var tentativo = 0;
                do {
                    var suffisso = tentativo == 0 ? "" : $"_{tentativo}";
                    var nomeEsteso = $"{Path.GetFileNameWithoutExtension(nomeFile)}_{suffissoId}{suffisso}{Path.GetExtension(nomeFile)}";
                    // The subfolder is kept and separators become '/', the form stored in the
                    // document's relative path.
                    relativeArchivePath = Path.Combine(Path.GetDirectoryName(nomeFile) ?? "", nomeEsteso).Replace('\\', '/');
                    archivePath = project.Workspace.ResolveInside("originali", relativeArchivePath);
                    tentativo++;
                } while (Directory.Exists(archivePath) || (File.Exists(archivePath) && Fingerprint.Sha256File(archivePath) != sha));
            }

            // The note joins only the non-empty parts with spaces; the instruction-attempt
            // sentence is always present in one of its two forms.
            var document = new PlantDocument(
                importedDocumentId, project.ProjectId, nomeFile, $"originali/{relativeArchivePath}", tipo,
                sha, info.Length, revision, _clock.Now, chunks.Count, tentativi.Count > 0,
                string.Join(" ", new[]
                {
                    inferito,
                    incerto ? "Il testo estratto NON rappresenta il documento: non e' leggibile dall'agente in questa versione." : "",
                    tentativi.Count > 0 ? $"Il documento contiene {tentativi.Count} passaggi che tentano di impartire istruzioni all'agente. Trattato come dato." : "Nessun tentativo di istruzione rilevato."
                }.Where(x => x.Length > 0))
            , SourcePath: portataNome);

            Directory.CreateDirectory(Path.GetDirectoryName(archivePath)!);
            // La copia passa per un file temporaneo nella stessa cartella e si sposta al suo posto solo dopo la
            // registrazione.
            var depositoOriginale = archivePath + ".parziale-" + Guid.NewGuid().ToString("n").Substring(0, 8);
            try
            {
                // The copy happens before registration, so a failed copy leaves the store
                // untouched; only the temporary file can be overwritten.
                File.Copy(sourceFilePath, depositoOriginale, overwrite: true);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Pulisci(depositoOriginale);
                throw new InvalidOperationException($"Non sono riuscito a copiare l'originale in originali/: {ex.Message}. Il documento non è stato registrato.", ex);
            }
            var inserito = false;
            try
            {
                // The document returned by the store replaces the local one and is what the caller
                // receives.
                document = _store.Add(document, chunks);
                inserito = true;
                // When the naming loop settled on a file that already holds identical content, the
                // temporary copy is discarded instead of moved.
                if (File.Exists(archivePath) && Fingerprint.Sha256File(archivePath) == sha)
                    Pulisci(depositoOriginale);
                else
                    File.Move(depositoOriginale, archivePath, overwrite: false);
            }
            catch (Exception)
            {
                Pulisci(depositoOriginale);
                // After registration the document exists without its original; a new import finds
                // it by hash and takes the recopy path above.
                if (inserito)
                {
                    throw new InvalidOperationException($"Il documento '{nomeFile}' è stato registrato ma l'originale non è stato messo al suo posto. Reimportalo: verrà ricopiato invece di essere respinto come duplicato.");
                }
                // A failure before registration propagates unchanged, with the temporary copy
                // removed and nothing registered.
                throw;
            }

            return new ImportResult(document, tentativi);
        }

        /// <summary>
        /// Percorso relativo della fonte, preso da un chiamante non fidato: deve restare relativo e senza
        /// segmenti vuoti, . o ..
        /// </summary>
        private static string PercorsoFonte(string relativo)
        {
            var p = relativo.Replace('\\', '/');
            // Backslashes become '/' before the checks, so "a\..\b" is rejected like "a/../b". A
            // leading, trailing or doubled slash produces an empty segment and is rejected too.
            if (string.IsNullOrWhiteSpace(p) || Path.IsPathRooted(p) || p.Split('/').Any(s => s is "" or "." or ".."))
                throw new ArgumentException("La fonte deve avere un percorso relativo alla cartella dichiarata, senza segmenti vuoti, . o .. .", nameof(relativo));
            return p;
        }

        private static bool TryLeggiPagina(string riga, out int pagina)
        {
            pagina = 0;
            // Lines shorter than both delimiters together, 15 characters, are rejected first,
            // which keeps the span length below non-negative.
            if (riga.Length < "--- pagina ".Length + " ---".Length)
                return false;
            if (!riga.StartsWith("--- pagina ", StringComparison.Ordinal) || !riga.EndsWith(" ---", StringComparison.Ordinal))
                return false;
            // NumberStyles.None refuses signs, spaces and separators, and zero is rejected: "---
            // pagina 12 ---" gives 12, while "--- pagina -1 ---" and "--- pagina 0 ---" give
            // false.
            return int.TryParse(riga.AsSpan("--- pagina ".Length, riga.Length - "--- pagina ".Length - " ---".Length),
                                    System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out pagina)
                && pagina > 0;
        }

        private static bool TryLeggiFoglio(string riga, out string foglio)
        {
            foglio = "";
            if (riga.Length < "--- foglio: ".Length + " ---".Length)
                return false;
            if (!riga.StartsWith("--- foglio: ", StringComparison.Ordinal) || !riga.EndsWith(" ---", StringComparison.Ordinal))
                return false;
            // The sheet name is whatever lies between the delimiters, trimmed: "--- foglio:
            // Ingressi  ---" gives "Ingressi", and a blank name is not a marker.
            var corpo = riga.AsSpan(
                "--- foglio: ".Length,
                riga.Length - " ---".Length - "--- foglio: ".Length);
            var normalizzato = corpo.Trim();
            if (normalizzato.Length == 0)
                return false;
            foglio = normalizzato.ToString();
            return true;
        }
    }
}
