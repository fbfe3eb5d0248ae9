namespace Zalvoro.V2.Local;

/// <summary>
/// Risultato delle prove finali con i limiti dichiarati, l'eventuale verifica in campo
/// e le prove facoltative di hardware, salvataggio e archivio.
/// </summary>
public sealed record RiscontroConsegna(
    ProvaConsegna Plc,
    ProvaConsegna Hmi,
    ProvaConsegna Simulazione,
    string[] Limiti,
    bool VerificatoInCampo = false,
    ProvaConsegna? Hardware = null,
    ProvaConsegna? Salvataggio = null,
    ProvaArchivioConsegna? Archivio = null);

/// <summary>
/// Riscontro del contenitore chiuso: stato dell'archivio, sequenza, attività,
/// percorso, dimensione in byte e impronta SHA-256.
/// </summary>
public sealed record ProvaArchivioConsegna(
    string Stato,
    long? Sequenza,
    string Attivita,
    string? Percorso = null,
    long? Byte = null,
    string? Sha256 = null);
