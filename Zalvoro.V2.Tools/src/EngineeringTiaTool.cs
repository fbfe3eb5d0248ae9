/*
 * Shared helpers for the offline engineering tools. Adattatore and Copia are guards: they throw
 * InvalidOperationException unless the environment is a real engineering adapter and, for hardware
 * writes, the attached project is the verified working copy. Tipo validates a type identifier.
 * Prove, Impronta and Bersaglio derive an evidence folder, a fingerprint and target attributes.
 * Esegui runs a callback and turns the expected exception types, including the guards' own, into a
 * failed ToolResult.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Tools;

internal static class EngineeringTiaTool
{
    /// <summary>
    /// A simulated environment is rejected even if it implements ITiaProjectEngineering.
    /// </summary>
    internal static ITiaProjectEngineering Adattatore(IAmbienteTia env)
    {
        if (!env.Simulato && env is ITiaProjectEngineering engineering) return engineering;
        throw new InvalidOperationException(
            "Engineering progetto/hardware non disponibile nell'adattatore corrente; nessuna operazione reale eseguita.");
    }

    internal static void Copia(IAmbienteTia env, string projectId)
    {
        // Called only for its throw, before Require, so a simulated environment reports the
        // missing adapter rather than the working-copy rule.
        Adattatore(env);
        if (!env.Require(projectId).IsWorkingCopy)
            throw new InvalidOperationException(
                "Scrittura hardware consentita soltanto sulla copia di lavoro verificata. Usa tia_prepara_copia e rileggi tia_stato_engineering.");
    }

    internal static string Tipo(JsonElement arguments)
    {
        var type = Args.Str(arguments, "type_identifier", null);
        // Accepts 1 to 500 characters with no control characters, so a 501-character identifier or
        // one containing a tab is rejected.
        if (type.Length is < 1 or > 500 || type.Any(char.IsControl))
            throw new InvalidOperationException(
                "type_identifier non valido: copia l'identificatore esatto dal catalogo TIA installato.");
        return type;
    }

    internal static string Prove(Project p) => p.Workspace.ResolveInside("prove", "tia-engineering");

    internal static string Impronta(IAmbienteTia env, Project p, JsonElement a)
        => Fingerprint.Of(p.ProjectId, env.Attached(p.ProjectId)?.Fingerprint ?? "", a.GetRawText());

    internal static IReadOnlyDictionary<string,string> Bersaglio(IAmbienteTia env,Project p,JsonElement a,string tipo)
    {
        // The base attributes come from Bersaglio.Di called with an empty JSON object, not with
        // the tool arguments. The keys below then override it, with "dispositivo" defaulting to
        // "hardware-progetto" and "blocco" to empty.
        var d=new Dictionary<string,string>(Zalvoro.V2.Tools.Bersaglio.Di(env,p.ProjectId,JsonSerializer.SerializeToElement(new{}))
            ,System.StringComparer.Ordinal)
        {
            ["dispositivo"]=Args.Str(a,"elemento_padre","hardware-progetto"),
            ["blocco"]=Args.Str(a,"nome",""),
            ["tipoBlocco"]=tipo
        };
        // The verified flag is set only for a real adapter whose attached project is the working
        // copy; otherwise the key stays absent.
        if(!env.Simulato && env.Attached(p.ProjectId) is {IsWorkingCopy:true}) d["copia_di_lavoro_verificata"]="1";
        return d;
    }

    /// <summary>
    /// The method is not async, so the task is always already completed. Cancellation is checked
    /// once, before the work starts. Exceptions outside the four caught types are thrown to the
    /// caller directly, not inside the task.
    /// </summary>
    internal static Task<ToolResult> Esegui(IAmbienteTia env,CancellationToken ct,Func<object> lavoro)
    {
        try
        {
            ct.ThrowIfCancellationRequested();
            return Task.FromResult(ToolResult.Success(lavoro(),
                Onesta.Provenienza(env,"engineering offline, nessun trasferimento PLC")));
        }
        catch(Exception e) when(e is InvalidOperationException or Args.BadArgumentException
            or IOException or UnauthorizedAccessException)
        { return Task.FromResult(ToolResult.Failure(e.Message)); }
    }

}
