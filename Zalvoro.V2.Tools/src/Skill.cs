using System.Text.Json;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Tools;

/* I metodi di lavoro (skill) visti dall'agente a runtime: due verbi di sola lettura.
 *
 * Una skill è prosa da seguire. Non concede nessun permesso: quello che descrive passa comunque dalle
 * autorizzazioni di Zalvoro, esattamente come l'output di un tool. */

/// <summary>
/// Elenco delle skill installate. Utile anche quando l'utente chiede cosa sa fare Zalvoro, così nessuno deve
/// indovinare come si chiama un file.
/// </summary>
public sealed class ElencaSkillTool : IToolHandler
{
    public ToolDefinition Definition { get; }

    private readonly IArchivioSkill _archivio;

    public ElencaSkillTool(IArchivioSkill archivio)
    {
        _archivio = archivio;
        Definition = new("elenca_skill",
            "Elenca i metodi di lavoro disponibili: nome, versione e una riga di descrizione. "
            + "Aprine una con «leggi_skill» solo quando ti serve davvero.",
            EffectClass.ReadOnlyAnalysis, Array.Empty<ToolParameter>());
    }

    public string TargetFingerprint(Project project, JsonElement arguments) => "";

    public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement arguments, CancellationToken ct)
    {
        var catalogo = _archivio.Catalogo();
        return Task.FromResult(ToolResult.Success(new
        {
            skill = catalogo.Select(s => new
            {
                nome = s.Nome,
                versione = s.Versione,
                descrizione = s.Descrizione,
                strumenti_richiesti = s.StrumentiRichiesti
            }).ToArray(),
            nota = catalogo.Count == 0
                ? "Nessuna skill installata su questa postazione."
                : "Il corpo di ogni skill si legge con «leggi_skill». Questa skill spiega un metodo. "
                  + "Non concede nessun permesso: qualunque operazione descritta qui dentro passa comunque "
                  + "dalle autorizzazioni di Zalvoro, che vengono decise al momento dell'esecuzione e non "
                  + "leggono questo testo."
        }));
    }
}

/// <summary>
/// Recupera una skill per nome dall'archivio di questa postazione e ne restituisce il testo all'agente.
/// </summary>
public sealed class LeggiSkillTool : IToolHandler
{
    public ToolDefinition Definition { get; }

    private readonly IArchivioSkill _archivio;
    private readonly Action<string, string>? _registraUso;

    public LeggiSkillTool(IArchivioSkill archivio, Action<string, string>? registraUso = null)
    {
        _archivio = archivio;
        _registraUso = registraUso;
        Definition = new("leggi_skill",
            "Apre un metodo di lavoro e ne restituisce il testo. La skill spiega COME si fa una cosa: "
            + "non concede nessun permesso.",
            EffectClass.ReadOnlyAnalysis,
            [new ToolParameter("nome", "string", "Il nome della skill, come lo restituisce elenca_skill.", true)]);
    }

    public string TargetFingerprint(Project project, JsonElement arguments) => "";

    public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement arguments, CancellationToken ct)
    {
        var nome = Args.Str(arguments, "nome");

        Skill? skill;
        try
        {
            skill = _archivio.Apri(nome);
        }
        catch (ArgumentException e)
        {
            /* Nome non valido: lo rendo al modello come errore del suo contratto di input. */
            return Task.FromResult(ToolResult.Failure(e.Message));
        }

        if (skill is null)
        {
            var disponibili = _archivio.Catalogo().Select(s => s.Nome).ToArray();
            return Task.FromResult(ToolResult.Failure(
                $"Nessuna skill «{nome}» su questa postazione. "
                + (disponibili.Length == 0
                    ? "Non ce n'è nessuna installata."
                    : $"Disponibili: {string.Join(", ", disponibili)}.")));
        }

        /* Registra l'uso della skill per il compito corrente. */
        _registraUso?.Invoke(ctx.TaskId, $"{skill.Nome}@{skill.Versione}");

        return Task.FromResult(ToolResult.Success(new
        {
            nome = skill.Nome,
            versione = skill.Versione,
            responsabile = skill.Responsabile,
            strumenti_richiesti = skill.StrumentiRichiesti,
            limiti = skill.Limiti,
            corpo = skill.Corpo,
            nota = "Questa skill spiega un metodo. Non concede nessun permesso: qualunque operazione descritta qui "
            + "dentro passa comunque dalle autorizzazioni di Zalvoro, che vengono decise al momento "
            + "dell'esecuzione e non leggono questo testo."
        }));
    }
}
