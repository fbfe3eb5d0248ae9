using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;

namespace Zalvoro.V2.Engine.Migrazioni;

/// <summary>
/// Schema del database versionato.
///
/// Ogni migrazione è uno script SQL applicato una volta sola, e registrato in <c>migrazioni</c> con la
/// sua impronta.
/// </summary>
public interface IMigrazione
{
    /// <summary>
    /// Must form the sequence 1, 2, 3… with no gaps or duplicates, as Controlla enforces; it is
    /// also the value written to user_version.
    /// </summary>
    int Numero { get; }
    string Nome { get; }
    /// <summary>
    /// Called by Migratore only inside its immediate transaction, after the step was found absent
    /// from the registry.
    /// </summary>
    void Applica(SqliteConnection cn, SqliteTransaction tx);
}

/// <summary>
/// Base for steps defined as a fixed SQL text: subclasses give number, name and script, and the
/// base supplies fingerprinting and execution. Only these steps get a fingerprint in the registry.
/// </summary>
public abstract class MigrazioneSql : IMigrazione
{
    public abstract int Numero { get; }
    public abstract string Nome { get; }
    protected abstract string Sql { get; }

    /// <summary>Impronta dello script con fine riga LF: è quella che segna il registro.</summary>
    public string Impronta => ImprontaDi(ScriptLf);

    /// <summary>
    /// Impronte accettate per uno script ritrovato in un database: quella con fine riga LF e quella
    /// dello stesso script con fine riga CRLF.
    /// </summary>
    public IReadOnlyList<string> ImpronteDelloStessoScript => [Impronta, ImprontaDi(ScriptLf.Replace("\n", "\r\n"))];

    /// <summary>
    /// Normalising CRLF to LF first means a script checked out with either line ending yields the
    /// same registered fingerprint; a script already in LF is unchanged.
    /// </summary>
    private string ScriptLf => Sql.Replace("\r\n", "\n");

    /// <summary>
    /// SHA-256 of the UTF-8 bytes, rendered as 64 lowercase hex characters; any change in the text,
    /// even whitespace, gives a different value.
    /// </summary>
    private static string ImprontaDi(string script) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(script))).ToLowerInvariant();

    /// <summary>
    /// Esegue lo script SQL. Non apre né chiude nulla: la transazione è di chi migra, così una
    /// migrazione che fallisce a metà non lascia niente di scritto.
    /// </summary>
    public void Applica(SqliteConnection cn, SqliteTransaction tx)
    {
        // The whole script, with all its semicolon-separated statements, is sent as one command
        // text, so a failing statement throws here and propagates to Migratore, whose transaction
        // is then disposed without commit.
        using var cmd = cn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = Sql;
        cmd.ExecuteNonQuery();
    }
}

/// <summary>
/// Applica in ordine le migrazioni che questo database non ha ancora.
///
/// Una migrazione non può mai essere rimessa indietro da un programma più vecchio, e <c>IF NOT EXISTS</c>
/// rende riapplicabili i passi più recenti per errore: il numero non basta più, serve sapere di quali
/// passi si tratta.
/// </summary>
public sealed class Migratore
{
    /// <summary>
    /// Da is user_version read before any step, A is the value read at the end, and Applicate has
    /// one entry per step actually run, formatted like 007 followed by its name.
    /// </summary>
    public sealed record Esito(int Da, int A, IReadOnlyList<string> Applicate);

    // I codici grezzi di SQLite, perché Microsoft.Data.Sqlite non ha un nome per questi due.
    private const int SqliteOccupato = 5;
    /// <summary>
    /// Matched against SqliteException.SqliteErrorCode in InizioEsclusivo.
    /// </summary>
    private const int SqliteBloccato = 6;

    private readonly IReadOnlyList<IMigrazione> passi;
    /// <summary>
    /// The list is kept as given. Its order does not matter because Applica sorts by number, but
    /// Controlla rejects it if numbers are duplicated, missing or not starting at 1.
    /// </summary>
    public Migratore(IReadOnlyList<IMigrazione> passi) => this.passi = passi;

