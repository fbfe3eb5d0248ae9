/*
 * Drives the Stripe webhook path end to end on a Banco. It verifies signatures and applies
 * checkout.session.completed once only, creating a payment, a licence and a consecutively numbered
 * invoice. A full refund revokes the licence; a dispute suspends it, and a won dispute restores
 * it. It also checks that the generated invoice XML carries the customer's tax data and the
 * purchase totals.
 */
using Zalvoro.V2.Commerce;

namespace Zalvoro.V2.Commerce.Tests;

public class VenditeTests
{
    [Fact]
    public void Avviso_con_firma_sbagliata_rifiutato_e_quello_buono_applicato_una_volta()
    {
        using var b = new Banco();
        var a = b.Acquista("quaravia");
        var corpo = b.SessionePagata("evt_1", "cs_1", "pi_1", a);
        // The signature timestamp comes from the fixed clock, and Verifica receives the same clock
        // time, so no tolerance window comes into play.
        var t = b.Orologio.Now.ToUnixTimeSeconds();

        // A header signed with a secret that differs from the expected one must fail; one signed
        // with the expected secret must pass.
        Assert.False(FirmaStripe.Verifica(corpo, FirmaStripe.Intestazione(t, corpo, "segreto-sbagliato"), "whsec_prova", b.Orologio.Now, out _));
        Assert.True(FirmaStripe.Verifica(corpo, FirmaStripe.Intestazione(t, corpo, "whsec_prova"), "whsec_prova", b.Orologio.Now, out _));

        // The same event applied twice: the second call reports GiaElaborato and creates no second
        // licence or invoice.
        var prima = b.C.Vendite.Applica(Banco.Json(corpo), "avviso");
        var seconda = b.C.Vendite.Applica(Banco.Json(corpo), "avviso");
        Assert.True(prima.Accettato && prima.Nostro && !prima.GiaElaborato);
        Assert.True(seconda.GiaElaborato);
        Assert.Single(b.C.Licenze.Tutte(Licenza.ProdottoQuaravia));
        Assert.Single(b.C.Fatture.Elenco(b.Cliente));
    }

    [Fact]
    public void Sessione_pagata_fa_incasso_licenza_e_fattura_col_numero_seguente()
    {
        using var b = new Banco();
        var primo = b.Acquista("quaravia");
        b.C.Vendite.Applica(Banco.Json(b.SessionePagata("evt_1", "cs_1", "pi_1", primo)), "avviso");
        var secondo = b.Acquista("quaravia-touch");
        var esito = b.C.Vendite.Applica(Banco.Json(b.SessionePagata("evt_2", "cs_2", "pi_2", secondo)), "avviso");

        Assert.True(esito.Accettato, esito.Esito);
        // The payment is found by checkout session id, and its total must equal the purchase's.
        var incasso = b.C.Vendite.IncassoPerId("cs_2")!;
        Assert.Equal(secondo.TotaleCent, incasso.TotaleCent);
        var licenza = b.C.Licenze.PerId(incasso.LicenzaId)!;
        // The "quaravia-touch" item must yield a Quaravia licence of edition "touch" owned by the
        // customer.
        Assert.Equal((Licenza.ProdottoQuaravia, "touch", b.Cliente), (licenza.Prodotto, licenza.Edizione, licenza.ContoId));
        // Invoices are keyed "stripe:" plus the session id, and the second number must follow the
        // first by one.
        var f1 = b.C.Fatture.PerChiave("stripe:cs_1")!;
        var f2 = b.C.Fatture.PerChiave("stripe:cs_2")!;
        Assert.Equal(f1.Numero + 1, f2.Numero);
        // Cents over 100m give decimal euros, for example 12200 cents becomes 122.00.
        Assert.Equal(secondo.TotaleCent / 100m, f2.Totale);
    }

    [Fact]
    public void Rimborso_revoca_e_contestazione_sospende_poi_vinta_riattiva()
    {
        using var b = new Banco();
        var rimborsato = b.Acquista("quaravia");
        b.C.Vendite.Applica(Banco.Json(b.SessionePagata("evt_1", "cs_1", "pi_1", rimborsato)), "avviso");
        var contestato = b.Acquista("quaravia");
        b.C.Vendite.Applica(Banco.Json(b.SessionePagata("evt_2", "cs_2", "pi_2", contestato)), "avviso");

        // A refund of the full total must revoke the first licence, setting RevocataIl without
        // marking it suspended.
        b.C.Vendite.Applica(Banco.Json(b.Evento("evt_3", "charge.refunded",
            $$"""{"id":"ch_1","payment_intent":"pi_1","amount":{{rimborsato.TotaleCent}},"amount_refunded":{{rimborsato.TotaleCent}},"refunded":true}""")), "avviso");
        var revocata = b.C.Licenze.PerId(b.C.Vendite.IncassoPerId("cs_1")!.LicenzaId)!;
        Assert.NotNull(revocata.RevocataIl);
        Assert.False(revocata.Sospesa);

        var licenza = b.C.Vendite.IncassoPerId("cs_2")!.LicenzaId;
        // An opened dispute must suspend the second licence; with the first already revoked, no
        // Quaravia right remains.
        b.C.Vendite.Applica(Banco.Json(b.Evento("evt_4", "charge.dispute.created",
            $$"""{"id":"dp_1","charge":"ch_2","payment_intent":"pi_2","amount":{{contestato.TotaleCent}},"reason":"fraudulent","status":"needs_response"}""")), "avviso");
        Assert.True(b.C.Licenze.PerId(licenza)!.Sospesa);
        Assert.False(b.C.Licenze.Stato(Licenza.ProdottoQuaravia, default).Consente);

        // Closing the dispute as "won" must clear RevocataIl on the suspended licence.
        b.C.Vendite.Applica(Banco.Json(b.Evento("evt_5", "charge.dispute.closed",
            $$"""{"id":"dp_1","charge":"ch_2","payment_intent":"pi_2","amount":{{contestato.TotaleCent}},"reason":"fraudulent","status":"won"}""")), "avviso");
        Assert.Null(b.C.Licenze.PerId(licenza)!.RevocataIl);
    }

    [Fact]
    public void FatturaPA_porta_la_partita_iva_del_cliente_e_i_totali()
    {
        using var b = new Banco();
        var a = b.Acquista("quaravia");
        b.C.Vendite.Applica(Banco.Json(b.SessionePagata("evt_1", "cs_1", "pi_1", a)), "avviso");
        // Lookups match on local name, so the XML namespace does not matter.
        var xml = System.Xml.Linq.XDocument.Parse(FatturaXml.Genera(b.C.Fatture.PerChiave("stripe:cs_1")!));
        // Returns the first element with that name anywhere in the document.
        string Valore(string percorso) => xml.Descendants().First(e => e.Name.LocalName == percorso).Value;
        var committente = xml.Descendants().First(e => e.Name.LocalName == "CessionarioCommittente");

        // The customer's tax code is searched only under CessionarioCommittente, so the seller's
        // own IdCodice cannot satisfy the check.
        Assert.Contains(committente.Descendants(), e => e.Name.LocalName == "IdCodice" && e.Value == "01111111116");
        Assert.Equal("ABC1234", Valore("CodiceDestinatario"));
        // Amounts use two decimals and a dot in every culture, for example 12345 cents becomes
        // "123.45".
        Assert.Equal((a.ImponibileCent / 100m).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture), Valore("ImponibileImporto"));
        Assert.Equal((a.ImpostaCent / 100m).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture), Valore("Imposta"));
        Assert.Equal((a.TotaleCent / 100m).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture), Valore("ImportoTotaleDocumento"));
    }
}
