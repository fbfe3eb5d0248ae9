using System.Text.Json;
using Zalvoro.V2.Core;
using Zalvoro.V2.Engine;

namespace Zalvoro.V2.Local;

/// <summary>
/// La licenza di questa postazione: tiene le licenze nella cartella di Zalvoro.
///
/// Ogni file in quella cartella si verifica e vince il migliore: una licenza piena vince una prova.
/// La verifica resta una e quella del dominio, <c>LicenzaFirmata.Verifica</c>.
///
/// L'impronta della macchina viene letta ad ogni richiesta. Se non riesce a leggerla, qui non si
/// verifica nessuna licenza.
///
/// La cartella si rilegge ad ogni richiesta: aggiungere un file basta a farlo contare, toglierlo fa
/// contare gli altri. Un file guasto non fa sparire gli altri, e lo dice.
/// </summary>
public sealed partial class LicenzaDiPostazione
{
  /// <summary>
  /// Quanto l'orologio del computer può stare indietro rispetto all'ultima ora conosciuta di una
  /// licenza prima che Zalvoro lo consideri rimesso indietro.
  /// </summary>
  public static readonly TimeSpan MargineOrologio = TimeSpan.FromMinutes(5);

  /// <summary>Il prodotto che le licenze verificate da Zalvoro devono nominare.</summary>
  public const string Prodotto = "Zalvoro";

  public const int MassimoByte = 16 * 1024;

  private readonly IClock _orologio;
  private Func<string> _chiave;
  private Func<Impronta> _impronta;
  private readonly OraDelPortale _ora;

  public LicenzaDiPostazione(string cartella, IClock orologio, Func<string>? chiavePubblica = null,
    Func<Impronta>? impronta = null, OraDelPortale? ora = null, string? portale = null)
  {
    Cartella = cartella;
    _orologio = orologio;
    _chiave = chiavePubblica ?? (() => "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEjAMCoy1lcini7I9mfi8FAH6wHxel\nufQrbJc97ehXnnZohbORKGrMxG3FdQ61/pt2G3/+eWbOlfapp2aqfsDVBg==\n-----END PUBLIC KEY-----");
    _impronta = impronta ?? SerialeDellaMacchina.Questa;
    _ora = ora ?? new OraDelPortale();
    Portale = (portale ?? "").Trim();
  }

  public string Cartella { get; }

  public OraDelPortale Ora => _ora;

  public string Portale { get; }

  public bool Collegata => Portale.Length > 0;

  /// <summary>Per i test: fissa la chiave pubblica e l'impronta della macchina.</summary>
  internal void PerLeProve(string chiavePubblica, Impronta impronta)
  {
    _chiave = () => chiavePubblica;
    _impronta = () => impronta;
  }
}