    /// <summary>
    /// Tutte le migrazioni, in ordine: si aggiunge una riga per ogni nuovo schema.
    /// </summary>
    public static IReadOnlyList<IMigrazione> Tutte =>
    [
        new M001Base(),
        new M002Revisioni(),
        new M003Modello(),
        new M004Sinottico(),
        new M005Automazione(),
        new M006SessioniAgente(),
        new M007Licenze(),
        new M008AmbitoPermessi(),
        new M009ContrattiComando(),
        new M010AspettoProgetto(),
        new M011Attivazioni(),
        new M012ProvaDiZalvoro(),
        new M013Download(),
        new M014EdizioneTouch(),
        new M015Costruttore(),
        new M016Vendite(),
        new M017RimborsiInAttesa(),
        new M018Accettazioni(),
        new M019ProtocolliPlc(),
        new M020BaseScada(),
        new M021Conoscenza(),
        new M022PartecipazioneConoscenza(),
        new M023CodaMessaggi(),
        new M024PercorsiFonti(),
        new M025ComunicazionePlc(),
        new M026CorrezioniConoscenza(),
        new M027SaldoAi(),
        new M028IndiciEFonti()
    ];

    public Esito Applica(SqliteConnection cn)
    {
        // Validation throws before the connection is touched, so a malformed step list never reads
        // or writes the database.
        Controlla();

        // I dati prima di tutto: se il database è di un programma più recente di questo, niente di
        // quello che segue deve girarci dentro — nemmeno la creazione della tabella del registro, che
        // è già una scrittura sui dati.
        int versioneDeiDati = VersioneUtente(cn);
        RifiutaDatiPiuNuovi(cn, versioneDeiDati);

        var applicate = new List<string>();

        AssicuraRegistro(cn);

        // Sorting by number makes the run order independent of list order; Controlla has already
        // guaranteed the numbers are exactly 1..N.
        foreach (var m in passi.OrderBy(x => x.Numero))
        {
            // Example: with user_version 20 and 28 steps, steps 1 to 20 are only checked, and 21
            // to 28 go on to the registry check below.
            if (m.Numero <= versioneDeiDati)
            {
                // Il database sa già di questo schema: si controlla che lo script non sia cambiato
                // dalla prima applicazione.
                VerificaImpronta(cn, m);
                continue;
            }

            // This happens when the registry commit succeeded but the user_version write that
            // follows it did not, for instance if the process stopped in between.
            if (GiaNelRegistro(cn, m.Numero))
            {
                // Già nel registro ma non ancora in user_version: si controlla l'impronta e si allinea
                // la versione.
                VerificaImpronta(cn, m);
                ImpostaVersioneUtente(cn, m.Numero);
                continue;
            }

            // Senza transazione esclusiva, due programmi in avvio su questi stessi dati si salterebbero
            // addosso: uno applica la migrazione e scrive nel registro, l'altro — che ha già fatto il
            // pre-check fuori transazione — rincomincia, ripete DROP TABLE e RENAME, e rompe le tabelle
            // dell'utente. Con la transazione il secondo si accorge che la versione è salita e non fa più
            // danno.
            var da = DateTimeOffset.UtcNow;
            // If Applica or the registry insert throws, the exception leaves this block without
            // Commit. Disposing the transaction rolls back the step's writes, later steps are not
            // attempted, and user_version stays at the last completed step.
            using (var tx = InizioEsclusivo(cn, m))
            {
                if (GiaNelRegistro(cn, m.Numero, tx))
                {
                    // Un altro programma l'ha applicata mentre aspettavamo il lucchetto: non è un errore,
                    // è il caso che la transazione esiste per gestire.
                    tx.Rollback();
                    // The fingerprint is read after the rollback, outside any transaction, so it
                    // sees the row the other process committed.
                    VerificaImpronta(cn, m);
                    ImpostaVersioneUtente(cn, m.Numero);
                    continue;
                }

                m.Applica(cn, tx);
                using (var reg = cn.CreateCommand())
                {
                    reg.Transaction = tx;
                    // The registry row and the step's writes share the transaction, so they commit
                    // together or not at all. An existing row with the same number is overwritten
                    // rather than raising a key error.
                    reg.CommandText = """
                    INSERT INTO migrazioni (numero, nome, impronta, applicata_il, durata_ms)
                    VALUES ($n, $m, $i, $q, $d)
                    ON CONFLICT(numero) DO UPDATE SET
                        nome=$m, impronta=$i, applicata_il=$q, durata_ms=$d;
                    """;
                    reg.Parameters.AddWithValue("$n", m.Numero);
                    reg.Parameters.AddWithValue("$m", m.Nome);
                    // Steps that are not MigrazioneSql store NULL, and VerificaImpronta never
                    // checks them.
                    reg.Parameters.AddWithValue("$i", m is MigrazioneSql sql ? sql.Impronta : (object)DBNull.Value);
                    // Start time in round-trip ISO 8601 form, in UTC.
                    reg.Parameters.AddWithValue("$q", da.ToString("o"));
                    // Elapsed time from the start until this line, truncated to whole
                    // milliseconds; it excludes the commit that follows.
                    reg.Parameters.AddWithValue("$d", (int)(DateTimeOffset.UtcNow - da).TotalMilliseconds);
                    reg.ExecuteNonQuery();
                    tx.Commit();
                }
            }

            // Set after commit and outside the transaction. It is never lowered, since
            // ImpostaVersioneUtente skips values not above the current one.
            ImpostaVersioneUtente(cn, m.Numero);
            applicate.Add($"{m.Numero:D3} {m.Nome}");
        }

        // A is re-read rather than tracked; with nothing to apply it equals Da, unless the
        // registry branch raised it.
        return new Esito(versioneDeiDati, VersioneUtente(cn), applicate);
    }

