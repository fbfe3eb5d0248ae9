namespace Zalvoro.V2.Engine.Migrazioni;

/// <summary>
/// Protocolli PLC oltre S7. Un dispositivo ne sceglie uno, e ogni protocollo vuole parametri
/// propri. Questi campi tengono i parametri di quel protocollo e nient'altro — il resto
/// (indirizzo IPv4, porta, rack/slot del S7) resta negli stessi campi di prima, e per il S7
/// `opzioni_json` rimane vuoto.
/// </summary>
public sealed class M019ProtocolliPlc : MigrazioneSql
{
    public override int Numero => 19;
    public override string Nome => "protocolli PLC oltre S7: parametri del dispositivo e del recapito";

    protected override string Sql =>
        """
        -- Vuota = nessun parametro (S7). Altrimenti un oggetto JSON di stringhe.
        ALTER TABLE devices ADD COLUMN opzioni_json TEXT NOT NULL DEFAULT '';
        ALTER TABLE device_endpoint ADD COLUMN parametri_json TEXT NOT NULL DEFAULT '';
        """;
}
