using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Zalvoro.V2.Engine;

namespace Zalvoro.V2.Commerce;

/// <summary>
/// L'agenda delle mail di servizio ai conti: la prova in scadenza, la scatola scaduta, il pagamento non
/// riuscito, la disdetta. Non le manda: le accoda nella tabella <c>avvisi_email</c>, e chi spedisce le
/// legge con <see cref="DaMandare"/>, le chiude con <see cref="Segna"/> o <see cref="TentativoFallito"/>.
///
/// <para><b>CHIAVE UNICA per evento</b>: ri-scandire non duplica — <see cref="ChiaveDisdetta"/> (id
/// dell'abbonamento + fine-periodo), <see cref="ChiavePagamento"/> (id della fattura) e le chiavi di
/// <see cref="Raccogli"/> stanno nella tabella, e <c>ON CONFLICT DO NOTHING</c> scarta il secondo.
/// </para>
/// </summary>
public sealed class AvvisiDiServizio
{
    private readonly ZalvoroStore _store;
    private readonly IClock _clock;
    private readonly Commercio _commercio;

    public AvvisiDiServizio(ZalvoroStore store, IClock clock, Commercio commercio)
    {
        _store = store; _clock = clock; _commercio = commercio;
    }

    /// <summary>Quanti tentativi prima di rinunciare — uno solo dice poco (un disco sfuma, la coda esce, il
    /// giro è successivo), troppi muovono la posta alla cieca (un indirizzo che non esiste).</summary>
    public const int TentativiMassimi = 5;

    /// <summary>Da quanti giorni dall'inizio della prova si avvisa che sta per scadere.</summary>
    public static readonly TimeSpan GiornoDellaProva = TimeSpan.FromDays(6);

    /// <summary>Per quanto tempo dopo la scadenza di una scatola l'avviso resta valido.</summary>
    public static readonly TimeSpan FinestraScatola = TimeSpan.FromDays(30);

    public static readonly TimeSpan ValiditaPagamento = TimeSpan.FromDays(14);

    private static readonly HashSet<string> StatiAttivi = new(StringComparer.Ordinal) { "active", "trialing" };

    /// <summary>Mette in agenda un avviso, e lo fa UNA volta sola: con la chiave unica
    /// <c>ON CONFLICT DO NOTHING</c> scarta il secondo — è RIPETIBILE, chi manda non teme il doppio.
    /// Senza transazione propria: il chiamante tiene la sua.
    /// </summary>
    internal static void Accoda(SqliteConnection cn, SqliteTransaction tx, string chiave, string tipo,
        string contoId, string riferimento, IReadOnlyDictionary<string, string> dati, DateTimeOffset adesso,
        DateTimeOffset? validoFino)
    {
        using SqliteCommand x = cn.CreateCommand();
        x.Transaction = tx;
        x.CommandText = "INSERT INTO avvisi_email (chiave, tipo, conto_id, riferimento, dati_json, creato_il, valido_fino, stato)\r\n"
            + "VALUES ($k, $t, $c, $r, $d, $q, $v, $s) ON CONFLICT(chiave) DO NOTHING;";
        x.Parameters.AddWithValue("$k", chiave);
        x.Parameters.AddWithValue("$t", tipo);
        x.Parameters.AddWithValue("$c", contoId);
        x.Parameters.AddWithValue("$r", riferimento);
        x.Parameters.AddWithValue("$d", JsonSerializer.Serialize(dati));
        x.Parameters.AddWithValue("$q", adesso.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
        x.Parameters.AddWithValue("$v", validoFino is { } f ? f.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture) : "");
        x.Parameters.AddWithValue("$s", "da-mandare");
        x.ExecuteNonQuery();
    }

    /// <summary>Accoda un avviso in una transazione propria, con l'ora dell'orologio.</summary>
    private void Accoda(string chiave, string tipo, string contoId, string riferimento,
        IReadOnlyDictionary<string, string> dati, DateTimeOffset? validoFino)
    {
        _store.InTransazione((cn, tx) => { Accoda(cn, tx, chiave, tipo, contoId, riferimento, dati, _clock.Now, validoFino); return 0; });
    }

    /// <summary>La chiave del pagamento non riuscito di quella fattura — chiave UNICA: ritrovare la stessa
    /// fattura non accoda un secondo avviso.</summary>
    public static string ChiavePagamento(string fattura) => "pagamento-non-riuscito|" + fattura;

    /// <summary>La chiave dell'avviso di disdetta di quell'abbonamento a quella fine-periodo: rende UNICO
    /// l'evento, e l'<c>INSERT … ON CONFLICT DO NOTHING</c> regge i rilanci.</summary>
    public static string ChiaveDisdetta(string abbonamentoId, DateTimeOffset? finePeriodo) =>
        "disdetta|" + abbonamentoId + "|" + (finePeriodo == null ? "-" : Iso(finePeriodo.Value));

