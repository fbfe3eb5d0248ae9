namespace Zalvoro.V2.Core;

/// <summary>Parametri di avvio di una sessione copilot.</summary>
public sealed record RichiestaSessione(
    string ProgettoId,
    string ConversazioneId,
    string CartellaLavoro,
    string IstruzioniSviluppatore,
    string SessioneEsistente = "",
    ModelIntensity Intensita = ModelIntensity.Normale,
    StrumentiPerSessione? Strumenti = null,
    Func<bool>? PonteHaChiesto = null,
    string Modello = "");
