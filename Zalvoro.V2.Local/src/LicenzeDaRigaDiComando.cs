/*
 * Parses everything after the top-level flag into a case-insensitive option map and takes the
 * subcommand from the bare second token. It then finds the data folder and refuses to run as root
 * on Linux. It requires the database file to already exist, and only then opens one store,
 * commerce layer and clock that every handler shares for the run. Ids and the signed file go to
 * the output writer, while help, summaries and refusals go to the error writer. Each path returns
 * its own exit code: 0 success, 2 bad input or unknown item, 3 no archive, 4 refused operation, 5
 * run as root.
 */
using Microsoft.Data.Sqlite;
using Zalvoro.V2.Commerce;
using Zalvoro.V2.Drivers;
using Zalvoro.V2.Engine;

namespace Zalvoro.V2.Local;

/// <summary>
/// Le licenze di Quaravia e di Zalvoro, emesse dalla riga di comando, sul server.
/// </summary>
/// <remarks>
/// Una licenza è ormai un file firmato che il cliente incolla in Impostazioni: la si emette dove
/// esiste il registro delle attivazioni — sul server del portale, dove l'impronta della macchina
/// del cliente è già arrivata per tua mano.
///
/// È la stessa porta di Corda, che oggi gira solo dove il portale è su Windows: sul server di
/// produzione, che è Linux, non c'erano né il pannello né questa. Ora ci sono, con le stesse parole
/// («emissione»), alla quinta varianti diverse dove la tengono — «licenza_quaravia», «token»,
/// «licenza_zalvoro», «licenza Quaravia»… Il giorno che qualcuna va a smentire il formato è questa
/// schermata a finire in mano al cliente; per questo la porta resta comune.
/// </remarks>
public static class LicenzeDaRigaDiComando
{
    /// <summary>
    /// Esegui never checks this flag itself: it assumes args[0] is it and reads the subcommand from
    /// args[1].
    /// </summary>
    public const string Comando = "--licenze";

    /// <summary>
    /// Passed as the actor to Registra, Attiva and RiattivaLicenzaSospesa, so every change made
    /// from this tool carries the same label.
    /// </summary>
    private const string FattaDa = "titolare, riga di comando sul server";

