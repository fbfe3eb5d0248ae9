using System.Text.Json;
using Zalvoro.V2.Core;
using Zalvoro.V2.Engine;

namespace Zalvoro.V2.Local;

public sealed partial class LicenzaDiPostazione
{
  /// <summary>
  /// Legge adesso la cartella e dice che licenza vale. Una licenza piena valida vince una prova
  /// valida; senza licenze valide si nomina prima una licenza scaduta di questa macchina, poi
  /// un'altra licenza letta, poi il motivo per cui nessuna vale.
  /// </summary>
  public StatoLicenzaZalvoro Guarda()
  {
    Impronta questa = _impronta();
    return ConLaFonte(Guarda(questa), questa);
  }

  /// <summary>Aggiunge allo stato la fonte del codice della macchina e la sua nota.</summary>
  private static StatoLicenzaZalvoro ConLaFonte(StatoLicenzaZalvoro s, Impronta questa) =>
    s with
    {
      FonteCodice = questa.FonteDetta,
      // Solo su Windows la nota aggiunge che la prova non segue il codice nuovo.
      NotaCodice = questa.Nota.Length == 0
        ? ""
        : questa.DaWindows
          ? questa.Nota + " La prova di Zalvoro invece non si sposta: con il codice nuovo lo stesso conto non ne riceve un'altra."
          : questa.Nota,
    };

  private StatoLicenzaZalvoro Guarda(Impronta questa)
  {
    string chiave = _chiave();
    DateTimeOffset adesso = _orologio.Now;

    StatoLicenzaZalvoro? prima = Prima(questa, chiave);
    if (prima is not null) return prima;

    string[] percorsi;
    try
    {
      // In ordine di nome, così la risposta non dipende dall'ordine in cui il disco elenca i file.
      percorsi = Directory.Exists(Cartella)
        ? Directory.GetFiles(Cartella, "*.licenza").OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToArray()
        : [];
    }
    catch (Exception e)
    {
      return Assente(questa, "cartella", MessaggiDelCancello.CartellaIllegibile(Cartella, e.GetBaseException().Message));
    }

    if (percorsi.Length == 0)
      return Assente(questa, "nessuna", MessaggiDelCancello.NessunaLicenza(Collegata, PortaleDaScrivere, questa.Codice, questa.FonteDetta));

    var piene = new List<StatoLicenzaZalvoro>();
    var prove = new List<StatoLicenzaZalvoro>();
    StatoLicenzaZalvoro? malconci = null;
    StatoLicenzaZalvoro? traContratte = null;
    string motivoDefinitivo = "";
    string casoDefinitivo = "";

    var letti = new List<(string Percorso, string Testo)>();
    foreach (string percorso in percorsi)
    {
      try { letti.Add((percorso, File.ReadAllText(percorso))); }
      catch (Exception e)
      {
        if (motivoDefinitivo.Length == 0)
          motivoDefinitivo = $"«{Path.GetFileName(percorso)}» c'è ma non si legge ({e.GetBaseException().Message})";
      }
    }

    // Le licenze con scadenza di questa macchina si raccolgono da tutti i file prima di giudicarne uno.
    var aScadenza = LicenzeAScadenza(letti.Select(l => l.Testo), questa, chiave);

    foreach ((string percorso, string testo) in letti)
    {
      (StatoLicenzaZalvoro? licenza, string errore, string caso) = Giudica(testo, percorso, questa, chiave, adesso, aScadenza);
      if (licenza is { Vale: true })
        (licenza.Corpo!.Prova ? prove : piene).Add(licenza);
      // Di quelle che non valgono si tiene la prima scaduta e la prima che almeno si è letta.
      else if (licenza is { Caso: "scaduta" })
        traContratte ??= licenza;
      else if (licenza is not null)
        malconci ??= licenza;
      else if (motivoDefinitivo.Length == 0)
      {
        motivoDefinitivo = errore;
        casoDefinitivo = caso;
      }
    }

    if (piene.Count > 0)
    {
      // Prima quelle entro la tolleranza senza portale, poi le piene, poi quella che scade più tardi
      // (senza scadenza prima di tutte), poi quella emessa per ultima.
      StatoLicenzaZalvoro scelta = piene
        .OrderBy(v => v.OltreLaTolleranzaOffline ? 1 : 0)
        .ThenBy(v => v.Esito.Stato == StatoDiritto.Valido ? 0 : 1)
        .ThenByDescending(v => v.Corpo!.ScadeIl ?? DateTimeOffset.MaxValue)
        .ThenByDescending(v => v.Corpo!.EmessaIl)
        .First();

      var dentroALimiteDelPortale = piene.Where(v => !v.OltreLaTolleranzaOffline).ToList();
      var moduli = (dentroALimiteDelPortale.Count > 0 ? dentroALimiteDelPortale : piene)
        .SelectMany(v => v.Corpo!.Moduli)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToList();

      StatoLicenzaZalvoro resa = scelta with
      {
        ModuliValidi = moduli,
        ModuliDaConfermare = !scelta.OltreLaTolleranzaOffline
                             && piene.Any(v => v.OltreLaTolleranzaOffline)
      };

      // Se la scelta non ha un'ora da chiedere al portale, la prende da un'altra piena che ce l'ha.
      if (resa.PagataDaChiedere is null)
      {
        StatoLicenzaZalvoro? pagata = piene
          .Where(v => v.PagataDaChiedere is not null)
          .OrderByDescending(v => v.OltreLaTolleranzaOffline)
          .FirstOrDefault();
        if (pagata is not null)
          resa = resa with { PagataDaChiedere = pagata.PagataDaChiedere, TestoPagata = pagata.TestoPagata };
      }
      return resa;
    }

    if (prove.Count > 0)
    {
      StatoLicenzaZalvoro scelta = prove
        .OrderByDescending(v => !v.OraDaVerificare)
        .ThenByDescending(v => v.Corpo!.ImprontaProgetto is not null)
        .ThenByDescending(v => v.Corpo!.EmessaIl)
        .First();

      // Una prova con l'ora del portale ancora da verificare cede alla licenza scaduta di questa
      // macchina, che si porta dietro la prova da verificare.
      if (scelta.OraDaVerificare && traContratte is not null)
        return traContratte with { ProvaDaVerificare = scelta.Corpo, TestoProva = scelta.TestoProva };

      return scelta;
    }

    if (traContratte is not null)
      return traContratte;
    if (malconci is not null)
      return malconci;

    return casoDefinitivo != "limite"
      ? Assente(questa, "non-valida", MessaggiDelCancello.NessunaValida(motivoDefinitivo, Collegata, PortaleDaScrivere, questa.Codice, questa.FonteDetta))
      : Assente(questa, "limite", motivoDefinitivo);
  }

