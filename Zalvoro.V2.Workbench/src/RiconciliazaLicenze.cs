/*
 * Declares a result record for a run, holding read, new and own counts, error texts, a start time
 * and outcome texts. It also declares a record describing a Stripe error and two exceptions for
 * refused purchases and sales. The sale exception keeps the refusal and reuses its message.
 */
using System.Buffers.Binary;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Zalvoro.V2.Commerce;
using Zalvoro.V2.Core;
using Zalvoro.V2.Engine;

namespace Zalvoro.V2.Local;
public sealed record EsitoRiconciliazione(
    int Letti, int Nuovi, int Nostri, IReadOnlyList<string> Errori,
    DateTimeOffset Dal, IReadOnlyList<string> Esiti);
public sealed record ErroreStripe(
    string Riferimento, DateTimeOffset Quando, string Dove, string Motivo);
public sealed class AcquistoNonAmmessoException : InvalidOperationException {
    public AcquistoNonAmmessoException(string messaggio) : base(messaggio) { }
}
public sealed class VenditaNonAmmessaException : InvalidOperationException {
    public RifiutoDellaVendita Rifiuto { get; }
    public VenditaNonAmmessaException(RifiutoDellaVendita rifiuto) : base(rifiuto.Messaggio) => Rifiuto = rifiuto;
}
