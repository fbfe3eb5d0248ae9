/*
 * Links each project to one folder on disk and imports the files found there as project sources
 * under a given revision. The constructor creates the cartelle_commessa table if it is missing.
 * Dichiara stores or replaces the folder and Aggiorna rereads one already stored. Both end in
 * Leggi, which passes each supported file to DocumentImporter and records when the reading
 * finished. Dimentica removes only the stored link.
 */
using Zalvoro.V2.Core;
using Zalvoro.V2.Engine;
using Zalvoro.V2.Tools;

namespace Zalvoro.V2.Local;

/// <summary>
/// La cartella di una commessa dichiarata dall'utente: i file che vi si trovano entrano fra le
/// fonti del progetto, con la revisione data, e si rileggono con Aggiorna. Una cartella per
/// progetto, tenuta nel database.
/// </summary>
public sealed class CartelleCommessa
{
    private readonly ZalvoroStore _store;
    private readonly DocumentImporter _importer;
    private readonly IClock _clock;

    /// <summary>La cartella dichiarata di un progetto e quando è stata dichiarata e riletta.</summary>
    public sealed record Dichiarata(string ProjectId, string Percorso, DateTimeOffset DichiarataIl, DateTimeOffset? AggiornataIl);

    /// <summary>Quello che una lettura della cartella ha messo fra le fonti, e quello che ha saltato.</summary>
    public sealed record Esito(Dichiarata Cartella, IReadOnlyList<string> Importati, IReadOnlyList<string> GiaPresenti,
        IReadOnlyList<string> Saltati);

    public CartelleCommessa(ZalvoroStore store, DocumentImporter importer, IClock clock)
    {
        _store = store;
        _importer = importer;
        _clock = clock;
        // Every instance makes sure the table exists, so the other methods can query it without a
        // separate setup step.
        _store.InTransazione((cn, tx) =>
        {
            using var c = cn.CreateCommand();
            c.Transaction = tx;
            c.CommandText = """
                CREATE TABLE IF NOT EXISTS cartelle_commessa (
                    project_id TEXT PRIMARY KEY,
                    percorso TEXT NOT NULL,
                    dichiarata_il TEXT NOT NULL,
                    aggiornata_il TEXT NULL
                );
                """;
            c.ExecuteNonQuery();
            return 0;
        });
    }

    public Dichiarata? Per(string projectId) => _store.InLettura(cn =>
    {
        using var c = cn.CreateCommand();
        c.CommandText = "SELECT percorso, dichiarata_il, aggiornata_il FROM cartelle_commessa WHERE project_id=$p;";
        c.Parameters.AddWithValue("$p", projectId);
        using var r = c.ExecuteReader();
        // No row returns null, which Aggiorna turns into an exception.
        if (!r.Read()) return null;
        return new Dichiarata(projectId, r.GetString(0), DateTimeOffset.Parse(r.GetString(1)),
            r.IsDBNull(2) ? null : DateTimeOffset.Parse(r.GetString(2)));
    });

    /// <summary>Dichiara (o sostituisce) la cartella della commessa e ne importa i file.</summary>
    public Esito Dichiara(Project progetto, string percorso, string revisione)
    {
        if (string.IsNullOrWhiteSpace(percorso))
            throw new ArgumentException("Indica il percorso della cartella della commessa.");
        // The folder is stored as a trimmed absolute path, so a relative path is resolved against
        // the current directory once, here, and later reads do not depend on it.
        var pieno = Path.GetFullPath(percorso.Trim());
        if (!Directory.Exists(pieno))
            throw new DirectoryNotFoundException("La cartella non esiste: " + pieno);
        var adesso = _clock.Now;
        _store.InTransazione((cn, tx) =>
        {
            using var c = cn.CreateCommand();
            c.Transaction = tx;
            // Declaring again overwrites the path and date and clears aggiornata_il, so a replaced
            // folder does not keep the previous reading time. This commits before Leggi runs: if
            // the reading throws, the folder stays declared with no reading time.
            c.CommandText = """
                INSERT INTO cartelle_commessa (project_id, percorso, dichiarata_il, aggiornata_il) VALUES ($p, $c, $q, NULL)
                ON CONFLICT(project_id) DO UPDATE SET percorso=$c, dichiarata_il=$q, aggiornata_il=NULL;
                """;
            c.Parameters.AddWithValue("$p", progetto.ProjectId);
            c.Parameters.AddWithValue("$c", pieno);
            c.Parameters.AddWithValue("$q", adesso.ToString("o"));
            c.ExecuteNonQuery();
            return 0;
        });
        return Leggi(progetto, revisione);
    }

