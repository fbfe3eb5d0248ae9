using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Zalvoro.V2.Core;
using Zalvoro.V2.Engine;

namespace Zalvoro.V2.Commerce;

/// <summary>
/// L'accettazione legale del cliente: caselle spuntate, clausole approvate una per una, codice nella casella
/// della mail e registro delle accettazioni.
/// </summary>
/// <remarks>Il database tiene solo l'impronta del codice: così il registro non contiene codici validi.</remarks>
/// <param name="store">Il database Zalvoro da cui leggere e scrivere.</param>
/// <param name="clock">L'orologio da cui si prende l'istante attuale.</param>
public sealed class Accettazioni(ZalvoroStore store, IClock clock)
{
    /// <summary>Il codice vale 15 minuti.</summary>
    public static readonly TimeSpan DurataCodice = TimeSpan.FromMinutes(15);

    /// <summary>Dopo 5 codici sbagliati il codice non vale più e se ne chiede uno nuovo.</summary>
    public const int TentativiMassimi = 5;

    /// <summary>Con 15 codici sbagliati nelle ultime 24 ore non si prepara un codice nuovo.</summary>
    public const int ErroriMassimiNellaFinestra = 15;

    /// <summary>La finestra in cui si contano i codici sbagliati.</summary>
    public static readonly TimeSpan FinestraErrori = TimeSpan.FromHours(24);

    public const string InAttesa = "in-attesa", Confermata = "confermata", Sostituita = "sostituita",
        Bloccata = "bloccata", Scaduta = "scaduta";

    private const string Colonne = "accettazione_id, conto_id, email, versione_condizioni, impronta_condizioni, versione_privacy, impronta_privacy,\r\nprofessionista, clausole_json, impronta_clausole, partita_iva, ip, user_agent, casella_il, codice_scade_il,\r\ntentativi, stato, confermata_il, ip_conferma, user_agent_conferma";

    /// <summary>Apre la richiesta: verifica le caselle, la versione letta e le clausole approvate,
    /// sostituisce la richiesta ancora in attesa e registra la nuova con l'impronta del codice. Il codice
    /// da spedire torna nell'esito.</summary>
    public EsitoAccettazione Richiedi(RichiestaAccettazione r, TestoLegale condizioni, TestoLegale privacy,
        IReadOnlyList<ClausolaDaApprovare> clausole)
    {
        if (!r.Condizioni || !r.Privacy)
            return new EsitoAccettazione(false,
                "Per andare avanti accetta le condizioni generali e conferma di avere letto l'informativa privacy.",
                "caselle", null, null);

        if (r.VersioneVista != condizioni.Versione || r.ImprontaVista != condizioni.Impronta)
            return new EsitoAccettazione(false,
                "Le condizioni generali sono cambiate mentre le leggevi: ricarica la pagina, rileggi la versione " +
                condizioni.Versione + " e accetta di nuovo.", "versione", null, null);

        var approvate = new HashSet<string>(r.ClausoleApprovate ?? [], StringComparer.Ordinal);
        var mancanti = clausole.Where(c => !approvate.Contains(c.Id)).ToList();
        if (mancanti.Count > 0 || approvate.Count != clausole.Count)
            return new EsitoAccettazione(false,
                mancanti.Count == 0
                    ? "Tra le clausole approvate ce n'è almeno una che non fa parte di questa versione: ricarica la pagina e approva di nuovo, una per una, le clausole dell'art. 33."
                : mancanti.Count == 1
                    ? "Manca l'approvazione di una clausola dell'art. 33: vanno approvate una per una, tutte."
                    : $"Mancano le approvazioni di {mancanti.Count} clausole dell'art. 33: vanno approvate una per una, tutte.", "clausole", null, null);

        var adesso = clock.Now;
        if (store.InLettura(cn => ErroriRecenti(cn, null, r.ContoId, adesso)) >= ErroriMassimiNellaFinestra)
            return new EsitoAccettazione(false,
                "Troppi codici sbagliati nelle ultime 24 ore: per sicurezza un codice nuovo si chiede domani. Se non sei stato tu, scrivici a info@azienda.example.",
                "troppi-errori", null, null);

        // Il codice esce solo quando la richiesta merita un'accettazione e non c'è nient'altro da correggere.
        var codice = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("000000");
        var id = "acc_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant();
        // Le clausole approvate: una voce a testa, con il suo riferimento e la sua impronta.
        var elenco = clausole.Select(c => new ClausolaApprovata(c.Id, c.Riferimento, c.Impronta)).ToList();

        store.InTransazione((cn, tx) =>
        {
            // Una sola richiesta aperta per cliente: quella ancora in attesa viene sostituita.
            using (var x = cn.CreateCommand()) { x.Transaction = tx;
                x.CommandText = "UPDATE accettazioni SET stato=$s WHERE conto_id=$c AND stato=$a;";
                x.Parameters.AddWithValue("$s", Sostituita); x.Parameters.AddWithValue("$c", r.ContoId);
                x.Parameters.AddWithValue("$a", InAttesa);
                x.ExecuteNonQuery(); }
            using (var c = cn.CreateCommand()) { c.Transaction = tx;
                c.CommandText = "INSERT INTO accettazioni (accettazione_id, conto_id, email, versione_condizioni, impronta_condizioni, versione_privacy, impronta_privacy,\r\nprofessionista, clausole_json, impronta_clausole, partita_iva, ip, user_agent, casella_il, codice_scade_il,\r\ntentativi, stato, confermata_il, ip_conferma, user_agent_conferma, impronta_codice)\r\nVALUES ($id, $c, $e, $vc, $ic, $vp, $impp, $professionista, $cl, $icl, $piva, $ip, $ua, $q, $scade, 0, $a, '', '', '', $cod);";
                c.Parameters.AddWithValue("$id", id); c.Parameters.AddWithValue("$c", r.ContoId); c.Parameters.AddWithValue("$e", r.Email);
                c.Parameters.AddWithValue("$vc", condizioni.Versione); c.Parameters.AddWithValue("$ic", condizioni.Impronta);
                c.Parameters.AddWithValue("$vp", privacy.Versione); c.Parameters.AddWithValue("$impp", privacy.Impronta);
                c.Parameters.AddWithValue("$cl", JsonSerializer.Serialize(elenco, JsonOpts.Default));
                c.Parameters.AddWithValue("$icl", TestiLegali.ImprontaDelleClausole(clausole));
                c.Parameters.AddWithValue("$piva", r.PartitaIva); c.Parameters.AddWithValue("$professionista", r.Professionista ? 1 : 0);
                c.Parameters.AddWithValue("$ip", Taglia(r.Ip, 64)); c.Parameters.AddWithValue("$ua", Taglia(r.UserAgent, 512));
                c.Parameters.AddWithValue("$q", adesso.ToString("O")); c.Parameters.AddWithValue("$scade", (adesso + DurataCodice).ToString("O"));
                c.Parameters.AddWithValue("$a", InAttesa); c.Parameters.AddWithValue("$cod", ImprontaCodice(id, codice));
                return c.ExecuteNonQuery(); }
        });
        return new EsitoAccettazione(true, "", "", PerId(id), codice);
    }

