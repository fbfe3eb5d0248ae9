/*
 * Creates the tables for Stripe sales. stripe_clienti maps each account to one Stripe customer,
 * and UNIQUE on cliente_id means no customer id can belong to two accounts. An acquisti row
 * carries the price computed when the purchase starts. Its stato and its id columns, which default
 * to '' (session, subscription, payment, licence), connect it to the abbonamenti and incassi rows
 * that carry the same acquisto_id. None of these links is a declared foreign key. eventi_stripe
 * keys on the Stripe event id, so inserting an event that was already processed conflicts with the
 * stored row.
 */
namespace Zalvoro.V2.Engine.Migrazioni;

/// <summary>
/// Le vendite di Zalvoro: il cliente Stripe di un conto, l'acquisto aperto prima di pagare
/// (il «conto acquisti» che Stripe non ha), l'abbonamento con il suo stato, l'incasso con la
/// sua fattura e gli eventi di Stripe già elaborati.
/// </summary>
/// <remarks>
/// <list type="bullet">
/// <item><description>Il portale è il <em>merchant of record</em>: dal suo codice fiscale
/// nascono prezzi più IVA, fattura e quietanza italiani.</description></item>
/// <item><description>Il registro che aveva questo compito, <c>pagamenti</c>, è PayPal:
/// una colonna per il modo di pagamento avrebbe mescolato due mondi che non hanno niente
/// in comune.</description></item>
/// </list>
///
/// Il conto acquisti sta sul NOSTRO stato, non sul carrello di Stripe: così sopravvive a
/// riavvii e ripristini del portale e serve anche alle vendite fuori dal sito. Le tabelle
/// stanno qui perché il conservatore le sfoltisce con le altre.
/// </remarks>
public sealed class M016Vendite : MigrazioneSql
{
    /// <summary>
    /// Migration number 16.
    /// </summary>
    public override int Numero => 16;
    public override string Nome => "vendite con Stripe: acquisti, abbonamenti, incassi, eventi";

