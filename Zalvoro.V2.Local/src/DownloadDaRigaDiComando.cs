/*
 * Runs the --download command line: the subcommand comes from the second argument, its operand
 * from the third, and the remaining --name value pairs are parsed as options. It then resolves the
 * data folder, refuses to run as root on Linux, opens the store and gives the download catalogue
 * of a Commercio built on it to the list, add or remove step. Exit codes are 0 for success or
 * help, 2 for usage or catalogue errors, 3 for a missing database and 5 for root. Messages go to
 * the error writer; the listing and a new entry's id go to the output writer.
 */
using Microsoft.Data.Sqlite;
using Zalvoro.V2.Commerce;
using Zalvoro.V2.Engine;

namespace Zalvoro.V2.Local;

/// <summary>
/// <c>--download</c>: la gestione, dalla riga di comando del server, del catalogo dei file scaricabili dal portale.
/// <para>
/// Elenca le voci, anche quelle tolte, e i file orfani della cartella; aggiunge un file copiandolo nella cartella «download»
/// dei dati; toglie una voce, e la riga resta per il registro. Non parte da root: database e cartella sono di www-data.
/// </para>
/// </summary>
public static class DownloadDaRigaDiComando
{
    public const string Comando = "--download";

    public static int Esegui(string[] args, TextWriter uscita, TextWriter errori, IClock? orologio = null, bool? daRoot = null)
    {
        // Skipping args[0] leaves the subcommand and operand in the sequence, but Argomenti
        // ignores them because no flag precedes them.
        Dictionary<string, string> a = Argomenti(args.Skip(1));
        // A second argument starting with "--" is an option, not a subcommand, so sotto stays
        // empty and the help text is shown with exit code 2.
        string sotto = args.Length > 1 && !args[1].StartsWith("--", StringComparison.Ordinal) ? args[1] : "";
        string primo = args.Length > 2 && !args[2].StartsWith("--", StringComparison.Ordinal) ? args[2] : "";
        if (sotto is "" or "aiuto")
        {
            errori.WriteLine("Zalvoro.V2.Local --download <comando> [--dati <cartella>]");
            errori.WriteLine();
            errori.WriteLine("  elenco");
            errori.WriteLine("  aggiungi <file> --tipo installer|libreria --prodotto Zalvoro|Quaravia|\"Quaravia Client\"");
            errori.WriteLine("           --titolo <testo> --versione <testo> [--note <testo>]");
            errori.WriteLine("  togli <id>");
            errori.WriteLine();
            errori.WriteLine("Installer: li scarica ogni conto con l'indirizzo confermato o con una licenza valida. Librerie:");
            errori.WriteLine("solo i conti con una licenza valida di Zalvoro o di Quaravia. Ogni conto entrato vede l'elenco,");
            errori.WriteLine("note comprese, con il motivo di un no. Il file viene copiato nella cartella «download» dei dati.");
            // An explicit "aiuto" is a successful request for help (0); a missing subcommand is a
            // usage error (2).
            return sotto is "aiuto" ? 0 : 2;
        }
        // Priority is the --dati option, then the Zalvoro__DataRoot environment variable, then a
        // ZalvoroV2 folder under the local application data folder.
        string dati = a.GetValueOrDefault("dati") ?? Environment.GetEnvironmentVariable("Zalvoro__DataRoot")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalvoroV2");
        // A non-null daRoot replaces the detection, which otherwise is true only on Linux when the
        // user name is root.
        if (daRoot ?? (OperatingSystem.IsLinux() && Environment.UserName == "root"))
        {
            errori.WriteLine("Non da root: il database e la cartella dei download sono di www-data. Un file copiato da root");
            errori.WriteLine("il servizio non lo leggerebbe, e i file del WAL creati da root lo fermerebbero.");
            errori.WriteLine("Lancialo così (il file da aggiungere deve essere leggibile da www-data):");
            errori.WriteLine("  sudo runuser -u www-data -- /opt/zalvoro-v2/Zalvoro.V2.Local --download ... --dati /var/lib/zalvoro-v2");
            return 5;
        }
        string archivio = Path.Combine(dati, "zalvoro-v2.db");
        // Checked before the store is opened, so a wrong folder ends here with code 3 and its path
        // in the message.
        if (!File.Exists(archivio)) { errori.WriteLine("Nessun archivio in «" + archivio + "». Indica la cartella dei dati del portale con --dati."); return 3; }
        IClock orario = orologio ?? new SystemClock();
        using ZalvoroStore magazzino = new(archivio);
        CatalogoDownload catalogo = new Commercio(magazzino, orario).Download;
        return sotto switch
        {
            "elenco" => Elenco(catalogo, dati, uscita),
            "aggiungi" => Aggiungi(catalogo, dati, primo, a, uscita, errori),
            "togli" => Togli(catalogo, dati, primo, errori),
            _ => Sconosciuto(sotto, errori),
        };
    }

