/*
 * Builds the Italian texts shown when the licence or trial stops or limits the agent, and decides
 * which permission effects a work mode may grant without a person. MessaggiDelCancello assembles
 * its messages from shared pieces: DatiRestano, Rimedio, LeLicenzeELaRete and the price pointer L.
 * Dates go through Fine and Data, which convert to local time and take month names from Mesi.
 * Caller-supplied details pass through Senza so they fit mid-sentence. Modalita removes
 * PhysicalOperation from the effects Consentite allows for a mode. It recognises grants a mode
 * wrote by matching GrantedBy against the text ConcessoDa produces.
 */
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Local;

/// <summary>I messaggi del cartello della licenza e della prova.</summary>
public static class MessaggiDelCancello
{
    /// <summary>
    /// A complete sentence that several messages insert between their own sentences, so it keeps
    /// its final full stop.
    /// </summary>
    public const string DatiRestano =
        "Progetti, conversazioni e fonti restano qui: si aprono, si leggono e non si cancella niente.";

    public const string NotaProvaWindows =
        "La prova di Zalvoro invece non si sposta: con il codice nuovo lo stesso conto non ne riceve un'altra.";

    /// <summary>
    /// Used when neither the motherboard serial nor the Windows installation id can be read, so
    /// there is no fingerprint to bind any licence to, the trial included.
    /// </summary>
    public const string ImprontaIllegibile =
        "Non riesco a leggere né il numero di serie della scheda madre di questo PC né l'identificativo di installazione " +
        "di Windows, quindi qui non si può verificare nessuna licenza, neanche la prova, e l'agente non lavora. " +
        "Progetti, conversazioni e fonti restano qui e si leggono. Scrivici: su questo PC la licenza va legata in un " +
        "altro modo, e oggi quel modo non c'è.";

    /// <summary>
    /// Separate from ImprontaIllegibile because a failed read may succeed later, so the text
    /// suggests retrying instead of writing in.
    /// </summary>
    public const string LetturaDelSerialeFallita =
        "Non sono riuscito a leggere il numero di serie della scheda madre di questo PC: la lettura non è riuscita, e " +
        "questo non vuol dire che il seriale manchi. Finché non si legge qui non si può verificare nessuna licenza, " +
        "neanche la prova, e l'agente non lavora. Progetti, conversazioni e fonti restano qui e si leggono. Riprova fra " +
        "un minuto o riavvia Zalvoro; se si ripete, scrivici.";

    public const string SenzaChiave =
        "Questa copia di Zalvoro è stata costruita senza la chiave con cui si verificano le licenze, quindi qui nessuna " +
        "licenza vale e l'agente non lavora. Progetti, conversazioni e fonti restano qui e si leggono.";

    /// <summary>
    /// A lowercase fragment with no final full stop, shaped like the motivo argument of
    /// NessunaValida, which adds its own punctuation after it.
    /// </summary>
    public const string ProvaDiUnAltraMacchina = "è una prova attivata su un'altra macchina, e la prova non si sposta";

    public const string GiaUnaLicenza =
        "Su questa postazione c'è già una licenza di Zalvoro valida: la prova non serve, e chiederla la consumerebbe per niente.";

    public const string NienteDaLegare =
        "Su questa postazione vale una licenza, non una prova di Zalvoro: non c'è niente da legare, e l'agente lavora su ogni progetto.";

    public const string SenzaPortale =
        "Per questa postazione non è configurato nessun portale: usa «--portale <indirizzo>», oppure attiva la prova " +
        "dall'area riservata del sito e caricala con «/licenza <file>».";

    /// <summary>
    /// A parenthetical pointer to prices, inserted in every message that suggests a paid licence.
    /// </summary>
    private static string L => "i prezzi sono sul sito";

    /// <summary>
    /// Formats the date and the 24-hour time. A null date gives "(senza data)", so callers can pass
    /// an unknown end without checking it.
    /// </summary>
    public static string Fine(DateTimeOffset? quando)
    {
        if (quando is not { } t) return "(senza data)";
        // Converts to the PC's local zone so the day shown matches the user's calendar even when
        // the timestamp carries another offset.
        var l = t.ToLocalTime();
        // Month runs from 1 to 12, so subtracting 1 indexes the twelve-entry Mesi. For month 3
        // this gives "marzo", followed by "alle" and the HH:mm time.
        return $"{l.Day} {Mesi[l.Month - 1]} {l.Year} alle {l:HH:mm}";
    }

