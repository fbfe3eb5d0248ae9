namespace Zalvoro.V2.Drivers;

/// <summary>
/// Le chiavi di configurazione per protocollo, nominate una volta sola, e il controllo dei valori
/// dichiarati.
///
/// La Base e l'Ordine di Modbus e la Famiglia di EtherNet/IP stanno sul dispositivo, non sul
/// recapito: sono caratteristiche della macchina alla quale il recapito porta. La Base dice se gli
/// indirizzi si contano da 0 o da 1.
/// </summary>
public static class ParametriProtocollo
{
  public const string Base = "base";
  public const string Ordine = "ordine";
  public const string Famiglia = "famiglia";
  public const string UnitId = "unitId";
  public const string Url = "url";
  public const string Sicurezza = "sicurezza";
  public const string Politica = "politica";
  public const string Autenticazione = "autenticazione";
  public const string Credenziale = "credenziale";
  public const string Percorso = "percorso";

  /// <summary>
  /// Quali chiavi si dichiarano sul dispositivo per un protocollo. Per protocolli normalizzati.
  /// </summary>
  public static IReadOnlyList<string> DelDispositivo(string protocollo) => Protocolli.Normalizza(protocollo) switch
  {
    "ModbusTcp" => new[] { Base, Ordine },
    "EtherNetIp" => [Famiglia],
    _ => []
  };

  /// <summary>
  /// Quali chiavi si dichiarano sul recapito per un protocollo. Per protocolli normalizzati.
  /// </summary>
  public static IReadOnlyList<string> DelRecapito(string protocollo) => Protocolli.Normalizza(protocollo) switch
  {
    "ModbusTcp" => [UnitId],
    "OpcUa" => new[] { Url, Sicurezza, Politica, Autenticazione, Credenziale },
    "EtherNetIp" => [Percorso],
    _ => []
  };

  /// <summary>
  /// Un valore come «password» o «chiave» non sta nel progetto: password e chiavi di cifratura si
  /// conservano sulla postazione che accede, mai nel pacchetto, e mai dentro i parametri di un
  /// bersaglio. L'unico aggancio ammesso per l'endpoint è il NOME di una credenziale.
  /// </summary>
  public static bool SembraUnSegreto(string chiave) =>
    ParoleDaSegreto.Any(p => chiave.Contains(p, StringComparison.OrdinalIgnoreCase));

  /// <summary>
  /// I valori dichiarati fuori luogo: un parametro non ammesso da quel protocollo, oppure un
  /// segreto. È la stessa regola per il dispositivo e per il recapito; valori vuoti a nulla.
  /// </summary>
  public static IEnumerable<string> ControllaChiavi(
    string protocollo, IReadOnlyDictionary<string, string>? valori, IReadOnlyList<string> ammesse, string dove)
  {
    if (valori is null) { yield break; }
    foreach (var chiave in valori.Keys.OrderBy(x => x, StringComparer.Ordinal))
    {
      if (SembraUnSegreto(chiave))
      {
        yield return $"Il parametro «{chiave}» {dove} sembra un segreto: password e chiavi non stanno nel progetto né " +
          "nel pacchetto. Per OPC UA si indica solo il nome della credenziale, e utente e password si conservano sulla postazione.";
      }
      else if (!ammesse.Contains(chiave, StringComparer.Ordinal))
      {
        yield return ammesse.Count == 0
          ? $"Il protocollo {protocollo} non ha parametri {dove}: «{chiave}» non si usa."
          : $"Il parametro «{chiave}» {dove} non esiste per {protocollo}. Ammessi: {string.Join(", ", ammesse)}.";
      }
    }
  }

  /// <summary>
  /// Le politiche di sicurezza OPC UA valide. Basic128Rsa15 e Basic256 sono deprecate e non si
  /// accettano.
  /// </summary>
  public static readonly IReadOnlyList<string> PoliticheOpcUa = new[]
  {
    "None", "Basic256Sha256", "Aes128_Sha256_RsaOaep", "Aes256_Sha256_RsaPss"
  };

  // Le parole che in un nome di chiave indicano un segreto. Sono un freno, non una prova.
  private static readonly string[] ParoleDaSegreto =
    ["password", "passwd", "pwd", "segreto", "secret", "token", "privat"];
}
