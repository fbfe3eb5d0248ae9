/*
 * Extracts dependency relations from PLC block sources. SimaticML XML exports are read as an XML
 * tree, and .scl, .db and .udt text is tokenized and scanned for declarations, calls and global
 * references. Both paths return a LetturaRelazioniPlc carrying a status and a note on what was and
 * was not analyzed. The text path runs Tokenizza first, which blanks comments, strings and
 * attributes but keeps newlines, so header lines found by SorgenteScl in the cleaned text match
 * token line numbers. Unclosed lexemes or unmatched headers return an empty relation list rather
 * than partial results.
 */
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Zalvoro.V2.Formati;
namespace Zalvoro.V2.Tools;
public static class RelazioniSoftwarePlc
{
 public static LetturaRelazioniPlc Leggi(string percorso,CancellationToken ct=default)
 {
  ct.ThrowIfCancellationRequested();string e=Path.GetExtension(percorso).ToLowerInvariant();
  // The extension is lower-cased first, so ".XML" and ".Scl" take the same paths as their
  // lower-case forms.
  if(e==".xml")return Xml(percorso,ct);if(e is ".scl" or ".db" or ".udt")return Scl(File.ReadAllText(percorso),ct);
  return new(e,"non determinato","non_supportato",Array.Empty<string>(),Array.Empty<RelazioneSoftwarePlc>(),"Formato non analizzato. L'assenza di relazioni non dimostra assenza di dipendenze.");
 }
 /// <summary>
 /// Pulito is the source with comments, strings and attributes blanked. Chiuso is false once any
 /// comment, literal or quoted name is left unterminated.
 /// </summary>
 private sealed record Lessico(string Pulito,IReadOnlyList<Token>Token,bool Chiuso);
 /// <summary>
 /// Nome marks identifier-like tokens, quoted names included. Quotato tokens hold the name without
 /// its double quotes.
 /// </summary>
 private sealed record Token(string Testo,int Riga,bool Nome,bool Quotato=false);
 // CallInfo, Instance, Access e InstanceOfName dalle reti ST/FLG. STL/AWL, chiamate dinamiche e flusso restano fuori.
 private static LetturaRelazioniPlc Xml(string percorso,CancellationToken ct)
 {
  // DTDs are prohibited, no resolver is set and the document size is capped. Line info is kept so
  // each relation can cite its source line.
  var id=BloccoXml.Leggi(percorso);using var lettore=XmlReader.Create(percorso,new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=33554432});var x=XDocument.Load(lettore,LoadOptions.SetLineInfo);
  // Single throws if the root has zero or several SW.Blocks.* children.
  var blocco=x.Root!.Elements().Single(e=>e.Name.LocalName.StartsWith("SW.Blocks.",StringComparison.Ordinal));var fuori=new List<RelazioneSoftwarePlc>();
  if(id.Classe=="InstanceDB"&&blocco.Element("AttributeList")! is var attr&&attr.Element("InstanceOfName")is{Value.Length:>0}d)Aggiungi(d,d.Value,"istanza_db",attr.Element("InstanceOfType")?.Value,id.Nome);
  // Ripetizioni dello stesso nodo in più reti restano distinte: località confinata.
  var reti=blocco.Descendants().Where(e=>e.Name.LocalName=="NetworkSource").SelectMany(e=>e.Elements()).ToArray();int conosciute=0;
  foreach(var rete in reti){ct.ThrowIfCancellationRequested();var spazio=rete.Name.NamespaceName;
   // A network counts only if its namespace is the Openness NetworkSource URI for its own local
   // name. Inside it, only elements in the same namespace and not nested in comment or text
   // elements are kept, so commented-out calls are not reported.
   if((rete.Name.LocalName is "FlgNet" or "StructuredText")&&spazio.StartsWith("http://www.siemens.com/automation/Openness/SW/NetworkSource/"+rete.Name.LocalName+"/",StringComparison.Ordinal)){conosciute++;var cod=rete.Descendants().Where(e=>e.Name.Namespace==rete.Name.Namespace&&!e.Ancestors().TakeWhile(a=>a!=rete).Any(a=>a.Name.LocalName is "LineComment" or "BlockComment" or "Comment" or "Text")).ToArray();
    // Only a CallInfo directly under a Call is read, and one without a Name is skipped. BlockType
    // becomes the relation type.
    foreach(var c in cod.Where(e=>e.Name.LocalName=="CallInfo"&&e.Parent?.Name.LocalName=="Call")){string? nome=(string?)c.Attribute("Name");if(string.IsNullOrWhiteSpace(nome))continue;var tipo=(string?)c.Attribute("BlockType");Aggiungi(c,nome,"chiamata_blocco",tipo);
    // Instance è annidato in CallInfo.
    foreach(var ist in c.Elements().Where(e=>e.Name.LocalName=="Instance")){string item=string.Join(".",Componenti(ist));if(item.Length==0)continue;string? ambito=(string?)ist.Attribute("Scope");Aggiungi(ist,item,ambito=="GlobalVariable"?"usa_istanza_globale":ambito=="LocalVariable"?"usa_istanza_locale":"usa_istanza_scope_non_classificato",tipo,nome);}
   }
   // For a global Symbol with components Dati and x, the target is Dati and the instance is
   // "Dati.x". Local and other scopes are ignored.
   foreach(var accesso in cod.Where(e=>e.Name.LocalName=="Access")){string s=(string?)accesso.Attribute("Scope")??"";if(s=="GlobalVariable"&&accesso.Elements().FirstOrDefault(e=>e.Name.LocalName=="Symbol")is{}sim){string[] n=Componenti(sim);if(n.Length>0)Aggiungi(accesso,n[0],"riferimento_globale",null,string.Join(".",n));}
   else if(s=="Call"){foreach(var ist in accesso.Elements().Where(e=>e.Name.LocalName=="Instruction")){string? n=(string?)ist.Attribute("Name");if(!string.IsNullOrEmpty(n))Aggiungi(ist,n,"chiamata_istruzione");}if(accesso.Elements().FirstOrDefault(e=>e.Name.LocalName=="Symbol")is{}simbolo){string[] n=Componenti(simbolo);if(n.Length>0)Aggiungi(accesso,string.Join(".",n),"chiamata_simbolica");}}}
  }}
  return new("SimaticML",id.Linguaggio,"parziale",new[]{id.Nome},fuori,$"Lette {conosciute}/{reti.Length} reti FlgNet/StructuredText: CallInfo, Instance, Access globali/Call e InstanceOfName. Istruzioni distinte dai blocchi. Non analizzati flusso, cablaggio reti, chiamate indirette, STL/AWL, tipi d'interfaccia, sicurezza o equivalenza funzionale. Il linguaggio dichiarato da solo non prova copertura del corpo.");
  // Reads Component names from the element's Symbol child, or from the element itself if it has
  // none. Empty names are dropped.
  string[] Componenti(XElement e)=>(e.Elements().FirstOrDefault(x=>x.Name.LocalName=="Symbol")??e).Elements().Where(x=>x.Name.LocalName=="Component"&&x.Name.Namespace==e.Name.Namespace).Select(x=>(string?)x.Attribute("Name")).Where(n=>!string.IsNullOrEmpty(n)).Select(n=>n!).ToArray();
  // Each relation gets the source line and a slash path of local names from the root down to the
  // element. The seventh field is left default.
  void Aggiungi(XElement e,string a,string genere,string? tipo=null,string? istanza=null)=>fuori.Add(new(id.Nome,a,genere,tipo,istanza,((IXmlLineInfo)e).LineNumber,default,string.Join("/",e.AncestorsAndSelf().Reverse().Select(x=>x.Name.LocalName))));
 }
 // Tokenizer rigoroso: commenti cancellano il codice, attributi / blocchi non chiusi fanno fallire.
 private static LetturaRelazioniPlc Scl(string testo,CancellationToken ct)
  {
   // Newlines are normalized to '\n' so the tokenizer's line count and the Split agree.
   var lessico=Tokenizza(testo.Replace("\r\n","\n").Replace('\r','\n'),ct);var pulito=lessico.Pulito.Split('\n');
   var intestazioni=SorgenteScl.Dichiarazioni(pulito);var fuori=new List<RelazioneSoftwarePlc>();
   // Lexing errors are reported only after headers are read, but they override every other result.
   if(!lessico.Chiuso)return new("SCL","SCL","errore",Array.Empty<string>(),Array.Empty<RelazioneSoftwarePlc>(),"Commento o letterale non chiuso: nessuna relazione dichiarata valida.");
   if(intestazioni.Count==0)return new("SCL","SCL","non_riconosciuto",Array.Empty<string>(),Array.Empty<RelazioneSoftwarePlc>(),"Nessuna intestazione SCL riconosciuta: nessuna relazione dichiarata valida.");
   // The first two tokens on each header line must be the unquoted keyword (case-insensitive) and
   // exactly the header name. Any mismatch rejects the whole file.
   foreach(var d in intestazioni){var t=lessico.Token.Where(t=>t.Riga==d.Riga).Take(2).ToArray();if(t.Length!=2||t[0].Quotato||!t[1].Nome||!t[0].Testo.Equals(d.Tipo,StringComparison.OrdinalIgnoreCase)||t[1].Testo!=d.Nome)return new("SCL","SCL","non_riconosciuto",Array.Empty<string>(),Array.Empty<RelazioneSoftwarePlc>(),"Intestazione fuori dalla sintassi riconosciuta: nessuna relazione attribuita a un nome incerto.");}
   for(int b=0;b<intestazioni.Count;b++){ct.ThrowIfCancellationRequested();
    // A block runs from its header line to the next header's line. inizio is the first unquoted
    // BEGIN, or -1 when there is none, in which case only declarations are scanned.
    var blocco=intestazioni[b];int fine=b+1<intestazioni.Count?intestazioni[b+1].Riga:int.MaxValue;var interno=lessico.Token.Where(t=>t.Riga>=blocco.Riga&&t.Riga<fine).ToArray();int inizio=Array.FindIndex(interno,t=>!t.Quotato&&t.Testo.Equals("BEGIN",StringComparison.OrdinalIgnoreCase));
    // Istanze locali dichiarate in una sezione VAR come nome : "Tipo";
    var istanze=new Dictionary<string,(string,int)>(StringComparer.OrdinalIgnoreCase);bool var=false;
    // Scanning starts at index 2 to skip the header keyword and name. VAR or any VAR_ section
    // opens declarations and END_VAR closes them.
    for(int i=2;i<(inizio<0?interno.Length:inizio);i++){var t=interno[i];if(!t.Quotato&&(t.Testo.Equals("VAR",StringComparison.OrdinalIgnoreCase)||t.Testo.StartsWith("VAR_",StringComparison.OrdinalIgnoreCase)))var=true;if(!t.Quotato&&t.Testo.Equals("END_VAR",StringComparison.OrdinalIgnoreCase))var=false;
     // "m : "FB_Motore";" maps m to (FB_Motore, line), and a repeated name overwrites
     // case-insensitively. An initialiser ":=" tokenizes as ":" "=", so it does not match.
     if(var&&t.Nome&&i+3<interno.Length&&interno[i+1].Testo==":"&&interno[i+2].Quotato&&interno[i+3].Testo==";"){istanze[t.Testo]=(interno[i+2].Testo,t.Riga);fuori.Add(new(blocco.Nome,interno[i+2].Testo,"tipo_dichiarato",null,"#"+t.Testo,t.Riga,t.Riga,"dichiarazione SCL"));}
     // DATA_BLOCK d'istanza: nome quotato da solo sulla propria riga, fuori da VAR.
     if(!var&&blocco.Tipo=="DATA_BLOCK"&&t.Quotato&&t.Riga>blocco.Riga&&(i==0||interno[i-1].Riga<t.Riga)&&(i+1==interno.Length||interno[i+1].Riga>t.Riga))fuori.Add(new(blocco.Nome,t.Testo,"istanza_db","tipo dichiarato",blocco.Nome,t.Riga,default,"intestazione DATA_BLOCK SCL"));}
    // Body scan stops at END_ plus the block keyword. Member tokens after "." are skipped because
    // the dotted chain is gathered from its head: "#m.avvia(" gives item "m.avvia".
    if(inizio<0)continue;for(int i=inizio+1;i<interno.Length;i++){if(i%1024==0)ct.ThrowIfCancellationRequested();var t=interno[i];if(!t.Quotato&&t.Testo.Equals("END_"+blocco.Tipo,StringComparison.OrdinalIgnoreCase))break;if(!t.Nome||(!t.Quotato&&Riservate.Contains(t.Testo))||(i>0&&interno[i-1].Testo=="."))continue;bool local=i>0&&interno[i-1].Testo=="#";int j=i+1;string item=t.Testo;while(j+1<interno.Length&&interno[j].Testo=="."&&interno[j+1].Nome){item+="."+interno[j+1].Testo;j+=2;}
     // A bare declared local "#m(" resolves to its declared type and declaration line. Any other
     // call keeps its text, prefixed with '#' if local. A non-call reference is kept only for
     // quoted names or DB plus digits, e.g. "DB10.DBX0" gives target DB10.
     if(j<interno.Length&&interno[j].Testo=="("){if(local&&item==t.Testo&&istanze.TryGetValue(t.Testo,out var tipo))fuori.Add(new(blocco.Nome,tipo.Item1,"chiamata_istanza_dichiarata","tipo dichiarato, classe non verificata","#"+t.Testo,t.Riga,tipo.Item2,"chiamata SCL"));else fuori.Add(new(blocco.Nome,(local?"#":"")+item,local?"chiamata_locale":"chiamata_simbolica",null,null,t.Riga,default,"chiamata SCL"));}
     else if(!local&&(t.Quotato||Regex.IsMatch(t.Testo,"^DB[0-9]+$",RegexOptions.IgnoreCase)))fuori.Add(new(blocco.Nome,t.Testo,"riferimento_globale",null,item,t.Riga,default,"accesso SCL"));}
   }
   return new("SCL","SCL","parziale",intestazioni.Select(d=>d.Nome).ToArray(),fuori,"Sintassi osservata: chiamate simboliche, istanze locali con tipo quotato semplice, intestazioni DB d'istanza, riferimenti globali quotati e DB numerici. Commenti, attributi e letterali esclusi. Una chiamata simbolica può essere un'istruzione di sistema: non viene classificata come FB/FC senza metadati. Non analizzati chiamate indirette, array di istanze, alias, overloading, tipi complessi o flusso di esecuzione; nessuna risoluzione tra file.");
  }
 /// <summary>
 /// Unquoted keywords are skipped so that forms like "IF (" or "NOT(" are not taken as calls.
 /// </summary>
 private static readonly HashSet<string>Riservate=new(StringComparer.OrdinalIgnoreCase){"IF","ELSIF","WHILE","UNTIL","FOR","CASE","NOT","AND","OR","XOR","MOD","THEN","ELSE","DO","OF","RETURN","BEGIN","END_FUNCTION","END_FUNCTION_BLOCK","END_ORGANIZATION_BLOCK","END_DATA_BLOCK"};
 private static Lessico Tokenizza(string testo,CancellationToken ct)
 {
  // pulito starts as an exact copy, so character offsets and line breaks stay aligned with testo.
  char[]pulito=testo.ToCharArray();var token=new List<Token>();int riga=1;
  // Blanks a range but keeps newlines, and advances riga for each one. Text after a multi-line
  // comment therefore keeps its true line.
  void Cancella(int s,int e){for(int i=s;i<e;i++){if(testo[i]=='\n')riga++;else if(testo[i]!='\r')pulito[i]=' ';}}
  bool chiuso=true;int i=0;
  while(i<testo.Length)
  {
   if(i%4096==0)ct.ThrowIfCancellationRequested();char c=testo[i];
   if(c=='\n'){riga++;i++;continue;}
   if(char.IsWhiteSpace(c)){i++;continue;}
   if(c=='/'&&i+1<testo.Length&&testo[i+1]=='/')
   {
    int e=testo.IndexOf('\n',i);if(e<0)e=testo.Length;Cancella(i,e);i=e;continue;
   }
   if(c=='('&&i+1<testo.Length&&testo[i+1]=='*')
   {
    int s=i;i+=2;int p=1;
    // Block comments nest: each "(*" raises the depth and each "*)" lowers it. End of text at
    // depth above zero clears chiuso.
    while(i<testo.Length&&p>0){if(i+1<testo.Length&&testo[i]=='('&&testo[i+1]=='*'){p++;i+=2;}else if(i+1<testo.Length&&testo[i]=='*'&&testo[i+1]==')'){p--;i+=2;}else i++;}
    Cancella(s,i);chiuso&=p==0;continue;
   }
   if(c=='\''||c=='{')
   {
    int s=i++;char f=c=='{'?'}':'\'';bool ok=false;
    // In single-quoted strings '$' skips the next character and a doubled quote continues the
    // string. Attributes in braces end at the first '}'.
    while(i<testo.Length){if(c=='\''&&testo[i]=='$'&&i+1<testo.Length){i+=2;continue;}if(testo[i++]==f){if(c=='\''&&i<testo.Length&&testo[i]=='\'')i++;else{ok=true;break;}}}
    Cancella(s,i);chiuso&=ok;continue;
   }
   if(c=='"')
   {
    i++;int r=riga;var nome=new StringBuilder();bool ok=false;
    // A doubled double quote inside a name adds one quote. A newline inside clears chiuso, and the
    // token keeps the line of its opening quote.
    while(i<testo.Length){if(testo[i]=='\n'){riga++;chiuso=false;}if(testo[i]=='"'){i++;if(i<testo.Length&&testo[i]=='"'){nome.Append('"');i++;continue;}ok=true;break;}nome.Append(testo[i++]);}
    chiuso&=ok;token.Add(new(nome.ToString(),r,true,true));continue;
   }
   if(char.IsLetter(c)||c=='_')
   {
    // Identifiers start with a letter or underscore and continue with letters, digits or
    // underscores.
    int s=i++;while(i<testo.Length&&(char.IsLetterOrDigit(testo[i])||testo[i]=='_'))i++;token.Add(new(testo[s..i],riga,true));continue;
   }
   // Any other character is a one-character token, so ":=" becomes ":" and "=".
   token.Add(new(c.ToString(),riga,false));i++;
  }
  return new(new string(pulito),token,chiuso);
 }
}
