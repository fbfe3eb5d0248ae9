/*
 * Takes one technical lesson through ConoscenzaStore: submission, review, feedback, catalogue
 * listing and withdrawal.
 */
using Zalvoro.V2.Core;
using Zalvoro.V2.Engine;

namespace Zalvoro.V2.Engine.Tests;

public class ConoscenzaTests
{
    [Fact]
    public void ContributoRevisionatoArrivaAlCatalogoConIRiscontri()
    {
        using var b = new Banco();
        var store = new ConoscenzaStore(b.Store);
        var lezione = new LezioneTecnica("software", "TIA Portal", "V20", "Il tipo non si trova in compilazione.",
            "Importare il tipo prima del blocco che lo usa.", "Compilazione offline senza errori.");

        var c = store.Invia("conto1", lezione, true, "v1", b.Clock.Now);
        // Sending the same lesson again returns the same contribution id, and nothing is in the
        // catalogue before review.
        Assert.Equal(c.Id, store.Invia("conto1", lezione, true, "v1", b.Clock.Now).Id);
        Assert.Empty(store.Catalogo(0).Lezioni);

        // The call with an empty note and false is refused. The one with "ok" and true publishes
        // the contribution.
        Assert.Throws<ConoscenzaException>(() => store.Revisiona(c.Id, c.Impronta, "pubblicata", "", "titolare", false, b.Clock.Now));
        store.Revisiona(c.Id, c.Impronta, "pubblicata", "ok", "titolare", true, b.Clock.Now);
        store.Riscontro(c.Id, c.Impronta, "conto2", "utile", b.Clock.Now);

        // The published entry carries the lesson's own fingerprint and the one "utile" feedback
        // from a second account. Withdrawal by the submitting account removes it from the
        // catalogue.
        var voce = Assert.Single(store.Catalogo(0).Lezioni);
        Assert.Equal(lezione.Impronta(), voce.Impronta);
        Assert.Equal(1, voce.Utili);
        Assert.True(store.Ritira(c.Id, "conto1", b.Clock.Now));
        Assert.Empty(store.Catalogo(0).Lezioni);

        // Un nome C++ qualificato e un orario non sono indirizzi.
        store.Invia("conto1", lezione with { Problema = "Dalle 12:30:45 std::vector non si trova in compilazione." }, true, "v1", b.Clock.Now);
    }
}
