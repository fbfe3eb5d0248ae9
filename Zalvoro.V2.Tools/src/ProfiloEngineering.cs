using Zalvoro.V2.Core;
using Zalvoro.V2.Documenti;
using Zalvoro.V2.Sorgenti;
using Zalvoro.V2.Sorgenti.Codesys;
using Zalvoro.V2.Sorgenti.ControlExpert;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Zalvoro.V2.Tools;

/// <summary>
/// Comportamento condiviso dei profili di ingegneria: il giro di lavoro per chi scrive (IstruzioniDelGiro) e le parti del profilo uguali per tutti.
/// </summary>
public abstract class ProfiloEngineering : IProfiloCostruttore
{
    public abstract string Id { get; }

    public abstract string Nome { get; }

    public abstract string Ambiente { get; }

    public abstract string PrefissoStrumenti { get; }

    public abstract string Unita { get; }

    public abstract string UnitaPlurale { get; }

    public abstract ILettoreSorgente Lettore { get; }

    public abstract IReadOnlyList<string> Estensioni { get; }

    protected abstract string Dialetto { get; }

    /// <summary>A che punto sta il ponte verso questo IDE.</summary>
    public virtual StatoAmbienteEngineering Stato => StatoAmbienteEngineering.SoloProfilo;

    /// <summary>Quando lo stato non è pronto, una frase sola e con il costruttore dentro: chi legge il registro deve capire che cosa non sia pronto, non solo che qualcosa non è pronto.</summary>
    public virtual string NotaSulloStato =>
        Stato switch
        {
            StatoAmbienteEngineering.ProvatoConIde => "",
            StatoAmbienteEngineering.ImplementatoNonProvatoConIde =>
                $"Ponte verso {Ambiente} implementato, non provato con l'IDE: nessun risultato di questo costruttore e' ancora stato visto su un {Ambiente} vero.",
            _ =>
                $"Per {Nome} Zalvoro ha il profilo (nomi, sorgenti, regole) ma non ancora il ponte verso {Ambiente}: " +
                $"gli strumenti lo dicono e si fermano, oppure lavorano sulla simulazione se l'hai accesa."
        };

    public string UnitaNelNome => Unita.ToLowerInvariant().Replace(' ', '_');

    /// <summary>NomeStrumento("compila") per il profilo «siemens» fa «tia_compila»: non c'è un nome scritto due volte.</summary>
    public string NomeStrumento(string suffisso) => PrefissoStrumenti + "_" + suffisso;

    /// <summary>Lo strumento che importa un'unità nel progetto, per esempio «tia_importa_blocco».</summary>
    public string StrumentoImporta => NomeStrumento("importa_" + UnitaNelNome);

    /// <summary>Le scritture nel progetto di qualcuno che esistono per questo costruttore.</summary>
    public virtual IReadOnlyList<string> OperazioniDiBottega => [StrumentoImporta];

    public virtual string IstruzioniDelGiro => $"""
        ## Il giro di lavoro su {Ambiente}
        Questo progetto e' {Nome}. Gli strumenti di ingegneria cominciano per `{PrefissoStrumenti}_`; quelli TIA non ci sono e non vanno cercati.
        1. `{NomeStrumento("elenca_sessioni")}` per vedere che cosa c'e'. Poi `{NomeStrumento("apri_copia")}` con il percorso esatto della COPIA di lavoro: sull'originale non si scrive e non si compila.
        2. `{NomeStrumento("elenca_" + UnitaPlurale.ToLowerInvariant().Replace(' ', '_'))}` e, prima di modificare un'unita' che esiste, `{NomeStrumento("esporta_" + UnitaNelNome)}`: la leggi prima di scrivere.
        3. Scrivi il sorgente in `lavoro` ({string.Join(", ", Estensioni)}), un'unita' per file, con il nome che dichiari.
        4. `{StrumentoImporta}`: e' una scrittura dentro il progetto di qualcuno, con un assenso per quel contenuto esatto, valido una volta.
        5. `{NomeStrumento("compila")}`, leggi i messaggi (gravita', oggetto, riga), correggi, reimporta, ricompila finche' gli errori sono zero. Poi `{NomeStrumento("salva_progetto")}`.
        6. Ti fermi li'. Zalvoro non scarica nel PLC, non va online e non cambia modo al controllore: lo fa la persona, dal suo {Ambiente}.

        ## Dialetto
        {Dialetto}
        """;

