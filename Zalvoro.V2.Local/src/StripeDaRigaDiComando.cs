/*
 * Command-line handling for the Stripe subcommands: Esegui reads the subcommand and its flags,
 * prints help or the price list without touching the network, then reads the key, mode and API
 * address from the environment before dispatching. Sincronizza and Webhook share one
 * CatalogoStripe built over a StripeApi, while Riconcilia opens the portal database and replays
 * events through PagamentiStripe. Each path returns a numeric exit code, and the async Stripe
 * calls are awaited synchronously.
 */
using System.Globalization;
using System.Net.Http;
using Zalvoro.V2.Commerce;
using Zalvoro.V2.Engine;

namespace Zalvoro.V2.Local;

/// <summary>
/// I comandi per Stripe da riga di comando: mostrano il listino, sincronizzano il
/// catalogo, registrano il webhook e riconciliano i pagamenti con l'archivio.
/// Si usano sul server, non dal browser.
/// </summary>
public static class StripeDaRigaDiComando
{
    /// <summary>Il comando: «--stripe listino», «--stripe sincronizza», «--stripe webhook»,
    /// «--stripe riconcilia», «--stripe aiuto».</summary>
    public const string Comando = "--stripe";

    /// <summary>Dove finisce il segreto del webhook se non si indica altrimenti.</summary>
    public const string FileSegretoPredefinito = "stripe-webhook.env";

    /// <summary>
    /// Esegue «--stripe &lt;comando&gt;». La chiave si legge da <c>STRIPE_API_KEY</c> (o
    /// <c>Zalvoro__Stripe__Chiave</c>), la modalità da <c>Zalvoro__Stripe__Modalita</c>, l'indirizzo
    /// dell'API da <c>Zalvoro__Stripe__Indirizzo</c> (predefinito quello di Stripe).
    /// Uscita: 0 fatto, 1 errori, 2 uso sbagliato, 3 niente archivio, 4 chiave assente o rifiutata, 5 da root.
    /// </summary>
    public static int Esegui(string[] args, TextWriter uscita, TextWriter errori,
                             Func<HttpClient>? http = null, IClock? orologio = null, Listino? listino = null)
    {
        // Parsing starts after the command token; the subcommand token itself is dropped by
        // Argomenti because no flag is waiting for a value.
        var a = Argomenti(args.Skip(1));
        // The subcommand is taken only when the second token is not a flag, so "--stripe --url x"
        // falls into help and exits with 2.
        var sotto = args.Length > 1 && !args[1].StartsWith("--", StringComparison.Ordinal) ? args[1] : "";
        if (sotto is "" or "aiuto")
        {
            errori.WriteLine($"Zalvoro.V2.Local {Comando} <comando>");
            errori.WriteLine();
            errori.WriteLine("  listino                                  il listino di vendita, come lo vede il portale");
            errori.WriteLine("  sincronizza                              crea o aggiorna su Stripe prodotti, prezzi e coupon del listino");
            errori.WriteLine($"  webhook --url <indirizzo> [--segreto-in <file>]   registra il webhook; il segreto va in {FileSegretoPredefinito}");
            errori.WriteLine("  riconcilia --dati <cartella> [--anche-da-root]    rilegge gli eventi di Stripe nell'archivio del portale");
            errori.WriteLine();
            errori.WriteLine("La chiave: STRIPE_API_KEY (o Zalvoro__Stripe__Chiave); Zalvoro__Stripe__Modalita=live per la produzione.");
            // Help goes to the error stream, and only an explicit "aiuto" exits with 0.
            return sotto == "aiuto" ? 0 : 2;
        }
        var l = listino ?? Listino.Predefinito;
        // Showing the price list needs neither a key nor the network, so it is handled before the
        // key checks.
        if (sotto == "listino") return Mostra(l, uscita);
        if (sotto is not ("sincronizza" or "webhook" or "riconcilia")) return Sconosciuto(sotto, errori);

        // STRIPE_API_KEY wins over the other variable; if neither is set the empty string goes to
        // ChiaveRifiutata, and any non-null result from it is printed and ends the run with 4.
        var chiave = Environment.GetEnvironmentVariable("STRIPE_API_KEY")
                     ?? Environment.GetEnvironmentVariable("Zalvoro__Stripe__Chiave") ?? "";
        var produzione = StripeApi.ModalitaLive(Environment.GetEnvironmentVariable("Zalvoro__Stripe__Modalita"));
        if (StripeApi.ChiaveRifiutata(chiave, produzione) is { } rifiuto)
        {
            errori.WriteLine(rifiuto);
            return 4;
        }
        // A factory rather than a client is kept, so Riconcilia can hand it on; the default client
        // waits up to 60 seconds.
        var cliente = http ?? (() => new HttpClient { Timeout = TimeSpan.FromSeconds(60) });
        // An empty variable counts as unset and falls back to the default address.
        var indirizzo = Environment.GetEnvironmentVariable("Zalvoro__Stripe__Indirizzo") is { Length: > 0 } base_
            ? base_ : StripeApi.BaseUrlPredefinito;
        if (sotto == "riconcilia")
            return Riconcilia(a, chiave, cliente, orologio, uscita, errori, produzione, indirizzo);

        // The catalog is built only for sincronizza and webhook.
        var catalogo = new CatalogoStripe(new StripeApi(cliente(), chiave, indirizzo, produzione), l);
        try
        {
            // Only HttpRequestException and StripeException become exit 1 here; other exceptions
            // propagate, and Webhook handles ArgumentException itself.
            return sotto == "sincronizza" ? Sincronizza(catalogo, uscita) : Webhook(catalogo, a, uscita, errori);
        }
        catch (Exception e) when (e is HttpRequestException or StripeException)
        {
            errori.WriteLine("Stripe non ha risposto come serve: " + e.Message);
            return 1;
        }
    }

