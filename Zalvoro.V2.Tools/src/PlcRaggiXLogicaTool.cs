/*
 * Runs the live diagnosis tool. It publishes a tool definition and derives a target fingerprint
 * from the project's PLC configuration. On execution it refuses to run unless a configuration
 * exists for the project, then passes that configuration, the reader opener and the shared
 * services to EseguiDiagnosiAsync. EseguiDiagnosiAsync is the static routine that the offline
 * AnalizzaCatenaLogicaTool also calls, but with no configuration and no opener. SpiegaBloccoFoglia
 * turns a blocking leaf node into a one-line explanation.
 */
using System.Linq;
using System.Text.Json;
using Zalvoro.V2.Core;
using Zalvoro.V2.Drivers;

namespace Zalvoro.V2.Tools;

/// <summary>
/// "Raggi X logica" in tempo reale: diagnostica perché un'uscita, bobina o consenso PLC è fermo ADESSO.
/// Ricostruisce l'albero logico dal sorgente/export del blocco, risolve i tag negli indirizzi del
/// protocollo, legge gli operandi osservabili in sola lettura e individua i contatti o confronti
/// che bloccano la catena. Gli operandi non osservabili restano dichiarati tali, mai presunti.
/// </summary>
public sealed partial class PlcRaggiXLogicaTool(
    Func<string, ConfigurazionePlc?> configurazione,
    Func<string, ConfigurazionePlc, IPlcReader?> apri,
    IDocumentStore documents,
    IClockSource clock,
    Func<string, IReadOnlyList<TagRisoltoPlc>>? tagModello = null,
    IAmbienteTia? tia = null) : IToolHandler
{
    /// <summary>
    /// Only percorso_blocco is marked required. The effect class declares this tool as reading an
    /// external system without changing it, unlike the offline tool's ProposalCreating.
    /// </summary>
    public ToolDefinition Definition { get; } = new(
        "plc_raggi_x_logica",
        "Diagnostica in tempo reale perché un'uscita, bobina o consenso PLC è fermo ADESSO. " +
        "Ricostruisce l'albero logico KOP/FUP/SCL dal sorgente/export del blocco, risolve i tag negli indirizzi del protocollo, " +
        "legge tutti gli operandi osservabili in un unico giro di sola lettura (RuntimeRead), individua esattamente i contatti " +
        "o confronti che bloccano la catena, incrocia gli schemi elettrici PDF importati (pagina e sigla) e salva un artefatto " +
        "interattivo in artefatti/diagnosi/*.diagnosi-plc.json apribile nell'anteprima. Gli operandi senza indirizzo runtime " +
        "o con qualità non buona restano dichiarati NON OSSERVABILI, mai presunti falsi o veri.",
        EffectClass.RuntimeRead,
        new ToolParameter[] {
            new(
                "area",
                "string",
                "Area del file sorgente del blocco: lavoro | prove | originali (default lavoro).",
                false),
            new(
                "percorso_blocco",
                "string",
                "Percorso relativo del blocco .xml (SimaticML LAD/FBD/SCL) o .scl/.st.",
                true),
            new(
                "bersaglio",
                "string",
                "Simbolo della bobina/uscita o sottostringa del titolo rete da diagnosticare. Vuoto analizza la prima bobina o tutte quelle della rete indicata.",
                false),
            new(
                "numero_rete",
                "integer",
                "Numero segmento/rete specifico (opzionale, >= 1).",
                false),
            new(
                "manifest_fotografia",
                "string",
                "Percorso relativo in prove/ al manifest.json di tia_fotografa_software per risolvere le tabelle variabili (opzionale: usa l'ultima se presente).",
                false),
            new(
                "mappa_indirizzi",
                "object",
                "Mappa facoltativa {\"Simbolo\":\"%I0.0\"} o {\"Simbolo\":{\"indirizzo\":\"DB10.DBW2\",\"tipo\":\"Int\"}} per operandi di DB o istanze già noti.",
                false),
            new(
                "nome_artefatto",
                "string",
                "Nome base facoltativo per il file salvato in artefatti/diagnosi/.",
                false),
        });

    /// <summary>
    /// The fingerprint combines the project id with the configuration's Impronta, or the literal
    /// "assente" when no configuration exists. Adding, removing or changing the configuration
    /// therefore changes the fingerprint, while the arguments play no part in it.
    /// </summary>
    public string TargetFingerprint(Project p, JsonElement a)
        => Fingerprint.Of(p.ProjectId, configurazione(p.ProjectId)?.Impronta ?? "assente");

    public async Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {

        // The configuration is looked up on every call by project id. A null result stops
        // execution before any reader is opened and points the user to the offline tool.
        ConfigurazionePlc? cfgLive = configurazione(ctx.Project.ProjectId);
        if (cfgLive is null) return ToolResult.Failure("Nessuna connessione PLC dichiarata in PLC / Comunicazione. Per un'analisi statica offline senza PLC usa analizza_catena_logica.");

        // The live configuration and the apri factory are what set this call apart from the
        // offline one, which passes null for both. All other dependencies are forwarded unchanged.
        return await EseguiDiagnosiAsync(
            ctx,
            a,
            cfgLive,
            apri,
            documents,
            clock,
            tagModello,
            tia,
            ct);
    }

    /// <summary>
    /// Picks the message by node type. When ValoreLive is null, the NO text shows FALSE and the NC
    /// text shows TRUE, and IndirizzoRisolto falls back to "simbolico". For example, an NO contact
    /// 'Start' with no value and no address gives "Contatto NO aperto: 'Start' vale FALSE
    /// (simbolico), richiesto TRUE." Comparisons list each child as Simbolo=ValoreLive, and any
    /// other type gets the generic message.
    /// </summary>
    private static string SpiegaBloccoFoglia(NodoLogicoPlc b)
        => b.TipoNodo switch
        {
            "CONTATTO_NO" => $"Contatto NO aperto: '{b.Simbolo}' vale {b.ValoreLive ?? "FALSE"} ({b.IndirizzoRisolto ?? "simbolico"}), richiesto TRUE.",
            "CONTATTO_NC" => $"Contatto NC aperto: '{b.Simbolo}' vale {b.ValoreLive ?? "TRUE"} ({b.IndirizzoRisolto ?? "simbolico"}), richiesto FALSE.",
            "CONFRONTO" => $"Confronto falso: {b.Etichetta} non soddisfatto con i valori attuali ({string.Join(", ", b.Figli.Select(f => f.Simbolo + "=" + f.ValoreLive))}).",
            _ => $"Condizione '{b.Etichetta}' attualmente FALSA (valore letto: {b.ValoreLive ?? "n/d"}).",
        };
}