    private void Controlla()
    {
        var numeri = passi.Select(p => p.Numero).OrderBy(n => n).ToList();
        // An empty list passes validation; RifiutaDatiPiuNuovi then treats the program as reaching
        // schema 0.
        if (numeri.Count == 0) return;

        // Example: numbers 1, 2, 2, 3 report the duplicate 2 and stop before the gap check.
        var doppi = numeri.GroupBy(n => n).Where(g => g.Count() > 1).Select(g => g.Key).ToList();
        if (doppi.Count > 0)
            throw new InvalidOperationException(
                $"Migrazioni con lo stesso numero: {string.Join(", ", doppi)}. L'ordine non sarebbe definito.");

        // Example: numbers 1, 2, 4 pass the start check, then the loop finds 4 where 3 was
        // expected and reports the missing 3.
        if (numeri[0] != 1)
            throw new InvalidOperationException($"Le migrazioni partono da {numeri[0]} invece che da 1.");
        for (int i = 1; i < numeri.Count; i++)
            if (numeri[i] != numeri[i - 1] + 1)
                throw new InvalidOperationException(
                    $"Manca la migrazione {numeri[i - 1] + 1}: dopo la {numeri[i - 1]} viene la {numeri[i]}. " +
                    "Un buco significa che un database aggiornato a metà non è distinguibile da uno aggiornato del tutto.");
    }

    private static void VerificaImpronta(SqliteConnection cn, IMigrazione m)
    {
        // Only script steps have a fingerprint to compare; other implementations are accepted as
        // they are.
        if (m is not MigrazioneSql sql) return;

        using var cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT impronta FROM migrazioni WHERE numero = $n;";
        cmd.Parameters.AddWithValue("$n", m.Numero);
        // No row, a NULL or an empty fingerprint leaves nothing to compare, and the step is
        // accepted.
        if (cmd.ExecuteScalar() is not string registrata || string.IsNullOrEmpty(registrata)) return;

        // Both the LF and the CRLF fingerprints are accepted, compared ignoring case, so a row
        // written from either form matches. Any other value stops the whole run before later
        // steps.
        if (!sql.ImpronteDelloStessoScript.Contains(registrata, StringComparer.OrdinalIgnoreCase))
            throw new InvalidOperationException(
                $"La migrazione {m.Numero} ({m.Nome}) è già stata applicata a questo database, ma il suo script " +
                "nel programma è cambiato. Non la riapplico: lo schema di questo database e quello che il " +
                "programma si aspetta non coincidono più. Aggiungi una migrazione nuova invece di modificare una applicata.");
    }

