using Zalvoro.V2.Commerce;
using Zalvoro.V2.Engine;

namespace Zalvoro.V2.Local;

/// «Zalvoro.V2.Local --licenze elenco», «--licenze emetti --prodotto … --email …» e
/// «--licenze attiva --licenza … --impronta …» maneggiano l'archivio del portale da un'altra
/// finestra, mentre il portale gira.
public static class LicenzeDaRigaDiComando
{
    public const string Comando = "--licenze";

    /// Il firmatario registrato su quello che si emette o si attiva da qui, così si legge chi ha
    /// toccato un archivio vivo da fuori il suo programma.
    private const string FattaDa = "titolare, riga di comando sul server";

    /// `orologio` resta un parametro per chi volesse pilotare il comando nei test: il punto di
    /// ingresso non lo passa, e il comando gira in tempo vero.
    public static int Esegui(string[] args, TextWriter uscita, TextWriter errori, IClock? orologio = null)
    {
        var opzioni = Argomenti(args.Skip(1));
        var sotto = args.Length is > 1 && !args[1].StartsWith("--", StringComparison.Ordinal) ? args[1] : "";

        // L'aiuto deve uscire senza archivio: altrimenti «--licenze» si fermerebbe prima di dire
        // com'è fatto.
        if (sotto is "" or "aiuto")
        {
            errori.WriteLine("Zalvoro.V2.Local --licenze <comando> [--dati <cartella>]");
            errori.WriteLine();
            errori.WriteLine("  elenco");
            errori.WriteLine("  emetti  --prodotto Quaravia|Zalvoro --email <conto> --intestatario <nome>");
            errori.WriteLine("          [--postazioni 1|3|5] [--moduli a,b] [--scade AAAA-MM-GG]");
            errori.WriteLine($"          [--edizione touch]  solo Quaravia: runtime touch dei pannelli, {1} PLC e {1000} tag");
            errori.WriteLine("          [--edizione scatola] solo Quaravia, con --scade: la scatola di teleassistenza, modulo teleassistenza, solo in modo scatola");
            errori.WriteLine("  attiva  --licenza <id> --impronta <codice macchina> [--nome <macchina>]");
            errori.WriteLine("          il file firmato esce su stdout: redirigilo in quaravia.licenza");
            errori.WriteLine();
            errori.WriteLine("La chiave di firma si legge da ZALVORO_CHIAVE_LICENZE, come fa il servizio.");
            return sotto == "aiuto" ? 0 : 2;
        }

        var dati = opzioni.GetValueOrDefault("dati") ?? Environment.GetEnvironmentVariable("Zalvoro__DataRoot")
                   ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalvoroV2");

        // Da root il WAL di SQLite resta di root, e da quella volta il servizio non lo scrive più.
        if (OperatingSystem.IsLinux() && Environment.UserName == "root" && !opzioni.ContainsKey("anche-da-root"))
        {
            errori.WriteLine("Non da root: il database è di www-data, e i file del WAL creati da root fermerebbero il servizio.");
            errori.WriteLine("Lancialo così:");
            errori.WriteLine("  sudo bash -c 'set -a; . /etc/zalvoro-v2.env; set +a; \\");
            errori.WriteLine("    runuser -u www-data -- /opt/zalvoro-v2/Zalvoro.V2.Local --licenze ... --dati /var/lib/zalvoro-v2'");
            return 5;
        }

        var archivio = Path.Combine(dati, "zalvoro-v2.db");
        if (!File.Exists(archivio))
        {
            errori.WriteLine($"Nessun archivio in «{archivio}». Indica la cartella dei dati del portale con --dati.");
            return 3;
        }

        var clock = orologio ?? new SystemClock();
        using var store = new ZalvoroStore(archivio);
        var commercio = new Commercio(store, clock);
        var emissione = new EmissioneLicenze(commercio, clock, () => Environment.GetEnvironmentVariable("ZALVORO_CHIAVE_LICENZE"));

        return sotto switch
        {
            "elenco" => Elenco(commercio, uscita),
            "emetti" => Emetti(commercio,
                                opzioni,
                                uscita,
                                errori,
                                clock),
            "attiva" => Attiva(commercio,
                                emissione,
                                opzioni,
                                uscita,
                                errori),
            _ => Sconosciuto(sotto, errori),
        };
    }

