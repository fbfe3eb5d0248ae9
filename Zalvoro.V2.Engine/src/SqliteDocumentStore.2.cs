/*
 * Stores a project's plant documents and their text chunks on the SQLite connection shared through
 * ZalvoroStore, and answers listing, lookup, paging and keyword search. Add links a new document
 * to the live row it replaces by setting superseded_by on the old row and supersedes on the new
 * one, all in one transaction. ForProject, FindByHash and the search read only live rows, while
 * Revisioni and Find also return superseded ones. Search loads every live chunk, scores it in
 * memory and cuts an excerpt around the earliest match. Each public method takes the store's Gate
 * lock before it uses the connection.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Engine;

/// <summary>Indice documentale SQLite, nello stesso file del registro. Contiene soltanto testo già diventato stato: mai un segreto.</summary>
public sealed class SqliteDocumentStore : IDocumentStore
{
    /// <summary>
    /// The store supplies the connection, the Gate lock object and Begin for transactions; this
    /// class keeps no other state.
    /// </summary>
    private readonly ZalvoroStore _store;
    public SqliteDocumentStore(ZalvoroStore store) => _store = store;
    /// <summary>
    /// Read from the store on each use, so every command runs on the store's single connection.
    /// </summary>
    private SqliteConnection Cn => _store.Connection;

    public PlantDocument Add(PlantDocument doc, IReadOnlyList<DocumentChunk> chunks)
    {
        // The lock covers the predecessor lookup, the update and the inserts together, so two
        // concurrent Add calls cannot both pick the same live row as their predecessor.
        lock (_store.Gate)
        {
            using var tx = _store.Begin();
            // Archivio documentale: un file con lo stesso nome di uno già importato NON lo sostituisce.
            // La revisione precedente resta reperibile; la nuova si distingue per hash e origine.
            string? previous = null;
            using (var q = Cn.CreateCommand())
            {
                q.Transaction = tx;
                // With no source path, only pathless rows with the same file name match; with a
                // path, the path alone decides and the name is ignored, so one name imported from
                // two folders builds two separate revision chains.
                q.CommandText = "SELECT document_id FROM documents WHERE project_id=$p AND superseded_by IS NULL AND (($sp IS NULL AND source_path IS NULL AND file_name=$f) OR ($sp IS NOT NULL AND source_path=$sp));";
                q.Parameters.AddWithValue("$p", doc.ProjectId);
                q.Parameters.AddWithValue("$f", doc.FileName);
                q.Parameters.AddWithValue("$sp", (object?)doc.SourcePath ?? DBNull.Value);
                // ExecuteScalar reads only the first row, so if several live rows match, only one
                // of them is linked and superseded.
                previous = q.ExecuteScalar() as string;
            }

            // Setting superseded_by removes the old row from every live-only query; if a later
            // insert throws, the transaction is never committed and the old row stays live.
            if (previous is not null)
            {
                using var up = Cn.CreateCommand();
                up.Transaction = tx;
                up.CommandText = "UPDATE documents SET superseded_by=$nuovo WHERE document_id=$vecchio;";
                up.Parameters.AddWithValue("$nuovo", doc.DocumentId);
                up.Parameters.AddWithValue("$vecchio", previous);
                up.ExecuteNonQuery();
            }

            // NON corrompere l'hash del documento: identifica il CONTENUTO, non la sua versione.
            doc = doc with { Supersedes = previous, SupersededBy = null };

            using (var cmd = Cn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText =
                    """
                    INSERT INTO documents (document_id,project_id,file_name,relative_path,kind,sha256,bytes,revision,imported_at,chunk_count,instruction_attempts,import_note,superseded_by,supersedes,source_path)
                    VALUES ($i,$p,$f,$rp,$k,$h,$b,$r,$ia,$cc,$att,$n,NULL,$sup,$sp);
                    """;
                // The new row gets its link back to the predecessor here, while its own
                // superseded_by is written as NULL.
                cmd.Parameters.AddWithValue("$sup", (object?)previous ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$i", doc.DocumentId);
                cmd.Parameters.AddWithValue("$p", doc.ProjectId);
                cmd.Parameters.AddWithValue("$f", doc.FileName);
                cmd.Parameters.AddWithValue("$rp", doc.RelativePath);
                cmd.Parameters.AddWithValue("$k", doc.Kind);
                cmd.Parameters.AddWithValue("$h", doc.Sha256);
                cmd.Parameters.AddWithValue("$b", doc.Bytes);
                cmd.Parameters.AddWithValue("$r", doc.Revision);
                // Stored as round-trip "O" text, which Read parses back; the ORDER BY imported_at
                // in the listing queries compares these strings.
                cmd.Parameters.AddWithValue("$ia", doc.ImportedAt.ToString("O"));
                cmd.Parameters.AddWithValue("$cc", doc.ChunkCount);
                // Stored as 1 or 0, and Read maps it back with == 1.
                cmd.Parameters.AddWithValue("$att", doc.ContainsInstructionAttempts ? 1 : 0);
                cmd.Parameters.AddWithValue("$n", doc.ImportNote);
                cmd.Parameters.AddWithValue("$sp", (object?)doc.SourcePath ?? DBNull.Value);
                cmd.ExecuteNonQuery();
            }

            // Each chunk row takes DocumentId and ProjectId from the chunk itself, not from doc,
            // so the caller must build chunks carrying the new document's ids; ChunkCount is
            // stored as given and is not checked against this list.
            foreach (var c in chunks)
            {
                using var cmd = Cn.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = "INSERT INTO chunks (chunk_id,document_id,project_id,idx,start_line,end_line,text,page,sheet) VALUES ($i,$d,$p,$x,$s,$e,$t,$pg,$sh);";
                cmd.Parameters.AddWithValue("$i", c.ChunkId);
                cmd.Parameters.AddWithValue("$d", c.DocumentId);
                cmd.Parameters.AddWithValue("$p", c.ProjectId);
                cmd.Parameters.AddWithValue("$x", c.Index);
                cmd.Parameters.AddWithValue("$s", c.StartLine);
                cmd.Parameters.AddWithValue("$e", c.EndLine);
                cmd.Parameters.AddWithValue("$t", c.Text);
                cmd.Parameters.AddWithValue("$pg", (object?)c.Page ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$sh", (object?)c.Sheet ?? DBNull.Value);
                cmd.ExecuteNonQuery();
            }
            // Nothing is visible to other queries before this commit; an exception earlier leaves
            // the transaction uncommitted when it is disposed.
            tx.Commit();
        }
        // The returned record carries the links as they were stored, whatever Supersedes and
        // SupersededBy the caller passed in.
        return doc;
    }

    public IReadOnlyList<PlantDocument> ForProject(string projectId)
    {
        lock (_store.Gate)
        {
            var list = new List<PlantDocument>();
            using var cmd = Cn.CreateCommand();
            // Only rows with no successor, oldest import first.
            cmd.CommandText = "SELECT document_id,project_id,file_name,relative_path,kind,sha256,bytes,revision,imported_at,chunk_count,instruction_attempts,import_note,superseded_by,supersedes,source_path FROM documents WHERE project_id=$p AND superseded_by IS NULL ORDER BY imported_at;";
            cmd.Parameters.AddWithValue("$p", projectId);
            using var r = cmd.ExecuteReader();
            while (r.Read()) list.Add(Read(r));
            return list;
        }
    }

    public IReadOnlyList<PlantDocument> Revisioni(string projectId, string fileName, string? sourcePath = null)
    {
        lock (_store.Gate)
        {
            var list = new List<PlantDocument>();
            using var cmd = Cn.CreateCommand();
            // Uses the same matching rule as the predecessor lookup in Add but without the live
            // filter, so the list is the whole chain in import order.
            cmd.CommandText = "SELECT document_id,project_id,file_name,relative_path,kind,sha256,bytes,revision,imported_at,chunk_count,instruction_attempts,import_note,superseded_by,supersedes,source_path FROM documents WHERE project_id=$p AND (($sp IS NULL AND source_path IS NULL AND file_name=$f) OR ($sp IS NOT NULL AND source_path=$sp)) ORDER BY imported_at;";
            cmd.Parameters.AddWithValue("$p", projectId);
            cmd.Parameters.AddWithValue("$f", fileName);
            cmd.Parameters.AddWithValue("$sp", (object?)sourcePath ?? DBNull.Value);
            using var r = cmd.ExecuteReader();
            while (r.Read()) list.Add(Read(r));
            return list;
        }
    }

    public PlantDocument? Find(string projectId, string documentId)
    {
        lock (_store.Gate)
        {
            using var cmd = Cn.CreateCommand();
            // The project filter makes an id that belongs to another project yield null;
            // superseded rows are returned like live ones.
            cmd.CommandText = "SELECT document_id,project_id,file_name,relative_path,kind,sha256,bytes,revision,imported_at,chunk_count,instruction_attempts,import_note,superseded_by,supersedes,source_path FROM documents WHERE project_id=$p AND document_id=$d;";
            cmd.Parameters.AddWithValue("$p", projectId);
            cmd.Parameters.AddWithValue("$d", documentId);
            using var r = cmd.ExecuteReader();
            return r.Read() ? Read(r) : null;
        }
    }

    /// <summary>Cerca un documento già importato con lo stesso contenuto, nell'ORIGINE NORMALIZZATA.
    /// Lo stesso file dalla stessa cartella è un duplicato; da un'altra origine è un'altra copia.</summary>
    public PlantDocument? FindByHash(string projectId, string sha256, string? sourcePath = null)
    {
        lock (_store.Gate)
        {
            using var cmd = Cn.CreateCommand();
            // With a null sourcePath, only pathless rows match, because source_path=$sp is never
            // true against NULL; with a path, only that exact path matches. A caller can thus spot
            // a re-import of identical content before calling Add.
            cmd.CommandText = "SELECT document_id,project_id,file_name,relative_path,kind,sha256,bytes,revision,imported_at,chunk_count,instruction_attempts,import_note,superseded_by,supersedes,source_path FROM documents WHERE project_id=$p AND sha256=$h AND superseded_by IS NULL AND (($sp IS NULL AND source_path IS NULL) OR source_path=$sp);";
            cmd.Parameters.AddWithValue("$p", projectId);
            cmd.Parameters.AddWithValue("$h", sha256);
            cmd.Parameters.AddWithValue("$sp", (object?)sourcePath ?? DBNull.Value);
            using var r = cmd.ExecuteReader();
            return r.Read() ? Read(r) : null;
        }
    }

    public IReadOnlyList<DocumentChunk> Chunks(string projectId, string documentId, int fromIndex, int count)
    {
        lock (_store.Gate)
        {
            var list = new List<DocumentChunk>();
            using var cmd = Cn.CreateCommand();
            // fromIndex is inclusive and count caps the rows returned, so repeated calls can page
            // through a document in text order.
            cmd.CommandText = "SELECT chunk_id,document_id,project_id,idx,start_line,end_line,text FROM chunks WHERE project_id=$p AND document_id=$d AND idx>=$f ORDER BY idx LIMIT $n;";
            cmd.Parameters.AddWithValue("$p", projectId);
            cmd.Parameters.AddWithValue("$d", documentId);
            cmd.Parameters.AddWithValue("$f", fromIndex);
            cmd.Parameters.AddWithValue("$n", count);
            using var r = cmd.ExecuteReader();
            while (r.Read()) list.Add(new DocumentChunk(r.GetString(0), r.GetString(1), r.GetString(2), r.GetInt32(3), r.GetInt32(4), r.GetInt32(5), r.GetString(6)));
            return list;
        }
    }

    /// <summary>
    /// Keeps the ranked hits and drops the term list.
    /// </summary>
    public IReadOnlyList<SearchHit> Search(string projectId, string query, int limit)
        => SearchDetailed(projectId, query, limit).Hits;

    /// <summary>Versione che restituisce anche i termini EFFETTIVAMENTE usati. Se dalla domanda attesta
    /// zero termini indicizzabili, `Terms` è vuota e la risposta degli strumenti NON
    /// può dire "nessun risultato" come se la ricerca avesse letto l'archivio.</summary>
    public (IReadOnlyList<SearchHit> Hits, IReadOnlyList<string> Terms) SearchDetailed(string projectId, string query, int limit)
    {
        lock (_store.Gate)
        {
            var terms = Tokenize(query);
            // A query made only of separators gives no terms, and the method returns empty lists
            // without touching the database.
            if (terms.Count == 0) return (Array.Empty<SearchHit>(), Array.Empty<string>());
            var hits = new List<SearchHit>();
            using var cmd = Cn.CreateCommand();
            // Filtering happens in memory, so each search reads every chunk of every live document
            // in the project.
            cmd.CommandText =
                """
                SELECT c.chunk_id, c.document_id, d.file_name, c.start_line, c.end_line, c.text,
                       d.revision, d.superseded_by, c.page, c.sheet
                FROM chunks c JOIN documents d ON d.document_id = c.document_id
                WHERE c.project_id = $p AND d.superseded_by IS NULL;
                """;
            cmd.Parameters.AddWithValue("$p", projectId);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var text = r.GetString(5);
                var lower = text.ToLowerInvariant();
                double score = 0; int matched = 0;
                foreach (var t in terms)
                {
                    // Matching is ordinal on lowercased text, so a term also counts when it sits
                    // inside a longer word.
                    int count = CountOccurrences(lower, t);
                    if (count == 0) continue;
                    matched++;
                    // Frequenza logaritmica (un termine ripetuto non domina) × rarezza del termine (il termine
                    // corto conta meno, l'identificativo lungo conta di più).
                    score += Math.Log(1 + count) * (1.0 + t.Length / 8.0);
                }
                // Chunks with no term are skipped. For three occurrences of the five-letter term
                // "pompa", the sum is ln 4 × 1.625 ≈ 2.253; if the query had two terms and only
                // this one matched, coverage halves it to about 1.126.
                if (matched == 0) continue;
                // Copertura: i risultati che citano TUTTI i termini salgono sopra quelli che ne citano uno.
                score *= (double)matched / terms.Count;
                // The score is rounded to four decimals, so near-equal scores tie and fall back to
                // file-name order; a missing revision becomes an empty string.
                hits.Add(new SearchHit(
                    r.GetString(1), r.GetString(2), r.GetString(0), r.GetInt32(3), r.GetInt32(4),
                    Math.Round(score, 4), Excerpt(text, terms),
                    r.IsDBNull(6) ? "" : r.GetString(6), // REVISIONE del documento, NON il motivo di sostituzione
                    r.IsDBNull(7),                        // Superseded_By, distinto per il significato
                    r.IsDBNull(8) ? (int?)null : r.GetInt32(8),
                    r.IsDBNull(9) ? null : r.GetString(9)));
            }
            // Sorting happens after every chunk is scored; a limit of zero or less gives an empty
            // list.
            return (hits.OrderByDescending(h => h.Score).ThenBy(h => h.FileName).Take(limit).ToList(), terms);
        }
    }

    /// <summary>
    /// Occurrences do not overlap, because the search resumes at the end of each match: "aa" counts
    /// twice in "aaaa". The needle must be non-empty, or i would never advance; Tokenize guarantees
    /// this for search terms.
    /// </summary>
    private static int CountOccurrences(string hay, string needle)
    {
        int n = 0, i = 0;
        while ((i = hay.IndexOf(needle, i, StringComparison.Ordinal)) >= 0) { n++; i += needle.Length; }
        return n;
    }

    /// <summary>
    /// Dots, hyphens and slashes are not separators, so a term like p-101 or 3.5 stays one token;
    /// Distinct stops a repeated word from being scored twice.
    /// </summary>
    private static List<string> Tokenize(string q)
        => q.ToLowerInvariant().Split(new[] { ' ', '\t', '\n', '\r', ',', ';', ':', '"', '\'', '(', ')', '[', ']', '?', '!' }, StringSplitOptions.RemoveEmptyEntries)
            .Where(t => t.Length >= 1) // anche query di un carattere ("P1") sono informazione vera
            .Distinct().ToList();

    /// <summary>Estratto CENTRATO SUL PRIMO TERMINE TROVATO, al più 320 caratteri.</summary>
    private static string Excerpt(string text, List<string> terms)
    {
        var lower = text.ToLowerInvariant();
        // Uses ordinal search on the lowercased text; when no term is found there, first falls
        // back to 0 and the excerpt starts at the beginning.
        int first = terms.Select(t => lower.IndexOf(t, StringComparison.Ordinal)).Where(i => i >= 0).DefaultIfEmpty(0).Min();
        // The window starts 120 characters before the earliest match and spans at most 320
        // characters: a match at 500 gives characters 380 to 699, with an ellipsis at whichever
        // end was cut.
        int start = Math.Max(0, first - 120);
        int len = Math.Min(text.Length - start, 320);
        return (start > 0 ? "…" : "") + text.Substring(start, len).ReplaceLineEndings(" ").Trim() + (start + len < text.Length ? "…" : "");
    }

    /// <summary>
    /// The column order must match the SELECT lists in ForProject, Revisioni, Find and FindByHash;
    /// only columns 12 to 14 may be NULL.
    /// </summary>
    private static PlantDocument Read(SqliteDataReader r)
        => new(r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetString(4), r.GetString(5), r.GetInt64(6),
               r.GetString(7), DateTimeOffset.Parse(r.GetString(8)), r.GetInt32(9), r.GetInt32(10) == 1, r.GetString(11),
               r.IsDBNull(12) ? null : r.GetString(12), r.IsDBNull(13) ? null : r.GetString(13), r.IsDBNull(14) ? null : r.GetString(14));
}
