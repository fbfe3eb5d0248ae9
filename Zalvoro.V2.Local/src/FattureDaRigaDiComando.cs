/*
 * Lists and closes held-back invoices from the command line, working on the portal's database file
 * in the data folder. Esegui parses the options, resolves the folder, refuses a Linux root user,
 * opens the store and sends the subcommand to Sospese or Chiudi. Both go through Commercio, which
 * is built on that store and a clock. Each outcome becomes an exit code. Stdout gets the listing
 * or the closed id, and everything meant for a person goes to the error writer.
 */
using System.Globalization;
using Zalvoro.V2.Commerce;
using Zalvoro.V2.Engine;

namespace Zalvoro.V2.Local;

/// <summary>
/// Le fatture sospese viste dalla riga di comando, sul database del server.
///
/// Da qui si vedono e si chiudono solo in coda all'emissione a mano,
/// con il comando che la chiude.
///
/// Un comando di supporto, non una via operativa verso il database di produzione.
/// </summary>
public static class FattureDaRigaDiComando
{
    /// <summary>
    /// Esegui never compares args[0] with this: it skips the first argument and reads the
    /// subcommand from the second.
    /// </summary>
    public const string Comando = "--fatture";

    /// <summary>Chi chiude la sospesa da questo strumento: entra nella chiusura come prova di chi l'ha trattata.</summary>
    private const string ChiusaDa = "titolare, riga di comando sul server";

    /// <summary>
    /// Exit codes: 0 for success or «aiuto», 2 for usage errors, an unknown subcommand or an
    /// unknown id, 3 when the database file is missing, 4 for an InvalidOperationException from the
    /// closing, 5 when refused as root.
    /// </summary>
    public static int Esegui(string[] args, TextWriter uscita, TextWriter errori, IClock? orologio = null)
    {
        var opzioni = Argomenti(args.Skip(1));
        // The subcommand counts only if the second argument is not an option, so «--fatture --dati
        // x» gives "" and prints the help with exit 2.
        var sotto = args.Length > 1 && !args[1].StartsWith("--", StringComparison.Ordinal) ? args[1] : "";

        if (sotto is "" or "aiuto")
        {
            errori.WriteLine("Zalvoro.V2.Local --fatture <comando> --dati <cartella>");
            errori.WriteLine();
            errori.WriteLine("  sospese [--tutte]                le sospese aperte; con --tutte anche quelle chiuse, con il documento");
            errori.WriteLine("  chiudi  --sospesa <id> --numero <numero del documento> --data AAAA-MM-GG [--nota <testo>]");
            errori.WriteLine("                                   dopo aver emesso a mano la fattura o la nota di credito");
            errori.WriteLine("  chiudi  --sospesa <id> --nota <perché non serve un documento>");
            errori.WriteLine("                                   per una sospesa che non finisce in un documento");
            errori.WriteLine();
            errori.WriteLine("Non emette niente e non tocca la numerazione del portale: registra il documento emesso a mano.");
            return sotto == "aiuto" ? 0 : 2;
        }

        // --dati wins over the environment variable. When neither is set the folder is "", and the
        // Length check refuses it even if a zalvoro-v2.db sits in the current directory.
        var cartella = opzioni.GetValueOrDefault("dati")
                       ?? Environment.GetEnvironmentVariable("Zalvoro__DataRoot")
                       ?? "";
        var inUso = Path.Combine(cartella, "zalvoro-v2.db");
        if (cartella.Length == 0 || !File.Exists(inUso))
        {
            errori.WriteLine("Nessun archivio in «" + inUso + "». Indica la cartella dei dati del portale con --dati.");
            return 3;
        }

        // Only the presence of --anche-da-root matters: the option bypasses this check with or
        // without a value.
        if (OperatingSystem.IsLinux() && Environment.UserName == "root" && !opzioni.ContainsKey("anche-da-root"))
        {
            errori.WriteLine("Non da root: il database è di www-data, e i file del WAL creati da root fermerebbero il servizio.");
            errori.WriteLine("Lancialo così:");
            errori.WriteLine("  sudo runuser -u www-data -- /opt/zalvoro-v2/Zalvoro.V2.Local --fatture ... --dati /var/lib/zalvoro-v2");
            return 5;
        }

        var clock = orologio ?? new SystemClock();
        // The store stays open until Esegui returns, so both subcommands work on the same open
        // database.
        using var store = new ZalvoroStore(inUso);
        var c = new Commercio(store, clock);

        return sotto switch
        {
            "sospese" => Sospese(c, opzioni.ContainsKey("tutte"), uscita),
            "chiudi"  => Chiudi(c, opzioni, uscita, errori),
            _         => Sconosciuto(sotto, errori)
        };
    }

