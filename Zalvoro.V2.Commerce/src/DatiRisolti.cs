/*
 * Immutable record of four optional strings and one optional JSON element, each defaulting to null
 * so callers set only known values.
 */
using System.Text.Json;

namespace Zalvoro.V2.Commerce;

public sealed record DatiRisolti(
    string? PagamentoDellaFattura = null,
    string? FatturaDelPagamento = null,
    JsonElement? AbbonamentoAttuale = null,
    string? AcquistoDelRimborso = null,
    string? PaeseCarta = null);
