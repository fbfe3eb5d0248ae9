/*
 * Offers the locally installed TIA Openness SDK documentation as a read-only tool that needs no
 * project connection. The constructor keeps the environment and builds the definition.
 * ExecuteAsync passes the search, member and start arguments to env.Documentazione and attaches
 * provenance from Onesta.Provenienza. InvalidOperationException and BadArgumentException are
 * turned into failure results.
 */
using System; using System.Collections.Generic; using System.Text.Json; using Zalvoro.V2.Core;
namespace Zalvoro.V2.Tools;
/// <summary>Documentazione SDK TIA locale, in sola lettura.</summary>
public sealed class TiaDocumentazioneTool:IToolHandler { IAmbienteTia env;
    /// <summary>
    /// The single "inizio" argument acts as the result index when searching and as the text
    /// position when reading a member.
    /// </summary>
    public TiaDocumentazioneTool(IAmbienteTia env){this.env=env;Definition=new ToolDefinition("tia_documentazione","Cerca e legge la documentazione SDK Openness della versione TIA installata/configurata, senza collegarsi a un progetto. Cerca nomi API o parole inglesi, poi indica membro per il testo completo. Per attributi dinamici usa anche tia_esplora. La documentazione descrive possibilita API, non concede permessi.",EffectClass.EngineeringOffline,[new("cerca","string","Parole nei nomi e descrizioni API, ad esempio Channel o GenerateSource.",false),new("membro","string","Identificativo esatto restituito dalla ricerca, per leggere il dettaglio.",false),new("inizio","integer","0 o prossimo; indice risultati in ricerca, posizione testo nel dettaglio.",false)]);}
    public ToolDefinition Definition{get;}
    public string TargetFingerprint(Project p,JsonElement a)=>"";
    /// <summary>
    /// Cancellation is checked only once, before the lookup. The resulting exception is not caught,
    /// so it propagates, as does any exception type other than the two handled here.
    /// </summary>
    public System.Threading.Tasks.Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx,JsonElement a,System.Threading.CancellationToken ct){try{ct.ThrowIfCancellationRequested();return System.Threading.Tasks.Task.FromResult(ToolResult.Success(env.Documentazione(Args.Str(a,"cerca",""),Args.Str(a,"membro",""),Args.Int(a,"inizio",0)),Onesta.Provenienza(env,"documentazione SDK locale")));}catch(InvalidOperationException e){return System.Threading.Tasks.Task.FromResult(ToolResult.Failure(e.Message));}catch(Args.BadArgumentException e){return System.Threading.Tasks.Task.FromResult(ToolResult.Failure(e.Message));}}
}
