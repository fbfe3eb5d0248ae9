using Zalvoro.V2.Core;
using Zalvoro.V2.Engine;

namespace Zalvoro.V2.Local;

public sealed partial class LicenzaDiPostazione
{
  /// <summary>
  /// Giudica un documento: verificato, per questo prodotto, e con l'impronta di questa macchina.
  /// Quando non ne esce uno stato, restituisce l'errore e il caso: <c>limite</c> per una licenza
  /// con un limite di progetti che qui non si applica, altrimenti <c>non-valida</c>.
  /// </summary>
  private (StatoLicenzaZalvoro? Licenza, string Errore, string Caso) Giudica(string testo, string file,
    Impronta questa, string chiave, DateTimeOffset adesso, LicenzeDellaMacchina aScadenza)
  {
    EsitoLicenzaFirmata vale = LicenzaFirmata.Leggi(testo, chiave);
    CorpoLicenza? c = vale.Corpo;
    if (c is null) return (null, vale.Motivo, "non-valida");

    string nome = file.Length > 0 ? Path.GetFileName(file) : "questa licenza";
    if (c.Prova) return GiudicaLaProva(testo, file, nome, c, questa);

    // Una licenza che non è una prova non porta limite di progetti né impronta di progetto.
    if (c.LimiteProgetti != 0 || c.ImprontaProgetto is not null)
      return (null, MessaggiDelCancello.LimiteNonApplicabile(nome), "limite");

    // Per una licenza con scadenza l'ora di riferimento è la più avanzata che si conosce, non
    // l'orologio del PC.
    OraPagata? ora = c.ScadeIl is null ? null : OraDellaPagata(c, questa, chiave, adesso, aScadenza);
    DateTimeOffset adessoLicenza = ora?.Adesso ?? adesso;
    bool horoLoginParaAviso = ora is not null
        && (ora.SenzaPortale > OraDelPortale.TolleranzaOffline || ora.OrologioIndietro);

    EsitoLicenzaFirmata esito = LicenzaFirmata.Verifica(testo, chiave, Prodotto, questa.Codice, adessoLicenza);
    if (esito.Valida)
    {
      CorpoLicenza corpo = esito.Corpo!;
      string moduli = corpo.Moduli.Count == 0 ? "" : " Moduli: " + string.Join(", ", corpo.Moduli) + ".";
      string testoLicenza = "Licenza Zalvoro firmata, intestata a " + corpo.Intestatario + (corpo.ScadeIl is { } s ? $", valida fino al {s:d}." : ", senza scadenza.") + moduli;

      // Una licenza valida che porta un motivo, per esempio nei giorni di tolleranza, non è piena.
      StatoDiritto stato = esito.Motivo.Length > 0 ? StatoDiritto.InTolleranza : StatoDiritto.Valido;
      string motivo = horoLoginParaAviso
          ? string.Join(". ", new[] { esito.Motivo.TrimEnd('.'), MessaggiDelCancello.OraDellaLicenzaVecchia(ora!.Ultima, ora.OrologioIndietro) }
            .Where(x => x.Length > 0))
        : esito.Motivo;

      EsitoDiritto diritto = new(Diritto.LicenzaZalvoro, stato, motivo, testoLicenza);
      StatoLicenzaZalvoro licenza = new(diritto, corpo, questa.Codice, Cartella, file, null, "", false, "", null, null,
        ora is null ? null : corpo, ora is null ? "" : testo.Trim(), horoLoginParaAviso, ora?.Ultima,
        ora?.DalPortale ?? false, "", "", ora?.SenzaPortale, ora?.DaRisposta ?? false, ora?.OrologioIndietro ?? false, false);
      return (licenza, "", "");
    }

    CorpoLicenza? malconcia = esito.Corpo;
    if (malconcia is { ScadeIl: { } data } && string.Equals(malconcia.Prodotto, Prodotto, StringComparison.OrdinalIgnoreCase)
                                           && ImprontaMacchina.Stessa(malconcia.Impronta, questa.Codice) && adessoLicenza > data.AddDays(Math.Max(0, malconcia.TolleranzaGiorni)))
    {
      EsitoDiritto diritto = new(Diritto.LicenzaZalvoro, StatoDiritto.Scaduto,
        esito.Motivo + ". Rinnovala dal portale e carica il file nuovo: fino ad allora il lavoro è fermo.",
        "Intestata a " + malconcia.Intestatario + ".");
      StatoLicenzaZalvoro licenza = new(diritto, null, questa.Codice, Cartella, file, null, "scaduta", false, "", data, null, malconcia, testo.Trim(), false,
        ora?.Ultima, ora?.DalPortale ?? false, "", "", null, ora?.DaRisposta ?? false, ora?.OrologioIndietro ?? false, false);
      return (licenza, "", "");
    }

    return (null, esito.Motivo, "non-valida");
  }

