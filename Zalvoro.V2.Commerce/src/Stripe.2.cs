namespace Zalvoro.V2.Commerce;

public sealed record SessionePagamento(string Id, string Url);

public sealed class StripeException : Exception
{
    public StripeException(string message, int stato = 0, string? codice = null) : base(message)
    {
        Stato = stato;
        Codice = codice;
    }
    public int Stato { get; }

    /// <summary>Il <c>code</c> che Stripe mette accanto al <c>message</c>: quello che un chiamante
    /// deve confrontare. Il messaggio è per chi legge e cambia frase da una modifica all'altra.</summary>
    public string? Codice { get; }
}
