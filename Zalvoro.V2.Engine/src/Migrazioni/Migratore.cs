using Microsoft.Data.Sqlite;

namespace Zalvoro.V2.Engine.Migrazioni;

/// <summary>
/// Gestisce lo schema di un database SQLite attraverso una sequenza ordinata di
/// <see cref="IMigrazione"/>, e le applica in modo transazionale.
///
/// ### Perché non un <c>CREATE TABLE IF NOT EXISTS</c>
///
/// Finché lo schema stava in un solo file, <c>IF NOT EXISTS</c> bastava: il
/// database si creava la prima volta e si trovava pronto ogni altra. È
/// incompatibile con qualsiasi base esistente, perché non aggancia una tabella
/// già creata a una definizione diversa e non esegue <c>ALTER TABLE</c>:
///
///     if (database non esiste) crea tutto; else niente.
///
/// E però il formato di ZALVORO 1.0 è già stato rilasciato, con persone che hanno
/// delle basi dentro. Non è un problema teorico.
///
/// ### Lo strumento su <c>PRAGMA user_version</c>
///
/// È un intero che SQLite mantiene nell'intestazione del database ed è la via
/// documentata per questo: niente tabelle da leggere per sapere a che punto si è.
/// Sopra c'è il registro <c>migrazioni</c>, che tiene anche l'impronta di
/// ciascun passo e quando è stato applicato.
///
/// ### Avanti e basta
///
/// Non ci sono rollback. Un passo che va male si corregge con un passo in più:
/// tornare indietro cancellerebbe i dati scritti nel frattempo dal
/// programma più nuovo, che è esattamente quello che si vuole evitare.
/// </summary>
public sealed class Migratore
{
    /// <summary>
    /// I passi dello schema, nell'ordine in cui vanno applicati.
    ///
    /// Si aggiunge in coda; quello che è stato applicato non si tocca mai.
    /// </summary>
    public static IReadOnlyList<IMigrazione> Tutte =>
    [
        new Migrazioni.M001Base(),
        new Migrazioni.M002Revisioni(),
        new Migrazioni.M003Modello(),
        new Migrazioni.M004Sinottico(),
        new Migrazioni.M005Automazione(),
        new Migrazioni.M006SessioniAgente(),
        new Migrazioni.M007Licenze(),
        new Migrazioni.M008AmbitoPermessi(),
        new Migrazioni.M009ContrattiComando(),
        new Migrazioni.M010AspettoProgetto(),
        new Migrazioni.M011Attivazioni(),
        new Migrazioni.M012ProvaDiZalvoro(),
        new Migrazioni.M013Download(),
        new Migrazioni.M014EdizioneTouch(),
        new Migrazioni.M015Costruttore(),
        new Migrazioni.M016Vendite(),
        new Migrazioni.M017RimborsiInAttesa(),
        new Migrazioni.M018Accettazioni(),
        new Migrazioni.M019ProtocolliPlc(),
        new Migrazioni.M020BaseScada(),
        new Migrazioni.M021Conoscenza(),
        new Migrazioni.M022PartecipazioneConoscenza(),
        new Migrazioni.M023CodaMessaggi(),
        new Migrazioni.M024PercorsiFonti(),
        new Migrazioni.M025ComunicazionePlc(),
        new Migrazioni.M026CorrezioniConoscenza(),
        new Migrazioni.M027SaldoAi()
    ];

    private readonly IReadOnlyList<IMigrazione> _passi;

    public Migratore(IReadOnlyList<IMigrazione> passi) => _passi = passi;

