/*
 * Runs one simulator trial from start to finish against a PLC simulation runtime whose API
 * assembly is loaded and called only through reflection. The constructor resolves the manager and
 * instance types. Prova registers a fresh instance under a random name with a new storage folder,
 * optionally loads a memory archive, powers on, optionally starts the program and executes the
 * plan's steps. The fields holding the instance, its ID, name and storage are set by Prova and
 * then rechecked by CheckOwn before nearly every SDK call, so no helper that reads them can run
 * before registration. The report file api.json is rewritten after each phase, and the finally
 * block powers off, archives memory on success and unregisters the instance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Zalvoro.V2.Plcsim.Ponte {
 /// <summary>
 /// Dispose only disposes the SDK instance object if it implements IDisposable; Prova's finally
 /// block normally clears it after unregistering.
 /// </summary>
 sealed class BancoSdk:IDisposable{
  readonly System.Reflection.Assembly api;
  readonly Type manager;
  readonly Type instanceType;
  readonly string dll;
  /// <summary>
  /// Null until RegisterInstance returns and again after UnregisterInstance; Get, Set and Call all
  /// dereference it.
  /// </summary>
  object instance;
  /// <summary>
  /// ownName, storage and ownId are the identity that CheckOwn compares against the live instance
  /// and the manager's registry.
  /// </summary>
  string ownName;
  string storage;
  int ownId;
  internal BancoSdk(){
   dll=System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFilesX86),"Siemens","PLCSIMADV","API","7.0","Siemens.Simatic.Simulation.Runtime.Api.x64.dll");
   if(!System.IO.File.Exists(dll))throw new InvalidOperationException("SDK PLCSIM Advanced 7.0 x64 assente nel percorso Siemens. Nessun fallback a PLC o altro simulatore.");
   // The assembly path is checked for network prefixes and reparse points before LoadFrom, so it
   // is not loaded through a link.
   NoLinks(dll);
   api=System.Reflection.Assembly.LoadFrom(dll);
   // Passing true makes GetType throw when the type is absent, so a mismatched SDK fails in the
   // constructor rather than mid-trial.
   manager=api.GetType("Siemens.Simatic.Simulation.Runtime.SimulationRuntimeManager",true);
   instanceType=api.GetType("Siemens.Simatic.Simulation.Runtime.IInstance",true);
  }
  object GetManager(string name){return manager.GetProperty(name).GetValue(null,null);}
  object Get(string name){return instanceType.GetProperty(name).GetValue(instance,null);}
  void Set(string name,object value){instanceType.GetProperty(name).SetValue(instance,value,null);}
  /// <summary>
  /// The overload is chosen from the runtime types of the arguments, so callers pass uint values
  /// (chunk results, 30000u) to hit uint parameters; a null argument would throw on GetType.
  /// </summary>
  object Call(string name,params object[] args){var m=instanceType.GetMethod(name,args.Select(a=>a.GetType()).ToArray());if(m==null)throw new InvalidOperationException("API qualificata mancante: "+name);return m.Invoke(instance,args);}
  string Network{get{return Convert.ToString(GetManager("NetworkMode"));}}
  object[] Infos(){return ((Array)GetManager("RegisteredInstanceInfo")).Cast<object>().ToArray();}
  static object Field(object o,string name){return o.GetType().GetField(name).GetValue(o);}
  internal object Inventario(){return new {sdk=dll,sha256= Hash(dll),versione= FileVersionInfo.GetVersionInfo(dll).FileVersion,versione_simulatore= Convert.ToUInt32(GetManager("Version")),rete= Network,softbus=Network=="Softbus",istanze_registrate=Infos().Select(i=>new{id=Field(i,"ID"),nome=Field(i,"Name")}).ToArray(),limite="Inventario del manager locale: nessun aggancio a istanze. Richiesto Softbus globale; il banco non cambia rete, adattatori o licenze."};}
  void CheckNetwork(){if(Network!="Softbus")throw new InvalidOperationException("PLCSIM usa "+Network+": banco bloccato prima di ogni effetto. Serve PLCSIM/Softbus selezionato dall'utente. La scelta e' globale; non modificarla durante la prova.");}
  /// <summary>
  /// The registry must hold exactly one entry matching both ID and name; zero or duplicates are
  /// rejected.
  /// </summary>
  void CheckOwn(bool checkNetwork=true){if(instance==null||Convert.ToInt32(Get("ID"))!=ownId||Convert.ToString(Get("Name"))!=ownName)throw new InvalidOperationException("Identita dell'istanza Zalvoro cambiata: operazione rifiutata.");if(Infos().Count(i=>Convert.ToInt32(Field(i,"ID"))==ownId&&Convert.ToString(Field(i,"Name"))==ownName)!=1)throw new InvalidOperationException("Istanza propria non piu registrata univocamente.");
    // Paths are compared after GetFullPath, trimming trailing backslashes and ignoring case, and
    // storage is rechecked for links on every call. Cleanup passes false so it can still power off
    // if the global network mode changed; the interface check is skipped while the CPU is Off.
    if(!string.Equals(System.IO.Path.GetFullPath(Convert.ToString(Get("StoragePath"))).TrimEnd('\\'),storage.TrimEnd('\\'),StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Storage dell'istanza cambiato: operazione rifiutata.");NoLinks(storage);if(checkNetwork){CheckNetwork();if(Convert.ToString(Get("OperatingState"))!="Off"&&Convert.ToString(Get("CommunicationInterface"))!="Softbus")throw new InvalidOperationException("L'istanza propria non usa Softbus: operazione rifiutata.");}
  }
  /// <summary>
  /// Requires a plan, a project ID and a plan hash; the trial directory must already exist.
  /// </summary>
  internal object Prova(Richiesta r){
   if(r.Piano==null||string.IsNullOrWhiteSpace(r.ProjectId)||string.IsNullOrWhiteSpace(r.PianoSha256))throw new ArgumentException("Identita commessa e piano obbligatori.");
   // An existing api.json or memoria entry means this directory was already used, so the trial
   // refuses to run instead of reusing results or storage.
   r.Piano.Verifica();string dir=System.IO.Path.GetFullPath(r.DirectoryProva);NoLinks(dir);if(!System.IO.Directory.Exists(dir))throw new ArgumentException("Directory prova deve essere predisposta dal servizio.");string reportFile=System.IO.Path.Combine(dir,"api.json");if(System.IO.File.Exists(reportFile))throw new InvalidOperationException("Questa prova ha gia un risultato: nessun replay.");storage=System.IO.Path.Combine(dir,"memoria");if(System.IO.Directory.Exists(storage)||System.IO.File.Exists(storage))throw new InvalidOperationException("Storage esistente: nessuna istanza viene riutilizzata.");
   // The "N" format gives 32 hex digits without dashes, making the name unique per trial.
   ownName="Zalvoro_"+Guid.NewGuid().ToString("N");
   var started=DateTimeOffset.UtcNow;var watch=Stopwatch.StartNew();var steps=new List<object>();string state="preparazione";string error=null;string cleanup="non_necessaria";object inventory=null;string cpuType=null;string article=null;string controllerName=null;string license=null;string powerResult=null;bool programStarted=false;
   // These flags let the catch and finally blocks tell a blocked trial (nothing created) from an
   // uncertain one (creation attempted, identity never read) and decide what cleanup is owed.
   bool registered=false;bool createAttempted=false;bool eventRegistered=false;int completedCycles=0;
   // The closure reads the captured locals at call time, so each write records current progress;
   // the final archive's hash is recomputed whenever that zip exists.
   Func<object> report=()=>new{diagnostico=1,id_commessa=r.ProjectId,piano_sha256=r.PianoSha256,nome_piano=r.Piano.Nome,inizio=started.ToString("O"),aggiornato=DateTimeOffset.UtcNow.ToString("O"),durata_ms=watch.ElapsedMilliseconds,stato=state,errore=error,pulizia=cleanup,inventario=inventory,sdk=ownName,istanza_id=(registered?(int?)ownId:null),storage=storage,cpu_richiesta=cpuType,articolo_piano=r.Piano.ArticoloCpu,articolo_osservato=article,controllore=controllerName,licenza=license,esito_power_on=powerResult,archivio_sha256=r.Piano.Sha256Archivio,formato_memoria=r.Piano.FormatoMemoria,avvio_programma=r.Piano.AvviaProgramma,programma_avviato=programStarted,archivio_finale=System.IO.File.Exists(System.IO.Path.Combine(dir,"memoria-finale.zip"))?"memoria-finale.zip":null,archivio_finale_sha256=System.IO.File.Exists(System.IO.Path.Combine(dir,"memoria-finale.zip"))?Hash(System.IO.Path.Combine(dir,"memoria-finale.zip")):null,modalita=r.Piano.AvviaProgramma?"comportamento_programma_in_simulatore":"trasporto_su_istanza_vuota_non_prova_logica",runtime_external_execution=true,gia_riutilizzabile=false,cicli_completati=completedCycles,passi=steps};
   Action write=()=>Program.Salva(reportFile,report());
   // Cancellation works by creating a file named annulla in the trial directory; the time budget
   // is measured by the same stopwatch as the whole trial.
   Action tick=()=>{if(System.IO.File.Exists(System.IO.Path.Combine(dir,"annulla")))throw new OperationCanceledException("Prova annullata: nessun replay automatico.");if(watch.ElapsedMilliseconds>=r.Piano.TimeoutMs)throw new TimeoutException("Budget temporale del piano esaurito.");};
   Action opCheck=()=>{tick();CheckOwn(true);};
   // Clamps a requested timeout to the remaining budget, at least 1: with TimeoutMs 10000 and 9200
   // ms elapsed, a request of 10000 becomes 800.
   Func<int,uint> chunk=requested=>{opCheck();return (uint)Math.Max(1,Math.Min(requested,r.Piano.TimeoutMs-watch.ElapsedMilliseconds));};
   // Written before the try so a report exists even if the inventory or the network check throws.
   write();
   try{
    inventory= Inventario();write();CheckNetwork();
    if(!string.IsNullOrEmpty(r.Piano.ArchivioMemoria))ValidateArchive(r.Archivio,r.Piano.Sha256Archivio,dir);
    // createAttempted is set before RegisterInstance so a throw inside registration is reported as
    // uncertain, not blocked.
    tick();CheckNetwork();System.IO.Directory.CreateDirectory(storage);state="registrazione_in_corso";write();createAttempted=true;
    // Without a CPU article the one-string overload is used; otherwise the article is passed first
    // and the name second.
    instance=string.IsNullOrEmpty(r.Piano.ArticoloCpu)?manager.GetMethod("RegisterInstance",new[]{typeof(string)}).Invoke(null,new object[]{ownName}):manager.GetMethod("RegisterInstance",new[]{typeof(string),typeof(string)}).Invoke(null,new object[]{r.Piano.ArticoloCpu,ownName});
    ownId=Convert.ToInt32(Get("ID"));registered=true;
    // StoragePath is set only after the returned name is confirmed, then CheckOwn verifies that
    // the SDK reports the same path.
    if(Convert.ToString(Get("Name"))!=ownName)throw new InvalidOperationException("RegisterInstance ha restituito un nome inatteso.");CheckNetwork();Set("StoragePath",storage);CheckOwn(true);state="registrata";cleanup="pendente";write();
    if(!string.IsNullOrEmpty(r.Piano.ArchivioMemoria)){opCheck();
     // Two memory formats: archivio_plcsim is restored by the SDK, any other value is unzipped
     // into storage and must contain a SIMATIC_MC folder.
     if(r.Piano.FormatoMemoria=="archivio_plcsim"){Call("RetrieveStorage",new object[]{r.Archivio});}
     else{System.IO.Compression.ZipFile.ExtractToDirectory(r.Archivio,storage);if(!System.IO.Directory.Exists(System.IO.Path.Combine(storage,"SIMATIC_MC")))throw new InvalidOperationException("La memoria esportata da TIA non contiene SIMATIC_MC.");}
     CheckOwn(true);
    }
    state="accensione_in_corso";write();
    // License, CPU type, article and controller are read before the power code is judged, so they
    // appear in the report even when PowerOn fails.
    var power=Call("PowerOn",new object[]{chunk(r.Piano.TimeoutMs)});powerResult=Convert.ToString(power);license=Convert.ToString(Get("LicenseStatus"));cpuType=Convert.ToString(Get("CPUType"));article=Convert.ToString(Get("ArticleNumber"));controllerName=Convert.ToString(Get("ControllerName"));CheckOwn(true);
    if(Convert.ToInt32(power)<0)throw new InvalidOperationException("PowerOn: "+power);
    if(!string.IsNullOrEmpty(r.Piano.ArticoloCpu)&&article!=r.Piano.ArticoloCpu)throw new InvalidOperationException("Articolo CPU osservato diverso dal piano: richiesto "+r.Piano.ArticoloCpu+", osservato "+article);
    // Any state outside these four, including Off or Booting, counts as a failed power-on.
    if(!new[]{"Stop","Run","Freeze","Hold"}.Contains(Convert.ToString(Get("OperatingState"))))throw new InvalidOperationException("Accensione non confermata dallo stato del simulatore.");
    bool usaCicli=r.Piano.Passi.Any(p=>p.Azione=="cicli");
    if(r.Piano.AvviaProgramma){
     if(usaCicli){
      // Plans with cycle steps switch to single-step mode and subscribe to sync-point events;
      // eventRegistered tells cleanup to unsubscribe.
      Set("OperatingMode",Enum.Parse(api.GetType("Siemens.Simatic.Simulation.Runtime.EOperatingMode"),"SingleStep_C"));
      Call("RegisterOnSyncPointReachedEvent");eventRegistered=true;
      opCheck();CheckCode(Call("Run"),"Run");
      // In single-step mode Run is followed by a wait for the first sync point, which must be a
      // valid single cycle event.
      ValidateSync(Call("WaitForOnSyncPointReachedEvent",new object[]{chunk(r.Piano.TimeoutMs)}));
     } else {opCheck();CheckCode(Call("Run",new object[]{chunk(r.Piano.TimeoutMs)}),"Run");}
     if(!new[]{"Run","Freeze"}.Contains(Convert.ToString(Get("OperatingState"))))throw new InvalidOperationException("Avvio del programma non confermato dallo stato del simulatore.");
     programStarted=true;
    }
    state="esecuzione";write();
    // A placeholder step marked in_corso is written first, so a crash mid-step still leaves a
    // record of which step was running.
    foreach(var p in r.Piano.Passi){opCheck();var start=watch.ElapsedMilliseconds;int[] obtained=null;bool pass=true;object eventInfo=null;int index=steps.Count;steps.Add(new{n= index,nome= p.Nome,azione= p.Azione,stato="in_corso",at=DateTimeOffset.UtcNow.ToString("O")});write();
     // Values are cast to byte, so anything outside 0..255 wraps (300 becomes 44) and the readback
     // comparison then fails.
     if(p.Azione=="input"){var area=Get("InputArea");var areaType=api.GetType("Siemens.Simatic.Simulation.Runtime.IIOArea");var bytes=p.Valori.Select(v=>(byte)v).ToArray();var written=(long)Convert.ToUInt32(areaType.GetMethod("WriteBytes",new[]{typeof(uint),typeof(byte[])}).Invoke(area,new object[]{(uint)p.Offset,bytes}));if(written!=bytes.Length)throw new InvalidOperationException("Scrittura ingressi parziale.");obtained=Read(p);pass=obtained.SequenceEqual(p.Valori);}
     else if(p.Azione=="attesa"){while(watch.ElapsedMilliseconds-start<p.DurataMs){opCheck();System.Threading.Thread.Sleep((int)Math.Min(20,p.DurataMs-(watch.ElapsedMilliseconds-start)));}}
     else if(p.Azione=="asserzione"){while(true){opCheck();obtained=Read(p);pass=obtained.SequenceEqual(p.Valori);if(pass||watch.ElapsedMilliseconds-start>=p.TimeoutMs)break;System.Threading.Thread.Sleep(10);}}
     else if(p.Azione=="cicli"){
      for(int sequence=0;sequence<p.Cicli;sequence++){
       // Each cycle checks the step's own timeout; chunk additionally caps the wait by the plan's
       // remaining budget.
       if(watch.ElapsedMilliseconds-start>=p.TimeoutMs)throw new TimeoutException("Timeout dei cicli del passo.");opCheck();
       Call("RunToNextSyncPoint");
       var sync=Call("WaitForOnSyncPointReachedEvent",new object[]{chunk((int)(p.TimeoutMs-(watch.ElapsedMilliseconds-start)))});ValidateSync(sync);
       // After every sync point the CPU must be frozen, otherwise the cycle is rejected.
       if(Convert.ToString(Get("OperatingState"))!="Freeze")throw new InvalidOperationException("Evento ciclo inatteso: CPU non congelata.");
       completedCycles++;eventInfo=new{counter_simulatore=Field(sync,"SyncPointCount"),punto_id=Field(sync,"Id"),cicli_completati=completedCycles,tempo_dall_ultimo_stesso_punto_ns=Field(sync,"TimeSinceSameSyncPoint_ns")};}
     }
     else {opCheck();var op=p.Azione=="run"?"Run":"Stop";CheckCode(Call(op,new object[]{chunk(r.Piano.TimeoutMs)}),op);if(Convert.ToString(Get("OperatingState"))!=op)throw new InvalidOperationException("Stato "+op+" non raggiunto dalla CPU virtuale.");}
     opCheck();
     // Replaces the placeholder with the full result; obtained stays null for wait, cycle and
     // run/stop steps, which are marked non_applicabile.
     steps[index]=new{n=index,nome=p.Nome,azione=p.Azione,area=p.Area,offset=p.Offset,attesi=p.Valori,ottenuti=obtained,stato=pass?"superato":"fallito",fonte= obtained==null?"non_applicabile":"SDK_PLCSIM_locale",at=DateTimeOffset.UtcNow.ToString("O"),elapsed_ms=watch.ElapsedMilliseconds-start,stato_operativo=Convert.ToString(Get("OperatingState")),@event=eventInfo};write();
     // Thrown after the failed result is saved, so the report holds both expected and obtained
     // values.
     if(!pass)throw new InvalidOperationException("Asserzione fallita al passo "+index+": atteso "+string.Join(",",p.Valori)+", ottenuto "+string.Join(",",obtained));
    }
    // Reached only when every step passed; the catch below labels failures annullata or fallita
    // once registered, otherwise incerta or bloccata.
    state="superata";
   }catch(Exception ex){error=ex.GetBaseException().Message;state=!registered?(createAttempted?"incerta":"bloccata"):(ex.GetBaseException() is OperationCanceledException?"annullata":"fallita");if(createAttempted&&!registered)cleanup="incerta_registrazione_senza_identita_confermata";}
   finally{
    if(registered){
     try{
      // Cleanup skips the network checks so shutdown proceeds even if the global mode changed
      // during the trial.
      CheckOwn(false);
      // A failure to unsubscribe is appended to any existing error and only downgrades a
      // successful state.
      if(eventRegistered){try{Call("UnregisterOnSyncPointReachedEvent");}catch(Exception ex){error=(error==null?"":error+" | ")+"Rimozione evento ciclo fallita: "+ex.GetBaseException().Message;if(state=="superata")state="fallita_pulizia_eventi";}}
      // Waits up to 30 s, polling every 100 ms, for the CPU to leave Booting or ShuttingDown
      // before powering off.
      var wait=Stopwatch.StartNew();while(new[]{"Booting","ShuttingDown"}.Contains(Convert.ToString(Get("OperatingState")))){cleanup="attesa_stato_gestibile";write();CheckOwn(false);if(wait.ElapsedMilliseconds>=30000)throw new TimeoutException("Transizione CPU non terminata nella finestra di pulizia.");System.Threading.Thread.Sleep(100);}
      if(Convert.ToString(Get("OperatingState"))!="Off")Call("PowerOff",new object[]{30000u});CheckOwn(false);if(Convert.ToString(Get("OperatingState"))!="Off")throw new InvalidOperationException("Spegnimento non confermato.");
      // Memory is archived only for a successful trial, and only after the instance is confirmed
      // Off.
      if(state=="superata"){try{Call("ArchiveStorage",new object[]{System.IO.Path.Combine(dir,"memoria-finale.zip")});}catch(Exception ex){error="Prove eseguite ma archivio finale fallito: "+ex.GetBaseException().Message;state="fallita_archiviazione";}}
      // After unregistering, any registry entry matching either the ID or the name counts as
      // unconfirmed removal.
      CheckOwn(false);Call("UnregisterInstance");instance=null;if(Infos().Any(i=>Convert.ToInt32(Field(i,"ID"))==ownId||Convert.ToString(Field(i,"Name"))==ownName))throw new InvalidOperationException("Deregistrazione dell'istanza propria non confermata dal manager.");cleanup="spenta_e_deregistrata";
     }catch(Exception ex){cleanup="incerta: "+ex.GetBaseException().Message;if(state=="superata")state="incerta";}
    }
    // Always rewrites the report so the final state and cleanup outcome are saved even when
    // cleanup threw.
    write();
   }
   return report();}
  int[] Read(PassoPlcsim p){CheckOwn(true);var area=Get(p.Area=="I"?"InputArea":p.Area=="M"?"MarkerArea":"OutputArea");var data=(byte[])api.GetType("Siemens.Simatic.Simulation.Runtime.IIOArea").GetMethod("ReadBytes",new[]{typeof(uint),typeof(uint)}).Invoke(area,new object[]{(uint)p.Offset,(uint)p.Valori.Length});if(data.Length!=p.Valori.Length)throw new InvalidOperationException("Lettura parziale dal simulatore.");return data.Select(v=>(int)v).ToArray();}
  /// <summary>
  /// Accepts only an event with error code 0, exactly one sync point since the last event, and an
  /// Id of 0 or ushort.MaxValue.
  /// </summary>
  static void ValidateSync(object sync){if(Convert.ToInt32(Field(sync,"ErrorCode"))!=0)throw new InvalidOperationException("Evento ciclo fallito: "+Field(sync,"ErrorCode"));if(Convert.ToUInt32(Field(sync,"SyncPointCount"))!=1)throw new InvalidOperationException("Evento ciclo inatteso: richiesto esattamente un punto dall'ultimo evento.");uint id=Convert.ToUInt32(Field(sync,"Id"));if(id!=0&&id!=ushort.MaxValue)throw new InvalidOperationException("Evento ricevuto da un punto diverso dal controllo ciclo: "+id);}
  /// <summary>
  /// A null result is accepted because invoking a void method returns null; any nonzero code fails.
  /// </summary>
  static void CheckCode(object code,string operation){if(code!=null&&Convert.ToInt32(code)!=0)throw new InvalidOperationException(operation+": "+code);}
  static void ValidateArchive(string file,string sha,string dir){
   // The prefix includes a trailing backslash so a sibling directory that shares the name's start
   // does not pass; the hash comparison ignores case.
   if(string.IsNullOrWhiteSpace(file)||!System.IO.File.Exists(file))throw new ArgumentException("Archivio memoria assente.");NoLinks(file);if(!System.IO.Path.GetFullPath(file).StartsWith(dir.TrimEnd('\\')+"\\",StringComparison.OrdinalIgnoreCase))throw new ArgumentException("Il servizio deve congelare l'archivio nella directory della prova.");if(!Hash(file).Equals(sha,StringComparison.OrdinalIgnoreCase))throw new ArgumentException("SHA256 dell'archivio memoria diverso dal piano.");
   using(var a=System.IO.Compression.ZipFile.OpenRead(file)){
    LimitiArchivioPlcsim.Verifica(0,a.Entries.Count);
    // The first pass uses declared sizes; the subtraction form keeps total below 2 GiB without
    // overflowing when adding e.Length.
    long total=0;foreach(var e in a.Entries){var name=e.FullName.Replace('\\','/'); if(name.StartsWith("/")||name.Contains(":")||name.Split('/').Any(x=>x=="..")||(e.ExternalAttributes>>16&61440)==40960)throw new ArgumentException("Archivio memoria contiene un percorso non ammesso.");if(e.Length>2147483648L-total)throw new ArgumentException("Archivio memoria oltre 2 GiB decompressi.");total+=e.Length;LimitiArchivioPlcsim.Verifica(total,a.Entries.Count);}
    // The second pass decompresses every entry and counts the bytes actually produced, because
    // declared lengths may differ from the real data.
    total=0;var buffer=new byte[65536];foreach(var e in a.Entries){using(var s=e.Open()){int n;while((n=s.Read(buffer,0,buffer.Length))!=0){total+=n;LimitiArchivioPlcsim.Verifica(total,a.Entries.Count);}}}
   }
  }
  /// <summary>
  /// Rejects UNC paths, then walks from the full path up to its root, checking each existing
  /// component for a reparse point; components that do not exist are skipped.
  /// </summary>
  static void NoLinks(string file){var full=System.IO.Path.GetFullPath(file);if(full.StartsWith("\\\\",StringComparison.Ordinal))throw new ArgumentException("Percorsi di rete non ammessi nel banco locale.");for(var current=full;!string.IsNullOrEmpty(current);current=System.IO.Path.GetDirectoryName(current)){if((System.IO.File.Exists(current)||System.IO.Directory.Exists(current))&&(System.IO.File.GetAttributes(current)&System.IO.FileAttributes.ReparsePoint)!=0)throw new ArgumentException("Collegamenti o giunzioni non ammessi: "+current);}}
  /// <summary>
  /// Returns 64 lowercase hex characters without dashes, the form compared against the plan's hash.
  /// </summary>
  static string Hash(string file){using(var sha=System.Security.Cryptography.SHA256.Create())using(var s=System.IO.File.OpenRead(file))return BitConverter.ToString(sha.ComputeHash(s)).Replace("-","").ToLowerInvariant();}
  public void Dispose(){var d=instance as IDisposable;if(d!=null)d.Dispose();}
}}