    /// <summary>
    /// All money columns are INTEGER cents, so 49.90 is stored as 4990 and sums stay exact, while
    /// aliquota is text. ix_acquisti_conto on (conto_id, creato_il) reads one account's purchases
    /// in creation order. ix_acquisti_abbonamento and ix_incassi_pagamento find rows by the Stripe
    /// subscription id and payment id. ix_eventi_stripe_creato orders events by creato, which is an
    /// INTEGER, unlike the text timestamps elsewhere. rimborsato_cent starts at 0 on each incasso.
    /// The link columns default to '' rather than NULL, so an unset link is the empty string. There
    /// is no CHECK on any stato column, so any text is accepted there.
    /// </summary>
    protected override string Sql =>
        "-- Il cliente Stripe di un conto: uno per conto, creato al primo acquisto.\n" +
        "CREATE TABLE IF NOT EXISTS stripe_clienti (\n" +
        "    conto_id   TEXT PRIMARY KEY,\n" +
        "    cliente_id TEXT NOT NULL UNIQUE,\n" +
        "    creato_il  TEXT NOT NULL);\n" +
        "\n" +
        "-- Un acquisto nasce quando il cliente preme «acquista», prima di pagare, con il prezzo\n" +
        "-- calcolato allora: è il numero che si confronta con quello che Stripe incassa.\n" +
        "CREATE TABLE IF NOT EXISTS acquisti (\n" +
        "    acquisto_id     TEXT PRIMARY KEY,\n" +
        "    conto_id        TEXT NOT NULL,\n" +
        "    codice          TEXT NOT NULL,\n" +
        "    postazioni      INTEGER NOT NULL,\n" +
        "    -- Del primo periodo (o della licenza una tantum), IVA esclusa, dopo il lancio.\n" +
        "    imponibile_cent INTEGER NOT NULL,\n" +
        "    aliquota        TEXT NOT NULL,\n" +
        "    imposta_cent    INTEGER NOT NULL,\n" +
        "    totale_cent     INTEGER NOT NULL,\n" +
        "    lancio          INTEGER NOT NULL DEFAULT 0,\n" +
        "    sessione_id     TEXT NOT NULL DEFAULT '',\n" +
        "    -- aperto | pagato | rimborsato\n" +
        "    stato           TEXT NOT NULL,\n" +
        "    abbonamento_id  TEXT NOT NULL DEFAULT '',\n" +
        "    pagamento_id    TEXT NOT NULL DEFAULT '',\n" +
        "    licenza_id      TEXT NOT NULL DEFAULT '',\n" +
        "    creato_il       TEXT NOT NULL,\n" +
        "    pagato_il       TEXT NOT NULL DEFAULT '');\n" +
        "CREATE INDEX IF NOT EXISTS ix_acquisti_conto ON acquisti(conto_id, creato_il);\n" +
        "CREATE INDEX IF NOT EXISTS ix_acquisti_abbonamento ON acquisti(abbonamento_id);\n" +
        "\n" +
        "-- L'abbonamento come lo dice Stripe: stato, disdetta a fine periodo, fine del periodo.\n" +
        "CREATE TABLE IF NOT EXISTS abbonamenti (\n" +
        "    abbonamento_id TEXT PRIMARY KEY,\n" +
        "    conto_id       TEXT NOT NULL,\n" +
        "    acquisto_id    TEXT NOT NULL,\n" +
        "    codice         TEXT NOT NULL,\n" +
        "    licenza_id     TEXT NOT NULL DEFAULT '',\n" +
        "    postazioni     INTEGER NOT NULL,\n" +
        "    stato          TEXT NOT NULL,\n" +
        "    disdetto       INTEGER NOT NULL DEFAULT 0,\n" +
        "    fine_periodo   TEXT NOT NULL DEFAULT '',\n" +
        "    nota           TEXT NOT NULL DEFAULT '',\n" +
        "    aggiornato_il  TEXT NOT NULL);\n" +
        "CREATE INDEX IF NOT EXISTS ix_abbonamenti_conto ON abbonamenti(conto_id);\n" +
        "\n" +
        "-- Ogni incasso con la sua fattura (o la sua sospesa) e quanto ne è stato rimborsato.\n" +
        "CREATE TABLE IF NOT EXISTS incassi (\n" +
        "    incasso_id      TEXT PRIMARY KEY,\n" +
        "    conto_id        TEXT NOT NULL,\n" +
        "    acquisto_id     TEXT NOT NULL,\n" +
        "    pagamento_id    TEXT NOT NULL DEFAULT '',\n" +
        "    licenza_id      TEXT NOT NULL DEFAULT '',\n" +
        "    totale_cent     INTEGER NOT NULL,\n" +
        "    imposta_cent    INTEGER NOT NULL,\n" +
        "    rimborsato_cent INTEGER NOT NULL DEFAULT 0,\n" +
        "    chiave_fattura  TEXT NOT NULL,\n" +
        "    creato_il       TEXT NOT NULL);\n" +
        "CREATE INDEX IF NOT EXISTS ix_incassi_pagamento ON incassi(pagamento_id);\n" +
        "\n" +
        "-- Gli eventi di Stripe già elaborati, anche quelli di altri prodotti del conto condiviso\n" +
        "-- (con l'esito «non è di Zalvoro»): la riconciliazione non li rilegge ogni volta.\n" +
        "CREATE TABLE IF NOT EXISTS eventi_stripe (\n" +
        "    evento_id    TEXT PRIMARY KEY,\n" +
        "    tipo         TEXT NOT NULL,\n" +
        "    creato       INTEGER NOT NULL,\n" +
        "    via          TEXT NOT NULL,\n" +
        "    nostro       INTEGER NOT NULL DEFAULT 0,\n" +
        "    esito        TEXT NOT NULL,\n" +
        "    elaborato_il TEXT NOT NULL);\n" +
        "CREATE INDEX IF NOT EXISTS ix_eventi_stripe_creato ON eventi_stripe(creato);";
}