    /// <summary>
    /// Applica i passi mancanti.
    ///
    /// Due situazioni diverse, e vanno tenute distinte:
    ///
    ///   • database appena creato, <c>user_version = 0</c> → si prende il dovuto;
    ///   • database che si conosceva ma forse senza registro → i passi già
    ///     applicati nel numero NON si rieseguono: un <c>CREATE TABLE</c> nuovo su
    ///     una tabella esistente fallirebbe, e <c>ALTER TABLE ADD COLUMN</c> no.
    ///
    /// Prima di qualunque DDL va verificata la coerenza del registro: un passo già
    /// applicato il cui script nel programma è cambiato significa che il database non è
    /// quello che il programma crede, e va detto invece di lavorarci sopra.
    /// </summary>
    public Esito Applica(SqliteConnection cn)
    {
        Controlla();

        var versioneIniziale = VersioneUtente(cn);
        var applicate = new List<string>();

        // Il registro di questo database va assicurato PRIMA della verifica
        // d'impronta: il test che blocca su uno script modificato legge la tabella
        // `migrazioni`, e su un database che quella tabella non ce l'ha ancora va
        // creata, non interrogata. Dichiararla qui invece che dentro la prima
        // transazione utile fa sì che anche il controllo veda un database coerente.
        AssicuraRegistro(cn);

        foreach (var m in _passi.OrderBy(x => x.Numero))
        {
            if (m.Numero <= versioneIniziale)
            {
                VerificaImpronta(cn, m);
                continue;
            }

            // Database a user_version 0 ma col registro già pieno: vuol dire che i
            // passi sono già lì e basta allineare il numero.
            if (GiaNelRegistro(cn, m.Numero))
            {
                VerificaImpronta(cn, m);
                ImpostaVersioneUtente(cn, m.Numero);
                continue;
            }

            var quando = DateTimeOffset.UtcNow;
            using (var tx = cn.BeginTransaction())
            {
                m.Applica(cn, tx);

                // Il sigillo. Se ALTER TABLE o PRAGMA fallissero nel mezzo, l'intero
                // blocco torna indietro, registro compreso. Nessuno stato a metà può
                // mai essere creduto come aggiornato.
                using var cmd = cn.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = """
                    INSERT INTO migrazioni (numero, nome, impronta, applicata_il, durata_ms)
                    VALUES ($n, $m, $i, $q, $d)
                    ON CONFLICT(numero) DO UPDATE SET
                        nome=$m, impronta=$i, applicata_il=$q, durata_ms=$d;
                    """;
                cmd.Parameters.AddWithValue("$n", m.Numero);
                cmd.Parameters.AddWithValue("$m", m.Nome);
                cmd.Parameters.AddWithValue("$i", (object?)(m as MigrazioneSql)?.Impronta ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$q", quando.ToString("o"));
                cmd.Parameters.AddWithValue("$d", (int)(DateTimeOffset.UtcNow - quando).TotalMilliseconds);
                cmd.ExecuteNonQuery();
                tx.Commit();
            }

            ImpostaVersioneUtente(cn, m.Numero);
            applicate.Add($"{m.Numero:D3} {m.Nome}");
        }

        return new Esito(versioneIniziale, VersioneUtente(cn), applicate);
    }

    /// <summary>
    /// I passi devono avere numeri distinti e partire da 1 senza buchi.
    ///
    /// Un buco è il caso più insidioso: un database che ha applicato 1, 2 e 4
    /// sarebbe indistinguibile da uno aggiornato a metà, e <c>user_version = 4</c>
    /// non dice altro.
    /// </summary>
    private void Controlla()
    {
        var nums = _passi.Select(p => p.Numero).OrderBy(n => n).ToList();
        if (nums.Count == 0) return;

        var dup = nums.GroupBy(n => n).Where(g => g.Count() > 1).Select(g => g.Key).ToList();
        if (dup.Count > 0)
            throw new InvalidOperationException(
                "Migrazioni con lo stesso numero: " + string.Join(", ", dup)
                + ". L'ordine non sarebbe definito.");

        if (nums[0] != 1)
            throw new InvalidOperationException($"Le migrazioni partono da {nums[0]} invece che da 1.");

        for (var i = 1; i < nums.Count; i++)
            if (nums[i] != nums[i - 1] + 1)
                throw new InvalidOperationException(
                    $"Manca la migrazione {nums[i - 1] + 1}: dopo la {nums[i - 1]} viene la {nums[i]}. "
                    + "Un buco significa che un database aggiornato a metà non è distinguibile "
                    + "da uno aggiornato del tutto.");
    }

    private static void VerificaImpronta(SqliteConnection cn, IMigrazione m)
    {
        if (m is not MigrazioneSql sql) return;

        using var cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT impronta FROM migrazioni WHERE numero = $n;";
        cmd.Parameters.AddWithValue("$n", m.Numero);
        if (cmd.ExecuteScalar() is not string gia || string.IsNullOrEmpty(gia)) return;

        if (!string.Equals(gia, sql.Impronta, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(
                $"La migrazione {m.Numero} ({m.Nome}) è già stata applicata a questo database, ma il suo script "
                + "nel programma è cambiato. Non la riapplico: lo schema di questo database e quello che il "
                + "programma si aspetta non coincidono più. Aggiungi una migrazione nuova invece di modificare "
                + "una applicata.");
    }

    /// <summary>
    /// La tabella-registro è essa stessa parte dello schema, ma è l'unica che non
    /// può dichiararsi in una migrazione: la migrazione 1 scrive IN quella tabella
    /// a fine transazione, quindi deve esistere prima. Vive qui, fuori dai numeri.
    /// </summary>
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

    public static int VersioneUtente(SqliteConnection cn)
    {
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "PRAGMA user_version;";
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
    }

    private static void ImpostaVersioneUtente(SqliteConnection cn, int versione)
    {
        using var cmd = cn.CreateCommand();
        // PRAGMA non accetta parametri: il numero è un intero nostro, non dell'utente.
        cmd.CommandText = $"PRAGMA user_version = {versione};";
        cmd.ExecuteNonQuery();
    }

    private static bool GiaNelRegistro(SqliteConnection cn, int numero)
    {
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT 1 FROM migrazioni WHERE numero = $n;";
        cmd.Parameters.AddWithValue("$n", numero);
        return cmd.ExecuteScalar() is not null;
    }

    /// <summary>
    /// Esito di un aggiornamento.
    ///
    /// Il campo esiste anche quando non si è applicato nulla, perché «già aggiornato»
    /// va detto, non lasciato come silenzio.
    /// </summary>
    public sealed record Esito(int Da, int A, IReadOnlyList<string> Applicate);
}
