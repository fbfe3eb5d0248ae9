/*
 * Performs the offline counterpart of the live diagnosis tool. It takes no PLC configuration or
 * reader factory, only the document store, the clock and the optional tag model and TIA
 * environment. It delegates the whole analysis to PlcRaggiXLogicaTool.EseguiDiagnosiAsync, passing
 * null in place of the configuration and the opener. It can therefore run for a project with no
 * declared PLC connection.
 */
using System.Text.Json;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Tools;

/// <summary>
/// Analisi STATICA offline della catena dei consensi e degli interblocchi di una bobina/uscita:
/// ricostruisce l'albero logico KOP/FUP/SCL dal sorgente/export del blocco, risolve i tag negli
/// indirizzi del protocollo e incrocia gli schemi elettrici PDF importati (pagina e sigla).
/// Niente PLC, niente apertura connessioni: è il sottoinsieme usabile anche quando
/// nessuna configurazione PLC è dichiarata o il PLC non è raggiungibile.
/// </summary>
public sealed class AnalizzaCatenaLogicaTool(
    IDocumentStore documents,
    IClockSource clock,
    Func<string, IReadOnlyList<TagRisoltoPlc>>? tagModello = null,
    IAmbienteTia? tia = null) : IToolHandler
{
    /// <summary>
    /// The parameter list mirrors the live tool's, and percorso_blocco is again the only required
    /// one. The effect class is ProposalCreating rather than ExternalReadOnly.
    /// </summary>
    public ToolDefinition Definition { get; } = new(
        "analizza_catena_logica",
        "Ricostruisce offline l'albero dei consensi e degli interblocchi di una bobina/uscita da un blocco .xml (SimaticML KOP/FUP/SCL) o .scl/.st, risolvendo gli indirizzi dalle tabelle tag e incrociando le pagine degli schemi elettrici PDF importati. Non apre connessioni verso il PLC; salva l'albero interattivo in artefatti/diagnosi/*.diagnosi-plc.json.",
        EffectClass.LocalWrite,
        new ToolParameter[] {
            new(
                "area",
                "string",
                "Area del file sorgente del blocco: lavoro | prove | originali (default lavoro).",
                false),
            new(
                "percorso_blocco",
                "string",
                "Percorso relativo del blocco .xml o .scl/.st.",
                true),
            new(
                "bersaglio",
                "string",
                "Simbolo della bobina/uscita o sottostringa del titolo rete da analizzare.",
                false),
            new(
                "numero_rete",
                "integer",
                "Numero segmento/rete specifico (opzionale, >= 1).",
                false),
            new(
                "manifest_fotografia",
                "string",
                "Percorso relativo in prove/ al manifest.json di tia_fotografa_software (opzionale).",
                false),
            new(
                "mappa_indirizzi",
                "object",
                "Mappa facoltativa {\"Simbolo\":\"%I0.0\"} per operandi aggiuntivi.",
                false),
            new(
                "nome_artefatto",
                "string",
                "Nome base facoltativo per il file salvato in artefatti/diagnosi/.",
                false),
        });

    /// <summary>
    /// The fingerprint is always empty, whatever the project and arguments, because no
    /// configuration is consulted.
    /// </summary>
    public string TargetFingerprint(Project p, JsonElement a) => "";

    /// <summary>
    /// The method is not async: the Task from the shared routine is returned directly. The two
    /// nulls fill the configuration and reader-opener slots that the live tool supplies.
    /// </summary>
    public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
        => Zalvoro.V2.Tools.PlcRaggiXLogicaTool.EseguiDiagnosiAsync(ctx, a, null, null, documents, clock, tagModello, tia, ct);
}
