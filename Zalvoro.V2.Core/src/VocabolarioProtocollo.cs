using System.Text.Json;

namespace Zalvoro.V2.Core;

/// Richiesta di avvio di un collegamento tramite browser.
public sealed record AvvioCollegamento(string IdLogin, string Url);

/// Esito di un collegamento tramite browser.
public sealed record EsitoCollegamento(bool Riuscito, string IdLogin, string Errore);
