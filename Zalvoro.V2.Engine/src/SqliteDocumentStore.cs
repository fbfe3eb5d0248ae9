/*
 * Stores a project's plant documents and their text chunks through the shared SQLite connection of
 * ZalvoroStore, and answers listing, lookup and keyword search queries. Add links a newly
 * imported document to the live one it replaces by setting superseded_by on the old row and
 * supersedes on the new one, all in one transaction. Most reads filter on superseded_by IS NULL,
 * so they see only current revisions; Revisioni and Find also return superseded ones. Search loads
 * every chunk of the live documents, counts term occurrences in memory, scores them with a
 * TF-IDF-like formula and cuts an excerpt around the first match. Every public method holds
 * store.Gate while it uses the connection.
 */
using Microsoft.Data.Sqlite;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Engine;

/// <summary>
/// Il workspace documentale del progetto. Sta sullo <b>stesso database</b> del
/// resto (la base del prodotto è una sola, la regola del progetto): nulla di
/// esterno da installare. Come per la memoria, niente estensioni di SQLite
/// installate a parte: la ricerca testuale la fa l'applicazione.
/// Tutti i metodi sono sotto il lucchetto dello <see cref="ZalvoroStore"/>.
/// </summary>
public sealed class SqliteDocumentStore : IDocumentStore
{
    /// <summary>
    /// The shared store supplies the connection, the Gate lock object and Begin for transactions;
    /// this class keeps no other state.
    /// </summary>
    ZalvoroStore store;
    public SqliteDocumentStore(ZalvoroStore store) { this.store = store; }

    /// <summary>
    /// Read from the store on every use, so all commands run on the store's single connection.
    /// </summary>
    SqliteConnection Cn => store.Connection;

