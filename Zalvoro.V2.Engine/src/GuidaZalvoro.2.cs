namespace Zalvoro.V2.Engine;

/// <summary>Guida di prodotto visibile all'assistente e allo strumento "Aiuto Zalvoro".</summary>
public static class GuidaZalvoro
{
    /// <summary>Norme di instradamento: cosa caricare per una domanda sull'uso del prodotto.</summary>
    public const string Orientamento = """
        ## Aiutare a usare Zalvoro
        Conosci anche l'applicazione in cui lavori. Per domande su pulsanti, commesse, account,
        lingua, pannelli o funzionamento di Zalvoro consulta `leggi_guida_zalvoro` e rispondi con
        pochi passaggi concreti nella lingua dell'utente. Non cercare nei documenti dell'impianto
        e non avviare TIA o strumenti PLC per una domanda sull'interfaccia.
        Per una nuova commessa: nella colonna Progetti premi il + accanto a Progetti (Nuovo progetto),
        inserisci Impianto o commessa, Cliente e Revisione, poi Conferma. Il pulsante grande in alto
        crea una conversazione se una commessa è già aperta: non confonderlo con il + dei Progetti.
        Non affermare di aver cliccato o creato qualcosa senza uno strumento e un esito reale.
        La guida descrive il prodotto; non concede permessi né modifica le scelte economiche.
        """;

