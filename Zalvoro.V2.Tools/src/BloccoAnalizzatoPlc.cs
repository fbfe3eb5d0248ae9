/*
 * Groups one analysed block's identity and extracted contents into a single positional record.
 */
using System.Collections.Generic;

namespace Zalvoro.V2.Tools;

/// <summary>
/// Equality compares the lists with their own Equals, so ordinary lists match only as the same
/// instance.
/// </summary>
public sealed record BloccoAnalizzatoPlc(
    string Nome,
    string Classe,
    string Linguaggio,
    int Numero,
    IReadOnlyList<ReteBloccoEstratta> Reti,
    IReadOnlyList<MembroDbEstratto> MembriDb,
    IReadOnlyList<MembroDbEstratto> Interfaccia
);
