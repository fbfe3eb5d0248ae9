/*
 * STAND-IN for the PLCSIM Advanced control panel: what the user does by hand there (register an
 * instance, declare its tags, power it on, remove it) done from the command line over the
 * runtime API stand-in (stubs/PlcsimAdvanced.Runtime).
 *   mono PlcsimAdvanced.Pannello.exe registra <nome> [articolo] [tag=Nome;Area;Tipo;Offset;Bit ...]
 *   mono PlcsimAdvanced.Pannello.exe rimuovi <nome>
 */
using System;
using System.IO;
using System.Linq;
using Siemens.Simatic.Simulation.Runtime;

internal static class Pannello
{
    private static int Main(string[] a)
    {
        try
        {
            if (a.Length >= 2 && a[0] == "registra")
            {
                var articolo = a.Length > 2 && !a[2].StartsWith("tag=", StringComparison.Ordinal) ? a[2] : null;
                var istanza = articolo == null ? SimulationRuntimeManager.RegisterInstance(a[1]) : SimulationRuntimeManager.RegisterInstance(articolo, a[1]);
                var tag = a.Skip(2).Where(x => x.StartsWith("tag=", StringComparison.Ordinal)).Select(x => x.Substring(4)).ToArray();
                var cartella = Path.Combine(SimulationRuntimeManager.Radice, "istanze", istanza.ID.ToString());
                File.WriteAllLines(Path.Combine(cartella, "tag.txt"), tag);
                if (istanza.PowerOn(30000u) != 0) throw new InvalidOperationException("PowerOn fallito.");
                Console.WriteLine(istanza.ID + "\t" + istanza.Name + "\t" + istanza.OperatingState);
                return 0;
            }
            if (a.Length >= 2 && a[0] == "rimuovi")
            {
                var istanza = SimulationRuntimeManager.CreateInterface(a[1]);
                istanza.PowerOff(30000u);
                istanza.UnregisterInstance();
                return 0;
            }
            Console.Error.WriteLine("Uso: registra <nome> [articolo] [tag=Nome;Area;Tipo;Offset;Bit ...] | rimuovi <nome>");
            return 2;
        }
        catch (Exception e) { Console.Error.WriteLine(e.GetBaseException().Message); return 1; }
    }
}
