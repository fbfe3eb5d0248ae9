namespace Zalvoro.V2.Commerce;

/// <summary>Il lancio del listino di un prodotto: il prezzo in centesimi, la sua chiave, i mesi di aggiornamenti e il primo mese.</summary>
public sealed record LancioListino(
    long Centesimi,
    string? Chiave = null,
    int AggiornamentiMesi = 0,
    bool PrimoMese = false);
