/*
 * Registers an alarm on a tag in the automation store. ExecuteAsync first tries the argument as a
 * tag id, then as a tag name in the current project. It builds an Allarme with a fresh id and the
 * project revision, then adds it. The store reports a rejection as an ArgumentException, which
 * becomes a failure result. An unrecognised severity falls back to Avviso instead of failing.
 */
using System.Text.Json;
using Zalvoro.V2.Core;
using Zalvoro.V2.Engine;
using Zalvoro.V2.Scada;
using Zalvoro.V2.Tools;

namespace Zalvoro.V2.Local;

/// <summary>
/// Dichiara un allarme su un tag. Il riconoscimento e il riarmo restano separati perché sono
/// due atti diversi con due significati diversi: l'ack dice che una persona ha visto, non che
/// il guasto sia rientrato. Il riarmo resta del PLC.
/// </summary>
public sealed class CreaAllarmeTool : IToolHandler
{
    private readonly AutomazioneStore _automazione;
    private readonly ProgettoScadaStore _modello;

    public CreaAllarmeTool(AutomazioneStore automazione, ProgettoScadaStore modello)
    {
        _automazione = automazione;
        _modello = modello;
        Definition = new ToolDefinition(
            "scada_crea_allarme",
            "Dichiara un allarme su un tag booleano. Il riconoscimento resta separato dal riarmo: l'ack dice che una persona ha visto, non che il guasto sia rientrato.",
            EffectClass.LocalWrite,
            [
                new ToolParameter("nome", "string", "Nome dell'allarme.", true),
                new ToolParameter("tag", "string", "Identificativo o nome del tag. Dev'essere Bool.", true),
                new ToolParameter("testo_chiave", "string", "Chiave del testo da mostrare nel giornale.", true),
                new ToolParameter("attivo_quando_vero", "boolean", "Attivo con il tag vero. Default vero.", false),
                new ToolParameter("gravita", "string", "Segnalazione | Avviso | Guasto | Blocco. Default Avviso.", false),
            ]);
    }

    public ToolDefinition Definition { get; }

    public string TargetFingerprint(Project project, JsonElement arguments) => "";

    public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement args, CancellationToken ct)
    {
        var nomeTag = Args.Str(args, "tag", null);
        // The id lookup takes no project id. Only the name lookup is scoped to the current
        // project.
        var tag = _modello.TagPerId(nomeTag) ?? _modello.TagPerNome(ctx.Project.ProjectId, nomeTag);
        if (tag is null)
            return Task.FromResult(ToolResult.Failure($"Nessun tag '{nomeTag}' in questo progetto."));

        // Guid format "n" gives 32 hex digits with no hyphens.
        var allarme = new Allarme(
            Guid.NewGuid().ToString("n"),
            ctx.Project.ProjectId,
            Args.Str(args, "nome", null),
            tag.TagId,
            Args.Bool(args, "attivo_quando_vero", true),
            Enum.TryParse<Gravita>(Args.Str(args, "gravita", "Avviso"), true, out var gravita) ? gravita : Gravita.Avviso,
            Args.Str(args, "testo_chiave", null),
            true,
            ctx.Project.Revision);

        // Only ArgumentException is turned into a failure result. Any other exception from the
        // store propagates to the caller.
        try
        {
            _automazione.AggiungiAllarme(allarme);
        }
        catch (ArgumentException ex)
        {
            return Task.FromResult(ToolResult.Failure(ex.Message));
        }

        // The result reports the tag by name, while the alarm stores the tag's id.
        return Task.FromResult(ToolResult.Success(
            new
            {
                id = allarme.AllarmeId,
                nome = allarme.Nome,
                tag = tag.Nome,
                gravita = allarme.Gravita.ToString(),
                attivoQuando = allarme.AttivoQuando,
                nota = "Il riconoscimento è solo di giornale e non tocca il PLC: il riarmo resta del PLC.",
            },
            null,
            null));
    }
}
