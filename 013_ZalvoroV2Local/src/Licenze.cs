/*
 * Declares the licence purchase request, with an optional seat count, and the cancellation
 * request, and holds two command-line switch names with a helper that returns the value following
 * a switch.
 */
namespace Zalvoro.V2.Local;

/// <summary>
///  La richiesta di acquisto di una licenza: il codice, e le
///  postazioni se indicate.
/// </summary>
/// <param name="Codice">Il codice della licenza richiesta.</param>
/// <param name="Postazioni">Quante postazioni, o <c>null</c>.</param>
public sealed record RichiestaAcquisto(
    string Codice,
    int? Postazioni);

/// <summary>
///  La richiesta di disdetta dell'abbonamento.
/// </summary>
/// <param name="Disdici">Se disdire, o <c>null</c> se non indicato.</param>
public sealed record RichiestaDisdetta(bool? Disdici);

public static class AggiornamentoDaRigaDiComando
{
    public const string ComandoFirma = "--firma-aggiornamento";
    public const string ComandoVerifica = "--verifica-aggiornamento";

    /// <summary>
    ///  Il valore successivo a <paramref name="nome"/> sulla riga di
    ///  comando, o nulla se manca o è l'ultimo.
    /// </summary>
    private static string? Opzione(string[] args, string nome)
    {
        // Only the first match counts: for ["--firma-aggiornamento", "x"] i is 0 and "x" is
        // returned, while an absent switch or one in last place gives null.
        int i = Array.IndexOf(args, nome);
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
    }

}
