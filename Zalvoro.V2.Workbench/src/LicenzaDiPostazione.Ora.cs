using Zalvoro.V2.Core;

namespace Zalvoro.V2.Local;

public sealed partial class LicenzaDiPostazione
{
  /// <summary>Il nome del file in cui si tiene l'ora del portale di questa licenza.</summary>
  public static string NomeDellOra(string licenzaId)
  {
    string pezzo = new((licenzaId ?? "").Where(char.IsLetterOrDigit).ToArray());
    return ("ora-del-portale-" + (pezzo.Length == 0 ? "x" : pezzo[..Math.Min(64, pezzo.Length)])).ToLowerInvariant() + ".ora";
  }

  /// <summary>
  /// L'ora del portale salvata, se c'è e vale. Un file troppo grande, illeggibile o con una firma
  /// che non regge non conta.
  /// </summary>
  private DateTimeOffset? OraSalvata(string licenzaId, Impronta questa, string chiave)
  {
    try
    {
      string percorso = Path.Combine(Cartella, NomeDellOra(licenzaId));
      if (!File.Exists(percorso)) return null;
      string testo = File.ReadAllText(percorso);
      if (testo.Length > MassimoByte) return null;
      EsitoOraFirmata vale = LicenzaFirmata.VerificaOraSalvata(testo, chiave, licenzaId, questa.Codice);
      return vale.Valida ? vale.Ora!.Ora : null;
    }
    catch (Exception e) when (e is IOException or UnauthorizedAccessException)
    { return null; }
  }

  /// <summary>
  /// Tiene in cartella l'ora del portale, solo se è più avanzata di quella già salvata per questa
  /// licenza: un'ora più vecchia non abbassa quella che c'è.
  /// </summary>
  private void SalvaLOra(string licenzaId, string testoOra, OraFirmata ora)
  {
    try
    {
      if (OraSalvata(licenzaId, _impronta(), _chiave()) is { } gia && gia >= ora.Ora) return;
      Directory.CreateDirectory(Cartella);
      string percorso = Path.Combine(Cartella, NomeDellOra(licenzaId));
      string provvisorio = percorso + ".nuova";
      File.WriteAllText(provvisorio, testoOra);
      File.Move(provvisorio, percorso, true);
    }
    catch (Exception e) when (e is IOException or UnauthorizedAccessException)
    { /* La copia in cartella è facoltativa: l'ora resta registrata lo stesso. */ }
  }

  /// <summary>L'ora con cui si giudica una licenza con scadenza, e da dove viene.</summary>
  private sealed record OraPagata(DateTimeOffset Adesso, DateTimeOffset Ultima, bool DalPortale,
    TimeSpan SenzaPortale, bool DaRisposta, bool OrologioIndietro);
}
