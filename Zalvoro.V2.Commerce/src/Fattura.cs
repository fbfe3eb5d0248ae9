namespace Zalvoro.V2.Commerce;

/// <summary>
/// Documento fiscale generato automaticamente da un'erogazione onerosa.
/// </summary>
public sealed record Fattura(
    string FatturaId,
    int Anno,                       // YYYY
    int Numero,                     // progressivo annuo
    string NumeroDocumento,

    // Identità cliente (coincide con il Conto)
    string ContoId,
    string ChiaveIdempotenza,

    // Contenuto
    DateTimeOffset Data,
    string Descrizione,
    int Crediti,                    // crediti consumati

    // Importi
    decimal Imponibile,
    decimal Aliquota,
    decimal Imposta,
    decimal Totale,

    // Fiscalità
    string? Natura = null,                 // null = imponibile
    string? RiferimentoNormativo = null,
    string? Annotazione = null,            // causale esente, visibile al cliente

    // Snapshot anagrafica
    DatiAzienda? Azienda = null,
    DatiCliente? Cliente = null,

    // Note/osservazioni
    string? Note = null,

    // Audit
    DateTimeOffset CreataIl = default);
