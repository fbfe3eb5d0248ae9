namespace Zalvoro.V2.Local;

/// <summary>Le costanti curate del vocabolario visivo del software - ogni valore fuori da quelle liste rifiutato.</summary>
public static class Aspetto
{
	/// <summary>Le Icone curate: "" togli l'asserzione.</summary>
	public static readonly IReadOnlySet<string> Icone = new HashSet<string>(
		new[] { "", "cartella", "cerchio", "rombo", "triangolo", "stella", "esagono", "ingranaggio", "fulmine", "casa", "croce" },
		StringComparer.Ordinal);

	/// <summary>I Colori curati: "" = nessun colore.</summary>
	public static readonly IReadOnlySet<string> Colori = new HashSet<string>(
		new[] { "", "grigio", "ambra", "arancio", "rosso", "verde", "ciano", "blu", "viola" },
		StringComparer.Ordinal);
}

/// <summary>Una proposta di Aspetto in richiesta - l'Icona e il Colore, scelti tra le costanti curate di <see cref="Aspetto"/>.</summary>
/// <param name="Icona">L'Icona proposta.</param>
/// <param name="Colore">Il Colore proposto.</param>
public sealed record AspettoRequest(
	string? Icona,
	string? Colore);
