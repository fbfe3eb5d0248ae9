/*
 * Drives a simulated controller entirely through reflection over the simulator runtime API
 * assembly, so every property, method and enum is looked up by name at run time. Prova registers a
 * uniquely named instance, binds it to a storage folder inside the test directory, powers it on
 * and runs the plan's steps. Its finally block always powers the instance off and unregisters it,
 * and api.json is rewritten after every phase. The fields instance, ownId, ownName and storage are
 * shared identity that CheckOwn re-verifies before almost every effect; Pulisci and Live instead
 * set instance by attaching to an existing registration by name. Static helpers parse I/Q/M
 * addresses, convert big-endian byte images, validate memory archives and reject paths that go
 * through reparse points or network shares.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.IO.Compression;

namespace Zalvoro.V2.Plcsim.Ponte {
/// <summary>
/// Each entry point reassigns instance, so one object drives one operation at a time. Dispose
/// releases only the attached interface object; it never powers off or unregisters anything.
/// </summary>
internal sealed class BancoSdk : IDisposable {
 /// <summary>
 /// Loaded once by the constructor from the fixed SDK path; every type name used below is resolved
 /// against this assembly.
 /// </summary>
 private readonly Assembly api;
 /// <summary>
 /// Static manager type: its properties and its RegisterInstance and CreateInterface methods are
 /// invoked with a null target.
 /// </summary>
 private readonly Type manager;
 /// <summary>
 /// Interface type whose members Get, Set and Call resolve; they are applied to whatever object
 /// instance currently holds.
 /// </summary>
 private readonly Type instanceType;
 private readonly string dll;
 /// <summary>
 /// Null until registration or attachment, and set back to null right after UnregisterInstance, so
 /// a later CheckOwn throws instead of touching a removed instance.
 /// </summary>
 private object instance;
 /// <summary>
 /// Together with ownId and storage, this is the identity CheckOwn compares against the live
 /// instance; all three must be set before the first CheckOwn, as Prova and Pulisci do.
 /// </summary>
 private string ownName;
 private string storage;
 private int ownId;
 /// <summary>
 /// The SDK path is fixed with no fallback. NoLinks runs before Assembly.LoadFrom so the DLL is
 /// never loaded through a junction or share, and GetType with true throws at once if either
 /// expected type is absent.
 /// </summary>
 internal BancoSdk(){ dll=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFilesX86),"Siemens","PLCSIMADV","API","7.0","Siemens.Simatic.Simulation.Runtime.Api.x64.dll"); if(!File.Exists(dll)) throw new InvalidOperationException("SDK PLCSIM Advanced 7.0 x64 assente nel percorso Siemens. Nessun fallback a PLC o altro simulatore."); NoLinks(dll); api=Assembly.LoadFrom(dll); manager=api.GetType("Siemens.Simatic.Simulation.Runtime.SimulationRuntimeManager",true); instanceType=api.GetType("Siemens.Simatic.Simulation.Runtime.IInstance",true); }
 private object GetManager(string name){ return manager.GetProperty(name).GetValue(null,null); }
 private object Get(string name){ return instanceType.GetProperty(name).GetValue(instance,null); }
 private void Set(string name,object value){ instanceType.GetProperty(name).SetValue(instance,value,null); }
 /// <summary>
 /// The overload is chosen from the runtime types of the arguments, so callers must pass exact
 /// types (30000u, not 30000). A null argument fails at a.GetType() before any lookup.
 /// </summary>
 private object Call(string name,params object[] args){ var p=instanceType.GetMethod(name,args.Select(a=>a.GetType()).ToArray()); if(p==null) throw new InvalidOperationException("API qualificata mancante: "+name); return p.Invoke(instance,args); }
 /// <summary>
 /// Read from the manager on every access rather than cached, so a network mode changed during a
 /// run is caught by the next check.
 /// </summary>
 private string Network{ get{ return Convert.ToString(GetManager("NetworkMode")); } }
 /// <summary>
 /// A fresh snapshot of all registrations on each call; the entries are structs read through Field.
 /// </summary>
 private object[] Infos(){ return ((Array)GetManager("RegisteredInstanceInfo")).Cast<object>().ToArray(); }
 /// <summary>
 /// Reads a public field by reflection; if the name does not exist, GetField returns null and the
 /// GetValue call throws.
 /// </summary>
 private static object Field(object o,string name){ return o.GetType().GetField(name).GetValue(o); }
 /// <summary>
 /// Read-only: it queries the manager and hashes the SDK file without attaching to any instance.
 /// prontoPerBancoIsolato is true only when the network mode string is exactly Softbus.
 /// </summary>
 internal object Inventario(){ return new { sdk=dll, sha256=Hash(dll), versioneFile=FileVersionInfo.GetVersionInfo(dll).FileVersion, versioneApi=Convert.ToUInt32(GetManager("Version")), modalitaRete=Network, prontoPerBancoIsolato=Network=="Softbus", istanze=Infos().Select(i=>new { id=Field(i,"ID"), nome=Field(i,"Name") }).ToArray(), nota="Inventario del manager locale: nessun aggancio a istanze. Richiesto Softbus globale; il banco non cambia rete, adattatori o licenze." }; }
 private void CheckNetwork(){ if(Network!="Softbus") throw new InvalidOperationException("PLCSIM usa "+Network+": banco bloccato prima di ogni effetto. Serve PLCSIM/Softbus selezionato dall'utente. La scelta e' globale; non modificarla durante la prova."); }
 /// <summary>
 /// Fails unless the live ID and Name match the stored identity, exactly one registration matches
 /// both, and StoragePath equals storage (case-insensitive, trailing backslashes ignored). The
 /// communication interface is checked only when the CPU is not Off. Cleanup passes false so a
 /// network change cannot block power-off and unregistration.
 /// </summary>
 private void CheckOwn(bool checkNetwork=true){ if(instance==null || Convert.ToInt32(Get("ID"))!=ownId || Convert.ToString(Get("Name"))!=ownName) throw new InvalidOperationException("Identita dell'istanza Zalvoro cambiata: operazione rifiutata."); if(Infos().Count(i=>Convert.ToInt32(Field(i,"ID"))==ownId && Convert.ToString(Field(i,"Name"))==ownName)!=1) throw new InvalidOperationException("Istanza propria non piu registrata univocamente."); if(!string.Equals(Path.GetFullPath(Convert.ToString(Get("StoragePath"))).TrimEnd('\\'),storage.TrimEnd('\\'),StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Storage dell'istanza cambiato: operazione rifiutata."); NoLinks(storage); if(checkNetwork) { CheckNetwork(); if(Convert.ToString(Get("OperatingState"))!="Off" && Convert.ToString(Get("CommunicationInterface"))!="Softbus") throw new InvalidOperationException("L'istanza propria non usa Softbus: operazione rifiutata."); } }
 /// <summary>
 /// Returns the final report object, which is the same shape as the one written to api.json;
 /// failures are recorded in it rather than thrown.
 /// </summary>
 internal object Prova(Richiesta r){
  // Refuses to run if api.json already exists or if the memoria path exists as a file or folder,
  // so every run gets a fresh instance and storage. The GUID in "N" format makes ownName match the
  // pattern Pulisci later requires.
  if(r.Piano==null || string.IsNullOrWhiteSpace(r.ProjectId) || string.IsNullOrWhiteSpace(r.PianoSha256)) throw new ArgumentException("Identita commessa e piano obbligatori."); r.Piano.Verifica(); string dir=Path.GetFullPath(r.DirectoryProva); NoLinks(dir); if(!Directory.Exists(dir)) throw new ArgumentException("Directory prova deve essere predisposta dal servizio."); string reportFile=Path.Combine(dir,"api.json"); if(File.Exists(reportFile)) throw new InvalidOperationException("Questa prova ha gia un risultato: nessun replay."); storage=Path.Combine(dir,"memoria"); if(Directory.Exists(storage)||File.Exists(storage)) throw new InvalidOperationException("Storage esistente: nessuna istanza viene riutilizzata."); ownName="Zalvoro_"+Guid.NewGuid().ToString("N"); DateTimeOffset started=DateTimeOffset.UtcNow; Stopwatch watch=Stopwatch.StartNew(); List<object> steps=new List<object>(); string state="preparazione"; string error=null; string cleanup="non_necessaria"; object inventory=null; string license=null; string powerResult=null; string cpuType=null; string article=null; string controllerName=null; bool programStarted=false; bool registered=false; bool created=false; bool eventsInstalled=false; int completedCycles=0;
  // A closure over the local variables, so each call reflects the current phase. The final archive
  // name and hash appear only once memoria-finale.zip exists on disk.
  Func<object> result=delegate(){ return new { formato=1, projectId=r.ProjectId, pianoSha256=r.PianoSha256, nome=r.Piano.Nome, inizioUtc=started.ToString("O"), aggiornatoUtc=DateTimeOffset.UtcNow.ToString("O"), durataMs=watch.ElapsedMilliseconds, stato=state, errore=error, pulizia=cleanup, inventario=inventory, istanza=ownName, idIstanza=registered?(int?)ownId:null, storage=storage, tipoCpuSimulata=cpuType, articoloCpuRichiesto=r.Piano.ArticoloCpu, articoloCpuSimulata=article, nomeControlloreSimulato=controllerName, licenza=license, codiceAccensione=powerResult, archivioSha256=r.Piano.Sha256Archivio, formatoMemoria=r.Piano.FormatoMemoria, programmaRichiesto=r.Piano.AvviaProgramma, programmaAvviato=programStarted, archivioFinale=File.Exists(Path.Combine(dir,"memoria-finale.zip"))?"memoria-finale.zip":null, sha256ArchivioFinale=File.Exists(Path.Combine(dir,"memoria-finale.zip"))?Hash(Path.Combine(dir,"memoria-finale.zip")):null, ambito=r.Piano.AvviaProgramma?"comportamento_programma_in_simulatore":"trasporto_su_istanza_vuota_non_prova_logica", simulato=true, verificatoInCampo=false, cicliOsservati=completedCycles, passi=steps }; };
  // Hands the current snapshot to Program.Salva for api.json; it is called after each phase change
  // so the file always shows the last phase reached.
  Action report=delegate(){ Program.Salva(reportFile,result()); };
  // Creating a file named annulla in the test directory cancels the run at the next check, and the
  // plan-wide TimeoutMs is enforced against a single stopwatch.
  Action check=delegate(){ if(File.Exists(Path.Combine(dir,"annulla"))) throw new OperationCanceledException("Prova annullata: nessun replay automatico."); if(watch.ElapsedMilliseconds>=r.Piano.TimeoutMs) throw new TimeoutException("Budget temporale del piano esaurito."); };
  Action checkOwn=delegate(){ check(); CheckOwn(true); };
  // Clamps a requested SDK timeout to the plan time left, never below 1. Example: requested 5000,
  // TimeoutMs 10000, elapsed 7000 gives min(5000, 3000) = 3000. checkOwn throws first once elapsed
  // reaches TimeoutMs, and the floor of 1 covers the race in between.
  Func<int,uint> budget=delegate(int requested){ checkOwn(); return (uint)Math.Max(1L, Math.Min((long)requested, r.Piano.TimeoutMs-watch.ElapsedMilliseconds)); };
  // Written before any effect, so even a run that dies at once leaves api.json behind, and the
  // replay check refuses a second run in this directory.
  report();
  // The network is checked again just before the storage folder is created, and the archive is
  // validated first. created is set before RegisterInstance, so an exception inside registration
  // is reported as uncertain rather than blocked. StoragePath is set before the first CheckOwn,
  // which compares against it. A zip in TIA-export format is extracted straight into storage and
  // must contain SIMATIC_MC; the simulator's own archive format goes through RetrieveStorage.
  try { inventory=Inventario(); report(); CheckNetwork(); if(!string.IsNullOrEmpty(r.Piano.ArchivioMemoria)) ValidateArchive(r.Archivio,r.Piano.Sha256Archivio,dir); check(); CheckNetwork(); Directory.CreateDirectory(storage); state="registrazione_in_corso"; report(); created=true; instance=string.IsNullOrEmpty(r.Piano.ArticoloCpu)?manager.GetMethod("RegisterInstance",new Type[]{typeof(string)}).Invoke(null,new object[]{ownName}):manager.GetMethod("RegisterInstance",new Type[]{typeof(string),typeof(string)}).Invoke(null,new object[]{r.Piano.ArticoloCpu,ownName}); ownId=Convert.ToInt32(Get("ID")); registered=true; if(Convert.ToString(Get("Name")) != ownName) throw new InvalidOperationException("RegisterInstance ha restituito un nome inatteso."); CheckNetwork(); Set("StoragePath",storage); CheckOwn(true); state="registrata"; cleanup="pendente"; report(); if(!string.IsNullOrEmpty(r.Piano.ArchivioMemoria)){ checkOwn(); if(r.Piano.FormatoMemoria=="archivio_plcsim") Call("RetrieveStorage",r.Archivio); else { ZipFile.ExtractToDirectory(r.Archivio,storage); if(!Directory.Exists(Path.Combine(storage,"SIMATIC_MC"))) throw new InvalidOperationException("La memoria esportata da TIA non contiene SIMATIC_MC."); } CheckOwn(true); }
   // PowerOn's return code, license, CPU type, article and controller name are all captured before
   // the code is checked, so the report carries them even when power-on failed.
   state="accensione_in_corso"; report(); object power=Call("PowerOn",budget(r.Piano.TimeoutMs)); powerResult=Convert.ToString(power); license=Convert.ToString(Get("LicenseStatus")); cpuType=Convert.ToString(Get("CPUType")); article=Convert.ToString(Get("ArticleNumber")); controllerName=Convert.ToString(Get("ControllerName")); CheckOwn(true);
   // A negative PowerOn code fails the run. An observed article that differs from the requested
   // one also fails, and so does any state other than Stop, Run, Freeze or Hold. cycles records
   // whether any step needs single-step mode.
   if(Convert.ToInt32(power)<0) throw new InvalidOperationException("PowerOn: "+power); if(!string.IsNullOrEmpty(r.Piano.ArticoloCpu)&&article!=r.Piano.ArticoloCpu) throw new InvalidOperationException("Articolo CPU osservato diverso dal piano: richiesto "+r.Piano.ArticoloCpu+", osservato "+article); if(!new[]{"Stop","Run","Freeze","Hold"}.Contains(Convert.ToString(Get("OperatingState")))) throw new InvalidOperationException("Accensione non confermata dallo stato del simulatore."); bool cycles=r.Piano.Passi.Any(p=>p.Azione=="cicli");
   if(r.Piano.AvviaProgramma){
    if(cycles){
     // The sync-point event is registered and eventsInstalled is set before Run, so the finally
     // block unregisters the handler even if Run fails. The run only continues once the first sync
     // point is reached with a valid event.
     Set("OperatingMode",Enum.Parse(api.GetType("Siemens.Simatic.Simulation.Runtime.EOperatingMode"),"SingleStep_C")); Call("RegisterOnSyncPointReachedEvent"); eventsInstalled=true; checkOwn(); CheckCode(Call("Run"),"Run"); ValidateSync(Call("WaitForOnSyncPointReachedEvent",budget(r.Piano.TimeoutMs)));
    } else { checkOwn(); CheckCode(Call("Run",budget(r.Piano.TimeoutMs)),"Run"); }
    // Freeze is accepted because in single-step mode the CPU halts at each sync point, which the
    // cycle steps also require.
    if(!new[]{"Run","Freeze"}.Contains(Convert.ToString(Get("OperatingState")))) throw new InvalidOperationException("Avvio del programma non confermato dallo stato del simulatore.");
    programStarted=true;
   }
   state="esecuzione"; report();
   // Step kinds are input, attesa, asserzione and cicli. Any other Azione is treated as run when
   // it equals "run" and as stop otherwise, and the CPU must then report exactly Run or Stop.
   foreach(PassoPlcsim p in r.Piano.Passi){
    // A placeholder entry marked in_corso is saved before the step acts, so a crash mid-step still
    // shows which step was running.
    checkOwn(); long elapsedStep=watch.ElapsedMilliseconds; int[] actual=null; bool ok=true; object sync=null; int index=steps.Count; steps.Add(new {indice=index,p.Nome,p.Azione,stato="in_corso",istanteUtc=DateTimeOffset.UtcNow.ToString("O")}); report();
    // Writes the step's bytes to InputArea at Offset, then reads back through Read, which uses the
    // step's Area. A value outside 0..255 can never match, because the read-back is always 0..255.
    if(p.Azione=="input"){ object inputs=Get("InputArea"); Type ioArea=api.GetType("Siemens.Simatic.Simulation.Runtime.IIOArea"); byte[] data=p.Valori.Select(v=>(byte)v).ToArray(); if(Convert.ToUInt32(ioArea.GetMethod("WriteBytes",new Type[]{typeof(uint),typeof(byte[])}).Invoke(inputs,new object[]{(uint)p.Offset,data}))!=data.Length) throw new InvalidOperationException("Scrittura ingressi parziale."); actual=Read(p); ok=actual.SequenceEqual(p.Valori);}
    else if(p.Azione=="attesa"){ while(watch.ElapsedMilliseconds-elapsedStep < p.DurataMs){ checkOwn(); System.Threading.Thread.Sleep((int)Math.Max(0L,Math.Min(20L,p.DurataMs-(watch.ElapsedMilliseconds-elapsedStep)))); } }
    else if(p.Azione=="asserzione"){ while(true){ checkOwn(); actual=Read(p); ok=actual.SequenceEqual(p.Valori); if(ok || watch.ElapsedMilliseconds-elapsedStep>=p.TimeoutMs) break; System.Threading.Thread.Sleep(10); } }
    else if(p.Azione=="cicli"){
     // Each cycle advances to the next sync point and waits with the lesser of the step time left
     // and the plan time left. Example: step TimeoutMs 1000 with 400 ms used in the step asks for
     // 600, clamped further by budget. The CPU must be in Freeze afterward, and sync keeps only
     // the last cycle's event data.
     for(int cycle=0;cycle<p.Cicli;cycle++){ if(watch.ElapsedMilliseconds-elapsedStep>=p.TimeoutMs) throw new TimeoutException("Timeout dei cicli del passo."); checkOwn(); Call("RunToNextSyncPoint"); object reached=Call("WaitForOnSyncPointReachedEvent",budget((int)(p.TimeoutMs-(watch.ElapsedMilliseconds-elapsedStep)))); ValidateSync(reached); if(Convert.ToString(Get("OperatingState"))!="Freeze") throw new InvalidOperationException("Evento ciclo inatteso: CPU non congelata."); completedCycles++; sync=new { puntiDallUltimoEvento=Field(reached,"SyncPointCount"), idPunto=Field(reached,"Id"), cicliOsservati=completedCycles, durataVirtualeNs=Field(reached,"TimeSinceSameSyncPoint_ns") }; }
    }
    else { checkOwn(); string op=p.Azione=="run"?"Run":"Stop"; CheckCode(Call(op,budget(r.Piano.TimeoutMs)),op); if(Convert.ToString(Get("OperatingState"))!=op) throw new InvalidOperationException("Stato "+op+" non raggiunto dalla CPU virtuale."); }
    // The placeholder is replaced with the full result before a failed assertion throws, so the
    // report shows both the expected and the actual bytes.
    checkOwn(); steps[index]=new {indice=index,p.Nome,p.Azione,p.Area,p.Offset,attesi=p.Valori,ottenuti=actual,esito=ok?"superato":"fallito",qualita=actual==null?"non_applicabile":"SDK_PLCSIM_locale",istanteUtc=DateTimeOffset.UtcNow.ToString("O"),durataMs=watch.ElapsedMilliseconds-elapsedStep,statoCpu=Convert.ToString(Get("OperatingState")),sincronizzazione=sync}; report(); if(!ok) throw new InvalidOperationException("Asserzione fallita al passo "+index+": atteso "+String.Join(",",p.Valori)+", ottenuto "+String.Join(",",actual));
   }
   // Reached only when every step has passed. The catch sets state to bloccata if nothing was
   // created, incerta if creation started without a confirmed registration, annullata on
   // cancellation, and fallita otherwise. Cleanup can still downgrade a passed run.
   state="superata";
  } catch(Exception ex){ error=ex.GetBaseException().Message; state=!registered?(created?"incerta":"bloccata"):(ex.GetBaseException() is OperationCanceledException?"annullata":"fallita"); if(created && !registered) cleanup="incerta_registrazione_senza_identita_confermata"; }
  finally { if(registered){ try { CheckOwn(false); if(eventsInstalled) try { Call("UnregisterOnSyncPointReachedEvent"); } catch(Exception detach){ error=(error==null?"":error+" | ")+"Rimozione evento ciclo fallita: "+detach.GetBaseException().Message; if(state=="superata") state="fallita_pulizia_eventi"; } Stopwatch configDeadline=Stopwatch.StartNew(); while(new[]{"Booting","ShuttingDown"}.Contains(Convert.ToString(Get("OperatingState")))){ cleanup="attesa_stato_gestibile"; report(); CheckOwn(false); if(configDeadline.ElapsedMilliseconds>=30000) throw new TimeoutException("Transizione CPU non terminata nella finestra di pulizia."); System.Threading.Thread.Sleep(100); } if(Convert.ToString(Get("OperatingState"))!="Off") Call("PowerOff",30000u); CheckOwn(false); if(Convert.ToString(Get("OperatingState"))!="Off") throw new InvalidOperationException("Spegnimento non confermato."); if(state=="superata") try { Call("ArchiveStorage",Path.Combine(dir,"memoria-finale.zip")); } catch(Exception archive){ error="Prove eseguite ma archivio finale fallito: "+archive.GetBaseException().Message; state="fallita_archiviazione"; } CheckOwn(false); Call("UnregisterInstance"); instance=null; if(Infos().Any(i=>Convert.ToInt32(Field(i,"ID"))==ownId || Convert.ToString(Field(i,"Name"))==ownName)) throw new InvalidOperationException("Deregistrazione dell'istanza propria non confermata dal manager."); cleanup="spenta_e_deregistrata"; } catch(Exception cleanupEx){ cleanup="incerta: "+cleanupEx.GetBaseException().Message; if(state=="superata") state="incerta"; } } report(); }
  // By this point the finally block has run. For a registered instance it checked identity without
  // the network check and removed the sync event, then waited up to 30 s while the CPU was Booting
  // or ShuttingDown and powered off. Only a passed run is archived to memoria-finale.zip. The
  // instance was then unregistered, and its absence was confirmed by both ID and name. Any cleanup
  // failure turns a passed run into incerta.
  return result();
 }
 /// <summary>
 /// Removes an instance left behind by an earlier Prova in the same directory, identified only by
 /// the name recorded in that run's api.json, and writes pulizia.json with the outcome.
 /// </summary>
 internal object Pulisci(Richiesta r){
  // A null directory becomes an empty string, which GetFullPath rejects by throwing.
  string dir=Path.GetFullPath(r.DirectoryProva??"");
  NoLinks(dir);
  string file=Path.Combine(dir,"api.json");
  if(!File.Exists(file)) throw new InvalidOperationException("Nessun rapporto di prova in questa cartella: niente da pulire.");
  // The JSON length limit is raised to 64 MiB so a large report with many steps still
  // deserializes.
  Dictionary<string,object> d=new JavaScriptSerializer{MaxJsonLength=64*1024*1024}.Deserialize<Dictionary<string,object>>(File.ReadAllText(file));
  if(d==null) d=new Dictionary<string,object>();
  string nome="";object o;
  if(d.TryGetValue("istanza",out o)) nome=Convert.ToString(o)??"";
  // Only names in Prova's exact pattern (Zalvoro_ plus 32 lowercase hex digits) are accepted, so
  // this method can never remove an instance it did not create.
  if(!Regex.IsMatch(nome,"^Zalvoro_[0-9a-f]{32}$")) throw new InvalidOperationException("Il rapporto non nomina un'istanza creata da Zalvoro: nessuna pulizia.");
  object[] c=Infos().Where(i=>Convert.ToString(Field(i,"Name"))==nome).ToArray();
  string esito;
  // An instance that is already gone is a successful outcome and still produces pulizia.json.
  if(c.Length==0) esito="gia_assente";
  else {
   if(c.Length!=1) throw new InvalidOperationException("Il nome dell'istanza non e' registrato una volta sola: nessuna pulizia.");
   // The identity fields are restored from the report and the manager so that CheckOwn can verify
   // the attached interface. The storage check fails if the instance's StoragePath is not this
   // directory's memoria folder.
   ownName=nome; ownId=Convert.ToInt32(Field(c[0],"ID")); storage=Path.Combine(dir,"memoria");
   instance=manager.GetMethod("CreateInterface",new Type[]{typeof(string)}).Invoke(null,new object[]{nome});
   CheckOwn(false);
   Stopwatch w=Stopwatch.StartNew();
   // Transitional states cannot be powered off, so the method polls every 100 ms for up to 30 s
   // before calling PowerOff.
   while(new[]{"Booting","ShuttingDown"}.Contains(Convert.ToString(Get("OperatingState")))){ if(w.ElapsedMilliseconds>=30000) throw new TimeoutException("Transizione CPU non terminata nella finestra di pulizia."); System.Threading.Thread.Sleep(100); }
   if(Convert.ToString(Get("OperatingState"))!="Off") Call("PowerOff",30000u);
   CheckOwn(false);
   if(Convert.ToString(Get("OperatingState"))!="Off") throw new InvalidOperationException("Spegnimento non confermato.");
   Call("UnregisterInstance");
   instance=null;
   // Absence is confirmed by ID or by name, so a registration that is left over under either
   // identity still fails the cleanup.
   if(Infos().Any(i=>Convert.ToInt32(Field(i,"ID"))==ownId || Convert.ToString(Field(i,"Name"))==nome)) throw new InvalidOperationException("Deregistrazione dell'istanza non confermata dal manager.");
   esito="spenta_e_deregistrata";
  }
  var prova=new {istanza=nome, pulizia=esito, istanteUtc=DateTimeOffset.UtcNow.ToString("O"), simulato=true};
  Program.Salva(Path.Combine(dir,"pulizia.json"),prova);
  return prova;
 }
 private int[] Read(PassoPlcsim p){ CheckOwn(true); object area=Get(p.Area=="I"?"InputArea":(p.Area=="M"?"MarkerArea":"OutputArea")); byte[] raw=(byte[])api.GetType("Siemens.Simatic.Simulation.Runtime.IIOArea").GetMethod("ReadBytes",new Type[]{typeof(uint),typeof(uint)}).Invoke(area,new object[]{(uint)p.Offset,(uint)p.Valori.Length}); if(raw.Length!=p.Valori.Length) throw new InvalidOperationException("Lettura parziale dal simulatore."); return raw.Select(v=>(int)v).ToArray(); }
 /// <summary>
 /// Attaches by name to any registered instance, not only ones created by this class, and has no
 /// ownership check. It lists tags, switches RUN/STOP, writes values and always reads back the
 /// requested entries.
 /// </summary>
 internal object Live(Richiesta r){
  string pick=(r.IstanzaLive??"").Trim(); if(pick.Length==0) throw new ArgumentException("Nome istanza PLCSIM obbligatorio.");
  // A missing operation defaults to leggi; the value is lower-cased, so case does not matter.
  string op=(r.OperazioneLive??"leggi").Trim().ToLowerInvariant();
  if(op!="leggi" && op!="scrivi" && op!="modo" && op!="elenca_tag") throw new ArgumentException("Operazione live ammessa: leggi, scrivi, modo o elenca_tag.");
  object[] all=Infos().Where(i=>string.Equals(Convert.ToString(Field(i,"Name")),pick,StringComparison.OrdinalIgnoreCase)).ToArray();
  if(all.Length==0) throw new InvalidOperationException("Istanza PLCSIM Advanced «"+pick+"» non registrata nel manager locale.");
  if(all.Length!=1) throw new InvalidOperationException("Istanza PLCSIM Advanced «"+pick+"» non univoca nel manager locale.");
  string name=Convert.ToString(Field(all[0],"Name"));
  instance=manager.GetMethod("CreateInterface",new Type[]{typeof(string)}).Invoke(null,new object[]{name});
  // Captured once, so reads decide availability from the state before any mode change, unless modo
  // refreshes it below.
  string oper=Convert.ToString(Get("OperatingState"));
  Type ioAreaType=api.GetType("Siemens.Simatic.Simulation.Runtime.IIOArea",true);
  bool tagsUpdated=false;
  // The tag list is needed only by symbolic read/write/list, not by run/stop.
  Action install=delegate(){ if(tagsUpdated) return; Call("UpdateTagList"); tagsUpdated=true; };
  if(op=="elenca_tag"){
   var tagList=new List<object>();
   // Tags are not requested in Off or transitional states; the list is then empty rather than an
   // error.
   if(oper!="Off" && oper!="Booting" && oper!="ShuttingDown"){
    install(); Array infos=(Array)Get("TagInfos");
    // Array tags, Struct and Unspecific types are skipped, since only scalar tags can be read or
    // written here. The list stops at 5000 entries.
    if(infos!=null) foreach(object tag in infos){ Array dim=Field(tag,"Dimension") as Array; if(dim!=null && dim.Length>0) continue; string typ=Convert.ToString(Field(tag,"PrimitiveDataType")); if(typ=="Unspecific" || typ=="Struct") continue; tagList.Add(new { nome=Convert.ToString(Field(tag,"Name")), area=Convert.ToString(Field(tag,"Area")), tipo=Convert.ToString(Field(tag,"DataType")), primitivo=typ, dimensione=Convert.ToInt32(Field(tag,"Size")), offset=Convert.ToUInt32(Field(tag,"Offset")), bit=Convert.ToInt32(Field(tag,"Bit")) }); if(tagList.Count>=5000) break; }
   }
   return new { istanza=name, statoCpu=oper, tipoCpu=Convert.ToString(Get("CPUType")), articolo=Convert.ToString(Get("ArticleNumber")), controllore=Convert.ToString(Get("ControllerName")), interfaccia=Convert.ToString(Get("CommunicationInterface")), simulato=true, tags=tagList.ToArray() };
  }
  if(op=="modo" || op=="scrivi"){
   // Both modo and scrivi require the explicit write flag in the request.
   if(!r.ScritturaAbilitata) throw new InvalidOperationException("Scritture PLCSIM bloccate: sbloccare esplicitamente le scritture o autorizzare PhysicalOperation.");
  }
  if(op=="modo"){
   if(!r.ScritturaAbilitata) throw new InvalidOperationException("Scritture PLCSIM bloccate.");
   string mode=(r.ModoCpu??"").Trim().ToUpperInvariant();
   if(mode!="RUN" && mode!="STOP") throw new ArgumentException("Modo CPU richiesto non valido: usare RUN o STOP.");
   string method=mode=="RUN"?"Run":"Stop";
   // Run or Stop is given a 15000 ms timeout, and a non-zero return code throws. oper is refreshed
   // so the reads below see the new state.
   CheckCode(Call(method,15000u),method);
   oper=Convert.ToString(Get("OperatingState"));
  }
  VoceLive[] tags=r.VociLive??new VoceLive[0];
  var results=new List<object>();
  if(op=="scrivi"){
   if(!r.ScritturaAbilitata) throw new InvalidOperationException("Scritture PLCSIM bloccate.");
   // Each write succeeds or fails on its own; an exception is recorded for that tag and the loop
   // continues.
   foreach(VoceLive tag in tags){
    string symbolWrite=(tag.Indirizzo??"").Trim();
    string typeWrite=(tag.Tipo??"Bool").Trim();
    string rawWrite=(tag.Valore??"").Trim();
    try{
     string prop; uint off; int bitOff, byteLen;
     // Absolute addresses are written straight into the I/Q/M area; anything else is treated as a
     // symbolic tag name.
     if(ProvaIndirizzoArea(symbolWrite,typeWrite,out prop,out off,out bitOff,out byteLen)){
      object area=Get(prop);
      if(string.Equals(typeWrite,"Bool",StringComparison.OrdinalIgnoreCase)){
       bool bit=ConvertiBool(rawWrite);
       ioAreaType.GetMethod("WriteBit",new Type[]{typeof(uint),typeof(byte),typeof(bool)}).Invoke(area,new object[]{off,(byte)bitOff,bit});
      } else {
       // The byte count written follows the type, not the address letter. For example, MB10 with
       // type int writes two bytes, at 10 and 11.
       byte[] data=CodificaBigEndianArea(typeWrite,rawWrite,byteLen);
       if((int)Convert.ToUInt32(ioAreaType.GetMethod("WriteBytes",new Type[]{typeof(uint),typeof(byte[])}).Invoke(area,new object[]{off,data}))!=data.Length) throw new InvalidOperationException("Scrittura parziale nell'area "+prop+".");
      }
     } else {
      install();
      string symbol=NormalizzaSimbolo(symbolWrite);
      switch(typeWrite.ToLowerInvariant()){
       case "bool": Call("WriteBool",symbol,ConvertiBool(rawWrite)); break;
       case "byte": Call("WriteUInt8",symbol,byte.Parse(rawWrite,CultureInfo.InvariantCulture)); break;
       case "sint": Call("WriteInt8",symbol,sbyte.Parse(rawWrite,CultureInfo.InvariantCulture)); break;
       case "int": Call("WriteInt16",symbol,short.Parse(rawWrite,CultureInfo.InvariantCulture)); break;
       case "word": case "uint": Call("WriteUInt16",symbol,ushort.Parse(rawWrite,CultureInfo.InvariantCulture)); break;
       case "dint": case "time": Call("WriteInt32",symbol,int.Parse(rawWrite,CultureInfo.InvariantCulture)); break;
       case "dword": case "udint": Call("WriteUInt32",symbol,uint.Parse(rawWrite,CultureInfo.InvariantCulture)); break;
       case "lint": Call("WriteInt64",symbol,long.Parse(rawWrite,CultureInfo.InvariantCulture)); break;
       case "ulint": Call("WriteUInt64",symbol,ulong.Parse(rawWrite,CultureInfo.InvariantCulture)); break;
       case "real": Call("WriteFloat",symbol,float.Parse(rawWrite,CultureInfo.InvariantCulture)); break;
       case "lreal": Call("WriteDouble",symbol,double.Parse(rawWrite,CultureInfo.InvariantCulture)); break;
       // The untrimmed original value is written, so leading or trailing spaces in a string are
       // kept.
       case "string": Call("WriteString",symbol,tag.Valore??""); break;
       default: throw new ArgumentException("Tipo non supportato su PLCSIM live: "+typeWrite);
      }
     }
     results.Add(new { indirizzo=symbolWrite, tipo=typeWrite, accettata=true, errore=(string)null });
    } catch(Exception tagEx){ results.Add(new { indirizzo=symbolWrite, tipo=typeWrite, accettata=false, errore=tagEx.GetBaseException().Message }); }
   }
  }
  var readResults=new List<object>();
  // Reads run for every operation except tag listing, so a scrivi reply also carries the values
  // read back after the writes.
  foreach(VoceLive tag in tags){
   string symbolRead=(tag.Indirizzo??"").Trim();
   string typeRead=(tag.Tipo??"Bool").Trim();
   string read=DateTimeOffset.UtcNow.ToString("O");
   // In Off or transitional states every entry is reported as Bad without accessing the instance.
   if(oper=="Off" || oper=="Booting" || oper=="ShuttingDown") readResults.Add(new { indirizzo=symbolRead, tipo=typeRead, qualita="Bad", valore=(object)null, istanteUtc=read, errore="CPU PLCSIM in stato "+oper });
   else try{
    object valore;
    string area; uint off; int bitOff, byteLen;
    if(ProvaIndirizzoArea(symbolRead,typeRead,out area,out off,out bitOff,out byteLen)){
     object src=Get(area);
     if(string.Equals(typeRead,"Bool",StringComparison.OrdinalIgnoreCase)){
      valore=ioAreaType.GetMethod("ReadBit",new Type[]{typeof(uint),typeof(byte)}).Invoke(src,new object[]{off,(byte)bitOff});
     } else {
      // byteLen comes from the address width while decoding follows the type, so a mismatch such
      // as MB with type int throws and is reported as Bad for that entry.
      byte[] raw=(byte[])ioAreaType.GetMethod("ReadBytes",new Type[]{typeof(uint),typeof(uint)}).Invoke(src,new object[]{off,(uint)byteLen});
      if(raw.Length!=CodificaBigEndianArea(typeRead,"0",byteLen).Length) throw new ArgumentException("Tipo "+typeRead+" non corrispondente all'ampiezza dell'indirizzo "+symbolRead+".");
      valore=DecodificaBigEndianArea(typeRead,raw);
     }
    } else {
     install();
     string symbol=NormalizzaSimbolo(symbolRead);
     switch(typeRead.ToLowerInvariant()){
      case "bool": valore=Call("ReadBool",symbol); break;
      case "byte": valore=Call("ReadUInt8",symbol); break;
      case "sint": valore=Call("ReadInt8",symbol); break;
      case "int": valore=Call("ReadInt16",symbol); break;
      case "word": case "uint": valore=Call("ReadUInt16",symbol); break;
      case "dint": case "time": valore=Call("ReadInt32",symbol); break;
      case "dword": case "udint": valore=Call("ReadUInt32",symbol); break;
      case "lint": valore=Call("ReadInt64",symbol); break;
      case "ulint": valore=Call("ReadUInt64",symbol); break;
      case "real": valore=Call("ReadFloat",symbol); break;
      case "lreal": valore=Call("ReadDouble",symbol); break;
      case "string": valore=Call("ReadString",symbol); break;
      default: throw new ArgumentException("Tipo non supportato su PLCSIM live: "+typeRead);
     }
    }
    readResults.Add(new { indirizzo=symbolRead, tipo=typeRead, qualita="Good", valore=valore, istanteUtc=read, errore=(string)null });
   } catch(Exception tagEx){ readResults.Add(new { indirizzo=symbolRead, tipo=typeRead, qualita="Bad", valore=(object)null, istanteUtc=read, errore=tagEx.GetBaseException().Message }); }
  }
  // puoControllareRunStop is false only when the CPU was Off (or Off after modo).
  return new { istanza=name, statoCpu=Convert.ToString(Get("OperatingState")), tipoCpu=Convert.ToString(Get("CPUType")), articolo=Convert.ToString(Get("ArticleNumber")), controllore=Convert.ToString(Get("ControllerName")), interfaccia=Convert.ToString(Get("CommunicationInterface")), puoControllareRunStop=oper!="Off", simulato=true, scritture=results.ToArray(), campioni=readResults.ToArray() };
 }
 private static string NormalizzaSimbolo(string raw){ return (raw??"").Trim(); }
 /// <summary>
 /// Accepts true, on or 1 and false, off or 0 (words case-insensitive); anything else throws, which
 /// the callers record per tag.
 /// </summary>
 private static bool ConvertiBool(string raw){ if(string.Equals(raw,"true",StringComparison.OrdinalIgnoreCase)||raw=="1"||string.Equals(raw,"on",StringComparison.OrdinalIgnoreCase)) return true; if(string.Equals(raw,"false",StringComparison.OrdinalIgnoreCase)||raw=="0"||string.Equals(raw,"off",StringComparison.OrdinalIgnoreCase)) return false; throw new ArgumentException("Valore booleano non valido: "+raw); }
 /// <summary>
 /// Returns false for anything that is not an absolute address. Example: "%ix3.5" becomes "IX3.5",
 /// giving InputArea, byte 3, bit 5. "QD4" gives OutputArea, offset 4, length 4. A symbolic name
 /// such as "Motor" returns false.
 /// </summary>
 private static bool ProvaIndirizzoArea(string raw, string tipo, out string areaProp, out uint byteOff, out int bitOff, out int byteLen){
  areaProp=null; byteOff=0; bitOff=0; byteLen=1;
  if(string.IsNullOrWhiteSpace(raw)) return false;
  string s=raw.Trim().TrimStart('%').ToUpperInvariant();
  Match bm=Regex.Match(s,"^([IEQAFM])X?([0-9]+)\\.([0-7])$");
  if(bm.Success){ areaProp=AreaPlcsimDaLettera(bm.Groups[1].Value[0]); byteOff=uint.Parse(bm.Groups[2].Value,CultureInfo.InvariantCulture); bitOff=int.Parse(bm.Groups[3].Value,CultureInfo.InvariantCulture); byteLen=1; return true; }
  Match bw=Regex.Match(s,"^([IEQAFM])([BWD])([0-9]+)$");
  if(bw.Success){ areaProp=AreaPlcsimDaLettera(bw.Groups[1].Value[0]); int len=bw.Groups[2].Value[0]=='B'?1:(bw.Groups[2].Value[0]=='W'?2:4); byteLen=len; byteOff=uint.Parse(bw.Groups[3].Value,CultureInfo.InvariantCulture); return true; }
  return false;
 }
 private static string AreaPlcsimDaLettera(char c){ if(c=='I'||c=='E') return "InputArea"; if(c=='Q'||c=='A') return "OutputArea"; return "MarkerArea"; }
 /// <summary>
 /// Produces the big-endian image expected in I/Q/M areas. Example: int 258 becomes {0x02,0x01}
 /// from GetBytes on a little-endian machine, reversed to {0x01,0x02}.
 /// </summary>
 private static byte[] CodificaBigEndianArea(string tipo, string raw, int byteLen){
  switch(tipo.ToLowerInvariant()){
   case "byte": return new byte[]{byte.Parse(raw,CultureInfo.InvariantCulture)};
   case "sint": return new byte[]{(byte)sbyte.Parse(raw,CultureInfo.InvariantCulture)};
   case "int": { byte[] x=BitConverter.GetBytes(short.Parse(raw,CultureInfo.InvariantCulture)); if(BitConverter.IsLittleEndian) Array.Reverse(x); return x; }
   case "word": case "uint": { byte[] x=BitConverter.GetBytes(ushort.Parse(raw,CultureInfo.InvariantCulture)); if(BitConverter.IsLittleEndian) Array.Reverse(x); return x; }
   case "dint": case "time": { byte[] x=BitConverter.GetBytes(int.Parse(raw,CultureInfo.InvariantCulture)); if(BitConverter.IsLittleEndian) Array.Reverse(x); return x; }
   case "dword": case "udint": { byte[] x=BitConverter.GetBytes(uint.Parse(raw,CultureInfo.InvariantCulture)); if(BitConverter.IsLittleEndian) Array.Reverse(x); return x; }
   case "real": { byte[] x=BitConverter.GetBytes(float.Parse(raw,CultureInfo.InvariantCulture)); if(BitConverter.IsLittleEndian) Array.Reverse(x); return x; }
   default: throw new ArgumentException("Tipo "+tipo+" non mappabile su area I/Q/M a "+byteLen+" byte.");
  }
 }
 /// <summary>
 /// Works on a clone, so the caller's buffer is not reversed. Example: {0x01,0x02} as int is
 /// reversed to {0x02,0x01} on a little-endian machine and decodes to 258.
 /// </summary>
 private static object DecodificaBigEndianArea(string tipo, byte[] bytes){
  byte[] b=(byte[])bytes.Clone();
  if(b.Length>1 && BitConverter.IsLittleEndian) Array.Reverse(b);
  switch(tipo.ToLowerInvariant()){
   case "byte": return b[0];
   case "sint": return (sbyte)b[0];
   case "int": return BitConverter.ToInt16(b,0);
   case "word": case "uint": return BitConverter.ToUInt16(b,0);
   case "dint": case "time": return BitConverter.ToInt32(b,0);
   case "dword": case "udint": return BitConverter.ToUInt32(b,0);
   case "real": return BitConverter.ToSingle(b,0);
   default: throw new ArgumentException("Tipo non decodificabile: "+tipo);
  }
 }
 /// <summary>
 /// An event passes only with error code 0, exactly one sync point since the previous event, and an
 /// Id of 0 or 65535.
 /// </summary>
 private static void ValidateSync(object sync){ if(Convert.ToInt32(Field(sync,"ErrorCode"))!=0) throw new InvalidOperationException("Evento ciclo fallito: "+Field(sync,"ErrorCode")); if(Convert.ToUInt32(Field(sync,"SyncPointCount"))!=1) throw new InvalidOperationException("Evento ciclo inatteso: richiesto esattamente un punto dall'ultimo evento."); uint id=Convert.ToUInt32(Field(sync,"Id")); if(id!=0U && id!=65535U) throw new InvalidOperationException("Evento ricevuto da un punto diverso dal controllo ciclo: "+id); }
 /// <summary>
 /// A null return (from a void method) or a zero code counts as success; any other code throws with
 /// the operation name.
 /// </summary>
 private static void CheckCode(object code,string operation){ if(code!=null && Convert.ToInt32(code)!=0) throw new InvalidOperationException(operation+": "+code); }
 /// <summary>
 /// Before anything is loaded, the archive must exist, contain no links, sit inside the test
 /// directory and match the plan's SHA-256.
 /// </summary>
 private static void ValidateArchive(string file,string sha,string dir){
  if(string.IsNullOrWhiteSpace(file) || !File.Exists(file)) throw new ArgumentException("Archivio memoria assente.");
  NoLinks(file);
  if(!Path.GetFullPath(file).StartsWith(dir.TrimEnd('\\',Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Il servizio deve congelare l'archivio nella directory della prova.");
  if(!Hash(file).Equals(sha,StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("SHA256 dell'archivio memoria diverso dal piano.");
  using(ZipArchive z=ZipFile.OpenRead(file)){
   LimitiArchivioPlcsim.Verifica(0,z.Entries.Count);
   long sizeSum=0;
   // Absolute, drive-qualified and ".." entry names are rejected, as are entries whose upper
   // external-attribute type bits equal 0xA000. The declared sizes are summed without overflow.
   // Example: with 2,000,000,000 already counted, an entry of 200,000,000 exceeds the remaining
   // 147,483,648 and is refused.
   foreach(ZipArchiveEntry e in z.Entries){ string n=e.FullName.Replace('\\','/'); if(n.StartsWith("/")||n.Contains(":")||n.Split('/').Any(x=>x=="..")||((e.ExternalAttributes>>16)&0xF000)==0xA000) throw new ArgumentException("Archivio memoria contiene un percorso non ammesso."); if(e.Length>2147483648L - sizeSum) throw new ArgumentException("Archivio memoria oltre 2 GiB decompressi."); sizeSum+=e.Length; LimitiArchivioPlcsim.Verifica(sizeSum,z.Entries.Count); }
   long actual=0; byte[] buf=new byte[65536];
   // A second pass decompresses every entry and counts the real bytes, so the limit also holds
   // when the declared lengths understate the content.
   foreach(ZipArchiveEntry e in z.Entries){
    using(Stream s=e.Open()){
     int read;
     while((read=s.Read(buf,0,buf.Length))!=0){ actual+=read; LimitiArchivioPlcsim.Verifica(actual,z.Entries.Count); }
    }
   }
  }
 }
 // Windows links point outside the prepared tree; never accept them as transport or result paths.
 private static void NoLinks(string file){ string full=Path.GetFullPath(file); if(full.StartsWith(@"\\",StringComparison.Ordinal)) throw new ArgumentException("Percorsi di rete non ammessi nel banco locale."); for(string c=full;!string.IsNullOrEmpty(c);c=Path.GetDirectoryName(c)) if(File.Exists(c)||Directory.Exists(c)) if((File.GetAttributes(c)&FileAttributes.ReparsePoint)!=0) throw new ArgumentException("Collegamenti o giunzioni non ammessi: "+c); }
 /// <summary>
 /// Returns the SHA-256 as lowercase hex without separators, the same form compared against the
 /// plan's hash.
 /// </summary>
 private static string Hash(string file){ using(SHA256 s=SHA256.Create()) using(FileStream f=File.OpenRead(file)) return BitConverter.ToString(s.ComputeHash(f)).Replace("-","").ToLowerInvariant(); }
 /// <summary>
 /// Does not unregister the instance; Prova and Pulisci do that explicitly before setting instance
 /// to null.
 /// </summary>
 public void Dispose(){ IDisposable d=instance as IDisposable; if(d!=null) d.Dispose(); }
}
}