    /// <summary>
    /// Esegue una sottografia di <c>--licenze</c>, le stesse di Corda (la vista «Licenze»):
    /// <code>
    ///   --licenze elenco
    ///   --licenze emetti  --prodotto Quaravia|Zalvoro --email E --intestatario NOME [--moduli a,b]
    ///                     [--postazioni N] [--scade AAAA-MM-GG]
    ///   --licenze attiva  --licenza ID --impronta CODICE [--nome MACCHINA]   →   file su stdout
    /// </code>
    /// Il database si cerca come lo cerca il servizio: <c>Zalvoro__DataRoot</c> dell'ambiente, o la
    /// cartella della radice di chi la lancia. Va lanciata da <c>www-data</c> (un file di WAL creato da
    /// root fermerebbe il servizio): <c>--dati &lt;cartella&gt;</c> non si difende da solo, si lancia
    /// come indica il messaggio di rifiuto.
    /// </summary>
    public static int Esegui(string[] args, TextWriter uscita, TextWriter errori, IClock? orologio = null)
    {
        // Argomenti ignores the subcommand word, because it does not start with "--" and no key is
        // pending yet: "--licenze elenco --dati /x" gives {dati: "/x"}.
        var argomenti = Argomenti(args.Skip(1));
        // Only a bare second token counts as a subcommand, so "--licenze --dati /x" leaves it
        // empty and falls into the help text with exit code 2.
        var sotto = args.Length > 1 && !args[1].StartsWith("--", StringComparison.Ordinal) ? args[1] : "";
        // Help is written to the error writer so that the output writer carries only ids and
        // files. Asking for it with "aiuto" returns 0, while reaching it by omission returns 2.
        if (sotto is "" or "aiuto")
        {
            errori.WriteLine("Zalvoro.V2.Local --licenze <comando> [--dati <cartella>]");
            errori.WriteLine();
            errori.WriteLine("  elenco");
            errori.WriteLine("  emetti  --prodotto Quaravia|Zalvoro --email <conto> --intestatario <nome>");
            errori.WriteLine("          [--postazioni 1|3|5] [--moduli a,b] [--scade AAAA-MM-GG]");
            errori.WriteLine("          [--edizione touch]  solo Quaravia: runtime touch dei pannelli, " +
                             "1 PLC e 1000 tag");
            errori.WriteLine("          [--edizione scatola] solo Quaravia, con --scade: la scatola di " +
                             "teleassistenza, modulo teleassistenza, solo in modo scatola");
            errori.WriteLine("  attiva  --licenza <id> --impronta <codice macchina> [--nome <macchina>]");
            errori.WriteLine("          il file firmato esce su stdout: redirigilo in quaravia.licenza");
            errori.WriteLine("  riattiva <licenza> [--nota <perché>]");
            errori.WriteLine("          toglie la sospensione a una licenza SOSPESA per una contestazione del pagamento;");
            errori.WriteLine("          mai a una revocata in via definitiva. Lascia la riga nel registro delle riattivazioni");
            errori.WriteLine();
            errori.WriteLine("La chiave di firma si legge da ZALVORO_CHIAVE_LICENZE, come fa il servizio.");
            return sotto is "aiuto" ? 0 : 2;
        }

        // The order is the --dati option, then the environment variable, then a folder under local
        // application data. A bare "--dati" with no value is kept as "", so the database path
        // becomes relative to the current directory.
        var dati = argomenti.GetValueOrDefault("dati")
                   ?? Environment.GetEnvironmentVariable("Zalvoro__DataRoot")
                   ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalvoroV2");

        // Da root, su Linux, si scrive il WAL di SQLite come root e da lì il servizio non ci scrive
        // più: va lanciato come indica il messaggio (o dalla console del portale). È quel che Corda
        // dice ai clienti, e qui lo si dice all'operatore prima di toccare il database.
        if (OperatingSystem.IsLinux() && Environment.UserName == "root" && !argomenti.ContainsKey("anche-da-root"))
        {
            // Reached only on Linux as root without --anche-da-root, where the flag counts by
            // presence alone. Nothing has been opened yet, so returning 5 leaves the database
            // untouched.
            errori.WriteLine("Non da root: il database è di www-data, e i file del WAL creati da root " +
                             "fermerebbero il servizio.");
            errori.WriteLine("Lancialo così:");
            errori.WriteLine("  sudo bash -c 'set -a; . /etc/zalvoro-v2.env; set +a; \\");
            errori.WriteLine("    runuser -u www-data -- /opt/zalvoro-v2/Zalvoro.V2.Local --licenze ... --dati /var/lib/zalvoro-v2'");
            return 5;
        }

        var dbPath = Path.Combine(dati, "zalvoro-v2.db");
        // Checked before the store is built, so a wrong folder is reported with exit code 3 and
        // never reaches a handler.
        if (!System.IO.File.Exists(dbPath))
        {
            errori.WriteLine($"Nessun archivio in «{dbPath}». Indica la cartella dei dati del portale con --dati.");
            return 3;
        }

        // An injected clock replaces the system clock for every timestamp below, including issue
        // times and the offset used for expiry.
        var clock = orologio ?? new SystemClock();
        // Disposed when Esegui returns, after whichever handler ran; all handlers reach it only
        // through commercio.
        using var archivio = new ZalvoroStore(dbPath);
        var commercio = new Commercio(archivio, clock);
        // The signing key is passed as a delegate rather than a value, so the environment variable
        // is read whenever EmissioneLicenze invokes it, not here.
        var emissione = new EmissioneLicenze(
            commercio, clock, () => Environment.GetEnvironmentVariable("ZALVORO_CHIAVE_LICENZE"));

        // The subcommand match is case-sensitive, unlike option names: "Elenco" reaches
        // Sconosciuto and returns 2.
        return sotto switch
        {
            "elenco" => Elenco(commercio, uscita),
            "emetti" => Emetti(commercio, argomenti, uscita, errori, clock),
            "attiva" => Attiva(commercio, emissione, argomenti, uscita, errori),
            // `--licenze riattiva <licenza>`, col secondo termine posizionale, o `--licenza <id>`
            // come `attiva`.
            "riattiva" => Riattiva(commercio, argomenti, args.Length > 2
                                                         && !args[2].StartsWith("--", StringComparison.Ordinal)
                ? args[2] : null, uscita, errori),
            _ => Sconosciuto(sotto, errori),
        };
    }