  /// <summary>
  /// Le licenze con scadenza di questa macchina e di questo prodotto: i loro identificativi e la
  /// data più recente fra emissione e attivazione.
  /// </summary>
  private static LicenzeDellaMacchina LicenzeAScadenza(IEnumerable<string> testi, Impronta questa, string chiave)
  {
    var ids = new List<string>();
    DateTimeOffset? dalFile = null;

    foreach (string testo in testi)
    {
      CorpoLicenza? c = LicenzaFirmata.Leggi(testo, chiave).Corpo;
      if (c is null || c.Prova) continue;
      DateTimeOffset scade;
      if (c.ScadeIl is null || !string.Equals(c.Prodotto, Prodotto, StringComparison.OrdinalIgnoreCase)
          || !ImprontaMacchina.Stessa(c.Impronta, questa.Codice)) continue;

      if (!ids.Contains(c.LicenzaId, StringComparer.Ordinal)) ids.Add(c.LicenzaId);
      scade = c.AttivataIl > c.EmessaIl ? c.AttivataIl : c.EmessaIl;
      if (dalFile is null || scade > dalFile.Value) dalFile = scade;
    }

    return new LicenzeDellaMacchina(ids, dalFile);
  }

  /// <summary>I testi delle licenze in cartella, così come sono qui adesso.</summary>
  private IEnumerable<string> TestiDellaCartella()
  {
    string[] percorsi;
    try { percorsi = Directory.Exists(Cartella) ? Directory.GetFiles(Cartella, "*.licenza") : []; }
    catch (Exception e) when (e is IOException or UnauthorizedAccessException)
    {
      yield break;
    }
    foreach (string percorso in percorsi)
    {
      string? testo;
      try { testo = File.ReadAllText(percorso); }
      catch (Exception e) when (e is IOException or UnauthorizedAccessException)
      { continue; }
      yield return testo;
    }
  }

