using System;

namespace Zalvoro.V2.Commerce;

/// <summary>
/// Diritto di recesso del Consumatore: l'art. 52, co. 1, c.cons. —
/// «il consumatore ha il diritto di recedere da un contratto a distanza
/// senza dover fornire alcuna motivazione» e di essere rimborsato «senza
/// spese e senza indebito ritardo, e comunque entro quattordici giorni» —
/// e l'art. 58, co. 1, lett. a): il diritto SCADE «nel caso di servizi,
/// dal giorno della conclusione del contratto».
/// </summary>
public sealed record RichiestaRecesso(
    string AcquistoId,
    string ContoId,
    string Nome,
    string Email,
    string Prodotto,
    DateTimeOffset RicevutaIl,
    string Dichiarazione,
    bool? Consumatore = null,
    string? FonteAnagrafica = null,
    DateTimeOffset? PagatoIl = null,
    string? IncassoId = null,
    bool? EntroTermine = null,
    DateTimeOffset? RimborsoEntro = null)
{
    /// <summary>
    /// Il diritto di recesso del Consumatore nasce da queste due cose e da
    /// nessun'altra: che chi recede lo sia davvero, e che l'abbia fatto
    /// prima che il servizio fosse concluso.
    /// </summary>
    public bool Diritto => Consumatore == true && EntroTermine == true;
}

/// <summary>
/// Come la richiesta è stata valutata — e perché. Conserva la richiesta.
/// </summary>
public sealed record RecessoValutato(
    RichiestaRecesso Richiesta,
    string Stato,
    string Descrizione,
    DateTimeOffset RimborsoEntro,
    DateTimeOffset? ChiusoIl,
    string? ChiusoCome,
    string? NotaChiusura)
{
    /// <summary>Aperta finché non è stata chiusa.</summary>
    public bool Aperto => ChiusoIl is null;
}
