using System.Globalization;

namespace Zalvoro.V2.Commerce;

/// <summary>
/// Una segnalazione da spedire a un conto: il suo tipo, il riferimento, i dati e lo stato dell'invio.
/// </summary>
public sealed record AvvisoDiServizio(
    string Chiave, string Tipo, string ContoId, string Riferimento, IReadOnlyDictionary<string, string> Dati,
    DateTimeOffset CreatoIl, DateTimeOffset? ValidoFino, string Stato, int Tentativi, string? UltimoErrore,
    string Email, DateTimeOffset? MandatoIl)
{
    /// <summary>Ancora da mandare.</summary>
    public const string DaMandare = "da-mandare";

    /// <summary>Mandato.</summary>
    public const string Mandato = "mandato";

    /// <summary>Il fatto e passato o l'avviso e stato chiuso prima.</summary>
    public const string Superato = "superato";

    /// <summary>Oltre la scadenza.</summary>
    public const string Scaduto = "scaduto";

    /// <summary>Deciso di non mandarlo.</summary>
    public const string NonSpedito = "non-spedito";

    /// <summary>Un dato dell'avviso, se c'e e se non e vuoto.</summary>
    public string? Dato(string nome) => Dati.TryGetValue(nome, out var v) && v.Length > 0 ? v : null;

    /// <summary>Quel dato come data. Lancia se non lo e.</summary>
    public DateTimeOffset? Data(string nome)
    {
        var grezzo = Dato(nome);
        return grezzo is null ? null : DateTimeOffset.Parse(grezzo, CultureInfo.InvariantCulture);
    }
}
