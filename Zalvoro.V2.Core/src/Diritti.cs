/*
 * Derives, from the backend mode and whether Zalvoro sells the API, which rights a user needs and
 * whether we do the billing.
 */
namespace Zalvoro.V2.Core;

// ---------- 05-modelli-accessibili ----------
public static class Diritti
{
    /// <summary>
    /// Every mode requires LicenzaZalvoro, and any unlisted mode falls back to it alone.
    /// </summary>
    public static IReadOnlyList<Diritto> Servono(ModoBackend modo, bool apiVenduteDaZalvoro) => modo switch
    {
        ModoBackend.Interno => apiVenduteDaZalvoro
            ? [Diritto.LicenzaZalvoro, Diritto.SaldoApiZalvoro]
            : [Diritto.LicenzaZalvoro],
        ModoBackend.Codex => [Diritto.LicenzaZalvoro, Diritto.CollegamentoOpenAi],
        _ => [Diritto.LicenzaZalvoro],
    };

    public static bool AddebitiamoNoi(ModoBackend modo, bool apiVenduteDaZalvoro) =>
        modo == ModoBackend.Interno && apiVenduteDaZalvoro;
}
