/*
 * Adds two JSON text columns, devices.opzioni_json and device_endpoint.parametri_json, so
 * per-device and per-endpoint protocol parameters are stored in the database instead of in memory.
 */
namespace Zalvoro.V2.Engine.Migrazioni;

/// <summary>
/// Da S7 al resto: parametri del dispositivo e del recapito.
///
/// S7 non ha parametri e il resto ne ha quasi sempre uno: la versione di EtherNet/IP del
/// CIP, l'indirizzo del nodo sulla rete OPC-UA, il comando polling che il campionatore deve
/// lanciare per leggere la macchina. Resterebbero in memoria, e al primo riavvio del
/// servizio la rotta sparirebbe con un messaggio che non dice perché.
/// </summary>
public sealed class M019ProtocolliPlc : MigrazioneSql
{
    /// <summary>
    /// Migration number 19.
    /// </summary>
    public override int Numero => 19;
    public override string Nome => "protocolli PLC oltre S7: parametri del dispositivo e del recapito";

    /// <summary>
    /// Both columns default to '', so every existing device and endpoint gets the empty value that
    /// the script uses for S7. The database does not check that a non-empty value is valid JSON.
    /// Running the script twice fails on the duplicate column.
    /// </summary>
    protected override string Sql =>
        "-- Vuota = nessun parametro (S7). Altrimenti un oggetto JSON di stringhe.\n" +
        "ALTER TABLE devices ADD COLUMN opzioni_json TEXT NOT NULL DEFAULT '';\n" +
        "ALTER TABLE device_endpoint ADD COLUMN parametri_json TEXT NOT NULL DEFAULT '';";
}