    /// <summary>Conferma l'accettazione in attesa con il codice letto nella casella; dopo 5 codici
    /// sbagliati il codice non vale più.</summary>
    public EsitoConferma Conferma(string contoId, string codice, string? ip, string? userAgent)
    {
        var adesso = clock.Now;
        return store.InTransazione(
            (cn, tx) =>
            {
                var attesa = Ultima(cn, tx, contoId, InAttesa);
                if (attesa is null) return new EsitoConferma(false, "Non c'è un codice da confermare: spunta le caselle, approva le clausole e chiedi il codice.", "nessuna", null, 0);
                if (attesa.CodiceScadeIl is { } scade && scade <= adesso)
                {
                    CambiaStato(cn, tx, attesa.AccettazioneId, Scaduta, attesa.Tentativi);
                    return new EsitoConferma(false, "Il codice è scaduto: vale 15 minuti. Chiedine uno nuovo.", "scaduto", null, 0);
                }

                // Il codice: la prova è che esce dalla casella, il database tiene solo la sua impronta.
                var cifre = new string((codice ?? "").Where(char.IsAsciiDigit).ToArray());
                string attuale;
                using (var cerca = cn.CreateCommand()) { cerca.Transaction = tx;
                    cerca.CommandText = "SELECT impronta_codice FROM accettazioni WHERE accettazione_id=$id;";
                    cerca.Parameters.AddWithValue("$id", attesa.AccettazioneId);
                    attuale = (string)cerca.ExecuteScalar()!; }
                if (!CryptographicOperations.FixedTimeEquals(
                        Convert.FromHexString(attuale), Convert.FromHexString(ImprontaCodice(attesa.AccettazioneId, cifre))))
                {
                    var tentativi = attesa.Tentativi + 1;
                    if (tentativi >= TentativiMassimi)
                    {
                        CambiaStato(cn, tx, attesa.AccettazioneId, Bloccata, tentativi);
                        return new EsitoConferma(false, "Codice sbagliato troppe volte: per sicurezza non vale più. Chiedine uno nuovo.", "bloccato", null, 0);
                    }
                    CambiaStato(cn, tx, attesa.AccettazioneId, InAttesa, tentativi);
                    var rimasti = TentativiMassimi - tentativi;
                    return new EsitoConferma(false, rimasti == 1 ? "Codice sbagliato. Ti resta un tentativo." : $"Codice sbagliato. Ti restano {rimasti} tentativi.", "sbagliato", null, rimasti);
                }

                using (var quando = cn.CreateCommand()) { quando.Transaction = tx;
                    quando.CommandText = "UPDATE accettazioni SET stato=$s, confermata_il=$q, ip_conferma=$ip, user_agent_conferma=$ua\r\nWHERE accettazione_id=$id;";
                    quando.Parameters.AddWithValue("$s", Confermata); quando.Parameters.AddWithValue("$q", adesso.ToString("O"));
                    quando.Parameters.AddWithValue("$ip", Taglia(ip, 64)); quando.Parameters.AddWithValue("$ua", Taglia(userAgent, 512));
                    quando.Parameters.AddWithValue("$id", attesa.AccettazioneId);
                    quando.ExecuteNonQuery();
                    return new EsitoConferma(true, "", "", LeggiPerId(cn, tx, attesa.AccettazioneId), TentativiMassimi); }
            });
    }

