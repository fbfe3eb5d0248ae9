/*
 * Records describe the linked agent account, each quota window and the credits, and StatoBackend
 * bundles them with the mode, connection state, a reason and a version; only the Autenticato
 * connection state lets work proceed.
 */
namespace Zalvoro.V2.Core;

/// <summary>Chi abbiamo collegato e come.</summary>
public sealed record ContoAgente(string Tipo, string? Email, string? Piano)
{
    /// <summary>
    /// The empty Tipo marks the absence of an account.
    /// </summary>
    public static readonly ContoAgente Nessuno = new("", null, null);
    /// <summary>
    /// True for any non-empty Tipo, so every record with an empty Tipo counts as absent, not just
    /// Nessuno.
    /// </summary>
    public bool C_e => Tipo.Length > 0;
}

/// <summary>Una finestra di quota come la dice l'agente: %, reset, durata.</summary>
public sealed record FinestraQuota(int UsataPercento, DateTimeOffset? SiAzzeraIl, int? DurataMinuti);

/// <summary>Quota e crediti dell'account.</summary>
public sealed record QuotaAgente(
    FinestraQuota? Primaria, FinestraQuota? Secondaria, string? NomeLimite,
    bool? HaCrediti, string? SaldoCrediti, bool CreditiIllimitati, DateTimeOffset Letta);

/// <summary>Com'è messa l'integrazione con il backend — per il pannello e per la pill.</summary>
public sealed record StatoBackend(
    ModoBackend Modo, StatoCollegamento Collegamento, ContoAgente Conto,
    QuotaAgente? Quota, string? Motivo, string Versione)
{
    /// <summary>
    /// Quota and credits are not checked here.
    /// </summary>
    public bool PuoLavorare => Collegamento == StatoCollegamento.Autenticato;
}
