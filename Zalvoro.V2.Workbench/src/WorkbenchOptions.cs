/*
 * Immutable value-equality settings for a local workbench: storage roots, model and provider, with
 * tenant and user defaulting to "locale".
 */
namespace Zalvoro.V2.Local;

/// <summary>
/// Every Stripe-related member is optional, and StripeLive stays false unless set explicitly.
/// </summary>
public sealed record WorkbenchOptions(
    string DataRoot,
    string ProjectsRoot,
    string Model,
    string ProviderName,
    string TenantId = "locale",
    string UserId = "locale",
    string? ChiaveStripe = null,
    string? SegretoWebhookStripe = null,
    string? Portale = null,
    bool StripeLive = false,
    string? IndirizzoStripe = null);
