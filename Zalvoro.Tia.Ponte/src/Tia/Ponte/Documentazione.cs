/*
 * Searches the XML documentation files matching Siemens.Engineering*.xml in one folder, in sorted
 * path order with DTDs prohibited. It looks either for an exact member id, or for members whose id
 * plus whitespace-collapsed text contains every word, ignoring case. A file that fails to load
 * adds a warning and the search goes on, so completo is true only when every file loaded and at
 * least one exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace Zalvoro.V2.Tia.Ponte {
 internal sealed class Documentazione {
  private readonly string cartella;
  public Documentazione(string cartellaApi){cartella=cartellaApi;}
  public object Cerca(string query,string membro,int inizio){
   if(inizio<0)throw new InvalidOperationException("inizio deve essere >= 0.");
   if(query.Trim().Length==0&&membro.Length==0)throw new InvalidOperationException("Specifica cerca oppure il membro esatto.");
   var hits=new List<object>();var problemi=new List<string>();int tot=0;string[] parole=query.Split(new[]{' '},StringSplitOptions.RemoveEmptyEntries);
   string[] files=Directory.GetFiles(cartella,"Siemens.Engineering*.xml").OrderBy(p=>p).ToArray();
   foreach(string file in files) try{
    using(var rd=XmlReader.Create(file,new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null})){
     var doc=XDocument.Load(rd);
     foreach(var m in doc.Descendants("member")){string id=(string)m.Attribute("name")??"";string testo=Regex.Replace(m.Value,@"\s+"," ").Trim();
      // The first member whose id matches returns up to 8000 characters from inizio, clamped to
      // the text length, plus the next offset. For example, 20000 characters read from 8000 give
      // prossimo 16000. An id that is never found falls through to an empty result.
      if(membro.Length>0){if(id!=membro)continue;int off=Math.Min(inizio,testo.Length);string piece=testo.Substring(off,Math.Min(8000,testo.Length-off));return new{fonte=Path.GetFileName(file),id,testo=piece,prossimo=off+piece.Length<testo.Length?(int?)(off+piece.Length):null,nota="Documentazione SDK della versione installata; non autorizza operazioni."};}
      // Every match adds to tot, but only matches from index inizio onward are kept, at most
      // eight. Each excerpt is cut to 1200 characters, and piu flags the cut.
      if(parole.All(p=>(id+" "+testo).IndexOf(p,StringComparison.OrdinalIgnoreCase)>=0)){if(tot>=inizio&&hits.Count<8)hits.Add(new{fonte=Path.GetFileName(file),id,estratto=testo.Length>1200?testo.Substring(0,1200):testo,piu=testo.Length>1200});tot++;}}
    }}catch(Exception ex){problemi.Add(Path.GetFileName(file)+": "+ex.GetBaseException().Message);}
   return new{totale=tot,risultati=hits.ToArray(),prossimo=inizio+hits.Count<tot?(int?)(inizio+hits.Count):null,completo=problemi.Count==0&&files.Length>0,avvisi=problemi.ToArray(),nota=files.Length==0?"Documentazione XML SDK assente nell'installazione.":"Documentazione SDK locale. Gli attributi dinamici possono comparire solo nell'esplorazione dell'oggetto reale. Nessuna autorizzazione concessa."};
  }
 }
}