    /// <summary>L'accettazione in vigore per il cliente, se la versione delle condizioni corrisponde.</summary>
    /// <param name="impronta">Se indicata, l'accettazione vale solo se copre proprio il testo che il
    /// cliente ha in pagina: dopo un aggiornamento il programma chiede di rileggere e riaccettare.</param>
    /// <param name="partitaIva">Se indicata — variante «professionale» del pagamento —, l'accettazione deve
    /// coprire lo stesso Paese ed esattamente lo stesso numero fiscale.</param>
    public Accettazione? InVigore(string contoId, string versioneCondizioni, string? impronta = null,
        (string Paese, string Numero)? partitaIva = null)
        => store.InLettura(cn =>
        {
            // Più accettazioni confermate dello stesso cliente e della stessa versione: vale la più recente
            // che corrisponde.
            using var c = cn.CreateCommand();
            c.CommandText =
                "SELECT accettazione_id, conto_id, email, versione_condizioni, impronta_condizioni, versione_privacy, impronta_privacy,\r\nprofessionista, clausole_json, impronta_clausole, partita_iva, ip, user_agent, casella_il, codice_scade_il,\r\ntentativi, stato, confermata_il, ip_conferma, user_agent_conferma FROM accettazioni WHERE conto_id=$c AND stato=$s AND versione_condizioni=$v\r\nORDER BY confermata_il DESC;";
            c.Parameters.AddWithValue("$c", contoId); c.Parameters.AddWithValue("$s", Confermata);
            c.Parameters.AddWithValue("$v", versioneCondizioni);
            using var r = c.ExecuteReader();
            while (r.Read())
            {
                var trovata = Leggi(r);
                var impronteCoincidono = impronta is null ||
                    string.Equals(trovata.ImprontaCondizioni, impronta, StringComparison.OrdinalIgnoreCase);
                if (!impronteCoincidono)
                    continue;
                if (partitaIva is { } pronta && ChiaveRegistrata(trovata.PartitaIva) != pronta)
                    continue;
                return trovata;
            }
            return null;
        });

    /// <summary>Il numero fiscale di un'accettazione come chiave di confronto: il Paese in maiuscolo e il
    /// numero nella forma usata per il VIES. Un segnaposto privato resta com'è.</summary>
    public static (string Paese, string Numero) ChiaveRegistrata(string? partitaIva)
    {
        var v = (partitaIva ?? "").Trim();
        var spazio = v.IndexOf(' ');
        var paese = (spazio < 0 ? "" : v[..spazio]).Trim().ToUpperInvariant();
        var numero = spazio < 0 ? v : v[(spazio + 1)..];
        if (numero.StartsWith("PRIVATO:", StringComparison.Ordinal))
            return (paese, numero);
        return (paese, ViesRest.PerIlVies(paese, numero).Item2);
    }

    /// <summary>Codici sbagliati di questo cliente nelle ultime 24 ore.</summary>
    public int ErroriRecenti(string contoId) => store.InLettura(cn => ErroriRecenti(cn, null, contoId, clock.Now));

    /// <summary>Come sopra, anche dentro una transazione già aperta.</summary>
    private static int ErroriRecenti(SqliteConnection cn, SqliteTransaction? tx, string contoId, DateTimeOffset adesso)
    {
        using var c = cn.CreateCommand();
        c.Transaction = tx;
        c.CommandText = "SELECT casella_il, tentativi FROM accettazioni WHERE conto_id=$c AND tentativi>0;";
        c.Parameters.AddWithValue("$c", contoId);
        using var r = c.ExecuteReader();
        var n = 0;
        while (r.Read())
            if (adesso - DateTimeOffset.Parse(r.GetString(0)) < FinestraErrori)
                n += r.GetInt32(1);
        return n;
    }

    /// <summary>L'ultima accettazione confermata del cliente, qualunque sia la versione.</summary>
    public Accettazione? UltimaConfermata(string contoId) =>
        store.InLettura(cn => Ultima(cn, null, contoId, Confermata));

