/*
 * Migration 16 creates the sales tables: the Stripe customer of each account, purchases,
 * subscriptions, payments received and the Stripe events already handled. These tables link to
 * each other and to licences only through text id columns without REFERENCES. Ids not yet known
 * when a row is written, such as the subscription, payment, licence or payment date, default to
 * the empty string rather than NULL. Money is held as integer cents, so a total of 49.90 is stored
 * as 4990 and no floating-point rounding enters the amounts.
 */
namespace Zalvoro.V2.Engine.Migrazioni;

/// <summary>
/// Le vendite con Stripe: i clienti, gli acquisti, gli abbonamenti, gli incassi e gli eventi
/// gia' elaborati.
///
/// Un acquisto nasce prima del pagamento, con il prezzo calcolato allora; l'abbonamento tiene
/// lo stato come lo dice Stripe, e ogni incasso la sua fattura e quanto ne e' stato rimborsato.
/// </summary>
public sealed class M016Vendite : MigrazioneSql
{
    public override int Numero => 16;
    public override string Nome => "vendite con Stripe: acquisti, abbonamenti, incassi, eventi";

    /// <summary>
    /// stripe_clienti is one to one: conto_id is the key and cliente_id is UNIQUE. So an account
    /// cannot have two customers, and a customer cannot be shared by two accounts. A purchase keeps
    /// imponibile_cent, imposta_cent and totale_cent as separate columns, and the schema does not
    /// check that the total equals the sum. eventi_stripe is keyed by the event id, so recording
    /// the same event a second time fails, which marks it as already handled. The index on creato
    /// orders events by their integer creation value.
    /// </summary>
    protected override string Sql => """
        -- Il cliente Stripe di un conto: uno per conto, creato al primo acquisto.
        CREATE TABLE IF NOT EXISTS stripe_clienti (
            conto_id   TEXT PRIMARY KEY,
            cliente_id TEXT NOT NULL UNIQUE,
            creato_il  TEXT NOT NULL);

        -- Un acquisto nasce quando il cliente preme «acquista», prima di pagare, con il prezzo
        -- calcolato allora: è il numero che si confronta con quello che Stripe incassa.
        CREATE TABLE IF NOT EXISTS acquisti (
            acquisto_id     TEXT PRIMARY KEY,
            conto_id        TEXT NOT NULL,
            codice          TEXT NOT NULL,
            postazioni      INTEGER NOT NULL,
            -- Del primo periodo (o della licenza una tantum), IVA esclusa, dopo il lancio.
            imponibile_cent INTEGER NOT NULL,
            aliquota        TEXT NOT NULL,
            imposta_cent    INTEGER NOT NULL,
            totale_cent     INTEGER NOT NULL,
            lancio          INTEGER NOT NULL DEFAULT 0,
            sessione_id     TEXT NOT NULL DEFAULT '',
            -- aperto | pagato | rimborsato
            stato           TEXT NOT NULL,
            abbonamento_id  TEXT NOT NULL DEFAULT '',
            pagamento_id    TEXT NOT NULL DEFAULT '',
            licenza_id      TEXT NOT NULL DEFAULT '',
            creato_il       TEXT NOT NULL,
            pagato_il       TEXT NOT NULL DEFAULT '');
        CREATE INDEX IF NOT EXISTS ix_acquisti_conto ON acquisti(conto_id, creato_il);
        CREATE INDEX IF NOT EXISTS ix_acquisti_abbonamento ON acquisti(abbonamento_id);

        -- L'abbonamento come lo dice Stripe: stato, disdetta a fine periodo, fine del periodo.
        CREATE TABLE IF NOT EXISTS abbonamenti (
            abbonamento_id TEXT PRIMARY KEY,
            conto_id       TEXT NOT NULL,
            acquisto_id    TEXT NOT NULL,
            codice         TEXT NOT NULL,
            licenza_id     TEXT NOT NULL DEFAULT '',
            postazioni     INTEGER NOT NULL,
            stato          TEXT NOT NULL,
            disdetto       INTEGER NOT NULL DEFAULT 0,
            fine_periodo   TEXT NOT NULL DEFAULT '',
            nota           TEXT NOT NULL DEFAULT '',
            aggiornato_il  TEXT NOT NULL);
        CREATE INDEX IF NOT EXISTS ix_abbonamenti_conto ON abbonamenti(conto_id);

        -- Ogni incasso con la sua fattura (o la sua sospesa) e quanto ne è stato rimborsato.
        CREATE TABLE IF NOT EXISTS incassi (
            incasso_id      TEXT PRIMARY KEY,
            conto_id        TEXT NOT NULL,
            acquisto_id     TEXT NOT NULL,
            pagamento_id    TEXT NOT NULL DEFAULT '',
            licenza_id      TEXT NOT NULL DEFAULT '',
            totale_cent     INTEGER NOT NULL,
            imposta_cent    INTEGER NOT NULL,
            rimborsato_cent INTEGER NOT NULL DEFAULT 0,
            chiave_fattura  TEXT NOT NULL,
            creato_il       TEXT NOT NULL);
        CREATE INDEX IF NOT EXISTS ix_incassi_pagamento ON incassi(pagamento_id);

        -- Gli eventi di Stripe già elaborati, anche quelli di altri prodotti del conto condiviso
        -- (con l'esito «non è di Zalvoro»): la riconciliazione non li rilegge ogni volta.
        CREATE TABLE IF NOT EXISTS eventi_stripe (
            evento_id    TEXT PRIMARY KEY,
            tipo         TEXT NOT NULL,
            creato       INTEGER NOT NULL,
            via          TEXT NOT NULL,
            nostro       INTEGER NOT NULL DEFAULT 0,
            esito        TEXT NOT NULL,
            elaborato_il TEXT NOT NULL);
        CREATE INDEX IF NOT EXISTS ix_eventi_stripe_creato ON eventi_stripe(creato);
        """;
}