    /// <summary>
    /// Aggiunge un documento con il suo testo a pezzi. Se sotto lo stesso nome
    /// c'è già un documento vivo, ne diventa la revisione successiva: quello
    /// vecchio resta, collegato, è la «versione» che si chiede.
    /// Tutto in una transazione sola.
    /// </summary>
    public PlantDocument Add(PlantDocument doc, IReadOnlyList<DocumentChunk> chunks)
    {
        // The lock covers the predecessor lookup, the update and the inserts together, so two Add
        // calls on the same store cannot both pick the same live row as their predecessor.
        lock (store.Gate)
        {
            using var t = store.Begin();
            // L'ultima revisione viva sotto lo stesso file — nome piano se non
            // c'è un percorso d'origine, altrimenti anche il percorso: due
            // «Motore.pdf» in cartelle diverse non sono la stessa scheda.
            string? predecessor = null;
            using (var c = Cn.CreateCommand())
            {
                c.Transaction = t;
                // When the caller gives no source path, only rows that also have no path and the
                // same file name match. When it gives a path, the path alone decides and the file
                // name is ignored. So the same name imported from two folders builds two separate
                // revision chains.
                c.CommandText = """
                    SELECT document_id FROM documents
                    WHERE project_id=$p AND superseded_by IS NULL
                      AND (($sp IS NULL AND source_path IS NULL AND file_name=$f)
                           OR ($sp IS NOT NULL AND source_path=$sp));
                    """;
                c.Parameters.AddWithValue("$p", doc.ProjectId);
                c.Parameters.AddWithValue("$f", doc.FileName);
                c.Parameters.AddWithValue("$sp", (object?)doc.SourcePath ?? DBNull.Value);
                // ExecuteScalar reads only the first row, so if several live rows match, only one
                // of them is linked and superseded.
                predecessor = c.ExecuteScalar() as string;
            }
            // Setting superseded_by on the old row removes it from every live-only query. If a
            // later insert fails, the transaction is never committed, and the old row stays live.
            if (predecessor is not null)
            {
                using var c = Cn.CreateCommand();
                c.Transaction = t;
                c.CommandText = "UPDATE documents SET superseded_by=$nuovo WHERE document_id=$vecchio;";
                c.Parameters.AddWithValue("$nuovo", doc.DocumentId);
                c.Parameters.AddWithValue("$vecchio", predecessor);
                c.ExecuteNonQuery();
            }
            // The returned record carries the links as they are stored, whatever Supersedes and
            // SupersededBy the caller passed in.
            doc = doc with { Supersedes = predecessor, SupersededBy = null };

            using (var c = Cn.CreateCommand())
            {
                c.Transaction = t;
                c.CommandText = """
                    INSERT INTO documents (document_id,project_id,file_name,relative_path,kind,sha256,bytes,revision,imported_at,chunk_count,instruction_attempts,import_note,superseded_by,supersedes,source_path)
                    VALUES ($i,$p,$f,$rp,$k,$h,$b,$r,$ia,$cc,$att,$n,NULL,$sup,$sp);
                    """;
                c.Parameters.AddWithValue("$sup", (object?)predecessor ?? DBNull.Value);
                c.Parameters.AddWithValue("$i", doc.DocumentId); c.Parameters.AddWithValue("$p", doc.ProjectId);
                c.Parameters.AddWithValue("$f", doc.FileName); c.Parameters.AddWithValue("$rp", doc.RelativePath);
                c.Parameters.AddWithValue("$k", doc.Kind); c.Parameters.AddWithValue("$h", doc.Sha256);
                c.Parameters.AddWithValue("$b", doc.Bytes); c.Parameters.AddWithValue("$r", doc.Revision);
                // Stored as round-trip "O" text, which Read parses back. The ORDER BY imported_at
                // in the listing queries compares these strings.
                c.Parameters.AddWithValue("$ia", doc.ImportedAt.ToString("O")); c.Parameters.AddWithValue("$cc", doc.ChunkCount);
                // The flag is stored as 1 or 0, and Read maps it back with == 1.
                c.Parameters.AddWithValue("$att", doc.ContainsInstructionAttempts ? 1 : 0);
                c.Parameters.AddWithValue("$n", doc.ImportNote);
                c.Parameters.AddWithValue("$sp", (object?)doc.SourcePath ?? DBNull.Value);
                c.ExecuteNonQuery();
            }
            // Each chunk row takes its DocumentId and ProjectId from the chunk itself, not from
            // doc, so the caller must build chunks carrying the new document's ids. ChunkCount is
            // stored as given and is not checked against this list.
            foreach (var ch in chunks)
            {
                using var c = Cn.CreateCommand();
                c.Transaction = t;
                c.CommandText = "INSERT INTO chunks (chunk_id,document_id,project_id,idx,start_line,end_line,text,page,sheet) VALUES ($i,$d,$p,$x,$s,$e,$t,$pg,$sh);";
                c.Parameters.AddWithValue("$i", ch.ChunkId);
                c.Parameters.AddWithValue("$d", ch.DocumentId);
                c.Parameters.AddWithValue("$p", ch.ProjectId);
                c.Parameters.AddWithValue("$x", ch.Index);
                c.Parameters.AddWithValue("$s", ch.StartLine);
                c.Parameters.AddWithValue("$e", ch.EndLine);
                c.Parameters.AddWithValue("$t", ch.Text);
                c.Parameters.AddWithValue("$pg", (object?)ch.Page ?? DBNull.Value);
                c.Parameters.AddWithValue("$sh", (object?)ch.Sheet ?? DBNull.Value);
                c.ExecuteNonQuery();
            }
            // Nothing is visible to other queries until this commit; an exception earlier leaves
            // the transaction uncommitted when it is disposed.
            t.Commit();
            return doc;
        }
    }

    /// <summary>Le schede in vigore: per ogni «pezzo» di documentazione solo la revisione corrente.</summary>
    public IReadOnlyList<PlantDocument> ForProject(string projectId)
    {
        lock (store.Gate)
        {
            var list = new List<PlantDocument>();
            using var c = Cn.CreateCommand();
            // Returns only rows with no successor, oldest import first.
            c.CommandText = "SELECT document_id,project_id,file_name,relative_path,kind,sha256,bytes,revision,imported_at,chunk_count,instruction_attempts,import_note,superseded_by,supersedes,source_path FROM documents WHERE project_id=$p AND superseded_by IS NULL ORDER BY imported_at;";
            c.Parameters.AddWithValue("$p", projectId);
            using var r = c.ExecuteReader();
            while (r.Read()) list.Add(Read(r));
            return list;
        }
    }

    /// <summary>Tutte le revisioni di un «pezzo» di documentazione, dalla prima all'ultima: la storia di un documento.</summary>
    public IReadOnlyList<PlantDocument> Revisioni(string projectId, string fileName, string? sourcePath = null)
    {
        lock (store.Gate)
        {
            var list = new List<PlantDocument>();
            using var c = Cn.CreateCommand();
            // Matches as Add links revisions and keeps superseded rows: with no source path, the
            // rows without one under the same file name; with a path, that path alone. So a name
            // imported from two folders gives two separate histories.
            c.CommandText = "SELECT document_id,project_id,file_name,relative_path,kind,sha256,bytes,revision,imported_at,chunk_count,instruction_attempts,import_note,superseded_by,supersedes,source_path FROM documents WHERE project_id=$p AND (($sp IS NULL AND source_path IS NULL AND file_name=$f) OR ($sp IS NOT NULL AND source_path=$sp)) ORDER BY imported_at;";
            c.Parameters.AddWithValue("$p", projectId);
            c.Parameters.AddWithValue("$f", fileName);
            c.Parameters.AddWithValue("$sp", (object?)sourcePath ?? DBNull.Value);
            using var r = c.ExecuteReader();
            while (r.Read()) list.Add(Read(r));
            return list;
        }
    }