    /// <summary>Il tetto in byte del sorgente da passare agli strumenti; zero se non ce n'e' uno.</summary>
    public virtual long LimiteSorgenteByte => 0;

    /// <summary>Si compila con questo ponte, per la versione di software del progetto? Di base non limita nessuno.</summary>
    public virtual (bool Possibile, string Motivo) PuoCompilare(string versioneProgetto) => (true, "");

    /// <summary>Si importa in un progetto di qualcuno fuori dall'assenso singolo? Di base no: la bottega resta chiusa.</summary>
    public virtual (bool Ammessa, string Motivo) AmmetteInBottega(string nome, string tipo, bool dichiarataDiSicurezza) =>
        (false, $"la bottega per {Nome} e' chiusa: l'elenco ufficiale delle unita' di sicurezza di {Ambiente} " +
                $"non e' ancora verificato su fonte, e senza quello non si sa che cosa tenere fuori. Ogni scrittura resta a assenso singolo per contenuto esatto");

    public override string ToString() => Id;
}

/// <summary>Siemens, TIA Portal: SCL, i blocchi con intestazione, e la bottega secondo <see cref="Bottega.Ammette"/>.</summary>
public sealed class ProfiloSiemens : ProfiloEngineering
{
    public override string Id => "siemens";
    public override string Nome => "Siemens";
    public override string Ambiente => "TIA Portal";
    public override string PrefissoStrumenti => "tia";
    public override string Unita => "blocco";
    public override string UnitaPlurale => "blocchi";
    public override IReadOnlyList<string> Estensioni => [".scl"];

    /// <summary>Il ponte verso TIA (Zalvoro.Tia.Ponte) e' pronto.</summary>
    public override StatoAmbienteEngineering Stato => StatoAmbienteEngineering.ProvatoConIde;

    public override (bool Ammessa, string Motivo) AmmetteInBottega(string nome, string tipo, bool dichiarataDiSicurezza) =>
        Zalvoro.V2.Core.Bottega.Ammette(nome, tipo);

    /// <summary>Soltanto l'importazione del blocco: la compilazione non e' una scrittura.</summary>
    public override IReadOnlyList<string> OperazioniDiBottega => ["tia_importa_blocco"];

    /// <summary>Vuoto: per Siemens non si aggiunge un giro di lavoro.</summary>
    public override string IstruzioniDelGiro => "";

    protected override string Dialetto => "SCL di TIA Portal.";

    public override ILettoreSorgente Lettore { get; } = new LettoreScl();
}

/// <summary>
/// Rockwell Automation, Studio 5000 Logix Designer: Structured Text (ST) di Logix, le routine, i programmi e gli
/// Add-On Instruction degli export L5X (.L5X).
/// </summary>
public sealed class ProfiloRockwell : ProfiloEngineering
{
    /// <summary>La compilazione dall'SDK riguarda i progetti v37 e successivi (note di rilascio della Logix Designer SDK 2.01): sotto non si manda.</summary>
    public const int VersioneMinimaCompilazione = 37;

    public override string Id => "rockwell";
    public override string Nome => "Rockwell Automation (Logix)";
    public override string Ambiente => "Studio 5000 Logix Designer";
    public override string PrefissoStrumenti => "logix";
    public override string Unita => "routine";
    public override string UnitaPlurale => "routine";
    public override IReadOnlyList<string> Estensioni => [".l5x"];

