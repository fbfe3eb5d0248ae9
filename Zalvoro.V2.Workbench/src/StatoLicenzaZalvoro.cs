/*
 * Holds the result of a licence check for one machine and derives from it the usable modules, the
 * trial limits and which licence id and text to send to the portal for a time check. All derived
 * values collapse to empty, zero or null unless the outcome is valid and a body is present.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Zalvoro.V2.Commerce;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Local;

public sealed record StatoLicenzaZalvoro(
    EsitoDiritto Esito,
    CorpoLicenza? Corpo,
    string CodiceMacchina,
    string Cartella,
    string File,
    IReadOnlyList<string>? ModuliValidi = null,
    string Caso = "",
    bool OraDaVerificare = false,
    string TestoProva = "",
    DateTimeOffset? Fine = null,
    CorpoLicenza? ProvaDaVerificare = null,
    CorpoLicenza? PagataDaChiedere = null,
    string TestoPagata = "",
    bool OltreLaTolleranzaOffline = false,
    DateTimeOffset? UltimaOraFirmata = null,
    bool OraPagataDalPortale = false,
    string FonteCodice = "",
    string NotaCodice = "",
    TimeSpan? SenzaPortaleDa = null,
    bool UltimaOraDaRisposta = false,
    bool OrologioIndietro = false,
    bool ModuliDaConfermare = false)
{
    public string? ProvaDaChiedere => SoloProva ? Corpo!.LicenzaId : ProvaDaVerificare?.LicenzaId;
    /// <summary>
    /// A pending trial takes precedence over a pending paid licence.
    /// </summary>
    public string? OraDaChiedere => ProvaDaChiedere ?? PagataDaChiedere?.LicenzaId;
    public string TestoDaChiedere => ProvaDaChiedere is null ? TestoPagata : TestoProva;

    /// <summary>
    /// Only set when a paid licence awaits a check and a signed time exists; then it is that time
    /// plus the portal's offline tolerance.
    /// </summary>
    public DateTimeOffset? SenzaPortaleFinoAl =>
        PagataDaChiedere is null || UltimaOraFirmata is null ? null : UltimaOraFirmata.Value + OraDelPortale.TolleranzaOffline;

    public bool Vale => Corpo is not null && Esito.Stato is StatoDiritto.Valido or StatoDiritto.InTolleranza;

    /// <summary>
    /// ModuliValidi, when given, replaces the body's own module list.
    /// </summary>
    public IReadOnlyList<string> Moduli => Vale
        ? ModuliValidi ?? Corpo!.Moduli
        : Array.Empty<string>();

    public bool HaModulo(string modulo) => Moduli.Contains(modulo, StringComparer.OrdinalIgnoreCase);
    public bool SoloProva => Vale && Corpo!.Prova;
    /// <summary>
    /// Zero when not in trial mode.
    /// </summary>
    public int LimiteProgetti => SoloProva ? Corpo!.LimiteProgetti : 0;
    public string? ImprontaProgetto => SoloProva ? Corpo!.ImprontaProgetto : null;
    /// <summary>
    /// The body's expiry wins; Fine is used only without one.
    /// </summary>
    public DateTimeOffset? FinisceIl => Corpo?.ScadeIl ?? Fine;
}
