namespace Zalvoro.V2.Local;

/// <summary>Le credenziali di Produttore del dispositivo, fissate una volta per tutte e confrontate col seme della sua authority nativa - assenti o diverse non c'e' canale minimale d'amministrazione e la deroga di canale non scatta (CanaleIlleggittimo di fabbrica).</summary>
/// <param name="Email">L'email del Produttore.</param>
/// <param name="Password">La password del Produttore.</param>
public sealed record CredenzialiRequest(string? Email, string? Password);
