/*
 * Exports the compiled memory of one chosen CPU into a SIMATIC_MC folder that PLCSIM Advanced can
 * load, and it drives Openness entirely through reflection via Api. Esporta first checks the
 * project copy, the CPU article and the destination. It then compiles the hardware and software
 * with Compila and calls the download provider with a delegate built at run time, which answers
 * each configuration prompt. The destination folder is created only after every check passes. It
 * is deleted again unless the delegate confirmed the PLCSIM Advanced target and the download
 * returned "Success" or "Warning".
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
    // Memoria virtuale per PLCSIM Advanced: cartella SIMATIC_MC in una cartella
    // locale nuova su disco fisso.
    internal static class MemoriaPlcsim
    {
        /// <summary>
        /// Returns an anonymous summary of the export. Every refusal is an
        /// InvalidOperationException, and no folder is created until the CPU, article and
        /// destination checks have all passed.
        /// </summary>
        public static object Esporta(Api api, Programma.Collegamento c,
            string dispositivo, string directory, string radiceCopie)
        {
            var copia = Scrittura.VerificaCopia(api, c, radiceCopie);
            if (string.IsNullOrWhiteSpace(dispositivo))
                throw new InvalidOperationException("CPU esplicita obbligatoria per memoria PLCSIM.");
            var cpu = Programma.CpuScelta(c, dispositivo);
            var tipo = Convert.ToString(Api.Chiama(cpu.Elemento, "GetAttribute", "TypeIdentifier"));
            // The article is the text between the "OrderNumber:" prefix and the first slash, so
            // "OrderNumber:A/B" gives "A". Any other form gives an empty string, which the next
            // check rejects.
            var articolo = tipo != null && tipo.StartsWith("OrderNumber:", StringComparison.Ordinal)
                ? tipo.Substring("OrderNumber:".Length).Split('/')[0] : "";
            if (articolo.Length != 19 || !articolo.StartsWith("6ES7 ", StringComparison.Ordinal))
                throw new InvalidOperationException("Articolo CPU esatto non ricavabile da TypeIdentifier: " + tipo);
            var blocco = CompatibilitaPlcsimAdvanced.MotivoRifiuto(articolo);
            if (blocco.Length > 0) throw new InvalidOperationException(blocco);
            var destinazione = Path.GetFullPath(directory);
            // UNC paths and any existing folder or file are refused, so the recursive delete below
            // can only remove what this export created.
            if (destinazione.StartsWith(@"\\", StringComparison.Ordinal) ||
                Directory.Exists(destinazione) || File.Exists(destinazione))
                throw new InvalidOperationException("La memoria PLCSIM richiede una cartella locale nuova.");
            Copie.SenzaLink(destinazione);
            DriveType unita;
            // DriveInfo can throw on an unrecognised root, and that failure is reported as a
            // refusal rather than passed on unexplained.
            try { unita = new DriveInfo(Path.GetPathRoot(destinazione)).DriveType; }
            catch (Exception e) { throw new InvalidOperationException("Disco della cartella non riconoscibile (" + e.GetBaseException().Message + "): la memoria PLCSIM si esporta solo su un disco fisso locale."); }
            if (unita != DriveType.Fixed) throw new InvalidOperationException("La memoria PLCSIM si esporta solo su un disco fisso locale, non su un'unita' " + unita + ": una scheda di memoria in un lettore finirebbe in una CPU vera.");

            // La CPU va compilata prima di richiedere la memoria virtuale.
            var hardware = Compila(api, cpu.Elemento, "hardware CPU");
            // Both compilations throw on any error, so the download provider is reached only with
            // error-free hardware and software.
            var software = Compila(api, cpu.Software, "software CPU");
            var provider = api.Servizio(cpu.Elemento, "Siemens.Engineering.Download.DownloadProvider");
            if (provider == null) throw new InvalidOperationException("La CPU non espone l'export di memoria virtuale.");
            // The delegate type exists only in the loaded Openness assembly, so its parameter type
            // is read from its Invoke signature at run time.
            var tipoDelegate = api.Tipo("Siemens.Engineering.Download.DownloadConfigurationDelegate");
            var parametroConfigurazione = Expression.Parameter(tipoDelegate.GetMethod("Invoke").GetParameters()[0].ParameterType, "configurazione");
            var selezionate = new List<string>();
            // Answers each configuration the download raises, keyed by its runtime class name. An
            // unlisted configuration throws, which aborts the download and leaves completato
            // false.
            Action<object> scegli = configurazione =>
            {
                var nome = configurazione.GetType().Name;
                string nuovo;
                switch (nome)
                {
                    case "TargetForSoftware":
                        nuovo = "PlcSimulationAdvanced"; break;
                    case "OverwriteOnMemoryCard":
                        nuovo = "Load"; break;
                    case "ConsistentBlocksDownload":
                    case "AlarmTextLibrariesDownload":
                        nuovo = "ConsistentDownload"; break;
                    default:
                        throw new InvalidOperationException("Configurazione non qualificata per memoria virtuale: " + nome);
                }
                var cs = configurazione.GetType().GetProperty("CurrentSelection");
                if (cs == null || !cs.CanWrite) throw new InvalidOperationException("Selezione API non disponibile: " + nome);
                // Enum.Parse throws if the enum has no member with that name. The value is read
                // back because the setter may leave the selection unchanged.
                cs.SetValue(configurazione, Enum.Parse(cs.PropertyType, nuovo), null);
                if (!string.Equals(Convert.ToString(cs.GetValue(configurazione, null)), nuovo, StringComparison.Ordinal))
                    throw new InvalidOperationException("TIA non ha accettato la selezione " + nome + "=" + nuovo + ": export annullato.");
                // The entry "TargetForSoftware=PlcSimulationAdvanced" recorded here is what later
                // confirms the target.
                selezionate.Add(nome + "=" + nuovo);
            };
            // Casts the typed parameter to object and invokes scegli, so that a lambda of the
            // exact Openness delegate type can be compiled.
            var corpo = Expression.Invoke(Expression.Constant(scegli), Expression.Convert(parametroConfigurazione, typeof(object)));
            var delegato = Expression.Lambda(tipoDelegate, corpo, parametroConfigurazione).Compile();
            var download = provider.GetType().GetMethod("Download", new[] { typeof(DirectoryInfo), tipoDelegate });
            if (download == null) throw new InvalidOperationException("Questa versione TIA non espone Download(DirectoryInfo, delegate).");
            Directory.CreateDirectory(destinazione);
            var ramo = Path.Combine(destinazione, "SIMATIC_MC");
            // The export writes into SIMATIC_MC, while the cleanup and the returned path use the
            // outer folder.
            Directory.CreateDirectory(ramo);
            var completato = false;
            object risultato;
            string[] prodotti;
            try
            {
                using (new Finestre(api, c.Portale))
                {
                    // Unwraps the reflection wrapper so the caller sees the exception Openness
                    // raised.
                    try { risultato = download.Invoke(provider, new object[] { new DirectoryInfo(ramo), delegato }); }
                    catch (TargetInvocationException ex) { throw ex.InnerException ?? ex; }
                }
                prodotti = Directory.GetFiles(ramo, "*", SearchOption.AllDirectories);
                var statoDownload = Api.Testo(risultato, "State");
                completato = selezionate.Contains("TargetForSoftware=PlcSimulationAdvanced") &&
                    (statoDownload == "Success" || statoDownload == "Warning");
            }
            finally { if (!completato) try { Directory.Delete(destinazione, true); } catch (Exception) { } }
            // Only the states "Success" and "Warning" pass. A missing State reads as an empty
            // string and is refused.
            var stato = Api.Testo(risultato, "State");
            var messaggi = Messaggi(Api.Prop(risultato, "Messages")).ToArray();
            if (stato != "Success" && stato != "Warning")
                throw new InvalidOperationException("Export memoria virtuale: " + stato + ". " + string.Join(" | ", messaggi));
            // Zero files counts as failure, and so does an unconfirmed target after a normal
            // return. In the second case the folder is already gone.
            if (prodotti.Length == 0 || !completato)
                throw new InvalidOperationException("Export assente o destinazione PLCSIM Advanced non confermata dal delegate: la cartella prodotta e' stata cancellata.");
            Scrittura.VerificaCopia(api, c, radiceCopie);
            // Everything after the first slash of the TypeIdentifier becomes the firmware field,
            // or an empty string when there is no slash.
            var range = tipo.Contains("/") ? tipo.Substring(tipo.IndexOf('/') + 1) : "";
            return new
            {
                stato = stato,
                cpu = cpu.Id,
                progetto = copia,
                versioneTia = api.Versione,
                articoloCpu = articolo,
                typeIdentifier = tipo,
                firmware = range,
                cartella = destinazione,
                file = prodotti.Length,
                selezioni = selezionate,
                messaggi = messaggi,
                compilazioneHardware = hardware,
                compilazioneSoftware = software,
                trasferimentoRete = false,
                destinazione = "cartella_locale_SIMATIC_MC",
                simulato = false
            };
        }
        /// <summary>
        /// Compiles one Openness object through its ICompilable service and returns its state, its
        /// counts and at most 200 messages. It throws when an error is reported.
        /// </summary>
        private static object Compila(Api api, object target, string ambito)
        {
            var compilable = api.Servizio(target, "Siemens.Engineering.Compiler.ICompilable");
            if (compilable == null) throw new InvalidOperationException("Compilazione " + ambito + " non disponibile per preparare la memoria virtuale.");
            var risultato = Api.Chiama(compilable, "Compile");
            var errori = Convert.ToInt32(Api.Prop(risultato, "ErrorCount") ?? 0);
            var avvisi = Convert.ToInt32(Api.Prop(risultato, "WarningCount") ?? 0);
            var tuttiMessaggi = Diagnostica(Api.Prop(risultato, "Messages")).ToArray();
            var diagnostici = tuttiMessaggi.Where(m => !string.IsNullOrWhiteSpace(m.Testo)).ToArray();
            // OrderBy is stable, so errors come first, then warnings, then the rest, each group
            // keeping tree order. Only the first 200 are reported, and troncato flags any that
            // were cut.
            var prioritari = diagnostici.OrderBy(m => m.Stato == "Error" ? 0 : m.Stato == "Warning" ? 1 : 2).Take(200).ToArray();
            // Either a positive error count or an "Error" state alone is enough to stop the
            // export.
            if (errori > 0 || Api.Testo(risultato, "State") == "Error")
                throw new InvalidOperationException("Compilazione " + ambito + ": " + errori + " errori, " + avvisi + " avvisi. " + string.Join(" | ", prioritari.Select(m => m.Stato + " " + m.Percorso + ": " + m.Testo)));
            return new
            {
                stato = Api.Testo(risultato, "State"),
                errori = errori,
                avvisi = avvisi,
                messaggi = prioritari,
                troncato = diagnostici.Length > prioritari.Length
            };
        }
        private sealed class Diagnostico
        {
            public string Stato;
            public string Percorso;
            public string Testo;
        }
        /// <summary>
        /// Flattens a message tree depth-first, each message before its children. A null or
        /// non-enumerable value yields nothing, which ends the recursion.
        /// </summary>
        private static IEnumerable<Diagnostico> Diagnostica(object values)
        {
            foreach (var message in Api.Elenco(values))
            {
                yield return new Diagnostico
                {
                    Stato = Api.Testo(message, "State"),
                    Percorso = Api.Testo(message, "Path"),
                    Testo = Api.Testo(message, "Description")
                };
                foreach (var child in Diagnostica(Api.Prop(message, "Messages"))) yield return child;
            }
        }
        /// <summary>
        /// Walks the tree in the same way as Diagnostica but keeps only each entry's Message text.
        /// </summary>
        private static IEnumerable<string> Messaggi(object values)
        {
            foreach (var message in Api.Elenco(values))
            {
                yield return Api.Testo(message, "Message");
                foreach (var child in Messaggi(Api.Prop(message, "Messages"))) yield return child;
            }
        }
    }
}
