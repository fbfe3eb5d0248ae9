/*
 * Enumerates three states: Reale, SimulatoPerScelta and Indisponibile.
 */
using System.Text.Json;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Tools;

public enum StatoTia { Reale, SimulatoPerScelta, Indisponibile }
