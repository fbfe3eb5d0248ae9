namespace Zalvoro.V2.Documenti;

/// Il registro degli estrattori: per un nome di file, quello che ne legge
/// l'estensione, o nessuno se il formato non ha estrattore.
public static class Estrattori {

	private static readonly IReadOnlyList<IEstrattoreTesto> Tutti = [new EstrattoreXlsx()];

	/// L'estrattore dell'estensione del file (senza distinzione di maiuscole), oppure null.
	public static IEstrattoreTesto? Per(string fileName) {
		string estensione = Path.GetExtension(fileName ?? "");
		if (estensione.Length == 0) return null;
		return Tutti.FirstOrDefault(e => e.Estensioni.Contains(estensione, StringComparer.OrdinalIgnoreCase));
	}

	/// Le estensioni che almeno un estrattore sa leggere.
	public static IEnumerable<string> EstensioniSupportate => Tutti.SelectMany(e => e.Estensioni).Distinct(StringComparer.OrdinalIgnoreCase);
}
