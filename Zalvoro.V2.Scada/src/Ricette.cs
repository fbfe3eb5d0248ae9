namespace Zalvoro.V2.Scada;

/// <summary>
/// Set di valori caricabile nel progetto (ricettario di produzione).
/// Ogni voce indica il tag da scrivere e i limiti ammessi.
/// </summary>
public sealed record RicettaScada(
    string Nome, string Titolo, string RuoloScrittura, string RuoloModifica,
    IReadOnlyList<VoceRicetta> Voci, IReadOnlyList<RecordRicetta> Record);

public sealed record VoceRicetta(string Tag, string Etichetta, double Minimo, double Massimo, string Unita);

/// <summary>Una lavorazione preparata: l'intero gruppo di valori da caricare insieme.</summary>
public sealed record RecordRicetta(string Nome, string Titolo, IReadOnlyList<ValoreRicetta> Valori);

public sealed record ValoreRicetta(string Tag, double Valore);
