namespace Zalvoro.V2.Local;

/// <summary>
/// Le parole del cancello di licenza, in italiano.
/// </summary>
public static class MessaggiDelCancello
{
  /// <summary>I dati restano anche quando l'agente non lavora.</summary>
  public const string DatiRestano =
    "Progetti, conversazioni e fonti restano qui: si aprono, si leggono e non si cancella niente.";
  public const string NotaProvaWindows = "La prova di Zalvoro invece non si sposta: con il codice nuovo lo stesso conto non ne riceve un'altra.";

  /// <summary>L'impronta del PC non si legge: né il seriale della scheda madre né l'identificativo di installazione,
  /// quindi niente licenze e niente prova. L'agente non gira senza licenza, ma i dati sì.</summary>
  public const string ImprontaIllegibile =
    "Non riesco a leggere né il numero di serie della scheda madre di questo PC né "
    + "l'identificativo di installazione di Windows, quindi qui non si può verificare nessuna licenza, neanche la prova, "
    + "e l'agente non lavora. Progetti, conversazioni e fonti restano qui e si leggono. Scrivici: su questo PC la "
    + "licenza va legata in un altro modo, e oggi quel modo non c'è.";

  /// <summary>Una lettura fallita del seriale non vuol dire che il seriale manchi.</summary>
  public const string LetturaDelSerialeFallita =
    "Non sono riuscito a leggere il numero di serie della scheda madre di questo PC: la lettura non è riuscita, e questo non vuol dire che il seriale manchi. "
    + "Finché non si legge qui non si può verificare nessuna licenza, neanche la prova, e l'agente non lavora. "
    + "Progetti, conversazioni e fonti restano qui e si leggono. Riprova fra un minuto o riavvia Zalvoro; se si ripete, scrivici.";

  /// <summary>Costruito senza chiave: la colpa non è del PC né del file.</summary>
  public const string SenzaChiave =
    "Questa copia di Zalvoro è stata costruita senza la chiave con cui si verificano le licenze, "
    + "quindi qui nessuna licenza vale e l'agente non lavora. "
    + "Progetti, conversazioni e fonti restano qui e si leggono.";

  /// <summary>Il motivo che chiude una prova attivata su un'altra macchina.</summary>
  public const string ProvaDiUnAltraMacchina = "è una prova attivata su un'altra macchina, e la prova non si sposta";

  /// <summary>Prova su una postazione che ha già una licenza valida: chiederla la consumerebbe per niente.</summary>
  public const string GiaUnaLicenza =
    "Su questa postazione c'è già una licenza di Zalvoro valida: la prova non serve, e chiederla la consumerebbe per niente.";

  /// <summary>Niente prova da legare: sulla postazione vale una licenza, e l'agente lavora su ogni progetto.</summary>
  public const string NienteDaLegare = "Su questa postazione vale una licenza, non una prova di Zalvoro: non c'è niente da legare, e l'agente lavora su ogni progetto.";

  /// <summary>Nessun portale configurato: la prova si attiva dall'area riservata del sito e si carica.</summary>
  public const string SenzaPortale = "Per questa postazione non è configurato nessun portale: usa «--portale <indirizzo>», oppure attiva la prova dall'area riservata del sito e caricala con «/licenza <file>».";

  private static string L => "i prezzi sono sul sito";

  public static string Fine(DateTimeOffset? quando) => quando is { } d
      ? $"{d.ToLocalTime().Day} {Mesi[d.ToLocalTime().Month - 1]} {d.ToLocalTime().Year} alle {d.ToLocalTime():HH:mm}"
      : "(senza data)";

  /// <summary>Una data senza ora.</summary>
  public static string Data(DateTimeOffset? quando) => quando is { } d
      ? $"{d.ToLocalTime().Day} {Mesi[d.ToLocalTime().Month - 1]} {d.ToLocalTime().Year}"
      : "(senza data)";

  private static readonly string[] Mesi =
  [
    "gennaio", "febbraio", "marzo", "aprile", "maggio", "giugno",
    "luglio", "agosto", "settembre", "ottobre", "novembre", "dicembre",
  ];

