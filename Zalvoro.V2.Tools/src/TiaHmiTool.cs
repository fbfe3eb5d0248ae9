/*
 * Exposes four model-facing HMI tools as four instances of one handler class. Each instance is
 * fixed to inventario, esporta, compila or importa when it is built. The constructor picks the
 * tool definition for that operation. AttributiBersaglio and TargetFingerprint describe the target
 * of a call from the attached TIA session and the request arguments. Only the import operation
 * adds the verified-copy flag, object type and content fingerprint that a write needs, so
 * read-only calls carry just the copy and device.
 */
using System.Collections.Generic;
using System.Text.Json;
using Zalvoro.V2.Core;
using Zalvoro.V2.Formati;

namespace Zalvoro.V2.Tools;

/// <summary>
/// Catalogo e operazioni HMI del progetto attivo. La scrittura ferma/archivia la sessione,
/// importa un singolo oggetto classico e non compila o trasferisce il pannello.
/// </summary>
public sealed partial class TiaHmiTool : IToolHandler
{
    /// <summary>
    /// Shared by every handler that Crea builds, so all four see the same attached sessions per
    /// project.
    /// </summary>
    private readonly IAmbienteTia env;
    /// <summary>
    /// Fixed at construction. It selects both the definition and the import-only branches in the
    /// methods below.
    /// </summary>
    private readonly string operazione;

    public ToolDefinition Definition { get; }

    /// <summary>
    /// Returns one handler per operation over the same environment. The order is inventario,
    /// esporta, compila, importa.
    /// </summary>
    public static IReadOnlyList<IToolHandler> Crea(IAmbienteTia env) => new IToolHandler[]
    {
        new TiaHmiTool(env, "inventario"),
        new TiaHmiTool(env, "esporta"),
        new TiaHmiTool(env, "compila"),
        new TiaHmiTool(env, "importa")
    };

