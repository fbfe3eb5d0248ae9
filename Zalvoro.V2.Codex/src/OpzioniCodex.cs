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
/// <param name="Prima">Gli argomenti messi davanti ad <c>app-server</c> (da <see cref="ScopertaCodex.ArgomentiPrima"/>).</param>
/// <param name="AvvioDiretto">Il motore parte come processo a se' dall'eseguibile indicato, senza shell: e' il solo
/// modo in cui <see cref="ClienteAppServer.Avvia"/> lo avvia.</param>
public sealed record OpzioniCodex(
    string Eseguibile,
    string Casa,
    string CartellaLavoro,
    string Modello = "",
    bool SoloLettura = true,
    IReadOnlyList<string>? Prima = null,
    IReadOnlyDictionary<string, string>? Ambiente = null,
    string Versione = "",
    ProviderCodex? Provider = null,
    bool SenzaCredenzialiCloud = false,
    bool AvvioDiretto = true);
