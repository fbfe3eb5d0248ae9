/*
 * Classic WinCC HMI tools are split into one handler instance per operation: inventory, export,
 * compile and import. Crea builds all four over the same environment. The constructor picks the
 * tool definition from the operation name. That name then decides how much work AttributiBersaglio
 * and TargetFingerprint do: beyond copy and device, both add target details only for "importa",
 * reading the proposed XML and its hash from the lavoro area.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Zalvoro.V2.Core;
using Zalvoro.V2.Formati;

namespace Zalvoro.V2.Tools;

// Interfaccia grafica WinCC classico: schermate, template, testi, tabelle e tag.
// TIA Portal Openness non gestisce le Connessioni integrate PN/IE: restano fuori scope.
/// <summary>Operazioni grafiche HMI su schermate, template, liste testi e tabelle.</summary>
public sealed partial class TiaHmiTool : IToolHandler
{
    private readonly IAmbienteTia env;
    /// <summary>
    /// Holds one of "inventario", "esporta", "compila" or "importa"; any other value makes the
    /// constructor throw.
    /// </summary>
    private readonly string operazione;
    public ToolDefinition Definition { get; }

    /// <summary>
    /// Each call returns four new handlers with distinct definitions that share the one
    /// environment.
    /// </summary>
    public static IReadOnlyList<IToolHandler> Crea(IAmbienteTia env)
        => new IToolHandler[]
        {
            new TiaHmiTool(env, "inventario"), new TiaHmiTool(env, "esporta"),
            new TiaHmiTool(env, "compila"), new TiaHmiTool(env, "importa")
        };

    public TiaHmiTool(IAmbienteTia env, string operazione)
    {
        this.env = env;
        this.operazione = operazione;
        // The device id is optional only for inventory, where the default scope lists the devices
        // themselves.
        var dispositivo = new ToolParameter("id_dispositivo", "string",
            "Identificativo HMI esatto da tia_hmi_inventario (ambito dispositivi); non un identificativo CPU.",
            operazione != "inventario");
        // tipo and oggetto are built for every operation but attached only to the export and
        // import definitions.
        var tipo = new ToolParameter("tipo", "string",
            "schermata, tabella_tag, connessione (XML non integrata), lista_testi oppure template (solo export), WinCC classico.",
            true);
        var oggetto = new ToolParameter("oggetto", "string",
            "Percorso HMI da inventario, cartelle/nome. Le cartelle destinazione devono gia esistere.", true);
        // Only the import definition is ControlledWrite. Compile is declared as Read, alongside
        // inventory and export.
        Definition = operazione switch
        {
        "inventario" => new("tia_hmi_inventario",
            "Legge HMI, schermate, template, liste testi, tabelle e tag offline dal progetto TIA. Paginato. Connections puo omettere le connessioni integrate: usa anche i binding Connection dei tag, senza dedurre assenza da una composizione vuota. Distingue WinCC classico da Unified; Unified viene identificato ma non gestito da questo adattatore. Non legge tag runtime.",
            EffectClass.Read, new[] { dispositivo,
                new ToolParameter("ambito", "string", "dispositivi (default), schermate, template, liste_testi, tabelle_tag, tag o connessioni.", false),
                new ToolParameter("tabella", "string", "Per ambito tag: percorso tabella da inventario; vuoto elenca tutte le tabelle.", false),
                new ToolParameter("inizio", "integer", "Indice iniziale (default 0).", false),
                new ToolParameter("quanti", "integer", "Elementi per pagina da 1 a 500 (default 100).", false) }),
        "esporta" => new("tia_hmi_esporta",
            "Esporta una schermata, template, lista testi, tabella tag o connessione non integrata WinCC classico in XML WithDefaults dentro lavoro. Confronta il template assegnato (LinkList/Template) con titoli e navigazione prima di ridisegnare: gli elementi ereditati possono sovrapporsi. Le connessioni integrate non sono esportabili con Openness. Restituisce hash del file e improntaOggetto da usare per un successivo aggiornamento. Non sovrascrive export gia esistenti.",
            EffectClass.Read, new[] { dispositivo, tipo, oggetto,
                new ToolParameter("destinazione", "string", "File .xml nuovo, relativo all'area lavoro.", true) }),
        "compila" => new("tia_hmi_compila",
            "Compila il solo HmiTarget WinCC classico nella copia TIA verificata. Salva diagnostica completa nelle prove e restituisce errori/avvisi. Non installa o avvia runtime.",
            EffectClass.Read, new[] { dispositivo }),
        "importa" => new("tia_hmi_importa",
            "Importa un solo Screen, TagTable, Connection o TextList XML WinCC classico nella copia TIA verificata. Liste testi: un oggetto per file/chiamata, al massimo una DefaultEntry, mai bundle multipli; usa versione TIA identica. I template sono solo esportabili. Per connessioni usa un export/template Siemens della stessa versione, con parametri espliciti: non crea connessioni integrate e non le sovrascrive. Prima usa tia_salva_progetto sulla copia, anche dopo una compilazione: Archive rifiuta modifiche non salvate. Scrittura con assenso per contenuto esatto, archivio, transazione, ricevuta persistente ed export di riscontro. Esito incerto: non ripetere neppure con nuova chiamata; rileggi oggetto e ricevuta. Per oggetti esistenti richiede impronta_precedente dall'export fresco; conserva il numero della schermata. Compilazione/salvataggio restano operazioni distinte. Non trasferisce al pannello.",
            EffectClass.ControlledWrite, new[] { dispositivo, tipo, oggetto,
                new ToolParameter("percorso", "string", "XML proposto dentro lavoro, con nome e tipo corrispondenti all'oggetto.", true),
                new ToolParameter("impronta_precedente", "string", "improntaOggetto dell'export letto, obbligatoria per sostituzione; omettere solo per oggetto nuovo.", false) }),
            _ => throw new System.ArgumentException("Operazione HMI sconosciuta", nameof(operazione)) };
    }

    public IReadOnlyDictionary<string, string> AttributiBersaglio(Project project, JsonElement arguments)
    {
        // Ordinal comparison keeps attribute keys case-sensitive.
        var attributes = new Dictionary<string, string>(System.StringComparer.Ordinal);
        var attached = env.Attached(project.ProjectId);
        // The copy path and the device are added only when non-blank, so a missing attached
        // project or empty device leaves those keys out.
        if (!string.IsNullOrWhiteSpace(attached?.ProjectPath)) attributes["copia"] = attached.ProjectPath!;
        var device = Args.Str(arguments, "id_dispositivo", "");
        if (!string.IsNullOrWhiteSpace(device)) attributes["dispositivo"] = device;
        if (operazione == "importa")
        {
            if (!env.Simulato && attached is { IsWorkingCopy: true })
                attributes["copia_di_lavoro_verificata"] = "1";
            attributes["blocco"] = Args.Str(arguments, "oggetto", "");
            try
            {
                // The prepared XML is read to classify the import. Any failure, such as a missing
                // file, unreadable XML or a path outside the workspace, is swallowed, and
                // "tipoBlocco" is then simply absent.
                var prepared = HmiXml.Leggi(project.Workspace.ResolveInside(
                    "lavoro", Args.Str(arguments, "percorso", "")));
                // The type is set only when the file is importable. "schermata", "connessione" and
                // "lista_testi" map to their own codes, and every other type falls through to
                // HMI_TAG_TABLE.
                if (prepared.Importabile)
                    attributes["tipoBlocco"] = prepared.Tipo switch
                    {
                        "schermata" => "HMI_SCREEN", "connessione" => "HMI_CONNECTION",
                        "lista_testi" => "HMI_TEXT_LIST", _ => "HMI_TAG_TABLE" };
            }
            catch (System.Exception) { }
        }
        return attributes;
    }

    public string TargetFingerprint(Project project, JsonElement arguments)
    {
        // Only the import takes part in fingerprinting; the other three operations return an empty
        // string.
        if (operazione != "importa") return "";
        var attached = env.Attached(project.ProjectId);
        string incoming;
        try
        {
            // Hashes the proposed XML file contents. If the path cannot be resolved or read, the
            // marker "irrisolvibile" is used so a fingerprint is still produced.
            incoming = Fingerprint.Sha256File(project.Workspace.ResolveInside(
                "lavoro", Args.Str(arguments, "percorso", "")));
        }
        catch (System.Exception) { incoming = "irrisolvibile"; }
        // Combines the attached process id and path, the TIA version, the target identity, the
        // file hash and the previous imprint. Re-attaching, editing the XML or changing any
        // argument therefore yields a different fingerprint, and with no attached project the
        // process id and path are empty strings.
        return Fingerprint.Of("HMI_CLASSICO", project.ProjectId, attached?.Pid.ToString() ?? "",
            attached?.ProjectPath ?? "", env.Versione, Args.Str(arguments, "id_dispositivo", ""),
            Args.Str(arguments, "tipo", ""), Args.Str(arguments, "oggetto", ""), incoming,
            Args.Str(arguments, "impronta_precedente", ""));
    }
}
