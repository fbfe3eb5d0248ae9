/*
 * Lists the program blocks of the connected project for one CPU, narrowed by an optional
 * name-or-folder substring and block kind, then paged by offset and limit. The session and the
 * block list both come from the shared IAmbienteTia environment. Any InvalidOperationException
 * raised while resolving the session or reading blocks is returned as a tool failure instead of
 * propagating. The result reports both the match count and the project total, so a caller can tell
 * how much filtering and paging removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Tools;

public sealed class TiaListBlocksTool : IToolHandler
{
    /// <summary>
    /// Environment shared with the other TIA tools; every call into it is keyed by the project id
    /// taken from the execution context.
    /// </summary>
    IAmbienteTia ambiente;

    public TiaListBlocksTool(IAmbienteTia env)
    {
        ambiente = env;
        Definition = new ToolDefinition(
            "tia_elenca_blocchi",
            "Elenca i blocchi del progetto TIA collegato. Con piu' CPU serve l'identificativo del dispositivo; su progetti grandi usa filtro/tipo/limite.",
            EffectClass.EngineeringOffline,
            new[]
            {
                new ToolParameter("id_dispositivo", "string", "Identificativo della CPU, come lo restituisce tia_elenca_dispositivi. Obbligatorio quando il progetto ha piu' di una CPU.", false),
                new ToolParameter("filtro", "string", "Sottostringa facoltativa per filtrare su nome o cartella del blocco.", false),
                new ToolParameter("tipo", "string", "Filtra per tipo di blocco (es. FB, FC, OB, GlobalDB, InstanceDB).", false),
                new ToolParameter("limite", "integer", "Numero massimo di blocchi da restituire (0 = tutti).", false),
                new ToolParameter("offset", "integer", "Indice di partenza per la paginazione (predefinito 0).", false),
            });
    }

    public ToolDefinition Definition { get; }

    // Un progetto puo' contare piu' CPU: il JSON deve nominare quella da leggere.
    public IReadOnlyDictionary<string, string> AttributiBersaglio(Project project, JsonElement arguments) =>
        Bersaglio.Di(ambiente, project.ProjectId, arguments);

    // Solo-lettura: non c'e' nulla da condividere, e il fingerprint per tool identico
    // escluderebbe il token di un'altra lettura senza alcun motivo di sicurezza.
    public string TargetFingerprint(Project project, JsonElement arguments) => "";

    public Task<ToolResult> ExecuteAsync(
        ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        TiaSession sessione;
        IReadOnlyList<TiaBlock> blocks;
        // Require runs before Blocchi, so a missing session fails first; an absent device id is
        // passed on as an empty string.
        try
        {
            sessione = ambiente.Require(ctx.Project.ProjectId);
            blocks = ambiente.Blocchi(ctx.Project.ProjectId, Args.Str(a, "id_dispositivo", ""));
        }
        catch (InvalidOperationException ex)
        {
            return Task.FromResult(ToolResult.Failure(ex.Message));
        }

        string filtro = Args.Str(a, "filtro", "").Trim();
        string tipo = Args.Str(a, "tipo", "").Trim();
        // Negative offset or limit values clamp to 0, and a limit of 0 means no cap.
        int offset = Math.Max(0, Args.Int(a, "offset", 0));
        int limite = Math.Max(0, Args.Int(a, "limite", 0));

        IEnumerable<TiaBlock> filtrati = blocks;
        // Both comparisons ignore case, and a block with a null folder can match only on its name.
        if (filtro.Length > 0)
            filtrati = filtrati.Where(b =>
                b.Name.Contains(filtro, StringComparison.OrdinalIgnoreCase)
                || (b.Folder?.Contains(filtro, StringComparison.OrdinalIgnoreCase) ?? false));
        if (tipo.Length > 0)
            filtrati = filtrati.Where(b =>
                string.Equals(b.Kind, tipo, StringComparison.OrdinalIgnoreCase));

        // Materialised before paging, so matched.Count is the filtered total whatever offset and
        // limit are.
        var matched = filtrati.ToList();
        IEnumerable<TiaBlock> pagina = offset > 0 ? matched.Skip(offset) : (IEnumerable<TiaBlock>)matched;
        if (limite > 0) pagina = pagina.Take(limite);
        var visibili = pagina.ToList();

        // troncato compares the returned page with all matches, so paging from either side sets
        // it: with 50 matches, offset 40 and no limit, 10 blocks come back and troncato is true.
        return Task.FromResult(ToolResult.Success(new
        {
            simulato = ambiente.Simulato,
            progetto = sessione.ProjectName,
            pid = sessione.Pid,
            quanti = matched.Count,
            totaleProgetto = blocks.Count,
            troncato = visibili.Count < matched.Count,
            blocchi = visibili.Select(b => new
            {
                b.Name,
                b.Kind,
                b.Folder,
                b.Number,
                b.Linguaggio,
                protetto = b.Protetto,
                istanzaDi = b.IstanzaDi,
            }).ToArray(),
        }, Onesta.Provenienza(ambiente, $"PID {sessione.Pid} — {sessione.ProjectPath}"), null));
    }
}
