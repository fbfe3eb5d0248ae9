/*
 * Queues service e-mails in the avvisi_email SQLite table, one row per key, and records what
 * happens to each. Raccogli scans registered trials to queue trial-ending notices and has
 * withdrawals queue their reminders. A sender reads DaMandare, asks PercheNonPiu whether each
 * notice still applies, and then closes it with Segna or counts a failure with TentativoFallito.
 * Both updates touch only rows still in 'da-mandare', so a closed notice never reopens. Times are
 * stored as UTC round-trip strings of fixed width, so ordering by creato_il as text is also
 * chronological.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Zalvoro.V2.Engine;

namespace Zalvoro.V2.Commerce;

/// <summary>
/// Gli avvisi che il negozio deve far arrivare per <b>servizio</b> — non per vendere —
/// e il loro registro.
///
/// <para>Tutto idempotente e raccolto, mai depositato: la raccolta gira a ogni avvio e
/// accoda solo ciò che manca, e di ogni avviso c'è <b>una sola riga con la sua
/// chiave</b>.</para>
/// </summary>
public sealed partial class AvvisiDiServizio
{
    /// <summary>
    /// Dopo quanto tempo dalla prova registrata si avvisa che sta per finire.
    /// </summary>
    public static readonly TimeSpan GiornoDellaProva = TimeSpan.FromDays(6);

    public static readonly TimeSpan ValiditaPagamento = TimeSpan.FromDays(14);

    /// <summary>Dopo quanti tentativi falliti un avviso passa a <c>'non-spedito'</c>.</summary>
    public const int TentativiMassimi = 5;

    /// <summary>
    /// Subscription states that count as a live subscription in the trial check. The comparison is
    /// ordinal, so the case must match exactly.
    /// </summary>
    private static readonly HashSet<string> StatiAttivi = new(StringComparer.Ordinal) { "active", "trialing" };

    private readonly ZalvoroStore _store;
    private readonly IClock _clock;
    private readonly Commercio _commercio;

    public AvvisiDiServizio(ZalvoroStore store, IClock clock, Commercio commercio)
    {
        _store = store;
        _clock = clock;
        _commercio = commercio;
    }

    /// <summary>
    /// Accoda un avviso la prima volta; se c'era già (stessa <c>chiave</c>) non fa nulla.
    /// </summary>
    private void Accoda(string chiave, string tipo, string contoId, string riferimento,
        IReadOnlyDictionary<string, string> dati, DateTimeOffset? validoFino)
        => _store.InTransazione((cn, tx) => { Accoda(cn, tx, chiave, tipo, contoId, riferimento, dati, _clock.Now, validoFino); return 0; });

    /// <summary>
    /// La coda stessa, dentro una transazione già aperta.
    /// </summary>
    internal static void Accoda(SqliteConnection cn, SqliteTransaction tx, string chiave, string tipo,
        string contoId, string riferimento, IReadOnlyDictionary<string, string> dati, DateTimeOffset adesso, DateTimeOffset? validoFino = null)
    {
        using SqliteCommand can = cn.CreateCommand();
        // Microsoft.Data.Sqlite rejects a command on a connection with an open transaction unless
        // the command is enlisted in that transaction.
        can.Transaction = tx;
        // ON CONFLICT(chiave) DO NOTHING keeps the first row written for a key. A later call with
        // other data or a later validoFino changes nothing.
        can.CommandText = """
            INSERT INTO avvisi_email (chiave, tipo, conto_id, riferimento, dati_json, creato_il, valido_fino, stato)
            VALUES ($k, $t, $c, $r, $d, $q, $v, $s) ON CONFLICT(chiave) DO NOTHING;
            """;
        can.Parameters.AddWithValue("$k", chiave);
        can.Parameters.AddWithValue("$t", tipo);
        can.Parameters.AddWithValue("$c", contoId);
        can.Parameters.AddWithValue("$r", riferimento);
        // The data goes in as a JSON object of strings, which Leggi deserialises back into the
        // same dictionary shape.
        can.Parameters.AddWithValue("$d", JsonSerializer.Serialize(dati));
        can.Parameters.AddWithValue("$q", adesso.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
        // A missing deadline is stored as an empty string, not NULL. Leggi turns that empty string
        // back into null.
        can.Parameters.AddWithValue("$v", validoFino?.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture) ?? "");
        can.Parameters.AddWithValue("$s", "da-mandare");
        can.ExecuteNonQuery();
    }

    /// <summary>
    /// One key per invoice, so each invoice gets at most one failed-payment notice: invoice "F1"
    /// gives "pagamento-non-riuscito|F1".
    /// </summary>
    public static string ChiavePagamento(string fattura)
        => "pagamento-non-riuscito|" + fattura;

    /// <summary>
    /// The period end is part of the key, so cancelling again for a different period makes a new
    /// notice. A null end gives "disdetta|S1|-".
    /// </summary>
    public static string ChiaveDisdetta(string abbonamentoId, DateTimeOffset? finePeriodo)
        => "disdetta|" + abbonamentoId + "|" + (finePeriodo is { } f ? AvvisiDiServizio.Iso(f) : "-");

    /// <summary>
    /// Converting to UTC first makes the same instant give the same string whatever its offset,
    /// which keeps keys stable.
    /// </summary>
    public static string Iso(DateTimeOffset d)
        => d.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);

    /// <summary>
    /// Rileva gli avvisi e li accoda: la prova in scadenza, il promemoria del recesso senza risposta.
    /// <b>Idempotente</b> (stessa chiave due volte, una riga sola), e va chiamata a
    /// ogni avvio: raccolta, mai depositata.
    ///
    /// <para>La chiave della prova è la <b>licenza</b>: lo stesso avviso non si ripete mai due volte.
    /// Restituisce quanti avvisi sono stati aggiunti.</para>
    /// </summary>
    public int Raccogli()
    {
        // Read once, so every check in this run uses the same instant.
        DateTimeOffset adesso = _clock.Now;
        // The result is the row count after minus the row count before. Duplicates are ignored on
        // insert, so only genuinely new rows add to it.
        int prima = Conta();
        foreach (ProvaRegistrata pr in _commercio.ProveDiZalvoro.Tutte())
        {
            // Skips cancelled trials and trials younger than six days: a trial created on day 0 is
            // skipped on day 5 and qualifies from day 6.
            if (pr.Annullata || adesso < pr.CreataIl + GiornoDellaProva) continue;
            Licenza? l = _commercio.Licenze.PerId(pr.LicenzaId);
            // The licence must exist, have an expiry, not be revoked, and not have expired yet.
            // That expiry also becomes the notice's deadline.
            if (l is not { ScadeIl: { } s, RevocataIl: null } || adesso >= s) continue;
            // The key is the licence id, so running this again at every start never queues a
            // second trial notice for the same licence.
            Accoda("prova-in-scadenza|" + pr.LicenzaId, "prova-in-scadenza", pr.ContoId, pr.LicenzaId,
                new Dictionary<string, string> { ["fine"] = Iso(s) }, s);
        }
        RaccogliScatole(adesso);
        // Withdrawal reminders are queued by the withdrawals component, which is handed every
        // holder account.
        _commercio.Recessi.AccodaPromemoria(Titolari());
        return Conta() - prima;
    }

    /// <summary>
    /// I conti con ruolo di titolare — <b>tutti</b>, anche più d'uno.
    /// </summary>
    public IReadOnlyList<string> Titolari()
    {
        var r = new List<string>();
        // The role must equal "titolare" exactly. The ids are copied into a new list, so the
        // caller gets a snapshot of the accounts.
        r.AddRange(_commercio.Conti.Elenco().Where(c => c.Ruolo == "titolare").Select(c => c.ContoId));
        return r.AsReadOnly();
    }

    // ------------------------------------------------------------- la consegna

    private int Conta()
        => _store.InLettura(cn =>
        {
            using SqliteCommand can = cn.CreateCommand();
            // Counts rows in every state, not just pending ones, which is what the before/after
            // difference in Raccogli needs.
            can.CommandText = "SELECT COUNT(*) FROM avvisi_email;";
            return Convert.ToInt32(can.ExecuteScalar(), CultureInfo.InvariantCulture);
        });

    /// <summary>Cosa c'è da mandare, dal più vecchio.</summary>
    public IReadOnlyList<AvvisoDiServizio> DaMandare()
        => Leggi("WHERE stato=$s ORDER BY creato_il", ("$s", "da-mandare"));

    /// <summary>
    /// Se un avviso in coda <b>non ha più senso</b>, o null se ce l'ha ancora
    /// (allora si prova a mandarlo). Tre modi di non averne più.
    ///
    /// <para><b>Il tempo ha passato la sua ora</b> — <see cref="AvvisoDiServizio.ValidoFino"/>
    /// è superata: <b>scaduto</b>. Un termine mai scritto non qualifica nulla.</para>
    ///
    /// <para><b>Il conto non c'è più</b> — si segna e si lascia.</para>
    ///
    /// <para><b>La fonte non ha più autorità</b> — il recesso è chiuso, la licenza non è
    /// attiva, la sospensione sciolta, la fattura pagata nel frattempo, la
    /// disdetta ritirata, la prova venuta meno.</para>
    /// </summary>
    public (string Stato, string Motivo)? PercheNonPiu(AvvisoDiServizio a)
    {
        DateTimeOffset adesso = _clock.Now;
        // The checks run in order: deadline, then account, then type. The comparison is strict, so
        // a notice is still valid at exactly its deadline, and one with no deadline never expires
        // here.
        if (a.ValidoFino is { } fino && adesso > fino) return ("scaduto", "passato il momento in cui serviva");
        if (_commercio.Conti.PerId(a.ContoId) is null) return ("superato", "il conto non c'è più");
        switch (a.Tipo)
        {
            // These notice types stay valid once the deadline and account checks pass.
            case "recesso-ricevuto":
                return null;
            case "scatola-scaduta":
                return PercheNonPiuScatola(a, adesso);
            case "recesso-promemoria":
            {
                RecessoValutato? recesso = _commercio.Recessi.Valutato(a.Riferimento);
                // A withdrawal that can't be found is treated the same as a closed one.
                if (recesso is null || !recesso.Aperto) return ("superato", "il recesso è chiuso");
                return null;
            }
            case "contestazione-aperta":
            case "contestazione-chiusa":
            case "rinnovo-con-contestazione":
            case "stripe-permesso-mancante":
                return null;
            case "licenza-riattivata":
            {
                // A notice missing the "licenza" data field is looked up with an empty id.
                Licenza? licenza = _commercio.Licenze.PerId(a.Dato("licenza") ?? "");
                if (licenza is null || licenza.RevocataIl is not null) return ("superato", "la licenza non è attiva");
                return null;
            }
            case "licenza-sospesa":
            {
                Licenza? licenza = _commercio.Licenze.PerId(a.Dato("licenza") ?? "");
                if (licenza is null || !licenza.Sospesa) return ("superato", "la licenza non è più sospesa");
                return null;
            }
            case "pagamento-non-riuscito":
            {
                string? fattura = a.Dato("fattura");
                // A paid invoice is checked first, so it closes the notice even when the
                // subscription still exists.
                if (fattura is not null && _commercio.Vendite.IncassoPerId(fattura) is not null)
                    return ("superato", "la fattura è stata pagata");
                Abbonamento? abbonamento = _commercio.Vendite.AbbonamentoPerId(a.Riferimento);
                // A subscription that is missing or in state "canceled" ends the notice.
                if (abbonamento is null || abbonamento.Stato == "canceled") return ("superato", "l'abbonamento è chiuso");
                return null;
            }
            case "disdetta":
            {
                Abbonamento? abbonamento = _commercio.Vendite.AbbonamentoPerId(a.Riferimento);
                if (abbonamento is null || !abbonamento.Disdetto) return ("superato", "la disdetta è stata ritirata");
                return null;
            }
            case "prova-in-scadenza":
            {
                Licenza? licenza = _commercio.Licenze.PerId(a.Riferimento);
                if (licenza is null || licenza.RevocataIl is not null) return ("superato", "la prova è stata revocata");
                // A licence with no expiry, or one already past it, marks the notice scaduto
                // rather than superato.
                if (licenza.ScadeIl is not { } scade || adesso >= scade) return ("scaduto", "la prova è già finita");
                ProvaRegistrata? prova = _commercio.ProveDiZalvoro.PerLicenza(a.Riferimento);
                // A trial record that is missing does not block sending. Only an explicitly
                // cancelled trial does.
                if (prova is not null && prova.Annullata) return ("superato", "la prova è stata annullata");
                Vendite vendite = _commercio.Vendite;
                // Any active or trialing subscription whose price-list entry is for Zalvoro makes
                // the notice pointless. A code not found in the list yields null and does not
                // match.
                if (vendite.AbbonamentiDi(a.ContoId).Any(x =>
                        StatiAttivi.Contains(x.Stato) && vendite.Listino.Voce(x.Codice)?.Prodotto == "Zalvoro"))
                    return ("superato", "il conto ha già un abbonamento a Zalvoro");
                return null;
            }
            default:
                // An unrecognised type is closed instead of being retried forever.
                return ("superato", "tipo «" + a.Tipo + "» sconosciuto");
        }
    }

    /// <summary>Mandato, oppure chiuso con un altro stato — non riproviamo.</summary>
    public void Segna(string chiave, string stato, string email = "", string errore = "")
        => _store.InTransazione((cn, tx) =>
        {
            using SqliteCommand can = cn.CreateCommand();
            can.Transaction = tx;
            // An empty email keeps the address already stored, and mandato_il is set only for
            // state 'mandato'. ultimo_errore is always overwritten, including with an empty
            // string.
            can.CommandText = """
                UPDATE avvisi_email SET stato=$s, email=CASE WHEN $e='' THEN email ELSE $e END,
                    ultimo_errore=$x, mandato_il=CASE WHEN $s='mandato' THEN $q ELSE mandato_il END
                WHERE chiave=$k AND stato='da-mandare';
                """;
            can.Parameters.AddWithValue("$s", stato);
            can.Parameters.AddWithValue("$e", email);
            can.Parameters.AddWithValue("$x", errore);
            can.Parameters.AddWithValue("$q", AvvisiDiServizio.Iso(_clock.Now));
            can.Parameters.AddWithValue("$k", chiave);
            return can.ExecuteNonQuery();
        });

    /// <summary>
    /// Un tentativo non riuscito: si conta e se ne annota il motivo; al
    /// <see cref="TentativiMassimi"/>-esimo l'avviso passa a <c>'non-spedito'</c>.
    /// </summary>
    public void TentativoFallito(string chiave, string motivo)
        => _store.InTransazione((cn, tx) =>
        {
            using SqliteCommand can = cn.CreateCommand();
            can.Transaction = tx;
            // tentativi+1 is compared with the old value, so attempts 1 to 4 stay pending and the
            // fifth failure sets 'non-spedito'. Rows that are no longer pending are left alone.
            can.CommandText = """
                UPDATE avvisi_email SET tentativi=tentativi+1, ultimo_errore=$x,
                    stato=CASE WHEN tentativi+1 >= $m THEN 'non-spedito' ELSE stato END
                WHERE chiave=$k AND stato='da-mandare';
                """;
            // Only the first 300 characters of the reason are stored.
            can.Parameters.AddWithValue("$x", motivo.Length > 300 ? motivo[..300] : motivo);
            can.Parameters.AddWithValue("$m", TentativiMassimi);
            can.Parameters.AddWithValue("$k", chiave);
            return can.ExecuteNonQuery();
        });

    public AvvisoDiServizio? PerChiave(string chiave)
        => Leggi("WHERE chiave=$k", ("$k", chiave)).FirstOrDefault();

    /// <summary>
    /// The limit is clamped to the range 1 to 2000: 0 becomes 1 and 5000 becomes 2000.
    /// </summary>
    public IReadOnlyList<AvvisoDiServizio> Registro(int quanti = 200)
        => Leggi("ORDER BY creato_il DESC LIMIT $n", ("$n", Math.Clamp(quanti, 1, 2000)));

    private IReadOnlyList<AvvisoDiServizio> Leggi(string dove, params (string, object)[] parametri)
        => _store.InLettura(cn =>
        {
            using SqliteCommand can = cn.CreateCommand();
            // The clause is appended after FROM and its values are bound as parameters. The column
            // order here must match the reader indexes below.
            can.CommandText = "SELECT chiave, tipo, conto_id, riferimento, dati_json, creato_il, valido_fino, stato, tentativi, ultimo_errore, email, mandato_il FROM avvisi_email " + dove + ";";
            foreach ((string p, object v) in parametri) can.Parameters.AddWithValue(p, v);
            using SqliteDataReader r = can.ExecuteReader();
            var qs = new List<AvvisoDiServizio>();
            while (r.Read())
            {
                // A stored JSON null becomes an empty dictionary.
                var dati = JsonSerializer.Deserialize<Dictionary<string, string>>(r.GetString(4)) ?? [];
                // Every column is read as a string, so timestamps must be the ISO text written by
                // Accoda and Segna. Empty deadline and sent-at fields come back as null.
                qs.Add(new AvvisoDiServizio(r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3),
                    dati, DateTimeOffset.Parse(r.GetString(5), CultureInfo.InvariantCulture),
                    r.GetString(6).Length > 0 ? DateTimeOffset.Parse(r.GetString(6), CultureInfo.InvariantCulture) : null,
                    r.GetString(7), r.GetInt32(8), r.GetString(9), r.GetString(10),
                    r.GetString(11).Length > 0 ? DateTimeOffset.Parse(r.GetString(11), CultureInfo.InvariantCulture) : null));
            }
            return qs;
        });
}
