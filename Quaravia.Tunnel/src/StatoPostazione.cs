/*
 * Four states with explicit values 0 to 3, the last being Chiusa.
 */
namespace Quaravia.Tunnel;

public enum StatoPostazione
{
    Stretta = 0,
    AttesaConsenso = 1,
    Attiva = 2,
    Chiusa = 3,
}