    /// <summary>
    /// Same as Fine without the time, for events where only the day matters.
    /// </summary>
    public static string Data(DateTimeOffset? quando)
    {
        if (quando is not { } t) return "(senza data)";
        var l = t.ToLocalTime();
        return $"{l.Day} {Mesi[l.Month - 1]} {l.Year}";
    }

    /// <summary>Quello che si può fare per uscire dallo stato in cui si è: chiedere la licenza e/o attivare la prova.</summary>
    public static string Rimedio(bool collegata, string portale, string codice, string fonte = "")
    {
        // A workstation with no portal connection cannot request the trial itself. It gets the
        // manual path instead: activate in the reserved area with the machine code, then load the
        // downloaded file. A connected one is pointed to the account panel or «/prova».
        if (!collegata)
            return $"Per lavorare serve una licenza, che si chiede dal modulo del sito {portale} ({L}); oppure la prova di " +
                "7 giorni — un progetto, modulo Officina compreso, una volta sola per conto e per macchina —, che si " +
                $"attiva dall'area riservata di {portale} con il codice macchina {ConLaFonte(codice, fonte)}: il file si " +
                $"carica con «Carica la licenza» nella chat o con «/licenza <file>» nel terminale. La prova ha bisogno che questo PC raggiunga {portale}.";
        return $"Per lavorare serve una licenza, che si chiede dal modulo del sito {portale} ({L}); oppure la prova di " +
               "7 giorni — un progetto, modulo Officina compreso, una volta sola per conto e per macchina —, che si attiva dal pannello del conto o con «/prova» nel terminale.";
    }

    /// <summary>
    /// Appends the fonte in parentheses only when it is not blank. For example, codice "C" with
    /// fonte "F" gives "C (F)", and a blank fonte leaves just "C".
    /// </summary>
    private static string ConLaFonte(string codice, string fonte)
        => string.IsNullOrWhiteSpace(fonte) ? codice : codice + " (" + fonte + ")";

    public static string NessunaLicenza(bool collegata, string portale, string codice, string fonte = "")
        => $"Su questa postazione non c'è una licenza di Zalvoro, e senza licenza l'agente non lavora. {DatiRestano} " +
           Rimedio(collegata, portale, codice, fonte);

    /// <summary>
    /// The motivo goes through Senza, so a caller's trailing full stop does not double up with the
    /// ". " that follows it.
    /// </summary>
    public static string NessunaValida(string motivo, bool collegata, string portale, string codice, string fonte = "")
        => $"Su questa postazione non c'è una licenza di Zalvoro che valga: {Senza(motivo)}. Senza licenza l'agente non lavora. " +
           $"{DatiRestano} {Rimedio(collegata, portale, codice, fonte)}";

    /// <summary>
    /// Unlike Rimedio, this offers no trial path, since the text states a trial is never renewed.
    /// </summary>
    public static string ProvaFinita(DateTimeOffset? fine, string portale)
        => $"La prova di Zalvoro su questa postazione è finita il {Fine(fine)}, e l'agente non lavora più. " +
           $"{DatiRestano} La prova è una per conto e una per macchina e non si rinnova: per continuare serve " +
           $"una licenza, che si chiede dal modulo del sito {portale} ({L}).";

    /// <summary>
    /// Two lowercase reasons, shaped like a motivo. When the clock is behind the last signed time,
    /// elapsed time cannot be measured. Otherwise the seven-day offline tolerance from that time
    /// has run out.
    /// </summary>
    public static string OraDellaLicenzaVecchia(DateTimeOffset ultima, bool orologioIndietro = false) =>
        orologioIndietro
            ? "l'orologio di questo PC è indietro rispetto all'ultima ora firmata dal portale, del " + Data(ultima) +
              ": con l'orologio indietro non si sa quanto tempo è passato da quell'ora, quindi una licenza con " +
              "scadenza non fa lavorare l'agente finché il portale non risponde"
            : "l'ultima ora firmata dal portale è del " + Data(ultima) + ", più di 7 giorni fa: senza risposta del " +
              "portale una licenza con scadenza fa lavorare l'agente fino a 7 giorni da quell'ora, quindi adesso " +
              "l'agente non lavora finché il portale non risponde";

