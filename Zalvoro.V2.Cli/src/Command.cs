/*
 * Turns one raw terminal line into a Comando without running anything. Analizza trims the line,
 * then sends empty lines, lines starting with "//" and lines without a leading slash to
 * Verbo.Messaggio. For other slash lines it splits the text after the slash with Spezza, maps the
 * first word to a Verbo and keeps the remaining words as arguments. Elenco is display text only:
 * Analizza never reads it, so a new command needs its enum value, its switch arm and its Elenco
 * row added separately.
 */
namespace Zalvoro.V2.Cli;

/// <summary>Verbi riconosciuti nel terminale. Si aggiungono insieme ai relativi comandi.</summary>
public enum Verbo
{
    /// <summary>
    /// Messaggio covers both an empty line and any line not handled as a slash command, so handlers
    /// must expect an empty Testo.
    /// </summary>
    Messaggio,
    Aiuto,
    Stato,
    Progetti,
    NuovoProgetto,
    Costruttore,
    Plc,
    Conversazioni,
    NuovaConversazione,
    Fonti,
    Importa,
    Intensita,
    Artefatti,
    Domande,
    Fatti,
    Conoscenza,
    Cpu,
    Permessi,
    Registro,
    Riprendi,
    Accedi,
    Conto,
    Ricarica,
    ImpostazioniComando,
    Aggiornamenti,
    Azienda,
    Anagrafica,
    Fatture,
    PasswordComando,
    Utenti,
    Accredita,
    LicenzaComando,
    ProvaComando,
    Esci,
    /// <summary>
    /// Sconosciuto is for slash lines whose first word matches no alias, and for a bare "/" that
    /// leaves nothing to split.
    /// </summary>
    Sconosciuto,
}

/// <summary>
/// Una riga inserita nel terminale. Le righe che iniziano per barra sono comandi del terminale;
/// ogni altra riga è il messaggio al criterio dell'intensità in vigore.
/// </summary>
public sealed record Comando(Verbo Verbo, string Testo, IReadOnlyList<string> Argomenti)
{
    /// <summary>Argomento per posizione, o null se manca.</summary>
    public string? Arg(int i) => i < Argomenti.Count ? Argomenti[i] : null;

    /// <summary>Gli argomenti da una posizione in poi, riuniti con spazio: un percorso scritto senza virgolette.</summary>
    public string Coda(int da) => string.Join(' ', Argomenti.Skip(da));
}

public static class Comandi
{
    /// <summary>
    /// Pairs of usage and description in display order. Each command appears under one name only,
    /// so aliases such as /help, /s7 or /crediti are not listed here.
    /// </summary>
    public static readonly IReadOnlyList<(string Comando, string Descrizione)> Elenco =
    [
        ("/aiuto", "questo elenco"),
        ("/stato", "stato del servizio locale, fornitore e intensità disponibili"),
        ("/progetti [n]", "elenca i progetti, oppure apre l'n-esimo"),
        ("/nuovo <nome>", "crea un progetto e lo apre"),
        ("/costruttore [id]", "costruttore dei PLC del progetto aperto (siemens, rockwell, …); con l'id lo cambia"),
        ("/conversazioni [n]", "elenca le conversazioni del progetto, oppure apre l'n-esima"),
        ("/nuova [titolo]", "apre una nuova conversazione"),
        ("/fonti", "documenti importati nel progetto"),
        ("/importa <percorso> [revisione]", "importa un documento o un sorgente"),
        ("/cpu [host rack slot [porta]]", "mostra o dichiara la CPU S7; /cpu rimuovi la toglie"),
        ("/plc [configura file.json | rimuovi | test file.json [indirizzo tipo]]", "PLC / Comunicazione: marca con /costruttore, famiglia e protocollo persistenti; test in sola lettura"),
        ("/intensita [livello]", "mostra o cambia l'intensità del lavoro"),
        ("/artefatti", "artefatti prodotti"),
        ("/domande", "domande aperte registrate"),
        ("/fatti", "fatti del progetto, con provenienza"),
        ("/conoscenza [attiva|disattiva|stato|invia id]", "partecipazione automatica facoltativa; bozze e invio manuale del testo libero"),
        ("/permessi", "permessi concessi e loro stato"),
        ("/registro [n]", "ultimi n eventi della conversazione (predefinito 20)"),
        ("/accedi [email]", "accesso con email e password; /accedi esci per uscire"),
        ("/conto", "saldo dei crediti e ultimi movimenti"),
        ("/ricarica [pacchetto]", "tagli di ricarica e apertura del pagamento"),
        ("/impostazioni [...]", "versione TIA, IDE e copie degli altri costruttori, crediti, ricarico, tariffe"),
        ("/azienda", "dati fiscali di chi emette le fatture"),
        ("/anagrafica", "dati di fatturazione del tuo conto"),
        ("/fatture [numero]", "fatture emesse; con il numero salva XML e stampa"),
        ("/password", "cambia la password del conto collegato"),
        ("/utenti [email ruolo]", "elenca i conti; con email e ruolo cambia il ruolo (titolare)"),
        ("/accredita <email> <crediti> <motivo>", "rettifica i crediti di un conto (titolare)"),
        ("/aggiornamenti", "controlla se c'è una versione nuova"),
        ("/licenza [file]", "la licenza firmata di questa postazione e il codice macchina; con un file lo carica"),
        ("/prova [progetto]", "attiva la prova di 7 giorni, o la lega al progetto aperto"),
        ("/riprendi", "riprende l'ultima attività in pausa"),
        ("/esci", "chiude"),
    ];

