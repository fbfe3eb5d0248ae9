/*
 * Checks activation limits and revocation, the single-project binding of a Zalvoro trial, and how
 * licence state depends on the clock, all on a fresh Banco per test.
 */
using Zalvoro.V2.Commerce;

namespace Zalvoro.V2.Commerce.Tests;

public class LicenzeTests
{
    /// <summary>
    /// Two distinct machine codes, used to fill a seat and then attempt a second one.
    /// </summary>
    const string MacchinaA = "ABCDEFGHJKMNPQRSTVWXYZ23", MacchinaB = "23456789ABCDEFGHJKMNPQRS";

    /// <summary>
    /// Registers a Quaravia licence for the Banco customer, starting now with no end date, with the
    /// given number of seats.
    /// </summary>
    static Licenza Emessa(Banco b, int postazioni) => b.C.Licenze.Registra(new Licenza(Guid.NewGuid().ToString("n"),
        Licenza.ProdottoQuaravia, "Cliente Spa", b.Orologio.Now, null, 0, null, "", null, "", [], b.Cliente, postazioni));

    [Fact]
    public void Attivazione_rifiutata_per_licenza_revocata_e_oltre_i_posti()
    {
        using var b = new Banco();
        var una = Emessa(b, 1);
        // With one seat, the first machine is accepted; the second is refused with a reason
        // mentioning "posti".
        Assert.True(b.C.Attivazioni.Attiva(una, MacchinaA, "pc-a", "prova").Fatta);
        var oltre = b.C.Attivazioni.Attiva(una, MacchinaB, "pc-b", "prova");
        Assert.False(oltre.Fatta);
        Assert.Contains("posti", oltre.Motivo);

        var revocata = Emessa(b, 3);
        b.C.Licenze.Revoca(revocata.LicenzaId, "revocata dal titolare");
        // The revoked licence is re-read by id and refused even though it has three free seats.
        Assert.False(b.C.Attivazioni.Attiva(b.C.Licenze.PerId(revocata.LicenzaId)!, MacchinaB, "pc-b", "prova").Fatta);
    }

    [Fact]
    public void Prova_legata_a_un_solo_progetto()
    {
        using var b = new Banco();
        // A signer that returns an empty string; these tests check binding rules, not signatures.
        string NessunaFirma(Licenza l, Attivazione a, string? p) => "";
        var prova = b.C.ProveDiZalvoro.Attiva(b.Cliente, "cliente@example.com", "Cliente Spa", MacchinaA, "pc-a", NessunaFirma);
        Assert.True(prova.Fatta, prova.Motivo);
        var id = prova.Licenza!.LicenzaId;
        var progetto = new string('a', 32);

        // Binding the same project twice succeeds both times; a different project is then refused
        // with case "legata".
        Assert.True(b.C.ProveDiZalvoro.Lega(id, MacchinaA, progetto, NessunaFirma).Fatta);
        Assert.True(b.C.ProveDiZalvoro.Lega(id, MacchinaA, progetto, NessunaFirma).Fatta);
        var altro = b.C.ProveDiZalvoro.Lega(id, MacchinaA, new string('b', 32), NessunaFirma);
        Assert.False(altro.Fatta);
        Assert.Equal("legata", altro.Caso);
    }

    [Fact]
    public void Diritto_ignoto_o_scaduto_non_consente()
    {
        using var b = new Banco();
        // With no licence registered, the product's state does not allow use.
        Assert.False(b.C.Licenze.Stato(Licenza.ProdottoZalvoro, default).Consente);
        // The licence ends 30 days after now and carries 5 in the next field; the state still
        // allows use at day 33 and no longer at day 36.
        b.C.Licenze.Registra(new Licenza(Guid.NewGuid().ToString("n"), Licenza.ProdottoZalvoro, "Cliente Spa",
            b.Orologio.Now, b.Orologio.Now.AddDays(30), 5, null, "", null, "", [], b.Cliente));
        b.Orologio.Now = b.Orologio.Now.AddDays(33);
        Assert.True(b.C.Licenze.Stato(Licenza.ProdottoZalvoro, default).Consente);
        b.Orologio.Now = b.Orologio.Now.AddDays(3);
        Assert.False(b.C.Licenze.Stato(Licenza.ProdottoZalvoro, default).Consente);
    }
}
