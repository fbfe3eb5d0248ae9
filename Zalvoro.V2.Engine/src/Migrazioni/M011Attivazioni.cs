/*
 * Links licences to a customer account and records the machines that use them. Two columns go on
 * licenze, conto_id and postazioni. A new attivazioni table records each machine activation
 * against a licence by a machine fingerprint. An activation is cancelled by filling annullata_il
 * and the row is kept. The partial unique index counts only rows where annullata_il = '' as live,
 * so the number of live rows per licence is the figure that can be set against postazioni.
 */
namespace Zalvoro.V2.Engine.Migrazioni;

/// <summary>
/// Le attivazioni delle licenze e il conto a cui le licenze appartengono.
///
/// Una licenza non dice quante macchine possono usarla: quello lo DICONO i posti, e un
/// posto lo occupa l'attivazione di una macchina. Un abbonamento annuale sta su una
/// macchina sola; tre o cinque posti servono per la formula a scaglioni, che è il modello
/// industriale: chi ha un impianto non lo sposta tre volte all'anno.
///
/// Il conto diventa lo spigolo vero: «le mie licenze» del cliente sa a chi appartengono
/// senza partire dall'intestatario, che è una stringa libera e può contenere qualunque
/// cosa.
/// </summary>
public sealed class M011Attivazioni : MigrazioneSql
{
    /// <summary>
    /// Migration number 11.
    /// </summary>
    public override int Numero => 11;
    public override string Nome => "attivazioni delle licenze, posti e conto";

    /// <summary>
    /// Existing licences get conto_id '' and postazioni 1, so until they are updated they belong to
    /// no account and count as one seat. The ix_licenze_conto index serves the per-account lookup.
    /// The partial unique index works like this: a second live row with the same (licenza_id,
    /// impronta) is rejected. Once the first row has annullata_il set, a new activation for the
    /// same machine and licence is accepted, and any number of cancelled rows can share that pair.
    /// The schema itself does not compare the count of live rows with postazioni.
    /// </summary>
    protected override string Sql =>
        "-- Il conto del cliente a cui la licenza appartiene. Prima c'era solo «intestatario»,\n" +
        "-- una stringa libera: non permetteva di rispondere a «fammi vedere le MIE licenze»,\n" +
        "-- che è la prima cosa che un cliente chiede al portale.\n" +
        "ALTER TABLE licenze ADD COLUMN conto_id TEXT NOT NULL DEFAULT '';\n" +
        "\n" +
        "-- Quanti posti dà questa licenza. Uno per la singola, tre o cinque per gli scaglioni.\n" +
        "ALTER TABLE licenze ADD COLUMN postazioni INTEGER NOT NULL DEFAULT 1;\n" +
        "\n" +
        "CREATE INDEX IF NOT EXISTS ix_licenze_conto ON licenze(conto_id);\n" +
        "\n" +
        "CREATE TABLE IF NOT EXISTS attivazioni (\n" +
        "    attivazione_id  TEXT PRIMARY KEY,\n" +
        "    licenza_id      TEXT NOT NULL REFERENCES licenze(licenza_id),\n" +
        "    -- L'impronta della macchina: SHA-256 del seriale della scheda madre, non il seriale.\n" +
        "    -- Il numero di serie del PC di un cliente non ha motivo di stare nel nostro database.\n" +
        "    impronta        TEXT NOT NULL,\n" +
        "    -- Come il cliente chiama quel PC: «quadro linea 3». Serve a lui per sapere quale\n" +
        "    -- annullare quando ne ha quattro, non a noi.\n" +
        "    nome_macchina   TEXT NOT NULL DEFAULT '',\n" +
        "    attivata_il     TEXT NOT NULL,\n" +
        "    -- Vuoto = ancora accesa. Annullata: resta la riga, con la data e il motivo.\n" +
        "    annullata_il    TEXT NOT NULL DEFAULT '',\n" +
        "    motivo_annullo  TEXT NOT NULL DEFAULT '',\n" +
        "    -- Chi l'ha fatta: il cliente dal portale, o il titolare per conto suo.\n" +
        "    fatta_da        TEXT NOT NULL DEFAULT '');\n" +
        "\n" +
        "CREATE INDEX IF NOT EXISTS ix_attivazioni_licenza ON attivazioni(licenza_id);\n" +
        "\n" +
        "-- Due attivazioni vive sulla stessa macchina per la stessa licenza non hanno senso e\n" +
        "-- consumerebbero due posti: l'indice parziale lo impedisce nel database, non solo nel\n" +
        "-- codice che ci scrive sopra.\n" +
        "CREATE UNIQUE INDEX IF NOT EXISTS ix_attivazioni_viva\n" +
        "    ON attivazioni(licenza_id, impronta) WHERE annullata_il = '';";
}
