using System.Text.Json;
using System.Text;

namespace Zalvoro.V2.Local;

/// <summary>Quello che il portale ha risposto: il codice e il corpo così come arrivano.</summary>
public sealed record RispostaDelPortale(int Stato, string Corpo)
{
    /// <summary>Il motivo che il portale ha messo in <c>errore</c>, oppure vuoto se non l'ha fatto.</summary>
    public string Errore
    {
        get
        {
            try
            {
                using var doc = JsonDocument.Parse(Corpo);
                return doc.RootElement.TryGetProperty("errore", out var e)
                    && e.ValueKind == JsonValueKind.String ? e.GetString() ?? "" : "";
            }
            catch (JsonException) { return ""; }
        }
    }
}
