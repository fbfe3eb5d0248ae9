/*
 * Carries a package's description as one immutable value with no logic of its own.
 */
using System.Collections.Generic;

namespace Zalvoro.V2.Pacchetto;

/// <summary>
/// Record equality compares the collection members with their own Equals, which for ordinary lists
/// and dictionaries means by reference, not by content.
/// </summary>
public sealed record ContenutoPacchetto(
    string Progetto,
    string Nome,
    string Revisione,
    string RuntimeMinimo,
    IReadOnlyList<string> Driver,
    string MappingSha256,
    string RevisionePlc,
    IReadOnlyList<string> Lingue,
    IReadOnlyList<string> Ruoli,
    int QuantiTag,
    int QuantePagine,
    int QuantiComandi,
    int QuantiAllarmi,
    IReadOnlyDictionary<string, string> File);
