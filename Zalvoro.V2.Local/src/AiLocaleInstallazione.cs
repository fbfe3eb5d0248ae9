/*
 * Downloads, verifies, unpacks and launches a local inference server, then hands callers a
 * loopback endpoint profile and a bearer token for it. Installa and Avvia each return a status
 * snapshot at once and run their work on one background task created by AvviaLavoro; progress and
 * outcome fields are shared under _gate and read back through Stato. Installing checks hardware,
 * holds a lock file, verifies or re-downloads each catalog artifact by size and SHA-256, extracts
 * the runtime zip into a temporary folder, writes a receipt and then starts. Starting is
 * serialized by _avvioGate, re-verifies every file, launches the process with a fresh random token
 * and polls its metadata endpoints until they match the launch settings. FermaAsync and
 * DisposeAsync cancel the job and stop the process.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Zalvoro.V2.Local;
public sealed partial class AiLocaleInstallazione:IAsyncDisposable{
 /// <summary>
 /// Web defaults serialize properties in camelCase; indented output is used only for the receipt
 /// written by Installa.
 /// </summary>
 static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web){WriteIndented=true};
 /// <summary>
 /// Native support DLLs with expected SHA-256 hex digests. For the default catalog they are copied
 /// from _supportoRuntime into the runtime folder, and VociSicure rejects any runtime zip entry
 /// that uses one of these names.
 /// </summary>
 static readonly(string Nome,string Sha256)[] Supporto=
 [("msvcp140.dll","0f885b509a685d2bbfa652fed26b5fb31d88fbdab0a978c641d1c7b8aa460aa9"),
  ("vcruntime140.dll","d5e4d9a3e835fa679450145d6a7d94e36573a509317111904d9b3712c30d9066"),
  ("vcruntime140_1.dll","1f2d41c4aa5db0bc33ebf7b66d72943a817d7ce6cbe880502a9403823633093f")];
 readonly string _radice,_runtime,_supportoRuntime;
 readonly HttpClient _download,_servizio;
 /// <summary>
 /// True only when the constructor built _servizio itself, so DisposeAsync disposes just that
 /// client and leaves a caller's client alone.
 /// </summary>
 readonly bool _possiedeServizio;
 readonly CatalogoAiLocale _catalogo;
 readonly Func<CancellationToken,Task<HardwareAiLocale>> _hardware;
 readonly IAiLocaleProcessi _processi;
 /// <summary>
 /// _gate guards the status fields below; _avvioGate serializes starts and stops across awaits,
 /// which a lock statement cannot span.
 /// </summary>
 readonly object _gate=new();
 readonly SemaphoreSlim _avvioGate=new(1,1);
 CancellationTokenSource? _annulla;Task? _lavoro;IAiLocaleProcesso? _processo;string? _gettone;
 /// <summary>
 /// _porta is kept in the receipt and reused on reinstall; _avviando makes Stato report activity
 /// during a start that runs outside a background job.
 /// </summary>
 int _porta;bool _installata,_pronto,_disposto,_avviando;string _fase="idle";string? _file,_errore;long _ricevuti;HardwareAiLocale _pc;
 public AiLocaleInstallazione(string radiceDati,HttpClient download,CatalogoAiLocale? catalogo=null,Func<CancellationToken,Task<HardwareAiLocale>>? hardware=null,IAiLocaleProcessi? processi=null,string? supportoRuntime=null,HttpClient? servizioRuntime=null){
  _catalogo=catalogo??CatalogoAiLocale.QwenCpu;_catalogo.Valida();
  _radice=Path.Combine(Path.GetFullPath(radiceDati),"ai-locale");
  // The runtime folder takes the first 16 characters of the catalog fingerprint, so a different
  // catalog extracts into its own folder; a fingerprint shorter than 16 characters makes this
  // range throw.
  _runtime="runtime-"+_catalogo.Impronta[..16];
  _supportoRuntime=supportoRuntime??Path.Combine(AppContext.BaseDirectory,"ai-locale-supporto");_download=download;_hardware=hardware??((ct)=>RilevaHardwareAiLocale.LeggiAsync(_radice,ct));_processi=processi??new ProcessiAiLocale();
  // The service client never times out on its own; each metadata call gets a 3-second limit in
  // MetadatiAsync instead.
  _possiedeServizio=servizioRuntime==null;_servizio=servizioRuntime??new HttpClient(ModelloLocale.CreaTrasporto()){Timeout=Timeout.InfiniteTimeSpan};
  // Both clients must start with no default headers, because the bearer token is attached per
  // request.
  if(_download.DefaultRequestHeaders.Count()!=0||_servizio.DefaultRequestHeaders.Count()!=0)throw new ArgumentException("I client del modello locale non devono avere intestazioni predefinite.");
  LeggiRicevuta();}
 public static HttpClientHandler CreaTrasportoDownload()=>new(){AllowAutoRedirect=true,MaxAutomaticRedirections=8,UseProxy=false,UseCookies=false};
 /// <summary>
 /// Refreshes the hardware snapshot, and if state says ready but the process is gone, exited or no
 /// longer owns the port, drops back to "stopped" and clears the token, so status never shows a
 /// dead server as ready.
 /// </summary>
 public async Task<StatoAiLocaleInstallazione> StatoAsync(CancellationToken ct=default){var pc=VerificaRisorse(await _hardware(ct),false,!_installata);lock(_gate){_pc=pc;if(_pronto&&(_processo==null||_processo.Terminato||!_processo.ProprietarioPorta(_porta))){_pronto=false;_gettone=null;_fase="stopped";}return Stato();}}
 public StatoAiLocaleInstallazione Installa()=>AvviaLavoro(async ct=>{
  // The disk check applies only while not yet installed; on reinstall just the RAM check remains.
  var pc=VerificaRisorse(await _hardware(ct),true,!_installata);lock(_gate)_pc=pc;if(!pc.Compatibile)throw new InvalidOperationException(pc.Motivo??"Il PC non ha le risorse necessarie.");
  // The lock file stays open until the lambda ends, keeping a second instance out for the whole
  // install.
  if(_processo!=null&&!_processo.Terminato)throw new InvalidOperationException("Arresta l'AI locale prima di ripetere l'installazione.");Directory.CreateDirectory(Percorso(""));await using var licenza=ApriEsclusiva();
  // gia accumulates the bytes of artifacts already handled so progress is overall: with artifacts
  // of 100 and 300 bytes, receiving 50 bytes of the second reports 150.
  long gia=0;foreach(var a in _catalogo.Artefatti){ct.ThrowIfCancellationRequested();Aggiorna("verify",a.Nome,gia);var p=Percorso(Path.Combine("download",a.Nome));if(!await ValidoAsync(p,a,ct))await ScaricaAsync(a,p,gia,ct);gia+=a.Byte;Aggiorna("verify",a.Nome,gia);}
  // A port from an earlier receipt is kept while it can still be bound; otherwise the OS picks a
  // free one.
  Aggiorna("install",null,gia);await EstraiAsync(ct);if(_porta==0||!PortaDisponibile(_porta))_porta=PortaLibera();
  var r=new Ricevuta(_catalogo.Impronta,_porta,DateTimeOffset.UtcNow);await ScriviAtomicoAsync(Percorso("installazione.json"),JsonSerializer.SerializeToUtf8Bytes(r,Json),ct);
  // The install flag is set only after the receipt is on disk, then the server is started in the
  // same job.
  lock(_gate){_installata=true;_fase="installed";}await AvviaInternoAsync(ct);});
 public StatoAiLocaleInstallazione Avvia()=>AvviaLavoro(AvviaInternoAsync);
 /// <summary>
 /// Cancels only the background job's token; a start running in AssicuraAvviataAsync follows its
 /// caller's token.
 /// </summary>
 public void Annulla(){lock(_gate){var a=_annulla;if(a==null)return;a.Cancel();}}
 /// <summary>
 /// The job's lambda catches its own exceptions, so this wait ends normally unless ct cancels the
 /// waiting, which leaves the job running.
 /// </summary>
 public async Task AttendiAsync(CancellationToken ct=default){Task? t;lock(_gate)t=_lavoro;if(t!=null)await t.WaitAsync(ct);}
 /// <summary>
 /// Waits for any pending job, requires an install, starts the server on the caller's flow if
 /// needed, and returns the profile that GettonePer will later accept.
 /// </summary>
 public async Task<ConfigurazioneAi> AssicuraAvviataAsync(CancellationToken ct=default){
  lock(_gate)ObjectDisposedException.ThrowIf(_disposto,this);await AttendiAsync(ct);lock(_gate){if(!_installata)throw new InvalidOperationException("Installa prima l'AI locale nelle impostazioni di Zalvoro.");}
  // Cancellation by the caller's token is recorded as "cancelled" with no message;
  // InvalidOperation and InvalidData messages are shown as they are, anything else gets a generic
  // text, and the exception is rethrown.
  try{await AvviaInternoAsync(ct);}catch(Exception ex){lock(_gate){_fase=ex is OperationCanceledException&&ct.IsCancellationRequested?"cancelled":"error";_errore=ex is OperationCanceledException&&ct.IsCancellationRequested?null:ex is InvalidOperationException||ex is InvalidDataException?ex.Message:"L'AI locale non è stata avviata. Verifica lo stato nelle impostazioni e riprova.";}throw;}
  lock(_gate)return Profilo()??throw new InvalidOperationException("Il profilo AI locale non è pronto.");}
 /// <summary>
 /// Non-local configurations need no token and get null; a local one must equal the current
 /// Profilo, which embeds the port, and the process must still be live and own that port.
 /// </summary>
 public string? GettonePer(ConfigurazioneAi configurazione){
  if(!configurazione.GestitaLocale)return null;
  lock(_gate){if(!_pronto||_processo==null||_processo.Terminato||!_processo.ProprietarioPorta(_porta)||_gettone==null||configurazione!=Profilo())throw new ErroreModelloLocale("L'AI locale integrata non è pronta o il profilo della conversazione è differente.");return _gettone;}}
 public async Task FermaAsync(CancellationToken ct=default){
  // Taking _avvioGate after the job ends means a start in progress finishes or fails before the
  // process is detached.
  Annulla();await AttendiAsync(ct);await _avvioGate.WaitAsync(ct);
  try{
   // The process is detached under the lock and disposed outside it, so status readers never wait
   // on shutdown.
   IAiLocaleProcesso? processo;lock(_gate){processo=_processo;_processo=null;_pronto=false;_gettone=null;}
   if(processo!=null)await processo.DisposeAsync();
   lock(_gate)_fase=_installata?"stopped":"idle";
  }finally{_avvioGate.Release();}}
 /// <summary>
 /// Allows one job at a time, resets progress and error fields, and replaces the previous
 /// cancellation source.
 /// </summary>
 StatoAiLocaleInstallazione AvviaLavoro(Func<CancellationToken,Task> azione){
  lock(_gate){
   ObjectDisposedException.ThrowIf(_disposto,this);if(_lavoro is{IsCompleted:false})throw new InvalidOperationException("Un'operazione dell'AI locale è già in corso.");
   _annulla?.Dispose();_annulla=new CancellationTokenSource();var ct=_annulla.Token;_errore=null;_file=null;_ricevuti=0;_fase="verify";
   // Started with CancellationToken.None so the task always runs and its catch blocks always
   // record the outcome.
   _lavoro=Task.Run(async()=>{
    // Only cancellation through this job's token counts as "cancelled"; every other failure
    // becomes "error" with a message chosen by exception type.
    try{await azione(ct);}
    catch(OperationCanceledException) when(ct.IsCancellationRequested){lock(_gate){_fase="cancelled";_errore=null;}}
    catch(Exception ex){lock(_gate){_fase="error";_errore=ex is InvalidOperationException||ex is InvalidDataException?ex.Message:ex is HttpRequestException?"Download non riuscito: verifica il collegamento Internet e riprova.":ex is UnauthorizedAccessException?"Zalvoro non può scrivere nella propria cartella dati.":ex is IOException?"Installazione locale interrotta da un errore sul disco. Controlla lo spazio e riprova.":"L'AI locale non è stata installata o avviata. Riprova dalle impostazioni.";}}
   },CancellationToken.None);
   // The snapshot is taken inside the same lock, so it already shows phase "verify" and an active
   // job.
   return Stato();}}
 async Task AvviaInternoAsync(CancellationToken ct){
  await _avvioGate.WaitAsync(ct);
  try{
   // When already ready this returns at once; the finally block still clears _avviando and
   // releases the semaphore.
   lock(_gate){ObjectDisposedException.ThrowIf(_disposto,this);_avviando=true;if(_pronto&&_processo!=null&&!_processo.Terminato&&_processo.ProprietarioPorta(_porta))return;if(!_installata)throw new InvalidOperationException("Installa prima l'AI locale nelle impostazioni di Zalvoro.");_pronto=false;_gettone=null;}
   if(_processo!=null)await _processo.DisposeAsync();_processo=null;
   // Here the install flag is known true, so only the 8 GB free RAM check can fail.
   var pc=VerificaRisorse(await _hardware(ct),true,!_installata);lock(_gate)_pc=pc;if(!pc.Compatibile)throw new InvalidOperationException(pc.Motivo??"Il PC non ha le risorse necessarie.");
   // Progress is set to the catalog total so the bar reads 100% during verification and startup.
   Aggiorna("verify",null,_catalogo.Artefatti.Sum(x=>x.Byte));
   // Every artifact is re-hashed on each start; any mismatch stops the launch and asks for a
   // reinstall.
   foreach(var artefatto in _catalogo.Artefatti){if(!await ValidoAsync(Percorso(Path.Combine("download",artefatto.Nome)),artefatto,ct))throw new InvalidDataException("Un file AI installato è assente o modificato: premi Installa per scaricare di nuovo solo i file necessari.");}
   await VerificaRuntimeAsync(Percorso(_runtime),ct);
   // 32 random bytes give a 64-character lowercase hex token, new for every launch.
   var gettone=Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
   Aggiorna("start",null,_catalogo.Artefatti.Sum(x=>x.Byte));
   // Threads are half the logical processors clamped to 1..8: 1 gives 1, 6 gives 3, 24 gives 8.
   // Alias and context 32768 must match Profilo and the checks in ProntoAsync.
   var avvio=new AvvioProcessoAiLocale(Percorso(Path.Combine(_runtime,_catalogo.RuntimeExe)),Percorso(Path.Combine("download",_catalogo.ModelloFile)),Percorso(Path.Combine("download",_catalogo.TemplateFile)),Percorso(_runtime),_porta,Math.Clamp(pc.ProcessoriLogici/2,1,8),"qwen3.5-4b-zalvoro",32768,gettone);
   var processo=await _processi.AvviaAsync(avvio,ct);
   lock(_gate)_processo=processo;
   try{
    // Readiness gets at most three minutes overall, and the caller's token can still cancel
    // earlier.
    using var timeout=CancellationTokenSource.CreateLinkedTokenSource(ct);timeout.CancelAfter(TimeSpan.FromMinutes(3));
    // Polls every 500 ms until the process owns the port and its metadata matches; an exit during
    // startup fails immediately.
    while(true){timeout.Token.ThrowIfCancellationRequested();if(processo.Terminato)throw new InvalidOperationException("Il runtime locale si è chiuso durante l'avvio. Verifica memoria e installazione.");if(processo.ProprietarioPorta(_porta)&&await ProntoAsync(avvio,gettone,timeout.Token))break;await Task.Delay(500,timeout.Token);}
    lock(_gate){_gettone=gettone;_pronto=true;_fase="ready";_errore=null;}
   }catch{await processo.DisposeAsync();lock(_gate){_processo=null;_gettone=null;_pronto=false;}throw;}
  }finally{lock(_gate)_avviando=false;_avvioGate.Release();}}
 /// <summary>
 /// Ready means /health reports "ok", /v1/models lists the alias, and /props shows the launch
 /// context size and a model path that resolves to the expected model file. Transport, status,
 /// parse and per-request timeout failures return false so the loop retries; only cancellation of
 /// ct propagates.
 /// </summary>
 async Task<bool> ProntoAsync(AvvioProcessoAiLocale a,string token,CancellationToken ct){
  try{
   using var h=await MetadatiAsync("/health",token,ct);if(!h.RootElement.TryGetProperty("status",out var stato)||stato.GetString()!="ok")return false;
   using var modelli=await MetadatiAsync("/v1/models",token,ct);if(!modelli.RootElement.TryGetProperty("data",out var elenco)||elenco.ValueKind!=JsonValueKind.Array||!elenco.EnumerateArray().Any(x=>x.TryGetProperty("id",out var id)&&id.GetString()==a.Alias))return false;
   using var props=await MetadatiAsync("/props",token,ct);
   if(!props.RootElement.TryGetProperty("default_generation_settings",out var generazione)
     ||!generazione.TryGetProperty("n_ctx",out var contesto)||contesto.GetInt32()!=a.Contesto
     ||!props.RootElement.TryGetProperty("model_path",out var percorso)
     ||!Path.GetFullPath(percorso.GetString()??"").Equals(a.Modello,StringComparison.OrdinalIgnoreCase))return false;
   return true;
  }catch(HttpRequestException){return false;}catch(JsonException){return false;}catch(InvalidDataException){return false;}catch(InvalidOperationException){return false;}
  catch(OperationCanceledException) when(!ct.IsCancellationRequested){return false;}}
 /// <summary>
 /// Sends an authenticated GET to the loopback port with a 3-second limit; a status other than 200
 /// throws InvalidDataException, and the body is read in chunks and rejected once it passes 64 KiB.
 /// </summary>
 async Task<JsonDocument> MetadatiAsync(string percorso,string token,CancellationToken ct){
  using var limite=CancellationTokenSource.CreateLinkedTokenSource(ct);limite.CancelAfter(TimeSpan.FromSeconds(3));
  using var richiesta=new HttpRequestMessage(HttpMethod.Get,$"http://127.0.0.1:{_porta}{percorso}");
  richiesta.Headers.Authorization=new("Bearer",token);
  using var risposta=await _servizio.SendAsync(richiesta,HttpCompletionOption.ResponseHeadersRead,limite.Token);
  if(risposta.StatusCode!=HttpStatusCode.OK)throw new InvalidDataException("Metadati AI locale non pronti.");
  await using var stream=await risposta.Content.ReadAsStreamAsync(limite.Token);using var memoria=new MemoryStream();var buffer=new byte[8192];
  while(true){var n=await stream.ReadAsync(buffer,limite.Token);if(n==0)break;if(memoria.Length+n>65536L)throw new InvalidDataException("Metadati AI locale troppo grandi.");memoria.Write(buffer,0,n);}
  return JsonDocument.Parse(memoria.ToArray());}
 /// <summary>
 /// The length check comes first so a file of the wrong size is never hashed; the hex digest
 /// comparison ignores case.
 /// </summary>
 async Task<bool> ValidoAsync(string percorso,ArtefattoAiLocale a,CancellationToken ct){
  if(!File.Exists(percorso)||new FileInfo(percorso).Length!=a.Byte)return false;
  await using var stream=new FileStream(percorso,FileMode.Open,FileAccess.Read,FileShare.Read,131072,FileOptions.SequentialScan|FileOptions.Asynchronous);
  var hash=await SHA256.HashDataAsync(stream,ct);return Convert.ToHexString(hash).Equals(a.Sha256,StringComparison.OrdinalIgnoreCase);}
 /// <summary>
 /// Streams into a ".partial" file while checking the declared length, a running byte count and an
 /// incremental hash, and moves it over the destination only after all match; on any failure the
 /// partial file is deleted.
 /// </summary>
 async Task ScaricaAsync(ArtefattoAiLocale artefatto,string destinazione,long precedenti,CancellationToken ct){
  Directory.CreateDirectory(Path.GetDirectoryName(destinazione)!);var parziale=Percorso(Path.Combine("download",artefatto.Nome+".partial"));Aggiorna("download",artefatto.Nome,precedenti);
  using var richiesta=new HttpRequestMessage(HttpMethod.Get,artefatto.Indirizzo);
  using var limite=CancellationTokenSource.CreateLinkedTokenSource(ct);limite.CancelAfter(TimeSpan.FromHours(2));
  using var risposta=await _download.SendAsync(richiesta,HttpCompletionOption.ResponseHeadersRead,limite.Token);
  // Exactly 200 is required, so a 206 partial response is rejected as well.
  if(!risposta.IsSuccessStatusCode||risposta.StatusCode!=HttpStatusCode.OK)throw new InvalidOperationException("Il server del download non ha restituito l'artefatto richiesto. Riprova più tardi.");
  // After redirects the request URI is the final one, and it must still use https.
  var finale=risposta.RequestMessage?.RequestUri;if(finale!=null&&finale.Scheme!="https")throw new InvalidDataException("Il download non ha mantenuto un collegamento HTTPS.");
  // A missing Content-Length is allowed; the running count below still enforces the catalog size.
  if(risposta.Content.Headers.ContentLength is{}lunghezza&&lunghezza!=artefatto.Byte)throw new InvalidDataException("La dimensione del download non corrisponde al catalogo verificato.");
  try{using var hash=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);await using(var ingresso=await risposta.Content.ReadAsStreamAsync(limite.Token))await using(var uscita=new FileStream(parziale,FileMode.Create,FileAccess.Write,FileShare.None,131072,FileOptions.SequentialScan|FileOptions.Asynchronous)){
    var buffer=new byte[131072];long ricevuti=0;while(true){var n=await ingresso.ReadAsync(buffer,limite.Token);if(n==0)break;ricevuti+=n;if(ricevuti>artefatto.Byte)throw new InvalidDataException("Il download supera la dimensione del catalogo verificato.");hash.AppendData(buffer,0,n);await uscita.WriteAsync(buffer.AsMemory(0,n),limite.Token);Aggiorna("download",artefatto.Nome,precedenti+ricevuti);}
    if(ricevuti!=artefatto.Byte||!Convert.ToHexString(hash.GetHashAndReset()).Equals(artefatto.Sha256,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Il download non corrisponde all'hash del catalogo: nessun file viene eseguito.");
    await uscita.FlushAsync(limite.Token);}
   // Cancellation is checked once more before the move, so a cancelled download never leaves a
   // final file.
   ct.ThrowIfCancellationRequested();File.Move(parziale,destinazione,true);}catch{if(File.Exists(parziale))File.Delete(parziale);throw;}}
 /// <summary>
 /// Reuses an existing runtime folder when it verifies, sets a corrupt one aside under a unique
 /// name, and extracts into a unique temporary folder moved into place only after every check
 /// passes.
 /// </summary>
 async Task EstraiAsync(CancellationToken ct){
  var runtime=Percorso(_runtime);
  // Only InvalidDataException sets the folder aside; I/O or access errors propagate unchanged.
  if(Directory.Exists(runtime)){try{await VerificaRuntimeAsync(runtime,ct);return;}catch(InvalidDataException){Directory.Move(runtime,Percorso(_runtime+".corrotto-"+Guid.NewGuid().ToString("N")));}}
  var temporaneo=Percorso(_runtime+".partial-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(temporaneo);
  try{
   using var zip=ZipFile.OpenRead(Percorso(Path.Combine("download",_catalogo.RuntimeZip)));
   var voci=VociSicure(zip);
   // Entry names are flat after VociSicure, so each file lands directly in the temporary folder;
   // each copy is checked against the entry's declared length both while copying and at the end.
   foreach(var voce in voci){ct.ThrowIfCancellationRequested();var destinazione=Path.Combine(temporaneo,voce.FullName);await using var ingresso=voce.Open();await using var uscita=new FileStream(destinazione,FileMode.CreateNew,FileAccess.Write,FileShare.None,131072,FileOptions.Asynchronous);var buffer=new byte[131072];long copiati=0;while(true){var n=await ingresso.ReadAsync(buffer,ct);if(n==0)break;copiati+=n;if(copiati>voce.Length)throw new InvalidDataException("Il runtime estratto supera la dimensione del pacchetto.");await uscita.WriteAsync(buffer.AsMemory(0,n),ct);}if(uscita.Length!=voce.Length)throw new InvalidDataException("Il runtime estratto ha una dimensione diversa dal pacchetto.");}
   if(!File.Exists(Path.Combine(temporaneo,_catalogo.RuntimeExe)))throw new InvalidDataException("Il pacchetto non contiene il server AI previsto.");
   await CopiaSupportoAsync(temporaneo,ct);
   // The finally block deletes the temporary folder only when the move did not happen.
   ct.ThrowIfCancellationRequested();Directory.Move(temporaneo,runtime);}finally{if(Directory.Exists(temporaneo))Directory.Delete(temporaneo,true);}}
 /// <summary>
 /// The folder may hold only names from the zip plus, for the default catalog, the support DLLs,
 /// with no subfolders or reparse points; each extracted file must match its zip entry in length
 /// and SHA-256. The zip itself is checked against the catalog before this is called.
 /// </summary>
 async Task VerificaRuntimeAsync(string runtime,CancellationToken ct){
  using var zip=ZipFile.OpenRead(Percorso(Path.Combine("download",_catalogo.RuntimeZip)));
  var voci=VociSicure(zip);
  var attesi=new HashSet<string>(voci.Select(x=>x.FullName),StringComparer.OrdinalIgnoreCase);if(_catalogo==CatalogoAiLocale.QwenCpu)foreach(var supporto in Supporto)attesi.Add(supporto.Nome);
  foreach(var presente in Directory.EnumerateFileSystemEntries(runtime)){if(!attesi.Contains(Path.GetFileName(presente))||Directory.Exists(presente)||(File.GetAttributes(presente)&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("Il runtime installato contiene file o collegamenti estranei al catalogo verificato.");}
  foreach(var voce in voci){var destinazione=Percorso(Path.Combine(_runtime,voce.FullName));if(!File.Exists(destinazione)||new FileInfo(destinazione).Length!=voce.Length)throw new InvalidDataException("Il runtime installato è stato modificato. Rimuovi solo l'installazione AI tramite assistenza e riprova.");await using var ingresso=voce.Open();var atteso=await SHA256.HashDataAsync(ingresso,ct);await using var file=File.OpenRead(destinazione);var reale=await SHA256.HashDataAsync(file,ct);if(!CryptographicOperations.FixedTimeEquals(atteso,reale))throw new InvalidDataException("Il runtime installato non corrisponde al pacchetto verificato.");}
  await CopiaSupportoAsync(runtime,ct);}

 /// <summary>
 /// Accepts 1 to 256 entries with flat, unique names of 1 to 180 characters and no separators,
 /// colons, trailing dot or space, control characters, or "." and "..". Unix symlink modes and the
 /// Windows reparse-point attribute are rejected, each entry may be at most 100 MiB and all
 /// together at most 256 MiB; "bin/server.exe", for example, fails on its slash.
 /// </summary>
 IReadOnlyList<ZipArchiveEntry> VociSicure(ZipArchive zip){
  if(zip.Entries.Count is<1 or>256)throw new InvalidDataException("Il pacchetto runtime contiene un numero di file inatteso.");var nomi=new HashSet<string>(StringComparer.OrdinalIgnoreCase);var voci=new List<ZipArchiveEntry>();long totale=0;
  foreach(var voce in zip.Entries){var nome=voce.FullName;if(nome.Length is<1 or>180||nome.Contains('/')||nome.Contains('\\')||nome.Contains(':')||nome is "."or".."||nome.EndsWith('.')||nome.EndsWith(' ')||nome.Any(char.IsControl)||!nomi.Add(nome)||(voce.ExternalAttributes>>16 & 0xF000)==0xA000||(voce.ExternalAttributes&1024)!=0||voce.Length is<0 or>100*1024*1024)throw new InvalidDataException("Il pacchetto runtime contiene percorsi, collegamenti o collisioni non ammessi.");totale+=voce.Length;if(totale>256L*1024*1024)throw new InvalidDataException("Il pacchetto runtime estratto è troppo grande.");if(Supporto.Any(s=>s.Nome.Equals(nome,StringComparison.OrdinalIgnoreCase)))throw new InvalidDataException("Il runtime contiene una dipendenza nativa fuori dal catalogo.");voci.Add(voce);}
  if(!nomi.Contains(_catalogo.RuntimeExe))throw new InvalidDataException("Il pacchetto non contiene il server AI previsto.");return voci;
 }
 /// <summary>
 /// For the default catalog only: each source DLL must match its digest, an existing copy in the
 /// runtime must match too, and a missing one is copied to ".partial" and then moved into place.
 /// </summary>
 async Task CopiaSupportoAsync(string runtime,CancellationToken ct){
 if(_catalogo!=CatalogoAiLocale.QwenCpu)return;
  foreach(var supporto in Supporto){
   var origine=Path.Combine(_supportoRuntime,supporto.Nome);
   if(!File.Exists(origine))throw new InvalidDataException("Mancano le dipendenze Microsoft dell'AI locale. Reinstalla questa versione di Zalvoro.");
   await using(var stream=File.OpenRead(origine))if(!Convert.ToHexString(await SHA256.HashDataAsync(stream,ct)).Equals(supporto.Sha256,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("La dipendenza Microsoft non corrisponde a quella verificata nel setup.");
   var destinazione=Path.Combine(runtime,supporto.Nome);
   if(File.Exists(destinazione)){await using var stream=File.OpenRead(destinazione);if(!Convert.ToHexString(await SHA256.HashDataAsync(stream,ct)).Equals(supporto.Sha256,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Una dipendenza Microsoft installata è stata modificata.");}
   else{var temporaneo=destinazione+".partial";File.Copy(origine,temporaneo,true);ct.ThrowIfCancellationRequested();File.Move(temporaneo,destinazione);}}}
 /// <summary>
 /// Writes to a ".partial" sibling and then replaces the target, so a cancelled write leaves any
 /// old file intact.
 /// </summary>
 static async Task ScriviAtomicoAsync(string percorso,byte[] dati,CancellationToken ct){var temporaneo=percorso+".partial";await File.WriteAllBytesAsync(temporaneo,dati,ct);ct.ThrowIfCancellationRequested();File.Move(temporaneo,percorso,true);}
 /// <summary>
 /// FileShare.None makes a second open fail with IOException, which becomes the "another instance"
 /// message; the caller holds the stream until it disposes it.
 /// </summary>
 FileStream ApriEsclusiva(){try{return new(Percorso("installazione.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);}catch(IOException){throw new InvalidOperationException("Un'altra istanza di Zalvoro sta installando l'AI locale.");}}
 /// <summary>
 /// The separator appended to _radice stops a sibling such as "ai-locale2" from passing the prefix
 /// test. The loop then walks from p up to _radice: for "download/x" it checks x, download and the
 /// root, rejecting any existing reparse point.
 /// </summary>
 string Percorso(string relativo){var p=Path.GetFullPath(Path.Combine(_radice,relativo));if(!p.Equals(_radice,StringComparison.OrdinalIgnoreCase)&&!p.StartsWith(_radice+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Il percorso AI locale esce dalla cartella prevista.");
  for(var corrente=p;corrente!=null&&corrente.Length>=_radice.Length;corrente=Path.GetDirectoryName(corrente))if((File.Exists(corrente)||Directory.Exists(corrente))&&(File.GetAttributes(corrente)&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("La cartella AI locale contiene un collegamento non ammesso.");
  return p;
 }
 /// <summary>
 /// Null until a port is assigned; otherwise a loopback /v1 URL with the same alias and context
 /// size used at launch.
 /// </summary>
 ConfigurazioneAi? Profilo()=>_porta==0?null:new("locale","qwen3.5-4b-zalvoro",$"http://127.0.0.1:{_porta}/v1","",0,32768,600,2048,true);
 /// <summary>
 /// The percentage is received bytes over the catalog total, clamped to 0..100: 250 of 1000 bytes
 /// gives 25.
 /// </summary>
 StatoAiLocaleInstallazione Stato(){var tot=_catalogo.Artefatti.Sum(x=>x.Byte);return new(_fase,_avviando||_lavoro is{IsCompleted:false},_installata,_pronto,_file,_ricevuti,tot,Math.Clamp(_ricevuti*100.0/tot,0,100),_errore,_pc,Profilo());}
 void Aggiorna(string fase,string? file,long ricevuti){lock(_gate){_fase=fase;_file=file;_ricevuti=ricevuti;}}
 /// <summary>
 /// Leaves an incompatible result or a ready server as it is; otherwise a start needs 8 GiB of free
 /// RAM and an install 8 GiB of free disk, RAM checked first, and a failure returns a copy marked
 /// incompatible with the reason.
 /// </summary>
 HardwareAiLocale VerificaRisorse(HardwareAiLocale pc,bool avvio,bool installazione){if(!pc.Compatibile||_pronto)return pc;var motivo=avvio&&pc.RamDisponibileByte<8L*1024*1024*1024?"Servono almeno 8 GB di RAM libera: chiudi altre applicazioni prima di avviare il modello.":installazione&&pc.DiscoDisponibileByte<8L*1024*1024*1024?"Servono almeno 8 GB liberi sul disco dei dati Zalvoro per installare il modello.":null;return motivo==null?pc:pc with{Compatibile=false,Motivo=motivo};}
 /// <summary>
 /// Binding port 0 lets the OS choose a free loopback port, which is read and then released.
 /// </summary>
 static int PortaLibera(){var l=new TcpListener(IPAddress.Loopback,0);l.Start();try{return ((IPEndPoint)l.LocalEndpoint).Port;}finally{l.Stop();}}
 static bool PortaDisponibile(int porta){try{var l=new TcpListener(IPAddress.Loopback,porta);l.Start();l.Stop();return true;}catch(SocketException){return false;}}
 /// <summary>
 /// Only the first call stops anything; shutdown gets 15 seconds, a timeout is swallowed, and the
 /// cancellation source and an owned client are disposed.
 /// </summary>
 public async ValueTask DisposeAsync(){lock(_gate){if(_disposto)return;_disposto=true;}using var limite=new CancellationTokenSource(TimeSpan.FromSeconds(15));try{await FermaAsync(limite.Token);}catch(OperationCanceledException){}finally{_annulla?.Dispose();if(_possiedeServizio)_servizio.Dispose();}}
 /// <summary>
 /// Saved to installazione.json with the catalog fingerprint, the port and the UTC install time.
 /// </summary>
 sealed record Ricevuta(string Catalogo,int Porta,DateTimeOffset InstallatoUtc);}
