/*
 * Immutable records that carry a device description and the results of block exports and imports;
 * being records, they compare by value.
 */
using System.Text.Json;
using Zalvoro.V2.Core;
using Zalvoro.V2.Documenti;
using Zalvoro.V2.Sorgenti;
using Document = System.Xml.Linq.XDocument;
using Element = System.Xml.Linq.XElement;

namespace Zalvoro.V2.Tools;

public sealed record DispositivoTia(string Id, string Nome, string Articolo, string Firmware);

public sealed record EsitoExport(string Blocco, string Linguaggio, long Byte);

/// <summary>
/// The last four parameters default to null, so callers may omit them. The JsonElement? fields hold
/// any JSON value or nothing.
/// </summary>
public sealed record EsitoImport(string Blocco, string Tipo, bool Sostituito, int? NumeroPrima,
    string Numero, string? LinguaggioPrima, string Linguaggio, string? ArchivioProgetto,
    string? CopiaDelBloccoPrecedente, IReadOnlyList<string> FinestreDiTia,
    string Progetto, string Percorso, string? VerificaDopoImport = null,
    JsonElement? CompilazioneTipo = null, JsonElement? ContrattoDati = null, JsonElement? CompilazioneDati = null);
