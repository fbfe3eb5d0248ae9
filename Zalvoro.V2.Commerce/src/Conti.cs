/*
 * Stores shop accounts and their login sessions in two SQLite tables, and offers sign-up, login,
 * token lookup, logout, password change and admin edits on top of them. Every public operation
 * runs inside the store's InLettura or InTransazione. The slow password hashing and verification
 * happen before the write transaction opens, and the row is read again inside it, so only what the
 * transaction sees decides the outcome. Login hands out a random token but keeps only its SHA-256
 * hex in sessioni; DaGettone and Esci hash the token they are given the same way to find the row.
 * All timestamps come from the injected clock and are written as round-trip text.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using Zalvoro.V2.Engine;

namespace Zalvoro.V2.Commerce;

/// <summary>
/// Conti d'accesso e sessioni: registrazione, accesso con blocco temporaneo dopo troppi
/// tentativi falliti, gettoni di sessione conservati nel database solo come impronta SHA-256.
///
/// Il rifiuto d'accesso è lo stesso per email sconosciuta, conto spento e password sbagliata,
/// e anche per un conto inesistente si esegue una verifica di password, così che il tempo di
/// risposta non riveli quali email siano registrate.
/// </summary>
public sealed class Conti
{
    /// <summary>Cinque tentativi falliti bloccano il conto per <see cref="DurataBlocco"/>.</summary>
    public const int TentativiPrimaDelBlocco = 5;

    /// <summary>
    /// Together with TentativiPrimaDelBlocco: the failure that brings the count to five sets
    /// bloccato_fino_a to that failure's time plus fifteen minutes.
    /// </summary>
    public static readonly TimeSpan DurataBlocco = TimeSpan.FromMinutes(15);

    /// <summary>
    /// A new session's scade_il is the login time plus twelve hours. DaGettone treats a session as
    /// dead from that exact instant, because it rejects an expiry that is less than or equal to
    /// now.
    /// </summary>
    public static readonly TimeSpan DurataSessione = TimeSpan.FromHours(12);

    // Impronta usata per la verifica a vuoto sui conti inesistenti o spenti.
    private static readonly string ImprontaFittizia = Password.Impronta("VerificaFittiziaTempoCostante9!");

    private readonly ZalvoroStore _store;
    /// <summary>
    /// Every timestamp this class stores or compares comes from this clock, never from the system
    /// time directly.
    /// </summary>
    private readonly IClock _clock;

    public Conti(ZalvoroStore store, IClock clock)
    {
        _store = store;
        _clock = clock;
        // The schema is created with IF NOT EXISTS on every construction, so building a second
        // instance over the same store leaves existing rows untouched.
        _store.InTransazione((cn, tx) =>
        {
            using var cmd = cn.CreateCommand();
            cmd.Transaction = tx;
            // The unique index on email is what makes a duplicate sign-up fail. Emails are stored
            // already normalized, so addresses that differ only in letter case or surrounding
            // spaces collide.
            cmd.CommandText = """
                CREATE TABLE IF NOT EXISTS conti (
                    conto_id TEXT PRIMARY KEY,
                    email TEXT NOT NULL,
                    impronta_password TEXT NOT NULL,
                    ruolo TEXT NOT NULL,
                    attivo INTEGER NOT NULL,
                    tentativi_falliti INTEGER NOT NULL DEFAULT 0,
                    bloccato_fino_a TEXT,
                    creato_il TEXT NOT NULL
                );
                CREATE UNIQUE INDEX IF NOT EXISTS ix_conti_email ON conti(email);

                CREATE TABLE IF NOT EXISTS sessioni (
                    impronta_gettone TEXT PRIMARY KEY,
                    conto_id TEXT NOT NULL,
                    creata_il TEXT NOT NULL,
                    scade_il TEXT NOT NULL,
                    chiusa_il TEXT,
                    FOREIGN KEY(conto_id) REFERENCES conti(conto_id)
                );
                CREATE INDEX IF NOT EXISTS ix_sessioni_conto ON sessioni(conto_id);
                """;
            cmd.ExecuteNonQuery();
            // The transaction helper expects a result from its lambda; the schema step has nothing
            // to return, so it returns a placeholder zero.
            return 0;
        });
    }

    /// <summary>
    /// A null email becomes an empty string, which IndirizzoSpedibile then rejects. Otherwise
    /// surrounding spaces are trimmed and letters lowered, so mixed-case input padded with spaces
    /// yields the same key as its lowercase, unpadded form.
    /// </summary>
    private static string Normalizza(string email) => (email ?? "").Trim().ToLowerInvariant();

    /// <summary>
    /// Vero se l'indirizzo contiene una chiocciola ed è accettato da <see cref="MailAddress"/>
    /// esattamente nella forma data, senza nome visualizzato né altre aggiunte.
    /// </summary>
    public static bool IndirizzoSpedibile(string email) =>
        !string.IsNullOrEmpty(email) &&
        email.Contains('@') &&
        MailAddress.TryCreate(email, out MailAddress? m) &&
        string.Equals(m.Address, email, StringComparison.Ordinal);

    /// <summary>
    /// The result is uppercase hex, always 64 characters. It is the only form of a token that is
    /// ever written to sessioni, so every lookup must hash the raw token exactly this way.
    /// </summary>
    private static string ImprontaGettone(string gettone) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(gettone)));

    /// <summary>Numero dei conti registrati.</summary>
    public int Quanti() => _store.InLettura(cn =>
    {
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM conti;";
        return Convert.ToInt32(cmd.ExecuteScalar());
    });

    /// <summary>Ruoli ammessi da <see cref="ImpostaRuolo"/>.</summary>
    public static readonly IReadOnlySet<string> Ruoli = new HashSet<string>(StringComparer.Ordinal)
    { "titolare", "utente" };

    public Conto Registra(string email, string password, string ruolo = "utente")
    {
        string norm = Normalizza(email);
        if (!IndirizzoSpedibile(norm))
        {
            throw new ArgumentException("Email non valida.");
        }
        string? debole = Password.Controlla(password, norm);
        if (debole != null)
        {
            throw new ArgumentException(debole);
        }

        // The returned Conto is built before the insert. It carries the normalized email and the
        // creation time taken from the clock, and the same values are written to the row.
        var conto = new Conto(Guid.NewGuid().ToString("n"), norm, ruolo, true, 0, null, _clock.Now);
        // Hashing is done before the transaction opens, so the slow work does not hold the
        // database.
        string impronta = Password.Impronta(password);
        try
        {
            _store.InTransazione((cn, tx) =>
            {
                using var cmd = cn.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = """
                    INSERT INTO conti (conto_id,email,impronta_password,ruolo,attivo,tentativi_falliti,bloccato_fino_a,creato_il)
                    VALUES ($i,$e,$h,$r,1,0,NULL,$c);
                    """;
                cmd.Parameters.AddWithValue("$i", conto.ContoId);
                cmd.Parameters.AddWithValue("$e", conto.Email);
                cmd.Parameters.AddWithValue("$h", impronta);
                cmd.Parameters.AddWithValue("$r", ruolo);
                cmd.Parameters.AddWithValue("$c", conto.CreatoIl.ToString("O"));
                return cmd.ExecuteNonQuery();
            });
        }
        catch (SqliteException e) when (e.SqliteErrorCode == 19)
        {
            // Error code 19 is SQLite's constraint violation. Here it comes from the unique email
            // index, or from the random id primary key, and it is reported as a duplicate email.
            throw new ArgumentException("Esiste già un conto con questa email.");
        }
        return conto;
    }

    /// <summary>
    /// Normalizes the email the same way as at sign-up, then drops the password hash so that it
    /// never leaves the class.
    /// </summary>
    public Conto? PerEmail(string email) => _store.InLettura(cn => LeggiPerEmail(cn, Normalizza(email))?.Conto);

    /// <summary>
    /// Opens its own read. PerIdIn does the same query on a connection that is already open.
    /// </summary>
    public Conto? PerId(string contoId) => _store.InLettura(cn =>
    {
        using var cmd = cn.CreateCommand();
        cmd.CommandText = """
            SELECT conto_id,email,ruolo,attivo,tentativi_falliti,bloccato_fino_a,creato_il
            FROM conti WHERE conto_id=$i;
            """;
        cmd.Parameters.AddWithValue("$i", contoId);
        using SqliteDataReader r = cmd.ExecuteReader();
        if (!r.Read())
        {
            return null;
        }
        return new Conto(
            r.GetString(0),
            r.GetString(1),
            r.GetString(2),
            r.GetInt32(3) == 1,
            r.GetInt32(4),
            r.IsDBNull(5) ? null : DateTimeOffset.Parse(r.GetString(5)),
            DateTimeOffset.Parse(r.GetString(6)));
    });

    /// <summary>
    /// This query also selects impronta_password, so column 2 is the hash and role, active flag,
    /// failures, lock and creation time sit one index later than in the other account queries.
    /// Reading the columns by position means any change to the SELECT list must be mirrored here.
    /// </summary>
    private static Riga? LeggiPerEmail(SqliteConnection cn, string email)
    {
        using var cmd = cn.CreateCommand();
        cmd.CommandText = """
            SELECT conto_id,email,impronta_password,ruolo,attivo,tentativi_falliti,bloccato_fino_a,creato_il
            FROM conti WHERE email=$e;
            """;
        cmd.Parameters.AddWithValue("$e", email);
        using SqliteDataReader r = cmd.ExecuteReader();
        if (!r.Read())
        {
            return null;
        }
        var conto = new Conto(
            r.GetString(0),
            r.GetString(1),
            r.GetString(3),
            r.GetInt32(4) == 1,
            r.GetInt32(5),
            r.IsDBNull(6) ? null : DateTimeOffset.Parse(r.GetString(6)),
            DateTimeOffset.Parse(r.GetString(7)));
        return new Riga(conto, r.GetString(2));
    }

    /// <summary>
    /// Pairs an account with its password hash, for internal use only.
    /// </summary>
    private sealed record Riga(Conto Conto, string ImprontaPassword);

    /// <summary>
    /// On success, returns the account with its counters reset together with the raw token;
    /// otherwise returns a message. Every kind of rejection returns the same "invalid" text, except
    /// an active lock, which reports the minutes left.
    /// </summary>
    public EsitoAccesso Accedi(string email, string password)
    {
        string normalizzata = Normalizza(email);
        DateTimeOffset adesso = _clock.Now;

        // prelettura fuori dalla transazione di scrittura: la verifica della password è
        // costosa e non deve tenere bloccato il database.
        Riga? prelettura = _store.InLettura(cn => LeggiPerEmail(cn, normalizzata));
        // A missing or disabled account still pays for one verification against ImprontaFittizia,
        // and it never touches the failure counter.
        if (prelettura == null || !prelettura.Conto.Attivo)
        {
            // stesso costo anche per i conti inesistenti o spenti.
            Password.Verifica(password, ImprontaFittizia);
            return new EsitoAccesso(null, null, "Email o password non validi.");
        }

        if (prelettura.Conto.BloccatoFinoA is { } fino && fino > adesso)
        {
            // The remaining time is rounded up to whole minutes. For example, 14 minutes 10
            // seconds left shows 15, and 20 seconds left shows 1. While the lock is active, no
            // password is checked and the counter does not grow.
            int minuti = Math.Max(1, (int)Math.Ceiling((fino - adesso).TotalMinutes));
            return new EsitoAccesso(null, null,
                $"Conto bloccato per troppi tentativi falliti. Riprova fra {minuti} minuti.");
        }

        // il gettone si prepara prima della transazione, e solo se la password è valida.
        bool passwordValida = Password.Verifica(password, prelettura.ImprontaPassword);
        string? improntaGettone = null;
        // A token is 32 random bytes in Base64, which is 44 characters with one '=' of padding.
        // '+' and '/' are swapped for '-' and '_' and the padding is trimmed, leaving a
        // 43-character URL-safe string. It is only made and hashed when the password matched.
        string? gettoneCandidato = passwordValida
            ? Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).Replace('+', '-').Replace('/', '_').TrimEnd('=')
            : null;
        if (gettoneCandidato != null)
        {
            improntaGettone = ImprontaGettone(gettoneCandidato);
        }

        // il conto si rilegge dentro la transazione: nel frattempo può essere stato bloccato,
        // spento o aver cambiato password, e fa fede solo ciò che si legge qui.
        return _store.InTransazione((cn, tx) =>
        {
            Riga? fatto = LeggiPerEmail(cn, normalizzata);
            // Repeats the pre-read checks on the fresh row, because the account may have been
            // disabled or locked after the first read.
            if (fatto == null || !fatto.Conto.Attivo)
            {
                return new EsitoAccesso(null, null, "Email o password non validi.");
            }
            if (fatto.Conto.BloccatoFinoA is { } fino && fino > adesso)
            {
                int minuti = Math.Max(1, (int)Math.Ceiling((fino - adesso).TotalMinutes));
                return new EsitoAccesso(null, null,
                    $"Conto bloccato per troppi tentativi falliti. Riprova fra {minuti} minuti.");
            }

            // If the stored hash changed since the pre-read, the verification above was made
            // against a stale hash. The attempt then counts as a failure even when the password
            // matched the old one.
            if (fatto.ImprontaPassword != prelettura.ImprontaPassword
                || !passwordValida)
            {
                int falliti = fatto.Conto.TentativiFalliti + 1;
                // For example, if the stored count is 4, this failure makes 5 and locks until now
                // plus fifteen minutes. Nothing resets the count when a lock expires, so at 5 or
                // more every further failure locks again at once, until a successful login sets it
                // back to zero.
                DateTimeOffset? fino2 = falliti >= TentativiPrimaDelBlocco ? adesso + DurataBlocco : null;
                using var cmd = cn.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = "UPDATE conti SET tentativi_falliti=$t, bloccato_fino_a=$b WHERE conto_id=$i;";
                cmd.Parameters.AddWithValue("$t", falliti);
                cmd.Parameters.AddWithValue("$b", (object?)fino2?.ToString("O") ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$i", fatto.Conto.ContoId);
                cmd.ExecuteNonQuery();
                return new EsitoAccesso(null, null, "Email o password non validi.");
            }

            // A successful login clears both the failure count and any expired lock.
            using (var cmd = cn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "UPDATE conti SET tentativi_falliti=0, bloccato_fino_a=NULL WHERE conto_id=$i;";
                cmd.Parameters.AddWithValue("$i", fatto.Conto.ContoId);
                cmd.ExecuteNonQuery();
            }

            // Only the hash is stored. chiusa_il is left null, which is what marks the session as
            // open.
            using (var cmd = cn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "INSERT INTO sessioni (impronta_gettone,conto_id,creata_il,scade_il) VALUES ($h,$c,$a,$s);";
                cmd.Parameters.AddWithValue("$h", improntaGettone);
                cmd.Parameters.AddWithValue("$c", fatto.Conto.ContoId);
                cmd.Parameters.AddWithValue("$a", adesso.ToString("O"));
                cmd.Parameters.AddWithValue("$s", (adesso + DurataSessione).ToString("O"));
                cmd.ExecuteNonQuery();
            }

            // The returned account reflects the reset just written, without reading the row again.
            Conto aperto = fatto.Conto with { TentativiFalliti = 0, BloccatoFinoA = null };
            return new EsitoAccesso(aperto, gettoneCandidato, null);
        });
    }

    /// <summary>Il conto di un gettone vivo, o null. È la credenziale di ogni chiamata successiva.</summary>
    public Conto? DaGettone(string gettone)
    {
        // An empty or blank token is rejected before any hashing or database access.
        if (string.IsNullOrWhiteSpace(gettone))
        {
            return null;
        }
        string impronta = ImprontaGettone(gettone);
        DateTimeOffset adesso = _clock.Now;
        return _store.InLettura(cn =>
        {
            using var cmd = cn.CreateCommand();
            cmd.CommandText = """
                SELECT c.conto_id,c.email,c.ruolo,c.attivo,c.tentativi_falliti,c.bloccato_fino_a,c.creato_il,s.scade_il,s.chiusa_il
                FROM sessioni s JOIN conti c ON c.conto_id = s.conto_id
                WHERE s.impronta_gettone=$h;
                """;
            cmd.Parameters.AddWithValue("$h", impronta);
            using SqliteDataReader r = cmd.ExecuteReader();
            if (!r.Read())
            {
                return null;
            }
            // A session closed by logout, a password change or disabling the account is refused,
            // even if it has not yet expired.
            if (!r.IsDBNull(8))
            {
                return null;
            }
            // Expiry is compared as a parsed time against the clock, not as text.
            if (DateTimeOffset.Parse(r.GetString(7)) <= adesso)
            {
                return null;
            }
            // A disabled account is refused here even if a session was left open. A login lock, by
            // contrast, does not end sessions that already exist.
            if (r.GetInt32(3) != 1)
            {
                return null;
            }
            return new Conto(
                r.GetString(0),
                r.GetString(1),
                r.GetString(2),
                true,
                r.GetInt32(4),
                r.IsDBNull(5) ? null : DateTimeOffset.Parse(r.GetString(5)),
                DateTimeOffset.Parse(r.GetString(6)));
        });
    }

    /// <summary>
    /// Returns null on success or a message to show. The old password is verified before the new
    /// hash is written, and success closes every open session of the account.
    /// </summary>
    public string? CambiaPassword(string contoId, string vecchia, string nuova)
    {
        // i controlli costosi si fanno fuori dalla transazione; dentro si verifica solo
        // che l'impronta non sia cambiata nel frattempo.
        Riga? prelettura = _store.InLettura(cn =>
        {
            // PerIdIn does not select the hash, so the account found by id is read again by its
            // email to obtain it.
            Conto? conto = PerIdIn(cn, contoId);
            return conto == null ? null : LeggiPerEmail(cn, conto.Email);
        });
        if (prelettura == null)
        {
            return "Conto inesistente.";
        }
        string? debole = Password.Controlla(nuova, prelettura.Conto.Email);
        if (debole != null)
        {
            return debole;
        }
        // The checks run in this order: strength of the new password, equality with the old one,
        // and only then the costly verification of the old one.
        if (vecchia == nuova)
        {
            return "La nuova password è uguale a quella vecchia.";
        }
        if (!Password.Verifica(vecchia, prelettura.ImprontaPassword))
        {
            return "La password attuale non è corretta.";
        }

        string nuovaImpronta = Password.Impronta(nuova);
        DateTimeOffset adesso = _clock.Now;

        return _store.InTransazione((cn, tx) =>
        {
            Riga? fatto = LeggiPerEmail(cn, prelettura.Conto.Email);
            // If the hash changed after the pre-read, the old password verified above is stale, so
            // the change is refused with the same message as a wrong password.
            if (fatto == null || fatto.ImprontaPassword != prelettura.ImprontaPassword)
            {
                return "La password attuale non è corretta.";
            }
            using (var cmd = cn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "UPDATE conti SET impronta_password=$h WHERE conto_id=$i;";
                cmd.Parameters.AddWithValue("$h", nuovaImpronta);
                cmd.Parameters.AddWithValue("$i", contoId);
                cmd.ExecuteNonQuery();
            }
            // i gettoni già emessi si chiudono tutti, senza aspettare la scadenza.
            using (var cmd = cn.CreateCommand())
            {
                cmd.Transaction = tx;
                // This also closes the session used to make the change, so the caller must log in
                // again.
                cmd.CommandText = "UPDATE sessioni SET chiusa_il=$q WHERE conto_id=$i AND chiusa_il IS NULL;";
                cmd.Parameters.AddWithValue("$q", adesso.ToString("O"));
                cmd.Parameters.AddWithValue("$i", contoId);
                cmd.ExecuteNonQuery();
            }
            return null;
        });
    }

    /// <summary>
    /// Same query and column order as PerId, but it runs on the caller's connection inside an
    /// existing read.
    /// </summary>
    private static Conto? PerIdIn(SqliteConnection cn, string contoId)
    {
        using var cmd = cn.CreateCommand();
        cmd.CommandText = """
            SELECT conto_id,email,ruolo,attivo,tentativi_falliti,bloccato_fino_a,creato_il
            FROM conti WHERE conto_id=$i;
            """;
        cmd.Parameters.AddWithValue("$i", contoId);
        using SqliteDataReader r = cmd.ExecuteReader();
        if (!r.Read())
        {
            return null;
        }
        return new Conto(
            r.GetString(0),
            r.GetString(1),
            r.GetString(2),
            r.GetInt32(3) == 1,
            r.GetInt32(4),
            r.IsDBNull(5) ? null : DateTimeOffset.Parse(r.GetString(5)),
            DateTimeOffset.Parse(r.GetString(6)));
    }

    /// <summary>Tutti i conti, attivi o no, in ordine di creazione.</summary>
    public IReadOnlyList<Conto> Elenco() => _store.InLettura<IReadOnlyList<Conto>>(cn =>
    {
        var accolta = new List<Conto>();
        using var cmd = cn.CreateCommand();
        // The order is that of the stored round-trip timestamp text, compared as strings.
        cmd.CommandText = """
            SELECT conto_id,email,ruolo,attivo,tentativi_falliti,bloccato_fino_a,creato_il
            FROM conti ORDER BY creato_il;
            """;
        using SqliteDataReader r = cmd.ExecuteReader();
        while (r.Read())
        {
            accolta.Add(new Conto(
                r.GetString(0),
                r.GetString(1),
                r.GetString(2),
                r.GetInt32(3) == 1,
                r.GetInt32(4),
                r.IsDBNull(5) ? null : DateTimeOffset.Parse(r.GetString(5)),
                DateTimeOffset.Parse(r.GetString(6))));
        }
        return accolta;
    });

    /// <summary>Promuove o degrada. <c>null</c> se riuscita, altrimenti il messaggio d'errore.</summary>
    public string? ImpostaRuolo(string contoId, string ruolo)
    {
        // The role name must match a member of Ruoli exactly, letter case included.
        if (!Ruoli.Contains(ruolo))
        {
            return $"Ruolo «{ruolo}» sconosciuto. Ammessi: {string.Join(", ", Ruoli)}.";
        }
        return _store.InTransazione((cn, tx) =>
        {
            // l'ultimo titolare attivo non può perdere il ruolo.
            using (var cmd = cn.CreateCommand())
            {
                cmd.Transaction = tx;
                // Counts active owners other than the target. For example, with one active owner
                // A, demoting A finds 0 others and is refused, while setting A to owner again
                // passes because the new role is titolare.
                cmd.CommandText = "SELECT COUNT(*) FROM conti WHERE ruolo='titolare' AND attivo=1 AND conto_id<>$i;";
                cmd.Parameters.AddWithValue("$i", contoId);
                int altri = Convert.ToInt32(cmd.ExecuteScalar());
                if (ruolo != "titolare" && altri == 0)
                {
                    return "È l'ultimo titolare: toglierlo lascerebbe l'installazione senza nessuno che possa amministrarla.";
                }
            }
            using var w = cn.CreateCommand();
            w.Transaction = tx;
            w.CommandText = "UPDATE conti SET ruolo=$r WHERE conto_id=$i;";
            w.Parameters.AddWithValue("$r", ruolo);
            w.Parameters.AddWithValue("$i", contoId);
            // When no row matched the id, the update affects nothing, and this is reported as a
            // missing account.
            return w.ExecuteNonQuery() == 1 ? null : "Conto inesistente.";
        });
    }

    /// <summary>Blocca o rimette in servizio. <c>null</c> se riuscita, altrimenti il messaggio d'errore.</summary>
    public string? ImpostaAttivo(string contoId, bool attivo)
    {
        // Enabling is never refused. Disabling is refused when no other active owner would remain,
        // and then closes the account's open sessions in the same transaction.
        return _store.InTransazione((cn, tx) =>
        {
            if (!attivo)
            {
                using var cmd = cn.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = "SELECT COUNT(*) FROM conti WHERE ruolo='titolare' AND attivo=1 AND conto_id<>$i;";
                cmd.Parameters.AddWithValue("$i", contoId);
                // Zero other active owners means this change could leave the installation with
                // none.
                if (Convert.ToInt32(cmd.ExecuteScalar()) == 0)
                {
                    return "È l'ultimo titolare attivo: bloccarlo lascerebbe l'installazione senza nessuno che possa amministrarla.";
                }
            }
            using var w = cn.CreateCommand();
            w.Transaction = tx;
            w.CommandText = "UPDATE conti SET attivo=$a WHERE conto_id=$i;";
            w.Parameters.AddWithValue("$a", attivo ? 1 : 0);
            w.Parameters.AddWithValue("$i", contoId);
            // The existence check comes after the owner check. For an unknown id, the owner
            // message can therefore win when no active owner exists.
            if (w.ExecuteNonQuery() != 1)
            {
                return "Conto inesistente.";
            }
            // spegnendo il conto si chiudono anche tutte le sessioni aperte.
            if (!attivo)
            {
                using var u = cn.CreateCommand();
                u.Transaction = tx;
                u.CommandText = "UPDATE sessioni SET chiusa_il=$q WHERE conto_id=$i AND chiusa_il IS NULL;";
                u.Parameters.AddWithValue("$q", _clock.Now.ToString("o"));
                u.Parameters.AddWithValue("$i", contoId);
                u.ExecuteNonQuery();
            }
            return null;
        });
    }

    /// <summary>Chiude la sessione del gettone.</summary>
    public void Esci(string gettone)
    {
        // A blank token is ignored without touching the database.
        if (string.IsNullOrWhiteSpace(gettone))
        {
            return;
        }
        string impronta = ImprontaGettone(gettone);
        DateTimeOffset adesso = _clock.Now;
        _store.InTransazione((cn, tx) =>
        {
            using var cmd = cn.CreateCommand();
            cmd.Transaction = tx;
            // An unknown token or one already closed matches no row, so the call quietly does
            // nothing, and an earlier closing time is never overwritten.
            cmd.CommandText = "UPDATE sessioni SET chiusa_il=$q WHERE impronta_gettone=$h AND chiusa_il IS NULL;";
            cmd.Parameters.AddWithValue("$q", adesso.ToString("O"));
            cmd.Parameters.AddWithValue("$h", impronta);
            return cmd.ExecuteNonQuery();
        });
    }
}
