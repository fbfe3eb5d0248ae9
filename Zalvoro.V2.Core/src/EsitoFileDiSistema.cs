namespace Zalvoro.V2.Core;

/// <summary>Come si conclude la lettura di un file dal file system.</summary>
public enum EsitoFileDiSistema { Letto, Assente, Negato, Errore }
