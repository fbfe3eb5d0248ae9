namespace Zalvoro.V2.Commerce;

/// <summary>Perché a un conto non si vende: il caso (per il programma) e il messaggio (per il cliente).</summary>
public sealed record RifiutoDellaVendita(string Caso, string Messaggio);