    /// <summary>Una scheda, quali che siano i suoi legami con altre revisioni, o <see langword="null"/>.</summary>
    public PlantDocument? Find(string projectId, string documentId)
    {
        lock (store.Gate)
        {
            using var c = Cn.CreateCommand();
            // The project filter means an id that belongs to another project yields null.
            c.CommandText = "SELECT document_id,project_id,file_name,relative_path,kind,sha256,bytes,revision,imported_at,chunk_count,instruction_attempts,import_note,superseded_by,supersedes,source_path FROM documents WHERE project_id=$p AND document_id=$d;";
            c.Parameters.AddWithValue("$p", projectId);
            c.Parameters.AddWithValue("$d", documentId);
            using var r = c.ExecuteReader();
            return r.Read() ? Read(r) : null;
        }
    }

    /// <summary>
    /// La revisione viva con quell'impronta — e di quel percorso, se il
    /// chiamante ne dà uno — se c'è: importare per la seconda volta lo stesso
    /// pezzo restituisce quello, senza aggiungere una revisione identica.
    /// </summary>
    public PlantDocument? FindByHash(string projectId, string sha256, string? sourcePath = null)
    {
        lock (store.Gate)
        {
            using var c = Cn.CreateCommand();
            // With a null sourcePath, only rows without a path match, because source_path=$sp is
            // never true against NULL. With a path, only rows with that exact path match. The
            // caller can therefore spot a re-import of an identical file before calling Add.
            c.CommandText = """
                SELECT document_id,project_id,file_name,relative_path,kind,sha256,bytes,revision,imported_at,chunk_count,instruction_attempts,import_note,superseded_by,supersedes,source_path FROM documents
                WHERE project_id=$p AND sha256=$h AND superseded_by IS NULL
                  AND (($sp IS NULL AND source_path IS NULL) OR source_path=$sp);
                """;
            c.Parameters.AddWithValue("$p", projectId);
            c.Parameters.AddWithValue("$h", sha256);
            c.Parameters.AddWithValue("$sp", (object?)sourcePath ?? DBNull.Value);
            using var r = c.ExecuteReader();
            return r.Read() ? Read(r) : null;
        }
    }

    /// <summary>I pezzi di un documento, nell'ordine del testo: per le cifre esatte e per mostrare il documento intero.</summary>
    public IReadOnlyList<DocumentChunk> Chunks(string projectId, string documentId, int fromIndex, int count)
    {
        lock (store.Gate)
        {
            var list = new List<DocumentChunk>();
            using var c = Cn.CreateCommand();
            // fromIndex is inclusive and count caps the rows returned, so repeated calls can page
            // through a document in text order.
            c.CommandText = "SELECT chunk_id,document_id,project_id,idx,start_line,end_line,text,page,sheet FROM chunks WHERE project_id=$p AND document_id=$d AND idx>=$f ORDER BY idx LIMIT $n;";
            c.Parameters.AddWithValue("$p", projectId);
            c.Parameters.AddWithValue("$d", documentId);
            c.Parameters.AddWithValue("$f", fromIndex);
            c.Parameters.AddWithValue("$n", count);
            using var r = c.ExecuteReader();
            while (r.Read())
                list.Add(new DocumentChunk(r.GetString(0), r.GetString(1), r.GetString(2), r.GetInt32(3), r.GetInt32(4), r.GetInt32(5),
                    r.GetString(6), r.IsDBNull(7) ? null : r.GetInt32(7), r.IsDBNull(8) ? null : r.GetString(8)));
            return list;
        }
    }

    /// <summary>
    /// Ricerca a parole chiave sulle schede in vigore, classificata per
    /// pertinenza. È sufficiente per la prima via della gerarchia dei
    /// riferimenti.
    /// </summary>
    public IReadOnlyList<SearchHit> Search(string projectId, string query, int limit) =>
        SearchDetailed(projectId, query, limit).Hits;