  /// <summary>L'unica cosa che il cliente può fare davvero da sé.</summary>
  public static string Rimedio(bool collegata, string portale, string codice, string fonte = "") => !collegata
      ? $"Per lavorare serve una licenza, che si chiede dal modulo del sito {portale} ({L}); "
        + $"oppure la prova di 7 giorni — un progetto, modulo Officina compreso, una volta sola per conto e per macchina —, che si "
        + $"attiva dall'area riservata di {portale} con il codice macchina {ConLaFonte(codice, fonte)}: il file si "
        + $"carica con «Carica la licenza» nella chat o con «/licenza <file>» nel terminale. "
        + $"La prova ha bisogno che questo PC raggiunga {portale}."
      : $"Per lavorare serve una licenza, che si chiede dal modulo del sito {portale} ({L}); "
        + $"oppure la prova di 7 giorni — un progetto, modulo Officina compreso, una volta sola per conto e per macchina —, che si attiva dal pannello del conto o con «/prova» nel terminale.";

  private static string ConLaFonte(string codice, string fonte) =>
    string.IsNullOrWhiteSpace(fonte) ? codice : codice + " (" + fonte + ")";

  public static string NessunaLicenza(bool collegata, string portale, string codice, string fonte = "") =>
    "Su questa postazione non c'è una licenza di Zalvoro, e senza licenza l'agente non lavora. "
    + $"{DatiRestano} " + Rimedio(collegata, portale, codice, fonte);

  public static string NessunaValida(string motivo, bool collegata, string portale, string codice, string fonte = "") =>
    "Su questa postazione non c'è una licenza di Zalvoro che valga: " + Senza(motivo) + ". Senza licenza l'agente non lavora. "
    + $"{DatiRestano} " + Rimedio(collegata, portale, codice, fonte);

  public static string ProvaFinita(DateTimeOffset? fine, string portale) =>
    $"La prova di Zalvoro su questa postazione è finita il {Fine(fine)}, e l'agente non lavora più. "
    + $"{DatiRestano} La prova è una per conto e una per macchina e non si rinnova: per continuare serve "
    + $"una licenza, che si chiede dal modulo del sito {portale} ({L}).";

  public static string OraDellaLicenzaVecchia(DateTimeOffset ultima, bool orologioIndietro = false) => orologioIndietro
      ? $"l'orologio di questo PC è indietro rispetto all'ultima ora firmata dal portale, del {Data(ultima)}: "
        + $"con l'orologio indietro non si sa quanto tempo è passato da quell'ora, quindi una licenza con scadenza non "
        + $"fa lavorare l'agente finché il portale non risponde"
      : $"l'ultima ora firmata dal portale è del {Data(ultima)}, più di 7 giorni fa: "
        + $"senza risposta del portale una licenza con scadenza fa lavorare l'agente fino a 7 giorni da quell'ora, "
        + $"quindi adesso l'agente non lavora finché il portale non risponde";

  public static string PortaleMutoPerLaLicenza(
      string portale, DateTimeOffset ultima, int giorni, string dettaglio, bool haRisposto,
      bool ultimaDalPortale = true, bool orologioIndietro = false) =>
      $"Questa licenza di Zalvoro ha una scadenza, e la scadenza si giudica con l'ora del portale, non con l'orologio di questo PC. "
      + $"Senza risposta del portale si lavora fino a 7 giorni dall'ultima ora firmata: "
      + (orologioIndietro
          ? $"l'orologio di questo PC è indietro rispetto all'ultima ora firmata dal portale, del {Data(ultima)}, e con l'orologio indietro non si sa quanto tempo è passato da allora. "
          : ultimaDalPortale
              ? $"l'ultima che questa postazione ha è del {Data(ultima)}, {giorni} giorni fa. "
              : $"questa postazione non ha ancora ricevuto un'ora dal portale; l'ultima ora firmata che ha è quella "
                + $"della licenza, del {Data(ultima)}, {giorni} giorni fa. ") +
      (!haRisposto
        ? (!ultimaDalPortale || orologioIndietro
            ? $"Il portale ({portale}) non ha risposto{(string.IsNullOrWhiteSpace(dettaglio) ? "" : " (" + Senza(dettaglio) + ")")}: "
            + $"collegati a Internet, e appena il portale risponde l'agente torna a lavorare. "
            : $"Il portale ({portale}) non dà un'ora a questa postazione da {giorni} giorni{(string.IsNullOrWhiteSpace(dettaglio) ? "" : ", e adesso non risponde (" + Senza(dettaglio) + ")")}: "
            + $"collegati a Internet, e appena il portale risponde l'agente torna a lavorare. ")
        : $"Il portale ({portale}) ha risposto di no{(string.IsNullOrWhiteSpace(dettaglio) ? "" : ": " + Senza(dettaglio))}. "
          + $"Finché il portale dice di no l'agente non lavora. ")
      + "Progetti, conversazioni e fonti restano qui e si leggono. Le licenze senza scadenza non hanno bisogno della rete.";

