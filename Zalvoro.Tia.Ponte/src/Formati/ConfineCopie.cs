/*
 * Decides whether a path lies under the declared folder for working copies, comparing paths only
 * after links have been resolved. Radice checks and resolves that folder, rejecting an empty or
 * incomplete path, a drive root, any user or system folder or an ancestor of one, and any overlap
 * with the originals. Sotto resolves a path and tests prefix containment against an already
 * resolved folder, and ECopia chains the two. Risolvi climbs to the nearest existing ancestor,
 * asks Windows for its final path through a handle, then re-appends the missing tail. The user and
 * system folder lists are resolved once, on first use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Zalvoro.V2.Formati {
    // IL CANCELLO DELLE COPIE DI LAVORO: dice se un percorso sta sotto la cartella dichiarata per le copie,
    // dopo averne risolto i collegamenti.
    public static class ConfineCopie {
        // La cartella DICHIARATA, risolta. Rifiuta una cartella non dichiarata, non completa, la radice di
        // un'unita', le cartelle dell'utente o di sistema e quelle che si sovrappongono agli originali.
        public static string Radice(string radice, params string[] originali) {
            // Null becomes empty, so a missing and a blank declaration fail the same way.
            var r = (radice ?? "").Trim();
            if (r.Length == 0) throw new InvalidOperationException(
                "La cartella delle copie di lavoro non e' dichiarata: finche' non lo e', nessun progetto e' una copia.");
            // Checked before resolving, because GetFullPath would otherwise anchor a relative path
            // to the current directory.
            if (!Completo(r)) throw new InvalidOperationException(
                "La cartella delle copie «" + r + "» non e' un percorso completo.");
            var root = Risolvi(r);
            var pr = Path.GetPathRoot(root);
            // Example: "D:\" resolves to "D:", and GetPathRoot gives "D:\", which trimmed is "D:",
            // so it is rejected.
            if (!string.IsNullOrEmpty(pr) && Uguali(SenzaBarra(pr), root)) throw new InvalidOperationException(
                "La cartella delle copie «" + root + "» e' la radice di un'unita': troppo larga per essere un cancello.");
            // Dentro(s, root) catches an ancestor: root C:\Users holds profile C:\Users\a and is
            // rejected.
            foreach (var s in CartelleDellUtente())
                if (Uguali(s, root) || Dentro(s, root)) throw new InvalidOperationException(
                    "La cartella delle copie «" + root + "» e' una cartella dell'utente o la contiene («" + s + "»): li' di solito stanno gli "
                    + "originali, ed e' troppo larga per essere un cancello. Crea una cartella solo per le copie di lavoro.");
            foreach (var s in CartelleDiSistema())
                if (Uguali(s, root) || Dentro(s, root)) throw new InvalidOperationException(
                    "La cartella delle copie «" + root + "» e' una cartella di sistema o la contiene («" + s + "»): troppo larga per essere un "
                    + "cancello. Crea una cartella solo per le copie di lavoro.");
            // A null list counts as no originals; blank entries are skipped rather than resolved.
            foreach (var o in originali ?? new string[0]) {
                if (string.IsNullOrWhiteSpace(o)) continue;
                var originaleRisolto = Risolvi(o);
                // The three tests cover the same folder, originals under the copies and copies
                // under the originals.
                if (Uguali(originaleRisolto, root) || Dentro(originaleRisolto, root) || Dentro(root, originaleRisolto)) throw new InvalidOperationException(
                    "La cartella delle copie «" + root + "» coincide con la cartella dichiarata degli originali («" + originaleRisolto + "»), la contiene o ci "
                    + "sta dentro: copie e originali devono stare in cartelle separate.");
            }
            return root;
        }

        // Vero se il percorso, risolto, sta dentro la cartella gia' risolta; falso anche se non si riesce a risolverlo.
        public static bool Sotto(string percorso, string radiceRisolta) {
            // Blank input is false at once, without touching the file system.
            if (string.IsNullOrWhiteSpace(percorso) || string.IsNullOrWhiteSpace(radiceRisolta)) return false;
            // Dentro needs a separator after the folder, so the folder itself is not under itself.
            try { return Dentro(Risolvi(percorso), radiceRisolta); }
            catch (Exception e) when (e is ArgumentException || e is NotSupportedException || e is IOException || e is InvalidOperationException || e is UnauthorizedAccessException) { return false; }
        }

        /// <summary>
        /// Resolves and checks the folder again on every call; a rejected folder turns into false,
        /// so no path counts as a copy.
        /// </summary>
        public static bool ECopia(string percorso, string radice, params string[] originali) {
            try { return Sotto(percorso, Radice(radice, originali)); }
            catch (Exception e) when (e is ArgumentException || e is NotSupportedException || e is IOException || e is InvalidOperationException || e is UnauthorizedAccessException) { return false; }
        }

        // Percorso completo senza barra finale, con la parte esistente risolta attraverso i collegamenti e la
        // parte non ancora esistente riaccodata.
        public static string Risolvi(string percorso) {
            // GetFullPath can throw on malformed input; Sotto and ECopia turn that into false.
            string tutto = Path.GetFullPath(percorso);
            string piano = SenzaBarra(tutto);
            // A path no longer than its root is the root itself.
            if (tutto.Length <= (Path.GetPathRoot(tutto) ?? "").Length) {
                // e' gia' una radice (`C:\` o `\\server\`): non ha anelli di percorso
                return piano;
            }
            var dd = piano; var tail = new List<string>();
            // Example: for C:\Copie\nuovo\a.txt with only C:\Copie existing, tail becomes
            // ["nuovo", "a.txt"] and dd becomes C:\Copie.
            while (!Directory.Exists(dd) && !File.Exists(dd)) {
                var pp = Path.GetDirectoryName(dd);
                // No existing ancestor: the normalised path is returned unresolved.
                if (string.IsNullOrEmpty(pp)) return piano;      // nessun antenato esistente
                tail.Insert(0, Path.GetFileName(dd));
                dd = pp;
            }
            // Null off Windows or when no handle or final path can be obtained.
            var finale = Finale(dd);
            if (finale == null) {
                // Non risolto: si accetta cosi' com'e' solo se nessun anello e' un collegamento.
                for (DirectoryInfo c = new DirectoryInfo(dd); c != null; c = c.Parent)
                    if (c.Exists && (c.Attributes & FileAttributes.ReparsePoint) != 0)
                        throw new InvalidOperationException("Il percorso attraversa un collegamento che non si riesce a risolvere: " + c.FullName);
                // DirectoryInfo does not see a file as existing, so a final element that is a file
                // is checked on its own.
                if (File.Exists(dd) && (File.GetAttributes(dd) & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidOperationException("Il percorso e' un collegamento che non si riesce a risolvere: " + dd);
                finale = dd;
            }
            // Example: if C:\Copie resolves to D:\Vero\Copie, the result is
            // D:\Vero\Copie\nuovo\a.txt.
            foreach (var t in tail) finale = Path.Combine(finale, t);
            return SenzaBarra(finale);
        }

        /// <summary>
        /// Case-insensitive on every platform, including file systems that distinguish case.
        /// </summary>
        static bool Uguali(string a, string b) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
        /// <summary>
        /// Example: C:\Copie2\x is not under C:\Copie, because the prefix tested is "C:\Copie\".
        /// </summary>
        static bool Dentro(string percorso, string cartella) { return percorso.StartsWith(SenzaBarra(cartella) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase); }
        static string SenzaBarra(string p) { return p.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); }
        /// <summary>
        /// On Windows a drive-relative path such as "C:cartella" is not complete; only a letter,
        /// colon and separator, or a leading double backslash, qualify.
        /// </summary>
        static bool Completo(string p) {
            if (Path.DirectorySeparatorChar == '/') return p.StartsWith("/", StringComparison.Ordinal);
            if (p.StartsWith("\\\\", StringComparison.Ordinal)) return true;      // UNC/DOSdevices
            return p.Length >= 3 && char.IsLetter(p[0]) && p[1] == ':' && (p[2] == '\\' || p[2] == '/');
        }

        static string[] CartelleDellUtente() { return DellUtente.Value; }
        /// <summary>
        /// Built on first use and then shared; each folder is stored resolved, so the comparisons
        /// in Radice are between resolved paths.
        /// </summary>
        static readonly Lazy<string[]> DellUtente = new Lazy<string[]>(() => Cartelle(
            Environment.SpecialFolder.UserProfile, Environment.SpecialFolder.Personal,
            Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.CommonDocuments,
            Environment.SpecialFolder.CommonDesktopDirectory, Environment.SpecialFolder.ApplicationData,
            Environment.SpecialFolder.LocalApplicationData));
        static string[] CartelleDiSistema() { return DiSistema.Value; }
        static readonly Lazy<string[]> DiSistema = new Lazy<string[]>(() => Cartelle(
            Environment.SpecialFolder.Windows, Environment.SpecialFolder.System,
            Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86,
            Environment.SpecialFolder.CommonApplicationData));

        /// <summary>
        /// A folder with no path on this platform is skipped, and one that throws is dropped
        /// without stopping the others.
        /// </summary>
        static string[] Cartelle(params Environment.SpecialFolder[] quali) {
            var o = new List<string>();
            foreach (var q in quali) {
                try {
                    string p = Environment.GetFolderPath(q);
                    if (!string.IsNullOrEmpty(p)) o.Add(Risolvi(p));
                } catch (Exception) { }
            }
            return o.ToArray();
        }

        // `FILE_FLAG_BACKUP_SEMANTICS`: senza, una cartella non si apre.
        [DllImport("kernel32.dll", EntryPoint = "CreateFileW", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
        static extern SafeFileHandle CreateFileW(string nome, uint accesso, uint condivisione, IntPtr sicurezza, uint creazione, uint attributi, IntPtr modello);
        [DllImport("kernel32.dll", EntryPoint = "GetFinalPathNameByHandleW", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
        static extern uint GetFinalPathNameByHandleW(SafeFileHandle handle, StringBuilder percorso, uint lunghezza, uint opzioni);

        // Il percorso finale di un elemento esistente, senza il prefisso `\\?\`. Null se non si riesce a ricavarlo.
        private static string Finale(string esistente) {
            // Off Windows, Risolvi falls back to checking the reparse attributes.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return null;
            try {
                // The handle only serves to ask for the final path and is disposed when the block
                // ends.
                using (SafeFileHandle h = CreateFileW(esistente, 0x80u, 0x07u,
                        IntPtr.Zero, 3u, 0x02000000u, IntPtr.Zero)) {
                    if (h.IsInvalid) return null;
                    var b = new StringBuilder(512);
                    while (true) {
                        // Returns 0 on failure, otherwise the length written, or the size needed
                        // when the buffer is short; example: a 700-character path returns at least
                        // 700, so the loop retries with that size plus one.
                        uint n = GetFinalPathNameByHandleW(h, b, (uint)b.Capacity, 0);
                        if (n == 0) return null;
                        if (n < (uint)b.Capacity) break;        // il buffer bastava
                        b = new StringBuilder(checked((int)n + 1));
                    }
                    string r = b.ToString();
                    // Example: \\?\UNC\server\share becomes \\server\share.
                    if (r.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase)) return @"\\" + r.Substring(8);
                    // Example: \\?\C:\Copie becomes C:\Copie.
                    return r.StartsWith(@"\\?\", StringComparison.Ordinal) ? r.Substring(4) : r;
                }
            } catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException) {
                return null;
            }
        }
    }
}
