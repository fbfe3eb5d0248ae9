/*
 * Locates installed engineering portals that ship Openness assemblies and loads one of them for
 * use through reflection. Trova gathers candidate portal folders from the registry and Program
 * Files, then keeps one PublicAPI version folder per major version. An Api built from a chosen
 * Voce installs an assembly resolver over that installation's folders before loading the
 * engineering DLL. Its static helpers read properties, enumerate collections and call methods by
 * name, unwrapping reflection exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;

namespace Zalvoro.V2.Tia.Ponte
{
    // Trova le installazioni di TIA Portal con le DLL Openness su questo computer.
    internal static class Installazioni
    {
        /// <summary>
        /// One usable version: its "n.0" label, the PublicAPI folder holding the DLL, and the
        /// portal folder it was found under.
        /// </summary>
        public sealed class Voce
        {
            public string Versione;
            public string Cartella;
            public string Portale;
        }

        public static List<Voce> Trova()
        {
            var trovate = new Dictionary<string, Voce>(StringComparer.OrdinalIgnoreCase);
            foreach (var portale in CartellePortale())
            {
                var publicApi = Path.Combine(portale, "PublicAPI");
                if (!Directory.Exists(publicApi)) continue;
                foreach (var cartella in Directory.GetDirectories(publicApi))
                {
                    var nome = Path.GetFileName(cartella);
                    int numero;
                    // Only a V followed by an integer is accepted, so names such as V17.1 or a
                    // bare V are skipped. For example, V17 with the DLL present becomes "17.0".
                    if (nome.Length < 2 || nome[0] != 'V' || nome.IndexOf('.') >= 0 ||
                        !File.Exists(Path.Combine(cartella, "Siemens.Engineering.dll")) ||
                        !int.TryParse(nome.Substring(1), out numero)) continue;
                    var versione = numero + ".0";
                    // When several portals expose the same version, the first one found is kept. A
                    // later portal whose folder name ends with V and that number replaces it.
                    var nuovaVersione = Path.GetFileName(portale).EndsWith("V" + numero, StringComparison.OrdinalIgnoreCase);
                    Voce gia;
                    if (!trovate.TryGetValue(versione, out gia) || nuovaVersione)
                        trovate[versione] = new Voce { Versione = versione, Cartella = cartella, Portale = portale };
                }
            }
            return trovate.Values.OrderBy(v => v.Versione, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Registry paths come before disk paths. Duplicates are removed case-insensitively, so
        /// each portal folder is scanned once.
        /// </summary>
        private static IEnumerable<string> CartellePortale()
        {
            var cartelle = new List<string>();
            // Registro: chiavi note.
            var chiavi = new[] { @"SOFTWARE\Siemens\Automation\Openness", @"SOFTWARE\Siemens\Automation\_InstalledSW" };
            foreach (var radice in chiavi)
            {
                try
                {
                    // The 64-bit view is requested explicitly, so the same keys are read whether
                    // the process runs as 32 or 64 bit.
                    using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                    using (var k = baseKey.OpenSubKey(radice))
                    {
                        if (k == null) continue;
                        foreach (var nome in k.GetSubKeyNames())
                            using (var sub = k.OpenSubKey(nome))
                            {
                                if (sub == null) continue;
                                // Every listed value that names an existing folder is kept, so one
                                // subkey can add several paths.
                                foreach (var campo in new[] { "Path", "InstallPath", "TIA_Portal_Path" })
                                {
                                    var p = sub.GetValue(campo) as string;
                                    // The trailing backslash is trimmed because Path.GetFileName
                                    // would otherwise return an empty name. That would defeat the
                                    // suffix match in Trova and the duplicate removal.
                                    if (!string.IsNullOrWhiteSpace(p) && Directory.Exists(p))
                                        cartelle.Add(p.TrimEnd('\\'));
                                }
                            }
                    }
                }
                catch (Exception) { /* ramo non leggibile: si procede con il fallback sul disco */ }
            }
            // Fallback disco: installazioni senza chiave registro prevedibile.
            foreach (var base_ in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                                          Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) })
            {
                var automation = Path.Combine(base_ ?? "", "Siemens", "Automation");
                if (!Directory.Exists(automation)) continue;
                try
                {
                    foreach (var cartella in Directory.GetDirectories(automation, "Portal V*"))
                        cartelle.Add(cartella);
                }
                catch (Exception) { }
            }
            return cartelle.Distinct(StringComparer.OrdinalIgnoreCase);
        }
    }

    internal sealed class Api
    {
        public string Versione { get; private set; }
        public string Cartella { get; private set; }
        public Assembly Engineering { get; private set; }

        private readonly List<string> _sonde = new List<string>();

        /// <summary>
        /// The resolver is attached before the DLL is loaded. Dependencies requested during and
        /// after loading are then searched in the version folder, then in the portal's Bin and
        /// Bin\PublicAPI folders.
        /// </summary>
        public Api(Installazioni.Voce voce)
        {
            Versione = voce.Versione;
            Cartella = voce.Cartella;
            _sonde.Add(voce.Cartella);
            foreach (var cartellaParziale in new[] { @"Bin", @"Bin\PublicAPI" })
            {
                var cartella = Path.Combine(voce.Portale, cartellaParziale);
                if (Directory.Exists(cartella)) _sonde.Add(cartella);
            }
            AppDomain.CurrentDomain.AssemblyResolve += Risolvi;
            Engineering = Assembly.LoadFrom(Path.Combine(voce.Cartella, "Siemens.Engineering.dll"));
        }

        private Assembly Risolvi(object mittente, ResolveEventArgs e)
        {
            // Only the simple name is used, so the first matching file in probe order is loaded
            // whatever version was requested. Returning null leaves the failure to the runtime.
            var nome = new AssemblyName(e.Name).Name + ".dll";
            foreach (var cartella in _sonde)
            {
                var percorso = Path.Combine(cartella, nome);
                if (File.Exists(percorso)) return Assembly.LoadFrom(percorso);
            }
            return null;
        }

        public Type Tipo(string nomeCompleto)
        {
            var tipo = Engineering.GetType(nomeCompleto, false);
            if (tipo == null)
                throw new InvalidOperationException("Openness " + Versione + " non espone " + nomeCompleto + ". Versione di TIA non compatibile con questa funzione.");
            return tipo;
        }

        /// <summary>
        /// Finds a parameterless generic GetService on any interface the object implements, closes
        /// it over the requested type and invokes it. A null result means no such method exists.
        /// </summary>
        public object Servizio(object oggetto, string tipoServizio)
        {
            var tipo = Tipo(tipoServizio);
            var metodoBase = oggetto.GetType().GetInterfaces().SelectMany(i => i.GetMethods())
                .FirstOrDefault(m => m.Name == "GetService" && m.IsGenericMethodDefinition && m.GetParameters().Length == 0);
            if (metodoBase == null) return null;
            try { return metodoBase.MakeGenericMethod(tipo).Invoke(oggetto, null); }
            catch (TargetInvocationException ex) { throw ex.InnerException ?? ex; }
        }

        /// <summary>
        /// A null object and a missing public instance property both give null, so chains of Prop
        /// calls end quietly.
        /// </summary>
        public static object Prop(object o, string nome)
        {
            if (o == null) return null;
            var p = o.GetType().GetProperty(nome, BindingFlags.Public | BindingFlags.Instance);
            if (p == null) return null;
            try { return p.GetValue(o); }
            catch (TargetInvocationException ex) { throw ex.InnerException ?? ex; }
        }

        public static string Testo(object o, string nome)
        {
            var v = Prop(o, nome);
            // Null becomes an empty string, so comparisons with state names fail instead of
            // throwing.
            return v == null ? "" : v.ToString();
        }

        public static IEnumerable<object> Elenco(object o)
        {
            var gruppo = o as System.Collections.IEnumerable;
            if (gruppo == null) yield break;
            foreach (var v in gruppo) yield return v;
        }

        // Cerca prima per tipi degli argomenti, poi per nome e numero di argomenti.
        public static object Chiama(object o, string metodo, params object[] argomenti)
        {
            // A null argument is matched as object.
            var tipi = argomenti.Select(a => a == null ? typeof(object) : a.GetType()).ToArray();
            // For example, Chiama(cpu, "GetAttribute", "TypeIdentifier") first looks for
            // GetAttribute(string). Failing that, it takes the first public GetAttribute with one
            // parameter.
            var mInfo = o.GetType().GetMethod(metodo, BindingFlags.Public | BindingFlags.Instance, null, tipi, null)
                ?? o.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                    .FirstOrDefault(x => x.Name == metodo && x.GetParameters().Length == argomenti.Length);
            if (mInfo == null) throw new InvalidOperationException("Openness non espone " + metodo + " su " + o.GetType().Name + ".");
            try { return mInfo.Invoke(o, argomenti); }
            catch (TargetInvocationException ex) { throw ex.InnerException ?? ex; }
        }
    }
}
