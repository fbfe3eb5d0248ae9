/*
 * Holds the skills shipped in code and the two routines that reconcile them with a skill archive
 * on every start-up. Predefinite is built once, when the class is first used, from the six skills
 * written here followed by those of the other catalogues. InstallaLeMancanti walks that list in
 * order and installs a skill that is absent, or whose unmodified shipped copy is older than the
 * one carried here. RitiraLeNonPiuDistribuite walks Ritirate and retires a name only in the
 * concrete ArchivioSkill, and only while its current copy is still recognised as shipped. Both
 * return a count and are meant to be run again on each start-up.
 */
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Engine;

/// <summary>
/// Le skill distribuite con Zalvoro: sono metodo di progetto e si possono leggere
/// prima ancora che un'attività cominci, quindi vivono nel codice e si installano
/// al primo avvio con firma sintetica <c>Zalvoro</c>.
///
/// Essere pronte per il primo lavoro significa non dipendere dalla memoria del
/// progettista: chi mette in cantiere il primo intervento non ha ancora imparato
/// niente, e quella è esattamente la volta in cui le skill servono di più.
///
/// Installarle non le congela. Una skill installata risponde a tutti i metodi del
/// formato: per correggerne una si installa la versione successiva, e resta la
/// storia di quella precedente. Si ripete a ogni avvio, ma solo quando il codice
/// porta una versione più alta: due versioni distribuite non possono diventare
/// correnti insieme, e un avvio non smentisce una scelta già fatta.
/// </summary>
public static class CatalogoSkill
{
    /// <summary>
    /// La versione delle skill distribuite: una costante esplicita, non la versione
    /// dell'assembly. Un cambiamento di una skill distribuita è un cambiamento del
    /// metodo condiviso, e deve dare a chi installa la versione successiva una nota
    /// da firmare.
    /// </summary>
    public const string Versione = "1.0.0";