    /// <summary>Rilegge la cartella già dichiarata: i file nuovi o cambiati entrano fra le fonti.</summary>
    public Esito Aggiorna(Project progetto, string revisione)
    {
        if (Per(progetto.ProjectId) is null)
            throw new InvalidOperationException("Per questo progetto non è dichiarata nessuna cartella.");
        return Leggi(progetto, revisione);
    }

    /// <summary>Toglie la cartella dichiarata; le fonti già importate restano.</summary>
    public void Dimentica(string projectId) => _store.InTransazione((cn, tx) =>
    {
        using var c = cn.CreateCommand();
        c.Transaction = tx;
        c.CommandText = "DELETE FROM cartelle_commessa WHERE project_id=$p;";
        c.Parameters.AddWithValue("$p", projectId);
        c.ExecuteNonQuery();
        return 0;
    });

    private Esito Leggi(Project progetto, string revisione)
    {
        // The callers insert or check the row first; the directory is checked again because it can
        // vanish after being declared.
        var cartella = Per(progetto.ProjectId)!;
        if (!Directory.Exists(cartella.Percorso))
            throw new DirectoryNotFoundException("La cartella dichiarata non c'è più: " + cartella.Percorso);
        var importati = new List<string>();
        var giaPresenti = new List<string>();
        var saltati = new List<string>();
        // Files from every subfolder are visited in ordinal order of full path, so the result
        // lists come out in a stable order.
        foreach (var file in Directory.EnumerateFiles(cartella.Percorso, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
        {
            // Example: with folder C:\Commesse\A, the file C:\Commesse\A\tavole\p1.pdf becomes
            // tavole\p1.pdf, the name reported in the lists and passed to the importer.
            var relativo = Path.GetRelativePath(cartella.Percorso, file);
            if (!DocumentImporter.IsSupported(relativo))
            {
                saltati.Add(relativo);
                continue;
            }
            try
            {
                // A result with GiaPresente set goes to giaPresenti rather than importati.
                var esito = _importer.Import(progetto, file, revisione, sourceRelativePath: relativo);
                (esito.GiaPresente ? giaPresenti : importati).Add(relativo);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or NotSupportedException or InvalidDataException)
            {
                // Only these four exception types are recorded, with their message, and the loop
                // goes on; any other exception stops the reading before aggiornata_il is updated.
                saltati.Add(relativo + ": " + e.Message);
            }
        }
        // The time is taken after the loop, so it marks the end of the reading; the returned
        // Dichiarata carries the same value without rereading the row.
        var adesso = _clock.Now;
        _store.InTransazione((cn, tx) =>
        {
            using var c = cn.CreateCommand();
            c.Transaction = tx;
            c.CommandText = "UPDATE cartelle_commessa SET aggiornata_il=$q WHERE project_id=$p;";
            c.Parameters.AddWithValue("$p", progetto.ProjectId);
            c.Parameters.AddWithValue("$q", adesso.ToString("o"));
            c.ExecuteNonQuery();
            return 0;
        });
        return new Esito(cartella with { AggiornataIl = adesso }, importati, giaPresenti, saltati);
    }
}
