namespace Zalvoro.V2.Engine.Migrazioni;

/// <summary>
/// Le licenze: che cosa e' concesso, a chi e fino a quando.
///
/// Zalvoro e Quaravia sono due prodotti che si comprano e si vendono separatamente — una
/// licenza Quaravia non e' una licenza Zalvoro — quindi stanno in righe diverse.
///
/// Le righe non si cancellano: una licenza revocata resta, con il motivo.
/// </summary>
public sealed class M007Licenze : MigrazioneSql
{
    public override int Numero => 7;
    public override string Nome => "licenze Zalvoro e Quaravia";

    protected override string Sql => """
        CREATE TABLE IF NOT EXISTS licenze (
            licenza_id      TEXT PRIMARY KEY,
            -- Zalvoro | Quaravia: due prodotti che si comprano e si vendono separatamente.
            prodotto        TEXT NOT NULL,
            intestatario    TEXT NOT NULL,
            -- I moduli acquistati, uno per riga in moduli_licenza. Qui solo il diritto di base.
            emessa_il       TEXT NOT NULL,
            -- Vuoto = senza scadenza. Non si inventa una data quando non c'e'.
            scade_il        TEXT NOT NULL DEFAULT '',
            -- Giorni di tolleranza dopo la scadenza. Un impianto non si ferma per un giorno.
            tolleranza_gg   INTEGER NOT NULL DEFAULT 14,
            -- Quando e' stata verificata l'ultima volta, e come. Una licenza verificata tre
            -- settimane fa non da' la stessa fiducia di una verificata stamattina.
            verificata_il   TEXT NOT NULL DEFAULT '',
            verificata_come TEXT NOT NULL DEFAULT '',
            -- Revocata: resta la riga, con il motivo. Cancellarla farebbe sparire la storia.
            revocata_il     TEXT NOT NULL DEFAULT '',
            motivo_revoca   TEXT NOT NULL DEFAULT '',
            note            TEXT NOT NULL DEFAULT '');

        CREATE INDEX IF NOT EXISTS ix_licenze_prodotto ON licenze(prodotto);

        CREATE TABLE IF NOT EXISTS moduli_licenza (
            licenza_id      TEXT NOT NULL REFERENCES licenze(licenza_id),
            modulo          TEXT NOT NULL,
            PRIMARY KEY (licenza_id, modulo));
        """;
}
