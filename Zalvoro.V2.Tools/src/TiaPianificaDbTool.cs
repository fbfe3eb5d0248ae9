/*
 * Plans a change to the initial values of an existing GlobalDB without writing to TIA. A real
 * adapter with a verified working copy is required. env.PianificaDb writes its XML and plan into a
 * new, unique folder under lavoro, and the tool returns that result with the two file paths
 * rewritten relative to the workspace work path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Tools;

/// <summary>Pianifica la modifica dei valori iniziali di un GlobalDB dal contratto fresco di TIA.</summary>
public sealed class TiaPianificaDbTool(IAmbienteTia env) : IToolHandler
{
    public ToolDefinition Definition { get; } = new("tia_pianifica_db",
        "Acquisisce il contratto fresco di un GlobalDB esistente sulla copia TIA e prepara XML e piano esatto per modificarne soltanto valori iniziali. Non scrive in TIA. " +
        "Conserva schema, numero, layout, ritenzione e membri non modificati; esporta anche tutti i blocchi e tipi della CPU per confronto. " +
        "modifiche_json e' un oggetto JSON percorso-membro:valore SCL, es. {\"Static/Soglia\":\"42\"}. Sono ammessi scalari e Struct; array, UDT e istanze non sono modificabili. " +
        "Usa poi tia_prepara_candidato_db con percorso e piano_dati restituiti, quindi tia_adotta_candidato_db. Il piano non autorizza download o modifiche runtime.",
        EffectClass.Read, new[] { new ToolParameter("blocco", "string", "Nome GlobalDB esistente.", true),
            new ToolParameter("modifiche_json", "string", "Oggetto JSON con percorsi completi e nuovi valori iniziali come stringhe.", true),
            new ToolParameter("id_dispositivo", "string", "CPU esatta, obbligatoria se il progetto ne ha piu' di una.", false) });
    public IReadOnlyDictionary<string,string> AttributiBersaglio(Project p, JsonElement a)
        => Bersaglio.Di(env,p.ProjectId,a);
    /// <summary>
    /// An empty fingerprint: the tool is declared Read and has no target state to pin.
    /// </summary>
    public string TargetFingerprint(Project p, JsonElement a) => "";
    public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        try
        {
            // Either a simulated environment or a project that is not the working copy ends with a
            // failure result before anything is written to disk.
            if (env.Simulato || !env.Require(ctx.Project.ProjectId).IsWorkingCopy)
                return Task.FromResult(ToolResult.Failure("Il piano DB richiede un adattatore reale e una copia TIA verificata."));
            // A GUID in "N" format is 32 hex digits without hyphens, giving each call a fresh
            // folder so earlier plans are not overwritten.
            var dir=ctx.Project.Workspace.ResolveInside("lavoro","piani-db/"+System.Guid.NewGuid().ToString("N"));
            var raw=env.PianificaDb(ctx.Project.ProjectId,Args.Str(a,"blocco",null),Args.Str(a,"modifiche_json",null),dir,Args.Str(a,"id_dispositivo",""));
            var values=JsonSerializer.Deserialize<Dictionary<string,JsonElement>>(raw.GetRawText())!;
            // Replaces only "percorso" and "piano_dati" with paths relative to WorkPath, for
            // example WorkPath/x/plan.xml becomes x/plan.xml. All other returned fields pass
            // through unchanged.
            foreach(var name in new[]{"percorso","piano_dati"})values[name]=JsonSerializer.SerializeToElement(Path.GetRelativePath(ctx.Project.Workspace.WorkPath,raw.GetProperty(name).GetString()!));
            return Task.FromResult(ToolResult.Success(values,Onesta.Provenienza(env,"contratto DB e piano valori iniziali")));
        }catch(InvalidOperationException e){return Task.FromResult(ToolResult.Failure(e.Message));}
    }
}
