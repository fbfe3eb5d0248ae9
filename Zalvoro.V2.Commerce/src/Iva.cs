namespace Zalvoro.V2.Commerce;

/// <summary>Il trattamento IVA di una vendita: aliquota, natura e il rigo obbligatorio.</summary>
public sealed record TrattamentoIva(
    decimal Aliquota,
    /// <summary>Codice di natura: N2.1, N2.2…; null quando l'IVA è esposta.</summary>
    string? Natura,
    /// <summary>Riferimento normativo obbligatorio quando si applica una natura N.</summary>
    string? RiferimentoNormativo,
    string? Annotazione,
    /// <summary>True quando il trattamento si applica senza intervento a mano.</summary>
    bool Automatica,
    /// <summary>
    /// Valorizzato quando il prodotto non sa applicare un trattamento e va spiegato al
    /// cliente il perché; null altrimenti.
    /// </summary>
    string? Motivo = null);

/// <summary>
/// IVA del cliente ZALVORO: decisione deterministica, unica, con riferimento normativo.
/// </summary>
public static class Iva
{
    public const decimal AliquotaOrdinariaItalia = 22m;

    public static TrattamentoIva Per(DatiAzienda azienda, DatiCliente cliente)
    {
        var paese = (cliente.Nazione ?? "").Trim().ToUpperInvariant();

        if (!cliente.Azienda && paese != "IT")
            return new TrattamentoIva(0m, null, null, null, false,
                "Per gli acquisti come privato fuori dall'Italia contattaci: verifichiamo "
              + "le imposte del tuo paese (OSS nell'UE) prima del pagamento. La prova "
              + "gratuita resta disponibile.");

        if (azienda.RegimeFiscale == "RF19")
            return new TrattamentoIva(0m, "N2.2",
                "Art. 1, commi 54-89, L. 190/2014",
                "Operazione senza applicazione dell'IVA: regime forfettario.", true);

        if (paese == "IT")
            return new TrattamentoIva(AliquotaOrdinariaItalia, null, null, null, true);

        var ue = Anagrafiche.PaesiUe.Contains(paese);

        if (ue && cliente.Azienda && !string.IsNullOrWhiteSpace(cliente.PartitaIva)
            && !Anagrafiche.PartitaIvaUeInForma(paese, cliente.PartitaIva))
            return new TrattamentoIva(0m, null, null, null, false,
                $"Il numero IVA «{cliente.PartitaIva}» non è nella forma di {paese}: senza un numero valido non si "
              + "può applicare l'inversione contabile. Correggi i dati di fatturazione.");

        if (ue && cliente.Azienda && !string.IsNullOrWhiteSpace(cliente.PartitaIva))
            return new TrattamentoIva(0m, "N2.1",
                "Art. 7-ter DPR 633/1972",
                "Inversione contabile — reverse charge. Imposta assolta dal committente.", true);

        if (ue && !cliente.Azienda)
            return new TrattamentoIva(0m, null, null, null, false,
                $"Cliente privato in {paese}: servizio elettronico soggetto all'IVA del paese del cliente "
              + "(regime OSS). Il prodotto non conosce quelle aliquote e non le inventa: la fattura va emessa a mano.");

        if (!ue)
            return new TrattamentoIva(0m, "N2.1",
                "Art. 7-ter DPR 633/1972",
                "Operazione non soggetta a IVA in Italia: committente stabilito fuori dall'Unione europea.",
                true);

        return new TrattamentoIva(0m, null, null, null, false,
            $"Cliente azienda in {paese} senza partita IVA: senza numero identificativo non si può applicare "
          + "l'inversione contabile. Completa i dati o emetti la fattura a mano.");
    }

    public static decimal Imposta(decimal imponibile, decimal aliquota) =>
        Math.Round(imponibile * aliquota / 100m, 2, MidpointRounding.AwayFromZero);

    /// <summary>Fattura senza IVA con imponibile sopra € 77,47: l'imposta di bollo
    /// va verificata.</summary>
    public static bool BolloDaVerificare(decimal imponibile, decimal aliquota) =>
        aliquota == 0m && imponibile > 77.47m;
}
