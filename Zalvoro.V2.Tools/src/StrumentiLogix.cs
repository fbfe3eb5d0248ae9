/*
 * Lists the Logix tool handlers and defines a shared status text for generated files.
 */
using System.Collections.Generic;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Tools;

public static class StrumentiLogix
{
    /// <summary>
    /// A new array is built on each call, and only the L5X generator receives the engineering
    /// environment.
    /// </summary>
    public static IReadOnlyList<IToolHandler> Per(IAmbienteEngineering env) => new IToolHandler[]
    {new LogixGeneraL5xTool(env), new LogixValidaL5xTool(), new LogixEstraiStTool(), new LogixIspezionaL5xTool(), new LogixModificaStL5xTool()};

    public const string StatoDelFile = "PROPOSTO: generato da Zalvoro, non importato e non compilato. Diventa «compilato» solo dopo che Studio 5000 l'ha importato e compilato senza errori; il formato segue il manuale di import/export 1756-RM014D, ma nessun Studio 5000 vero ha ancora visto un file di questo generatore.";
}
