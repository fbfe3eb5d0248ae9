/*
 * An immutable positional record that bundles the launch settings; only three of its values must
 * be supplied.
 */
using System.Collections.Generic;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Codex;

/// <summary>
/// Omitted options default to empty strings, read-only mode on, cloud credentials not withheld, and
/// null for the collections and the provider.
/// </summary>
public sealed record OpzioniCodex(
    string Eseguibile,
    string Casa,
    string CartellaLavoro,
    string Modello = "",
    bool SoloLettura = true,
    IReadOnlyList<string>? ArgomentiPrima = null,
    IReadOnlyDictionary<string, string>? Ambiente = null,
    string Versione = "",
    ProviderCodex? Provider = null,
    bool SenzaCredenzialiCloud = false);