    /// <summary>
    /// Builds the message in two parts. base_ explains the seven-day tolerance and where the last
    /// signed time came from, and adesso says what the portal is doing now.
    /// </summary>
    public static string PortaleMutoPerLaLicenza(string portale, DateTimeOffset ultima, int giorni, string dettaglio, bool haRisposto,
        bool ultimaDalPortale = true, bool orologioIndietro = false)
    {
        // orologioIndietro is checked first and overrides ultimaDalPortale. When the last signed
        // time comes from the licence instead of a portal reply, the text says no portal time has
        // arrived yet.
        var base_ =
            "Questa licenza di Zalvoro ha una scadenza, e la scadenza si giudica con l'ora del portale, non con l'orologio di questo PC. " +
            "Senza risposta del portale si lavora fino a 7 giorni dall'ultima ora firmata: " +
            (orologioIndietro
                ? "l'orologio di questo PC è indietro rispetto all'ultima ora firmata dal portale, del " + Data(ultima) + ", " +
                  "e con l'orologio indietro non si sa quanto tempo è passato da allora. "
                : ultimaDalPortale
                    ? $"l'ultima che questa postazione ha è del {Data(ultima)}, {giorni} giorni fa. "
                    : "questa postazione non ha ancora ricevuto un'ora dal portale; l'ultima ora firmata che ha è quella " +
                      $"della licenza, del {Data(ultima)}, {giorni} giorni fa. ");
        // When the portal did not answer, the days-since wording appears only if the last time
        // came from the portal and the clock is not behind. When it did answer, it refused. In
        // every branch, dettaglio is added only when it is not blank.
        var adesso = !haRisposto
            ? (ultimaDalPortale && !orologioIndietro
                ? $"Il portale ({portale}) non dà un'ora a questa postazione da {giorni} giorni" +
                  (string.IsNullOrWhiteSpace(dettaglio) ? "" : $", e adesso non risponde ({Senza(dettaglio)})") + ": " +
                  "collegati a Internet, e appena il portale risponde l'agente torna a lavorare. "
                : $"Il portale ({portale}) non ha risposto" + (string.IsNullOrWhiteSpace(dettaglio) ? "" : $" ({Senza(dettaglio)})") + ": " +
                  "collegati a Internet, e appena il portale risponde l'agente torna a lavorare. ")
            : $"Il portale ({portale}) ha risposto di no" + (string.IsNullOrWhiteSpace(dettaglio) ? "" : $": {Senza(dettaglio)}") + ". " +
              "Finché il portale dice di no l'agente non lavora. ";
        // The same closing in every case, reminding that data stays readable and licences without
        // expiry need no network.
        return base_ + adesso + "Progetti, conversazioni e fonti restano qui e si leggono. " +
               "Le licenze senza scadenza non hanno bisogno della rete.";
    }

    /// <summary>
    /// Returns an empty string unless the licence is valid, within the offline tolerance, and has
    /// both an offline deadline and a last signed time. The pattern also binds those two values for
    /// the text.
    /// </summary>
    public static string OraDelPortaleDellaLicenza(StatoLicenzaZalvoro s)
    {
        if (s is not { Vale: true, OltreLaTolleranzaOffline: false, SenzaPortaleFinoAl: { } fine, UltimaOraFirmata: { } firmata })
            return "";
        // The time counts as just received only when the portal paid it and SenzaPortaleDa is
        // present and below OraDelPortale.OgniQuanto.
        var fresca = s.OraPagataDalPortale && s.SenzaPortaleDa is { } da && da < OraDelPortale.OgniQuanto;
        // UltimaOraDaRisposta chooses between a time from a portal reply and the licence's own
        // signed time. Both wordings end with the offline deadline.
        return (s.UltimaOraDaRisposta
                    ? "ultima ora del portale: " + Fine(firmata) + (fresca ? " (appena ricevuta)" : "")
                    : "nessuna ora ricevuta dal portale: l'ultima ora firmata è quella della licenza, " + Fine(firmata)) +
               "; senza risposta si lavora fino al " + Fine(fine);
    }

