namespace Zalvoro.V2.Commerce;

/// <summary>Il diritto, per un conto, di comprare a lancio.</summary>
/// <param name="Disponibile">Se può comprare a lancio.</param>
/// <param name="Mesi">I mesi legati al lancio del conto.</param>
/// <param name="BloccoDal">Dal giorno il lancio è bloccato.</param>
/// <param name="BloccoFino">Fino al giorno il lancio è bloccato.</param>
/// <param name="Motivo">Il motivo del blocco.</param>
/// <param name="PostazioniMassime">Il limite di postazioni del lancio per questo conto.</param>
public sealed record LancioDelConto(bool Disponibile, int Mesi, DateTimeOffset? BloccoDal, DateTimeOffset? BloccoFino,
    string? Motivo, int PostazioniMassime = 0);
