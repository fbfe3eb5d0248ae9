/*
 * Declares the tool that would transfer software to a physical CPU, but once a session exists its
 * execution always answers with eseguito false. It only echoes the project, CPU, interface and
 * revision it would have used. It is classed as a physical deploy and implements
 * ITrasferimentoVersoIlPlc. Its target fingerprint binds the project id together with the CPU,
 * interface and revision arguments.
 */
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Tools;

public sealed class TiaDownloadTool : IToolHandler, ITrasferimentoVersoIlPlc
{
    IAmbienteTia ambiente;

    public TiaDownloadTool(IAmbienteTia env)
    {
        ambiente = env;
        Definition = new ToolDefinition(
            "tia_scarica_su_cpu",
            "Trasferisce il software alla CPU. OPERAZIONE FISICA. Richiede un assenso esplicito per questi esatti progetto, CPU, revisione e parametri. "
            + "Una compilazione riuscita non la autorizza.",
            EffectClass.PhysicalOperation,
            new[]
            {
                new ToolParameter("cpu", "string", "Identificativo della CPU di destinazione.", true),
                new ToolParameter("interfaccia", "string", "Interfaccia di rete usata per il trasferimento.", true),
                new ToolParameter("revisione", "string", "Revisione del software da trasferire.", true),
            });
    }

    public ToolDefinition Definition { get; }

    /// <summary>
    /// A change to any one of the four values yields a different fingerprint; absent arguments
    /// contribute empty strings.
    /// </summary>
    public string TargetFingerprint(Project project, JsonElement a) =>
        Fingerprint.Of(
            project.ProjectId,
            Args.Str(a, "cpu", ""),
            Args.Str(a, "interfaccia", ""),
            Args.Str(a, "revisione", ""));

    public async Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        TiaSession sessione;
        try { sessione = ambiente.Require(ctx.Project.ProjectId); }
        catch (InvalidOperationException ex) { return ToolResult.Failure(ex.Message); }

        // When the environment names this tool as the one to hang, the call waits until the token
        // is cancelled. Task.Delay with an infinite timeout completes only on cancellation, so the
        // call then ends with a TaskCanceledException.
        if (ambiente.HangOnPhysicalTool == Definition.Name)
            await Task.Delay(Timeout.Infinite, ct);

        // Reached only when a session was resolved; unlike the other tools, no provenance is
        // attached to this result.
        return ToolResult.Success(new
        {
            simulato = ambiente.Simulato,
            eseguito = false,
            motivo = "Zalvoro non esegue trasferimenti verso una CPU. Il percorso di download non è qualificato e il ponte verso TIA non espone quel comando. "
                + "Il trasferimento lo fai tu da TIA Portal, guardando cosa stai caricando.",
            avrebbeUsato = new
            {
                progetto = sessione.ProjectName,
                cpu = Args.Str(a, "cpu", null!),
                interfaccia = Args.Str(a, "interfaccia", null!),
                revisione = Args.Str(a, "revisione", null!),
            },
            nota = "Non dichiarare caricato nulla. Il permesso è stato comunque consumato: un secondo tentativo richiede un nuovo assenso.",
        }, null, null);
    }
}
