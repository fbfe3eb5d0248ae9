namespace Zalvoro.V2.Commerce;

/// <summary>
/// Il servizio di posta spento: quello dove non c'è nessun server configurato. Non spedisce nulla e dice sempre la
/// stessa cosa.
/// </summary>
public sealed class PostaSpenta : IInvioEmail
{
    /// <summary>Sempre false: nessun server di posta configurato.</summary>
    public bool Configurato => false;

    /// <summary>Sempre lo stesso avviso, senza spedire nulla.</summary>
    public Task<string?> InviaAsync(string a, string oggetto, string testo, CancellationToken ct, string? html = null)
        => Task.FromResult<string?>("Nessun server di posta configurato: l'email non è stata spedita.");
}
