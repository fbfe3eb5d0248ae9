using System.Data.Common;
using Microsoft.Data.Sqlite;
using Zalvoro.V2.Core;
using Zalvoro.V2.Engine;

namespace Zalvoro.V2.Commerce;

/// <summary>La prova gratuita di Zalvoro: sette giorni, <b>una per macchina</b> e una per conto.
/// Ogni prova è una licenza firmata, con la sua attivazione e una riga nel registro delle prove.</summary>
public sealed class ProveDiZalvoro
{
    private readonly ZalvoroStore store;
    private readonly IClock clock;

    /// <summary>Sette giorni dall'attivazione.</summary>
    public const int Giorni = 7;

    public ProveDiZalvoro(ZalvoroStore store, IClock clock)
    {
        this.store = store;
        this.clock = clock;
    }

    /// <summary>Attiva, o restituisce la prova che c'è già, per questa macchina e per questo conto.
    ///
    /// Un conto ha una sola prova, e una macchina pure: se il conto l'ha già usata altrove, o la
    /// macchina l'ha già avuta con un altro conto, non se ne attiva un'altra.</summary>
    public EsitoProva Attiva(string contoId, string fattaDa, string intestatario,
                             string impronta, string nomeMacchina,
                             Func<Licenza, Attivazione, string, string> firma)
    {
        if (string.IsNullOrWhiteSpace(contoId))
            return new EsitoProva(false,
                "Una prova di Zalvoro appartiene a un conto: senza conto non la attivo.",
                "accesso");

        var normale = ImprontaMacchina.Normalizza(impronta);
        if (!ImprontaMacchina.CodiceValido(normale))
            return new EsitoProva(false, MessaggiProva.CodiceNonValido, "codice");

        var nome = Attivazioni.Pulito(nomeMacchina, 60);
        var chi = Attivazioni.Pulito(fattaDa, 200);
        var dest = Attivazioni.Pulito(intestatario, 200);

        try { return AttivaDentro(contoId, chi, dest, normale, nome, firma); }
        catch (SqliteException ex) when (ex.SqliteErrorCode == 19)
        {
            // Due attivazioni dello stesso conto o della stessa macchina in contemporanea: la
            // seconda urta il vincolo della tabella. Ripetendo, trova già la prova e risponde
            // con quella.
            return AttivaDentro(contoId, chi, dest, normale, nome, firma);
        }
    }

    private EsitoProva AttivaDentro(string contoId, string fattaDa, string intestatario,
                                    string normale, string nome,
                                    Func<Licenza, Attivazione, string, string> firma)
    {
        return store.InTransazione((cn, tx) =>
        {
            var righe = Righe(cn, tx,
                "WHERE annullata_il = '' AND (conto_id = $c OR impronta = $i) ORDER BY creata_il",
                ("$c", contoId), ("$i", normale));
            var giaQui = righe.FirstOrDefault(p => p.ContoId == contoId && p.Impronta == normale);
            var giaSuUnaltra = righe.FirstOrDefault(p => p.ContoId == contoId);

            // Già attivata su questa macchina con questo conto: si rifirma la stessa, purché
            // non sia revocata né finita.
            if (giaQui is not null)
            {
                var ex = Licenze.Leggi(cn, tx, giaQui.LicenzaId);
                if (ex is null)
                    return new EsitoProva(false, MessaggiProva.SenzaLicenza, "sconosciuta", Prova: giaQui);
                if (ex.RevocataIl is { } rev)
                    return new EsitoProva(false, MessaggiProva.Revocata(rev), "revocata", ex, Prova: giaQui);
                if (ex.ScadeIl is { } fine && clock.Now > fine)
                    return new EsitoProva(false, MessaggiProva.Finita(fine), "finita", ex, Prova: giaQui);

                var viva = Attivazioni.Leggi(cn, tx, ex.LicenzaId).FirstOrDefault(a => a.Viva);
                if (viva is null)
                    return new EsitoProva(false, MessaggiProva.SenzaLicenza, "sconosciuta", ex, Prova: giaQui);

                var firmaRistampa = firma(ex, viva, giaQui.Legata ? giaQui.ImprontaProgetto : null);
                return new EsitoProva(true, MessaggiProva.LaStessa(ex.ScadeIl), "", ex, viva, giaQui, firmaRistampa);
            }

            if (giaSuUnaltra is not null)
                return new EsitoProva(false, MessaggiProva.ContoGiaUsato(giaSuUnaltra), "conto", Prova: giaSuUnaltra);

            if (righe.Any(p => p.Impronta == normale))
                return new EsitoProva(false, MessaggiProva.MacchinaGiaUsata, "macchina");

            var ora = clock.Now;
            var licenza = new Licenza(Guid.NewGuid().ToString("n"), "Zalvoro",
                intestatario.Length > 0 ? intestatario : fattaDa,
                ora, ora.AddDays(Giorni), 0, ora,
                "prova emessa sul portale", null, "", ["officina"], contoId,
                1, true, 1, "", 0, 0);
            var att = new Attivazione(Guid.NewGuid().ToString("n"), licenza.LicenzaId,
                normale, nome, ora, null, "", fattaDa);
            var reg = new ProvaRegistrata(licenza.LicenzaId, contoId, normale, nome, ora,
                "", null, null, "", "");

            // Si firma <b>prima</b> di scrivere il registro.
            var firmaSpedibile = firma(licenza, att, null);

            Licenze.Scrivi(cn, tx, licenza);
            Attivazioni.Scrivi(cn, tx, att);
            Scrivi(cn, tx, reg);
            return new EsitoProva(true, "", "", licenza, att, reg, firmaSpedibile);
        });
    }

