/*
 * Saves the connected project to disk through the environment and reports whether anything was
 * written. It does not resolve the session itself. Any InvalidOperationException from
 * SalvaProgetto becomes a tool failure. The note is chosen by Gia, which marks the case where
 * there was nothing to save, and the provenance names the file path returned by the save.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Tools;

public sealed class TiaSaveProjectTool : IToolHandler
{
    IAmbienteTia ambiente;

    public TiaSaveProjectTool(IAmbienteTia env)
    {
        ambiente = env;
        Definition = new ToolDefinition(
            "tia_salva_progetto",
            "Salva su disco il progetto TIA collegato. Da chiamare dopo che la compilazione e' a zero errori: finche' non si salva, quello che e' stato scritto vive solo nella memoria del TIA aperto.",
            EffectClass.EngineeringOffline,
            Array.Empty<ToolParameter>());
    }

    public ToolDefinition Definition { get; }

    /// <summary>
    /// Arguments are passed on unchanged, even though this tool declares no parameters.
    /// </summary>
    public IReadOnlyDictionary<string, string> AttributiBersaglio(Project project, JsonElement arguments) =>
        Bersaglio.Di(ambiente, project.ProjectId, arguments);

    /// <summary>
    /// Returns an empty fingerprint, as the read-only listing tools do.
    /// </summary>
    public string TargetFingerprint(Project project, JsonElement arguments) => "";

    public Task<ToolResult> ExecuteAsync(
        ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        EsitoSalvataggio esito;
        try { esito = ambiente.SalvaProgetto(ctx.Project.ProjectId); }
        catch (InvalidOperationException ex) { return Task.FromResult(ToolResult.Failure(ex.Message)); }

        return Task.FromResult(ToolResult.Success(new
        {
            simulato = ambiente.Simulato,
            salvato = esito.Salvato,
            giaSalvato = esito.Gia,
            progetto = esito.Progetto,
            percorso = esito.Percorso,
            nota = esito.Gia
                ? "TIA dichiarava che non c'era niente da salvare: il file non e' stato toccato."
                : "Progetto salvato su disco. Da qui in poi il lavoro sopravvive alla chiusura di TIA.",
        }, Onesta.Provenienza(ambiente, esito.Percorso), null));
    }
}
