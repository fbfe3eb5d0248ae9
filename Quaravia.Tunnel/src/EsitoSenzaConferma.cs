namespace Quaravia.Tunnel;

/// <summary>
/// Three possible outcomes, with explicit numeric values 0, 1 and 2.
/// </summary>
public enum EsitoSenzaConferma
{
    Consenti = 0,
    ChiediAllAmministratore = 1,
    Rifiuta = 2,
}