    public TiaHmiTool(IAmbienteTia env, string operazione)
    {
        this.env = env; this.operazione = operazione;
        // Every operation except inventario requires the device id, because the last argument is
        // true unless the operation is inventario. Inventory can run without it, for example to
        // list devices.
        var dispositivo = new ToolParameter("id_dispositivo", "string",
            "Identificativo HMI esatto da tia_hmi_inventario (ambito dispositivi); non un identificativo CPU.", operazione != "inventario");
        var tipo = new ToolParameter("tipo", "string",
            "schermata, tabella_tag, connessione (XML non integrata), lista_testi oppure template (solo export), WinCC classico.", true);
        var oggetto = new ToolParameter("oggetto", "string",
            "Percorso HMI da inventario, cartelle/nome. Le cartelle destinazione devono gia esistere.", true);
        // Only importa is declared SyncReal; the other three are ReadLocal. Any other operation
        // string throws ArgumentException, so an instance with an unknown operation can never
        // exist.
        Definition = operazione switch
        {
            "inventario" => new ToolDefinition("tia_hmi_inventario",
                "Legge HMI, schermate, template, liste testi, tabelle e tag offline dal progetto TIA. " +
                "Paginato. Connections puo omettere le connessioni integrate: usa anche i binding Connection dei tag, senza dedurre assenza da una composizione vuota. " +
                "Distingue WinCC classico da Unified; Unified viene identificato ma non gestito da questo adattatore. Non legge tag runtime.",
                EffectClass.EngineeringOffline, new[]{
                    dispositivo, new ToolParameter("ambito", "string",
                        "dispositivi (default), schermate, template, liste_testi, tabelle_tag, tag o connessioni.", false),
                    new ToolParameter("tabella", "string", "Per ambito tag: percorso tabella da inventario; vuoto elenca tutte le tabelle.", false),
                    new ToolParameter("inizio", "integer", "Indice iniziale (default 0).", false),
                    new ToolParameter("quanti", "integer", "Elementi per pagina da 1 a 500 (default 100).", false) }),
            "esporta" => new ToolDefinition("tia_hmi_esporta",
                "Esporta una schermata, template, lista testi, tabella tag o connessione non integrata WinCC classico in XML WithDefaults dentro lavoro. " +
                "Confronta il template assegnato (LinkList/Template) con titoli e navigazione prima di ridisegnare: gli elementi ereditati possono sovrapporsi. " +
                "Le connessioni integrate non sono esportabili con Openness. " +
                "Restituisce hash del file e improntaOggetto da usare per un successivo aggiornamento. Non sovrascrive export gia esistenti.",
                EffectClass.EngineeringOffline, new[]{
                    dispositivo, tipo, oggetto,
                    new ToolParameter("destinazione", "string", "File .xml nuovo, relativo all'area lavoro.", true) }),
            "compila" => new ToolDefinition("tia_hmi_compila",
                "Compila il solo HmiTarget WinCC classico nella copia TIA verificata. Salva diagnostica completa nelle prove e restituisce errori/avvisi. " +
                "Non installa o avvia runtime.", EffectClass.EngineeringOffline, new[]{ dispositivo }),
            "importa" => new ToolDefinition("tia_hmi_importa",
                "Importa un solo Screen, TagTable, Connection o TextList XML WinCC classico nella copia TIA verificata. " +
                "Liste testi: un oggetto per file/chiamata, al massimo una DefaultEntry, mai bundle multipli; " +
                "usa versione TIA identica. I template sono solo esportabili. " +
                "Per connessioni usa un export/template Siemens della stessa versione, con parametri espliciti: non crea connessioni integrate e non le sovrascrive. " +
                "Prima usa tia_salva_progetto sulla copia, anche dopo una compilazione: Archive rifiuta modifiche non salvate. " +
                "Scrittura con assenso per contenuto esatto, archivio, transazione, ricevuta persistente ed export di riscontro. Esito incerto: non ripetere neppure con nuova chiamata; rileggi oggetto e ricevuta. Per oggetti esistenti richiede impronta_precedente dall'export fresco; conserva il numero della schermata. Compilazione/salvataggio restano operazioni distinte. Non trasferisce al pannello.",
                EffectClass.EngineeringWrite, new[]{
                    dispositivo, tipo, oggetto,
                    new ToolParameter("percorso", "string", "XML proposto dentro lavoro, con nome e tipo corrispondenti all'oggetto.", true),
                    new ToolParameter("impronta_precedente", "string", "improntaOggetto dell'export letto, obbligatoria per sostituzione; omettere solo per oggetto nuovo.", false) }),
            _ => throw new System.ArgumentException("Operazione HMI sconosciuta", nameof(operazione))
        };
    }

    /// <summary>
    /// Keys are matched ordinally, so letter case matters. The copy path and the device are added
    /// only when they are non-blank. A call with no attached session and no id_dispositivo
    /// therefore returns an empty map for read operations.
    /// </summary>
    public IReadOnlyDictionary<string, string> AttributiBersaglio(Project project, JsonElement a)
    {
        var attributi = new Dictionary<string, string>(System.StringComparer.Ordinal);
        // May be null when no session is attached; the null-conditional checks below then leave
        // "copia" out.
        var sessione = env.Attached(project.ProjectId);
        if (!string.IsNullOrWhiteSpace(sessione?.ProjectPath)) attributi["copia"] = sessione.ProjectPath!;
        var dispositivo = Args.Str(a, "id_dispositivo", "");
        if (!string.IsNullOrWhiteSpace(dispositivo)) attributi["dispositivo"] = dispositivo;
        // The flag, the object and the type are only produced for imports. Read-only operations
        // never claim a verified working copy.
        if (operazione == "importa")
        {
            // Solo la sessione viva certificata nel gate: il consenso non copre oggetti estranei.
            if (!env.Simulato && sessione is { IsWorkingCopy: true })
                attributi["copia_di_lavoro_verificata"] = "1";
            // Written unconditionally for imports, unlike dispositivo, so the key is present even
            // when the argument is blank.
            attributi["blocco"] = Args.Str(a, "oggetto");
            try
            {
                // The XML path is resolved inside the "lavoro" area before parsing. A path outside
                // that area, a missing file or malformed XML all fall into the catch and only
                // leave tipoBlocco unset.
                var leggi = HmiXml.Leggi(project.Workspace.ResolveInside("lavoro", Args.Str(a, "percorso")));
                // Objects that are not importable get no tipoBlocco. Importable ones map as
                // follows: schermata to HMI_SCREEN, connessione to HMI_CONNECTION, lista_testi to
                // HMI_TEXT_LIST. Any other importable type, such as tabella_tag, falls to
                // HMI_TAG_TABLE.
                if (leggi.Importabile)
                    attributi["tipoBlocco"] = leggi.Tipo switch { "schermata" => "HMI_SCREEN",
                        "connessione" => "HMI_CONNECTION",
                        "lista_testi" => "HMI_TEXT_LIST", _ => "HMI_TAG_TABLE" };
            } catch (System.Exception) { /* il formato viene rifiutato nella scrittura */ }
        }
        return attributi;
    }