    /// <summary>Lega la <b>prova</b> a un progetto, su <b>questa</b> macchina.
    ///
    /// Il legame è uno solo: una prova già legata a un altro progetto non si sposta.</summary>
    public EsitoProva Lega(string licenzaId, string impronta, string improntaProgetto,
                           Func<Licenza, Attivazione, string, string> firma)
    {
        if (!LicenzaFirmata.ImprontaProgettoValida(improntaProgetto))
            return new EsitoProva(false,
                "Questa non è l'impronta di un progetto di Zalvoro: non lego niente.",
                "progetto");

        return store.InTransazione((cn, tx) =>
        {
            // La stessa risposta per «non registrata» e «su un'altra macchina».
            var giaQui = Righe(cn, tx, "WHERE licenza_id = $l", ("$l", licenzaId))
                .FirstOrDefault();
            if (giaQui is null || !ImprontaMacchina.Stessa(giaQui.Impronta, impronta))
                return new EsitoProva(false, MessaggiProva.NonRegistrata, "sconosciuta");

            var licenza = Licenze.Leggi(cn, tx, licenzaId);
            if (licenza is null)
                return new EsitoProva(false, MessaggiProva.NonRegistrata, "sconosciuta");

            if (giaQui.AnnullataIl is { } cancellata)
                return new EsitoProva(false, MessaggiProva.Annullata(cancellata), "annullata",
                    licenza, Prova: giaQui);
            if (licenza.RevocataIl is { } rev)
                return new EsitoProva(false, MessaggiProva.Revocata(rev), "revocata", licenza, Prova: giaQui);
            if (licenza.ScadeIl is { } fine && clock.Now > fine)
                return new EsitoProva(false, MessaggiProva.Finita(fine), "finita", licenza, Prova: giaQui);

            var viva = Attivazioni.Leggi(cn, tx, licenzaId).FirstOrDefault(a => a.Viva);
            if (viva is null)
                return new EsitoProva(false, MessaggiProva.SenzaLicenza, "sconosciuta", licenza, Prova: giaQui);

            // Già legata: si rifirma col progetto che ha, e se è un altro lo si dice.
            if (giaQui.Legata)
            {
                var ristampa = firma(licenza, viva, giaQui.ImprontaProgetto);
                if (giaQui.ImprontaProgetto != improntaProgetto)
                    return new EsitoProva(false, MessaggiProva.GiaLegata, "legata", licenza, viva, giaQui, ristampa);
                return new EsitoProva(true, "", "", licenza, viva, giaQui, ristampa);
            }

            var legata = giaQui with { ImprontaProgetto = improntaProgetto, LegataIl = clock.Now };
            var firmaSpedibile = firma(licenza, viva, improntaProgetto);

            using var cmd = cn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = """
                UPDATE prove_zalvoro SET impronta_progetto = $p, legata_il = $q
                 WHERE licenza_id = $l AND impronta_progetto = '';
                """;
            cmd.Parameters.AddWithValue("$l", licenzaId);
            cmd.Parameters.AddWithValue("$p", improntaProgetto);
            cmd.Parameters.AddWithValue("$q", legata.LegataIl!.Value.ToString("O"));
            if (cmd.ExecuteNonQuery() != 1)
                throw new InvalidOperationException("Il legame della prova è cambiato mentre lo scrivevo: riprova.");

            return new EsitoProva(true, "", "", licenza, viva, legata, firmaSpedibile);
        });
    }