    private static int Mostra(Listino l, TextWriter uscita)
    {
        // The Italian culture gives a comma separator: 4900 cents become 49,00.
        var it = CultureInfo.GetCultureInfo("it-IT");

        uscita.WriteLine("Listino " + l.Versione + " — importi IVA esclusa");
        if (l.FineLancio is { } fine)
            uscita.WriteLine($"Lancio fino al {Vendite.Giorno(fine)} (ora italiana) per Quaravia; blocco di {l.BloccoMesi} mesi solo per i piani Zalvoro storici. Il nuovo mensile applica la promozione a una sola prima fattura.");
        foreach (var v in l.Voci)
        {
            var prezzo = ((decimal)v.Centesimi / 100m).ToString("0.00", it) + " € " + v.Ricorrenza
                       + (v.Abbonamento ? " per postazione, rinnovo automatico" : "");
            // The first matching case wins: a first-month promotion, then a monthly interval, then
            // any subscription; otherwise the launch price's key is shown.
            var lancio = v.Lancio is { } k
                ? "  ·  lancio " + ((decimal)k.Centesimi / 100m).ToString("0.00", it) + " € " + (v.PromoPrimoMese
                    ? "(solo primo mese, coupon once; poi prezzo pieno)"
                    : v.Intervallo == "mese"
                        ? "(coupon per i mesi del blocco)"
                        : v.Abbonamento
                            ? "(coupon sulla prima fattura)"
                            : "(prezzo " + k.Chiave + ")")
                : "";
            // Subscriptions show the seat ceiling, other items the fixed count, singular
            // "postazione" for 1 and "postazioni" otherwise.
            var misura = v.Abbonamento
                ? $"  ·  fino a {v.PostazioniMassime} per volta"
                : $"  ·  {v.Postazioni} postazion{(v.Postazioni == 1 ? "e" : "i")}";
            var moduli = v.Moduli.Count > 0 ? "  ·  moduli " + string.Join(", ", v.Moduli) : "";
            // A historical item is labelled as such whatever Vendibile says.
            var portata = !v.NuoviAcquisti ? "  ·  STORICO, solo rinnovi esistenti"
                : v.Vendibile ? "" : "  ·  NON in vendita dal portale";
            // The code is left-aligned in 24 characters so the columns line up.
            uscita.WriteLine($"  {v.Codice,-24} [{v.Chiave}] {prezzo}{lancio}{misura}{moduli}{portata}");
        }
        return 0;
    }

    private static int Sincronizza(CatalogoStripe catalogo, TextWriter uscita)
    {
        var esito = catalogo.SincronizzaAsync().GetAwaiter().GetResult();
        foreach (var r in esito.Righe) uscita.WriteLine("  " + r);
        uscita.WriteLine($"Fatto: {esito.Creati} creati, {esito.Aggiornati} aggiornati, {esito.Invariati} invariati.");
        return 0;
    }

