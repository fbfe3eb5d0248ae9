using System.Text;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Local;

// La postazione locale di Zalvoro V2: alcuni comandi si eseguono da riga di
// comando e chiudono; senza comandi si avvia il servizio.
public class Program
{
    public static int Main(string[] args)
    {
        // Una generazione che tocca una chiave di firma non si lascia sfuggire:
        // se il file esiste già si rifiuta davvero, NON avvisa e sovrascrive.
        if (args.Length >= 1 && args[0] == "--genera-chiavi-licenze")
        {
            var percorsoChiave = args.Length >= 2 ? args[1] : "chiave-licenze.env";
            if (File.Exists(percorsoChiave))
            {
                Console.Error.WriteLine(
                    $"«{percorsoChiave}» esiste già. Non lo sovrascrivo: se quella chiave è in uso, " +
                    "sostituirla invaliderebbe di colpo tutte le licenze già emesse.");
                return 2;
            }
            var (privata, pubblica) = LicenzaFirmata.NuovaCoppia();

            var riga = "ZALVORO_CHIAVE_LICENZE=" + Convert.ToBase64String(Encoding.UTF8.GetBytes(privata)) + "\n";
            var apertura = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
            // Su Unix le si dà subito i permessi giusti: niente chiave leggibile
            // da altri nemmeno un istante.
            if (!OperatingSystem.IsWindows())
                apertura.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            using (var flusso = new FileStream(percorsoChiave, apertura))
            using (var scritto = new StreamWriter(flusso))
                scritto.Write(riga);

            Console.WriteLine($"Chiave privata scritta in: {Path.GetFullPath(percorsoChiave)} (leggibile solo da chi l'ha creata)");
            Console.WriteLine();
            Console.WriteLine("Adesso, in quest'ordine:");
            Console.WriteLine($"  1. accoda quel file all'ambiente del servizio:  cat {percorsoChiave} >> /etc/zalvoro-v2.env");
            Console.WriteLine("     (/etc/zalvoro-v2.env resta 0600, root)");
            Console.WriteLine("  2. riavvia il servizio del portale");
            Console.WriteLine($"  3. CANCELLA il file:  shred -u {percorsoChiave}  — da lì in poi la chiave sta solo nell'ambiente");
            Console.WriteLine();
            Console.WriteLine("Se la perdi, le licenze già emesse restano valide ma non ne puoi firmare di nuove.");
            Console.WriteLine("Se te la rubano, chi l'ha presa può emettere licenze a tuo nome.");
            Console.WriteLine();
            Console.WriteLine("La chiave PUBBLICA, da compilare dentro i prodotti (non è un segreto):");
            Console.WriteLine();
            Console.WriteLine(pubblica.Trim());
            return 0;
        }

        // Firmare licenze non è un avvio del portale: fa i suoi conti e chiude.
        if (args.Length >= 1 && args[0] == "--licenze")
            return LicenzeDaRigaDiComando.Esegui(args, Console.Out, Console.Error, null);

        // La base Scada da riga di comando, separata prima dell'avvio del Servizio.
        if (args.Length >= 1 && args[0] == "--base-scada")
            return BaseScadaDaRigaDiComando.Esegui(args, Console.Out, Console.Error);

        // Stripe da riga di comando, separato prima dell'avvio del Servizio.
        if (args.Length >= 1 && args[0] == "--stripe")
            return StripeDaRigaDiComando.Esegui(args, Console.Out, Console.Error, null, null, null);

        // Lo scaricamento da riga di comando, separato prima dell'avvio del Servizio.
        if (args.Length >= 1 && args[0] == "--download")
            return DownloadDaRigaDiComando.Esegui(args, Console.Out, Console.Error, null, null);

        // Le fatture sospese da riga di comando, separate prima dell'avvio del Servizio.
        if (args.Length >= 1 && args[0] == FattureDaRigaDiComando.Comando)
            return FattureDaRigaDiComando.Esegui(args, Console.Out, Console.Error, null);

        // Firma e verifica del manifesto di un aggiornamento: fanno i loro conti e chiudono.
        if (args.Length >= 1 && args[0] is AggiornamentoDaRigaDiComando.ComandoFirma or AggiornamentoDaRigaDiComando.ComandoVerifica)
            return AggiornamentoDaRigaDiComando.Esegui(args, Console.Out, Console.Error);

        Servizio.Costruisci(new OpzioniServizio(
            null, null, null, null, null, null, null,
            args, false, ModalitaServizio.Postazione,
            null, null, null, null, null)).Run();
        return 0;
    }
}
