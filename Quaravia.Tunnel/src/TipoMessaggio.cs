/*
 * Message kinds stored as bytes, in three numbered groups: 1 to 8, 32 to 36, and 48.
 */
namespace Quaravia.Tunnel;

public enum TipoMessaggio : byte
{
    Consenso = 1,
    Rifiuto = 2,
    Apri = 3,
    Aperto = 4,
    Negato = 5,
    Dati = 6,
    FineFlusso = 7,
    Chiudi = 8,
    AnnuncioMac = 32,
    ReteAperta = 33,
    ReteNegata = 34,
    Trama = 35,
    AnnuncioIp = 36,
    Identita = 48,
}
