using Microsoft.Data.Sqlite;
using Zalvoro.V2.Core;
using Zalvoro.V2.Engine;

namespace Zalvoro.V2.Commerce;

/// <summary>
/// Le macchine agganciate a una licenza.
///
/// <para>Il cliente ha diritto a <b>tante installazioni quante licenze ha comprato</b>:
/// due postazioni, due macchine. Non aveva senso dire no. Quello che contava era un'altra
/// cosa: <b>che una stessa macchina contasse una volta sola</b>. Installi da casa, poi in
/// ufficio, poi rifai il PC — sono tre registrazioni, una sola macchina.</para>
///
/// <para>E per attivarne un'altra senza intoppi bisognava <b>togliere l'attivazione nel
/// portale</b>. Se uno cambiava macchina e scriveva che il vecchio PC non c'era più (è
/// rotto, l'ha dato via), doveva aprirgli un ticket: non è colpa sua, il PC non ce l'ha
/// più neanche lui. Il portale adesso la toglie da solo, ma con un freno.</para>
///
/// <para>Il freno: <b>tre annulli nei dodici mesi</b>. Dopo tre volte si ferma, il quarto
/// annullo va chiesto a noi. Usarlo per aggirare le postazioni è <b>evidente</b>: la
/// tabella lo registra.</para>
/// </summary>
public sealed class Attivazioni
{
    private readonly ZalvoroStore store;
    private readonly IClock clock;

    /// <summary>Quante volte, in dodici mesi, una licenza si può spostare da sé.</summary>
    public const int SpostamentiAmmessi = 3;

    /// <summary>La finestra.</summary>
    public const int FinestraGiorni = 365;

    /// <summary>Il Nome della macchina ha un tetto: è libero e finisce nel registro.</summary>
    public const int LunghezzaNome = 60;

    public Attivazioni(ZalvoroStore store, IClock clock)
    {
        this.store = store;
        this.clock = clock;
    }