    /// <summary>Il ponte verso Logix e' implementato ma non ancora provato con un Logix Designer vero.</summary>
    public override StatoAmbienteEngineering Stato => StatoAmbienteEngineering.ImplementatoNonProvatoConIde;

    public override string IstruzioniDelGiro => $"""
        ## Il giro di lavoro su {Ambiente}
        Questo progetto e' {Nome}. Gli strumenti di ingegneria cominciano per `logix_`; quelli TIA non ci sono e non vanno cercati.
        1. `{NomeStrumento("elenca_sessioni")}` mostra i progetti .ACD sotto la cartella delle copie; `{NomeStrumento("apri_copia")}` con il percorso esatto della COPIA. Fuori dalla cartella delle copie Zalvoro non apre.
        2. `{NomeStrumento("elenca_dispositivi")}` (controllore, modello, versione del progetto), `{NomeStrumento("elenca_routine")}` e, prima di modificare una routine che esiste, `{NomeStrumento("esporta_routine")}` e `{NomeStrumento("estrai_st")}`: la leggi prima di scrivere. `{NomeStrumento("elenca_variabili")}` per i tag che esistono.
        3. Scrivi il corpo ST in un file `.st` in `lavoro` e una specifica JSON accanto; `{NomeStrumento("genera_l5x")}` produce l'L5X (routine in un programma esistente, programma nuovo, AOI, tipo nuovo) e lo valida. Il file e' PROPOSTO: non importato, non compilato.
        4. `{NomeStrumento("importa_routine")}` fa entrare il file nella copia: e' una scrittura nel progetto di qualcuno, con un assenso per quel contenuto esatto, valido una volta. Prima si archivia il file .ACD e si esporta quello che si sostituisce.
        5. `{NomeStrumento("compila")}` (solo progetti v37 e successivi), leggi i messaggi, correggi il .st, rigenera, reimporta, ricompila finche' gli errori sono zero. Poi `{NomeStrumento("salva_progetto")}`.
        6. Senza il Logix Designer SDK su questo PC i passi 1, 2, 4 e 5 si fermano e lo dicono: allora il lavoro finisce al file .L5X generato e validato, che la persona importa a mano in Studio 5000 (clic destro sul programma → Import Routine).
        7. Ti fermi li'. Zalvoro non scarica nel controllore, non va online e non cambia modo: lo fa la persona, dal suo {Ambiente}.

        ## Dialetto
        {Dialetto}
        """;

    /// <summary>Il tetto di un file per l'import dall'SDK: 30 kB.</summary>
    public override long LimiteSorgenteByte => 30_000;

    /// <summary>Compila solo i progetti dalla v37 in su; una versione che non si legge non si tenta.</summary>
    public override (bool Possibile, string Motivo) PuoCompilare(string versioneProgetto)
    {
        int? maggiore = VersioneMaggiore(versioneProgetto);
        if (maggiore is null)
            return (false, $"la versione del progetto («{versioneProgetto}») non si legge: la compilazione dall'SDK " +
                           $"e' documentata solo per Logix Designer v{VersioneMinimaCompilazione} e successive, e non si tenta alla cieca");
        return maggiore >= VersioneMinimaCompilazione
            ? (true, "")
            : (false, $"il progetto e' v{maggiore}: l'SDK compila solo progetti v{VersioneMinimaCompilazione} e successivi " +
                      $"(note di rilascio della Logix Designer SDK 2.01). Convertire il progetto e' una decisione di chi lo possiede, non di Zalvoro");
    }

    /// <summary>La versione maggiore da «v29.00», «37.10-M4» o «28»; null se non c'e' un numero in testa.</summary>
    public static int? VersioneMaggiore(string versione)
    {
        Match corrispondenza = Regex.Match(versione ?? "", @"^\s*[vV]?\s*(\d{1,3})");
        return corrispondenza.Success && int.TryParse(corrispondenza.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out int n) ? n : null;
    }

