namespace Zalvoro.V2.Local;

/// Il modello e il suo runtime non combaciano: eccezione di dominio, derivata da
/// `ArgumentException`.
public sealed class ErroreModelloLocale : ArgumentException
{
    public ErroreModelloLocale(string messaggio)
        : base(messaggio)
    {
    }
}
