/*
 * Reports which engineering and development tools look installed on the local machine, using
 * read-only evidence: registry hints, files at fixed paths under special folders, and executables
 * in PATH directories. ExecuteAsync checks the arguments and then feeds every source into one
 * Raccolta. Raccolta records evidence per catalog ID, reads each file path once and collects read
 * errors instead of failing. The evidence of each product is then sorted and returned either as a
 * three-item summary per product or as one page of detail. All file and registry access goes
 * through IFonteInventarioSoftware, so another source can be passed to the constructor.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Tools;

public sealed class InventarioSoftwareTool : IToolHandler
{
    /// <summary>
    /// Catalog order sets the order of products in the output and the set of IDs accepted for
    /// "prodotto".
    /// </summary>
    private static readonly (string Id, string Nome)[] Catalogo =
    [
        ("tia","Siemens TIA Portal / STEP 7"),("openness","Siemens TIA Openness"),("plcsim_advanced","Siemens PLCSIM Advanced"),
        ("wincc","Siemens WinCC"),("twincat","Beckhoff TwinCAT"),("codesys","CODESYS"),("studio5000","Rockwell Studio 5000 / Logix Designer"),
        ("logix_sdk","Rockwell Logix Designer SDK"),("machine_expert","Schneider EcoStruxure Machine Expert / SoMachine"),
        ("control_expert","Schneider Control Expert / Unity Pro"),("dotnet",".NET"),("node","Node.js"),("python","Python"),("git","Git"),("powershell","PowerShell")
    ];
    /// <summary>
    /// The first ten entries, up to control_expert, are the industrial ones: on a non-Windows
    /// source, when they have no evidence they report non_esaminato_su_questa_piattaforma instead
    /// of non_rilevato_nei_percorsi_noti.
    /// </summary>
    private static readonly HashSet<string> Industriali = Catalogo.Take(10).Select(c => c.Id).ToHashSet(StringComparer.Ordinal);

    private readonly IClockSource _clock;
    private readonly IFonteInventarioSoftware _fonte;
    public InventarioSoftwareTool(IClockSource clock, IFonteInventarioSoftware? fonte = null)
    {
        _clock = clock;
        _fonte = fonte ?? new FonteInventarioSoftwareLocale();
        Definition = new ToolDefinition("inventario_software", "Rileva software di engineering e strumenti di sviluppo tramite file, versioni e voci di registro locali. Senza argomenti restituisce un riepilogo dei 15 prodotti con al massimo 3 evidenze ciascuno, privilegiando file noti. Per tutte le evidenze indica prodotto e continua con prossimoOffset finche' e' nullo; totaleEvidenze conta quelle osservate. Non avvia programmi, servizi o installer, non legge account/licenze e non si collega a PLC. Non rilevato significa soltanto assente dai percorsi noti esaminati; un file presente non prova licenza, connessione o qualifica.", EffectClass.ReadOnlyAnalysis,
            [new("prodotto","string","ID da approfondire: tia, openness, plcsim_advanced, wincc, twincat, codesys, studio5000, logix_sdk, machine_expert, control_expert, dotnet, node, python, git, powershell. Ometti per il riepilogo.", false),new("offset","integer","Solo nel dettaglio: numero di evidenze da saltare, da zero. Default 0.", false),new("limite","integer","Solo nel dettaglio: dimensione pagina da 1 a 100. Default 25.", false)]);
    }
    public ToolDefinition Definition { get; }
    /// <summary>
    /// The fingerprint is empty whatever the project or arguments.
    /// </summary>
    public string TargetFingerprint(Project project, JsonElement arguments) => "";
    public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        // Cancellation is checked before any work, and arguments that are not an object return a
        // failure instead of throwing.
        ct.ThrowIfCancellationRequested(); if(a.ValueKind!=JsonValueKind.Object){return Task.FromResult(ToolResult.Failure("Gli argomenti devono essere un oggetto JSON."));}
        string prodotto; int offset, limite;
        try
        {
            // "prodotto" is trimmed and lowercased, so " TIA " matches "tia"; a non-string value
            // fails, and an absent one gives "" which means summary.
            prodotto=a.TryGetProperty("prodotto",out var x)?x.ValueKind==JsonValueKind.String?(x.GetString()??"").Trim().ToLowerInvariant():throw new Args.BadArgumentException("prodotto deve essere un ID testuale del catalogo."):"";
            offset=a.TryGetProperty("offset",out _)?Args.Int(a,"offset"):0;
            limite=a.TryGetProperty("limite",out _)?Args.Int(a,"limite"):25;
        }
        catch(Args.BadArgumentException ex){return Task.FromResult(ToolResult.Failure(ex.Message));}
        if(prodotto.Length>0&&!Catalogo.Any(c=>c.Id==prodotto)){return Task.FromResult(ToolResult.Failure("prodotto non riconosciuto. Usa uno degli ID restituiti dal riepilogo."));}
        if(offset<0||limite is<1 or>100){return Task.FromResult(ToolResult.Failure("offset deve essere almeno 0; limite deve essere compreso tra 1 e 100."));}
        // Mere presence of offset or limite without prodotto is refused, even "offset": 0.
        if(prodotto.Length==0&&(a.TryGetProperty("offset",out _)||a.TryGetProperty("limite",out _))){return Task.FromResult(ToolResult.Failure("Per paginare le evidenze indica anche prodotto; senza prodotto si ottiene il riepilogo."));}

        // A new Raccolta on each call means nothing is cached, so every call rereads the current
        // state.
        var r=new Raccolta(_fonte, ct);
        foreach(var reg in r.LeggiRegistro())
        {
            // Registry entries whose name maps to no catalog ID are skipped.
            var id=Identifica(reg.Nome); if(id is null){continue;}
            // Entries flagged SoloPercorsoDaVerificare add no registry evidence; their folder is
            // only probed for files, both for the identified ID and for openness.
            if(!reg.SoloPercorsoDaVerificare)
            {
                // A non-local folder is stored as an empty path.
                r.Aggiungi(id,new("registro",Locale(reg.Cartella)?reg.Cartella:"",reg.Versione,reg.Origine,reg.Nome+": registrazione osservata, installazione e licenza non verificate."));
            }
            var icona=PercorsoIcona(reg.Icona); if(icona is not null){r.ProvaFile(id,icona,"DisplayIcon: file indicato dal registro, puo' essere un launcher o un'icona.");}
            if(Locale(reg.Cartella)){EsaminaInstallazione(r,id,reg.Cartella);if(reg.SoloPercorsoDaVerificare){EsaminaInstallazione(r,"openness",reg.Cartella);}}
        }
        if(_fonte.Windows)
        {
            // When the two Program Files folders resolve to the same path, ignoring case, it is
            // scanned once.
            foreach(var pf in new[]{_fonte.Cartella(Environment.SpecialFolder.ProgramFiles),_fonte.Cartella(Environment.SpecialFolder.ProgramFilesX86)}.Where(Locale).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                foreach(var s7 in r.Cartelle(Path.Combine(pf,"Siemens","Automation"),"Portal V*")){EsaminaInstallazione(r,"tia",s7);}
                // A PLCSIM* folder counts as plcsim_advanced only when its name contains "ADV" in
                // any case.
                foreach(var s7 in r.Cartelle(Path.Combine(pf,"Siemens","Automation"),"PLCSIM*")){var n=Path.GetFileName(s7);if(n.Contains("ADV",StringComparison.OrdinalIgnoreCase)){EsaminaInstallazione(r,"plcsim_advanced",s7);}}
                foreach(var cs in r.Cartelle(pf,"CODESYS*")){EsaminaInstallazione(r,"codesys",cs);}
                foreach(var se in r.Cartelle(Path.Combine(pf,"Schneider Electric"),"*"))
                {
                    // Identifica is reused on folder names; only machine_expert and control_expert
                    // folders are kept, and each is scanned both directly and through its V*
                    // subfolders.
                    var nome=Path.GetFileName(se); var id=Identifica(nome); if(id is not ("machine_expert"or"control_expert")){continue;}
                    EsaminaInstallazione(r,id,se);
                    foreach(var v in r.Cartelle(se,"V*")){EsaminaInstallazione(r,id,v);}
                }
                EsaminaInstallazione(r,"studio5000",Path.Combine(pf,"Rockwell Software","Studio 5000","Logix Designer"));
                foreach(var v in r.Cartelle(Path.Combine(pf,"Rockwell Software","Studio 5000","Logix Designer","ENU"),"v*")){EsaminaInstallazione(r,"studio5000",v);}
                EsaminaInstallazione(r,"logix_sdk",Path.Combine(pf,"Rockwell Software","Logix Designer SDK"));
                EsaminaInstallazione(r,"wincc",Path.Combine(pf,"Siemens","WinCC"));
                EsaminaInstallazione(r,"dotnet",Path.Combine(pf,"dotnet"));
                EsaminaInstallazione(r,"node",Path.Combine(pf,"nodejs"));
                EsaminaInstallazione(r,"git",Path.Combine(pf,"Git"));
                foreach(var v in r.Cartelle(Path.Combine(pf,"PowerShell"),"*")){EsaminaInstallazione(r,"powershell",v);}
            }
            var windows=_fonte.Cartella(Environment.SpecialFolder.Windows);
            // The twincat probe uses the root of the drive holding the Windows folder, e.g. C:\
            // plus TwinCAT\3.1.
            if(Locale(windows)){EsaminaInstallazione(r,"powershell",Path.Combine(windows,"System32","WindowsPowerShell","v1.0"));var drive=Path.GetPathRoot(windows);if(drive is not null){EsaminaInstallazione(r,"twincat",Path.Combine(drive,"TwinCAT","3.1"));}}
            var locale=_fonte.Cartella(Environment.SpecialFolder.LocalApplicationData);
            if(Locale(locale)){foreach(var v in r.Cartelle(Path.Combine(locale,"Programs","Python"),"Python*")){EsaminaInstallazione(r,"python",v);}}
        }
        // Command names probed in each PATH folder; on Windows ".exe" is added, so python gives
        // python.exe and python3.exe.
        var commands=new Dictionary<string,string[]>{["dotnet"]=["dotnet"],["node"]=["node"],["python"]=["python","python3"],["git"]=["git"],["powershell"]=_fonte.Windows?["powershell","pwsh"]:["pwsh"]};
        // PATH folders are filtered to local ones, deduplicated and sorted, so the probe order and
        // the resulting details stay the same between calls.
        foreach(var dir in _fonte.CartellePath().Where(Locale).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal))
        foreach(var (id,comandi) in commands){foreach(var cmd in comandi){r.ProvaFile(id,Path.Combine(dir,cmd+(_fonte.Windows?".exe":"")),"File dal PATH; non avviato, puo' essere un launcher o alias.");}}
        var riepilogo=prodotto.Length==0;
        var prodotti=Catalogo.Where(c=>riepilogo||c.Id==prodotto).Select(c=>
        {
            ct.ThrowIfCancellationRequested();
            // The sort gives a total order so pages are stable: priority ascending (known file 0,
            // PATH 1, icon 2, registry 3), then numeric version descending, then path, version,
            // origin and detail.
            var tutte=r.Evidenze[c.Id].Distinct().OrderBy(PrioritaEvidenza).ThenByDescending(e=>VersioneNumerica(e.Versione)).ThenBy(e=>e.Percorso,StringComparer.Ordinal).ThenBy(e=>e.Versione,StringComparer.Ordinal).ThenBy(e=>e.Origine,StringComparer.Ordinal).ThenBy(e=>e.Dettaglio,StringComparer.Ordinal).ToArray();
            var inizio= riepilogo?0:offset; var pagina=riepilogo?3:limite;
            // The long cast keeps inizio plus count from overflowing. With 7 items, offset 5 and
            // limite 25, 2 are visible and 7 is not below 7, so prossimo is null; with offset 0
            // and limite 3 it is 3.
            var visibili=tutte.Skip(inizio).Take(pagina).ToArray(); int? prossimo=(long)inizio+visibili.Length<tutte.Length?inizio+visibili.Length:null;
            // Any file evidence gives file_osservato and only non-file evidence gives
            // solo_registro. completo holds only for a page from 0 that holds everything.
            // improntaEvidenze hashes the whole sorted list, so a change between paged calls shows
            // up.
            return new {id=c.Id,prodotto=c.Nome,stato=tutte.Any(e=>e.Tipo=="file")?"file_osservato":tutte.Length>0?"solo_registro":!_fonte.Windows&&Industriali.Contains(c.Id)?"non_esaminato_su_questa_piattaforma":"non_rilevato_nei_percorsi_noti",totaleEvidenze=tutte.Length,offset=inizio,limite=pagina,restituite=visibili.Length,prossimoOffset=JsonSerializer.SerializeToElement(prossimo),completo=inizio==0&&visibili.Length==tutte.Length,improntaEvidenze=Fingerprint.Of(JsonSerializer.Serialize(tutte)),rilevazioni=visibili};
        }).ToArray();
        // completezzaLettura is false as soon as any read error was recorded.
        return Task.FromResult(ToolResult.Success(new {osservatoAlUtc=_clock.Now,sistema=_fonte.Piattaforma,vista=riepilogo?"riepilogo":"dettaglio",prodotti,istruzioneContinuazione="Per continuare usa prodotto=id e offset=prossimoOffset (limite massimo 100). Ordine: file noti/API/SDK, file PATH, file indicati come icona, registro; versione numerica decrescente, poi percorso e fonte. Ogni chiamata rilegge lo stato corrente: se improntaEvidenze cambia, ricomincia da offset 0. I conteggi riguardano le evidenze osservate, non le installazioni.",qualificabilita="non_verificate",connessioni="non_verificate",localeTarget="non_verificata",incompleteExpertKnowledge=false,partialToolResult=false,letturePermessoNegato=r.Errori,completezzaLettura=r.Errori.Count==0,limitazioni="Registro installazioni selezionato e percorsi noti a profondita' fissa; PATH solo per dotnet, node, python, git e PowerShell. Collegamenti, percorsi di rete e percorsi relativi esclusi. Nessun accesso ad account, chiavi, servizi o gestori licenza. Versioni dal registro o dai metadata dei file, non da esecuzione. Un software non rilevato puo' essere installato altrove; la presenza non prova un ponte configurato o funzionante."},new Provenance(SourceKind.ToolResult,"Inventario locale: file e registro in sola lettura",_clock.Now)));
    }
    /// <summary>
    /// Only the text before the first space, '+' or '-' is parsed: "8.0.100-preview" gives 8.0.100,
    /// and unparseable text gives 0.0, which sorts last in the descending order.
    /// </summary>
    private static Version VersioneNumerica(string testo)=>Version.TryParse(testo.Split(' ','+','-')[0],out var v)?v:new(0,0);
    /// <summary>
    /// Lower wins: registry (non-file) 3, DisplayIcon file 2, PATH file 1, any other file 0.
    /// </summary>
    private static int PrioritaEvidenza(EvidenzaSoftware e)=>e.Tipo!="file"?3:e.Dettaglio.StartsWith("DisplayIcon:",StringComparison.Ordinal)?2:e.Dettaglio.StartsWith("File dal PATH;",StringComparison.Ordinal)?1:0;
    private static void EsaminaInstallazione(Raccolta r,string id,string root)
    {
        // Relative file paths per ID, written with '/' and converted to the platform separator
        // below; an unknown ID probes nothing.
        var p=id switch
        {
            "tia"=>new[]{"Bin/Siemens.Automation.Portal.exe"},
            "openness"=>new[]{"Siemens.Engineering.dll"},
            "plcsim_advanced"=>new[]{"Siemens.Simatic.PlcSim.Advanced.UserInterface.exe","bin/Siemens.Simatic.PlcSim.Advanced.UserInterface.exe","API/S7PLCSIMAdvanced.dll"},
            "wincc"=>new[]{"bin/WinCCExplorer.exe","WinCCExplorer.exe"},
            "twincat"=>new[]{"Shell/TcXaeShell.exe","Components/Base/TcXaeShell.exe","System/TcSysSrv.exe"},
            "codesys"=>new[]{"CODESYS/Common/CODESYS.exe","Common/CODESYS.exe","CODESYS.exe"},
            "studio5000"=>new[]{"Bin/LogixDesigner.exe","LogixDesigner.exe"},
            "logix_sdk"=>new[]{"RockwellAutomation.LogixDesigner.LogixProject.CSClient.dll","RockwellAutomation.LogixDesigner.CSClient.dll","dotnet/RockwellAutomation.LogixDesigner.LogixProject.CSClient.dll"},
            "machine_expert"=>new[]{"LogicBuilder.exe","LogicBuilderShell.exe","LogicBuilder/LogicBuilder.exe","Common/LogicBuilder.exe"},
            "control_expert"=>new[]{"UnityPro.exe","bin/UnityPro.exe"},
            "dotnet"=>new[]{"dotnet.exe"},"node"=>new[]{"node.exe"},"python"=>new[]{"python.exe"},"git"=>new[]{"cmd/git.exe","bin/git.exe"},"powershell"=>new[]{"powershell.exe","pwsh.exe"},_=>Array.Empty<string>()};
        foreach(var f in p){r.ProvaFile(id,Path.Combine(root,f.Replace('/',Path.DirectorySeparatorChar)),"Percorso noto; versione del file osservato, non attestazione dell'intera suite.");}
        // Under a tia or openness root, each PublicAPI folder named V plus digits only ("V17", not
        // "V17_SP1") is probed for the API dll as openness evidence.
        if(id is "tia" or "openness")
        {
            foreach(var api in r.Cartelle(Path.Combine(root,"PublicAPI"),"V*"))
            {if(Regex.IsMatch(Path.GetFileName(api),@"^V\d+$",RegexOptions.CultureInvariant)){r.ProvaFile("openness",Path.Combine(api,"Siemens.Engineering.dll"),"API "+Path.GetFileName(api)+"; compatibilita' e caricamento non verificati.");}}
        }
        // Each subfolder of sdk is probed for dotnet.dll.
        if(id=="dotnet"){foreach(var sdk in r.Cartelle(Path.Combine(root,"sdk"),"*")){r.ProvaFile(id,Path.Combine(sdk,"dotnet.dll"),"SDK in cartella "+Path.GetFileName(sdk)+"; non eseguito.");}}
    }
    internal static string? Identifica(string nome)
    {
        // Order matters because names overlap: plcsim and advanced before the rest, openness
        // before wincc and tia, and "logix designer" with "sdk" before the plain logix designer
        // test; no match returns null.
        var n=nome.ToLowerInvariant(); if(n.Contains("plcsim")&&n.Contains("advanced"))return"plcsim_advanced"; if(n.Contains("openness"))return"openness"; if(n.Contains("wincc"))return"wincc"; if(n.Contains("tia portal")||n.Contains("simatic step 7")||n.StartsWith("step 7"))return"tia"; if(n.Contains("twincat"))return"twincat"; if(n.Contains("machine expert")||n.Contains("somachine"))return"machine_expert"; if(n.Contains("control expert")||n.Contains("unity pro"))return"control_expert"; if(n.Contains("codesys"))return"codesys"; if(n.Contains("logix designer")&&n.Contains("sdk"))return"logix_sdk"; if(n.Contains("studio 5000")||n.Contains("logix designer")||n.Contains("rslogix 5000"))return"studio5000"; if(n.StartsWith("microsoft .net")||n.StartsWith(".net "))return"dotnet"; if(n.StartsWith("node.js"))return"node"; if(n.StartsWith("python "))return"python"; if(n=="git"||n.StartsWith("git version "))return"git"; if(n.StartsWith("powershell"))return"powershell"; return null;
    }
    /// <summary>
    /// Rejects blank and relative paths, including drive-relative ones like "C:foo", and paths
    /// starting with \\ or //.
    /// </summary>
    internal static bool Locale(string? path)=>!string.IsNullOrWhiteSpace(path)&&Path.IsPathFullyQualified(path)&&!path.StartsWith(@"\\",StringComparison.Ordinal)&&!path.StartsWith("//",StringComparison.Ordinal);
    private static string? PercorsoIcona(string value)
    {
        // A quoted value keeps the text between the first pair of quotes; an unquoted one drops a
        // trailing ",<integer>" icon index, so C:\App\a.exe,0 gives C:\App\a.exe.
        var e=value.Trim(); if(e.StartsWith('"')){var fine=e.IndexOf('"',1);if(fine<0){return null;}e=e[1..fine];}
        else{var c=e.LastIndexOf(',');if(c>=0&&int.TryParse(e[(c+1)..],out _)){e=e[..c];}}
        // The result must be local and end in .exe or .dll, otherwise no probe is made.
        if(!Locale(e)||(!e.EndsWith(".exe",StringComparison.OrdinalIgnoreCase)&&!e.EndsWith(".dll",StringComparison.OrdinalIgnoreCase))){return null;}
        return e;
    }
    private sealed class Raccolta(IFonteInventarioSoftware fonte, CancellationToken ct)
    {
        /// <summary>
        /// _letti holds every id|path already probed; _osservati maps the ones found to their index
        /// in that ID's list.
        /// </summary>
        private readonly HashSet<string> _letti=new(StringComparer.Ordinal);
        private readonly Dictionary<string,int> _osservati=new(StringComparer.Ordinal);
        public Dictionary<string,List<EvidenzaSoftware>> Evidenze{get;} = Catalogo.ToDictionary(c=>c.Id,_=>new List<EvidenzaSoftware>());
        public List<string> Errori{get;} = [];
        public void Aggiungi(string id,EvidenzaSoftware e)=>Evidenze[id].Add(e);
        public IndizioRegistroSoftware[] LeggiRegistro()
        {
            var raccolta=new List<IndizioRegistroSoftware>();
            // A read failure keeps the entries read so far and records an error; exceptions
            // outside LetturaFallita, cancellation among them, propagate.
            try{foreach(var item in fonte.Registro(ct)){ct.ThrowIfCancellationRequested();raccolta.Add(item);}}catch(Exception ex) when(LetturaFallita(ex)){Errori.Add("Registro: "+ex.GetType().Name+"; inventario parziale.");}
            // Sorting by origin then name makes the registry processing order deterministic.
            return raccolta.OrderBy(r=>r.Origine,StringComparer.Ordinal).ThenBy(r=>r.Nome,StringComparer.Ordinal).ToArray();
        }
        public string[] Cartelle(string root,string modello)
        {
            // A non-local root returns nothing without calling the source.
            ct.ThrowIfCancellationRequested(); if(!InventarioSoftwareTool.Locale(root)){return[];}
            try{return fonte.Sottocartelle(root,modello,ct).Order(StringComparer.Ordinal).ToArray();}catch(Exception ex) when(LetturaFallita(ex)){Errori.Add("Cartelle non esaminate: "+root+" ("+ex.GetType().Name+").");return[];}
        }
        public void ProvaFile(string id,string path,string dettaglio)
        {
            ct.ThrowIfCancellationRequested(); if(!InventarioSoftwareTool.Locale(path)){return;}
            var chiave=id+"|"+path;
            // A repeated id+path is never reread; if the earlier probe found the file and the new
            // detail has a lower priority, only the detail is replaced, e.g. PATH (1) upgraded to
            // known path (0). Indices stay valid because lists only grow.
            if(!_letti.Add(chiave)){if(_osservati.TryGetValue(chiave,out var indice)){var prima=Evidenze[id][indice];var dopo=prima with{Dettaglio=dettaglio};if(InventarioSoftwareTool.PrioritaEvidenza(dopo)<InventarioSoftwareTool.PrioritaEvidenza(prima)){Evidenze[id][indice]=dopo;}}return;}
            // The index is taken before Aggiungi, so it is the position of the new item; a null
            // result records nothing, but the key stays in _letti and is not probed again.
            try{if(fonte.File(path) is{} info){_osservati[chiave]=Evidenze[id].Count;Aggiungi(id,new("file",info.Percorso,info.Versione,"filesystem: metadata FileVersionInfo",dettaglio));}}catch(Exception ex) when(LetturaFallita(ex)){Errori.Add("File non esaminato: "+path+" ("+ex.GetType().Name+").");}
        }
        /// <summary>
        /// These exception types count as read failures to record; anything else propagates to the
        /// caller.
        /// </summary>
        private static bool LetturaFallita(Exception ex)=>ex is IOException or UnauthorizedAccessException or System.Security.SecurityException or ArgumentException or System.ComponentModel.Win32Exception;
    }
}
