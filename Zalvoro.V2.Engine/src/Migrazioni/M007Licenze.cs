/*
 * Adds licences. Each licenze row holds a product, a holder, an issue date and an optional expiry,
 * and moduli_licenza lists the modules each licence grants. The composite key (licenza_id, modulo)
 * lets one licence carry many modules but each module only once. Verification and revocation are
 * recorded by filling text columns on the licence row itself, which otherwise default to the empty
 * string.
 */
namespace Zalvoro.V2.Engine.Migrazioni;

/// <summary>
/// Le licenze di Zalvoro e di Quaravia.
///
/// Una licenza non è una riga di configurazione: è il documento che dà diritto a usare
/// il prodotto, ha un intestatario, una scadenza e un elenco di moduli, e quando non si
/// riesce a verificarla il prodotto deve dire che non lo sa — mai «va tutto bene».
///
/// Zalvoro e Quaravia hanno licenze DISTINTE e lo restano per sempre: l'impianto costruito
/// per l'un prodotto non si apre con il codice dell'altro.
/// </summary>
public sealed class M007Licenze : MigrazioneSql
{
    /// <summary>
    /// Migration number 7, the next after the agent sessions.
    /// </summary>
    public override int Numero => 7;
    public override string Nome => "licenze Zalvoro e Quaravia";

    /// <summary>
    /// A row inserted without tolleranza_gg gets 14 days. scade_il, verificata_il, revocata_il and
    /// the other optional text columns use '' rather than NULL for "not set", so a test for absence
    /// has to compare against the empty string. The index on prodotto serves queries filtered by
    /// product. moduli_licenza has no index of its own beyond its primary key, which already starts
    /// with licenza_id.
    /// </summary>
    protected override string Sql =>
        "CREATE TABLE IF NOT EXISTS licenze (\n" +
        "    licenza_id      TEXT PRIMARY KEY,\n" +
        "    -- Zalvoro | Quaravia: due prodotti che si comprano e si vendono separatamente.\n" +
        "    prodotto        TEXT NOT NULL,\n" +
        "    intestatario    TEXT NOT NULL,\n" +
        "    -- I moduli acquistati, uno per riga in moduli_licenza. Qui solo il diritto di base.\n" +
        "    emessa_il       TEXT NOT NULL,\n" +
        "    -- Vuoto = senza scadenza. Non si inventa una data quando non c'e'.\n" +
        "    scade_il        TEXT NOT NULL DEFAULT '',\n" +
        "    -- Giorni di tolleranza dopo la scadenza. Un impianto non si ferma per un giorno.\n" +
        "    tolleranza_gg   INTEGER NOT NULL DEFAULT 14,\n" +
        "    -- Quando e' stata verificata l'ultima volta, e come. Una licenza verificata tre\n" +
        "    -- settimane fa non da' la stessa fiducia di una verificata stamattina.\n" +
        "    verificata_il   TEXT NOT NULL DEFAULT '',\n" +
        "    verificata_come TEXT NOT NULL DEFAULT '',\n" +
        "    -- Revocata: resta la riga, con il motivo. Cancellarla farebbe sparire la storia.\n" +
        "    revocata_il     TEXT NOT NULL DEFAULT '',\n" +
        "    motivo_revoca   TEXT NOT NULL DEFAULT '',\n" +
        "    note            TEXT NOT NULL DEFAULT '');\n" +
        "\n" +
        "CREATE INDEX IF NOT EXISTS ix_licenze_prodotto ON licenze(prodotto);\n" +
        "\n" +
        "CREATE TABLE IF NOT EXISTS moduli_licenza (\n" +
        "    licenza_id      TEXT NOT NULL REFERENCES licenze(licenza_id),\n" +
        "    modulo          TEXT NOT NULL,\n" +
        "    PRIMARY KEY (licenza_id, modulo));";
}