    /// <summary>
    /// Used when the trial is bound to a named project present here: it refuses the new project and
    /// repeats the end date.
    /// </summary>
    public static string SecondoProgetto(string progetto, DateTimeOffset? fine)
        => $"Con la prova di Zalvoro si lavora su un progetto solo, e questa prova è già legata a «{progetto}»: non creo " +
           $"un secondo progetto. Puoi continuare su «{progetto}» fino al {Fine(fine)}. Con una licenza i progetti non " +
           $"hanno limite ({L}).";

    /// <summary>
    /// A property, with no project name or date, for a trial bound to a project missing from this
    /// data folder.
    /// </summary>
    public static string SecondoProgettoLegatoAltrove =>
        "Con la prova di Zalvoro si lavora su un progetto solo, e questa prova è già legata a un progetto che in questa " +
        "cartella dati non c'è: non creo un secondo progetto, e qui l'agente non lavora su nessun progetto con " +
        $"questa prova. {DatiRestano} Con una licenza i progetti non hanno limite ({L}).";

    /// <summary>
    /// Reserved means the binding is waiting for portal confirmation, so creation is refused even
    /// before it is final.
    /// </summary>
    public static string SecondoProgettoPrenotato(string progetto, DateTimeOffset? fine)
        => $"Con la prova di Zalvoro si lavora su un progetto solo, e questa prova è prenotata per {progetto}: il legame " +
           $"aspetta la conferma del portale, e non creo un secondo progetto. Se il portale lo conferma, l'agente lavora " +
           $"su quello fino al {Fine(fine)}. Con una licenza i progetti non hanno limite ({L}).";

    /// <summary>
    /// progetto is inserted as given, without guillemets, matching the output of NomeDelLegato,
    /// which adds them itself. questo gets them here.
    /// </summary>
    public static string AltroProgetto(string progetto, string questo)
        => $"Con la prova di Zalvoro l'agente lavora su un progetto solo, e questa prova è legata a {progetto}. " +
           $"«{questo}» resta qui e si apre, ma l'agente non ci lavora. Con una licenza i progetti non hanno limite ({L}).";

    /// <summary>Il nome del progetto legato in un messaggio; «un progetto che in questa cartella dati non c'è», se non si sa.</summary>
    public static string NomeDelLegato(string? nome)
        => nome is { Length: > 0 } n ? "«" + n + "»" : "un progetto che in questa cartella dati non c'è";

    /// <summary>
    /// Asks for the one-time choice, warning that it is final and limits the agent to that project
    /// until the end date.
    /// </summary>
    public static string DaLegare(string questo, DateTimeOffset? fine)
        => $"La prova di Zalvoro vale per un progetto solo, e non l'hai ancora scelto. Se la leghi a «{questo}», l'agente " +
           $"lavora su «{questo}» fino al {Fine(fine)} e su nessun altro, e la scelta non si cambia. Gli altri progetti " +
           "restano qui e si leggono.";

    /// <summary>
    /// The trial needs the portal's time, so an unreachable portal stops trial work. The closing
    /// reminds that licences keep working offline.
    /// </summary>
    public static string OraNonDisponibile(string portale, string dettaglio) =>
        "La prova di Zalvoro si giudica con l'ora del portale, non con l'orologio di questo PC, e il portale " +
        $"({portale}) non risponde{(string.IsNullOrWhiteSpace(dettaglio) ? "" : ": " + Senza(dettaglio))}. " +
        "Finché non risponde l'agente non lavora con la prova. Progetti, conversazioni e fonti restano qui e si leggono. " +
        LeLicenzeELaRete;

    /// <summary>
    /// Shared closing that contrasts licences with the trial: those without expiry ignore the
    /// network, those with one tolerate seven days.
    /// </summary>
    private static string LeLicenzeELaRete =>
        "Le licenze senza scadenza non hanno bisogno della rete, e quelle con scadenza lavorano fino a 7 giorni senza risposta del portale (" + L + ").";

