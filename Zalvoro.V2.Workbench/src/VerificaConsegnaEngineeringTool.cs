/*
 * Decides whether a PLC/HMI delivery for the current job is backed by recorded evidence, without
 * accepting the agent's own claims. It first confirms the calling task belongs to the job, then
 * reads the required CPU id and the optional HMI id. It loads the job's events in registration
 * order and passes them with both ids to VerificaConsegnaEngineering.Valuta. Bad arguments, a
 * foreign task or a mixed-up event log each return a failure instead of a verdict.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Zalvoro.V2.Core;
using Zalvoro.V2.Engine;
using Zalvoro.V2.Scada;
using Zalvoro.V2.Tools;

namespace Zalvoro.V2.Local;

/// <summary>
/// Chiede all'engine, guardando le stesse prove che ha usato, se una consegna PLC/HMI di questa
/// commessa è sostenuta. Creazione dell'impianto, compilazione, download, test via HMI, modifica
/// successiva e superamento non sono la stessa cosa, e nessuno è sostituibile da una testimonianza
/// del modello («ho collegato il PLC») né da un documento in preparazione. L'esito viene ricavato,
/// non affermato.
/// </summary>
public sealed class VerificaConsegnaEngineeringTool : IToolHandler
{
    private readonly ZalvoroStore _store;

    public VerificaConsegnaEngineeringTool(ZalvoroStore store)
    {
        _store = store;
        // The CPU id parameter is marked required and the HMI id optional.
        Definition = new ToolDefinition(
            "verifica_consegna_engineering",
            "Controlla le prove di tutte le conversazioni della commessa prima di consegnare un progetto PLC/HMI: compilazioni software, hardware e HMI reali sul bersaglio, modifiche successive e simulazioni. Non prende per prova il testo dell'agente o un piano FAT, non certifica la macchina. Dopo scritture richiede nuova compilazione; correlare le prove dinamiche a CPU/revisione e verificare separatamente hardware e binding HMI. Salvataggio e archivio finale sono correlati alla revisione corrente. Distingue la compilazione hardware della CPU da quella HW/SW del Device, conservando la diagnostica di entrambe; non prova l'intero progetto hardware.",
            EffectClass.ReadOnlyAnalysis,
            new[]
            {
                new ToolParameter("id_dispositivo", "string", "CPU esatta usata nelle compilazioni.", true),
                new ToolParameter("id_hmi", "string", "HMI esatto se la consegna lo comprende.", false)
            });
    }

    public ToolDefinition Definition { get; }
    /// <summary>
    /// Returns the same empty fingerprint whatever the project and arguments.
    /// </summary>
    public string TargetFingerprint(Project p, JsonElement a) => "";

    public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        // Cancellation is checked only here, before any store read; everything after runs
        // synchronously and returns completed tasks.
        ct.ThrowIfCancellationRequested();
        var task = _store.GetTask(ctx.TaskId);
        // A missing task or one from another project fails before any argument or evidence is
        // read.
        if (task is null || task.ProjectId != ctx.Project.ProjectId)
        {
            return Task.FromResult(ToolResult.Failure(
                "Attività estranea alla commessa: nessun accesso alle prove."));
        }

        try
        {
            // A missing key throws KeyNotFoundException and a non-string value throws
            // InvalidOperationException, both caught below; JSON null or whitespace becomes "" and
            // fails the length check.
            var dispositivo = a.GetProperty("id_dispositivo").GetString()?.Trim() ?? "";
            if (dispositivo.Length == 0)
                return Task.FromResult(ToolResult.Failure(
                    "CPU esplicita obbligatoria."));
            // An absent, null or blank id_hmi becomes "", which is passed to Valuta as is.
            var hmi = a.TryGetProperty("id_hmi", out var idHmi) ? idHmi.GetString()?.Trim() ?? "" : "";
            var registrazioni = _store.EventsForProjectInRegistrationOrder(ctx.Project.ProjectId);
            // Each returned event's ProjectId is checked again, and a single mismatch stops the
            // whole check.
            if (registrazioni.Any(e => e.ProjectId != ctx.Project.ProjectId))
                return Task.FromResult(ToolResult.Failure(
                    "Registro incoerente con la commessa: verifica interrotta."));
            return Task.FromResult(ToolResult.Success(VerificaConsegnaEngineering.Valuta(registrazioni, dispositivo, hmi)));
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return Task.FromResult(ToolResult.Failure($"Prove non interpretabili: {ex.Message}"));
        }
    }
}