  /// <summary>
  /// Giudica una prova: vale per un progetto, per questo prodotto e solo sulla macchina su cui è
  /// stata attivata. Se il portale l'ha revocata o annullata, o la sua ora ha passato la fine, il
  /// lavoro si ferma; se l'ora del portale non c'è ancora, la prova vale ma resta da verificare.
  /// </summary>
  private (StatoLicenzaZalvoro? Licenza, string Errore, string Caso) GiudicaLaProva(string testo, string file,
    string nome, CorpoLicenza c, Impronta questa)
  {
    // Una prova vale per un progetto e ha sempre una data di fine.
    if (c.LimiteProgetti != 1 || c.ScadeIl is null)
      return (null, MessaggiDelCancello.LimiteNonApplicabile(nome), "limite");

    if (!string.Equals(c.Prodotto, Prodotto, StringComparison.OrdinalIgnoreCase))
      return (null, $"questa licenza è per «{c.Prodotto}», non per «{Prodotto}»", "non-valida");
    if (!ImprontaMacchina.Stessa(c.Impronta, questa.Codice))
      return (null, "è una prova attivata su un'altra macchina, e la prova non si sposta", "non-valida");
    DateTimeOffset scade = c.ScadeIl.Value;

    (DateTimeOffset, OraFirmata)? ora = _ora.Di(c.LicenzaId);

    if (ora is { Item2: { Stato: var stato } } && stato != "attiva")
    {
      bool annullata = stato == "annullata";
      EsitoDiritto diritto = new(Diritto.LicenzaZalvoro, StatoDiritto.Scaduto,
        MessaggiDelCancello.ProvaRevocata(annullata, ora.Value.Item2.StatoIl),
        "Prova di Zalvoro, intestata a " + c.Intestatario + ".");
      return (new StatoLicenzaZalvoro(diritto, null, questa.Codice, Cartella, file, null, annullata ? "prova-annullata" : "prova-revocata",
        false, "", scade, null, null, "", false, null, false, "", "", null, false, false, false), "", "");
    }

    if (ora is { Item1: var oraVista } && oraVista > scade)
    {
      EsitoDiritto diritto = new(Diritto.LicenzaZalvoro, StatoDiritto.Scaduto,
        MessaggiDelCancello.ProvaFinita(scade, PortaleDaScrivere),
        "Prova di Zalvoro, intestata a " + c.Intestatario + ".");
      return (new StatoLicenzaZalvoro(diritto, null, questa.Codice, Cartella, file, null, "prova-finita",
        false, "", scade, null, null, "", false, null, false, "", "", null, false, false, false), "", "");
    }

    string moduli = c.Moduli.Count == 0 ? "" : " Moduli: " + string.Join(", ", c.Moduli) + ".";
    string testoLicenza = $"Prova di Zalvoro, intestata a {c.Intestatario}, fino al {MessaggiDelCancello.Fine(scade)}: "
                          + "un progetto." + moduli + (ora is null ? " Ora del portale da verificare." : "");
    EsitoDiritto d = new(Diritto.LicenzaZalvoro, StatoDiritto.Valido, "", testoLicenza);
    return (new StatoLicenzaZalvoro(d, c, questa.Codice, Cartella, file, null, "", ora is null, testo.Trim(), scade, null, null, "", false, null, false, "", "", null, false, false, false), "", "");
  }

  private static string Pezzo(string s)
  {
    string p = new((s ?? "").Where(char.IsLetterOrDigit).ToArray());
    return p.Length == 0 ? "x" : p[..Math.Min(8, p.Length)];
  }
}
