using Zalvoro.V2.Core;

namespace Zalvoro.V2.Local;

public sealed partial class LicenzaDiPostazione
{
  /// <summary>
  /// Giudica una licenza su questa macchina, senza salvarla e senza toccare la cartella.
  /// </summary>
  public StatoLicenzaZalvoro Prova(string testo)
  {
    Impronta questa = _impronta();
    string chiave = _chiave();
    StatoLicenzaZalvoro? prima = Prima(questa, chiave);
    if (prima is not null) return ConLaFonte(prima, questa);

    LicenzeDellaMacchina aScadenza = LicenzeAScadenza(TestiDellaCartella().Append(testo), questa, chiave);
    (StatoLicenzaZalvoro? licenza, string errore, string caso) = Giudica(testo, "", questa, chiave, _orologio.Now, aScadenza);
    return ConLaFonte(licenza ?? Assente(questa, caso, errore), questa);
  }

  /// <summary>
  /// Salva una licenza in cartella. Non cancella le altre: restano, e si ricontano insieme.
  ///
  /// Convalida su questa macchina <em>prima</em> di salvare, e non salva niente se non vale: una
  /// licenza di un'altra macchina, scaduta o contraffatta non entra in cartella.
  ///
  /// Restituisce il giudizio sulla licenza caricata e lo stato della postazione dopo il caricamento.
  /// </summary>
  public (StatoLicenzaZalvoro Caricata, StatoLicenzaZalvoro Attuale) Carica(string testo)
  {
    testo = (testo ?? "").Trim();
    if (testo.Length is > MassimoByte or 0)
    {
      Impronta quellaInArrivo = _impronta();
      return (ConLaFonte(Assente(quellaInArrivo, "non-valida",
        "Il file di licenza è vuoto o troppo grande per esserlo."), quellaInArrivo), Guarda());
    }

    StatoLicenzaZalvoro giudicata = Prova(testo);
    if (!giudicata.Vale) return (giudicata, Guarda());

    CorpoLicenza corpo = giudicata.Corpo!;
    string nome = $"zalvoro-{Pezzo(corpo.LicenzaId)}-{Pezzo(corpo.AttivazioneId)}.licenza".ToLowerInvariant();
    string percorso = Path.Combine(Cartella, nome);
    Directory.CreateDirectory(Cartella);

    // Una prova già salvata in quel percorso con lo stesso identificativo non si riscrive.
    if (corpo.Prova && corpo.ImprontaProgetto is null)
    {
      StatoLicenzaZalvoro? gia = GiaLegata(percorso, corpo.LicenzaId);
      if (gia is not null) return (gia with { File = percorso }, Guarda());
    }

    File.WriteAllText(percorso, testo);
    return (giudicata with { File = percorso }, Guarda());
  }
}
