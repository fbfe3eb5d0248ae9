/*
 * Builds a new destination folder path for a copy under a managed root. The root must be absolute
 * and must not equal, contain or sit inside the source's folder, and no folder on its chain may be
 * a reparse point. The new name joins a UTC timestamp to the first eight hex digits of a new GUID.
 */
using System;
using System.IO;

namespace Zalvoro.V2.Tia.Ponte {
 internal static class Copie {
  public static string Destinazione(string origine,string radice){
   if(string.IsNullOrWhiteSpace(radice)||!Path.IsPathRooted(radice)) throw new InvalidOperationException("Cartella gestita delle copie non configurata.");
   string r=Path.GetFullPath(radice).TrimEnd(Path.DirectorySeparatorChar),dir=Path.GetDirectoryName(Path.GetFullPath(origine)).TrimEnd(Path.DirectorySeparatorChar);
   // Trailing separators are already trimmed, so a drive root such as "C:\" becomes "C:" with
   // length 2 and is rejected. The three prefix checks refuse a root equal to the source folder,
   // above it, or below it.
   if(r.Length<4||string.Equals(r,dir,StringComparison.OrdinalIgnoreCase)||r.StartsWith(dir+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)||dir.StartsWith(r+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Origine e cartella gestita devono essere separate.");
   SenzaLink(r);
   string d=Path.Combine(r,"Copia_"+DateTime.UtcNow.ToString("yyyyMMdd_HHmmss")+"_"+Guid.NewGuid().ToString("N").Substring(0,8));
   if(Directory.Exists(d)||File.Exists(d)) throw new InvalidOperationException("Destinazione gia esistente.");
   return d;
  }
  public static void SenzaLink(string path){
   for(var c=new DirectoryInfo(Path.GetFullPath(path));c!=null;c=c.Parent)
    if(c.Exists && (c.Attributes & FileAttributes.ReparsePoint)!=0) throw new InvalidOperationException("La cartella delle copie attraversa un collegamento: "+c.FullName);
  }
 }
}
