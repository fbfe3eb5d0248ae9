using System;
using System.Net.Http;
using Zalvoro.V2.Commerce;

namespace Zalvoro.V2.Local;

/// <summary>
/// Configurazione facoltativa del servizio locale.
/// <paramref name="Vies"/> sostituisce la verifica esterna della partita IVA.
/// </summary>
public sealed record OpzioniServizio(
    string? DataRoot = null,
    string? Provider = null,
    string? Modello = null,
    string? ChiaveApi = null,
    string? ChiaveStripe = null,
    string? SegretoWebhookStripe = null,
    string? Indirizzo = null,
    string[]? Argomenti = null,
    bool RichiediAccesso = false,
    ModalitaServizio Modalita = ModalitaServizio.Postazione,
    string? Portale = null,
    IInvioEmail? Posta = null,
    OpzioniAssistenza? Assistenza = null,
    IVerificaVies? Vies = null,
    Func<HttpMessageHandler>? TrasportoAi = null);