    private static int Riattiva(Commercio commercio, Dictionary<string, string> argomenti,
        string? posizionale, TextWriter uscita, TextWriter errori)
    {
        // A positional id wins over --licenza. If neither is given, or --licenza has no value, the
        // id is empty and the command stops with 2.
        var id = posizionale ?? argomenti.GetValueOrDefault("licenza") ?? "";
        if (id.Length == 0)
        {
            errori.WriteLine("Va detta la licenza: «--licenze riattiva <licenza>». " +
                             "«--licenze elenco» le mostra, con SOSPESA accanto a quelle sospese.");
            return 2;
        }

        // The exceptions map to exit codes: an unknown id gives 2, an operation refused by the
        // sales layer gives 4, and an invalid argument gives 2.
        try
        {
            var licenza = commercio.Vendite.RiattivaLicenzaSospesa(id, FattaDa, argomenti.GetValueOrDefault("nota"));
            // Only the id goes to the output writer so a script can capture it; the readable
            // summary goes to the error writer.
            uscita.WriteLine(licenza.LicenzaId);
            errori.WriteLine($"Riattivata: {Attivazioni.Pulito(licenza.NomeCompleto, 80)} di " +
                             $"{Attivazioni.Pulito(licenza.Intestatario, 200)}" +
                             (licenza.ScadeIl is { } s ? $", valida fino al {DataItaliana.Di(s)}" : ", senza scadenza") +
                             ". Il cliente riceve l'avviso per email; la riga è nel registro delle riattivazioni.");
            return 0;
        }
        catch (KeyNotFoundException)
        {
            // The id comes straight from the command line, so it is echoed through Pulito with an
            // 80-character cap.
            errori.WriteLine($"Nessuna licenza «{Attivazioni.Pulito(id, 80)}». «--licenze elenco» le mostra.");
            return 2;
        }
        catch (InvalidOperationException e)
        {
            errori.WriteLine(Attivazioni.Pulito(e.Message, 400));
            return 4;
        }
        catch (ArgumentException e) { errori.WriteLine(e.Message); return 2; }
    }

    private static int Elenco(Commercio commercio, TextWriter uscita)
    {
        // Every stored string passes through Pulito, capped at 200 characters, before it is
        // printed.
        string? P(string? s) => Attivazioni.Pulito(s, 200);
        foreach (var l in commercio.Licenze.Tutte())
        {
            // Only seats, trials and moves are shown; the fourth value of the count is discarded.
            var (posti, prove, spostamenti, _) = commercio.Attivazioni.Conteggio(l);
            // A licence with no account shows a placeholder. One whose account id no longer
            // resolves shows the raw id instead of an email.
            var conto = l.ContoId.Length > 0
                ? commercio.Conti.PerId(l.ContoId)?.Email ?? l.ContoId
                : "(nessun conto)";
            // Prints one line per licence, where "posti 2/3" means two counted seats out of three.
            // SOSPESA takes precedence over REVOCATA when both hold, and PLC and tag limits appear
            // only for touch licences.
            uscita.WriteLine(
                $"{l.LicenzaId}  {P(l.NomeCompleto),-8} {P(l.Intestatario)}  ·  {P(conto)}  ·  " +
                $"posti {posti}/{l.Postazioni}  ·  spostamenti {spostamenti}" +
                Prova(commercio, l) +
                (l.Touch ? $"  ·  {l.LimitePlc} PLC, {l.LimiteTag} tag" : "") +
                (l.Sospesa ? "  ·  SOSPESA" : l.RevocataIl.HasValue ? "  ·  REVOCATA" : ""));
            // Only live activations are listed beneath their licence, with dates in the current
            // culture's short format.
            foreach (var a in commercio.Attivazioni.Di(l.LicenzaId).Where(a => a.Viva))
                uscita.WriteLine($"      {P(a.Impronta)}  {P(a.NomeMacchina)}  dal {a.AttivataIl:d}");
        }
        // Always returns 0, even when there are no licences.
        return 0;
    }

    /// <summary>
    /// Lo stato della prova appesa alla licenza: da quando scade — scade da sola, senza che
    /// nessuno la tocchi — e se il conto l'ha legata. Una prova annullata o una fuori dal registro
    /// si notano qui, dove si ha in mano la vendita e non lo storico del conto.
    /// </summary>
    private static string Prova(Commercio commercio, Licenza l)
    {
        // A licence that is not a trial adds nothing to its line.
        if (!l.Prova) return "";
        var registro = commercio.ProveDiZalvoro.PerLicenza(l.LicenzaId);
        // A trial with no expiry prints "?" in place of the date.
        var quando = $"  ·  PROVA fino al {(l.ScadeIl is { } s ? DataItaliana.Di(s) : "?")}";
        // Order matters here: a cancelled entry is reported before the bound check, so a trial
        // that is both cancelled and bound shows as cancelled. An entry that is neither cancelled
        // nor bound reads "non legata".
        return quando + (registro switch
        {
            null => "  ·  fuori dal registro",
            { Annullata: true } r => $"  ·  annullata il {DataItaliana.Di(r.AnnullataIl!.Value)}: {Attivazioni.Pulito(r.MotivoAnnullo, 200)}",
            { Legata: true } => "  ·  legata",
            _ => "  ·  non legata",
        });
    }

