/*
 * Holds a built-in set of TIA engineering guidance as fixed text: a short reminder block plus
 * twelve named guidance entries, each wrapped as a Skill. Richiamo is a standalone markdown text
 * that points the reader to several entry names to load with leggi_skill. Each entry in Schede is
 * built through the private Scheda factory. That factory stamps every entry with the same version
 * constant, the same attribution string, the same three required tools and the same three limit
 * statements. Only the name, the one-line description and the body differ between entries. Nothing
 * here is mutable, so readers need no setup and can call in any order.
 */
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Engine;

/// <summary>Memoria operativa TIA incorporata: metodo progressivo e schede tecniche consultabili.</summary>
public static class EsperienzaTia
{
    /// <summary>
    /// Every entry receives this value as its version through Scheda, so changing it relabels all
    /// twelve entries at once. Because it is a const, C# inlines it at each use. Any other assembly
    /// that reads EsperienzaTia.Versione keeps the value it was compiled with until that assembly
    /// is rebuilt.
    /// </summary>
    public const string Versione = "2.0.0";

    /// <summary>
    /// The closing quotes sit at column zero, so the raw literal keeps every line exactly as
    /// written, with no indentation stripped. The newlines just after the opening quotes and just
    /// before the closing quotes are excluded. The text therefore starts directly with the heading
    /// and ends after the last sentence. Four names it cites match entries in Schede exactly:
    /// tia-metodo-operativo, tia-integrazione-ciclo, tia-banco-engineering and
    /// tia-hmi-progetto-completo. Renaming one of those entries without editing this text would
    /// leave the reminder naming something with no matching entry in this class.
    /// </summary>
    public const string Richiamo = """
## Memoria operativa TIA incorporata
Prima di un lavoro TIA leggi `tia-metodo-operativo` con `leggi_skill`; per realizzare funzioni
nel progetto leggi anche `tia-integrazione-ciclo`, comprese le scelte progettuali da proporre.
Per DB esistenti, nuovi UDT, HMI o simulazione leggi `tia-banco-engineering`: descrive
i percorsi del banco corrente, successivi alle schede iniziali. Non dedurre un divieto
generale da una vecchia descrizione degli strumenti disponibili.
Per un pannello classico/Basic leggi anche `tia-hmi-progetto-completo`: risoluzione reale,
connessioni integrate, grafica, eventi, liste testi, template e verifica nativa finale.
Consulta poi le schede
pertinenti elencate lì. È metodo generale disponibile anche senza il portale, non una
configurazione della commessa. Vale anche alla ripresa di un lavoro esistente.
Per scelte su FB/FC, istanze o DB parametri consulta `plc-progettazione-s7`;
per contratti e diagnosi API consulta `tia-openness-v20`, verificando la versione installata.
Punti fermi: verifica PID e percorso attuali, parti da export freschi su copia di lavoro,
conserva parametri e interfacce estranei alla modifica, verifica esiti interni e postcondizioni.
Porta a termine l'incarico pertinente PLC e HMI: fonti, copia, inventario fresco, modifica,
compilazioni per ambito, rilettura nativa, salvataggio e archivio finale identificato.
Un FB non richiamato o pagine solo proposte non completano una realizzazione richiesta.
Dopo timeout o crash ricostruisci lo stato prima di ripetere. Nessuna scheda concede permessi,
aggiunge strumenti mancanti o trasferisce autorizzazioni e configurazioni da altri impianti.
""";

    /// <summary>
    /// Builds a Skill from the three varying parts and fills the rest with shared values. The first
    /// four arguments are positional: name, Versione, description and a fixed attribution string.
    /// The tools, limits and body are passed as named arguments. Both list arguments are new
    /// collection expressions on each call, so no two entries hold the same list instance. As a
    /// result, the three tools and three limits always appear identically on every entry. Adding a
    /// limit here adds it to all twelve entries. Being private, this is the only path to the shared
    /// defaults.
    /// </summary>
    private static Skill Scheda(string nome, string descrizione, string corpo) => new(
        nome, Versione, descrizione, "Zalvoro — revisione tecnica 12 ottobre 2026",
        StrumentiRichiesti: ["leggi_skill", "cerca_nelle_fonti", "registra_domanda_aperta"],
        Limiti:
        [
            "Metodo derivato da esperienze di engineering, non collaudo di questa commessa.",
            "Le osservazioni Openness V20 vanno verificate sulla versione installata.",
            "Nessuna autorizzazione, download, manovra o modifica Safety concessa dalla scheda."
        ], Corpo: corpo);