    /// <summary>
    /// Same layout as OraNonDisponibile, but for an explicit refusal instead of silence.
    /// </summary>
    public static string RifiutoDelPortale(string portale, string dettaglio) =>
        "La prova di Zalvoro si giudica con l'ora del portale, non con l'orologio di questo PC, e il portale " +
        $"({portale}) ha risposto di no{(string.IsNullOrWhiteSpace(dettaglio) ? "" : ": " + Senza(dettaglio))}. " +
        $"Finché il portale dice di no l'agente non lavora con la prova. Progetti, conversazioni e fonti restano qui e si leggono. {LeLicenzeELaRete}";

    /// <summary>
    /// annullata only picks the word, "annullata" or "revocata"; the rest of the text is the same.
    /// </summary>
    public static string ProvaRevocata(bool annullata, DateTimeOffset? quando)
        => $"Il portale dice che questa prova di Zalvoro è stata {(annullata ? "annullata" : "revocata")} il {Data(quando)}, " +
           $"e l'agente non lavora più con lei. Progetti, conversazioni e fonti restano qui e si leggono. Per sapere perché, scrivici.";

    /// <summary>
    /// A cancelled activation can be fixed by loading an updated file, so it gets that advice. A
    /// suspension or revocation depends on the subscription state instead.
    /// </summary>
    public static string LicenzaPagataChiusa(bool annullata, DateTimeOffset? quando)
        => annullata
            ? $"L'attivazione di questa postazione è stata annullata sul portale il {Data(quando)}, e l'agente non lavora più con questo file. " +
              $"{DatiRestano} Se hai spostato o riattivato la licenza, scarica il file aggiornato dal portale e caricalo qui."
            : $"Il portale dice che questa licenza di Zalvoro è sospesa o revocata dal {Data(quando)}, e l'agente non lavora finché non torna attiva. " +
              $"{DatiRestano} Controlla lo stato dell'abbonamento sul portale, oppure scrivici.";

    /// <summary>
    /// A folder that cannot be read leaves the licence state unknown, and an unknown state blocks
    /// the agent.
    /// </summary>
    public static string CartellaIllegibile(string cartella, string errore) =>
        $"Non riesco a leggere la cartella {cartella} ({Senza(errore)}), quindi non so se c'è una licenza di Zalvoro, " +
        "e finché non lo so l'agente non lavora. Controlla che nessun programma la tenga bloccata e che " +
        "l'utente di Windows possa leggerla. Progetti e conversazioni non sono stati toccati.";

    /// <summary>
    /// The licence is rejected as a whole because one of its limits cannot be enforced, so the text
    /// asks for an update.
    /// </summary>
    public static string LimiteNonApplicabile(string file) =>
        "La licenza «" + file + "» contiene un limite che questa versione di Zalvoro non sa applicare, " +
        "quindi qui non la uso. Aggiorna Zalvoro, oppure scrivici.";

    /// <summary>
    /// A question asked before creating the project, since the binding cannot be changed
    /// afterwards.
    /// </summary>
    public static string ConfermaProgetto(string questo, DateTimeOffset? fine) =>
        $"Con la prova, «{questo}» sarà il progetto su cui l'agente lavora fino al {Fine(fine)}, e su nessun altro; " +
        "la scelta non si cambia. Lo creo?";

    /// <summary>
    /// For a project just created whose binding the portal rejected; the project is kept.
    /// </summary>
    public static string LegataAltrove(string questo) =>
        $"«{questo}» è stato creato, ma il portale dice che questa prova è già legata a un altro progetto, forse da " +
        $"un'altra cartella dati. L'agente non lavora su «{questo}»; il progetto resta qui e non si cancella niente.";

    /// <summary>
    /// The variant for a project that already existed, so it does not say it was created.
    /// </summary>
    public static string LegataAltroveGiaPresente(string questo) =>
        $"Il portale dice che questa prova è già legata a un altro progetto, forse da un'altra cartella dati. " +
        $"L'agente non lavora su «{questo}»; il progetto resta qui e non si cancella niente.";

