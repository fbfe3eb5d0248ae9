/*
 * Describes TwinCAT 3 XAE projects to the engine as a ProfiloEngineering: fixed identity strings,
 * the tool-name prefix, the unit naming, the accepted source extension and a shared ST reader. The
 * model-facing instructions are built by joining the fixed workflow text with Dialetto, so the
 * dialect bullets always close the instructions under their own heading.
 */
using Zalvoro.V2.Sorgenti;

namespace Zalvoro.V2.Tools;

/// <summary>
/// Il costruttore Beckhoff. Lavora su copie dei file presi dalla cartella
/// <c>lavoro</c> e non richiede una sessione IDE gia' aperta: il percorso
/// disponibile allestisce prima una copia di lavoro e poi aggancia una sessione
/// isolata a quella.
/// </summary>
public sealed class ProfiloBeckhoff : ProfiloEngineering
{
    /// <summary>
    /// RegistroCostruttori stores the predefined profiles under this exact string, and Di
    /// normalises the requested id before looking it up, so a lookup succeeds only when the
    /// normalised request equals this value.
    /// </summary>
    public override string Id => "beckhoff";
    public override string Nome => "Beckhoff";
    public override string Ambiente => "TwinCAT 3 XAE";
    /// <summary>
    /// Tools are named prefix_action, which is why the instructions cite twincat_leggi_progetto,
    /// twincat_modifica_pou and twincat_compila_copia. Registra refuses another profile whose
    /// prefix matches this one when case is ignored.
    /// </summary>
    public override string PrefissoStrumenti => "twincat";

    /// <summary>
    /// Singular and plural are the same string.
    /// </summary>
    public override string Unita => "POU";
    public override string UnitaPlurale => "POU";
    /// <summary>
    /// A new array is built on every read, and .st is the only extension listed.
    /// </summary>
    public override IReadOnlyList<string> Estensioni => new[] { ".st" };

    /// <summary>
    /// Initialised once per profile instance, so every caller of this profile shares the same
    /// reader.
    /// </summary>
    public override ILettoreSorgente Lettore { get; } = new LettoreSt();

    /// <summary>
    /// In this raw string literal the indentation of the closing quotes is removed from every line.
    /// The text ends with the heading and a blank line, so Dialetto is appended directly beneath
    /// it.
    /// </summary>
    public override string IstruzioniDelGiro => """
        ## Il giro di lavoro su TwinCAT 3 XAE
        Questo progetto e' Beckhoff. Il percorso disponibile lavora sui file della copia in `lavoro`;
        non richiede una sessione IDE collegata e non si aggancia a quella dell'utente.
        1. Individua una copia autosufficiente della soluzione `.sln` in una sottocartella dedicata di `lavoro`, con `.tsproj`, `.plcproj` e sorgenti referenziati. Conserva gli originali.
        2. Usa `twincat_leggi_progetto` sul `.plcproj`, segui tutte le pagine, poi leggi i file `.TcPOU` pertinenti: identificativi degli oggetti, dichiarazioni, implementazioni e SHA256. Leggi anche metodi, proprieta e azioni prima di modificarli.
        3. Usa `twincat_modifica_pou` per modificare dichiarazione o corpo ST di un oggetto esistente con ID e hash atteso. Lo strumento archivia il file precedente e modifica il file nella copia di lavoro: non crea una nuova copia dell'intero progetto. Preserva i figli e non converte implicitamente i linguaggi grafici. Per nuove POU o altri formati non dichiarare un import che questo strumento non esegue.
        4. Usa `twincat_compila_copia` sulla `.sln`: crea uno snapshot separato, ne verifica i riferimenti e avvia una propria istanza XAE. Richiede Windows e XAE Shell 64 bit registrata come `TcXaeShell.DTE.17.0`, oltre alle librerie e ai dispositivi compatibili del progetto. Non modifica la sessione dell'utente, non attiva configurazioni e non scarica.
        5. Leggi `compilato`, diagnostica e prove: il successo della chiamata non basta se `compilato` e' false. Correggi i file nella copia di lavoro e crea un nuovo snapshot di build; il report vale solo per lo snapshot che nomina. IDE assente, build interrotto o esito sconosciuto non significano compilato.
        Gli strumenti generici per sessioni, import e salvataggio rimangono per compatibilita del catalogo,
        ma il loro ambiente e' assente: non usarli come prerequisito di questo percorso sui file.
        Nessun collegamento al controllore, modifica della configurazione attiva o download e' incluso.

        ## Dialetto

        """ + Dialetto;

    /// <summary>
    /// Only reaches the model through IstruzioniDelGiro.
    /// </summary>
    protected override string Dialetto => """
        - Structured Text di TwinCAT 3 (IEC 61131-3 con le estensioni a oggetti): una POU per file, intestazione e nome.
        - I messaggi di compilazione non portano sempre file e riga: quando mancano, non inventarli.
        """;
}