    /// <summary>
    /// Esegue l'operazione fissata alla costruzione sull'adattatore HMI del TIA reale. Il simulatore
    /// non ha HMI: rifiuta invece di inventare un inventario o un export. Esporta scrive solo un file
    /// nuovo in lavoro; importa vuole la copia di lavoro verificata, archivia sotto prove/tia-hmi; la
    /// chiave dell'operazione la ricava l'adattatore dal contenuto, così una ripetizione trova la ricevuta.
    /// </summary>
    public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, System.Threading.CancellationToken ct)
    {
        try
        {
            ct.ThrowIfCancellationRequested();
            var projectId = ctx.Project.ProjectId;
            var sessione = env.Require(projectId);
            if (env.Simulato || env is not IHmiTia hmi)
                return Task.FromResult(ToolResult.Failure(
                    "HMI non disponibile: l'adattatore TIA è simulato o non espone l'HMI. Nessun inventario o export viene inventato."));
            var dispositivo = Args.Str(a, "id_dispositivo", "");
            if (operazione != "inventario" && string.IsNullOrWhiteSpace(dispositivo))
                return Task.FromResult(ToolResult.Failure("Indica id_dispositivo HMI esatto da tia_hmi_inventario (ambito dispositivi)."));
            JsonElement esito;
            object dati;
            switch (operazione)
            {
                case "inventario":
                {
                    int inizio = System.Math.Max(0, Args.Int(a, "inizio", 0));
                    int quanti = Args.Int(a, "quanti", 100);
                    if (quanti is < 1 or > 500) return Task.FromResult(ToolResult.Failure("quanti deve essere compreso tra 1 e 500."));
                    var ambito = Args.Str(a, "ambito", "dispositivi");
                    esito = hmi.InventarioHmi(projectId, dispositivo, string.IsNullOrWhiteSpace(ambito) ? "dispositivi" : ambito,
                        Args.Str(a, "tabella", ""), inizio, quanti);
                    dati = esito;
                    break;
                }
                case "esporta":
                {
                    var rel = Args.Str(a, "destinazione");
                    if (!System.IO.Path.GetExtension(rel).Equals(".xml", System.StringComparison.OrdinalIgnoreCase))
                        return Task.FromResult(ToolResult.Failure("La destinazione deve essere un file .xml dentro lavoro."));
                    var destinazione = ctx.Project.Workspace.ResolveInside("lavoro", rel);
                    if (System.IO.File.Exists(destinazione))
                        return Task.FromResult(ToolResult.Failure("lavoro/" + rel + " esiste già: scegli un file nuovo, un export non sovrascrive."));
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(destinazione)!);
                    esito = hmi.EsportaHmi(projectId, dispositivo, Args.Str(a, "tipo"), Args.Str(a, "oggetto"), destinazione);
                    if (!System.IO.File.Exists(destinazione))
                        return Task.FromResult(ToolResult.Failure("Il ponte non ha scritto lavoro/" + rel + ": export non avvenuto."));
                    dati = new { destinazione = "lavoro/" + rel, sha256 = ContrattoDatiTia.HashFile(destinazione), esito };
                    break;
                }
                case "compila":
                {
                    if (!sessione.IsWorkingCopy)
                        return Task.FromResult(ToolResult.Failure("Per compilare l'HMI serve la copia TIA verificata: usa tia_prepara_copia."));
                    var relativo = $"hmi/compilazione-{System.Guid.NewGuid():N}.json";
                    var prova = ctx.Project.Workspace.ResolveInside("prove", relativo);
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(prova)!);
                    esito = hmi.CompilaHmi(projectId, dispositivo, prova);
                    dati = new { prova = "prove/" + relativo, esito };
                    break;
                }
                default:
                {
                    if (!sessione.IsWorkingCopy)
                        return Task.FromResult(ToolResult.Failure(
                            $"La sessione collegata (PID {sessione.Pid}) non risulta una copia di lavoro: usa tia_prepara_copia e prosegui sulla sessione restituita."));
                    var rel = Args.Str(a, "percorso");
                    var sorgente = ctx.Project.Workspace.ResolveInside("lavoro", rel);
                    if (!System.IO.File.Exists(sorgente))
                        return Task.FromResult(ToolResult.Failure("Il file non c'è: lavoro/" + rel + ". Scrivilo prima."));
                    var letto = HmiXml.Leggi(sorgente);
                    if (!letto.Importabile)
                        return Task.FromResult(ToolResult.Failure("L'XML non è un oggetto HMI importabile (" + letto.Tipo + "): i template sono solo esportabili."));
                    var archivio = ctx.Project.Workspace.ResolveInside("prove", "tia-hmi");
                    System.IO.Directory.CreateDirectory(archivio);
                    esito = hmi.ImportaHmi(projectId, dispositivo, Args.Str(a, "tipo"), Args.Str(a, "oggetto"), sorgente,
                        Args.Str(a, "impronta_precedente", ""), archivio);
                    dati = new { sorgente = "lavoro/" + rel, sha256Sorgente = ContrattoDatiTia.HashFile(sorgente), esito,
                        nota = "Oggetto importato nella copia. Non compilato, non salvato, non trasferito al pannello." };
                    break;
                }
            }
            return Task.FromResult(ToolResult.Success(dati, Onesta.Provenienza(env, $"HMI {operazione} PID {sessione.Pid}")));
        }
        catch (System.Exception ex) when (ex is System.InvalidOperationException or System.IO.IOException or System.UnauthorizedAccessException or System.ArgumentException or System.Xml.XmlException)
        { return Task.FromResult(ToolResult.Failure(ex.Message)); }
    }

    public string TargetFingerprint(Project project, JsonElement a)
    {
        // Read operations have no write to bind, so their fingerprint is always empty.
        if (operazione != "importa") return "";
        var sessione = env.Attached(project.ProjectId);
        string sorgente;
        // If the source cannot be hashed, the fixed marker "irrisolvibile" takes its place. A
        // fingerprint is still produced, and it differs from any real content hash.
        try { sorgente = Fingerprint.Sha256File(project.Workspace.ResolveInside("lavoro", Args.Str(a, "percorso"))); }
        catch (System.Exception) { sorgente = "irrisolvibile"; }
        // The fingerprint changes if any of these change: the session process, the opened copy,
        // the TIA version, the device, the type, the object, the exact bytes of the source file,
        // or the prior object fingerprint. With no session, the PID and path contribute empty
        // strings.
        return Core.Fingerprint.Of("HMI_CLASSICO", project.ProjectId, sessione?.Pid.ToString() ?? "",
            sessione?.ProjectPath ?? "", env.Versione, Args.Str(a, "id_dispositivo"), Args.Str(a, "tipo"),
            Args.Str(a, "oggetto"), sorgente, Args.Str(a, "impronta_precedente", ""));
    }
}
