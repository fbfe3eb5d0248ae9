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
    ///  «--firma-aggiornamento &lt;manifesto&gt; [--chiave &lt;file PEM&gt;]» firma il manifesto con la
    ///  chiave privata del file indicato (o di quello in <see cref="FirmaAggiornamento.VariabileChiave"/>);
    ///  «--verifica-aggiornamento &lt;manifesto&gt; [--pubblica &lt;file PEM&gt;]» lo verifica come fa il programma.
    ///  Uscita: 0 fatto, 1 rifiutato, 2 argomenti mancanti.
    /// </summary>
    public static int Esegui(string[] args, TextWriter uscita, TextWriter errori)
    {
        var manifesto = args.Length > 1 && !args[1].StartsWith("--", StringComparison.Ordinal) ? args[1] : null;
        if (manifesto is null)
        {
            errori.WriteLine($"Zalvoro.V2.Local {ComandoFirma} <manifesto.json> [--chiave <file PEM privato>]");
            errori.WriteLine($"Zalvoro.V2.Local {ComandoVerifica} <manifesto.json> [--pubblica <file PEM pubblico>]");
            errori.WriteLine($"Senza --chiave la chiave privata si legge dal file indicato in {FirmaAggiornamento.VariabileChiave}.");
            return 2;
        }
        var pubblica = Opzione(args, "--pubblica") is { } filePubblica ? File.ReadAllText(filePubblica) : null;
        EsitoFirmaAggiornamento esito;
        if (args[0] == ComandoFirma)
        {
            var fileChiave = Opzione(args, "--chiave") ?? Environment.GetEnvironmentVariable(FirmaAggiornamento.VariabileChiave);
            if (string.IsNullOrWhiteSpace(fileChiave) || !File.Exists(fileChiave))
            {
                errori.WriteLine($"Manca la chiave privata: indica --chiave <file> oppure {FirmaAggiornamento.VariabileChiave}.");
                return 2;
            }
            esito = FirmaAggiornamento.FirmaFile(manifesto, File.ReadAllText(fileChiave), pubblica);
        }
        else
            esito = FirmaAggiornamento.VerificaFile(manifesto, pubblica);
        (esito.Ok ? uscita : errori).WriteLine(esito.Motivo);
        return esito.Ok ? 0 : 1;
    }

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
