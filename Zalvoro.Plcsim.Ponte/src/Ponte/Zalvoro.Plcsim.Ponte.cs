/*
 * Reads one JSON request line from standard input and dispatches its Comando to a BancoSdk. It
 * writes a single JSON line holding ok with either risposta or errore, and returns exit code 0 on
 * success or 1 on any exception. Salva stores a report by writing a temporary file and then
 * swapping it into place.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Zalvoro.V2.Plcsim.Ponte
{
 internal sealed class Richiesta { public string Comando{get;set;} public string DirectoryProva{get;set;} public string Archivio{get;set;} public string ProjectId{get;set;} public string PianoSha256{get;set;} public PianoPlcsim Piano{get;set;} public string IstanzaLive{get;set;} public string OperazioneLive{get;set;} public bool ScritturaAbilitata{get;set;} public string ModoCpu{get;set;} public VoceLive[] VociLive{get;set;} }
 internal sealed class VoceLive { public string Indirizzo{get;set;} public string Tipo{get;set;} public string Valore{get;set;} }
 internal static class Program
 {
  static readonly JavaScriptSerializer Json=new JavaScriptSerializer{ MaxJsonLength=4*1024*1024 };
  static int Main()
  {
   Console.InputEncoding=new UTF8Encoding(false);Console.OutputEncoding=new UTF8Encoding(false);
   // Only the first line is read, so the request must be single-line JSON. Its length cap equals
   // the serializer's MaxJsonLength.
   try{var s=Console.ReadLine(); if(s==null||s.Length>4*1024*1024)throw new ArgumentException("Richiesta mancante o troppo grande.");
    var r=Json.Deserialize<Richiesta>(s); if(r==null||(r.Comando!="scopri"&&r.Comando!="prova"&&r.Comando!="live"&&r.Comando!="pulisci"))throw new ArgumentException("Comando ammesso: scopri, prova, live o pulisci.");
    // The using block disposes banco even when a command throws. Other Comando values are already
    // rejected above, so the final branch is prova.
    using(var banco=new BancoSdk()){ var risposta=r.Comando=="scopri"?(object)banco.Inventario():r.Comando=="live"?banco.Live(r):r.Comando=="pulisci"?banco.Pulisci(r):banco.Prova(r);
     Console.WriteLine(Json.Serialize(new { ok=true, risposta }));}return 0;
   }catch(Exception e){Console.WriteLine(Json.Serialize(new { ok=false, errore=e.GetBaseException().Message }));return 1;}
  }
  /// <summary>
  /// The report is written to file+".tmp" and then replaces or is moved onto the target. When an
  /// IOException's low 16 bits are 32, 33, 1175 or 1176, the move is retried every 20 ms until 1000
  /// ms have passed; any other error, or one after that time, propagates.
  /// </summary>
  internal static void Salva(string file,object report){var t=file+".tmp";File.WriteAllText(t,Json.Serialize(report),new UTF8Encoding(false));var w=Stopwatch.StartNew();for(;;){try{if(File.Exists(file))File.Replace(t,file,null);else File.Move(t,file);break;}catch(IOException e) when(w.ElapsedMilliseconds<1000 && new[]{32,33,1175,1176}.Contains(e.HResult&0xffff)){Thread.Sleep(20);continue;}}}
 }
}
