namespace Zalvoro.V2.Local;

/// <summary>
///  La dichiarazione di recesso di chi ha usato il servizio
///  per poco tempo.
///  La conferma è esplicita perché una casella già spuntata
///  nel modulo non basterebbe.
/// </summary>
/// <param name="Nome">
///  Il nome di chi dichiara.
/// </param>
/// <param name="Conferma">Espressa caso per caso, nel documento.</param>
public sealed record DichiarazioneDiRecesso(
    string Nome,
    bool Conferma);

/// <summary>
///  La riattivazione di una licenza.
/// </summary>
/// <param name="Nota">Da dove viene la riattivazione.</param>
public sealed record RiattivazioneDiLicenza(string Nota);

/// <summary>
///  La formalizzazione del recesso dell'abbonato: il cliente
///  dichiara che non vuole continuare.
///
///  Distinto dalla <see cref="ChiusuraDiSospesa"/>: la sospesa è
///  la firma a mano, il recesso è la dichiarazione che si chiude
///  senza attendere quel giro.
/// </summary>
/// <param name="Nota">Da dove viene la chiusura.</param>
public sealed record ChiusuraDiRecesso(string Nota);
