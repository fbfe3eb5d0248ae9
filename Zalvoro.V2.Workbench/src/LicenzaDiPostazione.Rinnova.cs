using System.Text.Json;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Local;

public sealed partial class LicenzaDiPostazione
{
  /// <summary>
  /// Chiede al portale l'ora firmata per la licenza in uso su questa postazione, la verifica e la
  /// registra. Per una licenza pagata l'ora si salva anche in cartella, e un rinnovo arrivato con la
  /// stessa risposta si prende se vale.
  /// </summary>
  public async Task<(bool Ok, string Errore, bool Lavorabile)> RinnovaOraAsync(
    IPortaleDellaProva portale, CancellationToken ct)
  {
    StatoLicenzaZalvoro s = Guarda();
    string? licenzaId = s.OraDaChiedere;
    if (licenzaId is null)
      return (false, "su questa postazione non c'è una prova di Zalvoro né una licenza con scadenza in uso", false);

    bool pagata = s.ProvaDaChiedere is null;
    // Il tentativo si conta prima della chiamata, anche se poi non va a buon fine.
    _ora.Tenta(licenzaId);

    string nonce = LicenzaFirmata.NuovoNonce();
    RispostaDelPortale r = await portale.OraAsync(s.TestoDaChiedere, nonce, ct);
    if (r.Stato != 200)
      return r.Errore is { Length: > 0 } errore
        ? (false, errore, true)
        : (false, $"HTTP {r.Stato}", r.Stato < 500);

    string testoOra;
    string testoLicenza;
    try
    {
      using JsonDocument risposta = JsonDocument.Parse(r.Corpo);
      testoOra = risposta.RootElement.TryGetProperty("ora", out JsonElement o) ? o.GetString() ?? "" : "";
      testoLicenza = risposta.RootElement.TryGetProperty("licenza", out JsonElement l)
                     && l.ValueKind == JsonValueKind.String ? l.GetString() ?? "" : "";
    }
    catch (JsonException)
    {
      return (false, "la risposta del portale non si legge", true);
    }

    // L'ora vale solo se la firma del portale regge ed è legata a questa licenza, a questa macchina
    // e a questa richiesta.
    EsitoOraFirmata esito = LicenzaFirmata.VerificaOra(testoOra, _chiave(), licenzaId, _impronta().Codice, nonce);
    if (!esito.Valida) return (false, esito.Motivo, true);

    _ora.Registra(esito.Ora!);
    // In cartella si salva solo l'ora di una licenza pagata; con la stessa risposta può arrivare il
    // suo rinnovo.
    if (pagata)
    {
      SalvaLOra(licenzaId, testoOra.Trim(), esito.Ora!);
      if (testoLicenza.Length > 0) PrendiIlRinnovo(testoLicenza, licenzaId, s.PagataDaChiedere);
    }

    return (true, "", true);
  }

  /// <summary>
  /// Carica il rinnovo arrivato dal portale solo se vale su questa macchina, non è una prova, ha lo
  /// stesso identificativo, ha una scadenza e scade dopo la licenza in uso.
  /// </summary>
  private void PrendiIlRinnovo(string testo, string licenzaId, CorpoLicenza? inUso)
  {
    if (testo.Length > MassimoByte) return;
    StatoLicenzaZalvoro prima = Prova(testo);
    if (!prima.Vale || prima.Corpo is not { Prova: false } successore) return;
    if (!string.Equals(successore.LicenzaId, licenzaId, StringComparison.Ordinal)) return;
    if (successore.ScadeIl is not { } nuova) return;
    if (inUso?.ScadeIl is { } corrente && nuova <= corrente) return;

    try { Carica(testo); }
    catch (Exception e) when (e is IOException or UnauthorizedAccessException)
    { /* Se la cartella non si scrive, il rinnovo non si prende. */ }
  }
}