    private static int Webhook(CatalogoStripe catalogo, Dictionary<string, string> a,
                               TextWriter uscita, TextWriter errori)
    {
        // A missing --url reaches WebhookAsync as the empty string; any ArgumentException it
        // throws is reported as misuse with exit 2.
        var url = a.GetValueOrDefault("url") ?? "";
        var fileSegreto = a.GetValueOrDefault("segreto-in") is { Length: > 0 } s ? s : FileSegretoPredefinito;
        // The check comes before any Stripe call, so nothing is registered when the file already
        // exists.
        if (File.Exists(fileSegreto))
        {
            errori.WriteLine($"«{fileSegreto}» esiste già. Non lo sovrascrivo: dentro potrebbe esserci il segreto in uso.");
            return 2;
        }
        (bool creato, string id, string? segreto, string passi) r;
        try { r = catalogo.WebhookAsync(url).GetAwaiter().GetResult(); }
        catch (ArgumentException e) { errori.WriteLine(e.Message); return 2; }
        uscita.WriteLine(r.passi);
        if (!r.creato) return 0;   // già registrato: il segreto non si scrive di nuovo
        // Created but with no secret returned: nothing is written and the exit code is 5.
        if (r.segreto is not { Length: > 0 } corpo) return 5;
        // CreateNew makes the open fail if the file appeared after the earlier check; on Unix the
        // file is created readable and writable by the owner only.
        var opzioni = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
        if (!OperatingSystem.IsWindows()) opzioni.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        using (var f = new StreamWriter(new FileStream(fileSegreto, opzioni)))
            f.Write("STRIPE_WEBHOOK_SECRET=" + corpo + "\n");
        uscita.WriteLine("Segreto del webhook scritto in: " + Path.GetFullPath(fileSegreto) + " (leggibile solo da chi l'ha creato)");
        uscita.WriteLine();
        uscita.WriteLine("Adesso, in quest'ordine:");
        uscita.WriteLine($"  1. accodalo all'ambiente del servizio:  cat {fileSegreto} >> /etc/zalvoro-v2.env");
        uscita.WriteLine( "  2. riavvia il servizio del portale:     systemctl restart zalvoro-v2");
        uscita.WriteLine($"  3. CANCELLA il file:                     shred -u {fileSegreto}");
        return 0;
    }

    /// <summary>«I pagamenti non vengono contabilizzati»: non è un guasto ma una coda,
    /// e la coda si rifà da qui, rileggendo gli eventi di Stripe nell'archivio del portale.</summary>
    private static int Riconcilia(Dictionary<string, string> a, string chiave, Func<HttpClient> http,
                                  IClock? orologio, TextWriter uscita, TextWriter errori, bool produzione, string indirizzo)
    {
        var dati = a.GetValueOrDefault("dati") ?? "";
        // The database file name is fixed; only its folder comes from --dati.
        var archivio = Path.Combine(dati, "zalvoro-v2.db");
        if (dati.Length == 0 || !File.Exists(archivio))
        {
            errori.WriteLine($"Nessun archivio in «{archivio}». Indica la cartella dei dati del portale con --dati.");
            return 3;
        }
        // The guard applies only on Linux and is lifted by passing --anche-da-root, whose value is
        // ignored.
        if (OperatingSystem.IsLinux() && Environment.UserName == "root" && !a.ContainsKey("anche-da-root"))
        {
            errori.WriteLine("Non da root: il database è di www-data, e i file del WAL creati da root fermerebbero il servizio.");
            return 5;
        }
        // One clock instance is shared by Commercio and PagamentiStripe.
        var clock = orologio ?? new SystemClock();
        // The store is disposed when the method returns.
        using var store = new ZalvoroStore(archivio);
        var pagamenti = new PagamentiStripe(new Commercio(store, clock), clock, chiave, null, produzione, indirizzo);
        pagamenti.PerLeProve(http);
        var esito = pagamenti.RiconciliaAsync(CancellationToken.None).GetAwaiter().GetResult();
        // The start instant is converted to UTC and formatted with the invariant culture, so the
        // output does not depend on the server locale.
        uscita.WriteLine($"Eventi letti dal {esito.Dal.ToUniversalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)} UTC: {esito.Letti}; "
                       + $"nuovi {esito.Nuovi}, di Zalvoro {esito.Nostri}, errori {esito.Errori.Count}.");
        foreach (var riga in esito.Esiti) uscita.WriteLine("  " + riga);
        foreach (var riga in esito.Errori) errori.WriteLine("  " + riga);
        // Any error line turns the exit code to 1, even when other events were processed.
        return esito.Errori.Count != 0 ? 1 : 0;
    }

    private static int Sconosciuto(string sotto, TextWriter errori)
    {
        errori.WriteLine($"Comando «{sotto}» sconosciuto. Prova: {Comando} aiuto");
        return 2;
    }

    /// <summary>--chiave=valore oppure --chiave valore.</summary>
    private static Dictionary<string, string> Argomenti(IEnumerable<string> args)
    {
        // Flag names match regardless of case; a repeated flag keeps its last value.
        var a = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string? in_attesa = null;
        foreach (var tok in args)
        {
            // A flag without a following value stays as the empty string; a plain token fills only
            // the flag just before it, so in "--dati /srv x" dati is /srv and x is dropped.
            if (tok.StartsWith("--", StringComparison.Ordinal))
            {
                in_attesa = tok[2..];
                a[in_attesa] = "";
            }
            else if (in_attesa is not null) { a[in_attesa] = tok; in_attesa = null; }
        }
        return a;
    }
}
