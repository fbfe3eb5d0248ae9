/*
 * Checks a device's and an endpoint's configuration values for one protocol and, when no check
 * fails, builds the connection target for S7, Modbus TCP, OPC UA or EtherNet/IP. Costruisci
 * normalizes the protocol name, gathers errors from ControllaDispositivo and from the key check on
 * the endpoint parameters, then dispatches to one builder per protocol. Every builder appends to
 * that same error list and returns a target only while the list is empty, so any earlier error
 * means no target. Errors accumulate instead of stopping at the first, so the caller sees all
 * problems at once.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Zalvoro.V2.Drivers;

/// <summary>
/// Il controllo dei valori di un dispositivo e di un recapito, protocollo per protocollo, e la
/// costruzione del bersaglio: per OPC UA l'endpoint con le sue opzioni di sicurezza, per
/// EtherNet/IP il percorso CIP dal gateway alla CPU.
/// </summary>
public static class Bersagli
{
  /// <summary>
  /// I valori del dispositivo controllati per il protocollo: chiavi ammesse, valori fuori luogo.
  /// </summary>
  public static IReadOnlyList<string> ControllaDispositivo(string protocollo, IReadOnlyDictionary<string, string>? opzioni)
  {
    var errori = new List<string>();
    var canonico = Protocolli.Normalizza(protocollo);
    // The key lists and every later check depend on the canonical name, so an unknown protocol
    // ends here with a single error.
    if (canonico is null) { errori.Add(ProtocolloSconosciuto(protocollo)); return errori; }
    // Device keys are checked against the device-side list for the protocol. For example, "base"
    // is accepted for ModbusTcp but reported for S7.
    errori.AddRange(ParametriProtocollo.ControllaChiavi(canonico, opzioni, ParametriProtocollo.DelDispositivo(canonico), "del dispositivo"));
    switch (canonico)
    {
      case "ModbusTcp":
        // These reads are made only for their error messages; the values are dropped. Modbus reads
        // them again with no error list, so a bad base or order is reported only once.
        LeggiBase(opzioni, errori);
        LeggiOrdine(opzioni, errori);
        break;
      case "EtherNetIp":
        // The family is mandatory, so its absence is reported here. EtherNetIp later reads it into
        // a throwaway list, so the message is not repeated.
        LeggiFamiglia(opzioni, errori);
        break;
    }
    return errori;
  }

  /// <summary>
  /// Il bersaglio dai campi tipizzati del dispositivo e del recapito.
  ///
  /// Ogni valore dichiarato viene controllato: con un errore qualsiasi il bersaglio non c'è, e
  /// l'esito porta l'elenco degli errori.
  /// </summary>
  public static EsitoBersaglio Costruisci(
    string protocollo, string host, int porta, int rack, int slot,
    IReadOnlyDictionary<string, string>? opzioniDispositivo,
    IReadOnlyDictionary<string, string>? parametriRecapito)
  {
    var canonico = Protocolli.Normalizza(protocollo);
    // An unknown protocol yields no target and exactly one error, with no further checks.
    if (canonico is null) { return new EsitoBersaglio(null, [ProtocolloSconosciuto(protocollo)]); }
    var errori = new List<string>();
    errori.AddRange(ControllaDispositivo(canonico, opzioniDispositivo));
    errori.AddRange(ParametriProtocollo.ControllaChiavi(canonico, parametriRecapito, ParametriProtocollo.DelRecapito(canonico), "del recapito"));
    // A protocol that Normalizza accepts but is not listed here gives a null target with no
    // errors, so EsitoBersaglio.Valido is false.
    IPlcTarget? bersaglio = canonico switch
    {
      "S7" => BersaglioS7(host, rack, slot, porta, errori),
      "ModbusTcp" => Modbus(host, porta, opzioniDispositivo, parametriRecapito, errori),
      "OpcUa" => OpcUa(porta, parametriRecapito, errori),
      "EtherNetIp" => EtherNetIp(host, porta, opzioniDispositivo, parametriRecapito, errori),
      _ => null
    };
    // The target is returned only when the shared list stayed empty.
    return errori.Count > 0 ? new EsitoBersaglio(null, errori) : new EsitoBersaglio(bersaglio, errori);
  }

  private static string ProtocolloSconosciuto(string protocollo) =>
    $"«{protocollo}» non è un protocollo conosciuto. Conosciuti: {string.Join(", ", Protocolli.Tutti)}.";

  /// <summary>
  /// A missing dictionary, a missing key and a blank value all read as absent (null). Other values
  /// come back trimmed, so " 1 " becomes "1".
  /// </summary>
  private static string? Valore(IReadOnlyDictionary<string, string>? d, string k) =>
    d is not null && d.TryGetValue(k, out var v) && !string.IsNullOrWhiteSpace(v) ? v.Trim() : null;

  private static void Host(string host, List<string> errori, string cosa = "L'indirizzo")
  {
    if (string.IsNullOrWhiteSpace(host)) { errori.Add($"{cosa} non è indicato: senza, non si sa con chi parlare."); return; }
    if (host.Any(char.IsWhiteSpace) || host.Contains('/')) { errori.Add($"{cosa} «{host}» non è un nome o un indirizzo IP."); }
  }

  private static void Porta(int porta, List<string> errori)
  {
    // Port 0 is rejected for S7, Modbus and EtherNet/IP. OPC UA does not call this and treats 0 as
    // "use the URL's port".
    if (porta is < 1 or > 65535) { errori.Add($"La porta {porta} è fuori dall'intervallo 1..65535."); }
  }

  internal static int? LeggiBase(IReadOnlyDictionary<string, string>? opzioni, List<string>? errori = null)
  {
    var v = Valore(opzioni, ParametriProtocollo.Base);
    if (v is null) { return null; }
    // Only the exact strings "0" and "1" are accepted; v[0] - '0' turns them into 0 or 1. "01" and
    // "2" fall through to the error.
    if (v == "0" || v == "1") { return v[0] - '0'; }
    errori?.Add($"La base degli indirizzi Modbus è 0 o 1, non «{v}».");
    return null;
  }

  /// <summary>
  /// L'ordine delle parole di un valore a più registri. Su un dispositivo: sono caratteristiche della
  /// macchina, non del cavo verso di lei.
  /// </summary>
  internal static OrdineModbus? LeggiOrdine(IReadOnlyDictionary<string, string>? opzioni, List<string>? errori = null)
  {
    var v = Valore(opzioni, ParametriProtocollo.Ordine);
    if (v is null) { return null; }
    // Enum.TryParse also accepts numbers and comma-joined names. IsDefined drops undefined
    // combinations, and the digit test rejects plain numbers such as "1" that would otherwise map
    // to a member by value.
    if (Enum.TryParse(v, true, out OrdineModbus o) && Enum.IsDefined(o) && !v.All(char.IsDigit)) { return o; }
    errori?.Add($"L'ordine delle parole Modbus «{v}» non esiste. Ammessi: {string.Join(", ", Enum.GetNames<OrdineModbus>())}.");
    return null;
  }

  private static FamigliaLogix? LeggiFamiglia(IReadOnlyDictionary<string, string>? opzioni, List<string> errori)
  {
    var v = Valore(opzioni, ParametriProtocollo.Famiglia);
    if (v is null)
    {
      // Unlike base and order, the family has no default: its absence is an error.
      errori.Add($"La famiglia del controllore non è dichiarata. Ammesse: {string.Join(", ", Enum.GetNames<FamigliaLogix>())}: " +
        "cambia come si instrada e che cosa si può leggere.");
      return null;
    }
    if (Enum.TryParse(v, true, out FamigliaLogix f) && Enum.IsDefined(f) && !v.All(char.IsDigit)) { return f; }
    errori.Add($"La famiglia «{v}» non esiste. Ammesse: {string.Join(", ", Enum.GetNames<FamigliaLogix>())}.");
    return null;
  }

  // --- i quattro bersagli ---

  private static S7Target? BersaglioS7(string host, int rack, int slot, int porta, List<string> errori)
  {
    Host(host, errori);
    Porta(porta, errori);
    // Rack and slot are passed through without any range check.
    return errori.Count > 0 ? null : new S7Target(host, rack, slot, porta);
  }

  private static ModbusTarget? Modbus(string host, int porta,
    IReadOnlyDictionary<string, string>? dispositivo, IReadOnlyDictionary<string, string>? recapito, List<string> errori)
  {
    Host(host, errori);
    Porta(porta, errori);
    var unit = Valore(recapito, ParametriProtocollo.UnitId);
    // -1 is only a placeholder. A target is built only when the unit id parsed, so it is always
    // overwritten by then.
    var unitN = -1;
    if (unit is null)
    {
      errori.Add("L'unit id Modbus non è indicato (0..255). Non ha un valore predefinito: dietro un gateway " +
        "sbagliarlo vuol dire parlare con un altro apparecchio. Sul PLC collegato direttamente è quello del suo manuale (spesso 1 o 255).");
    }
    else if (!int.TryParse(unit, NumberStyles.None, CultureInfo.InvariantCulture, out unitN) || unitN > 255)
    {
      // NumberStyles.None rejects signs, spaces and separators, so negatives and values like "+1"
      // fail. "256" fails the > 255 test.
      errori.Add($"L'unit id Modbus «{unit}» non è un numero da 0 a 255.");
    }
    // A null error list keeps problems already reported by ControllaDispositivo from appearing
    // twice. An invalid value reads as null here, but the list already holds its error, so no
    // target is built.
    var b = LeggiBase(dispositivo, null);
    var ordini = LeggiOrdine(dispositivo, null);
    return errori.Count > 0 ? null : new ModbusTarget(host.Trim(), porta, unitN, b, ordini);
  }

  private static OpcUaTarget? OpcUa(int porta, IReadOnlyDictionary<string, string>? recapito, List<string> errori)
  {
    // The URL is kept as given (trimmed); the parsed Uri is used only for checking.
    var url = Valore(recapito, ParametriProtocollo.Url);
    Uri? uri = null;
    if (url is null)
    {
      errori.Add("L'URL dell'endpoint OPC UA non è indicato, per esempio opc.tcp://<indirizzo>:4840.");
    }
    else if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || uri.Scheme != "opc.tcp" || uri.Host.Length == 0)
    {
      errori.Add($"«{url}» non è un endpoint OPC UA: serve la forma opc.tcp://<indirizzo>[:porta][/percorso].");
    }
    else if (uri.UserInfo.Length > 0)
    {
      errori.Add("L'URL dell'endpoint contiene utente o password: i segreti non stanno nel progetto. " +
        "Togli la parte prima della chiocciola e indica il nome della credenziale.");
    }
    else
    {
      var portaUrl = uri.Port > 0 ? uri.Port : 4840;
      if (porta != 0 && porta != portaUrl)
      {
        errori.Add($"La porta del recapito ({porta}) non è quella dell'URL ({portaUrl}): quale delle due è vera?");
      }
    }

    // La sicurezza va dichiarata per intero, senza ripieghi: scegliere un modo debole lo decide chi
    // ha progettato l'impianto, non chi l'ha messo in scena.
    var s = Valore(recapito, ParametriProtocollo.Sicurezza);
    // The mode stays null when it is missing or invalid; both cases have already added an error.
    ModoSicurezzaOpcUa? modo = null;
    if (s is null)
    {
      errori.Add("Il modo di sicurezza OPC UA non è indicato. Ammessi: " + string.Join(", ", Enum.GetNames<ModoSicurezzaOpcUa>()) +
        ". Non ha un valore predefinito: sceglierlo è una decisione di sicurezza dell'impianto.");
    }
    else if (Enum.TryParse(s, true, out ModoSicurezzaOpcUa m) && Enum.IsDefined(m) && !s.All(char.IsDigit)) { modo = m; }
    else { errori.Add($"Il modo di sicurezza «{s}» non esiste. Ammessi: {string.Join(", ", Enum.GetNames<ModoSicurezzaOpcUa>())}."); }

    var politica = Valore(recapito, ParametriProtocollo.Politica);
    if (modo == ModoSicurezzaOpcUa.None)
    {
      // Senza sicurezza non c'è una politica: si indica comunque None, e nient'altro.
      if (politica is not null && politica != "None") { errori.Add($"Con il modo None la politica è None, non «{politica}»."); }
      // With mode None the policy is forced to "None", so the builder below always gets a non-null
      // value.
      politica = "None";
    }
    else if (modo is not null)
    {
      if (politica is null)
      {
        // Skip(1) drops "None", the first entry of PoliticheOpcUa, since it is not valid with a
        // real mode.
        errori.Add($"Con il modo {modo} la politica di sicurezza va indicata. Ammesse: " +
          $"{string.Join(", ", ParametriProtocollo.PoliticheOpcUa.Skip(1))}.");
      }
      else if (politica == "None")
      {
        errori.Add($"Il modo {modo} con la politica None non protegge niente: indica una politica vera.");
      }
      else if (!ParametriProtocollo.PoliticheOpcUa.Contains(politica, StringComparer.Ordinal))
      {
        // The comparison is ordinal and case-sensitive: "basic256sha256" is rejected.
        errori.Add($"La politica «{politica}» non è ammessa (Basic128Rsa15 e Basic256 sono deprecate). " +
          $"Ammesse: {string.Join(", ", ParametriProtocollo.PoliticheOpcUa.Skip(1))}.");
      }
    }

    // An absent value means anonymous authentication; only a declared but unknown value is an
    // error.
    var auth = Valore(recapito, ParametriProtocollo.Autenticazione) ?? "Anonima";
    AutenticazioneOpcUa? autModo = null;
    if (Enum.TryParse(auth, true, out AutenticazioneOpcUa ao) && Enum.IsDefined(ao) && !auth.All(char.IsDigit)) { autModo = ao; }
    else { errori.Add($"L'autenticazione «{auth}» non esiste. Ammesse: {string.Join(", ", Enum.GetNames<AutenticazioneOpcUa>())}."); }

    var cred = Valore(recapito, ParametriProtocollo.Credenziale);
    if (autModo == AutenticazioneOpcUa.Utente)
    {
      if (cred is null)
      {
        errori.Add("Con l'autenticazione Utente serve il nome della credenziale: utente e password si conservano " +
          "sulla postazione sotto quel nome, mai nel pacchetto.");
      }
      else if (!NomeCredenziale.IsMatch(cred))
      {
        errori.Add($"Il nome della credenziale «{cred}» non va bene: lettere, cifre, punto, trattino e trattino basso, fino a 64.");
      }

      // Con Utente la password viaggia in chiaro sul canale, quindi il canale va firmato (al minimo)
      // o cifrato. Con Sign il driver chiede la cifratura della password e, se la politica del token
      // utente non la permette, non si collega e lo dice.
      if (modo == ModoSicurezzaOpcUa.None)
      {
        // This check runs only when the mode is explicitly None. A missing mode has already been
        // reported above.
        errori.Add("Utente e password su un canale OPC UA senza sicurezza viaggerebbero leggibili sulla rete dell'impianto: " +
          "con l'autenticazione Utente il modo è Sign o SignAndEncrypt. Con Sign il canale è firmato ma non cifrato: il driver " +
          "si collega solo se il server cifra la password con la politica del token utente, e altrimenti si ferma e lo dice.");
      }
    }
    else if (cred is not null)
    {
      // A credential name is accepted only with user authentication; a leftover one is reported as
      // a contradiction.
      errori.Add($"È indicata una credenziale ma l'autenticazione è Anonima: quale delle due è vera?");
    }

    // The ! operators rely on url, modo, politica and autModo being null only on paths that
    // already added an error.
    return errori.Count > 0 ? null
      : new OpcUaTarget(url!, modo!.Value, politica!, autModo!.Value, autModo == AutenticazioneOpcUa.Utente ? cred : null);
  }

  private static EtherNetIpTarget? EtherNetIp(string host, int porta,
    IReadOnlyDictionary<string, string>? dispositivo, IReadOnlyDictionary<string, string>? recapito, List<string> errori)
  {
    Host(host, errori, "Il gateway");
    Porta(porta, errori);
    // La famiglia è del dispositivo, letta qui per il percorso: se non c'è, LeggiFamiglia
    // l'ha già detto nel controllo dei valori.
    var famiglia = LeggiFamiglia(dispositivo, []);
    var percorso = Valore(recapito, ParametriProtocollo.Percorso) ?? "";
    // Trims each step, so " 1 , 0 " becomes "1,0". Empty steps are kept, so "1,,0" fails the step
    // pattern below.
    percorso = string.Join(",", percorso.Split(',', StringSplitOptions.TrimEntries));
    if (percorso.Length == 0)
    {
      // An empty path is an error only for ControlLogix and CompactLogix; other families, or a
      // family that failed to parse, pass this point.
      if (famiglia is FamigliaLogix.ControlLogix or FamigliaLogix.CompactLogix)
      {
        errori.Add("Il percorso CIP dal gateway alla CPU non è indicato, per esempio «1,0» (backplane, slot 0). " +
          "Per ControlLogix lo slot è quello della CPU nel telaio.");
      }
    }
    else
    {
      var passi = percorso.Split(',');
      // Each step must be a number of up to three digits no greater than 255, or a dotted
      // four-part address. Example: "1,0" passes; "1,256" fails on the value.
      if (passi.Any(p => !PassoPercorso.IsMatch(p) || (p.All(char.IsDigit) && int.Parse(p, CultureInfo.InvariantCulture) > 255)))
      {
        errori.Add($"Il percorso «{percorso}» non è un percorso CIP: numeri da 0 a 255 (o indirizzi IP) separati da virgole, come «1,0».");
      }
      else if (passi.Length % 2 != 0)
      {
        // Steps come in port,address pairs, so "1,0,2" with three steps is rejected.
        errori.Add($"Il percorso «{percorso}» ha un numero dispari di passi: va a coppie porta,indirizzo, come «1,0».");
      }
    }
    // A missing family gives no target even when this list is empty, since its error went to the
    // discarded list.
    return errori.Count > 0 || famiglia is null ? null : new EtherNetIpTarget(host.Trim(), porta, percorso, famiglia.Value);
  }

  /// <summary>
  /// A credential name starts with a letter or digit and is 1 to 64 characters long in total.
  /// </summary>
  private static readonly Regex NomeCredenziale = new("^[A-Za-z0-9][A-Za-z0-9_.-]{0,63}$", RegexOptions.Compiled);
  /// <summary>
  /// Matches one path step: a one-to-three-digit number, or four dot-separated groups of one to
  /// three digits.
  /// </summary>
  private static readonly Regex PassoPercorso = new(@"^([0-9]{1,3}|[0-9]{1,3}(\.[0-9]{1,3}){3})$", RegexOptions.Compiled);
}
