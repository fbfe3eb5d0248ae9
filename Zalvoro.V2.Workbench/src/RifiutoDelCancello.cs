/*
 * A refusal record holding a case, status, message and related details, raised through an
 * exception that carries the record and uses its message.
 */
namespace Zalvoro.V2.Local;

public sealed record RifiutoDelCancello(string Caso, int Stato, string Messaggio,
    string CodiceMacchina, bool Collegata,
    string? ProgettoDellaProvaId = null, string? ProgettoDellaProva = null,
    bool ProvaDaOffrire = false, string FonteCodice = "", string NotaCodice = "");

public sealed class LavoroNonConsentito(RifiutoDelCancello rifiuto)
    : Exception(rifiuto.Messaggio) {
    public RifiutoDelCancello Rifiuto { get; } = rifiuto;
}
