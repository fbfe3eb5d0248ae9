namespace Zalvoro.V2.Local;

/// <summary>La risposta di un soggetto - il corpo di <see cref="Endpoints.LocalEndpoints.GrantAsync"/> - decisa dal design.</summary>
/// <param name="Classe">La classe di soggetto che viene concessa.</param>
/// <param name="Impronta">La chiave pubblica da registrare. Il proprietario genera la coppia e ne consegna solo la chiave pubblica - fuori banda.</param>
/// <param name="ConcessoDa">Chi la ha decisa. Obbligatorio: la Concessione registra chi la decide, il principale del cockpit PC.</param>
/// <param name="ScadeTraMinuti">Quando la concessione vale ancora. Assente = non scade.</param>
/// <param name="Copia">Se questa concessione attesta un'altra prima. Assente = si concede e basta.</param>
/// <param name="Dispositivo">Se questa concessione attesta solo un dispositivo specifico. Assente = vale per tutti i dispositivi.</param>
/// <param name="Operazioni">Le operazioni concesse. Assente = tutte le operazioni del cammino.</param>
public sealed record GrantRequest(
	string? Classe,
	string? Impronta,
	string? ConcessoDa,
	int? ScadeTraMinuti,
	string? Copia = null,
	string? Dispositivo = null,
	string[]? Operazioni = null);
