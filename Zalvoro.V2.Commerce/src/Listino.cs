namespace Zalvoro.V2.Commerce;

/// <summary>
/// Il listino di vendita: la sua versione (scritta nei metadati dei prodotti su Stripe), la fine del prezzo di
/// lancio, i mesi per cui il prezzo di lancio resta bloccato dopo la prima attivazione a pagamento e le voci.
/// </summary>
public sealed class Listino
{
    public Listino(string versione, DateTimeOffset? fineLancio, int bloccoMesi, IReadOnlyList<VoceListino> voci)
    {
        Versione = versione;
        FineLancio = fineLancio;
        BloccoMesi = bloccoMesi;
        Voci = voci;
    }

    public string Versione { get; }

    /// <summary>Fin quando si compra a prezzo di lancio; <c>null</c> se il lancio non ha una fine.</summary>
    public DateTimeOffset? FineLancio { get; }

    /// <summary>Per quanti mesi dalla prima attivazione a pagamento il prezzo di lancio resta al conto.</summary>
    public int BloccoMesi { get; }

    public IReadOnlyList<VoceListino> Voci { get; }

    /// <summary>La voce con quel codice, oppure <c>null</c>.</summary>
    public VoceListino? Voce(string codice) =>
        Voci.FirstOrDefault(v => string.Equals(v.Codice, codice, StringComparison.Ordinal));

    /// <summary>Se in quell'istante il lancio è ancora aperto.</summary>
    public bool LancioAperto(DateTimeOffset adesso) => FineLancio is not { } fine || adesso < fine;

    /// <summary>
    /// Il listino in vigore: Zalvoro in abbonamento mensile (29 € a postazione, primo mese a 9 € alla prima
    /// attivazione a pagamento del conto) e annuale, Quaravia a licenza perpetua (intero e touch), la scatola di
    /// teleassistenza ad anno e la ricarica del saldo AI. Prezzi in centesimi, IVA esclusa; ogni voce ha la sua
    /// chiave del prezzo su Stripe (lookup_key), con cui il catalogo lo ritrova.
    /// </summary>
    public static Listino Predefinito { get; } = new("2026-01-01", null, 12,
    [
        new VoceListino("zalvoro-mensile", Licenza.ProdottoZalvoro, "Zalvoro mensile",
            "Zalvoro, abbonamento mensile per postazione", VoceListino.TipoAbbonamento, "mese",
            2900, new LancioListino(900, PrimoMese: true), 1, 10, [], 7, "", Chiave: "zalvoro-v2-zalvoro-mensile"),
        new VoceListino("zalvoro-annuale", Licenza.ProdottoZalvoro, "Zalvoro annuale",
            "Zalvoro, abbonamento annuale per postazione", VoceListino.TipoAbbonamento, "anno",
            29000, null, 1, 10, [], 15, "", Chiave: "zalvoro-v2-zalvoro-annuale"),
        new VoceListino("quaravia", Licenza.ProdottoQuaravia, "Quaravia",
            "Quaravia, licenza perpetua", VoceListino.TipoUnaTantum, "",
            49000, null, 1, 1, [], 0, "", Chiave: "zalvoro-v2-quaravia"),
        new VoceListino("quaravia-touch", Licenza.ProdottoQuaravia, "Quaravia touch",
            "Quaravia touch, licenza perpetua per un pannello", VoceListino.TipoUnaTantum, "",
            19000, null, 1, 1, [], 0, "touch", Chiave: "zalvoro-v2-quaravia-touch"),
        new VoceListino("quaravia-scatola", Licenza.ProdottoQuaravia, "Quaravia per la scatola di teleassistenza",
            "Quaravia per la scatola di teleassistenza, un anno", VoceListino.TipoAbbonamento, "anno",
            12000, null, 1, 1, [], 15, "scatola", Chiave: "zalvoro-v2-quaravia-scatola"),
        new VoceListino("ricarica-ai", Licenza.ProdottoZalvoro, "Ricarica AI 20 €",
            "Saldo per l'AI gestita da Zalvoro", VoceListino.TipoRicaricaAi, "",
            2000, null, 1, 1, [], 0, "", Chiave: "zalvoro-v2-ricarica-ai"),
    ]);
}
