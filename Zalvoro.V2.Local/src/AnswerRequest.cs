using System.ComponentModel.DataAnnotations;

namespace Zalvoro.V2.Local;

// ---- Conferme e Concessioni insieme ----

/// <summary>Una Risposta - il corpo degli endpoint dei due elementi unificati. Per una RichiestaDiConcessione e' l'unica mossa - Risposta Consentita o Rifiutata, l'autore il principale del cockpit PC; per una RichiestaDiConferma e' la decisione del proprietario del software. Il Soggetto mirato dall'URL di ciascuna rotta, poiche' le due nate distinte hanno chiave disgiunta.</summary>
public sealed record AnswerRequest(string? Soggetto, string? Risposta);
