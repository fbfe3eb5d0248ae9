namespace Zalvoro.V2.Tools;

/// <summary>Indizio di un software installato letto dal registro.</summary>
public sealed record IndizioRegistroSoftware(
    string Nome,
    string Versione,
    string Cartella,
    string Icona,
    string Origine,
    bool SoloPercorsoDaVerificare = false);

/// <summary>File di un software osservato su disco, con la sua versione.</summary>
public sealed record FileSoftwareOsservato(string Percorso, string Versione);

/// <summary>Evidenza raccolta sulla presenza di un software.</summary>
public sealed record EvidenzaSoftware(
    string Tipo,
    string Percorso,
    string Versione,
    string Origine,
    string Dettaglio);