  public static string OraDelPortaleDellaLicenza(StatoLicenzaZalvoro s)
  {
    if (!(s.Vale && !s.OltreLaTolleranzaOffline)) return "";
    if (s.SenzaPortaleFinoAl is not { } fino || s.UltimaOraFirmata is not { } ultima) return "";
    var recente = s.OraPagataDalPortale && s.SenzaPortaleDa is { } da && da < OraDelPortale.OgniQuanto;
    return (s.UltimaOraDaRisposta
        ? "ultima ora del portale: " + Fine(ultima) + (recente ? " (appena ricevuta)" : "")
        : "nessuna ora ricevuta dal portale: l'ultima ora firmata è quella della licenza, " + Fine(ultima))
      + "; senza risposta si lavora fino al " + Fine(fino);
  }

  public static string SecondoProgetto(string progetto, DateTimeOffset? fine) =>
    $"Con la prova di Zalvoro si lavora su un progetto solo, e questa prova è già legata a «{progetto}»: non creo "
    + $"un secondo progetto. Puoi continuare su «{progetto}» fino al {Fine(fine)}. Con una licenza i progetti non "
    + $"hanno limite ({L}).";

  /// <summary>La prova è legata a un progetto che in questa cartella dati non c'è. Niente nome
  /// del progetto nel testo.</summary>
  public static string SecondoProgettoLegatoAltrove =>
    "Con la prova di Zalvoro si lavora su un progetto solo, e questa prova è già legata a un progetto che in "
    + $"questa cartella dati non c'è: non creo un secondo progetto, e qui l'agente non lavora su nessun progetto con "
    + $"questa prova. {DatiRestano} Con una licenza i progetti non hanno limite ({L}).";

  /// <summary>La prova è prenotata per un progetto e il legame aspetta la conferma del portale.</summary>
  public static string SecondoProgettoPrenotato(string progetto, DateTimeOffset? fine) =>
    "Con la prova di Zalvoro si lavora su un progetto solo, e questa prova è prenotata per "
    + $"{progetto}: il legame aspetta la conferma del portale, e non creo un secondo progetto. "
    + $"Se il portale lo conferma, l'agente lavora su quello fino al {Fine(fine)}. "
    + $"Con una licenza i progetti non hanno limite ({L}).";

  public static string AltroProgetto(string progetto, string questo) =>
    $"Con la prova di Zalvoro l'agente lavora su un progetto solo, e questa prova è legata a {progetto}. "
    + $"«{questo}» resta qui e si apre, ma l'agente non ci lavora. Con una licenza i progetti non hanno limite ({L}).";

  /// <summary>Il nome del progetto legato fra virgolette, o la frase per un progetto che qui non c'è.</summary>
  public static string NomeDelLegato(string nome) =>
    nome is [_, ..] ? "«" + nome + "»" : "un progetto che in questa cartella dati non c'è";

  /// <summary>Con la prova attiva e il legame non ancora deciso.</summary>
  public static string DaLegare(string questo, DateTimeOffset? fine) =>
    $"La prova di Zalvoro vale per un progetto solo, e non l'hai ancora scelto. Se la leghi a «{questo}», l'agente "
    + $"lavora su «{questo}» fino al {Fine(fine)} e su nessun altro, e la scelta non si cambia. Gli altri progetti "
    + $"restano qui e si leggono.";

  /// <summary>Senza l'ora del portale la prova non si può giudicare, quindi l'agente non lavora con la prova.</summary>
  public static string OraNonDisponibile(string portale, string dettaglio) =>
    $"La prova di Zalvoro si giudica con l'ora del portale, non con l'orologio di questo PC, e il portale "
    + $"({portale}) non risponde{(string.IsNullOrWhiteSpace(dettaglio) ? "" : ": " + Senza(dettaglio))}. "
    + $"Finché non risponde l'agente non lavora con la prova. Progetti, conversazioni e fonti restano qui e si leggono. {LeLicenzeELaRete}";