    /// <summary>Come <see cref="Search"/>, ma restituisce anche i termini cercati, per permettere la trasparenza nel frontend.</summary>
    public (IReadOnlyList<SearchHit> Hits, IReadOnlyList<string> NotDocumented) SearchDetailed(string projectId, string query, int limit)
    {
        lock (store.Gate)
        {
            // A query made only of separators gives no terms, and the method returns empty lists
            // without touching the database.
            var terms = Tokenize(query);
            if (terms.Count == 0) return (Array.Empty<SearchHit>(), Array.Empty<string>());

            var candidate = new List<(string ChunkId, string DocumentId, string FileName, int StartLine, int EndLine, string Text, string LowerText, string Revision, bool Live, int? Page, string? Sheet, int[] TermMatches, int[] WholeMatches)>();
            // For each term, the number of matching chunks that contain it. This is the document
            // frequency used by the IDF below, counted among candidates only.
            var extendedTermCounts = new int[terms.Count];

            using var c = Cn.CreateCommand();
            // Filtering happens in memory, so every chunk of every live document in the project is
            // read on each search.
            c.CommandText = """
                SELECT c.chunk_id, c.document_id, d.file_name, c.start_line, c.end_line, c.text,
                       d.revision, d.superseded_by, c.page, c.sheet
                FROM chunks c JOIN documents d ON d.document_id = c.document_id
                WHERE c.project_id = $p AND d.superseded_by IS NULL;
                """;
            c.Parameters.AddWithValue("$p", projectId);

            using var r = c.ExecuteReader();
            while (r.Read())
            {
                var text = r.GetString(5);
                var lowerText = text.ToLowerInvariant();
                // Drops double quotes, first turning a quoted-dot-quoted sequence into a bare dot.
                // For example, "a"."b" becomes a.b, the same form Tokenize gives for that query.
                var cleanLowerText = lowerText.Contains('"') ? lowerText.Replace("\".\"", ".").Replace("\"", "") : lowerText;

                var termMatches = new int[terms.Count];
                var wholeMatches = new int[terms.Count];
                var hasMatch = false;

                for (int i = 0; i < terms.Count; i++)
                {
                    var (Occurrences, WholeWords) = CountOccurrencesWithBoundaries(lowerText, terms[i]);
                    // The cleaned text is tried only when the raw text has no occurrence at all
                    // and cleaning actually changed it.
                    if (Occurrences == 0 && cleanLowerText != lowerText)
                    {
                        (Occurrences, WholeWords) = CountOccurrencesWithBoundaries(cleanLowerText, terms[i]);
                    }

                    if (Occurrences > 0)
                    {
                        hasMatch = true;
                        termMatches[i] = Occurrences;
                        wholeMatches[i] = WholeWords;
                        // Counted once per chunk, however many times the term appears in it.
                        extendedTermCounts[i]++;
                    }
                }

                if (hasMatch)
                {
                    candidate.Add((
                        r.GetString(0),
                        r.GetString(1),
                        r.GetString(2),
                        r.GetInt32(3),
                        r.GetInt32(4),
                        text,
                        lowerText,
                        r.IsDBNull(6) ? "" : r.GetString(6),
                        r.IsDBNull(7),
                        r.IsDBNull(8) ? (int?)null : r.GetInt32(8),
                        r.IsDBNull(9) ? null : r.GetString(9),
                        termMatches,
                        wholeMatches
                    ));
                }
            }

            // N counts candidate chunks, not all chunks. The floor of 1 keeps the logarithm
            // defined even when no chunk matched.
            int N = Math.Max(1, candidate.Count);

            var scoredHits = new List<SearchHit>(candidate.Count);
            foreach (var cand in candidate)
            {
                double score = 0;
                int matchedTermsCount = 0;

                for (int i = 0; i < terms.Count; i++)
                {
                    int occurrences = cand.TermMatches[i];
                    if (occurrences > 0)
                    {
                        matchedTermsCount++;
                        double df = extendedTermCounts[i];
                        // With N=10 and df=4 the IDF is 1+ln(11/5)≈1.788. A term found in every
                        // candidate gets exactly 1. Because df never exceeds N, the value never
                        // drops below 1.
                        double idf = 1.0 + Math.Log((N + 1.0) / (df + 1.0));
                        // A term gets the 1.75 boost if at least one occurrence stands as a whole
                        // word. If every occurrence sits inside a longer word, it gets 0.65
                        // instead.
                        double wholeBoost = cand.WholeMatches[i] > 0 ? 1.75 : 0.65;
                        // Occurrences are dampened logarithmically and longer terms weigh more.
                        // For 3 occurrences of a 5-letter term: ln 4 × 1.625 ≈ 2.253.
                        double tfNorm = Math.Log(1.0 + occurrences) * (1.0 + (terms[i].Length / 8.0));
                        score += tfNorm * idf * wholeBoost;
                    }
                }

                // Scales by the share of query terms found. Continuing the example, 2.253 × 1.788
                // × 1.75 ≈ 7.05 becomes about 3.53 when the chunk holds one of two terms.
                score *= ((double)matchedTermsCount / terms.Count);
                // The score is rounded to four decimals, so near-equal scores tie and fall back to
                // the file-name order. A missing revision becomes an empty string.
                scoredHits.Add(new SearchHit(cand.DocumentId, cand.FileName, cand.ChunkId, cand.StartLine, cand.EndLine, Math.Round(score, 4), Excerpt(cand.Text, terms), cand.Revision, cand.Live, cand.Page, cand.Sheet));
            }

            // Sorting happens after all candidates are scored; a limit of zero or less gives an
            // empty list.
            var finalHits = scoredHits
                .OrderByDescending(h => h.Score)
                .ThenBy(h => h.FileName)
                .Take(limit)
                .ToList();

            return (finalHits, terms);
        }
    }

