/*
 * Holds the checks that block judging any licence and the builder of the "absent" state. Prova and
 * Guarda both call Prima first and return any non-null result as it is, so no licence file is read
 * or verified. Assente leaves every field empty, null or false except the machine code, the
 * folder, the case and the reason.
 */
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Local;

public sealed partial class LicenzaDiPostazione
{
  /// <summary>
  /// Quello che impedisce di verificare qualunque licenza: un'impronta che non si legge o una
  /// chiave pubblica mancante. Altrimenti <c>null</c>.
  /// </summary>
  private StatoLicenzaZalvoro? Prima(Impronta questa, string chiave)
  {
    // An unreadable fingerprint is checked before the key, and its message depends on whether the
    // read failed or both identifiers are missing.
    if (questa.Ignota)
      return Assente(questa, "impronta", questa.LetturaFallita
        ? "Non sono riuscito a leggere il numero di serie della scheda madre di questo PC: la lettura non è riuscita, e questo non vuol dire che il seriale manchi. Finché non si legge qui non si può verificare nessuna licenza, neanche la prova, e l'agente non lavora. Progetti, conversazioni e fonti restano qui e si leggono. Riprova fra un minuto o riavvia Zalvoro; se si ripete, scrivici."
        : "Non riesco a leggere né il numero di serie della scheda madre di questo PC né l'identificativo di installazione di Windows, quindi qui non si può verificare nessuna licenza, neanche la prova, e l'agente non lavora. Progetti, conversazioni e fonti restano qui e si leggono. Scrivici: su questo PC la licenza va legata in un altro modo, e oggi quel modo non c'è.");
    // With an empty key no signature can be checked, so every licence, trial included, would fail.
    if (chiave.Length == 0)
      return Assente(questa, "chiave", "Questa copia di Zalvoro è stata costruita senza la chiave con cui si verificano le licenze, quindi qui nessuna licenza vale e l'agente non lavora. Progetti, conversazioni e fonti restano qui e si leggono.");
    // A null result tells the caller to go on reading and judging the licences.
    return null;
  }

  /// <summary>
  /// This is recomputed from Portale on every read and only used inside the user messages.
  /// </summary>
  private string PortaleDaScrivere => IndirizzoDelPortale.PerLaProva(Portale);

  /// <summary>Lo stato di una postazione senza licenza valida, con il caso e il motivo.</summary>
  private StatoLicenzaZalvoro Assente(Impronta questa, string caso, string motivo) =>
    new(new EsitoDiritto(Diritto.LicenzaZalvoro, StatoDiritto.Assente, motivo, ""), null, questa.Codice, Cartella, "", null, caso,
      false, "", null, null, null, "", false, null, false, "", "", null, false, false, false);
}
