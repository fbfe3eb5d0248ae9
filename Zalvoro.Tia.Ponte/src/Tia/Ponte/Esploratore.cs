/*
 * Lets a caller walk a project object graph by reflection, one step per call, through string
 * references. The project is stored as "progetto". Each navigable object that Valore returns is
 * added to the shared oggetti dictionary, so later Leggi calls can continue from that key. Leggi
 * rejects unknown keys, dispatches on the action, pages lists and gathers non-fatal errors into
 * avvisi next to the result.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace Zalvoro.V2.Tia.Ponte {
 internal sealed class Esploratore {
  private readonly Func<object,string,object> servizio;
  private readonly Dictionary<string,object> oggetti=new Dictionary<string,object>();
  /// <summary>
  /// Random per-instance prefix for generated keys, so keys made by one explorer differ from
  /// another's.
  /// </summary>
  private readonly string prefisso=Guid.NewGuid().ToString("N");
  public Esploratore(object progetto,Func<object,string,object> risolviServizio){oggetti["progetto"]=progetto;servizio=risolviServizio;}
  public object Leggi(string riferimento,string azione,string nome,int inizio,int quanti){
   if(inizio<0 || quanti<1||quanti>100) throw new InvalidOperationException("Pagina non valida: inizio >= 0, quanti 1..100.");
   if(!oggetti.TryGetValue(riferimento,out object o)) throw new InvalidOperationException("Riferimento scaduto o di un'altra sessione. Riparti da progetto.");
   var problemi=new List<string>();
   object risultato;
   switch(azione){
    case "descrivi":risultato=Descrivi(o,problemi);break;
    case "figli":
     // Only a name reported by GetCompositionInfos reaches GetComposition, so callers take names
     // from descrivi first.
     if(!Infos(o,"GetCompositionInfos",problemi,false).Any(i=>Testo(i,"Name")==nome)) throw new InvalidOperationException("Composizione non dichiarata: usa descrivi e scegli un nome disponibile.");
     object child=Invoca(o,"GetComposition",new[]{typeof(string)},nome);
     risultato=child is IEnumerable?Pagina(child,inizio,quanti,problemi):Valore(child);
     break;
    case "proprieta":
     // Ammessa refuses indexers, properties without a public getter, Parent, and types that are
     // neither scalar nor navigable.
     var p=Proprieta(o).FirstOrDefault(x=>x.Name==nome&&Ammessa(x)) ?? throw new InvalidOperationException("Proprieta non navigabile. Usa descrivi per quelle disponibili.");
     object v=p.GetValue(o,null);
     // Strings are enumerable but come back whole instead of being paged into characters.
     risultato=v is IEnumerable && !(v is string)?Pagina(v,inizio,quanti,problemi):Valore(v);
     break;
    case "attributi":
     var attr=Infos(o,"GetAttributeInfos",problemi,false);
     if(nome.Length>0)attr=attr.Where(a=>Testo(a,"Name")==nome).ToArray();
     if(nome.Length>0&&attr.Length==0)throw new InvalidOperationException("Attributo non dichiarato dall'oggetto. Usa descrivi.");
     var letti=attr.Skip(inizio).Take(quanti).Select(a=>{
      string an=Testo(a,"Name");
      // An attribute whose AccessMode text lacks "Read" is listed as unreadable, and GetAttribute
      // is not called for it.
      if(Testo(a,"AccessMode").IndexOf("Read",StringComparison.OrdinalIgnoreCase)<0)return new{nome=an,stato="non leggibile",valore=(object)null};
      // A failed read marks only that attribute as errore and adds a warning; the rest of the page
      // is still returned.
      try{return new{nome=an,stato="letto",valore=Valore(Invoca(o,"GetAttribute",new[]{typeof(string)},an))};}catch(Exception ex){problemi.Add(an+": "+Errore(ex));return new{nome=an,stato="errore",valore=(object)null};}
     }).ToArray();
     risultato=new{totale=attr.Length,prossimo=Prossimo(inizio,letti.Length,attr.Length),elementi=letti};
     break;
    // Only the service type ServizioAmmesso accepts is resolved, through the delegate given to the
    // constructor, and a null answer is an error.
    case "servizio":if(!ServizioAmmesso(nome))throw new InvalidOperationException("Servizio non abilitato alla navigazione offline.");object servito=servizio(o,nome);if(servito==null)throw new InvalidOperationException("Servizio non disponibile su questo oggetto.");risultato=Valore(servito);break;
    default:throw new InvalidOperationException("Azione ammessa: descrivi, figli, proprieta, attributi, servizio.");
   }
   return new{riferimento,azione,nome,tipoProprietario=o.GetType().FullName,risultato,completo=problemi.Count==0,avvisi=problemi.ToArray(),istante=DateTime.UtcNow.ToString("o"),nota="Configurazione engineering offline. Riferimenti validi solo in questa sessione; nessuna operazione fisica o modifica eseguita."};
  }
  /// <summary>
  /// Service infos are optional here, so an object without GetServiceInfos adds no warning, unlike
  /// attributes and compositions.
  /// </summary>
  private object Descrivi(object o,List<string> errori)=>new{
   nome=Nome(o),
   attributi=Infos(o,"GetAttributeInfos",errori,false).Select(a=>new{nome=Testo(a,"Name"),modo=Testo(a,"AccessMode")}).ToArray(),
   composizioni=Infos(o,"GetCompositionInfos",errori,false).Select(a=>new{nome=Testo(a,"Name")}).ToArray(),
   servizi=Infos(o,"GetServiceInfos",errori,true).Select(a=>{var t=Get(a,"Type") as Type;string n=t==null?"":t.FullName;return new{tipo=n,ammesso=ServizioAmmesso(n)};}).ToArray(),
   proprieta=Proprieta(o).Where(Ammessa).Select(p=>new{nome=p.Name,tipo=p.PropertyType.FullName}).ToArray()};
  private object Pagina(object v,int inizio,int quanti,List<string> errori){
   var en=v as IEnumerable;if(en==null)throw new InvalidOperationException("La composizione non espone un elenco leggibile.");var vals=new List<object>();int n=0;
   // The whole sequence is walked to count totale, but only items from inizio, at most quanti, are
   // converted. An exception partway keeps what was read and becomes a warning.
   try{foreach(object item in en){if(n>=inizio&&vals.Count<quanti)vals.Add(Valore(item));n++;}}catch(Exception ex){errori.Add("Elenco parziale: "+Errore(ex));}
   return new{totale=n,prossimo=Prossimo(inizio,vals.Count,n),elementi=vals.ToArray()};}
  /// <summary>
  /// For example, inizio 10 with 5 read and totale 17 gives 15; with totale 15 it gives null.
  /// </summary>
  private static int? Prossimo(int inizio,int letti,int totale)=>inizio+letti<totale?(int?)(inizio+letti):null;
  private object Valore(object v){
   if(v==null||v is string||v is bool||v is decimal)return v;Type t=v.GetType();
   if(t.IsEnum)return v.ToString();if(t.IsPrimitive)return Convert.ToString(v,CultureInfo.InvariantCulture);
   if(v is DateTime)return((DateTime)v).ToString("o",CultureInfo.InvariantCulture);
   if(!TipoNavigabile(t))return new{tipo=t.FullName,navigabile=false};
   // Lookup is by reference, so the same object keeps its key. A new key is prefix plus the
   // current count: after "progetto" the first object gets prefix:1 and the second prefix:2.
   string rif=oggetti.FirstOrDefault(k=>k.Value==v).Key;if(rif==null){rif=prefisso+":"+oggetti.Count;oggetti[rif]=v;}
   return new{riferimento=rif,tipo=t.FullName,nome=Nome(v)};
  }
  /// <summary>
  /// Navigable means a full name in the HW, SW or Library namespaces, starting with
  /// Siemens.Engineering.Hmi, or one of the two multilingual text types.
  /// </summary>
  private static bool TipoNavigabile(Type t){string n=t.FullName??"";return n.StartsWith("Siemens.Engineering.HW.",StringComparison.Ordinal)||n.StartsWith("Siemens.Engineering.SW.",StringComparison.Ordinal)||n.StartsWith("Siemens.Engineering.Library.",StringComparison.Ordinal)||n.StartsWith("Siemens.Engineering.Hmi",StringComparison.Ordinal)||n=="Siemens.Engineering.MultilingualText"||n=="Siemens.Engineering.MultilingualTextItem";}
  private static bool ServizioAmmesso(string n)=>n=="Siemens.Engineering.HW.Features.SoftwareContainer";
  private static bool Ammessa(PropertyInfo p){if(p.GetIndexParameters().Length!=0||p.GetGetMethod()==null||p.Name=="Parent")return false;Type t=p.PropertyType;return t.IsPrimitive||t.IsEnum||t==typeof(string)||t==typeof(decimal)||TipoNavigabile(t);}
  private static IEnumerable<Type> Tipi(object o){return new[]{o.GetType()}.Concat(o.GetType().GetInterfaces());}
  /// <summary>
  /// Merges properties of the concrete type and all its interfaces, keeping the first per name, so
  /// the concrete type wins a clash.
  /// </summary>
  private static PropertyInfo[]Proprieta(object o)=>Tipi(o).SelectMany(t=>t.GetProperties()).GroupBy(p=>p.Name).Select(g=>g.First()).ToArray();
  private static object Get(object o,string nome)=>Proprieta(o).FirstOrDefault(p=>p.Name==nome)?.GetValue(o,null);
  private static string Testo(object o,string nome)=>Convert.ToString(Get(o,nome),CultureInfo.InvariantCulture)??"";
  /// <summary>
  /// Any exception while reading Name gives an empty string.
  /// </summary>
  private static string Nome(object o){try{return Testo(o,"Name");}catch{return "";}}
  /// <summary>
  /// The concrete type is searched first, then each interface, and the first method with a matching
  /// signature is invoked.
  /// </summary>
  private static object Invoca(object o,string nome,Type[] tipi,params object[] args){var m=Tipi(o).Select(t=>t.GetMethod(nome,tipi)).FirstOrDefault(x=>x!=null)??throw new InvalidOperationException(nome+" non disponibile su "+o.GetType().FullName);return m.Invoke(o,args);}
  /// <summary>
  /// On any failure this returns an empty array, and it adds a warning unless facoltativo is true.
  /// </summary>
  private static object[]Infos(object o,string metodo,List<string>errori,bool facoltativo=false){try{return((IEnumerable)Invoca(o,metodo,Type.EmptyTypes)).Cast<object>().ToArray();}catch(Exception ex){if(!facoltativo)errori.Add(metodo+": "+Errore(ex));return new object[0];}}
  private static string Errore(Exception ex)=>ex.GetBaseException().Message;
 }
}
