/*
 * Creates rimborsi_in_attesa, a holding table for a Stripe refund whose charge has no incasso row
 * yet. Each row is keyed by the charge id, so a later refund event for the same charge finds the
 * existing row instead of adding a second one. applicato_il defaults to '', which marks a refund
 * that has not yet been applied to its incasso.
 */
namespace Zalvoro.V2.Engine.Migrazioni;

/// <summary>
/// I rimborsi arrivati prima del loro incasso.
///
/// Stripe non garantisce l'ordine degli eventi: un <c>charge.refunded</c> può arrivare
/// prima del <c>checkout.session.completed</c> (o del <c>payment_intent</c>) che crea
/// l'incasso nel registro.
///
/// Il rimborso arrivato PRIMA lasciava una distinzione importante: se il sito è in
/// mantenimento l'evento è puro ack e si riprende a mano (vedi VenditeGiro), ma da attivo
/// finirebbe su un buco di storia e l'incasso resterebbe «pagato» per sempre — conti di
/// cassa falsi dopo un rimborso. Queste righe tengono l'importo in attesa: quando dopo
/// arriva l'incasso il rimborso si applica in quel momento, ed è durevole.
/// </summary>
/// <remarks>
/// La tabella sta qui perché il conservatore sfoltisce le chiavi spente fra le tabelle
/// note del comando.
/// </remarks>
public sealed class M017RimborsiInAttesa : MigrazioneSql
{
    /// <summary>
    /// Migration number 17.
    /// </summary>
    public override int Numero => 17;
    public override string Nome => "rimborsi arrivati prima del loro incasso";

    /// <summary>
    /// rimborsato_cent holds the cumulative refunded amount, not one increment. After events
    /// reporting 1000 and then 2500 for the same charge, the row holds 2500, not 3500. acquisto_id
    /// is the only link that is NOT NULL without a default. The two indexes let a waiting refund be
    /// found by payment id or by invoice id, whichever the incoming event carries.
    /// </summary>
    protected override string Sql =>
        "-- Un addebito rimborsato (charge.refunded) il cui incasso qui non c'è ancora. L'importo è\n" +
        "-- quello cumulato che Stripe dice nell'ultimo evento visto.\n" +
        "CREATE TABLE IF NOT EXISTS rimborsi_in_attesa (\n" +
        "    addebito_id     TEXT PRIMARY KEY,\n" +
        "    pagamento_id    TEXT NOT NULL DEFAULT '',\n" +
        "    fattura_id      TEXT NOT NULL DEFAULT '',\n" +
        "    acquisto_id     TEXT NOT NULL,\n" +
        "    rimborsato_cent INTEGER NOT NULL,\n" +
        "    totale          INTEGER NOT NULL DEFAULT 0,\n" +
        "    creato_il       TEXT NOT NULL,\n" +
        "    applicato_il    TEXT NOT NULL DEFAULT '');\n" +
        "CREATE INDEX IF NOT EXISTS ix_rimborsi_attesa_pagamento ON rimborsi_in_attesa(pagamento_id);\n" +
        "CREATE INDEX IF NOT EXISTS ix_rimborsi_attesa_fattura ON rimborsi_in_attesa(fattura_id);";
}
