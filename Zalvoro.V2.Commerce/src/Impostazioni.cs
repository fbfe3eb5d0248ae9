using System.Globalization;
using Microsoft.Data.Sqlite;
using Zalvoro.V2.Engine;

namespace Zalvoro.V2.Commerce;

/// <summary>
/// Impostazioni in record (chiave, valore): la versione attiva del TIA Portal,
/// l'interruttore dei crediti e le cartelle e gli eseguibili degli IDE.
/// </summary>
public sealed class Impostazioni
{
    private readonly ZalvoroStore _store;
    public const string ChiaveVersioneTia = "tia.versione";
    public const string ChiaveCreditiAttivi = "crediti.attivi";
    public const string ChiaveMoltiplicatore = "crediti.moltiplicatore";
    public const string ChiaveTariffe = "tariffe.json";
    public const string ChiaveRegistrazioneAperta = "registrazione.aperta";
    public const string ChiaveCreditiOmaggio = "crediti.omaggio";

    /// <summary>Moltiplicatore dei crediti finché l'imprenditore non ne decide uno.</summary>
    public const decimal MoltiplicatorePredefinito = 2.0m;

    /// <summary>Crediti che ogni cliente riceve alla registrazione.</summary>
    public const int CreditiOmaggioPredefiniti = 200;
    public const string ChiaveCopieTia = "tia.copie";
    public const string ChiaveTiaSimulato = "tia.simulato";
    public const string ChiaveClienteRockwell = "rockwell.cliente";