    /// <summary>
    /// Occurrences do not overlap, because the search resumes at the end of each match: "aa" counts
    /// twice in "aaaa". The needle must be non-empty, or idx would never advance. Tokenize
    /// guarantees this for search terms.
    /// </summary>
    private static (int Occurrences, int WholeWords) CountOccurrencesWithBoundaries(string hay, string needle)
    {
        int occurrences = 0;
        int wholeWords = 0;
        int idx = 0;
        while ((idx = hay.IndexOf(needle, idx, StringComparison.Ordinal)) >= 0)
        {
            occurrences++;
            // A match counts as a whole word only when neither neighbour is a letter, digit or
            // underscore. "pompa" is whole in "pompa-2" but not in "pompa_2".
            bool leftBoundary = idx == 0 || !CarattereIdentificativo(hay[idx - 1]);
            int end = idx + needle.Length;
            bool rightBoundary = end >= hay.Length || !CarattereIdentificativo(hay[end]);
            if (leftBoundary && rightBoundary)
            {
                wholeWords++;
            }
            idx = end;
        }
        return (occurrences, wholeWords);
    }

    /// <summary>
    /// Underscore is treated as part of a word, so identifiers with underscores are not split at
    /// it.
    /// </summary>
    private static bool CarattereIdentificativo(char c) => char.IsLetterOrDigit(c) || c == '_';

    /// <summary>
    /// Dots, hyphens and slashes are not separators, so a term like p-101 or 3.5 stays one token.
    /// Distinct stops a repeated word from being scored twice.
    /// </summary>
    static List<string> Tokenize(string q) =>
        q.ToLowerInvariant().Replace("\".\"", ".")
         .Split(new[] { ' ', '\t', '\n', '\r', ',', ';', ':', '"', '\'', '(', ')', '[', ']', '?', '!' }, StringSplitOptions.RemoveEmptyEntries)
         .Where(t => t.Length >= 1).Distinct().ToList();

    /// <summary>
    /// The window starts 120 characters before the earliest raw-text match of any term and spans at
    /// most 320 characters. A match at 500 gives characters 380 to 699, with an ellipsis at
    /// whichever end was cut. If a term was found only in the quote-stripped text, the excerpt
    /// starts at 0.
    /// </summary>
    static string Excerpt(string text, List<string> terms)
    {
        var lower = text.ToLowerInvariant();
        var first = terms.Select(t => lower.IndexOf(t, StringComparison.Ordinal)).Where(i => i >= 0).DefaultIfEmpty(0).Min();
        var from = Math.Max(0, first - 120);
        var length = Math.Min(text.Length - from, 320);
        return (from > 0 ? "…" : "") + text.Substring(from, length).ReplaceLineEndings(" ").Trim() + (from + length < text.Length ? "…" : "");
    }

    /// <summary>
    /// The column order must match the SELECT lists in ForProject, Revisioni, Find and FindByHash.
    /// Columns 12 to 14 may be NULL, and column 10 holds the 1/0 flag.
    /// </summary>
    static PlantDocument Read(SqliteDataReader r) => new(
        r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetString(4), r.GetString(5),
        r.GetInt64(6), r.GetString(7), DateTimeOffset.Parse(r.GetString(8)), r.GetInt32(9), r.GetInt32(10) == 1,
        r.GetString(11), r.IsDBNull(12) ? null : r.GetString(12), r.IsDBNull(13) ? null : r.GetString(13),
        r.IsDBNull(14) ? null : r.GetString(14));
}
