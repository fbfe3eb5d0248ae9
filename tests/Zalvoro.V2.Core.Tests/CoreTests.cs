/*
 * Tests two Core guards on fresh inputs: ProjectWorkspace path resolution under a temporary
 * project root, and LicenzaFirmata signing, reading and verifying with a newly generated key pair.
 */
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Core.Tests;

public class CoreTests
{
    [Fact]
    public void ResolveInside_rifiuta_un_percorso_che_esce_dal_progetto()
    {
        var radice = Directory.CreateTempSubdirectory().FullName;
        var spazio = new ProjectWorkspace("p1", radice);
        spazio.EnsureCreated();

        // The ".." stays inside the area, so the result is still under radice/lavoro; the next
        // three lines leave the area, use an absolute path, and name an area the workspace
        // refuses.
        Assert.StartsWith(Path.Combine(radice, "lavoro"), spazio.ResolveInside("lavoro", "a/../b.txt"));
        Assert.Throws<PolicyViolationException>(() => spazio.ResolveInside("lavoro", "../prove/x.txt"));
        Assert.Throws<PolicyViolationException>(() => spazio.ResolveInside("lavoro", "/etc/passwd"));
        Assert.Throws<PolicyViolationException>(() => spazio.ResolveInside("altrove", "x.txt"));
    }

    [Fact]
    public void LicenzaFirmata_rifiuta_una_licenza_firmata_con_un_altra_chiave()
    {
        var (privata, pubblica) = LicenzaFirmata.NuovaCoppia();
        var adesso = DateTimeOffset.UtcNow;
        var corpo = new CorpoLicenza("L1", "A1", "Zalvoro", "C1", "Officina Rossi", "ABCD-EFGH", 1,
            adesso, adesso, adesso.AddDays(30), 7, ["zalvoro"]);
        var testo = LicenzaFirmata.Firma(corpo, privata);

        // Product and machine code still match in lower case and with a space in place of the
        // dash.
        Assert.True(LicenzaFirmata.Verifica(testo, pubblica, "zalvoro", "abcd efgh", adesso).Valida);
        Assert.False(LicenzaFirmata.Leggi(testo, ChiaviPubbliche.Portale).Valida);
        Assert.False(LicenzaFirmata.Verifica(testo, pubblica, "Zalvoro", "ALTRA-MACC", adesso).Valida);
        // Expiry is day 30 and 7 is passed as tolerance, so day 38 fails while day 36 on the next
        // line still verifies.
        var fuoriTolleranza = LicenzaFirmata.Verifica(testo, pubblica, "Zalvoro", "ABCD-EFGH", adesso.AddDays(38));
        Assert.False(fuoriTolleranza.Valida);
        Assert.True(LicenzaFirmata.Verifica(testo, pubblica, "Zalvoro", "ABCD-EFGH", adesso.AddDays(36)).Valida);
    }
}
