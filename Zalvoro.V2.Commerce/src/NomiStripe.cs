namespace Zalvoro.V2.Commerce;

/// <summary>
/// Le convenzioni di nome di Stripe per le vendite. Fonte unica dei nomi usati
/// verso Stripe.
/// </summary>
public static class NomiStripe
{
  /// <summary>Marchio dell'applicazione nei nomi.</summary>
  public const string App = "zalvoro-v2";

  /// <summary>
  /// L'aliquota "Italia standard".
  /// </summary>
  public const string AliquotaItalia = "IVA 22%";

  /// <summary>
  /// Il prodotto di Stripe di una voce del catalogo.
  /// </summary>
  public static string Prodotto(VoceListino v) => $"{App}-{v.Codice}";

  /// <summary>
  /// La chiave del prezzo in Stripe: quella salvata sulla voce.
  /// </summary>
  public static string ChiavePrezzo(VoceListino v) => v.Chiave;

  /// <summary>
  /// La chiave del prezzo di lancio. Una voce senza lancio definito restituisce
  /// vuoto ("", mai null).
  /// </summary>
  public static string ChiavePrezzoLancio(VoceListino v) => v.Lancio?.Chiave ?? "";

  /// <summary>
  /// Il nome del coupon di lancio, per voce, importi, durata e numero di postazioni.
  /// </summary>
  public static string CouponLancio(VoceListino v, int postazioni, int mesi) =>
    $"{App}-lancio-{v.Codice}-{v.Centesimi}-{v.Lancio!.Centesimi}-{DurataCoupon(v, mesi)}-x{postazioni}";

  /// <summary>
  /// La durata del coupon: per le voci mensili senza promozione sul primo mese
  /// vale per il numero di mesi indicato, altrimenti una sola volta.
  /// </summary>
  public static string DurataCoupon(VoceListino v, int mesi) =>
    v.Intervallo == "mese" && !v.PromoPrimoMese ? $"m{mesi}" : "once";
}