    /// <summary>Lo stato della prova per questa macchina: annullata, revocata o attiva.
    /// Niente prova su questa macchina → <c>null</c>.</summary>
    public (string Stato, DateTimeOffset? Fine)? StatoPerOra(string licenzaId, string impronta)
    {
        return store.InLettura<(string Stato, DateTimeOffset? Fine)?>(cn =>
        {
            var reg = Righe(cn, null, "WHERE licenza_id = $l", ("$l", licenzaId)).FirstOrDefault();
            if (reg is null || !ImprontaMacchina.Stessa(reg.Impronta, impronta)) return null;
            var lic = Licenze.Leggi(cn, null, licenzaId);
            if (lic is null) return null;
            if (reg.AnnullataIl is { } c) return ("annullata", (DateTimeOffset?)c);
            if (lic.RevocataIl is { } rev) return ("revocata", (DateTimeOffset?)rev);
            return ("attiva", (DateTimeOffset?)null);
        });
    }

    /// <summary>L'amministrazione annulla una prova — <b>irreversibile</b>. Il motivo resta scritto
    /// nel registro. Niente si cancella: la prova è segnata annullata, la licenza revocata e le
    /// attivazioni annullate; a <c>fatta_da</c> si aggiunge «annullata da …».</summary>
    public (bool Ok, string Errore) Annulla(string licenzaId, string motivo, string fattaDa)
    {
        var perche = Attivazioni.Pulito(motivo, 200);
        if (perche.Length == 0)
            return (false, "Per annullare una prova serve il motivo: resta scritto nel registro, ed è quello che fra sei mesi spiega perché.");

        return store.InTransazione<(bool, string)>((cn, tx) =>
        {
            var p = Righe(cn, tx, "WHERE licenza_id = $l", ("$l", licenzaId)).FirstOrDefault();
            if (p is null)
                return (false, "Su questo portale non c'è una prova di Zalvoro con questo identificativo.");

            if (p.AnnullataIl is { } cancellata)
                return (false, "Questa prova è già stata annullata il " + DataItaliana.Di(cancellata) + ".");

            var quando = clock.Now.ToString("O");
            var pulito = Attivazioni.Pulito(fattaDa, 200);
            var chi = pulito is { Length: > 0 } ? pulito : "titolare";

            // Si aggiornano solo le righe non ancora annullate: il motivo vecchio non si sovrascrive.
            Esegui(cn, tx, """
                UPDATE prove_zalvoro SET annullata_il = $q, motivo_annullo = $m, annullata_da = $d
                 WHERE licenza_id = $l AND annullata_il = '';
                """, p.LicenzaId, quando, perche, chi);

            // La licenza della prova viene revocata.
            Esegui(cn, tx, """
                UPDATE licenze SET revocata_il = $q, motivo_revoca = 'prova annullata: ' || $m
                 WHERE licenza_id = $l AND revocata_il = '';
                """, p.LicenzaId, quando, perche, chi);

            // E anche le attivazioni: la riga non si cancella, ci resta scritto che c'era.
            Esegui(cn, tx, """
                UPDATE attivazioni
                   SET annullata_il = $q, motivo_annullo = 'prova annullata: ' || $m,
                       fatta_da = fatta_da || ' / annullata da ' || $d
                 WHERE licenza_id = $l AND annullata_il = '';
                """, p.LicenzaId, quando, perche, chi);

            return (true, "");
        });
    }

