using System.Management;
using Microsoft.Win32;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Local;

/// <summary>
/// L'impronta di questa macchina per la licenza: su Windows il seriale della scheda madre, e
/// senza quello l'identificativo di installazione di Windows (MachineGuid); su Linux quella che
/// ne ricava <see cref="ImprontaDiLinux"/>. Una lettura non riuscita dà un'impronta Ignota, con
/// la quale nessuna licenza si verifica.
/// </summary>
public static class SerialeDellaMacchina
{
    public static Impronta Questa()
    {
        if (OperatingSystem.IsLinux()) return ImprontaDiLinux.Questa();
        if (!OperatingSystem.IsWindows())
            return new Impronta("", "su questo sistema operativo non so leggere l'impronta della macchina");

        string? seriale = null;
        var fallita = false;
        try
        {
            using var cerca = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BaseBoard");
            foreach (var o in cerca.Get())
            {
                seriale = o["SerialNumber"] as string;
                if (!string.IsNullOrWhiteSpace(seriale)) break;
            }
        }
        catch (Exception)
        {
            fallita = true;
        }
        return ImprontaMacchina.Scegli(seriale, Impronta.SchedaMadre, LeggiMachineGuid, fallita);
    }

    private static string? LeggiMachineGuid()
    {
        if (!OperatingSystem.IsWindows()) return null;
        using var chiave = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
            .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        return chiave?.GetValue("MachineGuid") as string;
    }
}
