/*
 * Exports the memory of one CPU for PLCSIM Advanced into a new local folder through the Openness
 * download service. Esporta calls Scrittura.VerificaCopia, resolves the named CPU, derives its
 * article number from TypeIdentifier and checks it with CompatibilitaPlcsimAdvanced, then compiles
 * hardware and then software. It wraps a plain handler in the API's download-configuration
 * delegate type and invokes Download into a SIMATIC_MC subfolder inside a Finestre scope. The
 * result state, the files written and the handler's choices are checked, VerificaCopia runs again,
 * and an anonymous summary is returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Zalvoro.V2.Plcsim;

namespace Zalvoro.V2.Tia.Ponte
{
    internal static class MemoriaPlcsim
    {
        public static object Esporta(
            Api api, Programma.Collegamento c, string dispositivo, string directory, string radiceCopie)
        {
            // The path from this first call is reported as copia_path; the second call at the end
            // runs after the download.
            string copia = Scrittura.VerificaCopia(api, c, radiceCopie);
            if (String.IsNullOrWhiteSpace(dispositivo))
                throw new InvalidOperationException("CPU esplicita obbligatoria per memoria PLCSIM.");
            Programma.Cpu cpu = Programma.CpuScelta(c, dispositivo);
            string type = Convert.ToString(Api.Chiama(cpu.Elemento, "GetAttribute", "TypeIdentifier"));
            // The article number is the text between "OrderNumber:" and the first '/'; for
            // "OrderNumber:6ES7 xxx-xxxxx-xxxx/V2.9" that is "6ES7 xxx-xxxxx-xxxx", which is 19
            // characters.
            string ordine = type != null && type.StartsWith("OrderNumber:", StringComparison.Ordinal)
                ? type.Substring("OrderNumber:".Length).Split('/')[0] : "";
            // Anything not exactly 19 characters long and starting with "6ES7 " is refused,
            // including the empty string produced when the prefix is absent.
            if (ordine.Length != 19 || !ordine.StartsWith("6ES7 ", StringComparison.Ordinal))
                throw new InvalidOperationException("Articolo CPU esatto non ricavabile da TypeIdentifier: " + type);
            string motivo = CompatibilitaPlcsimAdvanced.MotivoRifiuto(ordine);
            if (motivo.Length > 0) throw new InvalidOperationException(motivo);
            string root = Path.GetFullPath(directory);
            // UNC paths and any existing file or folder are refused, so the export never writes
            // into content that already exists.
            if (root.StartsWith(@"\\", StringComparison.Ordinal) || Directory.Exists(root) || File.Exists(root))
                throw new InvalidOperationException("La memoria PLCSIM richiede una cartella locale nuova.");
            Copie.SenzaLink(root);
            // Both builds must succeed before the download; Compila throws on errors, and its
            // summaries go into the result.
            object hw = Compila(api, cpu.Elemento, "hardware CPU");
            object sw = Compila(api, cpu.Software, "software CPU");
            object provider = api.Servizio(cpu.Elemento, "Siemens.Engineering.Download.DownloadProvider");
            if (provider == null) throw new InvalidOperationException("La CPU non espone l'export di memoria virtuale.");
            Type delegateType = api.Tipo("Siemens.Engineering.Download.DownloadConfigurationDelegate");
            // The expression parameter takes the type of the delegate's first parameter, whatever
            // that type is in the loaded version.
            var parameter = Expression.Parameter(delegateType.GetMethod("Invoke").GetParameters()[0].ParameterType, "configurazione");
            var selected = new List<string>();
            // Each configuration item the download presents is matched by runtime type name to a
            // fixed choice, and any other kind aborts the download by throwing. Each applied
            // choice is recorded as "name=value" in selected.
            Action<object> handler = delegate(object config) {
                string name = config.GetType().Name, wanted;
                if (name == "TargetForSoftware") wanted = "PlcSimulationAdvanced";
                else if (name == "OverwriteOnMemoryCard") wanted = "Load";
                else if (name == "ConsistentBlocksDownload" || name == "AlarmTextLibrariesDownload") wanted = "ConsistentDownload";
                else throw new InvalidOperationException("Configurazione non qualificata per memoria virtuale: " + name);
                PropertyInfo p = config.GetType().GetProperty("CurrentSelection");
                if (p == null || !p.CanWrite) throw new InvalidOperationException("Selezione API non disponibile: " + name);
                // Enum.Parse resolves the chosen name against the property's own enum type, so it
                // throws if that enum lacks the member.
                p.SetValue(config, Enum.Parse(p.PropertyType, wanted), null);
                selected.Add(name + "=" + wanted);
            };
            // The compiled lambda has the API's own delegate type and forwards its argument, cast
            // to object, to handler, which lets a plain Action<object> be passed where Download
            // requires that type.
            Delegate typed = Expression.Lambda(delegateType,
                Expression.Invoke(Expression.Constant(handler), Expression.Convert(parameter, typeof(object))), parameter).Compile();
            MethodInfo method = provider.GetType().GetMethod("Download", new Type[] { typeof(DirectoryInfo), delegateType });
            if (method == null) throw new InvalidOperationException("Questa versione TIA non espone Download(DirectoryInfo, delegate).");
            // Folders are created only after every check and lookup has passed.
            Directory.CreateDirectory(root);
            string mc = Path.Combine(root, "SIMATIC_MC");
            Directory.CreateDirectory(mc);
            object state;
            // The Finestre scope is disposed whether Download returns or throws.
            using (new Finestre(api, c.Portale)) {
                try { state = method.Invoke(provider, new object[] { new DirectoryInfo(mc), typed }); }
                catch (TargetInvocationException e) { throw e.InnerException ?? e; }
            }
            string stateName = Api.Testo(state, "State");
            string[] diagnostics = Messaggi(Api.Prop(state, "Messages")).ToArray();
            // Only "Success" and "Warning" are accepted; the flattened messages go into the error
            // text.
            if (stateName != "Success" && stateName != "Warning")
                throw new InvalidOperationException("Export memoria virtuale: " + stateName + ". " + String.Join(" | ", diagnostics));
            string[] files = Directory.GetFiles(mc, "*", SearchOption.AllDirectories);
            // Even after a successful state, the export fails if no file was written anywhere
            // under SIMATIC_MC or if the handler never set the software target to
            // PlcSimulationAdvanced.
            if (files.Length == 0 || !selected.Contains("TargetForSoftware=PlcSimulationAdvanced"))
                throw new InvalidOperationException("Export assente o destinazione PLCSIM Advanced non confermata dal delegate.");
            Scrittura.VerificaCopia(api, c, radiceCopie);
            return new {
                state = stateName, dispositivo_port_id = cpu.Id, copia_path = copia,
                api_version = api.Versione, articolo_cpu = ordine, cpu_type_identifier = type,
                cpu_versione = type.Contains("/") ? type.Substring(type.IndexOf('/') + 1) : "",
                directory = root, file_count = files.Length, delegate_selections = selected,
                diagnostics = diagnostics, hw_build = hw, sw_build = sw,
                tia_portal_avviata_da_ponte = false, origine = "cartella_locale_SIMATIC_MC", rete_iniziata = false
            };
        }
        /// <summary>
        /// Gets the target's ICompilable service, runs Compile and reads its counts, treating a
        /// missing count as 0.
        /// </summary>
        private static object Compila(Api api, object target, string ambito)
        {
            object compiler = api.Servizio(target, "Siemens.Engineering.Compiler.ICompilable");
            if (compiler == null) throw new InvalidOperationException("Compilazione " + ambito + " non disponibile per preparare la memoria virtuale.");
            object result = Api.Chiama(compiler, "Compile");
            int errori = Convert.ToInt32(Api.Prop(result, "ErrorCount") ?? 0), avvisi = Convert.ToInt32(Api.Prop(result, "WarningCount") ?? 0);
            var diagnosticaTutta = Diagnostica(Api.Prop(result, "Messages")).Where(m => !String.IsNullOrWhiteSpace(m.Testo)).ToArray();
            // Messages with blank descriptions are dropped; the rest are ordered as errors, then
            // warnings, then others, keeping their original order within each group, and capped at
            // 200, with messages_truncated showing whether any were cut.
            var diagnostica = diagnosticaTutta
                .OrderBy(m => m.Stato == "Error" ? 0 : m.Stato == "Warning" ? 1 : 2)
                .Take(200).ToArray();
            // Either a positive ErrorCount or a State of "Error" fails the build.
            if (errori > 0 || Api.Testo(result, "State") == "Error")
                throw new InvalidOperationException("Compilazione " + ambito + ": " + errori + " errori, " + avvisi + " avvisi. " + String.Join(" | ",
                    diagnostica.Select(m => m.Stato + " " + m.Percorso + ": " + m.Testo)));
            return new {
                state = Api.Testo(result, "State"), error_count = errori, warning_count = avvisi,
                messages = diagnostica, messages_truncated = diagnosticaTutta.Length > diagnostica.Length
            };
        }
        /// <summary>
        /// Walks the message tree depth-first, yielding each message before its nested Messages; a
        /// missing or non-enumerable list ends that branch.
        /// </summary>
        private static IEnumerable<Diagnostico> Diagnostica(object values)
        {
            foreach (object message in Api.Elenco(values)) {
                yield return new Diagnostico { Stato = Api.Testo(message, "State"), Percorso = Api.Testo(message, "Path"), Testo = Api.Testo(message, "Description") };
                foreach (var child in Diagnostica(Api.Prop(message, "Messages"))) yield return child;
            }
        }
        /// <summary>
        /// Same depth-first walk as Diagnostica, but each message contributes only its Message
        /// text.
        /// </summary>
        private static IEnumerable<string> Messaggi(object values)
        {
            foreach (object message in Api.Elenco(values)) {
                yield return Api.Testo(message, "Message");
                foreach (string text in Messaggi(Api.Prop(message, "Messages"))) yield return text;
            }
        }
        private sealed class Diagnostico { public string Stato, Percorso, Testo; }
    }
}
