/*
 * Creates the portal's terms and compliance tables. They hold each account's VAT number with its
 * latest check, every VIES reply, the record of terms acceptance, the renewal and other email
 * notices, and a log of retention runs. partite_iva keeps one row per account, while
 * verifiche_vies appends one row per request, so the first gives the current state and the second
 * the full history. Both notice tables key on the event they announce, so inserting the same
 * notice twice conflicts with the stored row.
 */
namespace Zalvoro.V2.Engine.Migrazioni;

/// <summary>
/// L'accettazione delle condizioni di fornitura del portale Zalvoro, le
/// partite IVA verificate, gli avvisi per email del portale e la conservazione ai tempi
/// dell'informativa.
/// </summary>
public sealed class M018Accettazioni : MigrazioneSql
{
    /// <summary>
    /// Migration number 18.
    /// </summary>
    public override int Numero => 18;
    public override string Nome => "accettazione delle condizioni, partita IVA verificata, avvisi per email, conservazione";

    /// <summary>
    /// partite_iva tracks retries with tentativi, ultimo_tentativo and prossimo_tentativo, and its
    /// esito index finds rows in one state, such as in-attesa. accettazioni stores the version and
    /// the impronta of both the terms and the privacy notice, plus the clauses as JSON with their
    /// own impronta. This means an acceptance stays tied to the exact text accepted. Its code
    /// columns sit next to a tentativi counter, and the (conto_id, stato) index finds an account's
    /// acceptances in a given state. avvisi_rinnovo keys on (abbonamento_id, fine_periodo), so a
    /// later period end for the same subscription is a new row. avvisi_email defaults dati_json to
    /// '{}', an empty JSON object, not ''. conservazione_registro uses AUTOINCREMENT, and righe is
    /// NOT NULL, so a category with nothing removed still records 0.
    /// </summary>
    protected override string Sql =>
        "-- La partita IVA di un conto, con l'esito dell'ultima verifica. Una riga per conto: vale per\n" +
        "-- il numero scritto qui, e un numero diverso nell'anagrafica vuol dire «da verificare».\n" +
        "--   esito: valida | non-valida | in-attesa | fuori-ue\n" +
        "--   fonte: cifra-di-controllo | vies | nessuna\n" +
        "CREATE TABLE IF NOT EXISTS partite_iva (\n" +
        "    conto_id          TEXT PRIMARY KEY,\n" +
        "    paese             TEXT NOT NULL,\n" +
        "    numero            TEXT NOT NULL,\n" +
        "    esito             TEXT NOT NULL,\n" +
        "    fonte             TEXT NOT NULL,\n" +
        "    dettaglio         TEXT NOT NULL DEFAULT '',\n" +
        "    verificata_il     TEXT NOT NULL DEFAULT '',\n" +
        "    tentativi         INTEGER NOT NULL DEFAULT 0,\n" +
        "    ultimo_tentativo  TEXT NOT NULL DEFAULT '',\n" +
        "    prossimo_tentativo TEXT NOT NULL DEFAULT '',\n" +
        "    aggiornata_il     TEXT NOT NULL);\n" +
        "CREATE INDEX IF NOT EXISTS ix_partite_iva_esito ON partite_iva(esito);\n" +
        "\n" +
        "-- Ogni risposta del VIES, anche quelle che dicono «non rispondo»: l'esito conservato che\n" +
        "-- l'art. 7.4 delle condizioni promette per l'inversione contabile.\n" +
        "CREATE TABLE IF NOT EXISTS verifiche_vies (\n" +
        "    verifica_id  TEXT PRIMARY KEY,\n" +
        "    conto_id     TEXT NOT NULL,\n" +
        "    paese        TEXT NOT NULL,\n" +
        "    numero       TEXT NOT NULL,\n" +
        "    esito        TEXT NOT NULL,\n" +
        "    data_vies    TEXT NOT NULL DEFAULT '',\n" +
        "    dettaglio    TEXT NOT NULL DEFAULT '',\n" +
        "    chiesta_il   TEXT NOT NULL);\n" +
        "CREATE INDEX IF NOT EXISTS ix_verifiche_vies_conto ON verifiche_vies(conto_id);\n" +
        "\n" +
        "-- Il registro dell'accettazione (condizioni, art. 5.3 e 5.4).\n" +
        "--   stato: in-attesa | confermata | sostituita | bloccata\n" +
        "CREATE TABLE IF NOT EXISTS accettazioni (\n" +
        "    accettazione_id      TEXT PRIMARY KEY,\n" +
        "    conto_id             TEXT NOT NULL,\n" +
        "    email                TEXT NOT NULL,\n" +
        "    versione_condizioni  TEXT NOT NULL,\n" +
        "    impronta_condizioni  TEXT NOT NULL,\n" +
        "    versione_privacy     TEXT NOT NULL,\n" +
        "    impronta_privacy     TEXT NOT NULL,\n" +
        "    professionista       INTEGER NOT NULL,\n" +
        "    clausole_json        TEXT NOT NULL,\n" +
        "    impronta_clausole    TEXT NOT NULL,\n" +
        "    partita_iva          TEXT NOT NULL DEFAULT '',\n" +
        "    ip                   TEXT NOT NULL DEFAULT '',\n" +
        "    user_agent           TEXT NOT NULL DEFAULT '',\n" +
        "    casella_il           TEXT NOT NULL,\n" +
        "    impronta_codice      TEXT NOT NULL DEFAULT '',\n" +
        "    codice_scade_il      TEXT NOT NULL DEFAULT '',\n" +
        "    tentativi            INTEGER NOT NULL DEFAULT 0,\n" +
        "    stato                TEXT NOT NULL,\n" +
        "    confermata_il        TEXT NOT NULL DEFAULT '',\n" +
        "    ip_conferma          TEXT NOT NULL DEFAULT '',\n" +
        "    user_agent_conferma  TEXT NOT NULL DEFAULT '');\n" +
        "CREATE INDEX IF NOT EXISTS ix_accettazioni_conto ON accettazioni(conto_id, stato);\n" +
        "\n" +
        "-- L'avviso per email 30 giorni prima del rinnovo automatico di un abbonamento annuale: uno\n" +
        "-- per abbonamento e per fine periodo, così un riavvio non lo manda due volte.\n" +
        "CREATE TABLE IF NOT EXISTS avvisi_rinnovo (\n" +
        "    abbonamento_id TEXT NOT NULL,\n" +
        "    fine_periodo   TEXT NOT NULL,\n" +
        "    conto_id       TEXT NOT NULL,\n" +
        "    email          TEXT NOT NULL,\n" +
        "    mandato_il     TEXT NOT NULL,\n" +
        "    esito          TEXT NOT NULL,\n" +
        "    PRIMARY KEY (abbonamento_id, fine_periodo));\n" +
        "\n" +
        "-- Gli altri avvisi per email del portale (pagamento non riuscito, prova che finisce domani,\n" +
        "-- disdetta confermata, licenza della scatola scaduta): uno per evento. La chiave dice\n" +
        "-- l'evento — «pagamento-non-riuscito|<fattura>», «disdetta|<abbonamento>|<fine periodo>» —\n" +
        "-- e un secondo avviso per lo stesso evento non entra. Nasce «da-mandare»; il giro lo manda\n" +
        "-- e lo segna «mandato», oppure «superato» se nel frattempo non è più vero (la fattura è\n" +
        "-- stata pagata, la disdetta ritirata), «scaduto» se è passato il momento in cui serviva,\n" +
        "-- «non-spedito» dopo troppi tentativi della posta.\n" +
        "CREATE TABLE IF NOT EXISTS avvisi_email (\n" +
        "    chiave        TEXT PRIMARY KEY,\n" +
        "    tipo          TEXT NOT NULL,\n" +
        "    conto_id      TEXT NOT NULL,\n" +
        "    riferimento   TEXT NOT NULL DEFAULT '',\n" +
        "    dati_json     TEXT NOT NULL DEFAULT '{}',\n" +
        "    creato_il     TEXT NOT NULL,\n" +
        "    valido_fino   TEXT NOT NULL DEFAULT '',\n" +
        "    stato         TEXT NOT NULL,\n" +
        "    tentativi     INTEGER NOT NULL DEFAULT 0,\n" +
        "    ultimo_errore TEXT NOT NULL DEFAULT '',\n" +
        "    email         TEXT NOT NULL DEFAULT '',\n" +
        "    mandato_il    TEXT NOT NULL DEFAULT '');\n" +
        "CREATE INDEX IF NOT EXISTS ix_avvisi_email_stato ON avvisi_email(stato);\n" +
        "\n" +
        "-- La conservazione ai tempi dell'informativa (docs/legale/PRIVACY.md, §3): ogni giro scrive\n" +
        "-- quante righe ha tolto per ogni categoria, anche zero. È la traccia che il titolare tiene.\n" +
        "CREATE TABLE IF NOT EXISTS conservazione_registro (\n" +
        "    n          INTEGER PRIMARY KEY AUTOINCREMENT,\n" +
        "    eseguita_il TEXT NOT NULL,\n" +
        "    categoria  TEXT NOT NULL,\n" +
        "    limite     TEXT NOT NULL,\n" +
        "    righe      INTEGER NOT NULL,\n" +
        "    nota       TEXT NOT NULL DEFAULT '');";
}