    private static int Emetti(Commercio commercio, Dictionary<string, string> argomenti,
        TextWriter uscita, TextWriter errori, IClock clock)
    {
        // The product must be one of the two exact values; the comparison is case-sensitive.
        var prodotto = argomenti.GetValueOrDefault("prodotto") ?? "";
        if (prodotto is not ("Quaravia" or "Zalvoro"))
        { errori.WriteLine("--prodotto va detto: Quaravia oppure Zalvoro."); return 2; }

        var email = argomenti.GetValueOrDefault("email") ?? "";
        // The account is found by email and must already exist; issuing a licence never creates
        // one.
        var conto = commercio.Conti.PerEmail(email);
        if (conto is null)
        {
            errori.WriteLine($"Nessun conto «{email}» su questo portale. Il cliente si iscrive prima, poi si emette.");
            return 2;
        }
        var intestatario = argomenti.GetValueOrDefault("intestatario") ?? "";
        // A blank or whitespace-only holder is refused, and the trimmed name is what gets stored.
        if (intestatario.Trim().Length == 0)
        { errori.WriteLine("--intestatario va detto: è il nome che il cliente vede sulla licenza."); return 2; }

        // An absent or non-integer value silently becomes 1, and only integers below 1 are
        // refused: "--postazioni tre" gives 1, while "--postazioni 0" exits with 2.
        var postazioni = int.TryParse(argomenti.GetValueOrDefault("postazioni"), out var p) ? p : 1;
        if (postazioni < 1) { errori.WriteLine("--postazioni: almeno una."); return 2; }

        DateTimeOffset? scade = null;
        // An empty --scade counts as no expiry.
        if (argomenti.GetValueOrDefault("scade") is { Length: > 0 } s)
        {
            if (!DateOnly.TryParseExact(s, "yyyy-MM-dd", out var data))
            { errori.WriteLine("--scade vuole AAAA-MM-GG."); return 2; }
            // The expiry is the last second of the given day, at the clock's current UTC offset
            // rather than UTC.
            scade = new DateTimeOffset(data.ToDateTime(new TimeOnly(23, 59, 59)), clock.Now.Offset);
        }

        // Splits the module list on commas, trims each entry and drops empty ones: " a, ,b "
        // becomes [a, b].
        var moduli = (argomenti.GetValueOrDefault("moduli") ?? "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        // L'edizione di Quaravia emessa oggi: il runtime touch di Quaravia gira solo sui pannelli
        // HMI previsti, e la licenza che lo sblocca porta l'edizione con i limiti suoi — PLC e tag
        // del pacchetto. È Zalvoro che la detta e la firma inclusa (le nuove funzioni escono
        // col suo aggiornamento); un Quaravia che non la riconosce non ne usa le finestre.
        var edizione = argomenti.GetValueOrDefault("edizione") ?? "";
        // Presence is checked apart from the value, so a bare "--edizione" is refused rather than
        // meaning the full edition.
        if (argomenti.ContainsKey("edizione") && edizione is not ("touch" or "scatola"))
        { errori.WriteLine("--edizione: «touch» o «scatola». Senza, la licenza è Quaravia completo."); return 2; }
        var touch = edizione == "touch";
        var scatola = edizione == "scatola";
        // Both editions are accepted only with one product value; any other product stops with 2.
        if ((touch || scatola) && prodotto != "Quaravia")
        { errori.WriteLine($"--edizione {edizione} vale solo con --prodotto Quaravia."); return 2; }
        // La scatola ha da scadere — la licenza della scatola si vende ad abbonamento annuale — e annota
        // il modulo di cui la scatola vive: perché si attivi da sola, non ci si ripensa in fabbrica.
        if (scatola && scade is null)
        { errori.WriteLine("--edizione scatola vuole --scade: la licenza della scatola si vende ad abbonamento annuale."); return 2; }
        // La scatola da sola non serve: vive del modulo della teleassistenza, e la licenza lo porta.
        if (scatola && !((IEnumerable<string>)moduli).Contains("teleassistenza", StringComparer.OrdinalIgnoreCase))
            moduli = [.. moduli, "teleassistenza"];

        Licenza licenza;
        try
        {
            // The id is a fresh GUID in "n" format, 32 hex digits. Touch licences get 1 PLC and
            // 1000 tags, every other licence gets 0 and 0, and the clock time fills both time
            // fields.
            licenza = commercio.Licenze.Registra(new Licenza(
                Guid.NewGuid().ToString("n"), prodotto, intestatario.Trim(), clock.Now, scade, 14, clock.Now, FattaDa,
                null, "", moduli, conto.ContoId, postazioni, false, 0, edizione,
                LimitePlc: touch ? 1 : 0,
                LimiteTag: touch ? 1000 : 0));
        }
        catch (ArgumentException e) { errori.WriteLine(e.Message); return 2; }

        // Writes the id alone to the output writer, as in Riattiva, so scripts can chain it into
        // "attiva".
        uscita.WriteLine(licenza.LicenzaId);
        // The minimum-version sentence comes from the licence returned by Registra, not from any
        // option, and appears only when that value is set.
        errori.WriteLine($"Emessa: {licenza.NomeCompleto} per {intestatario} ({conto.Email}), {postazioni} " +
                         $"{(postazioni == 1 ? "postazione" : "postazioni")}" +
                         $"{(scade is { } sc ? $", scade il {sc:d}" : ", senza scadenza")}" +
                         (touch ? $", al massimo {licenza.LimitePlc} PLC e {licenza.LimiteTag} tag nel pacchetto" : "") +
                         "." + (licenza.VersioneMinimaQuaravia is { } vm
                             ? " La legge Quaravia " + vm + " o più recente." : "") +
                         (scatola ? " Vale solo con Quaravia in modo scatola (QuaraviaV2 --scatola)." : ""));
        return 0;
    }

    private static int Attiva(Commercio commercio, EmissioneLicenze emissione,
        Dictionary<string, string> argomenti, TextWriter uscita, TextWriter errori)
    {
        // An exact, case-sensitive match over every licence; a missing --licenza finds nothing and
        // exits with 2.
        var id = argomenti.GetValueOrDefault("licenza") ?? "";
        var licenza = commercio.Licenze.Tutte().FirstOrDefault(l => l.LicenzaId == id);
        if (licenza is null) { errori.WriteLine($"Nessuna licenza «{id}». «--licenze elenco» le mostra."); return 2; }

        // A missing fingerprint or machine name arrives as an empty string; checking them is left
        // to EmissioneLicenze.Attiva, whose refusal reason is printed with exit code 4.
        var esito = emissione.Attiva(licenza,
            argomenti.GetValueOrDefault("impronta") ?? "",
            argomenti.GetValueOrDefault("nome") ?? "",
            FattaDa);
        // On success File and Attivazione are dereferenced below without checks, and a non-empty
        // Motivo is added to the summary as a note.
        if (!esito.Fatta) { errori.WriteLine(esito.Motivo); return 4; }

        // Il file sul flusso in uscita: è il pacchetto da mettere nella cartella del modulo
        // installato («licenza_quaravia») o nella cartella dati del portale («licenza «nome»»). Il
        // motivo, se c'è, va detto sopra.
        uscita.Write(esito.File!);
        // The file was written with Write, not WriteLine, so a redirect of the output writer
        // captures exactly the file and nothing after it.
        errori.WriteLine($"Attivata: {licenza.Prodotto} su {esito.Attivazione!.Impronta}"
                         + (esito.Attivazione.NomeMacchina.Length > 0 ? $" («{esito.Attivazione.NomeMacchina}»)" : "")
                         + (esito.Motivo.Length > 0 ? $". {esito.Motivo}" : "."));
        return 0;
    }

    private static int Sconosciuto(string sotto, TextWriter errori)
    {
        errori.WriteLine($"Comando «{sotto}» sconosciuto. «--licenze aiuto» li elenca.");
        return 2;
    }

    private static Dictionary<string, string> Argomenti(IEnumerable<string> args)
    {
        // Each "--name" opens a key with an empty value, and the next bare word fills it and
        // closes it. Further bare words are ignored, and a repeated key keeps its last value
        // whatever its case: "--nome a b --Nome c" gives {nome: "c"}, and "--scade --dati x" gives
        // {scade: "", dati: "x"}.
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string? chiave = null;
        foreach (var a in args)
        {
            if (a.StartsWith("--", StringComparison.Ordinal)) { chiave = a[2..]; d[chiave] = ""; }
            else if (chiave is not null) { d[chiave] = a; chiave = null; }
        }
        return d;
    }
}