    protected override string Dialetto => """
        - Il sorgente da importare e' un L5X di import parziale (una routine, un programma nuovo, un AOI, un tipo nuovo), non un file ST sciolto. Un solo bersaglio per file (Use="Target"). Generalo con `logix_genera_l5x`, non scriverlo a mano.
        - Il corpo di una routine ST non ha intestazione ne' sezioni VAR: i tag stanno nella base dei tag del controllore o del programma. I tag nuovi si dichiarano nella specifica, e quelli che esistono gia' non si ridichiarano (tornerebbero al valore del file).
        - Structured Text di Logix, non SCL: i temporizzatori sono TONR/TOFR/RTOR in ST su un tag FBD_TIMER, il contatore e' CTUD su un tag FBD_COUNTER, i fronti OSRI/OSFI su un tag FBD_ONESHOT (TON, TOF, RTO con TIMER e CTU/CTD con COUNTER sono dei ladder: un tag TIMER passato a TONR non compila); non esistono funzioni utente — si usano gli Add-On Instruction. Commenti: //, (* *), /* */. Ogni costrutto chiude con END_IF; END_CASE; ecc.
        - Un Input o un Output di un AOI e' BOOL, SINT, INT, DINT o REAL; un tipo strutturato o un array passa come InOut. Un UDT non ha membri BOOL: Zalvoro li scrive come BIT su un SINT nascosto.
        - Un tipo che esiste gia' e un programma che esiste gia' non si sostituiscono da qui: si cambiano le routine una per una.
        - Ladder in testo neutro: `XIC(a)OTE(b);`, rami fra `[` e `]` separati da virgole, ogni rung chiuso da `;`.
        - Non cambiare l'ordine dei componenti rispetto a un export: l'import segue l'ordine dell'export.
        - Un file sopra i 30 kB non passa, e un L5X non si divide a mano: un programma nuovo si genera con meno routine e le altre si importano una per file; una routine sola oltre i 30 kB dall'SDK non entra (si riduce, o la persona la importa a mano in Studio 5000).
        - La compilazione dall'SDK esiste solo per progetti v37 e successivi.
        - Un import parziale toglie le firme di sicurezza (SafetySignaturesHmac non si esporta): le routine e i programmi di sicurezza non si toccano.
        """;

    public override ILettoreSorgente Lettore { get; } = new LettoreL5x();
}

/// <summary>
/// Schneider Electric, EcoStruxure Machine Expert: Structured Text IEC 61131-3, le POU dei file .project come CODESYS V3.5.
/// Il ponte e' lo stesso del profilo CODESYS (vedi <see cref="ProfiloFamigliaCodesys"/>).
/// </summary>
public sealed class ProfiloSchneiderMachineExpert : ProfiloFamigliaCodesys
{
    public override string Id => "schneider-machine-expert";
    public override string Nome => "Schneider Electric (Machine Expert)";
    public override string Ambiente => "EcoStruxure Machine Expert";
    public override string PrefissoStrumenti => "machine_expert";
    public override string EseguibileTipico => "LogicBuilderShell.exe (o LogicBuilder.exe) nella cartella di installazione di Machine Expert";
}

/// <summary>
/// CODESYS, Development System V3.5: Structured Text (ST) IEC 61131-3, le POU dei file .project. Il ponte e' lo stesso di
/// Machine Expert (vedi <see cref="ProfiloFamigliaCodesys"/>).
/// </summary>
public sealed class ProfiloCodesys : ProfiloFamigliaCodesys
{
    public override string Id => "codesys";
    public override string Nome => "CODESYS";
    public override string Ambiente => "CODESYS Development System V3.5";
    public override string PrefissoStrumenti => "codesys";
    public override string EseguibileTipico => "CODESYS.exe (…\\CODESYS\\Common\\CODESYS.exe) o l'eseguibile dell'OEM";
}

/// <summary>
/// Il profilo di CODESYS e di Machine Expert: stesso .project e stesse POU Structured Text.
/// </summary>
public abstract class ProfiloFamigliaCodesys : ProfiloEngineering
{
    public override string Unita => "POU";
    public override string UnitaPlurale => "POU";
    public override IReadOnlyList<string> Estensioni => [".st"];

