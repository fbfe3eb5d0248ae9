/*
 * Reports a finished package build as one immutable value.
 */
namespace Zalvoro.V2.Pacchetto;

public sealed record EsitoCostruzione(string Percorso, string Sha256, long Byte, Manifest Manifest);