  private static string LeLicenzeELaRete =>
    "Le licenze senza scadenza non hanno bisogno della rete, e quelle con scadenza lavorano fino a 7 giorni senza risposta del portale (" + L + ").";

  /// <summary>Il portale ha risposto, e ha detto di no: finché dice di no l'agente non lavora con la prova.</summary>
  public static string RifiutoDelPortale(string portale, string dettaglio) =>
    $"La prova di Zalvoro si giudica con l'ora del portale, non con l'orologio di questo PC, e il portale "
    + $"({portale}) ha risposto di no{(string.IsNullOrWhiteSpace(dettaglio) ? "" : ": " + Senza(dettaglio))}. "
    + $"Finché il portale dice di no l'agente non lavora con la prova. Progetti, conversazioni e fonti restano qui e si leggono. {LeLicenzeELaRete}";

  /// <summary>Prova annullata o revocata dal portale: il messaggio dice quando.</summary>
  public static string ProvaRevocata(bool annullata, DateTimeOffset? quando) =>
    $"Il portale dice che questa prova di Zalvoro è stata {(annullata ? "annullata" : "revocata")} il {Data(quando)}, "
    + $"e l'agente non lavora più con lei. Progetti, conversazioni e fonti restano qui e si leggono. Per sapere perché, scrivici.";

  /// <summary>Una cartella dati illeggibile non è «nessuna licenza»: il messaggio dice la causa.</summary>
  public static string CartellaIllegibile(string cartella, string errore) =>
    $"Non riesco a leggere la cartella {cartella} ({Senza(errore)}), quindi non so se c'è una licenza di Zalvoro, "
    + $"e finché non lo so l'agente non lavora. Controlla che nessun programma la tenga bloccata e che l'utente di Windows "
    + $"possa leggerla. Progetti e conversazioni non sono stati toccati.";

  /// <summary>Una licenza con un limite che questa versione non sa applicare non si usa.</summary>
  public static string LimiteNonApplicabile(string file) =>
    $"La licenza «{file}» contiene un limite che questa versione di Zalvoro non sa applicare, quindi qui non la uso. "
    + $"Aggiorna Zalvoro, oppure scrivici.";

  /// <summary>La conferma prima di creare il progetto che la prova lega.</summary>
  public static string ConfermaProgetto(string questo, DateTimeOffset? fine) =>
    $"Con la prova, «{questo}» sarà il progetto su cui l'agente lavora fino al {Fine(fine)}, e su nessun altro; "
    + $"la scelta non si cambia. Lo creo?";

  /// <summary>Il progetto è stato creato e tenuto, ma il portale dice che la prova è già legata a
  /// un altro progetto. Non si cancella niente.</summary>
  public static string LegataAltrove(string questo) =>
    $"«{questo}» è stato creato, ma il portale dice che questa prova è già legata a un altro progetto, forse da "
    + $"un'altra cartella dati. L'agente non lavora su «{questo}»; il progetto resta qui e non si cancella niente.";

  /// <summary>Lo stesso, quando era il progetto già aperto a risultare legato a un altro.</summary>
  public static string LegataAltroveGiaPresente(string questo) =>
    $"Il portale dice che questa prova è già legata a un altro progetto, forse da un'altra cartella dati. "
    + $"L'agente non lavora su «{questo}»; il progetto resta qui e non si cancella niente.";

  public static string DopoIlCaricamento(StatoLicenzaZalvoro caricata, StatoLicenzaZalvoro inUso)
  {
    if (inUso.File == caricata.File) return "";
    if ((caricata.Corpo?.Prova ?? false) && inUso.Vale && !inUso.SoloProva) return "La prova è salvata ma non conta: con una licenza pagata valida la prova non dà né moduli né limiti, e in uso resta la licenza pagata.";
    return (caricata.Corpo?.Prova ?? false) || inUso.SoloProva
      ? "Il file è salvato, ma in uso resta un'altra prova di Zalvoro: fra due prove ne vale una sola, e i moduli non si sommano."
      : "Nella cartella c'è una licenza che vale di più — dura di più o è più recente — ed è quella in uso. I moduli di tutte e due valgono.";
  }