    static int Elenco(CatalogoDownload catalogo, string dati, TextWriter uscita)
    {
        string P(string f) => Attivazioni.Pulito(f, 200);
        // Passing true includes removed entries, which are listed with their removal date.
        foreach (VoceDownload v in catalogo.Elenco(true))
        {
            // File problems are looked up only for entries still in the catalogue; a removed
            // entry's status is its removal date.
            string problema = v.NelCatalogo ? CatalogoDownload.ProblemaDelFile(v, dati) : "";
            string stato = !v.NelCatalogo ? "TOLTA il " + DataItaliana.Di(v.ToltaIl!.Value)
                : problema.Length > 0 ? problema.ToUpperInvariant() : "nel catalogo";
            uscita.WriteLine($"{v.VoceId}  {v.Tipo,-9} {P(v.Prodotto),-15} {P(v.Titolo)} {P(v.Versione)}  ·  {P(v.NomeFile)}  ·  " +
                $"{v.Byte} byte  ·  aggiunta il {DataItaliana.Di(v.AggiuntaIl)}  ·  {stato}");
            uscita.WriteLine("      sha256 " + v.Sha256);
        }
        // Orphans are files in the download folder that no catalogue entry names.
        foreach ((string nome, long grandezza) in catalogo.Orfani(dati))
            uscita.WriteLine($"ORFANO  {P(nome)}  ·  {grandezza} byte  ·  nessuna voce del catalogo lo nomina: si può cancellare " +
                $"da «{CatalogoDownload.Cartella(dati)}»");
        return 0;
    }

    static int Aggiungi(CatalogoDownload catalogo, string dati, string file, Dictionary<string, string> a, TextWriter uscita, TextWriter errori)
    {
        if (file.Length == 0) { errori.WriteLine("Quale file? «--download aggiungi <file> --tipo ... --prodotto ... --titolo ... --versione ...»."); return 2; }
        EsitoAggiunta esito;
        try
        {
            // Only the type is trimmed and lowercased; missing options become empty strings for
            // the catalogue to judge, and the author is recorded with the server user name.
            esito = catalogo.Aggiungi(file, dati,
                (a.GetValueOrDefault("tipo") ?? "").Trim().ToLowerInvariant(),
                a.GetValueOrDefault("prodotto") ?? "",
                a.GetValueOrDefault("titolo") ?? "",
                a.GetValueOrDefault("versione") ?? "",
                a.GetValueOrDefault("note") ?? "",
                "riga di comando sul server (" + Environment.UserName + ")", null);
        }
        catch (Exception e) when (e is SqliteException or UnauthorizedAccessException or IOException)
        {
            // Un archivio che non si apre in scrittura, una cartella fuori servizio o un file tolto mentre si copiava
            // diventano una riga in chiaro, non un traceback.
            errori.WriteLine("Il file non è stato aggiunto: " + e.Message); return 2;
        }
        if (!esito.Fatta) { errori.WriteLine(esito.Motivo); return 2; }
        VoceDownload voce = esito.Voce!;
        // The output writer receives only the new id, so a script can capture it apart from the
        // summary written to the error writer.
        uscita.WriteLine(voce.VoceId);
        errori.WriteLine($"Aggiunta: {voce.Tipo} {voce.Prodotto}, «{voce.Titolo} {voce.Versione}», {voce.NomeFile}, {voce.Byte} byte, sha256 {voce.Sha256}.");
        errori.WriteLine(voce.Tipo == "libreria" ? "La scaricano solo i conti con una licenza valida."
            : "La scaricano i conti con l'indirizzo confermato o con una licenza valida.");
        errori.WriteLine("Nell'area riservata la vedono tutti i conti entrati, con titolo e note, e il motivo di un no.");
        return 0;
    }

    static int Togli(CatalogoDownload catalogo, string dati, string id, TextWriter errori)
    {
        (bool tolta, string dove) = catalogo.Togli(id, dati);
        // On failure the second value is the reason, shown as the error; on success a non-empty
        // value replaces the default message.
        if (!tolta) { errori.WriteLine(dove); return 2; }
        errori.WriteLine(dove.Length > 0 ? dove : "Tolta dal catalogo, file cancellato. La riga resta, per il registro.");
        return 0;
    }

    static int Sconosciuto(string sotto, TextWriter errori)
    {
        errori.WriteLine("Comando «" + sotto + "» sconosciuto. «--download aiuto» li elenca."); return 2;
    }

    /// <summary>
    /// «--nome valore» e bandiere. Un argomento che comincia con due trattini non è un valore: apre una nuova bandiera.
    /// </summary>
    static Dictionary<string, string> Argomenti(IEnumerable<string> args)
    {
        // Keys ignore case, and a repeated flag keeps its last value.
        Dictionary<string, string> cassetto = new(StringComparer.OrdinalIgnoreCase);
        string? nome = null;
        // Example: "x.zip --tipo libreria extra --dati" gives tipo = "libreria" and dati = "";
        // "x.zip" and "extra" are dropped because no pending flag awaits them.
        foreach (string g in args)
            if (g.StartsWith("--", StringComparison.Ordinal)) { nome = g[2..]; cassetto[nome] = ""; }
            else if (nome is not null) { cassetto[nome] = g; nome = null; }
        return cassetto;
    }
}
