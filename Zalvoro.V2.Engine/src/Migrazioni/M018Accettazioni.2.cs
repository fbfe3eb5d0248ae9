/*
 * Builds, as one SQL script, the tables for each account's VAT number and its checks, the record
 * of terms acceptance, the email notices and the log of retention runs. Every statement uses IF
 * NOT EXISTS, so running the script where a table or index already exists leaves it as it is,
 * columns included. The tables declare no foreign keys and are linked only by the conto_id text.
 * Times are stored as TEXT, and optional ones default to '' rather than NULL, so an unset time
 * reads back as an empty string.
 */
namespace Zalvoro.V2.Engine.Migrazioni;

/// <summary>
/// Accettazione delle condizioni: chi compra mette
/// un'email, riceve un codice e lo conferma; il registro tiene chi, quando, da dove, e la versione
/// del testo. La titolarità è la casella: `confermata` vale solo se il codice è tornato.
/// `versioni_accettate` (migrazione 2) resta dov'è.
/// </summary>
public sealed class M018Accettazioni : MigrazioneSql
{
    /// <summary>
    /// Numero, Nome and Sql are the three values this class supplies to MigrazioneSql. Nome lists
    /// the four subjects the script covers, in the same order as the tables below.
    /// </summary>
    public override int Numero => 18;
    public override string Nome => "accettazione delle condizioni, partita IVA verificata, avvisi per email, conservazione";

