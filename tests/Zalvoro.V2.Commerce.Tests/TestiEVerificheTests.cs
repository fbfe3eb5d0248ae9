/*
 * Covers loading of the legal texts, the one-time email verification token and its expiry against
 * Banco's clock, and ViesRest's handling of a valid number, an invalid one, and a member-state
 * outage, with a fake HTTP handler in place of the real service.
 */
using System.Net;
using System.Text;
using Zalvoro.V2.Commerce;

namespace Zalvoro.V2.Commerce.Tests;

public class TestiEVerificheTests
{
    [Fact]
    public void I_testi_legali_si_caricano_e_l_art_33_da_le_clausole()
    {
        // Every listed document must have been loaded, and some clause citing article 7.6 must
        // talk about "contestazione".
        Assert.Equal(TestiLegali.Documenti.Count, TestiLegali.Tutti.Count);
        Assert.Contains(TestiLegali.Clausole, c => c.Articoli.Contains("7.6") && c.Testo.Contains("contestazione"));
        Assert.Equal(64, TestiLegali.Condizioni.Impronta.Length);
    }

    [Fact]
    public void Conferma_dell_indirizzo_una_volta_e_non_oltre_la_scadenza()
    {
        using var b = new Banco();
        var gettone = b.C.Verifiche.AvviaVerifica(b.Cliente)!;
        Assert.False(b.C.Verifiche.Verificato(b.Cliente));
        // The first use succeeds and is not yet marked done; from then on the account is verified,
        // and a second use reports GiaFatta.
        Assert.True(b.C.Verifiche.Usa(gettone) is { Riuscita: true, GiaFatta: false });
        Assert.True(b.C.Verifiche.Verificato(b.Cliente));
        Assert.True(b.C.Verifiche.Usa(gettone).GiaFatta);

        var altro = b.C.Conti.Registra("altro@example.com", "Chiave-Lunga-2026", "utente").ContoId;
        var vecchio = b.C.Verifiche.AvviaVerifica(altro)!;
        // Moves the clock one minute past the token's lifetime; the old token must then fail and
        // the account stay unverified.
        b.Orologio.Now += Verifiche.Durata + TimeSpan.FromMinutes(1);
        Assert.False(b.C.Verifiche.Usa(vecchio).Riuscita);
        Assert.False(b.C.Verifiche.Verificato(altro));
    }

    /// <summary>
    /// Records the URI and body of the last request and always answers with the fixed status and
    /// body.
    /// </summary>
    sealed class ViesFinto(HttpStatusCode stato, string corpo) : HttpMessageHandler
    {
        public string? Chiesto;
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage r, CancellationToken ct)
        {
            Chiesto = r.RequestUri + " " + await r.Content!.ReadAsStringAsync(ct);
            return new HttpResponseMessage(stato) { Content = new StringContent(corpo, Encoding.UTF8, "application/json") };
        }
    }

    [Fact]
    public async Task Vies_valida_non_valida_e_senza_risposta()
    {
        var si = new ViesFinto(HttpStatusCode.OK, """{"valid":true,"requestDate":"2026-03-10T09:00:00Z","name":"ACME AE"}""");
        // Worked example: country "GR" with "GR 123.456.789" must be sent as countryCode "EL" and
        // vatNumber "123456789", with the prefix, space and dots removed.
        var esito = await new ViesRest(new HttpClient(si), "http://127.0.0.1:1/vies", null).VerificaAsync("GR", "GR 123.456.789", default);
        Assert.Equal(EsitoVies.Valida, esito.Esito);
        Assert.Contains("check-vat-number", si.Chiesto);
        Assert.Contains("\"countryCode\":\"EL\",\"vatNumber\":\"123456789\"", si.Chiesto);

        var no = new ViesFinto(HttpStatusCode.OK, """{"valid":false}""");
        Assert.Equal(EsitoVies.NonValida, (await new ViesRest(new HttpClient(no), "http://127.0.0.1:1", null).VerificaAsync("DE", "123456789", default)).Esito);
        // Even with valid false, a userError of MS_UNAVAILABLE must map to NonRisponde rather than
        // NonValida.
        var giu = new ViesFinto(HttpStatusCode.OK, """{"valid":false,"userError":"MS_UNAVAILABLE"}""");
        Assert.Equal(EsitoVies.NonRisponde, (await new ViesRest(new HttpClient(giu), "http://127.0.0.1:1", null).VerificaAsync("DE", "123456789", default)).Esito);
    }
}
