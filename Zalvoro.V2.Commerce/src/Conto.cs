namespace Zalvoro.V2.Commerce;

/// <summary>Un conto commerciale: identità, ruolo, stato, tentativi falliti ed eventuale blocco.</summary>
public sealed record Conto(string ContoId, string Email, string Ruolo, bool Attivo, int TentativiFalliti, DateTimeOffset? BloccatoFinoA, DateTimeOffset CreatoIl);
