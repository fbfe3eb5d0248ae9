namespace Zalvoro.V2.Commerce;

/// <summary>
/// Una voce di listino: un <c>Product</c> e il suo <c>Price</c> su Stripe.
/// </summary>
///
/// <remarks>
/// <para>
/// È uno <c>record</c>: due voci con gli stessi dati sono la stessa voce. Con una
/// classe ordinaria il confronto sarebbe per riferimento.
/// </para>
/// </remarks>
public sealed record VoceListino(
    /// <summary>Codice sul catalogo.</summary>
    string Codice, string Prodotto, string Nome, string Descrizione,
    /// <summary><see cref="TipoAbbonamento"/> oppure <see cref="TipoUnaTantum"/>.</summary>
    string Tipo,
    /// <summary>"" se una tantum, altrimenti "mese" o "anno".</summary>
    string Intervallo,
    /// <summary>In centesimi, perché è il formato di Stripe.</summary>
    long Centesimi, LancioListino? Lancio,
    /// <summary>Postazioni del prodotto, e quelle massime che l'operatore può aggiungere.</summary>
    int Postazioni, int PostazioniMassime,
    /// <summary>Moduli inclusi nel prodotto.</summary>
    IReadOnlyList<string> Moduli,
    /// <summary>Giorni concessi oltre la scadenza per pagare il rinnovo.</summary>
    int TolleranzaGiorni,
    /// <summary>Vuota se vale quella di default.</summary>
    string Edizione,
    /// <summary>False per i prodotti che non si comprano né si rinnovano online.</summary>
    bool Vendibile = true,
    /// <summary>Perché non è vendibile. Vuoto se lo è.</summary>
    string MotivoNonVendibile = "",
    string Chiave = "",
    /// <summary>Mesi di aggiornamenti gratuiti. 0 se non ne ha.</summary>
    int AggiornamentiMesi = 0,
    /// <summary>Accetta nuovi acquisti? False = ricarica soltanto.</summary>
    bool NuoviAcquisti = true)
{
    public const string TipoAbbonamento = "abbonamento";
    public const string TipoUnaTantum = "una-tantum";
    public const string TipoRicaricaAi = "ricarica-ai";

    public bool Abbonamento => Tipo == TipoAbbonamento;
    public bool RicaricaAi => Tipo == TipoRicaricaAi;

    /// <summary>month / year per Stripe, null se non è un abbonamento.</summary>
    public string? IntervalloStripe => Intervallo switch
    {
        "mese" => "month",
        "anno" => "year",
        _ => null,
    };

    public string Ricorrenza => Intervallo switch
    {
        "mese" => "al mese",
        "anno" => "all'anno",
        _ => "una tantum",
    };

    /// <summary>Vero se la voce ha un lancio ed è un abbonamento.</summary>
    public bool LancioConBlocco => Lancio is not null && Abbonamento;

    /// <summary>Vero se il lancio vale solo per il primo mese.</summary>
    public bool PromoPrimoMese => Lancio?.PrimoMese == true;
}
