namespace Zalvoro.V2.Commerce;

/// <summary>Il tipo di un movimento di crediti; nel registro si scrive per nome.</summary>
public enum TipoMovimento { Acquisto, Consumo, Rettifica, Omaggio }