    /// <summary>Il ponte verso CODESYS e Machine Expert e' implementato ma non ancora provato con l'IDE vero.</summary>
    public override StatoAmbienteEngineering Stato => StatoAmbienteEngineering.ImplementatoNonProvatoConIde;

    public override string IstruzioniDelGiro => $"""
        ## Il giro di lavoro su {Ambiente}
        Questo progetto e' {Nome}. Gli strumenti di ingegneria cominciano per `{PrefissoStrumenti}_`; quelli TIA non ci sono e non vanno cercati.
        1. `{NomeStrumento("elenca_sessioni")}` mostra i file .project sotto la cartella delle copie; `{NomeStrumento("apri_copia")}` con il percorso esatto della COPIA. Fuori dalla cartella delle copie Zalvoro non apre.
        2. `{NomeStrumento("elenca_dispositivi")}`, `{NomeStrumento("elenca_pou")}`, `{NomeStrumento("elenca_variabili")}` (le GVL, con gli indirizzi AT) e, prima di modificare una POU che esiste, `{NomeStrumento("esporta_pou")}`: la leggi prima di scrivere. Ogni strumento lancia l'IDE senza interfaccia: ci mette qualche decina di secondi, non ripeterlo senza motivo.
        3. Scrivi la POU in un file `.st` in `lavoro`, una POU per file: intestazione, blocchi VAR, corpo, e se vuoi `END_FUNCTION_BLOCK`/`END_PROGRAM`/`END_FUNCTION` in fondo. `{NomeStrumento("valida_st")}` ti dice come Zalvoro la divide in dichiarazione e implementazione e che cosa non va, prima dell'assenso.
        4. `{StrumentoImporta}` la fa entrare nella copia (crea la POU o ne sostituisce il testo): e' una scrittura nel progetto di qualcuno, con un assenso per quel contenuto esatto, valido una volta. Prima si archivia il file .project e si salva il testo della POU che si sostituisce; la copia si salva nella stessa operazione.
        5. `{NomeStrumento("compila")}` con `solo_errori` vero: leggi i messaggi (gravita', oggetto, riga, codice), correggi il `.st`, reimporta, ricompila finche' gli errori sono zero. La riga di un messaggio sull'implementazione conta dal corpo, non dal file: il risultato dell'import dice da quale riga del file comincia il corpo.
        6. Ti fermi li'. Zalvoro non si collega al controllore, non trasferisce l'applicazione e non crea l'applicazione di avvio: lo fa la persona, dal suo {Ambiente}.

        ## Dialetto
        {Dialetto}
        """;

    protected override string Dialetto => """
        - Structured Text IEC 61131-3 come lo accetta CODESYS V3.5: una POU per file, con l'intestazione `PROGRAM`, `FUNCTION_BLOCK` (anche con `EXTENDS`/`IMPLEMENTS`) o `FUNCTION Nome : TIPO`.
        - Le dichiarazioni (blocchi VAR…END_VAR) tutte in testa, poi il corpo. Niente `METHOD`, `PROPERTY`, `ACTION` nello stesso file: in CODESYS sono oggetti figli della POU, e questo ponte non li crea.
        - `INTERFACE` e tipi (`TYPE…END_TYPE`) non si importano da qui.
        - Le variabili che un pannello o un client Modbus leggono per indirizzo sono located (`AT %MW…`): non cambiarne l'indirizzo senza dirlo.
        - Descrizioni dei dispositivi, versione del compilatore e librerie sono quelle del progetto del cliente: se ne manca una, e' una domanda aperta, non un aggiornamento. Zalvoro apre il progetto senza aggiornare niente.
        - Una POU nuova non e' in esecuzione finche' qualcuno non la chiama o non la mette in un task.
        """;

