/*
 * Finds installed TIA Portal Openness API folders and loads the Engineering assembly from one of
 * them, then offers reflection helpers that read properties, enumerate collections, call methods
 * and fetch services on its objects without compile-time references. Installazioni.Trova gathers
 * candidate portal roots from two registry keys and the Program Files folders, keeps one API
 * folder per major version and returns them sorted. Api takes one of those entries, registers an
 * assembly resolver over the API folder and the portal's Bin folders, and then loads the assembly.
 * The static helpers unwrap TargetInvocationException so callers see the API's own exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace Zalvoro.V2.Tia.Ponte
{
    // Selezione e caricamento degli assembly API pubblici di TIA Portal.
    internal static class Installazioni
    {
        /// <summary>
        /// Only PublicAPI subfolders named "V" plus digits with no dot and holding
        /// Siemens.Engineering.dll count; for example "V17" becomes version "17.0", while "V17.1",
        /// "Vx" and "V" are skipped.
        /// </summary>
        public static List<Voce> Trova()
        {
            var portali = CartellePortale();
            var byVersion = new Dictionary<string, Voce>(StringComparer.OrdinalIgnoreCase);
            foreach (var portale in portali) {
                var api = Path.Combine(portale, "PublicAPI");
                if (!Directory.Exists(api)) continue;
                foreach (var dir in Directory.GetDirectories(api)) {
                    var nome = Path.GetFileName(dir);
                    int major;
                    if (nome.Length < 2 || nome[0] != 'V' || nome.IndexOf('.') >= 0) continue;
                    if (!File.Exists(Path.Combine(dir, "Siemens.Engineering.dll"))) continue;
                    if (!Int32.TryParse(nome.Substring(1), out major)) continue;
                    var versione = major.ToString() + ".0";
                    // An API folder under a portal whose own folder name ends in the same
                    // "V<major>" (e.g. "Portal V17" for V17) overwrites the entry for that
                    // version; otherwise the first folder found for a version is kept.
                    bool miglior = Path.GetFileName(portale).EndsWith("V" + major.ToString(), StringComparison.OrdinalIgnoreCase);
                    Voce vecchia;
                    if (!byVersion.TryGetValue(versione, out vecchia) || miglior)
                        byVersion[versione] = new Voce { Versione = versione, Cartella = dir, Portale = portale };
                }
            }
            // The ordering compares the version strings as case-insensitive text, not as numbers.
            return byVersion.Values.OrderBy(v => v.Versione, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Candidate roots are the existing directories named by the Path, InstallPath or
        /// TIA_Portal_Path values under each subkey of two registry keys, read through the 64-bit
        /// view, plus each "Portal V*" folder under Siemens\Automation in both Program Files
        /// folders. Duplicates that differ only in case are dropped.
        /// </summary>
        private static IEnumerable<string> CartellePortale()
        {
            var roots = new List<string>();
            string[] keys = new string[] {
                @"SOFTWARE\Siemens\Automation\Openness",
                @"SOFTWARE\Siemens\Automation\_InstalledSW"
            };
            foreach (var keyName in keys) {
                try {
                    using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)) {
                        using (var root = hklm.OpenSubKey(keyName)) {
                            if (root == null) continue;
                            foreach (var child in root.GetSubKeyNames()) {
                                using (var key = root.OpenSubKey(child)) {
                                    if (key == null) continue;
                                    foreach (var valueName in new string[] { "Path", "InstallPath", "TIA_Portal_Path" }) {
                                        var p = key.GetValue(valueName) as string;
                                        if (string.IsNullOrWhiteSpace(p)) continue;
                                        if (!Directory.Exists(p)) continue;
                                        // Trailing backslashes are trimmed so that
                                        // Path.GetFileName in Trova returns the folder name
                                        // instead of an empty string, and so that Distinct can
                                        // match these roots against the scanned folders.
                                        roots.Add(p.TrimEnd('\\'));
                                    }
                                }
                            }
                        }
                    }
                } catch (Exception) {
                    // A failure on one registry key, such as denied access, skips only that key;
                    // the other key and the folder scan still run.
                    continue;
                }
            }
            string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            foreach (var installRoot in new string[] { programFiles, programFilesX86 }) {
                // The null fallback keeps Path.Combine from throwing.
                var siemens = Path.Combine(installRoot ?? "", "Siemens", "Automation");
                if (!Directory.Exists(siemens)) continue;
                try {
                    foreach (var portal in Directory.GetDirectories(siemens, "Portal V*"))
                        roots.Add(portal);
                } catch (Exception) { }
            }
            return roots.Distinct(StringComparer.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Versione is "&lt;major&gt;.0", Cartella is the V&lt;major&gt; folder holding the
        /// assembly, and Portale is the portal root whose Bin folders Api also probes.
        /// </summary>
        public sealed class Voce { public string Versione, Cartella, Portale; }
    }

    internal sealed class Api
    {
        public string Versione { get; private set; }
        public string Cartella { get; private set; }
        public Assembly Engineering { get; private set; }
        /// <summary>
        /// Folders that Risolvi probes in order: the API folder first, then the portal's Bin and
        /// Bin\PublicAPI when they exist.
        /// </summary>
        private readonly List<string> _sonde = new List<string>();

        public Api(Installazioni.Voce voce)
        {
            Versione = voce.Versione;
            Cartella = voce.Cartella;
            _sonde.Add(voce.Cartella);
            // Engineering delega alcune dipendenze a core presenti accanto o nel Bin del portale.
            foreach (var sottocartella in new string[] { "Bin", @"Bin\PublicAPI" }) {
                var candidato = Path.Combine(voce.Portale, sottocartella);
                if (Directory.Exists(candidato)) _sonde.Add(candidato);
            }
            // The resolver is attached before LoadFrom so that dependencies requested while
            // loading the assembly are already found in the probe folders; each Api instance adds
            // its own handler to the AppDomain.
            AppDomain.CurrentDomain.AssemblyResolve += Risolvi;
            Engineering = Assembly.LoadFrom(Path.Combine(voce.Cartella, "Siemens.Engineering.dll"));
        }

        /// <summary>
        /// Turns the requested assembly's simple name into "&lt;name&gt;.dll" and loads the first
        /// file that exists in the probe folders, ignoring the requested version and culture;
        /// returning null lets the load fail normally.
        /// </summary>
        private Assembly Risolvi(object mittente, ResolveEventArgs e)
        {
            var nome = new AssemblyName(e.Name).Name + ".dll";
            foreach (var cartella in _sonde) {
                var percorso = Path.Combine(cartella, nome);
                if (File.Exists(percorso)) return Assembly.LoadFrom(percorso);
            }
            return null;
        }

        /// <summary>
        /// Looks the type up only in the Engineering assembly and turns a missing type into an
        /// incompatible-version error instead of returning null.
        /// </summary>
        public Type Tipo(string nomeCompleto)
        {
            var tipo = Engineering.GetType(nomeCompleto, false);
            if (tipo == null) {
                throw new InvalidOperationException("Openness " + Versione + " non espone " + nomeCompleto + ". Versione di TIA non compatibile con questa funzione.");
            }
            return tipo;
        }

        /// <summary>
        /// Takes the first generic, parameterless GetService found on any interface of the object's
        /// runtime type, closes it over the requested service type and invokes it. The result is
        /// null when no such method exists, and Tipo throws first if the service type is unknown.
        /// </summary>
        public object Servizio(object oggetto, string tipoServizio)
        {
            var tipo = Tipo(tipoServizio);
            // Individuiamo su ogni interfaccia il GetService generico senza parametri
            // e lo specializziamo sul servizio richiesto.
            System.Reflection.MethodInfo metodo = oggetto.GetType().GetInterfaces()
                .SelectMany(i => i.GetMethods())
                .FirstOrDefault(m =>
                    m.Name == "GetService"
                    && m.IsGenericMethodDefinition
                    && m.GetParameters().Length == 0);
            if (metodo == null) return null;
            try {
                return metodo.MakeGenericMethod(tipo).Invoke(oggetto, null);
            } catch (TargetInvocationException e) {
                // Rethrowing the inner exception surfaces the API's own error rather than the
                // reflection wrapper, although its stack trace restarts here.
                throw e.InnerException ?? e;
            }
        }

        /// <summary>
        /// A null object and a missing property both give null, so callers cannot tell either apart
        /// from a property whose value is null.
        /// </summary>
        public static object Prop(object o, string nome)
        {
            if (o == null) return null;
            var pi = o.GetType().GetProperty(nome, BindingFlags.Instance | BindingFlags.Public);
            if (pi == null) return null;
            try { return pi.GetValue(o); } catch (TargetInvocationException e) { throw e.InnerException ?? e; }
        }
        public static string Testo(object o, string nome)
        {
            var v = Prop(o, nome);
            return v == null ? "" : v.ToString();
        }
        /// <summary>
        /// Null or non-enumerable input yields an empty sequence, and nothing runs until the caller
        /// enumerates.
        /// </summary>
        public static IEnumerable<object> Elenco(object o)
        {
            var en = o as System.Collections.IEnumerable;
            if (en == null) yield break;
            foreach (var e in en) yield return e;
        }
        /// <summary>
        /// First tries an exact overload on the arguments' runtime types, counting null as object,
        /// so Chiama(x, "GetAttribute", "TypeIdentifier") looks for GetAttribute(string). Failing
        /// that, it takes the first public method with that name and the same argument count, as
        /// reflection lists them.
        /// </summary>
        public static object Chiama(object o, string metodo, params object[] argomenti)
        {
            var tipi = argomenti.Select(a => a == null ? typeof(object) : a.GetType()).ToArray();
            var mi = o.GetType().GetMethod(metodo, BindingFlags.Instance | BindingFlags.Public, null, tipi, null)
                ?? o.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public)
                    .FirstOrDefault(x => x.Name == metodo && x.GetParameters().Length == argomenti.Length);
            if (mi == null) throw new InvalidOperationException("Openness non espone " + metodo + " su " + o.GetType().Name + ".");
            try { return mi.Invoke(o, argomenti); } catch (TargetInvocationException e) { throw e.InnerException ?? e; }
        }
    }
}