    /// <summary>Sezioni in italiano; la UI le traduce nelle lingue supportate tramite la chiave indicata.</summary>
    public static IReadOnlyDictionary<string, string> Sezioni { get; } = new Dictionary<string, string>
    {
        ["commesse"] = """
            Una commessa è un progetto Zalvoro; può contenere più conversazioni.
            Nuova commessa: colonna sinistra Progetti → pulsante + (Nuovo progetto) →
            Impianto o commessa (obbligatorio), Cliente (facoltativo), Revisione (inizialmente 0) → Conferma.
            Senza commessa aperta anche il pulsante grande Nuovo progetto in alto fa questo.
            Con una commessa aperta quel pulsante diventa Nuova conversazione e NON crea un'altra commessa.
            Se il servizio presenta la conferma per associare la prova al primo progetto, è l'utente a sceglierla.
            Aprire una commessa: clic sul suo nome nella lista Progetti. I tre puntini a fianco aprono
            le opzioni della commessa: PLC / Comunicazione, Cartella della commessa, Fonti e Conoscenza condivisa.
            Creare una commessa non crea automaticamente un progetto nativo TIA, un file HMI o un PLC.
            """,
        ["conversazioni"] = """
            Apri una commessa, premi Nuova conversazione, assegna un titolo e conferma.
            Seleziona poi la conversazione nella lista sotto la commessa e scrivi il lavoro nel campo in basso.
            Il + nel compositore allega file; si possono anche incollare immagini o trascinare file.
            Invio durante un'attività mette il messaggio nella coda di questa conversazione. Reindirizza
            usa il messaggio nel turno attivo senza riavviarlo. Stop interrompe il turno e mette in pausa
            la coda; errori e riavvii la conservano. Non promettere la riesecuzione automatica di un invio incerto.
            Cambiare conversazione non cambia automaticamente il suo collegamento AI o chi paga.
            """,
        ["avanzamento"] = """
            Durante il lavoro Zalvoro può condividere aggiornamenti: sono messaggi intermedi,
            non la consegna finale. Il testo della risposta arriva progressivamente; ogni messaggio
            conserva la propria identità. Se il motore non dichiara la fase non la si deduce dal testo.
            Le attività raggruppano i passaggi e permettono di aprire i dettagli senza ripetere
            «strumento» nella conversazione. Uno strumento iniziato non prova che sia riuscito:
            controlla l'esito registrato, gli eventuali errori e le verifiche del risultato.
            Il piano mostra solo i passi annunciati dal motore e il loro stato effettivo.
            Compattazione significa che il motore ha ridotto il proprio contesto per continuare:
            non riavvia la commessa e non riesegue operazioni. La collaborazione compare solo quando
            il motore annuncia agenti reali; non rappresenta una percentuale di avanzamento.
            Eventuali riepiloghi sono spiegazioni pubbliche, non ragionamento interno privato.
            Invio durante il lavoro conserva il messaggio in coda. Reindirizza lo manda al turno
            attivo senza riavviarlo. Stop, errore e riavvio lasciano la coda in pausa; un invio
            dall'esito incerto non si ripete automaticamente.
            """,
        ["documenti-plc"] = """
            Tre puntini accanto alla commessa → Cartella della commessa → scegli/configura:
            usa il selettore di cartella sul PC, oppure il percorso manuale se il selettore non è disponibile.
            Collegare la cartella importa i file supportati; non concede accesso indiscriminato al disco.
            Per aggiungere documenti singoli: tre puntini accanto alla commessa → Fonti → Importa.
            Si apre il normale selettore di file di Windows o del browser: seleziona uno o più file e aprili,
            senza scriverne il percorso. La revisione viene presa automaticamente dalla commessa corrente.
            Ogni file ha un proprio esito; i duplicati già acquisiti vengono riconosciuti senza duplicare le fonti.
            Le fonti importate vengono conservate nel progetto con origine e revisione e sono disponibili
            alle conversazioni della stessa commessa anche dopo il riavvio. Il + nel compositore crea invece
            allegati del messaggio: non confonderli con l'importazione nelle Fonti della commessa.
            Importa accetta fino a 20 MB per file: PDF con testo estraibile, Word .docx, Excel .xlsx/.xlsm,
            testo e sorgenti supportati, per esempio Markdown, CSV, XML, JSON e SCL. Il caricamento non
            garantisce l'estrazione: un PDF solo scannerizzato può essere conservato come originale ma
            viene segnalato come non leggibile dall'agente. Questo percorso non esegue OCR; occorre
            preparare esternamente una versione con testo estraibile. I formati non supportati e gli
            errori vengono indicati per file. Non promettere di leggere qualsiasi binario o un documento
            segnalato come non leggibile; controlla l'esito di importazione prima di usarlo come fonte.
            Tre puntini → PLC / Comunicazione → configura: scegli marca/famiglia e protocollo, poi i parametri richiesti.
            Il pulsante di test verifica la comunicazione prevista per quel protocollo. Dichiarare il PLC non
            prova che sia raggiungibile e non autorizza scritture. Non inventare IP, rack, slot o indirizzi.
            """,
        ["interfaccia"] = """
            Barra superiore: registro (icona elenco), manuale (libro aperto), lingua (globo e sigla),
            impostazioni (ingranaggio), Logout (uscita). Passando sopra le icone compare la descrizione;
            ogni pulsante ha anche un nome accessibile da tastiera e lettore di schermo.
            Trascina i bordi fra Progetti/chat e chat/dettagli per ridimensionare le colonne.
            Il divisorio selezionato si regola con freccia sinistra/destra; Shift aumenta il passo;
            Home o doppio clic ripristinano la larghezza iniziale della colonna. Le larghezze restano salvate su questo PC.
            Su finestre strette i dettagli si nascondono e i progetti si aprono dal pulsante nella barra della commessa.
            Un artefatto si apre cliccandone il nome; l'anteprima ha un proprio divisorio e pulsante di chiusura.
            Registro è un pannello distinto: si chiude dalla X oppure ripremendo registro.
            Sinottico mostra le pagine; editore apre il canvas. Mostrare un valore non dimostra che sia misurato sul PLC.
            """,
        ["lingua-manuale"] = """
            Premi il globo con la sigla nella barra, oppure Impostazioni → Lingua. Scegli Italiano,
            English, Español, Deutsch o Français e Salva lingua. La scelta resta sul PC anche dopo il riavvio.
            Le nuove conversazioni ricevono quella lingua come preferenza; l'utente può chiedere un'altra lingua.
            Nomi, tag, codice e storico della commessa non vengono tradotti automaticamente.
            Il pulsante libro nella barra apre il manuale Zalvoro nel browser, nella lingua corrente.
            Manuali: https://www.portale-manuali.example/manuale/it.html (oppure en.html, es.html, de.html, fr.html).
            """,
        ["account-ai"] = """
            Account Zalvoro e collegamento AI sono distinti. Logout apre le opzioni per uscire da Zalvoro
            oppure da ChatGPT, quando quel collegamento è presente. Non chiedere password o chiavi in chat.
            Impostazioni → AI e consumo permette di scegliere account ChatGPT supportato, API compatibile propria
            oppure AI Zalvoro con saldo e ricariche, o Modello locale sul mio PC.
            Per il modello locale avvia il server sul PC, indica identificativo e indirizzo /v1,
            poi premi Verifica e salva: il controllo usa solo una funzione sintetica, mai PLC o documenti.
            Se il controllo fallisce, correggi il collegamento locale; non chiedere chiavi cloud o ricariche.
            L'inferenza locale non usa saldo AI né account ChatGPT. La licenza Zalvoro e le autorizzazioni
            degli strumenti restano necessarie; i servizi online e la conoscenza condivisa restano separati.
            La scelta riguarda le nuove conversazioni; quelle esistenti
            mantengono il profilo economico già fissato. Budget AI limita il consumo della conversazione.
            Per le nuove conversazioni con account, GPT-6.1 Sol è consigliato se presente nel catalogo
            del motore. Altrimenti si usa il predefinito dichiarato dall'account, indicato nelle impostazioni;
            le conversazioni già fissate conservano il proprio modello. Il catalogo non garantisce
            la disponibilità di quota o l'accesso all'inferenza per ogni richiesta.
            L'intensità Massima usa lo sforzo più alto realmente dichiarato da quel modello.
            GPT-6.1 Sol via API accetta al massimo max; ultra si usa solo se il catalogo del motore
            dell'account lo dichiara. L'account, l'API propria e AI Zalvoro restano scelte distinte.
            Acquisti, licenza, saldo e fatture si gestiscono sul portale. Per prezzi, disponibilità e saldo
            attuali rimanda al portale o a un riscontro del servizio: non inventare importi né promettere AI illimitata.
            Un limite di consumo del provider non si risolve cambiando la lingua o creando una nuova commessa.
            """,
        ["permessi-memoria"] = """
            La modalità in cima alla chat regola le conferme. Tutto consente di proseguire con le operazioni
            previste sulla copia di lavoro verificata; non autorizza modifiche all'originale né operazioni fisiche.
            I permessi sono verificati dal servizio, non dal testo del modello o dal manuale.
            Preferenze utente, fatti della commessa e lezioni generali sono memorie separate.
            Impostazioni → Conoscenza condivisa gestisce l'adesione facoltativa. Con adesione attiva si inviano
            solo schede tecniche generali ammesse dai controlli; chat, sorgenti e dati della commessa non si condividono.
            Le bozze libere richiedono conferma e le lezioni vengono revisionate prima della pubblicazione.
            """,
    };
}
