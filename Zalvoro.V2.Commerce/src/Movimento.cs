namespace Zalvoro.V2.Commerce;

/// <summary>Un movimento è la materializzazione di una transizione firmata.</summary>
/// <param name="SaldoDopo">Saldo risultante dopo il movimento, registrato al momento della scrittura.</param>
/// <param name="CostoApi">Costo reale del consumo, in dollari dell'AI Hub per i consumi AI; null per le ricariche.</param>
/// <param name="Valuta">Valuta del costo; facoltativa per le ricariche.</param>
/// <param name="Moltiplicatore">Fattore di arricarimento applicato a questo movimento; null per le ricariche.</param>
public sealed record Movimento(
    string MovimentoId,
    string ContoId,
    TipoMovimento Tipo,
    int Crediti,
    int SaldoDopo,
    string Descrizione,
    string ChiaveIdempotenza,
    decimal? CostoApi,
    string? Valuta,
    decimal? Moltiplicatore,
    DateTimeOffset CreatoIl);

/// <summary>Esito di un addebito, riuscito o rifiutato: il saldo resta comunque da mostrare.</summary>
public sealed record EsitoAddebito(bool Ok, int Saldo, int Mancanti, Movimento? Movimento, string? Errore);
