/*
 * Declares a settable parameter on a tag that must already exist. It resolves the tag by id, then
 * by name within the project, and parses the minimum role strictly with Manutentore as the
 * default. It builds a Parametro with minimum, maximum, unit and retentive flag, then adds it to
 * the automation store. A store ArgumentException becomes a failure result. The success note
 * depends on whether the parameter was declared retentive.
 */
using System.Text.Json;
using Zalvoro.V2.Core;
using Zalvoro.V2.Engine;
using Zalvoro.V2.Scada;
using Zalvoro.V2.Tools;

namespace Zalvoro.V2.Local;

/// <summary>
/// Dichiara un parametro impostabile, coi limiti e con la ritenzione dichiarata.
/// 
/// La ritenzione va dichiarata perché un parametro creduto ritentivo quando non lo è
/// torna al valore di progetto al primo riavvio della CPU. Il tag deve già esistere:
/// qui non viene creato.
/// </summary>
public sealed class CreaParametroTool : IToolHandler
{
    private readonly AutomazioneStore _automazione;
    private readonly ProgettoScadaStore _modello;

    public CreaParametroTool(AutomazioneStore automazione, ProgettoScadaStore modello)
    {
        _automazione = automazione;
        _modello = modello;
        Definition = new ToolDefinition(
            "scada_crea_parametro",
            "Dichiara un parametro impostabile, con i suoi limiti e se è ritentivo. La ritenzione va dichiarata, non dedotta: un parametro creduto ritentivo e non ritentivo torna al valore di progetto al primo riavvio della CPU.",
            EffectClass.LocalWrite,
            [
                new ToolParameter("nome", "string", "Nome del parametro.", true),
                new ToolParameter("tag", "string", "Identificativo o nome del tag. Dev'essere numerico e scrivibile.", true),
                new ToolParameter("minimo", "number", "Valore minimo ammesso.", true),
                new ToolParameter("massimo", "number", "Valore massimo ammesso.", true),
                new ToolParameter("ritentivo", "boolean", "Il valore sopravvive a un riavvio della CPU. Default falso.", false),
                new ToolParameter("unita", "string", "Unità di misura.", false),
                new ToolParameter("ruolo_minimo", "string", "Operatore | Manutentore | Amministratore. Default Manutentore.", false),
            ]);
    }

    public ToolDefinition Definition { get; }

    public string TargetFingerprint(Project project, JsonElement arguments) => "";

    public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement args, CancellationToken ct)
    {
        var nomeTag = Args.Str(args, "tag", null);
        // An unknown tag fails here. This tool never creates tags.
        var tag = _modello.TagPerId(nomeTag) ?? _modello.TagPerNome(ctx.Project.ProjectId, nomeTag);
        if (tag is null)
            return Task.FromResult(ToolResult.Failure($"Nessun tag '{nomeTag}' in questo progetto."));

        // The default role here is Manutentore, unlike Operatore for commands. Unknown text fails
        // and is not replaced.
        var testoRuolo = Args.Str(args, "ruolo_minimo", "Manutentore");
        if (!Enum.TryParse<Ruolo>(testoRuolo, true, out var ruolo))
            return Task.FromResult(ToolResult.Failure(
                $"Ruolo '{testoRuolo}' sconosciuto: i ruoli sono {string.Join(", ", Enum.GetNames<Ruolo>())}. Non lo sostituisco con un altro."));

        var parametro = new Parametro(
            Guid.NewGuid().ToString("n"),
            ctx.Project.ProjectId,
            Args.Str(args, "nome", null),
            tag.TagId,
            Args.Numero(args, "minimo", null),
            Args.Numero(args, "massimo", null),
            Args.Str(args, "unita", tag.Unita),
            ruolo,
            Args.Bool(args, "ritentivo", false),
            ctx.Project.Revision);

        // Checks that reject the parameter are left to AggiungiParametro. Its ArgumentException
        // message reaches the caller unchanged.
        try
        {
            _automazione.AggiungiParametro(parametro);
        }
        catch (ArgumentException ex)
        {
            return Task.FromResult(ToolResult.Failure(ex.Message));
        }

        return Task.FromResult(ToolResult.Success(
            new
            {
                id = parametro.ParametroId,
                nome = parametro.Nome,
                tag = tag.Nome,
                minimo = parametro.Minimo,
                massimo = parametro.Massimo,
                unita = parametro.Unita,
                ritentivo = parametro.Ritentivo,
                ruoloMinimo = parametro.RuoloMinimo.ToString(),
                nota = parametro.Ritentivo
                    ? "Dichiarato ritentivo: verifica che il blocco dati lo sia davvero, altrimenti al riavvio torna al valore di progetto."
                    : "Non ritentivo: al riavvio della CPU torna al valore di progetto. Se deve sopravvivere, dichiaralo e rendi ritentivo il DB.",
            },
            null,
            null));
    }
}
