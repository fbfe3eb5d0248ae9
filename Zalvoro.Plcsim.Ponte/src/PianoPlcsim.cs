/*
 * Checks a PLCSIM test plan before it runs. PianoPlcsim holds the plan's settings and its
 * PassoPlcsim steps, and its Verifica throws ArgumentException at the first rule that fails. When
 * a program is to be started from a cartella_tia memory, Verifica also asks
 * CompatibilitaPlcsimAdvanced, which maps a CPU article prefix to a rejection message, where an
 * empty message means accepted. LimitiArchivioPlcsim separately bounds an archive's decompressed
 * byte total and entry count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace Zalvoro.V2.Plcsim
{
 public static class LimitiArchivioPlcsim {
  /// <summary>
  /// Both limits are inclusive: exactly 2147483648 bytes (2 GiB) or 100000 entries pass, one more
  /// fails, and negative values also fail.
  /// </summary>
  public const long MassimoByte=2147483648L; public const int MassimoVoci=100000;
  public static void Verifica(long byteTotali,int voci){ if(byteTotali<0L||byteTotali>MassimoByte||voci<0||voci>MassimoVoci)throw new ArgumentException("Archivio memoria oltre il limite dichiarato: 2 GiB decompressi, 100000 voci.");}
 }
 public sealed class PianoPlcsim {
  public int Formato{get;set;}=1; public string Nome{get;set;}=""; public string ArchivioMemoria{get;set;}=""; public string FormatoMemoria{get;set;}="archivio_plcsim"; public string ArticoloCpu{get;set;}=""; public string Sha256Archivio{get;set;}="";
  public int TimeoutMs{get;set;} public bool AvviaProgramma{get;set;} public List<PassoPlcsim> Passi{get;set;}=new List<PassoPlcsim>();
  public void Verifica(){ if(Formato!=1||string.IsNullOrWhiteSpace(Nome))throw new ArgumentException("Piano: formato 1 e nome obbligatori.");
   if(TimeoutMs<=0)throw new ArgumentException("Piano: timeoutMs positivo obbligatorio; nessun limite implicito di passi.");
   if(Passi==null||Passi.Count==0)throw new ArgumentException("Piano privo di passi.");
   if(FormatoMemoria!="archivio_plcsim" && FormatoMemoria!="cartella_tia") throw new ArgumentException("FormatoMemoria: archivio_plcsim oppure cartella_tia (ZIP con SIMATIC_MC).");
   // This check also runs for an empty article when a program starts from cartella_tia, where the
   // empty string then fails the length test. A valid value has 19 characters, begins with "6ES7 "
   // and holds only uppercase letters, digits, spaces and hyphens; "6ES7 511-1AK02-0AB0" is 19
   // characters.
   if(!string.IsNullOrEmpty(ArticoloCpu)||(AvviaProgramma&&FormatoMemoria=="cartella_tia")){ if(ArticoloCpu==null||ArticoloCpu.Length!=19||!ArticoloCpu.StartsWith("6ES7 ",StringComparison.Ordinal)||ArticoloCpu.Any(c=>!((c>='A'&&c<='Z')||(c>='0'&&c<='9')||c==' '||c=='-')))throw new ArgumentException("articoloCpu: articolo Siemens esatto di 19 caratteri, ad esempio 6ES7 511-1AK02-0AB0, obbligatorio per cartella_tia. Nessun tipo CPU generico implicito.");}
   if(AvviaProgramma&&FormatoMemoria=="cartella_tia"){var compat=CompatibilitaPlcsimAdvanced.MotivoRifiuto(ArticoloCpu); if(compat.Length>0)throw new ArgumentException(compat);}
   if(AvviaProgramma && string.IsNullOrWhiteSpace(ArchivioMemoria))throw new ArgumentException("AvviaProgramma richiede un archivio memoria PLCSIM identificato dal suo SHA256.");
   // With the previous check, an archive is present exactly when AvviaProgramma is true. A
   // whitespace-only archive fails one of the two checks either way.
   if(!AvviaProgramma && !string.IsNullOrEmpty(ArchivioMemoria))throw new ArgumentException("Una memoria con programma richiede avviaProgramma=true: l'archivio potrebbe avviarsi automaticamente all'accensione.");
   if(!string.IsNullOrEmpty(ArchivioMemoria)){ if(Sha256Archivio==null||Sha256Archivio.Length!=64||!Sha256Archivio.All(Uri.IsHexDigit))throw new ArgumentException("Archivio memoria: SHA256 di 64 cifre esadecimali obbligatorio.");}
   foreach(var p in Passi){ if(p==null||!new[]{"input","attesa","asserzione","cicli","stop","run"}.Contains(p.Azione))throw new ArgumentException("Azione ammessa: input, attesa, asserzione, cicli, stop, run.");
    // The TimeoutMs and DurataMs of each step must lie between 0 and the plan's TimeoutMs,
    // inclusive.
    if(p.TimeoutMs<0||p.DurataMs<0||p.TimeoutMs>TimeoutMs||p.DurataMs>TimeoutMs)throw new ArgumentException("Tempi di passo non validi rispetto al budget del piano.");
    if(new[]{"cicli","stop","run"}.Contains(p.Azione)&&!AvviaProgramma)throw new ArgumentException("cicli, stop e run richiedono un programma identificato.");
    if(p.Azione=="cicli"){if(p.Cicli<=0||p.TimeoutMs<=0)throw new ArgumentException("cicli richiede numero positivo e timeoutMs positivo.");}
    // Input steps may write only area I, while assertions may read I, Q or M.
    if(p.Azione=="input"||p.Azione=="asserzione"){if(p.Azione=="input"&&p.Area!="I")throw new ArgumentException("Si scrivono soltanto ingressi I del simulatore proprio.");
     // Offset plus count is summed as long so that it cannot overflow int. Each step takes 1 to
     // 65536 values, each from 0 to 255.
     if(!new[]{"I","Q","M"}.Contains(p.Area)||p.Offset<0||p.Valori==null||p.Valori.Length==0||p.Valori.Length>65536||p.Valori.Any(v=>v<0||v>255)||p.Offset+(long)p.Valori.Length>4294967295L)throw new ArgumentException("Area I/Q/M, offset e valori byte non validi.");
    }
   }
   // Once any cicli step exists, only input, cicli and asserzione steps with TimeoutMs 0 are
   // allowed.
   if(Passi.Any(p=>p.Azione=="cicli")){ if(Passi.Any(p=>p.Azione=="attesa"||p.Azione=="stop"||p.Azione=="run"||(p.Azione=="asserzione"&&p.TimeoutMs>0)))throw new ArgumentException("Il piano a cicli usa solo input, cicli e asserzioni immediate: le attese di tempo reale non fanno avanzare una CPU congelata.");}
  }
 }
 /// <summary>
 /// Defaults: Area is "I", Valori is empty, and DurataMs, TimeoutMs and Cicli start at 0.
 /// </summary>
 public sealed class PassoPlcsim { public string Nome{get;set;}="";public string Azione{get;set;}="";public string Area{get;set;}="I";public int Offset{get;set;}public int[] Valori{get;set;}=new int[0];public int DurataMs{get;set;}public int TimeoutMs{get;set;} public int Cicli{get;set;} }
 public static class CompatibilitaPlcsimAdvanced {
  public static string MotivoRifiuto(string articolo){
   // Spaces are removed and letters uppercased before the prefix match, so "6ES7 511-1AK02-0AB0"
   // becomes "6ES7511-1AK02-0AB0" and matches "6ES751". Null is treated as empty and falls through
   // to the unrecognised message.
   var a=(articolo??"").Replace(" ","").ToUpperInvariant();
   if(a.StartsWith("6ES72",StringComparison.Ordinal))return "La CPU S7-1200 non è supportata dal banco PLCSIM Advanced V7 Upd1. Verificare un percorso S7-PLCSIM standard compatibile con TIA e firmware; non cambiare CPU della commessa e non modificare utenti o protezioni per aggirare questa incompatibilità.";
   if(a.StartsWith("6ES73",StringComparison.Ordinal)||a.StartsWith("6ES74",StringComparison.Ordinal))return "Questa famiglia CPU non è supportata dal banco PLCSIM Advanced. Verificare il simulatore adatto senza convertire la commessa.";
   // Only these two prefixes return the empty string. Every other article gets a non-empty reason.
   if(a.StartsWith("6ES751",StringComparison.Ordinal)||a.StartsWith("6ES767",StringComparison.Ordinal))return "";
   return "Articolo CPU non riconosciuto per il banco PLCSIM Advanced: verificare famiglia, firmware e supporto SDK prima dell'export. Nessuna compatibilità presunta.";
  }
 }
}
