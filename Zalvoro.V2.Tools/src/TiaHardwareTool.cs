/*
 * Reads the attached project's offline hardware configuration one page at a time: the full list
 * when elemento is empty, or one element by its id. Paging arguments are checked first, then the
 * session is required. The environment's Hardware result is returned with the session's name, path
 * and PID, and a note on how to read missing data.
 */
using System.Text.Json;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Tools;

/// <summary>
/// Lettura HW offline e paginata: evita di esportare file durante un'analisi.
/// Gli elementi indicati restano confinati all'inventario corrente della sessione attuale.
/// </summary>
public sealed class TiaHardwareTool : IToolHandler
{
    private readonly IAmbienteTia _ambiente;

    public TiaHardwareTool(IAmbienteTia env)
    {
        _ambiente = env;
        Definition = new ToolDefinition(
            "tia_leggi_hardware",
            "Legge la configurazione hardware OFFLINE del progetto collegato: stazioni, moduli, canali e aree, incluse le periferiche distribuite. Prima elenca tutte le pagine; poi passa l'id come elemento per leggere attributi, indirizzi e parametri esposti da Openness (tipo/range canale quando disponibili). Non misura il PLC. Usa questo strumento prima di chiedere un export hardware o tentare script.",
            EffectClass.EngineeringOffline,
            new[]
            {
                new ToolParameter("elemento", "string",
                    "ID esatto restituito dall'inventario corrente; vuoto per l'elenco.", false),
                new ToolParameter("inizio", "integer", "Indice iniziale pagina, 0 alla prima richiesta; poi il valore prossimo.", false),
                new ToolParameter("quanti", "integer", "Dimensione pagina da 1 a 200, predefinita 100.", false)
            });
    }

    public ToolDefinition Definition { get; }

    public IReadOnlyDictionary<string, string> AttributiBersaglio(Project p, JsonElement a)
        => Bersaglio.Di(_ambiente!, p.ProjectId, JsonSerializer.SerializeToElement(new { }));
    public string TargetFingerprint(Project p, JsonElement a) => "";


    public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        try
        {
            ct.ThrowIfCancellationRequested();
            // The defaults 0 and 100 apply only when the key is absent. A value that is present
            // goes through Args.Int with no fallback.
            var inizio = a.TryGetProperty("inizio", out _) ? Args.Int(a, "inizio") : 0;
            var quanti = a.TryGetProperty("quanti", out _) ? Args.Int(a, "quanti") : 100;
            // For example, inizio 0 with quanti 200 is accepted, while quanti 0 or 201 returns
            // Failure before the session is touched.
            if (inizio < 0 || quanti is < 1 or > 200)
                return Task.FromResult(ToolResult.Failure("Usa inizio >= 0 e quanti fra 1 e 200."));
            var context = _ambiente.Require(ctx.Project.ProjectId);
            // An empty elemento is passed through as is and asks for the list.
            var hw = _ambiente.Hardware(ctx.Project.ProjectId, Args.Str(a, "elemento", ""), inizio, quanti);
            return Task.FromResult(ToolResult.Success(
                new
                {
                    simulato = _ambiente!.Simulato,
                    progetto = context.ProjectName,
                    percorso = context.ProjectPath,
                    pid = context.Pid,
                    hardware = hw,
                    nota =
                "Controlla completo e problemi: dati mancanti non significano canali assenti o valori zero. Gli ID valgono nell'inventario corrente: rileggilo dopo modifiche alla struttura."
                }, Onesta.Provenienza(_ambiente, $"hardware offline PID {context.Pid} — {context.ProjectPath}")));
        }
        catch (InvalidOperationException e) { return Task.FromResult(ToolResult.Failure(e.Message)); }
        catch (Args.BadArgumentException e) { return Task.FromResult(ToolResult.Failure(e.Message)); }
    }
}