    /// <summary>
    /// Keys carry the rules here. conto_id as the key of partite_iva allows one row per account, so
    /// a later check has to update that row. verifiche_vies takes a new verifica_id for each reply
    /// and indexes conto_id to read an account's history. accettazioni puts no uniqueness on
    /// conto_id, so one account can hold several rows, told apart by stato. In both notice tables
    /// the event is the key, so inserting a notice already present fails on the primary key.
    /// AUTOINCREMENT stops conservazione_registro from reusing a deleted n.
    /// </summary>
    protected override string Sql =>
        """
        -- La partita IVA di un conto, con l'esito dell'ultima verifica. Una riga per conto: vale per
        -- il numero scritto qui, e un numero diverso nell'anagrafica vuol dire «da verificare».
        --   esito: valida | non-valida | in-attesa | fuori-ue
        --   fonte: cifra-di-controllo | vies | nessuna
        CREATE TABLE IF NOT EXISTS partite_iva (
            conto_id          TEXT PRIMARY KEY,
            paese             TEXT NOT NULL,
            numero            TEXT NOT NULL,
            esito             TEXT NOT NULL,
            fonte             TEXT NOT NULL,
            dettaglio         TEXT NOT NULL DEFAULT '',
            verificata_il     TEXT NOT NULL DEFAULT '',
            tentativi         INTEGER NOT NULL DEFAULT 0,
            ultimo_tentativo  TEXT NOT NULL DEFAULT '',
            prossimo_tentativo TEXT NOT NULL DEFAULT '',
            aggiornata_il     TEXT NOT NULL);
        CREATE INDEX IF NOT EXISTS ix_partite_iva_esito ON partite_iva(esito);

        -- Ogni risposta del VIES, anche quelle che dicono «non rispondo»: l'esito conservato che
        -- l'art. 7.4 delle condizioni promette per l'inversione contabile.
        CREATE TABLE IF NOT EXISTS verifiche_vies (
            verifica_id  TEXT PRIMARY KEY,
            conto_id     TEXT NOT NULL,
            paese        TEXT NOT NULL,
            numero       TEXT NOT NULL,
            esito        TEXT NOT NULL,
            data_vies    TEXT NOT NULL DEFAULT '',
            dettaglio    TEXT NOT NULL DEFAULT '',
            chiesta_il   TEXT NOT NULL);
        CREATE INDEX IF NOT EXISTS ix_verifiche_vies_conto ON verifiche_vies(conto_id);

        -- Il registro dell'accettazione (condizioni, art. 5.3 e 5.4).
        --   stato: in-attesa | confermata | sostituita | bloccata
        CREATE TABLE IF NOT EXISTS accettazioni (
            accettazione_id      TEXT PRIMARY KEY,
            conto_id             TEXT NOT NULL,
            email                TEXT NOT NULL,
            versione_condizioni  TEXT NOT NULL,
            impronta_condizioni  TEXT NOT NULL,
            versione_privacy     TEXT NOT NULL,
            impronta_privacy     TEXT NOT NULL,
            professionista       INTEGER NOT NULL,
            clausole_json        TEXT NOT NULL,
            impronta_clausole    TEXT NOT NULL,
            partita_iva          TEXT NOT NULL DEFAULT '',
            ip                   TEXT NOT NULL DEFAULT '',
            user_agent           TEXT NOT NULL DEFAULT '',
            casella_il           TEXT NOT NULL,
            impronta_codice      TEXT NOT NULL DEFAULT '',
            codice_scade_il      TEXT NOT NULL DEFAULT '',
            tentativi            INTEGER NOT NULL DEFAULT 0,
            stato                TEXT NOT NULL,
            confermata_il        TEXT NOT NULL DEFAULT '',
            ip_conferma          TEXT NOT NULL DEFAULT '',
            user_agent_conferma  TEXT NOT NULL DEFAULT '');
        CREATE INDEX IF NOT EXISTS ix_accettazioni_conto ON accettazioni(conto_id, stato);

        -- L'avviso per email 30 giorni prima del rinnovo automatico di un abbonamento annuale: uno
        -- per abbonamento e per fine periodo, così un riavvio non lo manda due volte.
        CREATE TABLE IF NOT EXISTS avvisi_rinnovo (
            abbonamento_id TEXT NOT NULL,
            fine_periodo   TEXT NOT NULL,
            conto_id       TEXT NOT NULL,
            email          TEXT NOT NULL,
            mandato_il     TEXT NOT NULL,
            esito          TEXT NOT NULL,
            PRIMARY KEY (abbonamento_id, fine_periodo));

        -- Gli altri avvisi per email del portale (pagamento non riuscito, prova che finisce domani,
        -- disdetta confermata, licenza della scatola scaduta): uno per evento. La chiave dice
        -- l'evento — «pagamento-non-riuscito|<fattura>», «disdetta|<abbonamento>|<fine periodo>» —
        -- e un secondo avviso per lo stesso evento non entra. Nasce «da-mandare»; il giro lo manda
        -- e lo segna «mandato», oppure «superato» se nel frattempo non è più vero (la fattura è
        -- stata pagata, la disdetta ritirata), «scaduto» se è passato il momento in cui serviva,
        -- «non-spedito» dopo troppi tentativi della posta.
        CREATE TABLE IF NOT EXISTS avvisi_email (
            chiave        TEXT PRIMARY KEY,
            tipo          TEXT NOT NULL,
            conto_id      TEXT NOT NULL,
            riferimento   TEXT NOT NULL DEFAULT '',
            dati_json     TEXT NOT NULL DEFAULT '{}',
            creato_il     TEXT NOT NULL,
            valido_fino   TEXT NOT NULL DEFAULT '',
            stato         TEXT NOT NULL,
            tentativi     INTEGER NOT NULL DEFAULT 0,
            ultimo_errore TEXT NOT NULL DEFAULT '',
            email         TEXT NOT NULL DEFAULT '',
            mandato_il    TEXT NOT NULL DEFAULT '');
        CREATE INDEX IF NOT EXISTS ix_avvisi_email_stato ON avvisi_email(stato);

        -- La conservazione ai tempi dell'informativa (docs/legale/PRIVACY.md, §3): ogni giro scrive
        -- quante righe ha tolto per ogni categoria, anche zero. È la traccia che il titolare tiene.
        CREATE TABLE IF NOT EXISTS conservazione_registro (
            n          INTEGER PRIMARY KEY AUTOINCREMENT,
            eseguita_il TEXT NOT NULL,
            categoria  TEXT NOT NULL,
            limite     TEXT NOT NULL,
            righe      INTEGER NOT NULL,
            nota       TEXT NOT NULL DEFAULT '');
        """;
}
