/*
 * Bundles a ProviderCodex with a read-only string-to-string map, Ambiente.
 */
using Zalvoro.V2.Codex;

namespace Zalvoro.V2.Local;

/// <summary>
/// Record equality compares Ambiente by reference, not by its entries.
/// </summary>
public sealed record CollegamentoAiLocale(ProviderCodex Provider, IReadOnlyDictionary<string, string> Ambiente);
