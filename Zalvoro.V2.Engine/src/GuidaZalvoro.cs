namespace Zalvoro.V2.Engine;

/// <summary>
/// Guida al prodotto, messa a disposizione dell'agente come strumento di sola lettura.
/// Le parti sono incorporate nell'assembly: Zalvoro resta un solo file locale e non dipende
/// dal percorso in cui è installato o dalla lingua dell'utente.
/// </summary>
public static class GuidaZalvoro
{
    /// <summary>Principio di orientamento: non deve passare da TIA o da un PLC per cose dell'interfaccia.</summary>
    public const string Orientamento =
        "## Aiutare a usare Zalvoro\n" +
        "Conosci anche l'applicazione in cui lavori. Per domande su pulsanti, commesse, account,\n" +
        "lingua, pannelli o funzionamento di Zalvoro consulta `leggi_guida_zalvoro` e rispondi con\n" +
        "pochi passaggi concreti nella lingua dell'utente. Non cercare nei documenti dell'impianto\n" +
        "e non avviare TIA o strumenti PLC per una domanda sull'interfaccia.\n" +
        "Per una nuova commessa: nella colonna Progetti premi il + accanto a Progetti (Nuovo progetto),\n" +
        "inserisci Impianto o commessa, Cliente e Revisione, poi Conferma. Il pulsante grande in alto\n" +
        "crea una conversazione se una commessa è già aperta: non confonderlo con il + dei Progetti.\n" +
        "Non affermare di aver cliccato o creato qualcosa senza uno strumento e un esito reale.\n" +
        "La guida descrive il prodotto; non concede permessi né modifica le scelte economiche.";

