using System.ComponentModel.DataAnnotations;

namespace Zalvoro.V2.Local;

// ---- PANORAMA DEI SOGGETTI v10.1 - Conferme e Concessioni insieme (§5.2.8) ----

/// <summary>Una Risposta - il corpo degli endpoint dei due elementi unificati (§5.2.8 qui). Per una RichiestaDiConcessione e' l'unica mossa - Risposta Consentita o Rifiutata, l'autore il principale del cockpit PC (RS11.1); per una RichiestaDiConferma e' la decisione del proprietario del software. Il Soggetto mirato dall'URL di ciascuna rotta, poiche' le due nate distinte hanno chiave disgiunta (RS19).</summary>
public sealed record AnswerRequest(string? Soggetto, string? Risposta);