    /// <summary>Interpreta una riga. Non esegue nulla: il guscio decide cosa farne.</summary>
    public static Comando Analizza(string riga)
    {
        // A null line is treated as empty; surrounding whitespace is dropped before any slash
        // check, so "  /stato" is still a command.
        var testo = (riga ?? "").Trim();
        // An empty or all-whitespace line yields Messaggio with empty text, leaving the caller to
        // decide whether to ignore it.
        if (testo.Length == 0) return new Comando(Verbo.Messaggio, "", Array.Empty<string>());

        // Una barra doppia manda un testo che comincia per barra: percorsi, formule, righe di codice.
        if (testo.StartsWith("//", StringComparison.Ordinal))
            return new Comando(Verbo.Messaggio, testo[1..], Array.Empty<string>());

        // Only the first slash of a double slash is removed above, so "//x y" becomes the message
        // "/x y"; any line without a leading slash is the trimmed text itself.
        if (!testo.StartsWith('/'))
            return new Comando(Verbo.Messaggio, testo, Array.Empty<string>());

        // The slash is stripped before splitting. "/" alone or '/""' gives no words, because
        // quotes are dropped and empty words are never emitted.
        var parti = Spezza(testo[1..]);
        if (parti.Count == 0) return new Comando(Verbo.Sconosciuto, testo, Array.Empty<string>());

        // Arguments are every word after the verb, already unquoted, so a quoted path with spaces
        // arrives as one element.
        var arg = parti.Skip(1).ToList();
        // The lower-invariant match makes "/AIUTO" and "/Aiuto" equivalent. The accented
        // "intensità" is accepted beside "intensita", and several aliases can lead to the same
        // Verbo.
        var verbo = parti[0].ToLowerInvariant() switch
        {
            "aiuto" or "help" or "?" => Verbo.Aiuto,
            "stato" => Verbo.Stato,
            "progetti" => Verbo.Progetti,
            "nuovo" => Verbo.NuovoProgetto,
            "marca" or "costruttore" => Verbo.Costruttore,
            "plc" or "comunicazione" => Verbo.Plc,
            "chat" or "conversazioni" => Verbo.Conversazioni,
            "nuova" => Verbo.NuovaConversazione,
            "fonti" or "documenti" => Verbo.Fonti,
            "importa" => Verbo.Importa,
            "cpu" or "s7" => Verbo.Cpu,
            "intensita" or "intensità" => Verbo.Intensita,
            "artefatti" => Verbo.Artefatti,
            "domande" => Verbo.Domande,
            "fatti" => Verbo.Fatti,
            "conoscenza" => Verbo.Conoscenza,
            "permessi" => Verbo.Permessi,
            "registro" => Verbo.Registro,
            "riprendi" => Verbo.Riprendi,
            "accedi" => Verbo.Accedi,
            "conto" => Verbo.Conto,
            "ricarica" or "crediti" => Verbo.Ricarica,
            "impostazioni" => Verbo.ImpostazioniComando,
            "azienda" => Verbo.Azienda,
            "anagrafica" => Verbo.Anagrafica,
            "fatture" or "fattura" => Verbo.Fatture,
            "password" => Verbo.PasswordComando,
            "conti" or "utenti" => Verbo.Utenti,
            "accredita" => Verbo.Accredita,
            "versione" or "aggiornamenti" => Verbo.Aggiornamenti,
            "licenza" => Verbo.LicenzaComando,
            "prova" => Verbo.ProvaComando,
            "esci" or "exit" or "quit" => Verbo.Esci,
            _ => Verbo.Sconosciuto,
        };
        // Testo keeps the whole trimmed line, slash included. Coda rejoins arguments with single
        // spaces, so repeated spaces in an unquoted path collapse.
        return new Comando(verbo, testo, arg);
    }

    /// <summary>
    /// Divide una riga in parole. Le virgolette tengono unito un percorso con spazi; la virgoletta
    /// stessa non entra negli argomenti, come nei comandi dei guscio.
    /// </summary>
    public static IReadOnlyList<string> Spezza(string riga)
    {
        // Each word is built in corrente and flushed on whitespace outside quotes or at the end.
        var parti = new List<string>();
        var corrente = new System.Text.StringBuilder();
        // Quote state toggles on every double quote. An unclosed quote keeps the rest of the line,
        // spaces included, as one word.
        var citata = false;
        foreach (var c in riga)
        {
            // Quote characters are never kept, and there is no escape for a literal quote. For
            // example, 'a"b c"d' becomes the single word "ab cd".
            if (c == '"') { citata = !citata; continue; }
            if (char.IsWhiteSpace(c) && !citata)
            {
                // Consecutive whitespace only flushes a non-empty word, so runs of spaces never
                // produce empty arguments.
                if (corrente.Length > 0) { parti.Add(corrente.ToString()); corrente.Clear(); }
                continue;
            }
            corrente.Append(c);
        }
        // Flushes the last word. 'importa "C:\Doc Nuovi\a.pdf" 2' gives ["importa", "C:\Doc
        // Nuovi\a.pdf", "2"].
        if (corrente.Length > 0) parti.Add(corrente.ToString());
        return parti;
    }
}