    /// <summary>
    /// Aggancia una macchina a una licenza.
    ///
    /// <para>Quattro le cose che può fare, in questo ordine:</para>
    /// <list type="bullet">
    ///   <item><description><b>Licenza revocata</b> → non la fai <i>ripartire</i> installandola
    ///     su un'altra macchina.</description></item>
    ///   <item><description><b>Macchina già attivata</b> → si <b>riscarica la stessa</b>:
    ///     non conta come postazione nuova, non conta come spostamento.</description></item>
    ///   <item><description><b>Macchina nuova, posto libero</b> → si attiva.</description></item>
    ///   <item><description><b>Macchina nuova, posti finiti</b> → si rifiuta e si dice come
    ///     togliere un'attivazione.</description></item>
    /// </list>
    ///
    /// <para><b>La firma sta dentro la transazione.</b> Se la macchina è già in tabella si
    /// riscarica quella e <b>non si scrive niente</b>.</para>
    /// </summary>
    /// <param name="firma">
    ///   Firma il file di licenza per questa attivazione. Opzionale: senza, il file resta
    ///   vuoto. Se il posto non c'è <b>non si firma nulla</b>.
    /// </param>
    /// <returns>
    ///   Anche il file firmato (in <see cref="EsitoAttivazione.File"/>), così chi chiama non
    ///   deve chiederlo di nuovo.
    /// </returns>
    public EsitoAttivazione Attiva(Licenza licenza, string impronta, string nomeMacchina,
        string fattaDa, Func<Attivazione, string>? firma = null)
    {
        if (licenza.RevocataIl is not null)
        {
            return new(false, "questa licenza è stata revocata il "
                + $"{licenza.RevocataIl:d}: {licenza.MotivoRevoca}");
        }

        var normale = ImprontaMacchina.Normalizza(impronta);

        // Meno di otto caratteri non è nemmeno un'impronta: è un pezzo copiato a metà,
        // e scambiarlo per un'attivazione fatta sarebbe il peggiore dei finali.
        if (normale.Length < 8)
        {
            return new(false, "l'impronta della macchina non è leggibile. Aprila sul PC dove "
                + "vuoi usare il programma, copia il codice che ti mostra e incollalo qui.");
        }

        // Il nome lo immette il cliente e finisce nel registro: un tetto lì è elementare.
        var nome = Pulito(nomeMacchina, LunghezzaNome);

        return store.InTransazione((cn, tx) =>
        {
            // Su licenza di prova niente spostamento: chi ne cambia più di una è fuori
            // dall'uso che la prova permette.
            var divieto = ProvaNonSiSposta(cn, tx, licenza.LicenzaId);
            if (divieto is not null)
            {
                return new EsitoAttivazione(false, divieto);
            }

            var righe = Leggi(cn, tx, licenza.LicenzaId);

            // La stessa macchina vale una volta sola. Senza questo il contatore dei posti
            // sarebbe falso: basterebbero tre riavvii del programma d'installazione per
            // esaurirli.
            var esistente = righe.FirstOrDefault(a =>
                a.Viva && ImprontaMacchina.Stessa(a.Impronta, normale));

            if (esistente is not null)
            {
                var firmaRiscaricamento = firma?.Invoke(esistente) ?? "";
                return new EsitoAttivazione(true,
                    "questa macchina era già attivata: ti riscarico la stessa licenza", esistente,
                    firmaRiscaricamento);
            }

            var occupati = righe.Count(a => a.Viva);
            if (occupati >= licenza.Postazioni)
            {
                return new EsitoAttivazione(false,
                    $"i posti sono finiti: questa licenza ne ha {licenza.Postazioni} e ne "
                    + $"risultano attivi {occupati}. Annulla l'attivazione di una macchina "
                    + "che non usi più, oppure aggiungi postazioni.");
            }

            var nuova = new Attivazione(
                Guid.NewGuid().ToString("n"),
                licenza.LicenzaId,
                normale,
                nome,
                clock.Now,
                AnnullataIl: null,
                MotivoAnnullo: "",
                FattaDa: Pulito(fattaDa, 200));

            // Firmata QUI, dentro la transazione: se chi firma fallisce, non resta in
            // tabella una macchina senza file. La scrittura segue la firma, non la precede.
            var file = firma?.Invoke(nuova) ?? "";

            Scrivi(cn, tx, nuova);
            return new EsitoAttivazione(true, "", nuova, file);
        });
    }

    // ── scrittura ──────────────────────────────────────────────────────

