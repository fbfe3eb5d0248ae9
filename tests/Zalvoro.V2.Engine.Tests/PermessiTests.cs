/*
 * Checks that a write-class call needs a stored grant matching its fingerprint, and that the grant
 * is used up by one execution.
 */
using Zalvoro.V2.Core;
using Zalvoro.V2.Engine;

namespace Zalvoro.V2.Engine.Tests;

public class PermessiTests
{
    [Fact]
    public void Un_permesso_di_scrittura_si_consuma_una_volta_e_poi_il_punto_di_esecuzione_rifiuta()
    {
        using var b = new Banco();
        var permessi = new SqliteGrantStore(b.Store);
        var politica = new ExecutionPointPolicy(permessi);
        var richiesta = new AuthorizationRequest(b.Progetto, "t1", "call1", "tia_importa_blocco",
            EffectClass.EngineeringWrite, "{}", "impronta-esatta");

        Assert.Throws<PolicyViolationException>(() => politica.ConsumeForExecution(richiesta, b.Clock.Now));

        var permesso = permessi.Add(new AuthorizationGrant(Guid.NewGuid().ToString("N"), b.Progetto.ProjectId,
            EffectClass.EngineeringWrite, "impronta-esatta", true, false, "utente", b.Clock.Now, null, null));
        // With the grant present, consumption returns its id. The same request again is refused,
        // with "rifiutata" in the message.
        Assert.Equal(permesso.GrantId, politica.ConsumeForExecution(richiesta, b.Clock.Now));
        var rifiuto = Assert.Throws<PolicyViolationException>(() => politica.ConsumeForExecution(richiesta, b.Clock.Now));
        Assert.Contains("rifiutata", rifiuto.Message);
    }
}