    private static int Elenco(Commercio c, TextWriter uscita)
    {
        static string sep(string s) => Attivazioni.Pulito(s, 200);

        foreach (var l in c.Licenze.Tutte())
        {
            var (posti, _, spostamenti, _) = c.Attivazioni.Conteggio(l);
            var conto = l.ContoId.Length > 0 ? c.Conti.PerId(l.ContoId)?.Email ?? l.ContoId : "(nessun conto)";
            uscita.WriteLine($"{l.LicenzaId}  {sep(l.NomeCompleto),-8} {sep(l.Intestatario)}  ·  {sep(conto)}  ·  "
                             + $"posti {posti}/{l.Postazioni}  ·  spostamenti {spostamenti}{Prova(c, l)}"
                             + (l.Touch ? $"  ·  {l.LimitePlc} PLC, {l.LimiteTag} tag" : "")
                             + (l.RevocataIl != null ? "  ·  REVOCATA" : ""));
            foreach (var a in c.Attivazioni.Di(l.LicenzaId).Where(a => a.Viva))
                uscita.WriteLine($"      {sep(a.Impronta)}  {sep(a.NomeMacchina)}  dal {a.AttivataIl:d}");
        }

        return 0;
    }

    /// La prova di una licenza: fino a quando vale e, dal registro delle prove, se è legata
    /// oppure quando e perché è stata annullata.
    private static string Prova(Commercio c, Licenza l)
    {
        if (!l.Prova)
            return "";

        var prova = c.ProveDiZalvoro.PerLicenza(l.LicenzaId);
        var cenno = $"  ·  PROVA fino al {(l.ScadeIl is { } scade ? DataItaliana.Di(scade) : "?")}";

        return prova switch
        {
            null => cenno + "  ·  fuori dal registro",
            { Annullata: false } p => cenno + (p.Legata ? "  ·  legata" : "  ·  non legata"),
            var p => cenno + $"  ·  annullata il {DataItaliana.Di(p.AnnullataIl!.Value)}: {Attivazioni.Pulito(p.MotivoAnnullo, 200)}",
        };
    }