    /// <summary>Le date da chiave: sempre UTC, mai accento locale.</summary>
    public static string Iso(DateTimeOffset d) => d.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);

    /// <summary>
    /// Accoda gli avvisi di prova in scadenza e di scatola scaduta; restituisce quanti ne sono stati aggiunti.
    /// </summary>
    public int Raccogli()
    {
        var oggi = _clock.Now;
        var prima = Conta();

        // LE PROVE IN SCADENZA: dal giorno della prova fino alla fine della licenza.
        foreach (var p in _commercio.ProveDiZalvoro.Tutte())
        {
            if (p.Annullata) continue;
            if (oggi < p.CreataIl + GiornoDellaProva) continue; // il giorno della prova sta davanti, non dietro
            var l = _commercio.Licenze.PerId(p.LicenzaId);
            if (l == null || l.RevocataIl != null || l.ScadeIl is not { } fine) continue;
            if (oggi >= fine) continue; // già scaduta: non c'è più nulla da avvisare

            Accoda("prova-in-scadenza|" + p.LicenzaId, "prova-in-scadenza", p.ContoId, p.LicenzaId,
                new Dictionary<string, string> { ["fine"] = Iso(fine) }, fine);
        }

        // LE SCATOLE SCADUTE: dentro la FinestraScatola dopo la scadenza, e solo se c'è un conto da avvisare.
        foreach (var l in _commercio.Licenze.Tutte("Quaravia"))
        {
            if (!l.Scatola) continue;
            if (l.RevocataIl != null || l.ScadeIl is not { } scade) continue;
            if (l.ContoId.Length == 0) continue;
            if (oggi < scade || oggi > scade + FinestraScatola) continue;

            var ferma = scade.AddDays(Math.Max(0, l.TolleranzaGiorni));
            Accoda("scatola-scaduta|" + l.LicenzaId + "|" + Iso(scade),
                "scatola-scaduta", l.ContoId, l.LicenzaId,
                new Dictionary<string, string> { ["scade"] = Iso(scade), ["ferma"] = Iso(ferma), ["intestatario"] = l.Intestatario },
                scade + FinestraScatola); // oltre la finestra non c'è più nulla a cui legarla
        }

        return Conta() - prima;
    }

    private int Conta()
    {
        return _store.InLettura(cn =>
        {
            using var c = cn.CreateCommand();
            c.CommandText = "SELECT COUNT(*) FROM avvisi_email;";
            return Convert.ToInt32(c.ExecuteScalar(), CultureInfo.InvariantCulture);
        });
    }

    /// <summary>Gli avvisi ancora da mandare, nell'ordine in cui sono stati creati.</summary>
    public IReadOnlyList<AvvisoDiServizio> DaMandare() => Leggi("WHERE stato=$s ORDER BY creato_il", ("$s", "da-mandare"));

    /// <summary>
    /// PERCHÉ un avviso in coda non va più mandato — SUPERATO (la prova che è diventata un abbonamento,
    /// la disdetta ritirata, la licenza rinnovata, la fattura pagata) o SCADUTO (passato il momento in cui
    /// serviva); <c>null</c> se va ancora mandato.
    /// </summary>
    public (string Stato, string Motivo)? PercheNonPiu(AvvisoDiServizio a)
    {
        var oggi = _clock.Now;
        if (a.ValidoFino is { } fine && oggi > fine)
            return ("scaduto", "passato il momento in cui serviva");
        if (_commercio.Conti.PerId(a.ContoId) == null)
            return ("superato", "il conto non c'è più");

        switch (a.Tipo)
        {
            case "recesso-ricevuto":
                return null; // è una CONFERMA, non un sollecito: sta lì, e nessuno la «supera»
            case "pagamento-non-riuscito":
                if (a.Dato("fattura") is { } f && _commercio.Vendite.IncassoPerId(f) is not null)
                    return ("superato", "la fattura è stata pagata");
                var abPag = _commercio.Vendite.AbbonamentoPerId(a.Riferimento);
                if (abPag == null || abPag.Stato == "canceled")
                    return ("superato", "l'abbonamento è chiuso");
                return null;
            case "disdetta":
                var abDis = _commercio.Vendite.AbbonamentoPerId(a.Riferimento);
                if (abDis == null || !abDis.Disdetto)
                    return ("superato", "la disdetta è stata ritirata");
                return null;
            case "prova-in-scadenza":
                var l = _commercio.Licenze.PerId(a.Riferimento);
                if (l == null || l.RevocataIl != null) return ("superato", "la prova è stata revocata");
                if (l.ScadeIl is not { } fine2 || oggi >= fine2) return ("scaduto", "la prova è già finita");
                if (_commercio.ProveDiZalvoro.PerLicenza(a.Riferimento) is { Annullata: true })
                    return ("superato", "la prova è stata annullata");
                Vendite vendite = _commercio.Vendite;
                if (vendite.AbbonamentiDi(a.ContoId).Any(x =>
                        StatiAttivi.Contains(x.Stato) && vendite.Listino.Voce(x.Codice)?.Prodotto == "Zalvoro"))
                    return ("superato", "il conto ha già un abbonamento a Zalvoro");
                return null;
            case "scatola-scaduta":
                var s = _commercio.Licenze.PerId(a.Riferimento);
                if (s == null || s.RevocataIl != null) return ("superato", "la licenza è stata revocata");
                if (s.ScadeIl is not { } fine3 || fine3 > oggi || (a.Data("scade") is { } scadeAvviso && fine3 != scadeAvviso))
                    return ("superato", "la licenza è stata rinnovata");
                return null;
            default:
                return ("superato", "tipo «" + a.Tipo + "» sconosciuto");
        }
    }

    public void Segna(string chiave, string stato, string email = "", string errore = "")
    {
        _store.InTransazione((cn, tx) =>
        {
            using var x = cn.CreateCommand();
            x.Transaction = tx;
            x.CommandText = "UPDATE avvisi_email SET stato=$s, email=CASE WHEN $e='' THEN email ELSE $e END,\r\n"
                + "    ultimo_errore=$x, mandato_il=CASE WHEN $s='mandato' THEN $q ELSE mandato_il END\r\n"
                + "WHERE chiave=$k AND stato='da-mandare';";
            x.Parameters.AddWithValue("$s", stato);
            x.Parameters.AddWithValue("$e", email);
            x.Parameters.AddWithValue("$x", errore);
            x.Parameters.AddWithValue("$q", Iso(_clock.Now));
            x.Parameters.AddWithValue("$k", chiave);
            return x.ExecuteNonQuery();
        });
    }

    /// <summary>Un tentativo fallito: uno in più, l'errore sostituisce il precedente, e a
    /// <see cref="TentativiMassimi"/> l'avviso passa a «non spedito» — il registro lo mostra, la coda no.</summary>
    public void TentativoFallito(string chiave, string motivo)
    {
        _store.InTransazione((cn, tx) =>
        {
            using var x = cn.CreateCommand();
            x.Transaction = tx;
            x.CommandText = "UPDATE avvisi_email SET tentativi=tentativi+1, ultimo_errore=$x,\r\n"
                + "    stato=CASE WHEN tentativi+1 >= $m THEN 'non-spedito' ELSE stato END\r\n"
                + "WHERE chiave=$k AND stato='da-mandare';";
            x.Parameters.AddWithValue("$x", motivo.Length > 300 ? motivo[..300] : motivo);
            x.Parameters.AddWithValue("$m", TentativiMassimi);
            x.Parameters.AddWithValue("$k", chiave);
            return x.ExecuteNonQuery();
        });
    }

    public AvvisoDiServizio PerChiave(string chiave) => Leggi("WHERE chiave=$k", ("$k", chiave)).FirstOrDefault();

    public IReadOnlyList<AvvisoDiServizio> Registro(int quanti = 200) =>
        Leggi("ORDER BY creato_il DESC LIMIT $n", ("$n", Math.Clamp(quanti, 1, 2000)));

    /// <summary>Legge gli avvisi della tabella con la clausola e i parametri dati.</summary>
    private IReadOnlyList<AvvisoDiServizio> Leggi(string dove, params (string Nome, object Valore)[] parametri)
    {
        return _store.InLettura(cn =>
        {
            using var x = cn.CreateCommand();
            x.CommandText = "SELECT chiave, tipo, conto_id, riferimento, dati_json, creato_il, valido_fino, stato, tentativi,"
                + " ultimo_errore, email, mandato_il FROM avvisi_email " + dove + ";";
            foreach (var (n, v) in parametri) x.Parameters.AddWithValue(n, v);
            using var r = x.ExecuteReader();
            var fuori = new List<AvvisoDiServizio>();
            while (r.Read())
            {
                var dati = JsonSerializer.Deserialize<Dictionary<string, string>>(r.GetString(4)) ?? new Dictionary<string, string>();
                fuori.Add(new AvvisoDiServizio(r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3),
                    dati, DateTimeOffset.Parse(r.GetString(5), CultureInfo.InvariantCulture),
                    r.GetString(6) is { Length: > 0 } vf ? DateTimeOffset.Parse(vf, CultureInfo.InvariantCulture) : null,
                    r.GetString(7), r.GetInt32(8), r.GetString(9), r.GetString(10),
                    r.GetString(11) is { Length: > 0 } mi ? DateTimeOffset.Parse(mi, CultureInfo.InvariantCulture) : null));
            }
            return (IReadOnlyList<AvvisoDiServizio>)fuori;
        });
    }
}

/// <summary>Esito di una sincronizzazione: le righe del resoconto e quanti elementi sono stati creati,
/// aggiornati o lasciati invariati.</summary>
public sealed record EsitoSincronizzazione(IReadOnlyList<string> Righe, int Creati, int Aggiornati, int Invariati);