    /// <summary>
    /// The list is materialised into an array once, so every call sees the same entries in the same
    /// order. Most entries carry Versione, but engineering-tia carries its own literal and is
    /// compared on that number, so raising Versione leaves it unchanged. The bodies are raw string
    /// literals: the indentation of the closing quotes is stripped from every line, so the Markdown
    /// starts at column zero.
    /// </summary>
    public static IReadOnlyList<Skill> Predefinite { get; } = new[]
    {
        new Skill(
            "analisi-commessa",
            Versione,
            "Capire che cosa chiede la commessa prima di toccare qualcosa: fonti, lacune, domande da fare.",
            "Zalvoro",
            new[] { "elenca_documenti", "cerca_nelle_fonti", "leggi_documento", "registra_domanda_aperta" },
            new[] { "Non decide al posto del progettista: produce domande, non risposte inventate." },
            """
                ## Prima di tutto: che cosa c'è e che cosa manca

                1. Elenca i documenti e guarda che cosa è stato importato davvero. Un documento
                   dichiarato non leggibile — una scansione senza OCR — vale come assente: non
                   concludere che un'informazione non esiste solo perché non la trovi nel testo.
                2. Cerca nelle fonti i termini della richiesta. Se una cosa non c'è in nessuna
                   fonte, non è un dettaglio da dedurre: è una domanda da fare.
                3. Registra le domande aperte man mano. Una domanda registrata smette di essere una
                   cosa che si ricorda a memoria.

                ## Quando si può cominciare

                Quando sai: quali utenze, quale CPU, quali segnali esistono già, e che cosa il
                cliente considera fatto. Se una di queste manca, chiedila prima di scrivere codice:
                riscrivere dopo costa più che aspettare un giorno.
                """),
        new Skill(
            "engineering-tia",
            "2.0.0",
            "Lavorare su TIA Portal: copia di lavoro, scelta della sessione e della CPU, uso del ponte.",
            "Zalvoro",
            new[] { "tia_elenca_sessioni", "tia_collega", "tia_elenca_dispositivi", "tia_compila" },
            new[]
            {
                "Non esiste nessun trasferimento verso una CPU: in nessun caso e in nessuna modalità.",
                "Si lavora sempre su una copia, mai sull'originale dell'impianto.",
            },
            """
                ## L'ordine, e perché è quello

                1. `tia_elenca_sessioni`: guarda che cosa è aperto DAVVERO. Non esiste «la prima
                   disponibile»: indichi PID e percorso insieme, e vengono verificati l'uno contro
                   l'altro.
                2. `tia_elenca_dispositivi`: un impianto a due CPU è il caso normale. Scegliere la
                   CPU sbagliata vuol dire compilare la macchina di qualcun altro.
                3. Solo copie di lavoro. Aprire un progetto con la versione sbagliata di TIA lo
                   CONVERTE, e la conversione non si annulla.

                ## Quando qualcosa non va

                Il codice di uscita di un helper non dice che un import è riuscito: guarda l'esito
                dello strumento e, se serve, rileggi i blocchi. «Ha risposto zero» non è «ha fatto».

                Per una realizzazione completa leggi tia-metodo-operativo e tia-integrazione-ciclo;
                per il pannello classico/Basic leggi anche tia-hmi-progetto-completo. Completa il
                percorso pertinente PLC/HMI, compila per ambiti distinti, confronta gli export nativi,
                salva con tia_salva_progetto, archivia con tia_archivia_progetto e chiama
                verifica_consegna_engineering prima di tia_scollega. Proposto, compilato e collaudato
                restano stati distinti. Nessuna di queste procedure autorizza operazioni sul campo.
                """),
        new Skill(
            "blocchi-plc",
            Versione,
            "Scrivere e verificare blocchi PLC: interfacce, ritenzione, valori, numeri.",
            "Zalvoro",
            new[] { "tia_importa_blocco", "tia_esporta_blocco", "tia_compila" },
            new[]
            {
                "Le protezioni e gli interblocchi stanno nel PLC, non nell'agente.",
                "Un blocco che compila non è un blocco che funziona.",
            },
            """
                ## Quello che si perde senza accorgersene

                - **La ritenzione.** Un parametro che si crede ritentivo e non lo è torna al valore
                  di progetto al primo riavvio della CPU, e la macchina riparte con una taratura da
                  banco senza che nessuno se ne accorga.
                - **I numeri dei blocchi.** Cambiarli rompe le chiamate e i riferimenti nel resto
                  del programma.
                - **L'interfaccia.** Aggiungere un parametro in mezzo sposta tutto quello che viene
                  dopo.

                Prima di importare, esporta e confronta. Dopo aver importato, compila.
                """),
        new Skill(
            "diagnosi",
            Versione,
            "Perché una cosa non parte: dal consenso generale fino al blocco della singola utenza.",
            "Zalvoro",
            new[] { "cerca_nelle_fonti", "s7_leggi", "tia_esporta_blocco" },
            new[]
            {
                "Un campione scaduto non è uno spento: se il dato non è fresco, la diagnosi si ferma lì.",
                "Non si scrive niente per provare una teoria.",
            },
            """
                ## Dall'alto verso il basso, sempre

                1. Consenso generale: emergenze, modo, sicurezze. Se manca lì, tutto il resto è
                   rumore.
                2. Consenso di zona o di gruppo.
                3. Consenso della singola utenza: interblocchi, feedback, termico, comando.
                4. L'attuatore.

                Fermarsi al punto 4 e trovare «il motore non parte» è la conclusione di chi ha
                saltato i primi tre.

                ## La qualità del dato viene prima della diagnosi

                Un valore letto è utile se sai QUANDO è stato letto. Un campione vecchio non dice
                lo stato di adesso, e un ciclo in cui non si è letto niente non dice «tutto fermo».
                """),
        new Skill(
            "collaudo-documentale",
            Versione,
            "Registro delle domande, risposte del processista, rapporto per chi progetta.",
            "Zalvoro",
            new[] { "registra_domanda_aperta", "registra_fatto_di_progetto" },
            new[] { "Una risposta a voce resta una dichiarazione: non diventa un documento." },
            """
                ## Le domande sono un prodotto

                Un elenco di domande aperte, con chi deve rispondere e da quando è aperta, vale più
                di una relazione: è quello che sblocca il lavoro.

                Quando arriva la risposta, registrala con la sua fonte. Se è a voce, dillo: resta
                una fonte legittima e resta distinguibile da un documento.
                """),
        new Skill(
            "memoria-e-ripresa",
            Versione,
            "Tenere il filo fra una sessione e l'altra: che cosa vale la pena registrare, e come.",
            "Zalvoro",
            new[] { "registra_fatto_di_progetto" },
            new[] { "Una deduzione non è un fatto, nemmeno se la scrivi con «tipo_fonte: Document»." },
            """
                ## Che cosa merita di essere registrato

                Una decisione presa e il perché. Un valore verificato contro una fonte. Una cosa che
                si è scoperta essere diversa da come sembrava.

                ## Che cosa no

                Quello che si ricava rileggendo i documenti: sta già nei documenti. E qualunque cosa
                tu abbia dedotto: la fonte viene verificata, e una deduzione non si risolve.

                ## Alla ripresa

                Guarda prima i turni rimasti a esito ignoto. Un turno interrotto può aver già
                prodotto effetti, e non si ripete da solo: si verifica.
                """),
    }
    .Concat(EsperienzaTia.Schede)
    .Append(EsperienzaMultimarca.Scheda)
    .Concat(ManualiTecnici.Schede)
    .Concat(MetodoEcc.Schede)
    .ToArray();