    public Impostazioni(ZalvoroStore store)
    {
        _store = store;
        _store.InTransazione((cn, tx) =>
        {
            using var cmd = cn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = @"CREATE TABLE IF NOT EXISTS impostazioni (
    chiave TEXT PRIMARY KEY,
    valore TEXT NOT NULL,
    aggiornata_il TEXT NOT NULL
);";
            cmd.ExecuteNonQuery();
            return 0;
        });
    }

    public string? Leggi(string chiave) => _store.InLettura(cn =>
    {
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT valore FROM impostazioni WHERE chiave=$c;";
        cmd.Parameters.AddWithValue("$c", chiave);
        return cmd.ExecuteScalar() as string;
    });

    public void Scrivi(string chiave, string valore, DateTimeOffset quando) => _store.InTransazione((cn, tx) =>
    {
        using var cmd = cn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText =
            @"INSERT INTO impostazioni (chiave,valore,aggiornata_il) VALUES ($c,$v,$q)
ON CONFLICT(chiave) DO UPDATE SET valore=excluded.valore, aggiornata_il=excluded.aggiornata_il;";
        cmd.Parameters.AddWithValue("$c", chiave);
        cmd.Parameters.AddWithValue("$v", valore);
        cmd.Parameters.AddWithValue("$q", quando.ToString("O"));
        return cmd.ExecuteNonQuery();
    });

    public IReadOnlyDictionary<string, string> Tutte() => _store.InLettura(cn =>
    {
        var r = new Dictionary<string, string>(StringComparer.Ordinal);
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT chiave,valore FROM impostazioni ORDER BY chiave;";
        using var lettore = cmd.ExecuteReader();
        while (lettore.Read()) r[lettore.GetString(0)] = lettore.GetString(1);
        return r;
    });

    /// <summary>Versione attiva di TIA: quella che ogni compilazione userà.</summary>
    public VersioneTia Tia => Enum.TryParse(Leggi(ChiaveVersioneTia), true, out VersioneTia v)
        ? v : VersioneTia.NonConfigurata;

    public void ImpostaTia(string valore, DateTimeOffset quando)
    {
        var testo = (valore ?? "").Trim().TrimStart('v', 'V');
        if (!int.TryParse(testo, NumberStyles.None, CultureInfo.InvariantCulture, out var n)
            || !Enum.IsDefined(typeof(VersioneTia), n) || n == (int)VersioneTia.NonConfigurata)
            throw new ArgumentException(
                $"Versione TIA «{valore}» non riconosciuta. Ammesse: {string.Join(", ", VersioniAmmesse)}.");
        Scrivi(ChiaveVersioneTia, ((VersioneTia)n).ToString(), quando);
    }

    public static IReadOnlyList<string> VersioniAmmesse =>
        Enum.GetValues<VersioneTia>().Where(v => v != VersioneTia.NonConfigurata)
            .Select(v => v.ToString()).ToList();

    /// <summary>I crediti sono spenti finché non vengono attivati esplicitamente.</summary>
    public bool CreditiAttivi => Leggi(ChiaveCreditiAttivi) == "1";

    public void ImpostaCrediti(bool attivi, DateTimeOffset quando) =>
        Scrivi(ChiaveCreditiAttivi, attivi ? "1" : "0", quando);

    /// <summary>Moltiplicatore dei crediti, modificabile dall'imprenditore senza toccare
    /// il codice; il valore è salvato in formato invariante.</summary>
    public decimal Moltiplicatore
    {
        get => decimal.TryParse(Leggi(ChiaveMoltiplicatore),
                   NumberStyles.Number, CultureInfo.InvariantCulture, out var m) && m > 0
            ? m
            : MoltiplicatorePredefinito;
    }

    public void ImpostaMoltiplicatore(decimal moltiplicatore, DateTimeOffset quando)
    {
        if (moltiplicatore < 1m || moltiplicatore > 100m)
            throw new ArgumentException("Il moltiplicatore deve stare fra 1 e 100.");
        Scrivi(ChiaveMoltiplicatore,
            moltiplicatore.ToString(CultureInfo.InvariantCulture), quando);
    }

    /// <summary>Registrazione aperta ai clienti paganti: SÌ di default. Chiuderla è una
    /// scelta dell'imprenditore quando l'installazione è a numero chiuso.</summary>
    public bool RegistrazioneAperta => Leggi(ChiaveRegistrazioneAperta) != "0";

    public void ImpostaRegistrazioneAperta(bool aperta, DateTimeOffset quando) =>
        Scrivi(ChiaveRegistrazioneAperta, aperta ? "1" : "0", quando);

    /// <summary>Crediti regalati alla registrazione — modificabili dall'imprenditore.</summary>
    public int CreditiOmaggio =>
        int.TryParse(Leggi(ChiaveCreditiOmaggio),
                     NumberStyles.Integer, CultureInfo.InvariantCulture, out var c) && c >= 0
            ? c
            : CreditiOmaggioPredefiniti;

    public void ImpostaCreditiOmaggio(int crediti, DateTimeOffset quando)
    {
        if (crediti < 0 || crediti > 100_000)
            throw new ArgumentException("I crediti in omaggio devono stare fra 0 e 100.000.");
        Scrivi(ChiaveCreditiOmaggio, crediti.ToString(CultureInfo.InvariantCulture), quando);
    }

    /// <summary>
    /// Cartella delle copie di lavoro dei progetti TIA. Vuota significa «accanto
    /// all'originale».
    /// </summary>
    public string CartellaCopieTia => (Leggi(ChiaveCopieTia) ?? "").Trim();

    public void ImpostaCartellaCopieTia(string? percorso, DateTimeOffset quando)
    {
        percorso = (percorso ?? "").Trim();
        if (percorso.Length > 0)
        {
            if (!Path.IsPathFullyQualified(percorso))
                throw new ArgumentException(
                    "Indica il percorso completo della cartella delle copie di lavoro.",
                    nameof(percorso));
            percorso = Path.TrimEndingDirectorySeparator(Path.GetFullPath(percorso));
        }
        Scrivi(ChiaveCopieTia, percorso, quando);
    }

    /// <summary>
    /// True quando il file sta nella cartella delle copie di lavoro.
    /// </summary>
    public bool ECopiaDiLavoro(string? percorsoProgetto)
    {
        var cartella = CartellaCopieTia;
        if (cartella.Length == 0 || string.IsNullOrWhiteSpace(percorsoProgetto)) return false;
        try
        {
            var file = Path.GetFullPath(percorsoProgetto);
            return file.StartsWith(cartella + Path.DirectorySeparatorChar,
                                   StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    /// <summary>
    /// Modalità simulazione del TIA Portal: spenta finché non viene accesa.
    /// </summary>
    public bool TiaSimulato => Leggi(ChiaveTiaSimulato) == "1";

    public void ImpostaTiaSimulato(bool simulato, DateTimeOffset quando) =>
        Scrivi(ChiaveTiaSimulato, simulato ? "1" : "0", quando);

    /// <summary>
    /// Cartella delle copie di lavoro dell'IDE di <paramref name="costruttore"/>. Vuota
    /// significa «accanto all'originale», come per TIA.
    /// </summary>
    public string CartellaCopie(string costruttore) =>
        (Leggi(costruttore + ".copie") ?? "").Trim();

    public void ImpostaCartellaCopie(string costruttore, string? percorso, DateTimeOffset quando)
    {
        percorso = (percorso ?? "").Trim();
        if (percorso.Length > 0)
        {
            if (!Path.IsPathFullyQualified(percorso))
                throw new ArgumentException(
                    "Indica il percorso completo della cartella delle copie di lavoro.",
                    nameof(percorso));
            percorso = Path.TrimEndingDirectorySeparator(Path.GetFullPath(percorso));
            if (string.Equals(Path.TrimEndingDirectorySeparator(Path.GetPathRoot(percorso) ?? ""),
                              percorso, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException(
                    "La cartella delle copie non puo' essere la radice di un'unita'.",
                    nameof(percorso));
            foreach (var sede in new[]
            {
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
            })
                if (sede.Length > 0 && string.Equals(Path.TrimEndingDirectorySeparator(sede),
                                                     percorso, StringComparison.OrdinalIgnoreCase))
                    throw new ArgumentException(
                        $"La cartella delle copie «{percorso}» e' una cartella dell'utente, "
                        + "dove di solito stanno gli originali: troppo larga per essere un "
                        + "cancello. Crea una cartella solo per le copie di lavoro.",
                        nameof(percorso));
        }
        Scrivi(costruttore + ".copie", percorso, quando);
    }

    /// <summary>
    /// Percorso della DLL del client Rockwell oppure della sua cartella. Vuoto se non
    /// indicato.
    /// </summary>
    public string ClienteRockwell =>
        (Leggi(ChiaveClienteRockwell) ?? "").Trim();

    public void ImpostaClienteRockwell(string? percorso, DateTimeOffset quando)
    {
        percorso = (percorso ?? "").Trim().Trim('"');
        if (percorso.Length > 0 && !Path.IsPathFullyQualified(percorso))
            throw new ArgumentException(
                "Indica il percorso completo della DLL del client o della sua cartella.",
                nameof(percorso));
        Scrivi(ChiaveClienteRockwell, percorso, quando);
    }

    /// <summary>Modalità simulata dell'IDE di <paramref name="costruttore"/>.</summary>
    public void ImpostaSimulato(string costruttore, bool simulato, DateTimeOffset quando) =>
        Scrivi(costruttore + ".simulato", simulato ? "1" : "0", quando);

    /// <summary>
    /// Versione dell'IDE di un costruttore, scritta come la dice l'IDE stesso, per esempio
    /// <c>37.00</c>, <c>V2.6</c> o <c>3.5.22.30</c>.
    /// </summary>
    public string VersioneIde(string costruttore) =>
        (Leggi(costruttore + ".versione") ?? "").Trim();

    public void ImpostaVersioneIde(string costruttore, string? versione, DateTimeOffset quando)
    {
        versione = (versione ?? "").Trim();
        // Un numero di versione contiene almeno una cifra e sta in cifre, lettere,
        // punti, trattini e trattini bassi.
        if (versione.Length > 0 && (versione.Length > 40
            || !versione.Any(char.IsAsciiDigit)
            || !versione.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_')))
            throw new ArgumentException(
                $"«{versione}» non e' una versione: si scrive come la dice l'IDE, per "
                + "esempio 37.00, V2.6 o 3.5.22.30.",
                nameof(versione));
        Scrivi(costruttore + ".versione", versione, quando);
    }

    /// <summary>
    /// Eseguibile dell'IDE di un costruttore, se l'imprenditore ne ha fissato uno
    /// esplicito. Vuoto significa «non indicato».
    /// </summary>
    public string EseguibileIde(string costruttore) =>
        (Leggi(costruttore + ".eseguibile") ?? "").Trim();

    public void ImpostaEseguibileIde(string costruttore, string? percorso, DateTimeOffset quando)
    {
        percorso = (percorso ?? "").Trim().Trim('"');
        if (percorso.Length > 0)
        {
            if (!Path.IsPathFullyQualified(percorso))
                throw new ArgumentException(
                    "Indica il percorso completo dell'eseguibile dell'IDE.",
                    nameof(percorso));
            if (!percorso.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException(
                    "L'eseguibile dell'IDE e' un file .exe (CODESYS.exe, LogicBuilder.exe, "
                    + "LogicBuilderShell.exe).",
                    nameof(percorso));
        }
        Scrivi(costruttore + ".eseguibile", percorso, quando);
    }

    /// <summary>
    /// Profilo utente dell'IDE di un costruttore. Vuoto significa che non ne è stato
    /// indicato alcuno.
    /// </summary>
    public string ProfiloIde(string costruttore) =>
        (Leggi(costruttore + ".profilo") ?? "").Trim();

    public void ImpostaProfiloIde(string costruttore, string? profilo, DateTimeOffset quando)
    {
        profilo = (profilo ?? "").Trim();
        if (profilo.Contains('"'))
            throw new ArgumentException(
                "Il nome del profilo non puo' contenere virgolette.",
                nameof(profilo));
        Scrivi(costruttore + ".profilo", profilo, quando);
    }

    /// <summary>
    /// Cartella degli schemi di Control Expert. Vuoto significa «non indicata».
    /// </summary>
    public string SchemiControlExpert =>
        (Leggi("schneider-control-expert.schemi") ?? "").Trim();

    public void ImpostaSchemiControlExpert(string? cartella, DateTimeOffset quando)
    {
        cartella = (cartella ?? "").Trim().Trim('"');
        if (cartella.Length > 0 && !Path.IsPathFullyQualified(cartella))
            throw new ArgumentException(
                "Indica il percorso completo della cartella degli schemi.",
                nameof(cartella));
        Scrivi("schneider-control-expert.schemi", cartella, quando);
    }
}
