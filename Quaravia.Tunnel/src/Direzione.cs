/*
 * Names two directions, with fixed numeric values 0 and 1.
 */
namespace Quaravia.Tunnel;

public enum Direzione
{
    VersoImpianto = 0,
    VersoTecnico = 1,
}
