namespace Quaravia.Tunnel;

/// <summary>La richiesta che chi governa il tunnel manda ogni volta che vuole aprirne uno.</summary>
/// <param name="Rete">Le schede e gli indirizzi del tecnico, quando servono a chi decide; altrimenti vuota.</param>
/// <param name="Identita">Chi ha confermato la richiesta: vuota quando nessuno deve confermare.</param>
/// <param name="NotaSenzaConferma">Perché nessuno conferma. Vuota se c'è una conferma.</param>
public sealed record RichiestaConsenso(string Tecnico, string CodiceVerifica,
    IReadOnlyList<Bersaglio> Bersagli, TimeSpan Durata, string Testo,
    string Modo = "flussi", InfoRete? Rete = null, IdentitaVerificata? Identita = null,
    string? NotaSenzaConferma = null);

/// <summary>
/// Come decidere una richiesta a cui nessuno conferma.
/// </summary>
/// <param name="Esito"><see cref="EsitoSenzaConferma.Accetta"/> apre senza chiedere; <see cref="EsitoSenzaConferma.Rifiuta"/> non apre; <see cref="EsitoSenzaConferma.ChiediAllAmministratore"/> lascia la decisione all'amministratore.</param>
/// <param name="Motivo">Perché si decide così.</param>
public sealed record DecisioneSenzaConferma(EsitoSenzaConferma Esito, string Motivo)
{
    /// <summary>Con l'accettazione, l'accesso da aprire così com'è. Vuoto in ogni altro caso.</summary>
    public IReadOnlyList<Bersaglio>? Bersagli { get; init; }

    /// <summary>Con l'accettazione, le regole e la strada del tunnel. Vuoto in ogni altro caso.</summary>
    public OpzioniRete? Rete { get; init; }

    /// <summary>Con l'accettazione, quanto vale. Vuoto in ogni altro caso.</summary>
    public TimeSpan? Durata { get; init; }

    public static DecisioneSenzaConferma Chiedi(string motivo) => new(EsitoSenzaConferma.ChiediAllAmministratore, motivo);

    public static DecisioneSenzaConferma No(string motivo) => new(EsitoSenzaConferma.Rifiuta, motivo);
}
