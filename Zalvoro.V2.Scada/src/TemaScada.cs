/*
 * Immutable theme record holding a version, a base string, colours and a logo.
 */
namespace Zalvoro.V2.Scada;

public sealed record TemaScada(int Versione, string Base, ColoriTema Colori, LogoScada Logo);