    /// <summary>
    /// Initialised once when the class is first used, and the getter has no setter, so every read
    /// returns the same list. Entries keep declaration order, from tia-integrazione-ciclo to
    /// tia-hmi-progetto-completo; nothing here sorts or deduplicates by name, so two entries with
    /// the same name would both be kept. Reading Versione inside Scheda during this initialiser is
    /// not an ordering hazard, because the constant is inlined. The index section in the
    /// tia-metodo-operativo body names nine other entries, and all nine exist here.
    /// tia-integrazione-ciclo and tia-banco-engineering are not in that index and are reached
    /// through Richiamo or other bodies. Body texts refer to one another by these exact names, so a
    /// rename must be applied in every body and in Richiamo.
    /// </summary>
    public static IReadOnlyList<Skill> Schede { get; } =
    [
        Scheda("tia-integrazione-ciclo",
            "Completare la funzione e proporre scelte pertinenti: istanza, ciclo, parametri, verifiche e consegna.",
            """
## Ragionare insieme al programmatore
Prima di progettare leggi memoria e decisioni della commessa, richiesta corrente ed export.
Cerca come il progetto gestisce configurazione, stato, comandi e misure; identifica i
consumatori HMI/SCADA e le convenzioni effettive. Non imporre un'architettura universale.
Anticipa una scelta solo se risolve un'esigenza concreta emersa dal lavoro. Proponi una
soluzione motivata, con una domanda breve e un'alternativa utile se esiste; non un menu
generico di funzionalita. Non chiedere di nuovo una scelta gia indicata dal programmatore.

Esempio condizionale: stai integrando scalature con limiti da tarare, non esiste una
convenzione o decisione sui parametri. Dopo averlo verificato puoi dire:
'Questi limiti serviranno per la taratura. Ti propongo un DB parametri separato dal DB
di istanza, cosi li trovi raccolti e li passiamo agli ingressi del FB. Vuoi organizzarli
cosi oppure mantenerli nell'istanza?'. Se esiste gia un DB di configurazione adatto,
parti da quello e verifica il contratto: non creare un doppione. Se l'utente ha gia
chiesto il DB parametri, realizzalo nel perimetro autorizzato senza rifare la domanda.
Per una costante interna senza esigenze di taratura non proporre un DB aggiuntivo.

Un DB parametri non e un DB di istanza: distingui configurazione, stato del FB e misure.
Valuta tipi, unita, intervalli validi, valori iniziali e ritenzione secondo i requisiti;
non promettere conservazione delle tarature o accesso HMI solo perche esiste un DB.
Se la modifica richiede un'operazione non supportata su un DB esistente, esplicita il
limite e proponi la minima alternativa praticabile prima di realizzarla; non aggirarlo.
Altri casi pertinenti, solo quando il contesto li richiede: diagnostica di un ingresso
fuori scala, gestione manuale/automatica, comportamento al riavvio, riuso di un blocco.
Non aggiungerli tutti automaticamente. Non inventare setpoint o strategie di processo.
Mantieni la proposta distinta dalla decisione: registra l'accettazione o il rifiuto
esplicito con registra_fatto_di_progetto e fonte UserStatement, poi rispettala anche
nelle conversazioni successive. Prosegui sulle parti indipendenti mentre attendi.

## Quando il lavoro e completo
Se l'incarico e realizzare una funzione nel progetto, non basta compilare un FB isolato.
Individua il chiamante appropriato nel ciclo reale e conserva l'architettura esistente.
Esporta Main/OB e gli eventuali chiamanti; leggi reti, interfacce, istanze e parametri.
Crea o riusa il DB di istanza. tia_importa_blocco accetta singoli DATA_BLOCK nuovi da SCL
e singoli blocchi XML SimaticML; per i valori iniziali di un GlobalDB esistente usa
il percorso candidato di tia-banco-engineering, conservando schema e altri dati.
Per KOP/FUP aggiungi la chiamata nell'XML fresco del chiamante, senza cancellare reti,
cambiare linguaggio o numero. Per SCL applica una modifica minima al sorgente corrente.
Collega i parametri noti alle fonti reali. Le tarature assenti restano configurazione
esplicita non valida per i soli canali interessati; non inventare valori o qualita buona.
Non lasciare all'utente la creazione dell'istanza o la chiamata: sono parte dell'incarico.
Non chiamare operativo un ramo disabilitato o con configurazione incompleta.
Chiedi i soli dati mancanti con canale, intervallo e unita, dopo aver cercato nelle fonti.
Usa gli assensi gia validi; se serve un nuovo assenso, presenta la modifica concreta.
Compila l'intero software, riesporta chiamante/FB/istanza, verifica la catena dal ciclo,
conserva le reti preesistenti e salva. La sola presenza del nome in un commento non e
una chiamata. Distingui integrato e compilato da eseguito sul PLC o collaudato.
Se il risultato richiesto include il pannello, completa anche pagine, tag, eventi e
navigazione coerenti con il PLC; verifica il pannello nel proprio ambito di compilazione.
Non considerare la presenza di un sorgente, un mockup o un elenco FAT come consegna
nativa completata. Conserva un archivio finale con hash e una matrice delle prove reali.
Se viene chiesto soltanto il sorgente o un blocco di libreria, non aggiungere chiamate
non richieste: fornisci l'interfaccia e l'esempio d'uso. Nessun trasferimento CPU.
"""),
        Scheda("tia-metodo-operativo",
            "Metodo TIA: fonti, revisione corrente, copia, modifica minima e prove; indice delle procedure.",
            """
## Procedura di base
1. Rileggi richiesta, fatti e decisioni della commessa. Cerca nei documenti prima di
   chiedere dati già disponibili. Prosegui nel perimetro autorizzato, senza aggiungere
   vincoli universali né riutilizzare assensi per parametri o contenuti differenti.
2. Individua la base effettiva più recente, anche dopo interventi manuali dell'operatore.
   Identifica istanza TIA, percorso, versione e destinazione. Originale conservato,
   copia completa e archivio identificati: un vecchio export non è la base corrente.
3. Fai inventario/export freschi prima della modifica. Elenca cosa cambierà e cosa deve
   restare invariato: blocchi, chiamate, interfacce, DB, parametri, hardware e HMI.
4. Modifica il minimo necessario tramite gli strumenti disponibili e autorizzati.
   Importa, compila, leggi errori e warning, riesporta e confronta le postcondizioni.
   Se la richiesta comprende PLC e pannello, verifica entrambi: il compilatore PLC
   non controlla l'HMI. Distingui software CPU, hardware CPU, dispositivo completo e
   pannello; riporta ambito, conteggio errori/avvisi e diagnostica residua per ciascuno.
   Una funzione esistente come blocco ma non richiamata non è integrata. Per una richiesta
   di realizzazione nel progetto, completa istanza, chiamata dal ciclo appropriato e
   collegamenti: non lasciare questi passaggi all'utente. Per il solo blocco di libreria
   richiesto esplicitamente, documenta invece il contratto di chiamata.
   Nuovi DB di istanza/configurazione si importano con tia_importa_blocco; quelli esistenti
   si rileggono e riusano. Un chiamante KOP/FUP si modifica sul suo export XML fresco,
   conservando reti, numero e linguaggio, senza convertirlo o ricostruirlo da zero.
   Verifica tramite export finale la catena OB → chiamante → FB → istanza, compila e salva.
   Le tarature mancanti non fermano il cablaggio software indipendente: identifica i
   soli canali non configurati e chiedi i valori precisi con unita. Non inventarli.
5. Salva artefatti e prova con revisione, istante, fonte, risultato e limiti. Distingui
   analizzato, implementato, compilato, simulato, installato e verificato in campo.
   Rileggi gli oggetti nativi dopo l'ultima modifica, confrontando anche quelli da
   conservare: identita, reti, interfacce, binding, eventi e template pertinenti.
   Salva il progetto anche dopo una compilazione che lo lascia modificato. Produci
   l'archivio nativo finale con tia_archivia_progetto dopo tia_salva_progetto,
   conserva il precedente e
   verifica file, dimensione e hash. Un export parziale non e un backup ripristinabile;
   l'esistenza dell'archivio non dimostra che sia stata provata la sua riapertura.
   Chiama verifica_consegna_engineering dopo salvataggio e archivio, prima del
   distacco: nuova modifica o compilazione invalida prove successive, e il distacco
   invalida l'identita della sessione. Registra le sole prove eseguite e i residui,
   poi distaccati senza chiudere la GUI.
   Non inventare uno strumento o usare shell/helper per aggirare quello mancante.

## Schede da leggere quando pertinenti
- `tia-sessione-recupero`: attach, Openness, concorrenza, blocchi e recupero.
- `tia-inventario-mapping`: schemi, hardware, identità e attributi effettivi.
- `tia-import-verifica`: transazioni, SCL/XML, rollback e confronto compilato.
- `tia-parametri-interfacce`: ritenzione, iniziali/correnti e compatibilità dei consumatori.
- `tia-diagnosi-sequenze`: comandi, consensi, reset, validità e feedback.
- `tia-risorse-consegna`: memoria, fattorizzazione, archivio e consegna coerente.
- `tia-safety-limiti`: diagnosi e limiti delle prove, senza manovre implicite.
- `tia-prove-regressione`: scenari, integrazione reale e tracciabilità del collaudo.
- `tia-hmi-progetto-completo`: pannello classico/Basic, grafica, connessioni, allarmi e consegna.

Queste schede contengono metodo revisionato. I dettagli di un impianto, le sue
eccezioni e i risultati storici non diventano valori predefiniti o prove del nuovo.
"""),
        Scheda("tia-sessione-recupero",
            "Connessione Openness stabile, accesso esclusivo e recupero senza perdere lo stato.",
            """
## Identità e collegamento
Usa il ponte distribuito con Zalvoro, con eseguibile e percorso stabili. Passa il lavoro
come dati; non compilare un nuovo helper per ogni operazione. L'autorizzazione Openness
del programma è distinta dai permessi sulle operazioni. Un eseguibile aggiornato può
richiedere un nuovo consenso Siemens; non accettare automaticamente ogni dialogo.
Elenca le sessioni, scegli PID e percorso insieme e verifica entrambi prima dei lavori.
Dopo SaveAs il percorso è cambiato: distaccati ordinatamente e riaggancia quello nuovo.
Non avviare un'altra istanza per aggirare il lock occupato.

## Concorrenza e stato engineering
Ogni lavoro del ponte ha identità univoca, hash degli ingressi, destinazione ed esito.
Se usa file di scambio, pubblica il risultato completo atomicamente: un file di stato
presente non dimostra che il processo sia ancora attivo.
Riusa la connessione per una sequenza coerente; distaccati alla fine. Controlla lo stato
engineering anche nei lavori successivi: l'operatore può essere tornato online.
Engineering offline non significa arresto del controllore. Le brevi mutazioni e la
compilazione usano l'accesso esclusivo previsto dal servizio, con annullamento rispettato
e rilascio in finally; non bloccare dispositivi di input o ripetere contro l'operatore.
In un host .NET/PowerShell V20 sono stati necessari thread STA dell'attach e
UseCurrentThread: è una nota di compatibilità di quell'host, non una ricetta per tutti.

## Timeout, stallo o crash
Leggi processo, coda, ultimo lavoro e risultato interno. Un inventario vuoto o parziale
con processo terminato correttamente non dimostra che il progetto sia vuoto.
Se il ponte è inattivo, prova il distacco ordinato e verifica se TIA risponde prima di
ipotizzare un riavvio. Non terminare automaticamente TIA con modifiche non salvate.
Dopo un crash conserva l'archivio, identifica la revisione riaperta, confronta lo stato
osservabile e distingui compilazione interrotta dall'ultima verifica conclusa. Non
ripetere operazioni a esito incerto; riaprire TIA non prova il recupero dell'impianto.
Invalida riferimenti e inventari della sessione terminata. Rileggi PID, percorso,
oggetti, stato di modifica ed esito di salvataggio nella sessione nuova; verifica se
l'import incerto ha lasciato oggetti parziali prima di pianificare un nuovo tentativo.
Il ritorno della finestra non prova rollback o salvataggio: servono riscontri nativi.
Un recupero riuscito dopo detach è un riscontro, non la causa dimostrata di ogni blocco.
"""),
        Scheda("tia-inventario-mapping",
            "Ricostruire I/O e contratti da fonti attuali, senza dedurre identità o cablaggi dai nomi.",
            """
## Inventario e riconciliazione
Censisci hardware, dichiarazioni simboliche e loro consumatori. Separa segnali fisici,
diagnostica, telegrammi, alias e riserve. Un BOOL dentro una word analogica è un alias,
non un ulteriore canale digitale. Un modulo di sicurezza non rende automaticamente
scrivibili o safety tutte le sue aree diagnostiche. Non assegnare uscite arbitrarie a
contatti di uno schema per far tornare un conteggio.
Confronta quadro, posizione modulo, canale, morsetto, rimandi del circuito e hardware.
L'indirizzo stampato sul disegno può differire dalla configurazione attuale: registra
entrambi, con pagina PDF e cartiglio separati. Non interpolare numerazioni mancanti,
fidarti di intestazioni copiate o dichiarare libero un canale solo perché senza nome.
Le corrispondenze ambigue restano domande. Una correzione confermata non si estende
per analogia ad altre utenze. Conta anche elementi non mappati e funzioni non eseguite.
Includi aree del controllore e moduli. Verifica unità e copertura: nei casi V20 osservati
ChannelAddress, ChannelWidth e Address.Length erano in bit, StartAddress in byte.
Non confondere lunghezza del telegramma e numero di morsetti. Rileva sovrapposizioni;
usa relazioni padre esplicite, non ricavare gerarchie dividendo i nomi sul carattere /.

## Proprietà e contratti
Interroga metadati e attributi effettivamente supportati dalla versione installata.
In un caso V20 IsSafety era derivato dall'hardware e non scrivibile; l'XML non lo
rappresentava completamente. Non forzare proprietà calcolate: prova in copia una
dichiarazione per ogni categoria particolare prima di un lotto. Conserva attributi,
commenti, ordine delle tabelle e riferimenti; rimuovi alias solo dopo ricerca degli usi.
Per un nuovo contratto OEM verifica insieme tipo, stride, unità, stato, watchdog,
decoder e consumatori. Un campo non più trasmesso è indisponibile, non FALSE misurato.
Un DB storico o un campo HMI non prova acquisizione: segui chiamata e sorgente fisica.
I nomi OPEN/CLOSE, RUN o RESET non provano la funzione meccanica o il cablaggio.
"""),
        Scheda("tia-import-verifica",
            "Import SCL/XML, rollback e controllo completo degli oggetti modificati e conservati.",
            """
## Prima e durante la modifica
Parti dall'export fresco, mantieni una copia ripristinabile e applica patch circoscritte.
Verifica le precondizioni immediatamente prima dell'import. Usa i formati e gli strumenti
supportati: se un'operazione non è disponibile, registra il limite senza creare bypass.
Considera dipendenze UDT, FB, FC, DB di istanza e chiamate; conserva numeri e layout dove
richiesti dai consumatori. Rimuovere una chiamata non autorizza a cancellare DB o HMI.
In caso di errore rendi visibili subito causa e inizio del rollback. Prima di un nuovo
tentativo controlla il ripristino effettivo di dichiarazioni, blocchi e hardware.
Import con Override in un'altra cartella non equivale a spostamento: in V20 poteva
lasciare duplicati. Riordina FB e istanze solo con backup e percorso supportato;
ricompila eventuali stati intermedi e verifica cartella, nome, numero e struttura.

## Serializzazione e compilatore
Leggi esplicitamente UTF-8 nei passaggi PowerShell. Nei casi V20 osservati, SCL con
caratteri Unicode richiedeva BOM e Simatic ML la dichiarazione canonica UTF-8.
Verifica round-trip di nomi e caratteri sulla versione corrente, non correggere simboli
validi per adattarli a una codifica sbagliata. Negli host PowerShell controlla gli array
JSON: wrapper aggiuntivi possono produrre array annidati.
Evita nomi locali in conflitto con tipi/istruzioni SCL, per esempio DT. Inizializza
esplicitamente stati e uscite; non sopprimere warning per ottenere un report verde.
Una simulazione del corpo non valida dichiarazioni Siemens, codifica XML o import.

## Postcondizioni
Compila prima dell'export finale quando gli oggetti richiedono rigenerazione. Leggi
errori contenuti nel risultato anche con processo riuscito; inventario/export parziali
devono riportare gli oggetti mancanti. Registra separatamente errori, warning nuovi
e preesistenti. Confronta il contenuto esportato con quello provato e verifica che gli
oggetti estranei alla patch restino invariati. Per TIME confronta il valore, non solo
la grafia normalizzata dal compilatore. Una compilation 0/0 non prova funzionamento.
Un errore nell'export accessorio di una tabella di controllo non annulla le verifiche
già concluse sui blocchi: separa gli esiti. Risolvi gli indirizzi simbolici convertiti
attraverso il catalogo tag, senza assumere che Name contenga ancora un indirizzo assoluto.
"""),
        Scheda("tia-parametri-interfacce",
            "Preservare tarature, ritenzione, valori iniziali/correnti e compatibilità PLC-SCADA.",
            """
## Quattro oggetti diversi
Distingui valori iniziali offline, valori attuali online, snapshot e attributi ritentivi.
Uno snapshot non è un comando di ripristino; non reinviare comandi transitori catturati.
Modificare StartValue non prova che i valori correnti siano cambiati; una ripartenza
non implica reinizializzazione di dati ritentivi. I parametri possono persistere;
comandi, reset e richieste momentanee non devono essere resi ritentivi per comodità.
Parti dalla revisione corrente per conservare anche tarature aggiornate dall'operatore.
Cambiando interfaccia FB/DB verifica istanze, chiamate, iniziali, ritenzione e numeri.
Non applicare fuori ambito una taratura notata diversa: registra la discrepanza.
Conserva compatibilità salvo una modifica esplicitamente richiesta del contratto:
in quel caso documenta migrazione e nuovo mapping, senza perpetuare interfacce abbandonate.

## Valori e consumatori
Da un foglio di scala conserva origine delle celle e associazioni confermate. Una scala
incompleta o con span nullo non deve produrre uno zero apparentemente valido. Non
trasformare range indicativi in soglie approvate né inventare unità o associazioni PID.
La validità della misura deve includere configurazione e qualità, indipendentemente
dall'abilitazione degli allarmi. Soglia FALSE su misura invalida non concede un consenso.
Un DB ampliato in coda può comunque cambiare offset: verifica mapping e consumer HMI,
telemetria, decoder e firme/schema effettivi. Il compilatore PLC non verifica questi
contratti esterni. Controlla tutte le viste reali, non soltanto il popup corretto.
Unità ingegneristiche, posizione comandata, corrente calcolata e feedback misurato
sono informazioni distinte. Verifica che il pacchetto SCADA legga lo stesso contratto
della consegna PLC; un nuovo dato PLC non è automaticamente presente in telemetria.
"""),
        Scheda("tia-diagnosi-sequenze",
            "Seguire comandi, adattatori, consensi locali, proprietari delle uscite e riscontri fisici.",
            """
## Seguire tutta la catena
Dalla richiesta segui adattatore/mailbox, ingressi del FB, stato della sequenza,
consensi specifici e ultimo proprietario dell'uscita. Un consenso generale sano non
spiega un blocco locale. Mailbox acquisita, sequenza accettata e risultato fisico sono
tre esiti diversi. Il test del FB isolato non copre ingressi conflittuali dell'adattatore.
Prima di rimuovere un vecchio writer o azzeramento identifica l'unico nuovo proprietario
ciclico dell'uscita. Cerca anche alias assoluti sovrapposti, non solo nomi simbolici;
l'uscita viene dal percorso validato del FB, non direttamente dal comando grezzo.
Mostra stato effettivo, segnale atteso e limite di tempo; non dedurre la fase da un
vecchio codice diagnostico né inventare il tempo trascorso.
Per un reset che non funziona controlla anche Abort e gli altri ingressi simultanei.
Non rimuovere una guardia corretta per nascondere un comando incoerente. Distingui ACK,
cancellazione del guasto, riarmo operativo e nuovo comando. Se il reset pretende un
riscontro ottenibile solo tramite una sequenza bloccata dal guasto, analizza lo stallo:
il recupero può richiedere uno stato neutro senza concedere Ready o riavvio automatico.

## Significato fisico e modalità
Un comando elettrico non prova rotazione, posizione o arresto. Senza feedback non
fabbricare TRUE: dichiara comando attivo e riscontro assente. Un contatto OPEN può
rappresentare sblocco pneumatico anziché movimento; non chiuso non significa aperto.
Verifica tipo attuatore, singola/doppia bobina, inverter e funzioni dei riscontri.
Selettore fisico e modalità software sono distinti. Manuale può escludere domanda
automatica, non rende superflue le protezioni necessarie specificate per la macchina.
Non generalizzare eccezioni temporanee di un impianto. Il test di apparecchiatura e
il collaudo funzionale completo sono diversi; ricostruisci dipendenze e isolamento
prima di cambiare esclusioni globali. Non imporre fermo totale senza requisito, né
presumere indipendenza fisica dall'assenza di riferimenti nel codice.
Progetta fin dall'inizio diagnostica I/O, prova attuatore e prova sequenza come percorsi
distinti dalla produzione; la loro presenza non concede il permesso di azionare il campo.
"""),
        Scheda("tia-risorse-consegna",
            "Memoria di caricamento, fattorizzazione senza perdita di funzione e consegna verificabile.",
            """
## Risorse reali
Distingui memoria lavoro, memoria caricamento/card, spazio temporaneo richiesto e
dimensione dell'archivio compresso. Aggiorna esplicitamente la vista Resources dopo
compilazione: può mostrare valori vecchi. Un margine teorico non prova caricabilità.
Prima di ottimizzare conserva copia e archivio. Fattorizza rami realmente equivalenti
in componenti tipizzati: sola lettura come input, dati scritti per riferimento quando
corretto. Verifica riespansione, comportamento, interfacce ed export compilato.
Non recuperare spazio togliendo silenziosamente cicli, protezioni o funzioni richieste.
Un blocco generato non esportabile resta un limite esplicito; non dichiarare completo
un archivio di export che lo omette. Verifica la consistenza attraverso i mezzi supportati.

## Componenti riutilizzabili
Separa FB generici da chiamate e istanze della commessa. Una cartella di programma
non è una libreria di progetto; MasterCopy e tipo di libreria versionato sono distinti.
Prima del riuso verifica assenza di dipendenze globali o specifiche dell'impianto e
dichiara nel manifesto della libreria tutte le dipendenze necessarie.

## Consegna e ripresa
Identifica percorso/revisione e hash del progetto finale, sorgenti, runtime, mapping
e prove. Conserva l'archivio precedente. Rileggi ciò che è stato davvero importato e
salvato; verifica integrità dell'archivio. Versioni del runtime e del protocollo PLC
possono essere distinte: controlla firme/schema dei publisher e piani effettivi.
Registra tentativi falliti, cause accertate o solo ipotizzate, lavoro pendente e limiti.
Una consegna più recente può superare una conclusione precedente: non sovrascrivere
la base aggiornata con una vecchia copia perché è quella nominata nella chat.
Prova anche gli asset e le dipendenze del pacchetto installato; il funzionamento
nell'ambiente di sviluppo non dimostra quello su un altro PC.
"""),
        Scheda("tia-safety-limiti",
            "Limiti Openness e distinzione fra diagnosi, coerenza Safety e validazione fisica.",
            """
## Non trasformare un caso risolto in un'azione universale
Un rifiuto Openness relativo a dati fail-safe non dimostra un difetto nel programma F.
Le capacità generiche di un'API non garantiscono l'operazione sulla versione e sul
contenuto correnti. Non aggirare un rifiuto tramite helper, modifiche al sistema o UI.
Il perimetro di Zalvoro non include download: il trasferimento resta all'operatore.
Le osservazioni storiche di trasferimenti o recuperi non autorizzano a ripeterli.
Riavvio, reset, RUN, MRES, forzature e disabilitazione di protezioni non sono diagnosi.

## Evidenze distinte
Firma F coincidente, compilazione riuscita, programma consistente e controllore in RUN
non sostituiscono una prova fisica di sicurezza. La firma F non copre necessariamente
collegamenti standard e configurazioni HMI: richiedono confronti separati.
Distingui riconoscimento di emergenza, controllo contattori, reintegrazione periferiche
e riarmo operativo. Un bit chiamato Reset non dimostra l'idoneità al riarmo remoto.
Se l'ora del controllore è errata, conserva ordine eventi e istante di acquisizione;
non attribuire causalità a timestamp incompatibili. Leggi identificazione nativa:
un codice d'ordine non è automaticamente la versione firmware.
Dopo crash o operazione incerta confronta stato corrente, diagnostica, revisioni e
parametri mediante letture consentite prima di dichiarare installato o ripetere.
Un trasferimento hardware che abbia risolto un caso non è una cura generica di STOP.
Mancano interfacce o prove fisiche? Registrale, senza inventare un consenso valido.
"""),
        Scheda("tia-prove-regressione",
            "Prove offline, integrazione e riscontri di campo: scenari che evitano falsi successi.",
            """
## Prove mirate al difetto
Riproduci il comportamento errato prima della correzione, poi prova il percorso intero
con gli ingressi realmente generati dall'adattatore. Gli input di prova sono espliciti
e ripetibili: l'ordine casuale di un insieme non deve cambiare la sorgente guastata.
Valuta avvio, cambio modalità, richiesta mantenuta, perdita consenso fra calcolo e
assegnazione, nuovo fronte dopo reset, valori non finiti, campione assente/scaduto,
configurazione incompleta e riconnessione senza replay. Non ripristinare comandi da snapshot.
Per allarmi verifica sorgente, Active/Latched/ACK, limiti degli array, ultimo elemento,
reset con causa presente ed evento simultaneo alla tacitazione. Un allarme locale non
è integrato finché non raggiunge il collettore; il catalogo non decide la matrice arresti.
Per telemetria verifica identità, completezza, payload significativo e freschezza:
un contatore pubblicato ogni scansione può avanzare fra due letture normali. Nessuna
modifica al criterio deve mascherare payload incoerenti o dati di un'altra revisione.

## Cosa prova ogni livello
Il modello PC prova il modello; parsing/XML prova la serializzazione; compilazione
Siemens prova ciò che il compilatore accetta; confronto export lega la prova al
programma consegnato. Solo una prova appropriata sul sistema reale verifica il campo.
Non chiamare PLCSIM un interprete PC. Una schermata verde o molti campioni GOOD non
provano la correttezza fisica del segnale. Conserva comando, risposta e feedback separati.
Rileggi nuove evidenze prima di riusare test storici: una specifica corretta può rendere
superata una vecchia asserzione. Cambia il test motivandolo con la nuova specifica,
non per adattarlo alla correzione. Documenta precisamente funzioni non integrate.
"""),
        Scheda("tia-banco-engineering",
            "Usare i percorsi del banco per nuovi UDT, valori di DB esistenti, WinCC classico e prove PLCSIM locali.",
            """
## Capacita del banco corrente
Questa scheda aggiorna i percorsi operativi delle schede iniziali; le decisioni
della commessa restano valide. Consulta gli schemi degli strumenti per gli argomenti
esatti e gli esiti effettivi: il manuale di un'API non attesta una prova superata.

## GlobalDB esistente e nuovi tipi
Per cambiare valori iniziali scalari o di membri Struct di un GlobalDB esistente,
salva la copia e usa tia_pianifica_db con CPU, nome e modifiche richieste. Leggi
il piano prodotto. tia_prepara_candidato_db lo applica a una nuova copia separata,
compila il software CPU e verifica contratti, salvataggio e riapertura.
Solo dopo un risultato riuscito usa tia_adotta_candidato_db con il manifest restituito;
rileggi PID e percorso e continua sulla nuova copia. L'origine resta conservata.
Non riscrivere il piano e non usare tia_importa_blocco per sostituire un DB esistente.
Schema, array, membri UDT e DB di istanza non rientrano in questa procedura.
Un candidato fallito non e adottabile. Dopo il riavvio del ponte prepara nuovamente
il candidato: un manifest su disco da solo non autorizza l'adozione.
Per un nuovo UDT usa tia_importa_blocco con un singolo TYPE e le dipendenze presenti.
Una migrazione di un UDT gia usato richiede una procedura diversa, non una sostituzione
implicita. Distingui sempre valori iniziali offline e valori attuali della CPU.

## WinCC classico
Parti da tia_hmi_inventario e scegli il dispositivo esatto. Esporta schermata o
tabella tag, conserva numero e riferimenti, modifica soltanto quanto richiesto.
Per un aggiornamento passa improntaOggetto restituita da tia_hmi_esporta come
impronta_precedente a tia_hmi_importa, non lo sha256 del file esportato. Un'impronta
obsoleta richiede nuova lettura. Salva la copia prima dell'import, che richiede
un archivio ripristinabile. Poi tia_hmi_compila, riesporta, confronta e salva
con tia_salva_progetto: anche una compilazione puo lasciare modifiche pendenti.
Gli strumenti richiedono una copia verificata. WinCC Unified non rientra in questo
adattatore. Compilazione e import non verificano navigazione e comportamento runtime.
Per il lavoro completo sul pannello leggi tia-hmi-progetto-completo. Il banco espone
anche inventario/export di liste testi e template; il template e in sola lettura.
tia_hmi_importa tipo=lista_testi accetta un solo oggetto TextList per documento, con
al massimo una voce predefinita: non un bundle di liste con default multipli.

## Programma in PLCSIM Advanced
Usa plcsim_inventario per controllare SDK e modalita locale. Con la copia TIA e CPU
esatta usa plcsim_prepara_memoria; passa ZIP, formato, hash e articoloCpu restituiti
al piano di plcsim_esegui_prova. Per la memoria TIA usa il codice articolo esatto
della CPU: il solo nome della famiglia non identifica lo stesso dispositivo.
Gli input e gli attesi derivano dal requisito, non dall'uscita
osservata. Dichiara budget e passi; scegli tempi o cicli secondo la prova richiesta.
Il banco crea una propria istanza: non riutilizzare quelle dell'operatore e non
cambiare reti per far partire un test. Una prova senza programma controlla solo il
trasporto. Leggi stato, passi, asserzioni e pulizia: fallita, bloccata o incerta non
significano superata. Conserva manifest e report; non ripetere una chiamata incerta.
Un risultato nel simulatore non attesta installazione o funzionamento in campo.
"""),
        Scheda("tia-hmi-progetto-completo",
            "Progettare e consegnare un pannello WinCC classico/Basic: grafica, binding, eventi, template e allarmi simultanei.",
            """
## Partire dal pannello reale e finire il lavoro
Leggi richiesta, fonti, decisioni ed export PLC correnti. Usa tia_hmi_inventario e
tia_hmi_prontezza, tutte le pagine e l'identificativo del pannello esatto. Verifica
modello, orientamento, risoluzione nativa, versione TIA, pagine, tag, liste testi,
template, eventi e impostazioni iniziali disponibili. Un 480x272 richiede una
composizione progettata a 480x272: un'anteprima ingrandita non aumenta lo spazio reale.
Crea un piccolo piano di pagine con stato, parametri, diagnostica, allarmi e guida
pertinenti all'incarico. Non aggiungere pagine vuote o funzioni senza utilita.

Usa grafica semplice che rappresenti la macchina, gerarchie leggibili, contrasto,
spaziature e pulsanti touch adeguati alla dimensione fisica. Per piccoli Basic e
stato utile separare le pagine anziche comprimere tutto in una schermata. Controlla
rettangoli e testi alla risoluzione nativa: nessun elemento fuori pagina, testo
tagliato, titolo coperto o area touch sovrapposta. La grafica comunica lo stato dai
tag disponibili; un comando attivo non diventa feedback di movimento. Conserva i
comandi approvati. Rifare la grafica non autorizza Start/Stop, manovre o nuove uscite.

## Connessioni integrate e tag
Un elenco Connections vuoto non dimostra assenza della connessione integrata.
Confronta la configurazione con gli export dei tag gia collegati: Connection,
destinazione PLC, simbolo, tipo e accesso. Un nome visto nei binding e evidenza di
configurazione, non prova di comunicazione runtime. Connessioni esterne e integrate
possono essere oggetti distinti anche quando sembrano raggiungere lo stesso PLC.
Riusa la connessione e il tag nativi validi invece di creare doppioni. Un tag creato
con il selettore Siemens dall'operatore puo essere un seed, da esportare e studiare
prima di derivare gli altri binding. Non chiedere all'utente decine di tag se ne basta
uno per una capacita realmente non esposta. Prima di chiedere, esaurisci inventario,
export e metadata supportati. Non deottimizzare DB o passare ad assoluti per aggirare
un collegamento simbolico; non inventare nomi di connessione o tag PLC.

## Template, eventi e conservazione
Esporta anche il template assegnato: puo introdurre logo, campi e navigazione sopra
gli oggetti della pagina. Calcola sovrapposizioni includendo entrambi. Se la pagina
contiene gia la propria navigazione e la richiesta consente sostituire quella
ereditata, rimuovi solo il link Template dalla pagina candidata, dopo aver verificato
il suo significato nell'export. Conserva l'oggetto template nel progetto e tutti gli
altri link, numeri pagina, lingua, eventi di avvio e navigazione. Non cancellare il
template condiviso o ricreare una pagina solo per eliminare una sovrapposizione.
Dopo import confronta per ogni oggetto identita, geometria, ProcessValue e
TagConnectionDynamic, eventi Press/Release, destinazioni di navigazione e testi.
Gli IOField numerici mantengono DataFormat e FormatPattern coerenti col tipo PLC.

## Allarmi simultanei nel WinCC classico V20
Distingui causa presente, memoria, ACK/tacitazione e reset. Una lista indicizzata dal
primo allarme non rappresenta tutte le cause simultanee. Quando il progetto usa una
Word di bit, il percorso compilato e riletto nativamente su Basic V20 usa una TextList per indicazione:
ListRange=Binary nell'XML corrisponde nell'editor a Numero di bit (0–31), con voce per
il bit pertinente e una sola voce di default neutra. Il campo SymbolicIOField in
uscita lega la Word completa e la lista; non sostituirla con un Bool o un indice del
primo bit. Una lista per bit non significa una lista per valore intero della Word.
Conserva i valori BitNumber e gli attributi del campo derivati dall'export nativo;
non dedurre il funzionamento di questo contratto da un attributo isolato.
Verifica il tipo lista nell'editor e che Selezione bit per liste testi e grafiche
sia disattivata quando il contratto lo richiede. Se il banco non espone la relativa
proprieta, serve conferma dell'operatore: registrala come UserStatement, distinta
dalla rilettura API. Non inventare un setter o dichiarare la conferma prova runtime.
Una scritta ATTIVO/DA RESET puo avere una colonna colorata fissa: distingui stile
statico e colore dinamico. Con valore assente/scaduto non fingere la causa inattiva.
Prova in runtime piu bit simultanei, bit zero e ultimo configurato, nessun bit,
reset con causa presente, memoria residua e tacitazione. La compilazione non basta.

## Import, errori e verifica finale
Parti da export freschi e preserva numero/identita degli oggetti esistenti. Salva e
conserva un archivio prima della mutazione. Con tia_hmi_importa passa l'impronta
restituita dall'export, non l'hash del file locale. Le liste testi si importano una
alla volta con tipo=lista_testi: il bundle di piu liste con default ha provocato un
errore Siemens non recuperabile. Il controllo del banco e parte del percorso; non
aggirarlo con helper o rimuovendo default corretti. Dopo crash applica
tia-sessione-recupero, rileggi gli oggetti della nuova sessione e non rieseguire alla
cieca l'import. Assenza di eccezione, exit code zero e UI riaperta non provano commit.
Se il compilatore segnala testo assente su un TextField puramente decorativo,
inserire U+00A0 (NBSP) nella sola voce di testo puo mantenere rettangolo e stile.
Prima verifica che sia davvero decorativo: non usare testo invisibile per cancellare
messaggi, istruzioni o allarmi. Confronta il resto dell'albero e ricompila il pannello.
Un'animazione presente nell'XML ma rifiutata dal compilatore non e una capacita
verificata; usa un costrutto nativo compatibile e rileggine il contratto.

Compila tutti gli oggetti HMI pertinenti, rileggi errori/avvisi e fai export finale
di pagine, tag e liste effettivamente usati. Distingui compilazione HMI, software
CPU, hardware CPU e dispositivo completo: 0/0 del pannello non cancella un avviso
CPU. In particolare Anonymous con Full access e una configurazione da prova, non
idoneita produttiva: segnala l'avviso e lascia la gestione dei diritti all'operatore.
Dopo compilazione e readback usa tia_salva_progetto, tia_archivia_progetto e infine
verifica_consegna_engineering prima del distacco. Una modifica successiva invalida
le prove interessate: ripeti compilazione/readback, salvataggio e archivio pertinenti.
Conserva archivio nativo completo con hash. Produci
una consegna con file, ambiti compilati, confronti nativi, prove dinamiche eseguite e
residui. Anteprime statiche con valori illustrativi restano dichiarate statiche;
piano FAT, screenshot e conteggio di test non sostituiscono l'esecuzione sul banco
compatibile con CPU e pannello. Nessun download o collaudo fisico e implicito.
"""),
    ];
}
