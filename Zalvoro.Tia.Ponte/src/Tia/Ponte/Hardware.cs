/*
 * Builds a flat, paged inventory of a project's hardware by reflection. It walks device groups
 * recursively plus the ungrouped devices group, then each device's items, and below items their
 * channels and addresses. Every node gets a positional path id such as
 * progetto/gruppo-0/device-1/item-2, and records its parent's id. Without elemento a page of nodes
 * is listed; with elemento only that node comes back, with its attributes read. Failures while
 * reading properties or collections become warnings, not errors.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace Zalvoro.V2.Tia.Ponte {
 internal static class Hardware {
  /// <summary>
  /// Oggetto keeps the live object so its attributes can be read when the node is selected.
  /// </summary>
  private sealed class Nodo {public string Id,Padre,Tipo,Nome;public object Oggetto;}
  public static object Leggi(object progetto,string elemento,int inizio,int quanti){
   if(inizio<0 || quanti<1 || quanti>200)throw new InvalidOperationException("Paginazione hardware non valida: inizio >= 0, quanti fra 1 e 200.");
   var nodi=new List<Nodo>();var errori=new List<string>();
   Gruppo(progetto,"progetto","DeviceGroups",nodi,errori);
   // A missing UngroupedDevicesGroup adds a warning and is skipped.
   object senza=Proprieta(progetto,"UngroupedDevicesGroup","progetto",errori,false);
   if(senza!=null)Gruppo(senza,"non-raggruppati",null,nodi,errori);
   // inizio equal to the count is allowed and yields an empty page; only beyond it fails.
   if(inizio>nodi.Count)throw new InvalidOperationException("Pagina oltre la fine dell'inventario corrente.");
   Nodo scelto=null;
   // The tree is rebuilt on every call and ids are positional, so an id from an earlier listing
   // only matches while the structure is unchanged.
   if(!string.IsNullOrEmpty(elemento)){scelto=nodi.SingleOrDefault(n=>n.Id==elemento);if(scelto==null)throw new InvalidOperationException("Elemento hardware non trovato. Rileggi l'inventario corrente.");}
   var pagina=scelto==null?nodi.Skip(inizio).Take(quanti).ToArray():new[]{scelto};
   // prossimo is null when one element was selected or the page reaches the end. Attributes are
   // read only for a selected element, and their warnings join avvisi before completo is computed.
   return new{
    stato="offline; non misura il PLC e non prova il cablaggio",
    istante=DateTime.UtcNow.ToString("o",CultureInfo.InvariantCulture),
    totale=nodi.Count,
    prossimo=scelto==null&&inizio+pagina.Length<nodi.Count?(int?)(inizio+pagina.Length):null,
    elementi=pagina.Select(n=>new{
      id=n.Id,padre=n.Padre,tipo=n.Tipo,nome=n.Nome,
      attributi=scelto==null?null:Attributi(n.Oggetto,n.Id,errori)
    }).ToArray(),
    completo=errori.Count==0,
    avvisi=errori.ToArray(),
    nota="Prima elenca le pagine, poi indica elemento per leggere gli attributi di modulo, canale o area. Sono valori grezzi Openness: non dedurre scale, unita o limiti di processo se non dichiarati. L'inventario comprende tutte le stazioni, senza attribuire automaticamente le periferiche a una CPU."
   };
  }
  private static void Gruppo(object g,string percorso,string gruppi,List<Nodo>nodi,List<string>errori){
   // Only the project level lists DeviceGroups; nested groups are read through Groups. A null
   // gruppi, as for the ungrouped group, stops after its devices.
   int i=0;foreach(object d in Collezione(g,"Devices",percorso,errori))Visita(d,percorso+"/device-"+i++,percorso,"Device",nodi,errori);
   if(gruppi==null)return;i=0;foreach(object gruppo in Collezione(g,gruppi,percorso,errori))Gruppo(gruppo,percorso+"/gruppo-"+i++,"Groups",nodi,errori);
  }
  private static void Visita(object o,string id,string padre,string tipo,List<Nodo>nodi,List<string>errori){
   // Name is optional, so a node without it gets an empty name and no warning.
   object oNome=Proprieta(o,"Name",id,errori,true);
   nodi.Add(new Nodo{Id=id,Padre=padre,Tipo=tipo,Nome=oNome==null?"":oNome.ToString(),Oggetto=o});
   // Devices and device items descend into DeviceItems, but only device items read Channels and
   // Addresses.
   if(tipo!="Device" && tipo!="DeviceItem")return;
   int i=0;foreach(object d in Collezione(o,"DeviceItems",id,errori))Visita(d,id+"/item-"+i++,id,"DeviceItem",nodi,errori);
   if(tipo!="DeviceItem")return;
   i=0;foreach(object c in Collezione(o,"Channels",id,errori))Visita(c,id+"/channel-"+i++,id,"Channel",nodi,errori);
   i=0;foreach(object a in Collezione(o,"Addresses",id,errori))Visita(a,id+"/address-"+i++,id,"Address",nodi,errori);
  }
  private static IEnumerable<object>Collezione(object o,string nome,string dove,List<string>errori){
   // The sequence is copied into a list, so an enumeration error partway keeps the elements
   // already read.
   var v=Proprieta(o,nome,dove,errori) as IEnumerable;if(v==null)return new object[0];
   var tutte=new List<object>();
   try{foreach(object x in v)tutte.Add(x);}catch(Exception ex){errori.Add(dove+"/"+nome+": "+Messaggio(ex));}
   return tutte;
  }
  private static IEnumerable<Type>Tipi(object o)=>new[]{o.GetType()}.Concat(o.GetType().GetInterfaces());
  private static object Proprieta(object o,string nome,string dove,List<string>errori,bool facoltativa=false){
   // The concrete type is searched before its interfaces. An absent property warns unless
   // facoltativa, and an exception from the getter becomes a warning and null.
   try{var p=Tipi(o).Select(t=>t.GetProperty(nome)).FirstOrDefault(x=>x!=null);
    if(p==null){if(!facoltativa)errori.Add(dove+": proprieta "+nome+" non esposta dalla versione installata.");return null;}return p.GetValue(o,null);
   }catch(Exception e){errori.Add(dove+"/"+nome+": "+Messaggio(e));return null;}
  }
  private static object Chiama(object o,string nome,Type[]tipi,object[]args){
   var m=Tipi(o).Select(t=>t.GetMethod(nome,tipi)).FirstOrDefault(x=>x!=null)??
    throw new InvalidOperationException(nome+" non esposto.");
   return m.Invoke(o,args);
  }
  private static object[]Attributi(object o,string dove,List<string>errori){
   var lista=new List<object>();
   try{
    // If GetAttributeInfos or its enumeration fails, the list keeps what was gathered and one
    // warning is added.
    foreach(object info in(IEnumerable)Chiama(o,"GetAttributeInfos",Type.EmptyTypes,new object[0])){
     string nome=Convert.ToString(Proprieta(info,"Name",dove,errori,false),CultureInfo.InvariantCulture);
     string modo=Convert.ToString(Proprieta(info,"AccessMode",dove,errori,false),CultureInfo.InvariantCulture);
     if(string.IsNullOrEmpty(nome)){errori.Add(dove+": attributo senza nome.");continue;}
     // Attributes whose access mode text lacks "Read" are listed with no value and are not read.
     if(modo.IndexOf("Read",StringComparison.OrdinalIgnoreCase)<0){lista.Add(new{nome,modo,stato="non leggibile",valore=(object)null});continue;}
     try{
      object v=Chiama(o,"GetAttribute",new[]{typeof(string)},new object[]{nome});
      lista.Add(new{nome,modo,stato="letto",valore=Semplice(v)});
     }catch(Exception e){
      // The failure message is stored both in the warnings and in the attribute's own entry.
      errori.Add(dove+"/"+nome+": "+Messaggio(e));lista.Add(new{nome,modo,stato="errore",errore=Messaggio(e),valore=(object)null});
     }
    }
   }catch(Exception e){errori.Add(dove+": "+Messaggio(e));}
   return lista.ToArray();
  }
  /// <summary>
  /// Primitives and decimal come back as values; any other non-scalar object becomes its
  /// invariant-culture string, never a reference.
  /// </summary>
  private static object Semplice(object v){
   if(v==null||v is string||v is bool)return v;Type t=v.GetType();
   if(t.IsEnum)return v.ToString();if(t.IsPrimitive||v is decimal)return v;
   if(v is DateTime)return((DateTime)v).ToString("o",CultureInfo.InvariantCulture);
   return Convert.ToString(v,CultureInfo.InvariantCulture);
  }
  private static string Messaggio(Exception e){
   var t=e as System.Reflection.TargetInvocationException;
   // Recursively unwraps TargetInvocationException from reflective calls, so the message comes
   // from the innermost cause.
   return t==null||t.InnerException==null?e.Message:Messaggio(t.InnerException);
  }
 }
}
