/*
 * Records for PLC watch tables. A collection holds its tables and the active table's ID, and each
 * table holds rows that by default go to both logger and trend.
 */
namespace Zalvoro.V2.Tools;
public sealed record RigaWatchPlc(string Id,string Simbolo,string Indirizzo,string Tipo,string Gruppo="",string Commento="",bool InLogger=true,bool InTrend=true,double? ScalaMin=null,double? ScalaMax=null);
public sealed record TabellaWatchPlc(string Id,string Nome,DateTimeOffset AggiornataIl,List<RigaWatchPlc> Righe);
public sealed record CollezioneWatchPlc(string TabellaAttivaId,List<TabellaWatchPlc> Tabelle,Dictionary<string,int>? MappaNumeriDb=null);