    /// Registra una licenza nuova per un conto del portale; il file firmato si ottiene poi
    /// con «attiva».
    private static int Emetti(Commercio c, Dictionary<string, string> o, TextWriter uscita, TextWriter errori, IClock clock)
    {
        // Prodotto, conto e intestatario si dicono a mano: chi emette li conosce meglio di chi legge.
        var prodotto = o.GetValueOrDefault("prodotto") ?? "";
        if (prodotto is not ("Quaravia" or "Zalvoro"))
        {
            errori.WriteLine("--prodotto va detto: Quaravia oppure Zalvoro.");
            return 2;
        }

        var email = o.GetValueOrDefault("email") ?? "";
        if (c.Conti.PerEmail(email) is not { } conto)
        {
            errori.WriteLine($"Nessun conto «{email}» su questo portale. Il cliente si iscrive prima, poi si emette.");
            return 2;
        }

        var intestatario = o.GetValueOrDefault("intestatario") ?? "";
        if (intestatario.Trim().Length == 0)
        {
            errori.WriteLine("--intestatario va detto: è il nome che il cliente vede sulla licenza.");
            return 2;
        }

        var postazioni = int.TryParse(o.GetValueOrDefault("postazioni"), out var p) ? p : 1;
        if (postazioni < 1)
        {
            errori.WriteLine("--postazioni: almeno una.");
            return 2;
        }

        DateTimeOffset? scadenza = null;
        var scade = o.GetValueOrDefault("scade");

        if (scade is { Length: > 0 })
        {
            if (!DateOnly.TryParseExact(scade, "yyyy-MM-dd", out var d))
            {
                errori.WriteLine("--scade vuole AAAA-MM-GG.");
                return 2;
            }

            // Fino a fine giornata, col fuso dell'orologio di chi emette.
            scadenza = new DateTimeOffset(d.ToDateTime(new TimeOnly(23, 59, 59)), clock.Now.Offset);
        }

        var moduli = (o.GetValueOrDefault("moduli") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var edizione = o.GetValueOrDefault("edizione") ?? "";
        if (o.ContainsKey("edizione") && edizione is not ("touch" or "scatola"))
        {
            errori.WriteLine("--edizione: «touch» o «scatola». Senza, la licenza è Quaravia completo.");
            return 2;
        }
        var touch = edizione == "touch";

        var scatola = edizione == "scatola";

        if ((touch || scatola) && prodotto != "Quaravia")
        {
            errori.WriteLine($"--edizione {edizione} vale solo con --prodotto Quaravia.");
            return 2;
        }

        // La scatola non si vende senza scadenza: la licenza si rinnova ogni anno,
        // e senza data non si saprebbe quando.
        if (scatola && scadenza is null)
        {
            errori.WriteLine("--edizione scatola vuole --scade: la licenza della scatola si vende ad abbonamento annuale.");
            return 2;
        }

        // La scatola si usa col modulo di teleassistenza: ci si mette da solo se non c'è.
        if (scatola && !moduli.Contains("teleassistenza", StringComparer.OrdinalIgnoreCase))
            moduli = [.. moduli, "teleassistenza"];

        try
        {
            var l = c.Licenze.Registra(new Licenza(
                Guid.NewGuid().ToString("n"), prodotto, intestatario.Trim(),
                clock.Now, scadenza, 14, clock.Now,
                FattaDa, null, "", moduli, conto.ContoId, postazioni,
                false, 0, edizione, touch ? 1 : 0, touch ? 1000 : 0));

            uscita.WriteLine(l.LicenzaId);
            errori.WriteLine($"Emessa: {l.NomeCompleto} per {intestatario} ({conto.Email}), {postazioni} "
                             + (postazioni == 1 ? "postazione" : "postazioni")
                             + (scadenza is { } sc ? $", scade il {sc:d}" : ", senza scadenza")
                             + (touch ? $", al massimo {l.LimitePlc} PLC e {l.LimiteTag} tag nel pacchetto" : "")
                             + "." + (l.VersioneMinimaQuaravia is { } v ? " La legge Quaravia " + v + " o più recente." : "")
                             + (scatola ? " Vale solo con Quaravia in modo scatola (QuaraviaV2 --scatola)." : ""));

            return 0;
        }
        catch (ArgumentException e)
        {
            errori.WriteLine(e.Message);
            return 2;
        }
    }

    /// Quello che fa il portale quando un cliente incolla il codice della sua macchina.
    private static int Attiva(Commercio c, EmissioneLicenze emissione, Dictionary<string, string> o, TextWriter uscita, TextWriter errori)
    {
        var id = o.GetValueOrDefault("licenza") ?? "";
        if (c.Licenze.Tutte().FirstOrDefault(l => l.LicenzaId == id) is not { } licenza)
        {
            errori.WriteLine($"Nessuna licenza «{id}». «--licenze elenco» le mostra.");
            return 2;
        }

        var esito = emissione.Attiva(
            licenza,
            o.GetValueOrDefault("impronta") ?? "",
            o.GetValueOrDefault("nome") ?? "",
            FattaDa);

        if (!esito.Fatta)
        {
            errori.WriteLine(esito.Motivo);
            return 4;
        }

        uscita.Write(esito.File);
        errori.WriteLine($"Attivata: {licenza.Prodotto} su {esito.Attivazione!.Impronta}"
                         + (esito.Attivazione.NomeMacchina.Length > 0 ? $" («{esito.Attivazione.NomeMacchina}»)" : "")
                         + (esito.Motivo.Length > 0 ? $". {esito.Motivo}" : "."));

        return 0;
    }

    /// Un comando che non c'è si dice, ed esce con un codice d'errore.
    private static int Sconosciuto(string sotto, TextWriter errori)
    {
        errori.WriteLine($"Comando «{sotto}» sconosciuto. «--licenze aiuto» li elenca.");
        return 2;
    }

    private static Dictionary<string, string> Argomenti(IEnumerable<string> args)
    {
        var o = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string? tasto = null;

        foreach (var a in args)
        {
            if (a.StartsWith("--", StringComparison.Ordinal))
            {
                tasto = a[2..];
                o[tasto] = "";
            }
            else if (tasto != null)
            {
                o[tasto] = a;
                tasto = null;
            }
        }

        return o;
    }
}
