namespace Zalvoro.V2.Engine.Migrazioni;

/// <summary>
/// La prova di Zalvoro: il segno di prova e il limite di progetti sulla licenza, il registro delle
/// prove e la prenotazione locale del progetto della prova.
///
/// Le righe gia' presenti diventano licenze pagate senza limite di progetti, senza toccarle.
///
/// Una sola prova viva per conto e una sola per macchina: gli indici parziali lo impediscono nel
/// database, non solo nel codice che ci scrive.
///
/// `licenza_id` in progetto_della_prova e' l'identificativo del file firmato e non si riferisce
/// a «licenze»: sulla postazione quella tabella non ha la riga.
/// </summary>
public sealed class M012ProvaDiZalvoro : MigrazioneSql
{
    public override int Numero => 12;
    public override string Nome => "prova di Zalvoro: segno, limite, registro, progetto";

    protected override string Sql => """
        -- Le righe di oggi diventano licenze pagate senza limite di progetti, senza toccarle:
        -- è quello che sono.
        ALTER TABLE licenze ADD COLUMN prova INTEGER NOT NULL DEFAULT 0;
        ALTER TABLE licenze ADD COLUMN limite_progetti INTEGER NOT NULL DEFAULT 0;

        CREATE TABLE IF NOT EXISTS prove_zalvoro (
            licenza_id        TEXT PRIMARY KEY REFERENCES licenze(licenza_id),
            conto_id          TEXT NOT NULL,
            -- Il codice macchina normalizzato: senza trattini e in maiuscolo. È già un hash del
            -- seriale della scheda madre, non il seriale.
            impronta          TEXT NOT NULL,
            nome_macchina     TEXT NOT NULL DEFAULT '',
            creata_il         TEXT NOT NULL,
            -- Il progetto a cui la prova è legata, come impronta e mai come nome. Vuoti finché
            -- la prova non è legata; il legame lo scrive il portale una volta sola.
            impronta_progetto TEXT NOT NULL DEFAULT '',
            legata_il         TEXT NOT NULL DEFAULT '',
            -- Vuoti finché il titolare non la annulla. Annullata: la riga resta, ed esce dal
            -- conteggio degli indici qui sotto.
            annullata_il      TEXT NOT NULL DEFAULT '',
            motivo_annullo    TEXT NOT NULL DEFAULT '',
            annullata_da      TEXT NOT NULL DEFAULT '');

        CREATE UNIQUE INDEX IF NOT EXISTS ix_prove_zalvoro_conto
            ON prove_zalvoro(conto_id) WHERE annullata_il = '';
        CREATE UNIQUE INDEX IF NOT EXISTS ix_prove_zalvoro_impronta
            ON prove_zalvoro(impronta) WHERE annullata_il = '';

        -- Sulla postazione: la prenotazione locale del progetto della prova. Non fa lavorare
        -- niente — fa lavorare solo il file firmato con il legame — ma tiene in fila servizio e
        -- terminale sulla stessa cartella dati mentre il legame vero si chiede al portale. La
        -- chiave primaria sulla prova vale fra i processi; il lucchetto del deposito no.
        -- licenza_id è l'identificativo del file firmato, e non si riferisce a «licenze»: sulla
        -- postazione quella tabella non ha la riga.
        CREATE TABLE IF NOT EXISTS progetto_della_prova (
            licenza_id TEXT PRIMARY KEY,
            project_id TEXT NOT NULL REFERENCES projects(project_id),
            scelto_il  TEXT NOT NULL,
            -- «creato durante la prova» oppure «scelto»
            come       TEXT NOT NULL);
        """;
}
