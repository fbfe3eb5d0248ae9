namespace Zalvoro.V2.Engine.Migrazioni;

/// <summary>
/// Le attivazioni delle licenze: quali macchine hanno preso la licenza e a quale conto appartiene
/// ogni licenza.
///
/// Il <c>conto_id</c> sulla licenza permette di rispondere alla domanda «le mie licenze», e
/// <c>postazioni</c> dice quanti posti da' ogni licenza.
///
/// Annullare un'attivazione libera un posto: la riga resta, annullata e con il motivo.
///
/// L'indice unico sull'attivazione viva impedisce due attivazioni attive per la stessa macchina
/// e la stessa licenza, che lascerebbero il conteggio dei posti sbagliato.
/// </summary>
public sealed class M011Attivazioni : MigrazioneSql
{
    public override int Numero => 11;
    public override string Nome => "attivazioni delle licenze, posti e conto";

    protected override string Sql => """
        -- Il conto del cliente a cui la licenza appartiene. Prima c'era solo «intestatario»,
        -- una stringa libera: non permetteva di rispondere a «fammi vedere le MIE licenze»,
        -- che è la prima cosa che un cliente chiede al portale.
        ALTER TABLE licenze ADD COLUMN conto_id TEXT NOT NULL DEFAULT '';

        -- Quanti posti dà questa licenza. Uno per la singola, tre o cinque per gli scaglioni.
        ALTER TABLE licenze ADD COLUMN postazioni INTEGER NOT NULL DEFAULT 1;

        CREATE INDEX IF NOT EXISTS ix_licenze_conto ON licenze(conto_id);

        CREATE TABLE IF NOT EXISTS attivazioni (
            attivazione_id  TEXT PRIMARY KEY,
            licenza_id      TEXT NOT NULL REFERENCES licenze(licenza_id),
            -- L'impronta della macchina: SHA-256 del seriale della scheda madre, non il seriale.
            -- Il numero di serie del PC di un cliente non ha motivo di stare nel nostro database.
            impronta        TEXT NOT NULL,
            -- Come il cliente chiama quel PC: «quadro linea 3». Serve a lui per sapere quale
            -- annullare quando ne ha quattro, non a noi.
            nome_macchina   TEXT NOT NULL DEFAULT '',
            attivata_il     TEXT NOT NULL,
            -- Vuoto = ancora accesa. Annullata: resta la riga, con la data e il motivo.
            annullata_il    TEXT NOT NULL DEFAULT '',
            motivo_annullo  TEXT NOT NULL DEFAULT '',
            -- Chi l'ha fatta: il cliente dal portale, o il titolare per conto suo.
            fatta_da        TEXT NOT NULL DEFAULT '');

        CREATE INDEX IF NOT EXISTS ix_attivazioni_licenza ON attivazioni(licenza_id);

        -- Due attivazioni vive sulla stessa macchina per la stessa licenza non hanno senso e
        -- consumerebbero due posti: l'indice parziale lo impedisce nel database, non solo nel
        -- codice che ci scrive sopra.
        CREATE UNIQUE INDEX IF NOT EXISTS ix_attivazioni_viva
            ON attivazioni(licenza_id, impronta) WHERE annullata_il = '';
        """;
}