    /// <summary>Scrive una nuova riga di attivazione, non annullata.</summary>
    internal static void Scrivi(SqliteConnection cn, SqliteTransaction? tx, Attivazione a)
    {
        using var cmd = cn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = """
INSERT INTO attivazioni
    (attivazione_id, licenza_id, impronta, nome_macchina, attivata_il,
     annullata_il, motivo_annullo, fatta_da)
VALUES ($a, $l, $i, $n, $q, '', '', $d);
""";
        cmd.Parameters.AddWithValue("$a", a.AttivazioneId);
        cmd.Parameters.AddWithValue("$l", a.LicenzaId);
        cmd.Parameters.AddWithValue("$i", a.Impronta);
        cmd.Parameters.AddWithValue("$n", a.NomeMacchina);
        cmd.Parameters.AddWithValue("$q", a.AttivataIl.ToString("O"));
        cmd.Parameters.AddWithValue("$d", a.FattaDa);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Il motivo, se spostare una macchina di questa licenza è vietato; altrimenti null.</summary>
    static string? ProvaNonSiSposta(SqliteConnection cn, SqliteTransaction? tx, string licenzaId)
    {
        var lic = Licenze.Leggi(cn, tx, licenzaId);
        return lic is not null && lic.Prova ? MessaggiProva.NonSiSposta(lic.ScadeIl) : null;
    }

    // ── annullo ────────────────────────────────────────────────────────

    /// <summary>
    /// Toglie un'attivazione. Oltre <see cref="SpostamentiAmmessi"/> annulli in
    /// <see cref="FinestraGiorni"/> giorni serve <paramref name="oltreIlLimite"/>.
    /// </summary>
    public (bool Riuscita, string Perche) Annulla(string attivazioneId, string motivo,
        string fattaDa, bool oltreIlLimite = false)
    {
        return store.InTransazione((cn, tx) =>
        {
            string? lid;
            using (var cerca = cn.CreateCommand())
            {
                cerca.Transaction = tx;
                cerca.CommandText = """
SELECT licenza_id FROM attivazioni WHERE attivazione_id = $a AND annullata_il = '';
""";
                cerca.Parameters.AddWithValue("$a", attivazioneId);
                lid = cerca.ExecuteScalar() as string;
            }

            if (lid is null)
            {
                return (false,
                    "quell'attivazione non c'è, oppure era già annullata");
            }

            // Su licenza di prova niente spostamento, neanche togliendo un'attivazione.
            var divieto = ProvaNonSiSposta(cn, tx, lid);
            if (divieto is not null)
            {
                return (false, divieto);
            }

            // Solo le annullate *negli ultimi dodici mesi*: una licenza di otto anni non è
            // finita alla terza.
            var soglia = clock.Now.AddDays(-FinestraGiorni);
            var gia = Leggi(cn, tx, lid)
                .Count(a => a.AnnullataIl is { } q && q >= soglia);

            if (gia >= SpostamentiAmmessi && !oltreIlLimite)
            {
                return (false,
                    $"hai già spostato questa licenza {gia} volte negli ultimi dodici mesi, "
                    + "che è il massimo che il portale fa da solo. La macchina resta accesa "
                    + "com'è: scrivici e la spostiamo noi.");
            }

            using var cmd = cn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = """
UPDATE attivazioni
   SET annullata_il = $q,
       motivo_annullo = $m,
       fatta_da = fatta_da || ' / annullata da ' || $d
 WHERE attivazione_id = $a AND annullata_il = '';
""";
            cmd.Parameters.AddWithValue("$a", attivazioneId);
            cmd.Parameters.AddWithValue("$q", clock.Now.ToString("O"));
            cmd.Parameters.AddWithValue(
                "$m", Pulito(motivo, 200) is { Length: > 0 } m ? m : "annullata dal cliente");
            cmd.Parameters.AddWithValue(
                "$d", Pulito(fattaDa, 200) is { Length: > 0 } d ? d : "ignoto");
            cmd.ExecuteNonQuery();

            return (true, "");
        });
    }

    // ── lettura ────────────────────────────────────────────────────────

    public IReadOnlyList<Attivazione> Di(string licenzaId)
        => store.InLettura(cn => Leggi(cn, null, licenzaId));

    /// <summary>
    /// Lo stato di <b>una</b> attivazione: quello che la pagina pubblica mostra al
    /// cliente. Qui ha un nome e un formato: una colonna, non un indicatore scritto in prosa.
    ///
    /// <para><b>Null se la licenza non fa al caso, se l'attivazione non c'è o se non è di
    /// quella macchina.</b> L'id della riga da solo non basta, serve anche l'impronta.</para>
    ///
    /// <example>
    /// <c>("attiva", null)</c> — in vigore; <c>("annullata", 2026-05-13)</c> — tolta dal
    /// cliente; <c>("revocata", 2026-06-01)</c> — la licenza intera non dà più
    /// nulla: anche se l'attivazione risulta viva (le due date possono divergere).
    /// </example>
    /// </summary>
    public (string Stato, DateTimeOffset? Quando)? StatoPerOra(
        string licenzaId, string attivazioneId, string impronta)
    {
        return store.InLettura<(string, DateTimeOffset?)?>(cn =>
        {
            var lic = Licenze.Leggi(cn, null, licenzaId);
            // Lo stato si dà solo per licenze non di prova, con una scadenza, del prodotto
            // o in scatola.
            if (lic is null || lic.Prova || lic.ScadeIl is null
                || !(string.Equals(lic.Prodotto, "Zalvoro", StringComparison.Ordinal) || lic.Scatola))
            {
                return default((string, DateTimeOffset?)?);
            }
            var a = Leggi(cn, null, licenzaId).FirstOrDefault(x =>
                string.Equals(x.AttivazioneId, attivazioneId, StringComparison.Ordinal)
                && ImprontaMacchina.Stessa(x.Impronta, impronta));

            if (a is null)
            {
                return default((string, DateTimeOffset?)?);
            }
            // La revoca ha la precedenza: una licenza revocata non dà più nulla, anche se
            // l'attivazione risulta viva.
            if (lic.RevocataIl is { } rev)
            {
                return ("revocata", rev);
            }
            if (a.AnnullataIl is { } quando)
            {
                return ("annullata", quando);
            }
            return ("attiva", null);
        });
    }

    /// <summary>
    /// Quanti posti risultano occupati, quanti liberi, quante annullate negli ultimi
    /// dodici mesi e quanti spostamenti restano.
    /// </summary>
    public (int Attive, int Liberabili, int AnnullateUltimoAnno, int SpostamentiRimasti)
        Conteggio(Licenza licenza)
    {
        var tutte = Di(licenza.LicenzaId);
        var attive = tutte.Count(a => a.Viva);
        var soglia = clock.Now.AddDays(-FinestraGiorni);
        var annullate = tutte.Count(a => a.AnnullataIl is { } q && q >= soglia);

        return (attive, Math.Max(0, licenza.Postazioni - attive),
            annullate, Math.Max(0, SpostamentiAmmessi - annullate));
    }

    /// <summary>Toglie ciò che al registro non serve: caratteri di controllo, spazi ai lati, e un tetto.</summary>
    public static string Pulito(string? s, int massimo)
    {
        var pulito = new string((s ?? "").Where(c => !char.IsControl(c)).ToArray()).Trim();
        return pulito.Length <= massimo ? pulito : pulito[..massimo];
    }

    internal static List<Attivazione> Leggi(
        SqliteConnection cn, SqliteTransaction? tx, string licenzaId)
    {
        using var cmd = cn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = """
SELECT attivazione_id, licenza_id, impronta, nome_macchina, attivata_il,
       annullata_il, motivo_annullo, fatta_da
  FROM attivazioni WHERE licenza_id = $l ORDER BY attivata_il DESC;
""";
        cmd.Parameters.AddWithValue("$l", licenzaId);

        var righe = new List<Attivazione>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            righe.Add(new Attivazione(
                r.GetString(0),
                r.GetString(1),
                r.GetString(2),
                r.GetString(3),
                DateTimeOffset.Parse(r.GetString(4)),
                AnnullataIl: r.GetString(5) is { Length: > 0 } q ? DateTimeOffset.Parse(q) : null,
                r.GetString(6),
                r.GetString(7)));
        }
        return righe;
    }
}

/// <summary>Una macchina agganciata a una licenza.</summary>
public sealed record Attivazione(
    string AttivazioneId,
    string LicenzaId,
    string Impronta,
    string NomeMacchina,
    DateTimeOffset AttivataIl,
    DateTimeOffset? AnnullataIl,
    string MotivoAnnullo,
    string FattaDa)
{
    /// <summary>Occupa un posto: non è stata annullata.</summary>
    public bool Viva => AnnullataIl is null;
}

/// <summary>Quello che il portale risponde a chi chiede un'attivazione.</summary>
/// <param name="File">
///   Il file di licenza già firmato, se chi chiama ha dato la firma — altrimenti vuoto.
///   Senza, il chiamante dovrebbe chiamare di nuovo il portale per riavere il file.
/// </param>
public sealed record EsitoAttivazione(
    bool Fatta, string Motivo, Attivazione? Attivazione = null, string File = "");