    /// <summary>Il cartello del caricamento, quando in uso non è la copia caricata.</summary>
    public static string DopoIlCaricamento(StatoLicenzaZalvoro caricata, StatoLicenzaZalvoro inUso)
    {
        // Nothing to report when the file just loaded is the one in use.
        if (inUso.File == caricata.File)
            return "";
        // A loaded trial is ignored when a valid licence that is not trial-only is in use, because
        // the trial adds nothing on top of it.
        if (caricata.Corpo?.Prova == true && inUso.Vale && !inUso.SoloProva)
            return "La prova è salvata ma non conta: con una licenza pagata valida la prova non dà né moduli né limiti, " +
                   "e in uso resta la licenza pagata.";
        // Any other case involving a trial, loaded or in use: only one trial counts, and modules
        // do not add up.
        if (caricata.Corpo?.Prova == true || inUso.SoloProva)
            return "Il file è salvato, ma in uso resta un'altra prova di Zalvoro: fra due prove ne vale una sola, e i moduli non si sommano.";
        // Otherwise both are licences. The stronger one is in use, and the modules of both apply.
        return "Nella cartella c'è una licenza che vale di più — dura di più o è più recente — ed è quella in uso. " +
               "I moduli di tutte e due valgono.";
    }

    /// <summary>
    /// Shown when asking for the trial from an unconnected workstation, pointing to the manual
    /// activation with the machine code.
    /// </summary>
    public static string NonCollegata(string portale, string codice, string fonte = "")
        => $"Questa postazione non è collegata al portale, quindi la prova non si chiede da qui: attivala dall'area " +
           $"riservata di {portale} con il codice macchina {ConLaFonte(codice, fonte)} e carica il file che scarichi.";

    public static string GiaLaProva(DateTimeOffset? fine) => "La prova è già attiva su questa postazione, fino al " + Fine(fine) + ".";

    /// <summary>
    /// The trial exists, but without a portal time its end cannot be compared, so the text cannot
    /// say whether it is still running.
    /// </summary>
    public static string GiaLaProvaDaVerificare(DateTimeOffset? fine) =>
        "Su questa postazione c'è già la prova di Zalvoro, che finisce il " + Fine(fine) + "; il portale non ha ancora dato l'ora, " +
        "quindi non so se è ancora in corso. Chiederla di nuovo non ne dà un'altra: la prova è una per conto e una per macchina.";

    /// <summary>
    /// TrimEnd drops the trailing space left when the detail is blank.
    /// </summary>
    public static string NonPartita(string portale, string dettaglio) =>
        ("Il portale non risponde (" + portale + "): la richiesta non è partita e non è cambiato niente. " + Senza(dettaglio)).TrimEnd();

    /// <summary>
    /// The request left but no reply arrived. Asking again is suggested because the text says the
    /// portal returns the same trial.
    /// </summary>
    public static string EsitoIncerto(string portale) =>
        "Ho mandato la richiesta al portale (" + portale + "), ma la risposta non è arrivata: non so se la prova è stata attivata. " +
        "Chiedila di nuovo: se il portale l'ha già attivata, ti ridà la stessa, senza consumarne un'altra.";

    /// <summary>
    /// For a fresh trial not yet bound: the first project created, or one chosen among the existing
    /// ones, becomes its project.
    /// </summary>
    public static string Attivata(DateTimeOffset? fine, string portale) =>
        "Prova di Zalvoro attivata su questa postazione fino al " + Fine(fine) +
        ": un progetto, modulo Officina compreso. Il progetto della prova sarà il primo che crei, oppure quello che scegli " +
        "fra quelli che ci sono già. Mentre lavori, Zalvoro chiede l'ora a " + portale + ".";

    /// <summary>
    /// When legata is false the binding is only reserved. When it is true, qui says whether the
    /// bound project is in this data folder.
    /// </summary>
    public static string AttivataGiaLegata(DateTimeOffset? fine, string portale, string progetto, bool legata, bool qui) =>
        "Prova di Zalvoro attivata su questa postazione fino al " + Fine(fine) + ": un progetto, modulo Officina compreso. " +
        (!legata
            ? "Questa prova è già prenotata per " + progetto + ": il legame aspetta la conferma del portale. "
            : qui
                ? "Questa prova è già legata a " + progetto + ": l'agente lavora solo su quello, e la scelta non si cambia. "
                : "Questa prova è già legata a " + progetto + ", e la scelta non si cambia: qui l'agente non lavora su nessun progetto con questa prova. ") +
        "Mentre lavori, Zalvoro chiede l'ora a " + portale + ".";

