namespace Zalvoro.V2.Local;

/// <summary>Cosa ha detto la compilazione del dispositivo: <paramref name="Stato"/> e quanti errori e avvisi
/// ha contato.</summary>
public sealed record DiagnosticaCompilazioneDispositivo(string Stato, int Errori, int Avvisi);
