namespace Zalvoro.V2.Core;

public static class Assensi
{
    /// <summary>Se lo strumento è il comando di terminale (esegui_comando).</summary>
    public static bool EUnComando(string strumento) => strumento == "esegui_comando";

    public static bool ConImpronta(EffectClass classe) =>
        classe == EffectClass.EngineeringWrite || classe == EffectClass.PhysicalOperation;

    public static string Nome(EffectClass classe) => classe switch
    {
        EffectClass.ReadOnlyAnalysis => "un'analisi in lettura",
        EffectClass.LocalWrite => "una scrittura nello spazio di lavoro",
        EffectClass.EngineeringOffline => "un'operazione di engineering offline",
        EffectClass.RuntimeRead => "una lettura dal sistema reale",
        EffectClass.PhysicalOperation => "un'operazione fisica",
        EffectClass.EngineeringWrite => "una scrittura dentro il progetto TIA",
        // Una categoria non prevista dice il suo nome: un assenso non si nasconde dietro un vuoto.
        _ => classe.ToString()
    };

    /// <summary>
    /// Il nome della stessa cosa parlando con il costruttore che il posto ha davvero. «Scrittura dentro
    /// il progetto TIA» è un modo di dire di Siemens, e il resto non si farebbe parlare come Siemens.
    /// Per Siemens il modo di dire è quello di sempre.
    /// </summary>
    public static string Nome(EffectClass classe, string? costruttore) =>
        classe == EffectClass.EngineeringWrite && !Costruttori.ESiemens(costruttore)
            ? "una scrittura dentro il progetto dell'IDE"
            : Nome(classe);

    /// <summary>«creata dal progetto TIA» lo scrive TIA: con il resto si parla di progetto dell'IDE.</summary>
    public static string ProgettoDellIde(string? costruttore) =>
        Costruttori.ESiemens(costruttore) ? "il progetto TIA" : "il progetto dell'IDE";
}
