namespace Zalvoro.V2.Local;

/// <summary>Corpo di <c>POST /licenza/valida</c>: campi di una licenza da verificare.</summary>
public sealed record LicenzaRequest(string LicenzaId, string Prodotto, string Intestatario, DateTimeOffset? ScadeIl, int? TolleranzaGiorni, string[] Moduli, string? ContoId = null, int? Postazioni = null, string? Edizione = null);

/// <summary>Corpo di <c>POST /licenza/attiva</c>: impronta della macchina che chiede l'attivazione.</summary>
public sealed record AttivazioneRequest(string Impronta, string NomeMacchina);

/// <summary>Corpo di <c>POST /licenza/prova/ora</c>: la licenza da estendere e il nonce che rende univoca la risposta (anti-replay).</summary>
public sealed record OraDellaProvaRequest(string Licenza, string Nonce);

/// <summary>Corpo di <c>POST /licenza/prova/lega</c>: licenza e impronta del progetto da legare alla prova (una prova per macchina).</summary>
public sealed record LegaLaProvaRequest(string Licenza, string ImprontaProgetto);

/// <summary>
/// Corpo di <c>POST /licenza/carica</c>: testo di una licenza da caricare nel vault (era manuale: bastava copiare il file in
/// <c>licenses/</c> e riavviare; ora si carica da dentro il Sistema, che la verifica e la sostituisce senza riavviare).
/// </summary>
public sealed record CaricaLicenzaRequest(string Testo);

/// <summary>Corpo di <c>POST /licenza/attivazione/annulla</c>: l'id di una richiesta di attivazione in attesa di approvazione.</summary>
public sealed record AnnullaLoginRequest(string IdLogin);

/// <summary>Corpo di <c>POST /apertura</c>: intensità con cui stabilire la relazione.</summary>
public sealed record AperturaRequest(string Intensita);

/// <summary>
/// Corpo di <c>POST /messaggi/invia</c>: il turno e di quanto è stato sintetizzato (testo, intensità, allegati). Il computo è nel progetto
/// e separato: questo è il senso e le azioni dell'associato.
/// </summary>
public sealed record MessaggioAgenteRequest(string Testo, string Intensita, string[]? Allegati = null, string? IdMessaggio = null);

/// <summary>
/// Corpo di <c>POST /messaggi/reindirizza</c>: il turno atteso — il micro-turno dello scambio: il Sapere preso
/// in carico chiede all'Associato, nella sua intensità di <i>dialogo</i> già nota, di instradare un Messaggio ad
/// un'altra parte. Serve l'<b>accompagnamento</b> passo a passo:
/// il Sistema non copre con set predefiniti modi che non si conoscono, ed emerge invece la via.
/// </summary>
public sealed record ReindirizzaMessaggioRequest(string TurnoAtteso);
