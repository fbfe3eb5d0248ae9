namespace Zalvoro.V2.Commerce;

/// <summary>
/// Chi spedisce le email di uscita: <see cref="PostaSmtp"/> con un server configurato, <see cref="PostaSpenta"/> senza.
/// </summary>
public interface IInvioEmail
{
    /// <summary>Se c'è un server di posta a cui consegnare.</summary>
    bool Configurato { get; }

    /// <summary>Spedisce un messaggio: <c>null</c> se è partito, altrimenti il motivo del fallimento.</summary>
    Task<string?> InviaAsync(string a, string oggetto, string testo, CancellationToken ct, string? html = null);
}
