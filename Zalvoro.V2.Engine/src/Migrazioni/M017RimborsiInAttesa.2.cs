namespace Zalvoro.V2.Engine.Migrazioni;

/// <summary>
/// Un rimborso che Stripe manda (<c>charge.refunded</c>) per un addebito di cui il portale non ha
/// ancora l'incasso — perché l'evento corrispondente non è ancora stato visto, oppure perché
/// <c>refund.created</c> è arrivato prima di <c>charge.succeeded</c>. Senza questa riga l'evento
/// veniva preso per buono e l'accredito, che arrivava poi, ridava i gettoni di un acquisto già
/// rimborsato. Si applica non appena l'incasso esiste: lo fa <c>StripeBilling.Lavora</c>.
/// </summary>
public sealed class M017RimborsiInAttesa : MigrazioneSql
{
    public override int Numero => 17;
    public override string Nome => "rimborsi arrivati prima del loro incasso";

    protected override string Sql =>
        """
        -- Un addebito rimborsato (charge.refunded) il cui incasso qui non c'è ancora. L'importo è
        -- quello cumulato che Stripe dice nell'ultimo evento visto.
        CREATE TABLE IF NOT EXISTS rimborsi_in_attesa (
            addebito_id     TEXT PRIMARY KEY,
            pagamento_id    TEXT NOT NULL DEFAULT '',
            fattura_id      TEXT NOT NULL DEFAULT '',
            acquisto_id     TEXT NOT NULL,
            rimborsato_cent INTEGER NOT NULL,
            totale          INTEGER NOT NULL DEFAULT 0,
            creato_il       TEXT NOT NULL,
            applicato_il    TEXT NOT NULL DEFAULT '');
        CREATE INDEX IF NOT EXISTS ix_rimborsi_attesa_pagamento ON rimborsi_in_attesa(pagamento_id);
        CREATE INDEX IF NOT EXISTS ix_rimborsi_attesa_fattura ON rimborsi_in_attesa(fattura_id);
        """;
}