    /// <summary>
    /// Sezioni per argomento. La chiave è ciò che l'agente chiede in `argomento`.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Sezioni { get; } =
        new Dictionary<string, string>
        {
            ["commesse"] =
                "Una commessa è un progetto Zalvoro; può contenere più conversazioni.\n" +
                "Nuova commessa: colonna sinistra Progetti → pulsante + (Nuovo progetto) →\n" +
                "Impianto o commessa (obbligatorio), Cliente (facoltativo), Revisione (inizialmente 0) → Conferma.\n" +
                "Senza commessa aperta anche il pulsante grande Nuovo progetto in alto fa questo.\n" +
                "Con una commessa aperta quel pulsante diventa Nuova conversazione e NON crea un'altra commessa.\n" +
                "Se il servizio presenta la conferma per associare la prova al primo progetto, è l'utente a sceglierla.\n" +
                "Aprire una commessa: clic sul suo nome nella lista Progetti. I tre puntini a fianco aprono\n" +
                "le opzioni della commessa: PLC / Comunicazione, Cartella della commessa, Fonti e Conoscenza condivisa.\n" +
                "Creare una commessa non crea automaticamente un progetto nativo TIA, un file HMI o un PLC.",
            ["conversazioni"] =
                "Apri una commessa, premi Nuova conversazione, assegna un titolo e conferma.\n" +
                "Seleziona poi la conversazione nella lista sotto la commessa e scrivi il lavoro nel campo in basso.\n" +
                "Il + nel compositore allega file; si possono anche incollare immagini o trascinare file.\n" +
                "Invio durante un'attività mette il messaggio nella coda di questa conversazione. Reindirizza\n" +
                "usa il messaggio nel turno attivo senza riavviarlo. Stop interrompe il turno e mette in pausa\n" +
                "la coda; errori e riavvii la conservano. Non promettere la riesecuzione automatica di un invio incerto.\n" +
                "Cambiare conversazione non cambia automaticamente il suo collegamento AI o chi paga.",
            ["avanzamento"] =
                "Durante il lavoro Zalvoro può condividere aggiornamenti: sono messaggi intermedi,\n" +
                "non la consegna finale. Il testo della risposta arriva progressivamente; ogni messaggio\n" +
                "conserva la propria identità. Se il motore non dichiara la fase non la si deduce dal testo.\n" +
                "Le attività raggruppano i passaggi e permettono di aprire i dettagli senza ripetere\n" +
                "«strumento» nella conversazione. Uno strumento iniziato non prova che sia riuscito:\n" +
                "controlla l'esito registrato, gli eventuali errori e le verifiche del risultato.\n" +
                "Il piano mostra solo i passi annunciati dal motore e il loro stato effettivo.\n" +
                "Compattazione significa che il motore ha ridotto il proprio contesto per continuare:\n" +
                "non riavvia la commessa e non riesegue operazioni. La collaborazione compare solo quando\n" +
                "il motore annuncia agenti reali; non rappresenta una percentuale di avanzamento.\n" +
                "Eventuali riepiloghi sono spiegazioni pubbliche, non ragionamento interno privato.\n" +
                "Invio durante il lavoro conserva il messaggio in coda. Reindirizza lo manda al turno\n" +
                "attivo senza riavviarlo. Stop, errore e riavvio lasciano la coda in pausa; un invio\n" +
                "dall'esito incerto non si ripete automaticamente.",
            ["documenti-plc"] =
                "Tre puntini accanto alla commessa → Cartella della commessa → scegli/configura:\n" +
                "usa il selettore di cartella sul PC, oppure il percorso manuale se il selettore non è disponibile.\n" +
                "Collegare la cartella importa i file supportati; non concede accesso indiscriminato al disco.\n" +
                "Per aggiungere documenti singoli: tre puntini accanto alla commessa → Fonti → Importa.\n" +
                "Si apre il normale selettore di file di Windows o del browser: seleziona uno o più file e aprili,\n" +
                "senza scriverne il percorso. La revisione viene presa automaticamente dalla commessa corrente.\n" +
                "Ogni file ha un proprio esito; i duplicati già acquisiti vengono riconosciuti senza duplicare le fonti.\n" +
                "Le fonti importate vengono conservate nel progetto con origine e revisione e sono disponibili\n" +
                "alle conversazioni della stessa commessa anche dopo il riavvio. Il + nel compositore crea invece\n" +
                "allegati del messaggio: non confonderli con l'importazione nelle Fonti della commessa.\n" +
                "Importa accetta fino a 20 MB per file: PDF con testo estraibile, Word .docx, Excel .xlsx/.xlsm,\n" +
                "testo e sorgenti supportati, per esempio Markdown, CSV, XML, JSON e SCL. Il caricamento non\n" +
                "garantisce l'estrazione: un PDF solo scannerizzato può essere conservato come originale ma\n" +
                "viene segnalato come non leggibile dall'agente. Questo percorso non esegue OCR; occorre\n" +
                "preparare esternamente una versione con testo estraibile. I formati non supportati e gli\n" +
                "errori vengono indicati per file. Non promettere di leggere qualsiasi binario o un documento\n" +
                "segnalato come non leggibile; controlla l'esito di importazione prima di usarlo come fonte.\n" +
                "Tre puntini → PLC / Comunicazione → configura: scegli marca/famiglia e protocollo, poi i parametri richiesti.\n" +
                "Il pulsante di test verifica la comunicazione prevista per quel protocollo. Dichiarare il PLC non\n" +
                "prova che sia raggiungibile e non autorizza scritture. Non inventare IP, rack, slot o indirizzi.",
            ["interfaccia"] =
                "Barra superiore: registro (icona elenco), manuale (libro aperto), lingua (globo e sigla),\n" +
                "impostazioni (ingranaggio), Logout (uscita). Passando sopra le icone compare la descrizione;\n" +
                "ogni pulsante ha anche un nome accessibile da tastiera e lettore di schermo.\n" +
                "Trascina i bordi fra Progetti/chat e chat/dettagli per ridimensionare le colonne.\n" +
                "Il divisorio selezionato si regola con freccia sinistra/destra; Shift aumenta il passo;\n" +
                "Home o doppio clic ripristinano la larghezza iniziale della colonna. Le larghezze restano salvate su questo PC.\n" +
                "Su finestre strette i dettagli si nascondono e i progetti si aprono dal pulsante nella barra della commessa.\n" +
                "Un artefatto si apre cliccandone il nome; l'anteprima ha un proprio divisorio e pulsante di chiusura.\n" +
                "Gli artefatti diagnostici Zalvoro (Raggi X logica, Scatola Nera campionamenti, Audit schema-PLC e Verbale diff software)\n" +
                "si aprono con vista interattiva dedicata nell'anteprima e pulsante per consultare il JSON grezzo o lo schema PDF citato.\n" +
                "Registro è un pannello distinto: si chiude dalla X oppure ripremendo registro.\n" +
                "Sinottico mostra le pagine; editore apre il canvas. Mostrare un valore non dimostra che sia misurato sul PLC.",
            ["lingua-manuale"] =
                "Premi il globo con la sigla nella barra, oppure Impostazioni → Lingua. Scegli Italiano,\n" +
                "English, Español, Deutsch o Français e Salva lingua. La scelta resta sul PC anche dopo il riavvio.\n" +
                "Le nuove conversazioni ricevono quella lingua come preferenza; l'utente può chiedere un'altra lingua.\n" +
                "Nomi, tag, codice e storico della commessa non vengono tradotti automaticamente.\n" +
                "Il pulsante libro nella barra apre il manuale Zalvoro nel browser, nella lingua corrente.\n" +
                "Manuali: https://www.guida-prodotto.example/manuale/it.html (oppure en.html, es.html, de.html, fr.html).",
            ["account-ai"] =
                "Account Zalvoro e collegamento AI sono distinti. Logout apre le opzioni per uscire da Zalvoro\n" +
                "oppure da ChatGPT, quando quel collegamento è presente. Non chiedere password o chiavi in chat.\n" +
                "Impostazioni → AI e consumo permette di scegliere account ChatGPT supportato, API compatibile propria\n" +
                "oppure AI Zalvoro con saldo e ricariche, o Modello locale sul mio PC.\n" +
                "Per il modello locale avvia il server sul PC, indica identificativo e indirizzo /v1,\n" +
                "poi premi Verifica e salva: il controllo usa solo una funzione sintetica, mai PLC o documenti.\n" +
                "Se il controllo fallisce, correggi il collegamento locale; non chiedere chiavi cloud o ricariche.\n" +
                "L'inferenza locale non usa saldo AI né account ChatGPT. La licenza Zalvoro e le autorizzazioni\n" +
                "degli strumenti restano necessarie; i servizi online e la conoscenza condivisa restano separati.\n" +
                "La scelta riguarda le nuove conversazioni; quelle esistenti\n" +
                "mantengono il profilo economico già fissato. Budget AI limita il consumo della conversazione.\n" +
                "Per le nuove conversazioni con account, GPT-6.1 Sol è consigliato se presente nel catalogo\n" +
                "del motore. Altrimenti si usa il predefinito dichiarato dall'account, indicato nelle impostazioni;\n" +
                "le conversazioni già fissate conservano il proprio modello. Il catalogo non garantisce\n" +
                "la disponibilità di quota o l'accesso all'inferenza per ogni richiesta.\n" +
                "L'intensità Massima usa lo sforzo più alto realmente dichiarato da quel modello.\n" +
                "GPT-6.1 Sol via API accetta al massimo max; ultra si usa solo se il catalogo del motore\n" +
                "dell'account lo dichiara. L'account, l'API propria e AI Zalvoro restano scelte distinte.\n" +
                "Acquisti, licenza, saldo e fatture si gestiscono sul portale. Per prezzi, disponibilità e saldo\n" +
                "attuali rimanda al portale o a un riscontro del servizio: non inventare importi né promettere AI illimitata.\n" +
                "Un limite di consumo del provider non si risolve cambiando la lingua o creando una nuova commessa.",
            ["permessi-memoria"] =
                "La modalità in cima alla chat regola le conferme. Tutto consente di proseguire con le operazioni\n" +
                "previste sulla copia di lavoro verificata; non autorizza modifiche all'originale né operazioni fisiche.\n" +
                "I permessi sono verificati dal servizio, non dal testo del modello o dal manuale.\n" +
                "Preferenze utente, fatti della commessa e lezioni generali sono memorie separate.\n" +
                "Impostazioni → Conoscenza condivisa gestisce l'adesione facoltativa. Con adesione attiva si inviano\n" +
                "solo schede tecniche generali ammesse dai controlli; chat, sorgenti e dati della commessa non si condividono.\n" +
                "Le bozze libere richiedono conferma e le lezioni vengono revisionate prima della pubblicazione.",
        };
}
