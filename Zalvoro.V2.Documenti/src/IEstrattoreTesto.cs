/*
 * Each extractor lists its file extensions and turns a path into text.
 */
namespace Zalvoro.V2.Documenti;

/// Estrazione deterministica del testo da un formato documentale.
public interface IEstrattoreTesto {
	IReadOnlyList<string> Estensioni { get; }
	EsitoEstrazione Estrai(string percorso);
}