    public override ILettoreSorgente Lettore { get; } = new LettoreStCodesys();

    /// <summary>Dove si trova di solito l'eseguibile dell'IDE del singolo costruttore.</summary>
    public abstract string EseguibileTipico { get; }
}

/// <summary>
/// Schneider Electric, EcoStruxure Control Expert: Structured Text di sezione (solo corpo) e i file di scambio .XST e .XSY,
/// senza ponte verso l'IDE.
/// </summary>
public sealed class ProfiloSchneiderControlExpert : ProfiloEngineering
{
    public override string Id => "schneider-control-expert";
    public override string Nome => "Schneider Electric (Control Expert)";
    public override string Ambiente => "EcoStruxure Control Expert";
    public override string PrefissoStrumenti => "control_expert";
    public override string Unita => "sezione";
    public override string UnitaPlurale => "sezioni";
    public override IReadOnlyList<string> Estensioni => [".xst"];

    public override string NotaSulloStato =>
        "Per Control Expert Zalvoro genera e valida i file di scambio (.XST, .XSY) da importare a mano in Control Expert: " +
        "nessun ponte verso l'IDE, perche' l'interfaccia di automazione (UDE) non e' confermata da una fonte leggibile. " +
        "I file sono proposti: non importati, non compilati.";

    public override string IstruzioniDelGiro => $"""
        ## Il giro di lavoro su {Ambiente}
        Questo progetto e' {Nome}. Gli strumenti cominciano per `{PrefissoStrumenti}_`; quelli TIA non ci sono e non vanno cercati.
        Con Control Expert Zalvoro NON pilota l'IDE: prepara file che la persona importa a mano. Gli strumenti che aprono, compilano o importano dicono che l'ambiente non c'e' e si fermano: non insistere.
        1. Chiedi o cerca nelle fonti un export del progetto del cliente (una sezione .XST, un .XEF): serve come modello dell'intestazione e per sapere quali variabili esistono gia'. Se c'e' una sezione da modificare, `{NomeStrumento("estrai_st")}` ne ricava il testo ST.
        2. Scrivi il corpo ST della sezione in un file `.st` in `lavoro` (solo corpo: niente intestazione, niente VAR) e una specifica JSON accanto (nome, task, variabili nuove, modello).
        3. `{NomeStrumento("genera_xst")}` produce la sezione `.XST` e, se servono, le variabili nuove in un `.XSY`, e li valida. `{NomeStrumento("valida_xst")}` rilegge un file (anche contro gli schemi XSD di Control Expert, se chi usa Zalvoro ne ha indicato la cartella).
        4. Il lavoro finisce ai file generati e validati, PROPOSTI: la persona importa prima il `.XSY` (variabili) e poi il `.XST` nel task indicato, analizza e compila in Control Expert, e ti riporta gli errori. Allora correggi il `.st` e rigeneri.
        5. Zalvoro non trasferisce niente nel PLC e non cambia modo: lo fa la persona, dal suo {Ambiente}.

        ## Dialetto
        {Dialetto}
        """;

    protected override string Dialetto => """
        - Una sezione ST di Control Expert e' solo corpo: niente `PROGRAM`/`FUNCTION_BLOCK`, niente blocchi VAR. Le variabili stanno nell'editor dei dati: quelle nuove si dichiarano nella specifica e finiscono nel file .XSY.
        - Il task si dice sempre (MAST, FAST, AUX0…AUX3). Il task SAFE e' quello di sicurezza delle M580 Safety: non si genera niente li'.
        - Le variabili lette da Modbus sono located (`%MW…`): non cambiarne l'indirizzo senza dirlo.
        - Un DFB, un tipo (DDT) e le sezioni LD/FBD/SFC non si generano da qui.
        - Su una M580 in modalita' di sicurezza «Enforced» Modbus TCP e UMAS sono rifiutati: non e' un guasto da correggere nel programma.
        """;

    public override ILettoreSorgente Lettore { get; } = new LettoreXst();
}
