namespace Zalvoro.V2.Commerce;

/// <summary>La versione di TIA Portal con cui si compila; il valore è il numero della versione.</summary>
public enum VersioneTia { NonConfigurata = 0, V17 = 17, V18 = 18, V19 = 19, V20 = 20, V21 = 21 }