    /// <summary>La richiesta in corso del cliente, se ne ha una ancora in attesa e il codice non è
    /// scaduto.</summary>
    public Accettazione? InCorso(string contoId)
    {
        var inCorso = store.InLettura(cn => Ultima(cn, null, contoId, InAttesa));
        return inCorso is not null && inCorso.CodiceScadeIl is { } scade && scade > clock.Now ? inCorso : null;
    }

    public Accettazione? PerId(string id) => store.InLettura(cn => LeggiPerId(cn, null, id));

    /// <summary>Il registro dal più recente, in sola lettura.</summary>
    public IReadOnlyList<Accettazione> Registro(int quante = 500) =>
        store.InLettura(cn =>
        {
            using var c = cn.CreateCommand();
            c.CommandText = "SELECT accettazione_id, conto_id, email, versione_condizioni, impronta_condizioni, versione_privacy, impronta_privacy,\r\nprofessionista, clausole_json, impronta_clausole, partita_iva, ip, user_agent, casella_il, codice_scade_il,\r\ntentativi, stato, confermata_il, ip_conferma, user_agent_conferma FROM accettazioni ORDER BY casella_il DESC LIMIT $n;";
            c.Parameters.AddWithValue("$n", Math.Clamp(quante, 1, 5000));
            using var r = c.ExecuteReader();
            var elenco = new List<Accettazione>();
            while (r.Read()) elenco.Add(Leggi(r));
            return (IReadOnlyList<Accettazione>)elenco;
        });

    /// <summary>L'impronta del codice: così il database non contiene codici validi.</summary>
    private static string ImprontaCodice(string accettazioneId, string codice) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(accettazioneId + ":" + codice)));

    private static string Taglia(string? s, int n) => (s ?? "").Length > n ? s![..n] : s ?? "";

    private static void CambiaStato(SqliteConnection cn, SqliteTransaction tx, string id, string stato, int tentativi)
    {
        using var c = cn.CreateCommand();
        c.Transaction = tx;
        c.CommandText = "UPDATE accettazioni SET stato=$s, tentativi=$t WHERE accettazione_id=$id;";
        c.Parameters.AddWithValue("$s", stato); c.Parameters.AddWithValue("$t", tentativi); c.Parameters.AddWithValue("$id", id);
        c.ExecuteNonQuery();
    }

    private static Accettazione? Ultima(SqliteConnection cn, SqliteTransaction? tx, string contoId, string stato)
    {
        using var c = cn.CreateCommand();
        c.Transaction = tx;
        c.CommandText = "SELECT accettazione_id, conto_id, email, versione_condizioni, impronta_condizioni, versione_privacy, impronta_privacy,\r\nprofessionista, clausole_json, impronta_clausole, partita_iva, ip, user_agent, casella_il, codice_scade_il,\r\ntentativi, stato, confermata_il, ip_conferma, user_agent_conferma FROM accettazioni WHERE conto_id=$c AND stato=$s ORDER BY casella_il DESC LIMIT 1;";
        c.Parameters.AddWithValue("$c", contoId); c.Parameters.AddWithValue("$s", stato);
        using var r = c.ExecuteReader();
        return r.Read() ? Leggi(r) : null;
    }

    private static Accettazione? LeggiPerId(SqliteConnection cn, SqliteTransaction? tx, string id)
    {
        using var c = cn.CreateCommand();
        c.Transaction = tx;
        c.CommandText = "SELECT accettazione_id, conto_id, email, versione_condizioni, impronta_condizioni, versione_privacy, impronta_privacy,\r\nprofessionista, clausole_json, impronta_clausole, partita_iva, ip, user_agent, casella_il, codice_scade_il,\r\ntentativi, stato, confermata_il, ip_conferma, user_agent_conferma FROM accettazioni WHERE accettazione_id=$id;";
        c.Parameters.AddWithValue("$id", id);
        using var r = c.ExecuteReader();
        return r.Read() ? Leggi(r) : null;
    }

    private static Accettazione Leggi(SqliteDataReader r)
    {
        DateTimeOffset? Data(string s) => s.Length == 0 ? null : DateTimeOffset.Parse(s);
        return new Accettazione(
            r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetString(4), r.GetString(5), r.GetString(6),
            r.GetInt64(7) != 0,
            JsonSerializer.Deserialize<List<ClausolaApprovata>>(r.GetString(8), JsonOpts.Default) ?? [],
            r.GetString(9), r.GetString(10), r.GetString(11), r.GetString(12),
            DateTimeOffset.Parse(r.GetString(13)), Data(r.GetString(14)), r.GetInt32(15),
            r.GetString(16), Data(r.GetString(17)), r.GetString(18), r.GetString(19));
    }
}