    /// <summary>La prova di un conto, la vigente prima: è la risposta a «questo conto l'ha già,
    /// e dove».</summary>
    public ProvaRegistrata? DelConto(string contoId)
    {
        return store.InLettura(cn =>
        {
            var righe = Righe(cn, null, "WHERE conto_id = $c ORDER BY creata_il DESC", ("$c", contoId));
            return righe.FirstOrDefault(p => !p.Annullata) ?? righe.FirstOrDefault();
        });
    }

    /// <summary>La prova di una licenza.</summary>
    public ProvaRegistrata? PerLicenza(string licenzaId)
    {
        return store.InLettura(cn =>
            Righe(cn, null, "WHERE licenza_id = $l", ("$l", licenzaId)).FirstOrDefault());
    }

    /// <summary>Tutte le prove, dalla più nuova.</summary>
    public IReadOnlyList<ProvaRegistrata> Tutte()
    {
        return store.InLettura(cn => Righe(cn, null, "ORDER BY creata_il DESC"));
    }

    // ----------------------------------------------------- il database --

    private static void Scrivi(SqliteConnection cn, SqliteTransaction tx, ProvaRegistrata p)
    {
        using var cmd = cn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = """
            INSERT INTO prove_zalvoro (licenza_id, conto_id, impronta, nome_macchina, creata_il)
            VALUES ($l, $c, $i, $n, $q);
            """;
        cmd.Parameters.AddWithValue("$l", p.LicenzaId);
        cmd.Parameters.AddWithValue("$c", p.ContoId);
        cmd.Parameters.AddWithValue("$i", p.Impronta);
        cmd.Parameters.AddWithValue("$n", p.NomeMacchina);
        cmd.Parameters.AddWithValue("$q", p.CreataIl.ToString("O"));
        cmd.ExecuteNonQuery();
    }

    private static List<ProvaRegistrata> Righe(SqliteConnection cn, SqliteTransaction? tx,
        string dove, params (string Nome, string Valore)[] parametri)
    {
        static DateTimeOffset? Data(string s)
            => s.Length == 0 ? null : DateTimeOffset.Parse(s);

        using var cmd = cn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = $"""
            SELECT licenza_id, conto_id, impronta, nome_macchina, creata_il,
                   impronta_progetto, legata_il, annullata_il, motivo_annullo, annullata_da
              FROM prove_zalvoro {dove};
            """;
        foreach (var (nome, valore) in parametri) cmd.Parameters.AddWithValue(nome, valore);

        var righe = new List<ProvaRegistrata>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
            righe.Add(new ProvaRegistrata(
                r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3),
                DateTimeOffset.Parse(r.GetString(4)),
                r.GetString(5), Data(r.GetString(6)),
                Data(r.GetString(7)), r.GetString(8), r.GetString(9)));
        return righe;
    }

    private static void Esegui(SqliteConnection cn, SqliteTransaction? tx,
                               string sql, string licenzaId,
                               string quando, string motivo, string chi)
    {
        using var cmd = cn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        cmd.Parameters.AddWithValue("$l", licenzaId);
        cmd.Parameters.AddWithValue("$q", quando);
        cmd.Parameters.AddWithValue("$m", motivo);
        cmd.Parameters.AddWithValue("$d", chi);
        cmd.ExecuteNonQuery();
    }
}

/// <summary>Le date all'italiana: «30 ottobre 2025». Una sola funzione, così i messaggi e i
/// file non si trovano a scrivere due formati diversi.</summary>
public static class DataItaliana
{
    private static readonly string[] Mesi =
        ["gennaio", "febbraio", "marzo", "aprile", "maggio", "giugno",
         "luglio", "agosto", "settembre", "ottobre", "novembre", "dicembre"];

    /// <summary>Trova il fuso di Roma, col nome IANA o con quello di Windows. Su un sistema
    /// senza dati di fuso orario la ricerca lancia: qui si restituisce <c>null</c>.</summary>
    private static TimeZoneInfo? TrovaRoma()
    {
        foreach (var id in new[] { "Europe/Rome", "W. Europe Standard Time" })
            try { return TimeZoneInfo.FindSystemTimeZoneById(id); }
            catch (TimeZoneNotFoundException) { }
            catch (InvalidTimeZoneException) { }
        return null;
    }

    private static readonly TimeZoneInfo? Roma = TrovaRoma();