  /// <summary>
  /// Gli identificativi delle licenze con scadenza di questa macchina e l'ora più recente che i
  /// loro file dichiarano.
  /// </summary>
  private sealed record LicenzeDellaMacchina(IReadOnlyList<string> Ids, DateTimeOffset? OraDeiFile);

  /// <summary>
  /// L'ora con cui giudicare una licenza con scadenza: quella del portale se ce n'è una registrata
  /// per questa licenza o per un'altra con scadenza di questa macchina, altrimenti la più avanzata
  /// fra l'orologio del PC, le date dei file e le ore del portale salvate in cartella.
  /// </summary>
  private OraPagata OraDellaPagata(CorpoLicenza c, Impronta questa, string chiave,
    DateTimeOffset orologioDelPc, LicenzeDellaMacchina aScadenza)
  {
    IReadOnlyList<string> ids = aScadenza.Ids.Contains(c.LicenzaId, StringComparer.Ordinal)
      ? aScadenza.Ids
      : [.. aScadenza.Ids, c.LicenzaId];

    // Fra le ore del portale registrate vale quella verificata più di recente.
    (OraFirmata ora, TimeSpan senza)? ultima = null;
    foreach (string id in ids)
    {
      (OraFirmata ora, TimeSpan senza)? trovata = _ora.Ultima(id);
      if (trovata is null) continue;
      if (ultima is null || trovata.Value.senza < ultima.Value.senza) ultima = trovata;
    }
    if (ultima is not null)
      return new OraPagata(ultima.Value.ora.Ora + ultima.Value.senza, ultima.Value.ora.Ora,
        true, ultima.Value.senza, true, false);

    DateTimeOffset ultimaDalFile = c.AttivataIl > c.EmessaIl ? c.AttivataIl : c.EmessaIl;
    if (aScadenza.OraDeiFile is { } perLaDataDeiFile && perLaDataDeiFile > ultimaDalFile)
      ultimaDalFile = perLaDataDeiFile;
    bool da = false;
    foreach (string id in ids)
    {
      if (OraSalvata(id, questa, chiave) is { } salvata && salvata > ultimaDalFile)
      {
        ultimaDalFile = salvata;
        da = true;
      }
    }

    // Senza un'ora del portale registrata vale la data più avanzata che si conosce: l'orologio del PC
    // non la riporta indietro, e se ci sta dietro oltre il margine lo si segnala.
    bool dietro = orologioDelPc < ultimaDalFile - MargineOrologio;
    DateTimeOffset adesso = orologioDelPc > ultimaDalFile ? orologioDelPc : ultimaDalFile;
    DateTimeOffset dalMemoria = _ora.DallaPartenza(c.LicenzaId, adesso);
    if (dalMemoria > adesso) adesso = dalMemoria;
    return new OraPagata(adesso, ultimaDalFile, false, adesso - ultimaDalFile, da, dietro);
  }

  /// <summary>La prova già salvata in quel percorso con lo stesso identificativo, se vale ancora.</summary>
  private StatoLicenzaZalvoro? GiaLegata(string percorso, string licenzaId)
  {
    try
    {
      if (!File.Exists(percorso)) return null;
      StatoLicenzaZalvoro prova = Prova(File.ReadAllText(percorso));
      return prova is { Vale: true } && prova.Corpo is { Prova: true, ImprontaProgetto: not null } && prova.Corpo.LicenzaId == licenzaId
        ? prova : null;
    }
    catch (Exception e) when (e is IOException or UnauthorizedAccessException)
    {
      return null;
    }
  }
}
