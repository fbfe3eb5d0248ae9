namespace Zalvoro.V2.Tools;

/// <summary>Esito sintetico di archiviazione di un file/cartella: percorso, taglia e impronta SHA-256 (integrita').</summary>
public sealed record EsitoArchivio(string Percorso, long Byte, string Sha256, string Nota = "");