    /// <summary>
    /// These names are retired only while their current copy is still a shipped one. A name that is
    /// also in Predefinite is skipped by the retiring routine, so listing it here has no effect
    /// while it is still distributed.
    /// </summary>
    public static IReadOnlyList<string> Ritirate { get; } = new[] { "engineering-scada", "verifica-coordinata" };

    /// <summary>
    /// Installa nell'archivio la versione SUCCESSIVA di ognuna delle predefinite:
    /// se non c'è ancora, o se la sua versione è inferiore a quella che Zalvoro nella
    /// versione corrente distribuisce. Restituisce quante ne ha installate.
    ///
    /// Ripetere non è un accumularsi cieco. Due cose si correggono da sole:
    ///  - un cambiamento del codice arriva al prossimo avvio come nuova versione, e
    ///    chi aveva la precedente si vede offrire la continuità prima di usarla;
    ///  - due versioni distribuite non possono diventare correnti insieme: se esiste
    ///    già una versione più recente di quella corrente, non se ne installa un'altra.
    /// </summary>
    public static int InstallaLeMancanti(IArchivioSkill archivio)
    {
        // This counts only calls to Installa, so a second run on an up-to-date archive returns 0.
        var installate = 0;
        // The order follows Predefinite, so skills are installed in catalogue order.
        foreach (var predefinita in Predefinite)
        {
            // A null here is the only path that installs a skill the archive has never held.
            var corrente = archivio.Apri(predefinita.Nome);
            if (corrente is null)
            {
                // Una skill ritirata resta in lettura storica:
                // non va riaggiunta.
                if (archivio is not ArchivioSkill concreto || !concreto.EsisteFileCorrente(predefinita.Nome))
                {
                    // This is reached with any archive other than ArchivioSkill, or when the
                    // concrete archive has no current file. A concrete archive that still has the
                    // file but returns null from Apri is left untouched.
                    archivio.Installa(predefinita);
                    installate++;
                }
                // The loop continues even when nothing was installed, so the version checks below
                // never run on a skill without a current copy.
                continue;
            }

            // Any one of these skips the upgrade: a version on either side that does not parse, an
            // installed version equal to or above the shipped one, or a current copy that
            // BaselineSkillDistribuite does not recognise. For example, an installed 1.0.0 against
            // engineering-tia's 2.0.0 passes the number test, and is upgraded only if the
            // installed copy is still recognised.
            if (!Version.TryParse(corrente.Versione, out var installata)
                || !Version.TryParse(predefinita.Versione, out var distribuita)
                || installata >= distribuita
                || !BaselineSkillDistribuite.Riconosce(corrente))
                continue;   // già aggiornata, intenzionalmente personalizzata o compatibile non riconosciuta
            // A stored version above the installed one means a newer candidate already exists, and
            // installing would add a second one. For example, with current 1.0.0, history holding
            // 2.0.0 and shipped 2.0.0, the skill is skipped, and it stays skipped on later starts
            // for as long as the current version stays 1.0.0.
            if (archivio.Versioni(predefinita.Nome).Any(v => Version.TryParse(v.Versione, out var d) && d > installata))
                continue;   // la continuità dell'autore è ancora da decidere

            // Only a copy that parses, is recognised, is strictly older and has nothing newer
            // stored reaches this line.
            archivio.Installa(predefinita);
            installate++;
        }
        return installate;
    }

    /// <summary>
    /// Ritira dall'archivio le skill non più distribuite, purché la versione corrente
    /// sia ancora riconosciuta come una di quelle distribuite: le personalizzazioni
    /// restano. Restituisce quante ne ha ritirate.
    /// </summary>
    public static int RitiraLeNonPiuDistribuite(IArchivioSkill archivio)
    {
        // Retiring needs the concrete archive's Ritira, so any other IArchivioSkill returns 0 and
        // is left unchanged.
        if (archivio is not ArchivioSkill concreto) return 0;
        var ritirate = 0;
        foreach (var nome in Ritirate)
        {
            // The comparison is ordinal, so a name that differs from a shipped one only in case is
            // not protected by this check.
            if (Predefinite.Any(s => string.Equals(s.Nome, nome, StringComparison.Ordinal))) continue;
            var corrente = concreto.Apri(nome);
            // Thanks to short-circuiting, Ritira is attempted only for an existing, recognised
            // copy, and only a true result is counted. Customised copies and failed retirements
            // therefore both leave the count unchanged.
            if (corrente is not null && BaselineSkillDistribuite.Riconosce(corrente) && concreto.Ritira(nome))
                ritirate++;
        }
        return ritirate;
    }
}