    /// <summary>La data in <b>ora italiana</b>: «30 ottobre 2025». Senza fuso orario disponibile
    /// si usa un'approssimazione: da aprile a ottobre due ore, altrimenti una.</summary>
    public static string Di(DateTimeOffset quando)
    {
        var qui = Roma is not null
            ? TimeZoneInfo.ConvertTime(quando, Roma)
            : quando.ToOffset(TimeSpan.FromHours(quando.Month is > 3 and < 11 ? 2 : 1));
        return $"{qui.Day} {Mesi[qui.Month - 1]} {qui.Year}";
    }
}

/// <summary>I messaggi della prova. Nessun prezzo: si rimanda al sito.</summary>
public static class MessaggiProva
{
    public const string IndirizzoDaConfermare =
        "Per attivare la prova serve l'indirizzo email confermato: apri il messaggio che "
        + "ti abbiamo mandato, oppure chiedine un altro dall'area riservata del portale.";

    public const string CodiceNonValido =
        "Questo non è un codice macchina di Zalvoro: sono 24 caratteri fra lettere e cifre, "
        + "senza O, I, L e U, per esempio «ABCD-EFGH-…». Copialo dal pannello del conto o da "
        + "«/licenza» nel terminale. Non ho attivato niente.";

    public const string GiaLegata =
        "Questa prova è già legata a un altro progetto, e il legame non si cambia.";

    public const string PostaSpenta =
        "La prova non si può attivare da questo portale adesso: serve un indirizzo "
        + "confermato, e l'invio delle email non è configurato. Scrivici.";

    public const string NonRegistrata =
        "Questa prova di Zalvoro non è registrata su questo portale per questa macchina: "
        + "non firmo niente.";

    public const string SenzaLicenza =
        "Il registro di questa prova è incompleto: non firmo niente. Scrivici e la "
        + "sistemiamo.";

    private static string L => "i prezzi sono sul sito";

    private static string D(DateTimeOffset? q) => q is { } d ? DataItaliana.Di(d) : "(senza data)";

    public static string LaStessa(DateTimeOffset? fine)
        => "Questa macchina aveva già la prova: ti ridò la stessa, che finisce il " + D(fine) + ".";

    public static string ContoGiaUsato(ProvaRegistrata p)
        => $"Questo conto ha già usato la prova di Zalvoro: attivata il {D(p.CreataIl)} sulla macchina "
         + $"«{(p.NomeMacchina.Length > 0 ? p.NomeMacchina : p.Impronta[..Math.Min(8, p.Impronta.Length)])}». "
         + $"La prova è una per conto e non riparte. Per continuare serve una licenza ({L}).";

    public static string MacchinaGiaUsata
        => "Su questa macchina la prova di Zalvoro è già stata usata. La prova è una per macchina: "
         + "reinstallare, cancellare i dati o cambiare conto non la fanno ripartire. Per continuare serve una licenza (" + L + ").";

    public static string Finita(DateTimeOffset fine)
        => $"La tua prova di Zalvoro su questa macchina è finita il {D(fine)} e non si rinnova. "
         + $"Per continuare serve una licenza ({L}).";

    public static string NonSiSposta(DateTimeOffset? fine)
        => "La prova non si sposta e non si annulla: vale sulla macchina su cui è stata "
         + "attivata, fino al " + D(fine) + ".";

    public static string Revocata(DateTimeOffset quando)
        => "Questa prova di Zalvoro è stata revocata il " + D(quando) + ": non ne firmo altri "
         + "file. Per sapere perché, scrivici.";

    public static string Annullata(DateTimeOffset quando)
        => "Questa prova di Zalvoro è stata annullata il " + D(quando) + ": non ne firmo altri "
         + "file. Per sapere perché, scrivici.";

    public static string TroppeRichieste(TimeSpan attesa)
    {
        // Si arrotonda sempre per eccesso.
        var minuti = attesa.TotalMinutes;
        var quando = minuti <= 60
            ? $"{Math.Max(1, (int)Math.Ceiling(minuti))} minuti"
            : $"{(int)Math.Ceiling(attesa.TotalHours)} ore";
        return $"Troppe richieste in poco tempo: riprova fra {quando}. Non ho attivato niente.";
    }
}