    /// <summary>
    /// The portal issued the trial but writing it failed, so the advice is to fix the folder and
    /// ask again.
    /// </summary>
    public static string ProvaNonScritta(string cartella, string errore) =>
        $"Il portale ha emesso la prova, ma non riesco a scriverla in {cartella} ({Senza(errore)}). Controlla che " +
        "nessun programma tenga bloccata la cartella e che l'utente di Windows possa scriverci, poi chiedila di nuovo: " +
        "il portale ti ridà la stessa, senza consumarne un'altra.";

    public static string ProvaLegata(string progetto, DateTimeOffset? fine) =>
        $"La prova di Zalvoro è legata a «{progetto}»: l'agente lavora su «{progetto}» fino al {Fine(fine)} e su " +
        "nessun altro. Se un messaggio era stato rifiutato, mandalo di nuovo.";

    /// <summary>
    /// Rounds up to whole days and clamps at zero: 1.2 days gives 2, 0.1 gives 1, and a past end
    /// gives "restano 0 giorni".
    /// </summary>
    public static string Restano(TimeSpan manca)
    {
        var giorni = (int)Math.Max(0, Math.Ceiling(manca.TotalDays));
        // Singular only for exactly one day.
        return giorni == 1 ? "resta 1 giorno" : $"restano {giorni} giorni";
    }

    /// <summary>
    /// Refuses to send a password over plain http.
    /// </summary>
    public static string NonCifrato(string portale) =>
        "Non mando la password a " + portale + ": l'indirizzo non è cifrato (http). Usa l'indirizzo https del portale.";

    /// <summary>
    /// Null becomes empty. Surrounding spaces, then trailing full stops, are removed: " timeout. "
    /// becomes "timeout", ready for a caller to add its own punctuation.
    /// </summary>
    private static string Senza(string s) => (s ?? "").Trim().TrimEnd('.');

    /// <summary>
    /// Italian month names in calendar order, indexed by Month - 1 in Fine and Data.
    /// </summary>
    private static readonly string[] Mesi =
        ["gennaio", "febbraio", "marzo", "aprile", "maggio", "giugno", "luglio", "agosto", "settembre", "ottobre", "novembre", "dicembre"];
}

/// <summary>Quello che le modalità di lavoro decidono al posto della persona, e quello che mai, in nessuna delle cinque.</summary>
public static partial class Modalita
{
    /// <summary>L'effetto che nessuna modalità concede da sola.</summary>
    public const EffectClass MaiAutomatica = EffectClass.PhysicalOperation;

    /// <summary>
    /// The list that Automatiche filters out of the allowed effects, so PhysicalOperation always
    /// needs a person.
    /// </summary>
    public static readonly IReadOnlyList<EffectClass> MaiAutomatiche = [MaiAutomatica];

    /// <summary>Gli effetti che la modalità concede da sola.</summary>
    public static IReadOnlyList<EffectClass> Automatiche(ModalitaAssenso m)
        => Consentite(m).Where(c => !MaiAutomatiche.Contains(c)).ToList();

    /// <summary>
    /// The GrantedBy text written for mode grants. DiUnaModalita recognises them only by this exact
    /// text, so changing the format stops existing grants from being recognised.
    /// </summary>
    public static string ConcessoDa(ModalitaAssenso m) => $"modalità {m}";

    /// <summary>Un permesso dato da una modalità di lavoro: un permesso di una singola occorrenza o uno per copia non rientra.</summary>
    public static bool DiUnaModalita(AuthorizationGrant g)
        => !g.SingleUse
           && g.TargetFingerprint is null
           && Enum.GetValues<ModalitaAssenso>().Any(m => g.GrantedBy == ConcessoDa(m));

    /// <summary>
    /// The revocation reason for a grant a mode wrote. GrantedBy already reads "modalità X", so the
    /// text becomes "la modalità X".
    /// </summary>
    public static string MotivoRevoca(AuthorizationGrant g, ModalitaAssenso adesso)
        => $"il progetto è in modalità {adesso}, che non concede da sola {Assensi.Nome(g.Effect)}: " +
           $"questo permesso non l'aveva dato una persona, l'aveva scritto la {g.GrantedBy}";
}
