namespace Zalvoro.V2.Local;

/// <summary>La prova di una consegna: lo stato, la sequenza e l'attività a cui si riferisce, con gli errori e
/// gli avvisi quando ci sono e la diagnostica del dispositivo quando la compilazione lo riguarda.</summary>
public sealed record ProvaConsegna(string Stato,
                                   long? Sequenza,
                                   string Attivita,
                                   int? Errori = null,
                                   int? Avvisi = null,
                                   DiagnosticaCompilazioneDispositivo? Dispositivo = null);