    private static int Sospese(Commercio c, bool tutte, TextWriter uscita)
    {
        var it = CultureInfo.GetCultureInfo("it-IT");
        // The flag is negated: without --tutte the call gets true.
        var sospese = c.Fatture.Sospese(!tutte);

        if (sospese.Count == 0)
        {
            uscita.WriteLine(tutte ? "Nessuna sospesa." : "Nessuna sospesa aperta: ogni incasso ha la sua fattura.");
        }

        foreach (var s in sospese)
        {
            // Falls back to the account id when no account is found for it or its email is null.
            var cliente = c.Conti.PerId(s.ContoId)?.Email ?? s.ContoId;

            string esito;
            // There are three outcomes: open when RisoltaIl is null, closed with a Chiusura record
            // (with or without a document number), or closed without one, which is shown as closed
            // by the portal.
            if (s.RisoltaIl is null)
            {
                esito = "APERTA";
            }
            else if (s.Chiusura is { } chiusura)
            {
                esito = chiusura.NumeroDocumento.Length > 0
                    ? $"chiusa il {DataItaliana.Di(chiusura.ChiusaIl)} con il documento {Attivazioni.Pulito(chiusura.NumeroDocumento, 600)} del {Giorno(chiusura.DataDocumento)}"
                    : $"chiusa il {DataItaliana.Di(chiusura.ChiusaIl)} senza documento";
            }
            else
            {
                esito = $"chiusa il {DataItaliana.Di(s.RisoltaIl.Value)} dal portale";
            }

            uscita.WriteLine(
                $"{s.SospesaId}  {DataItaliana.Di(s.CreataIl)}  {s.Imponibile.ToString("0.00", it)} €  {Attivazioni.Pulito(cliente, 600)}  ·  {esito}");
            uscita.WriteLine("      " + Attivazioni.Pulito(s.ChiaveIdempotenza, 600));
            uscita.WriteLine("      " + Attivazioni.Pulito(s.Motivo, 600));

            // The note line appears only for a closing record with a non-empty note, and it names
            // who closed it.
            if (s.Chiusura is { Nota.Length: > 0 } nota)
            {
                uscita.WriteLine($"      nota: {Attivazioni.Pulito(nota.Nota, 600)} ({Attivazioni.Pulito(nota.ChiusaDa, 600)})");
            }
        }

        return 0;
    }

    private static int Chiudi(Commercio c, Dictionary<string, string> a, TextWriter uscita, TextWriter errori)
    {
        var sospesa = a.GetValueOrDefault("sospesa") ?? "";
        if (sospesa.Length == 0)
        {
            errori.WriteLine("--sospesa va detta: l'identificativo è nella prima colonna di «--fatture sospese».");
            return 2;
        }

        // A --data given with no value arrives as "" and stays null, just as when it is omitted.
        DateOnly? data = null;
        if (a.GetValueOrDefault("data") is { Length: > 0 } testo)
        {
            // Only the exact yyyy-MM-dd form is accepted, so a day-first date fails here with exit
            // 2 before anything is written.
            if (!DateOnly.TryParseExact(testo, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var giorno))
            {
                errori.WriteLine("--data vuole AAAA-MM-GG.");
                return 2;
            }

            data = giorno;
        }

        try
        {
            // This method checks neither that --numero and --data come together nor that a --nota
            // is present. Any rejection comes back as one of the exceptions caught below.
            var chiusa = c.Fatture.ChiudiSospesa(
                sospesa,
                a.GetValueOrDefault("numero"),
                data,
                a.GetValueOrDefault("nota"),
                ChiusaDa);

            // Stdout gets only the id, and the human message goes to the error writer.
            uscita.WriteLine(chiusa.SospesaId);
            errori.WriteLine(chiusa.Chiusura is { NumeroDocumento.Length: > 0 } chiusura
                ? $"Chiusa: sospesa {chiusa.SospesaId} con il documento {chiusura.NumeroDocumento} del {Giorno(chiusura.DataDocumento)}. Resta nello storico."
                : "Chiusa: sospesa " + chiusa.SospesaId + " senza documento. Resta nello storico.");
            return 0;
        }
        catch (KeyNotFoundException)
        {
            // The lookup failure gets the same exit code 2 as bad arguments.
            // InvalidOperationException is the only case that maps to 4.
            errori.WriteLine("Nessuna sospesa «" + sospesa + "». «--fatture sospese» le mostra.");
            return 2;
        }
        catch (InvalidOperationException prg)
        {
            errori.WriteLine(prg.Message);
            return 4;
        }
        catch (ArgumentException ex)
        {
            errori.WriteLine(ex.Message);
            return 2;
        }
    }

    /// <summary>
    /// A null date becomes "", so the message reads «del » with nothing after it.
    /// </summary>
    private static string Giorno(DateOnly? d) =>
        d?.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) ?? "";

    private static int Sconosciuto(string sotto, TextWriter errori)
    {
        errori.WriteLine("Comando «" + sotto + "» sconosciuto. «--fatture aiuto» li elenca.");
        return 2;
    }

    /// <summary>
    /// Le opzioni «--nome valore»: un'opzione senza valore vale la stringa vuota,
    /// un valore senza opzione davanti è ignorato.
    /// </summary>
    private static Dictionary<string, string> Argomenti(IEnumerable<string> args)
    {
        // Keys ignore case, and a repeated option keeps its last value.
        var valori = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string? corrente = null;

        foreach (var arg in args)
        {
            if (arg.StartsWith("--", StringComparison.Ordinal))
            {
                // Any argument starting with "--" opens a new option, so a value can never begin
                // with "--".
                corrente = arg[2..];
                valori[corrente] = "";
                continue;
            }

            if (corrente is not null)
            {
                // For ["chiudi","--sospesa","S1","--tutte"] the result is {sospesa: S1, tutte:
                // ""}, and «chiudi» is dropped because no option precedes it.
                valori[corrente] = arg;
                corrente = null;
            }
        }

        return valori;
    }
}
