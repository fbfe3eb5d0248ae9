namespace Zalvoro.V2.Core;

/// <summary>
/// I diritti che Zalvoro può riconoscere.
/// </summary>
public enum Diritto
{
    LicenzaZalvoro,
    CollegamentoOpenAi,
    SaldoApiZalvoro,
    LicenzaQuaravia,
}

/// <summary>
/// La decisione dell'utente su una richiesta di autorizzazione.
/// </summary>
public enum DecisioneUmana
{
    Approva,
    ApprovaSempre,
    Nega,
    NegaEFerma
}
