using Zalvoro.V2.Core;
namespace Zalvoro.V2.Cli;
/// <summary>Le scelte di una sessione.</summary>
public sealed record OpzioniChat(string? Progetto = null, ModelIntensity? Intensita = null, bool Marchio = true, bool PrimaSceltaConoscenza = false);
