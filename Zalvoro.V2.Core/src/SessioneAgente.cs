namespace Zalvoro.V2.Core;

/// <summary>Esito dell'avvio di una sessione copilot.</summary>
public sealed record SessioneAgente(string Id, bool Ripresa, string Modello, string Motivo = "",
    string AvvisoStrumenti = "");
