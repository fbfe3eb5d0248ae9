namespace Zalvoro.V2.Commerce;

/// <summary>Lo stato compatto delle impostazioni commerciali.</summary>
public sealed record StatoCommerciale(bool CreditiAttivi, decimal Moltiplicatore, VersioneTia Tia, int Tariffe,
    bool StripeConfigurato, bool WebhookConfigurato, int Conti);
