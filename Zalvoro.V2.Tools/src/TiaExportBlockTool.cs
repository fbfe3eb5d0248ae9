/*
 * Exports one named block from the connected project into a file under the project's 'lavoro'
 * workspace area. It then reports the block's language, byte size and SHA-256 hash. The
 * destination is resolved against the workspace before the environment is called. That resolved
 * path is where the export is written and what is hashed afterwards. Environment errors and I/O
 * failures while writing become separate tool failures.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Tools;

public sealed class TiaExportBlockTool : IToolHandler
{
    IAmbienteTia ambiente;

    public TiaExportBlockTool(IAmbienteTia env)
    {
        ambiente = env;
        Definition = new ToolDefinition(
            "tia_esporta_blocco",
            "Esporta un blocco del progetto collegato nell'area di lavoro, per poterlo leggere e confrontare.",
            EffectClass.EngineeringOffline,
            new[]
            {
                new ToolParameter("blocco", "string", "Nome del blocco da esportare.", true),
                new ToolParameter("destinazione", "string", "Percorso relativo dentro 'lavoro' dove scrivere l'export.", true),
                new ToolParameter("id_dispositivo", "string", "Identificativo della CPU, come lo restituisce tia_elenca_dispositivi. Obbligatorio quando il progetto ha piu' di una CPU.", false),
            });
    }

    public ToolDefinition Definition { get; }

    // Un progetto puo' contare piu' CPU: il JSON deve nominare quella da leggere.
    public IReadOnlyDictionary<string, string> AttributiBersaglio(Project project, JsonElement arguments) =>
        Bersaglio.Di(ambiente, project.ProjectId, arguments);

    public string TargetFingerprint(Project project, JsonElement arguments) => "";

    public Task<ToolResult> ExecuteAsync(
        ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        TiaSession sessione;
        try { sessione = ambiente.Require(ctx.Project.ProjectId); }
        catch (InvalidOperationException ex) { return Task.FromResult(ToolResult.Failure(ex.Message)); }

        // Mai scrivere fuori dall'area di lavoro di questo progetto: quella regola e' della
        // piattaforma, non dei comandi specifici.
        string destinazione = Args.Str(a, "destinazione", null!);
        // The export and the hash both use this resolved path; the reply shows the caller's
        // relative form prefixed with 'lavoro/'.
        string percorso = ctx.Project.Workspace.ResolveInside("lavoro", destinazione);

        EsitoExport esito;
        // IOException is caught on its own, so a failed write is reported with its own prefix
        // rather than as an environment error.
        try { esito = ambiente.EsportaBlocco(ctx.Project.ProjectId, Args.Str(a, "blocco", null!), percorso, Args.Str(a, "id_dispositivo", "")); }
        catch (InvalidOperationException ex) { return Task.FromResult(ToolResult.Failure(ex.Message)); }
        catch (System.IO.IOException ex) { return Task.FromResult(ToolResult.Failure($"Export non scritto: {ex.Message}")); }

        // The hash is read from the file on disk after the export returns, and the note depends
        // only on whether the environment is simulated.
        return Task.FromResult(ToolResult.Success(new
        {
            simulato = ambiente.Simulato,
            blocco = esito.Blocco,
            linguaggio = esito.Linguaggio,
            destinazione = $"lavoro/{destinazione}",
            byte_ = esito.Byte,
            sha256 = Fingerprint.Sha256File(percorso),
            nota = ambiente.Simulato
                ? "Export SIMULATO: non proviene da TIA Portal. Non usarlo per concludere niente sul progetto vero."
                : "Export da TIA Portal. Verifica sempre gli errori contenuti nel risultato, non solo l'assenza di eccezioni.",
        }, Onesta.Provenienza(ambiente, $"export {esito.Blocco} da PID {sessione.Pid}"), null));
    }
}
