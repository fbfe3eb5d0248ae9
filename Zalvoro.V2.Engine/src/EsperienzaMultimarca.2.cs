/*
 * Provides one fixed skill card for multi-vendor PLC and HMI engineering work, exposed through a
 * static property. Its metadata fields identify the skill, summarize it, name its source, declare
 * required tools and carry a safety note. Its Body is a markdown-style instruction text that the
 * model reads as guidance. The text is organized as a common method followed by one section per
 * vendor family, one for operator panels and one for delivery checks. Throughout, it asks the
 * model to tell apart files that are generated, imported, compiled, simulated and verified in the
 * field, and to report a concrete blocker instead of claiming a step succeeded.
 */
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Engine;

/// <summary>Scheda di skill fornita da questa versione per i percorsi PLC/HMI multimarca.</summary>
public static class EsperienzaMultimarca
{
    /// <summary>
    /// A getter-only static property initialized once, so every read returns the same Skill
    /// instance. RequiredTools declares only "inventario_software", even though the body refers to
    /// many other tools by name. Body is a raw string literal, which means the indentation shared
    /// with its closing quotes is stripped from each line. The backtick-quoted tool names inside it
    /// must match registered tool names for the model to be able to call them. The safety note
    /// states that generated formats remain candidates until the vendor IDE imports and compiles
    /// them.
    /// </summary>
    public static Skill Scheda { get; } = new(
        Id: "engineering-multimarca",
        Version: "1.0.0",
        Summary: "Percorsi di lavoro PLC/HMI: Rockwell, CODESYS/Machine Expert, TwinCAT, Control Expert, Optix e Weintek.",
        Source: "Zalvoro",
        RequiredTools: new[] { "inventario_software" },
        SafetyNotes: new[] { "I formati generati sono candidati finche l'IDE del costruttore non li importa e compila. Nessun collegamento o download fisico e autorizzato dalla skill." },
        Body: """
        ## Metodo comune
        Leggi commessa, sorgenti e decisioni; rileva software, versione e interfacce della postazione.
        La marca seleziona l'ambiente di engineering. Il protocollo PLC si configura separatamente:
        S7, Modbus TCP, OPC UA o EtherNet/IP non identificano da soli la marca o il dialetto ST.
        Usa i file nell'area lavoro e conserva originali, hash, risultati e diagnostica. Concludi il
        percorso di esecuzione della funzione, non soltanto il sorgente: chiamante, istanze, parametri,
        tag, HMI e prove richiesti. I nomi gia presenti si cercano prima di crearne di nuovi.

        ## Rockwell / Studio 5000
        `logix_ispeziona_l5x` legge l'export con L5Sharp: usa filtro e tutte le pagine. Distingui tag
        controller e tag programma. `logix_modifica_st_l5x` sostituisce la routine ST esistente in
        un NUOVO export, richiedendo SHA256 dell'origine, programma e routine esatti. Non converte
        ladder in ST. Per nuovi oggetti usa `logix_genera_l5x`, poi `logix_valida_l5x`.
        Quando il Logix Designer SDK compatibile e configurato, continua con gli strumenti logix
        di import e compilazione; leggi l'errore reale e riesporta. Se manca, consegna il candidato
        e il passaggio preciso in Studio 5000, senza scrivere "compilato" o "installato".

        ## CODESYS / Schneider Machine Expert
        `codesys_analizza_export` legge gli export nativi/XML. Per la visualizzazione consulta prima
        `codesys_catalogo_visualizzazione` e costruisci una specifica usando i campi e gli elementi
        restituiti. `codesys_genera_visualizzazione` genera un export nativo con identita proprie.
        Sulla copia collegata al ponte reale usa `codesys_importa_visualizzazione` (o il nome
        esposto dal profilo), poi lo strumento di compilazione della famiglia e riesporta.
        Il generatore non autorizza nuovi simboli PLC: i binding si ricavano dal progetto.
        La strada nativa usa ScriptEngine del software installato; non lanciare un daemon MCP
        generico che si agganci alla sessione aperta dell'utente. Per i POU segui il ponte ST
        esistente, che separa dichiarazioni e corpo. Control Expert usa i suoi scambi XML e
        validazione contro gli schemi installati: non confondere Machine Expert e Control Expert.

        ## Beckhoff / TwinCAT
        `twincat_leggi_progetto` ricostruisce POU e riferimenti dai file della soluzione.
        `twincat_modifica_pou` modifica il file TcPOU gia copiato in lavoro, archiviandone prima
        il contenuto e preservando identita e figli estranei. Non crea una seconda soluzione.
        `twincat_compila_copia` crea invece uno snapshot della soluzione e usa un'istanza XAE separata sul PC
        Windows e una copia confinata. Il successo e soltanto la compilazione attestata dal report;
        non attiva una configurazione, non entra online e non comanda il runtime.

        ## Pannelli e interfacce operatore
        WinCC classico segue gli strumenti TIA e la skill tia-banco-engineering. Per FactoryTalk
        Optix usa `optix_genera_netlogic`: genera un builder C# di progettazione con tag e oggetti
        supportati, poi prepara l'inserimento in una nuova copia tramite lo strumento dedicato.
        Apri e compila in Optix prima di chiamarlo progetto funzionante; verifica binding e runtime.
        Per Weintek usa `weintek_genera_tag_csv` e `weintek_genera_macro`: prepara file importabili
        in EasyBuilder Pro dai dati della commessa. La marca HMI non implica il protocollo PLC:
        device, indirizzi, tipi e dimensioni si verificano. Un CSV o una macro non sono un intero
        file nativo EasyBuilder, ne una pagina compilata; se serve il progetto completo, individua
        l'interfaccia effettivamente disponibile e documenta il passaggio mancante.

        ## Verifica della consegna
        Rileggi i file generati, poi importa/compila con il software pertinente quando disponibile.
        Distingui: generato, importato, compilato, simulato e verificato in campo. Non dedurre la
        qualifica di un IDE dal successo del parser o di uno stub di prova. Se manca una licenza o
        l'installazione, conserva il lavoro preparato e indica soltanto quel blocco concreto.
        Provenienza componenti e licenze: documentazione MULTIMARCA della versione distribuita.
        """);
}