    // Il registro va creato prima di leggerlo; IF NOT EXISTS lo lascia com'è se c'è già.
    private static void AssicuraRegistro(SqliteConnection cn)
    {
        using var cmd = cn.CreateCommand();
        cmd.CommandText = """
        CREATE TABLE IF NOT EXISTS migrazioni (
            numero INTEGER PRIMARY KEY,
            nome TEXT NOT NULL,
            impronta TEXT,
            applicata_il TEXT NOT NULL,
            durata_ms INTEGER NOT NULL);
        """;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Lo schema dei dati. <c>user_version</c> è lo standard di SQLite per questo.
    /// </summary>
    public static int VersioneUtente(SqliteConnection cn)
    {
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "PRAGMA user_version;";
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
    }

    private static void ImpostaVersioneUtente(SqliteConnection cn, int versione)
    {
        // Only raises the version: a request equal to or below the stored value does nothing, so
        // two programs aligning concurrently never move it backwards.
        if (VersioneUtente(cn) >= versione) return;
        using var cmd = cn.CreateCommand();
        // The argument is an int, so the formatted text holds only digits and an optional minus
        // sign.
        cmd.CommandText = $"PRAGMA user_version = {versione};";
        cmd.ExecuteNonQuery();
    }

    // Dentro la transazione, questo è il controllo di cui le transazioni sono fatte — quello che si fa
    // prima del lucchetto non si accorge che un altro programma ha scritto mentre qui stavamo aspettando
    // di scrivere.
    private static bool GiaNelRegistro(SqliteConnection cn, int numero, SqliteTransaction? tx = null)
    {
        using var cmd = cn.CreateCommand();
        // With tx null the query runs outside any transaction, as in the pre-check; with the
        // transaction it reads under the write lock just taken.
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT 1 FROM migrazioni WHERE numero = $n;";
        cmd.Parameters.AddWithValue("$n", numero);
        // SELECT 1 yields 1 when the row exists and null when it does not.
        return cmd.ExecuteScalar() is not null;
    }

    /// <summary>
    /// La transazione apre il lucchetto del database — in scrittura, subito — e resta aperta fino al
    /// commit: è questo che tiene un altro programma fuori mentre si aggiorna.
    ///
    /// Si guarda il codice, non il messaggio. BUSY (5) quando un altro programma sta scrivendo, LOCKED (6)
    /// quando c'è una transazione o uno statement aperto che blocca — il decorso è lo stesso:
    /// l'aggiornamento non c'è stato, niente è stato scritto.
    /// </summary>
    private static SqliteTransaction InizioEsclusivo(SqliteConnection cn, IMigrazione m)
    {
        try
        {
            return cn.BeginTransaction(deferred: false);
        }
        catch (SqliteException e) when (e.SqliteErrorCode is SqliteOccupato or SqliteBloccato)
        {
            // Only BUSY and LOCKED are converted; other SQLite errors propagate unchanged. The
            // original exception is kept as the inner cause.
            throw new DatiOccupatiException(
                $"Un altro programma Zalvoro sta usando o aggiornando questi dati ({cn.DataSource}) e non li ha " +
                $"liberati in {cn.DefaultTimeout} secondi: l'aggiornamento {m.Numero:D3} ({m.Nome}) non è stato " +
                "applicato e niente è stato modificato. Aspetta che l'altro programma finisca di avviarsi — o chiudi il servizio, il terminale e «zalvoro mcp» rimasti aperti — e riprova.", e);
        }
    }

    private void RifiutaDatiPiuNuovi(SqliteConnection cn, int versioneDeiDati)
    {
        // Example: with steps 1..28 and user_version 30 the method throws, while at 28 or below it
        // returns. An empty list gives 0, so any database with a version above 0 is refused.
        int piuRecente = passi.Count == 0 ? 0 : passi.Max(p => p.Numero);
        if (versioneDeiDati <= piuRecente) return;
        throw new DatiPiuRecentiDelProgrammaException(
            "Questi dati sono di una versione più recente di Zalvoro: aggiorna il programma. " +
            $"(Il file {cn.DataSource} è allo schema {versioneDeiDati}; questo programma arriva al {piuRecente}.) " +
            "Non li apro e non li tocco: un programma più vecchio dei dati non conosce quello che è stato aggiunto dopo, e ci lavorerebbe con le regole di prima.",
            versioneDeiDati, piuRecente);
    }
}

/// <summary>
/// Dati scritti da un programma più recente: un programma vecchio ne leggerebbe le colonne senza
/// sapere delle regole che le tengono pulite.
/// </summary>
public sealed class DatiPiuRecentiDelProgrammaException(string messaggio, int versioneDeiDati, int versioneDelProgramma)
    : InvalidOperationException(messaggio)
{
    /// <summary>
    /// The two numbers are exposed so a caller can act on them without parsing the message.
    /// </summary>
    public int VersioneDeiDati { get; } = versioneDeiDati;
    public int VersioneDelProgramma { get; } = versioneDelProgramma;
}

/// <summary>
/// Dati tenuti in scrittura da un altro programma Zalvoro mentre si stavano aggiornando, e non liberati
/// in tempo. Non è un dato corrotto e non va né aperto né riscritto.
/// </summary>
public sealed class DatiOccupatiException(string messaggio, Exception causa) : InvalidOperationException(messaggio, causa);
