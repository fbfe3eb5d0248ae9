/*
 * Adds the free trial in three parts. The prova and limite_progetti columns go on licenze. A
 * prove_zalvoro table records each trial licence with its account and machine fingerprint.
 * progetto_della_prova reserves a local project for a trial licence. Two partial unique indexes
 * allow at most one live trial per account and at most one per fingerprint. Filling annullata_il
 * takes a trial out of both indexes, so that account or machine can start another.
 * progetto_della_prova keys on licenza_id, so the database rejects a second reservation for the
 * same trial even when two processes try at once.
 */
namespace Zalvoro.V2.Engine.Migrazioni;

/// <summary>
/// La prova di Zalvoro: una licenza know-how gratuita, con un progetto solo, e la sua
/// registrazione sul registro centrale.
///
/// Una licenza know-how pagata non ha limiti di alcun genere — il prodotto come è, senza
/// telefono di casa — e per questo le licenze di oggi restano licenze pagate senza limite
/// di progetti, senza toccarle.
///
/// Un conto ha una prova alla volta. L'indice parziale lo impedisce nel database: un conto
/// che ne ha una attiva e chiede la seconda è inciampato, non è un caso d'uso.
/// </summary>
public sealed class M012ProvaDiZalvoro : MigrazioneSql
{
    /// <summary>
    /// Migration number 12.
    /// </summary>
    public override int Numero => 12;
    public override string Nome => "prova di Zalvoro: segno, limite, registro, progetto";

    /// <summary>
    /// Both new licenze columns default to 0, so every existing licence gets prova 0 and
    /// limite_progetti 0 without being rewritten. Example: while an account has a live trial,
    /// inserting another prove_zalvoro row with the same conto_id fails. After annullata_il is
    /// filled on the first row, the same insert succeeds. The same holds per impronta.
    /// impronta_progetto and legata_il start as '' until the trial is bound. In
    /// progetto_della_prova, project_id references projects, but licenza_id carries no reference
    /// clause.
    /// </summary>
    protected override string Sql =>
        "-- Le righe di oggi diventano licenze pagate senza limite di progetti, senza toccarle:\n" +
        "-- è quello che sono.\n" +
        "ALTER TABLE licenze ADD COLUMN prova INTEGER NOT NULL DEFAULT 0;\n" +
        "ALTER TABLE licenze ADD COLUMN limite_progetti INTEGER NOT NULL DEFAULT 0;\n" +
        "\n" +
        "CREATE TABLE IF NOT EXISTS prove_zalvoro (\n" +
        "    licenza_id        TEXT PRIMARY KEY REFERENCES licenze(licenza_id),\n" +
        "    conto_id          TEXT NOT NULL,\n" +
        "    -- Il codice macchina normalizzato: senza trattini e in maiuscolo. È già un hash del\n" +
        "    -- seriale della scheda madre, non il seriale.\n" +
        "    impronta          TEXT NOT NULL,\n" +
        "    nome_macchina     TEXT NOT NULL DEFAULT '',\n" +
        "    creata_il         TEXT NOT NULL,\n" +
        "    -- Il progetto a cui la prova è legata, come impronta e mai come nome. Vuoti finché\n" +
        "    -- la prova non è legata; il legame lo scrive il portale una volta sola.\n" +
        "    impronta_progetto TEXT NOT NULL DEFAULT '',\n" +
        "    legata_il         TEXT NOT NULL DEFAULT '',\n" +
        "    -- Vuoti finché il titolare non la annulla. Annullata: la riga resta, ed esce dal\n" +
        "    -- conteggio degli indici qui sotto.\n" +
        "    annullata_il      TEXT NOT NULL DEFAULT '',\n" +
        "    motivo_annullo    TEXT NOT NULL DEFAULT '',\n" +
        "    annullata_da      TEXT NOT NULL DEFAULT '');\n" +
        "\n" +
        "CREATE UNIQUE INDEX IF NOT EXISTS ix_prove_zalvoro_conto\n" +
        "    ON prove_zalvoro(conto_id) WHERE annullata_il = '';\n" +
        "CREATE UNIQUE INDEX IF NOT EXISTS ix_prove_zalvoro_impronta\n" +
        "    ON prove_zalvoro(impronta) WHERE annullata_il = '';\n" +
        "\n" +
        "-- Sulla postazione: la prenotazione locale del progetto della prova. Non fa lavorare\n" +
        "-- niente — fa lavorare solo il file firmato con il legame — ma tiene in fila servizio e\n" +
        "-- terminale sulla stessa cartella dati mentre il legame vero si chiede al portale. La\n" +
        "-- chiave primaria sulla prova vale fra i processi; il lucchetto del deposito no.\n" +
        "-- licenza_id è l'identificativo del file firmato, e non si riferisce a «licenze»: sulla\n" +
        "-- postazione quella tabella non ha la riga.\n" +
        "CREATE TABLE IF NOT EXISTS progetto_della_prova (\n" +
        "    licenza_id TEXT PRIMARY KEY,\n" +
        "    project_id TEXT NOT NULL REFERENCES projects(project_id),\n" +
        "    scelto_il  TEXT NOT NULL,\n" +
        "    -- «creato durante la prova» oppure «scelto»\n" +
        "    come       TEXT NOT NULL);";
}