  public static string NonCollegata(string portale, string codice, string fonte = "") =>
    $"Questa postazione non è collegata al portale, quindi la prova non si chiede da qui: attivala dall'area "
    + $"riservata di {portale} con il codice macchina {ConLaFonte(codice, fonte)} e carica il file che scarichi.";

  public static string GiaLaProva(DateTimeOffset? fine) =>
    "La prova è già attiva su questa postazione, fino al " + Fine(fine) + ".";

  /// <summary>La prova c'è, ma il portale non ha ancora dato l'ora: non si sa se è ancora in corso.</summary>
  public static string GiaLaProvaDaVerificare(DateTimeOffset? fine) =>
    $"Su questa postazione c'è già la prova di Zalvoro, che finisce il {Fine(fine)}; il portale non ha ancora dato "
    + $"l'ora, quindi non so se è ancora in corso. Chiederla di nuovo non ne dà un'altra: la prova è una per conto e una per macchina.";

  public static string NonPartita(string portale, string dettaglio) =>
    $"Il portale non risponde ({portale}): la richiesta non è partita e non è cambiato niente. {Senza(dettaglio)}".TrimEnd();

  public static string EsitoIncerto(string portale) =>
    $"Ho mandato la richiesta al portale ({portale}), ma la risposta non è arrivata: non so se la prova è stata attivata. "
    + $"Chiedila di nuovo: se il portale l'ha già attivata, ti ridà la stessa, senza consumarne un'altra.";

  public static string Attivata(DateTimeOffset? fine, string portale) =>
    $"Prova di Zalvoro attivata su questa postazione fino al {Fine(fine)}: un progetto, modulo Officina compreso. "
    + $"Il progetto della prova sarà il primo che crei, oppure quello che scegli fra quelli che ci sono già. "
    + $"Mentre lavori, Zalvoro chiede l'ora a {portale}.";

  /// <summary>Prova attivata quando era già prenotata o legata a un progetto: il messaggio dice a quale.</summary>
  public static string AttivataGiaLegata(DateTimeOffset? fine, string portale, string progetto, bool legata, bool qui) =>
    "Prova di Zalvoro attivata su questa postazione fino al " + Fine(fine) + ": un progetto, modulo Officina compreso. "
    + (!legata
      ? "Questa prova è già prenotata per " + progetto + ": il legame aspetta la conferma del portale. "
      : qui
        ? "Questa prova è già legata a " + progetto + ": l'agente lavora solo su quello, e la scelta non si cambia. "
        : "Questa prova è già legata a " + progetto + ", e la scelta non si cambia: qui l'agente non lavora su nessun progetto con questa prova. ")
    + "Mentre lavori, Zalvoro chiede l'ora a " + portale + ".";

  /// <summary>Il portale ha emesso la prova, ma il file non si scrive nella cartella dati.</summary>
  public static string ProvaNonScritta(string cartella, string errore) =>
    $"Il portale ha emesso la prova, ma non riesco a scriverla in {cartella} ({Senza(errore)}). Controlla che "
    + "nessun programma tenga bloccata la cartella e che l'utente di Windows possa scriverci, poi chiedila di nuovo: il portale ti ridà la stessa, senza consumarne un'altra.";

  /// <summary>La prova è legata a un progetto: il messaggio dice quale e fino a quando.</summary>
  public static string ProvaLegata(string progetto, DateTimeOffset? fine) =>
    $"La prova di Zalvoro è legata a «{progetto}»: l'agente lavora su «{progetto}» fino al {Fine(fine)} e su "
    + $"nessun altro. Se un messaggio era stato rifiutato, mandalo di nuovo.";

  public static string Restano(TimeSpan manca)
  {
    var giorni = (int)Math.Max(0.0, Math.Ceiling(manca.TotalDays));
    return giorni == 1 ? "resta 1 giorno" : $"restano {giorni} giorni";
  }

  /// <summary>La password non si manda a un indirizzo non cifrato.</summary>
  public static string NonCifrato(string portale) =>
    $"Non mando la password a {portale}: l'indirizzo non è cifrato (http). Usa l'indirizzo https del portale.";

  private static string Senza(string s) => (s ?? "").Trim().TrimEnd('.');
}
