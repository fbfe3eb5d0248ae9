/*
 * Compiles one inventoried CPU through the TIA Openness ICompilable service, on both its native
 * Device and its CPU DeviceItem, and records the outcome in a JSON report at a new absolute path.
 * Esegui checks its inputs, holds exclusive access, checks the working copy again before and after
 * compiling, and builds a dictionary from the two reports. It writes that dictionary to the file,
 * then adds a SHA-256 of the written bytes to the returned object. Compila turns each
 * CompilerResult into a Report, using Conteggio for the counts and Messaggi to flatten nested
 * messages. If any step fails before the end, the report file is deleted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace Zalvoro.V2.Tia.Ponte
{
    // Qualifica limitata all'hardware: Siemens espone lo stesso ICompilable tanto sul Device
    // quanto sul CPU DeviceItem. Non usa servizi Software/Block, non scarica, non simula e non salva.
    static class HardwareCompila
    {
        /// <summary>
        /// JavaScriptSerializer writes these public fields as they are. Compila always sets
        /// troncato to false and sets messaggiInTutto to the length of messaggi.
        /// </summary>
        sealed class Report
        {
            public string ambitoApi; public string tipoOggetto; public string stato;
            public int errori; public int avvisi; public int messaggiInTutto;
            public object[] messaggi; public bool troncato;
            public string apiCompilazione = "Siemens.Engineering.Compiler.ICompilable.Compile";
        }

        /// <summary>
        /// Requires a non-blank CPU id and an absolute path ending in .json. It returns the same
        /// dictionary that was written to the file, plus its hash.
        /// </summary>
        public static object Esegui(Api api, Programma.Collegamento c, string id, string radiceCopie, string prova)
        {
            if (string.IsNullOrWhiteSpace(id))
                throw new InvalidOperationException("id_dispositivo CPU obbligatorio per la compilazione hardware.");
            Scrittura.VerificaCopia(api, c, radiceCopie);
            if (string.IsNullOrWhiteSpace(prova) || !Path.IsPathRooted(prova)
                || !prova.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Percorso assoluto del report JSON obbligatorio.");
            string dirProva = Path.GetDirectoryName(Path.GetFullPath(prova));
            // The same check runs again after CreateDirectory, because the directory may not have
            // existed during the first check.
            Formati.RegoleEngineeringTia.SenzaLink(dirProva); Directory.CreateDirectory(dirProva); Formati.RegoleEngineeringTia.SenzaLink(dirProva);
            // CreateNew throws if the file already exists, so an existing report is never
            // overwritten. The stream is opened before the try, so a failure here does not delete
            // someone else's file.
            FileStream qualificato = new FileStream(prova, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None);
            // Stays false until the report is written and hashed, so any exception, including one
            // thrown inside the using blocks, makes the finally delete the partial report.
            bool completato = false;
            try
            {
            using (qualificato)
            using (Finestre finestre = new Finestre(api, c.Portale))
            using (IDisposable accesso = Api.Chiama(c.Portale, "ExclusiveAccess",
                new object[] { "Zalvoro: compilazione hardware offline " + id }) as IDisposable)
            {
                // The "as" cast yields null both when the call returns nothing and when it returns
                // something that is not disposable.
                if (accesso == null) throw new InvalidOperationException("Accesso esclusivo TIA non disponibile: compilazione rifiutata.");
                Scrittura.VerificaCopia(api, c, radiceCopie);
                Programma.Cpu cpu = Programma.CpuScelta(c, id);
                // Nessun DeviceItem.Device e nessun upcast dal ramo Software: il proprietario è già noto in inventario.
                if (!string.Equals(cpu.Id, id, StringComparison.Ordinal) || cpu.Dispositivo == null || cpu.Elemento == null)
                    throw new InvalidOperationException("Inventario CPU privo della mappatura esplicita DeviceItem → Device nativo.");
                Type typeDevice = api.Tipo("Siemens.Engineering.HW.Device");
                Type typeItem = api.Tipo("Siemens.Engineering.HW.DeviceItem");
                if (!typeDevice.IsInstanceOfType(cpu.Dispositivo) || !typeItem.IsInstanceOfType(cpu.Elemento))
                    throw new InvalidOperationException("Il bersaglio inventariato non è un Device/DeviceItem CPU Siemens nativo.");
                object servizioDevice = api.Servizio(cpu.Dispositivo, "Siemens.Engineering.Compiler.ICompilable");
                object servizioItem = api.Servizio(cpu.Elemento, "Siemens.Engineering.Compiler.ICompilable");
                if (servizioDevice == null || servizioItem == null)
                    throw new InvalidOperationException("ICompilable non esposto dal Device o dal CPU DeviceItem: nessuna compilazione hardware qualificata.");

                // Device include Software/HW/SW; il DeviceItem copre il solo hardware CPU. Non equivalgono a "tutto".
                Report complessiva = Compila(servizioDevice, "Device_HW_SW", "Siemens.Engineering.HW.Device");
                Report cpuHw = Compila(servizioItem, "CPUDeviceItem_HW", "Siemens.Engineering.HW.DeviceItem");
                Scrittura.VerificaCopia(api, c, radiceCopie);
                // The top-level errori, avvisi and statoDelLavoro come only from the CPU hardware
                // report. For example, with Device errori 2 and cpuHw errori 0, hardwareCompilato
                // is true, dispositivoCompilato is false and statoDelLavoro is "CompiledHardware".
                Dictionary<string, object> o = new Dictionary<string, object> {
                    ["idDispositivo"] = cpu.Id, ["nomeDispositivo"] = cpu.Nome,
                    ["cpuDeviceItem"] = Api.Testo(cpu.Elemento, "Name"), ["compilazioneDispositivo"] = complessiva,
                    ["compilazioneHardware"] = cpuHw, ["errori"] = cpuHw.errori, ["avvisi"] = cpuHw.avvisi,
                    ["hardwareCompilato"] = cpuHw.errori == 0,
                    ["dispositivoCompilato"] = complessiva.errori == 0,
                    ["hardwareSenzaAvvisi"] = cpuHw.errori == 0 && cpuHw.avvisi == 0,
                    ["statoDelLavoro"] = cpuHw.errori == 0 ? "CompiledHardware" : "Implemented",
                    ["simulato"] = false, ["installato"] = false, ["collegamentoRuntime"] = false,
                    ["salvatoProgetto"] = false, ["prova"] = prova,
                    ["rilevatoIlUtc"] = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture),
                    ["finestreDiTia"] = finestre.Viste.ToArray(),
                    ["nota"] = "Device compilato con ambito API HW/SW; l'ulteriore compilazione CPU DeviceItem qualifica soltanto il suo hardware. Non verifica HMI, altri dispositivi o siblings fuori dal perimetro CPU. Errori e avvisi sono distinti per i due servizi. Nessun download, simulazione, accesso runtime o modifica al PLC; il progetto non viene salvato da questo comando."
                };
                // 67108864 is 64 MiB. Serialize throws if the JSON text is longer than that.
                JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 67108864 };
                byte[] dati = Encoding.UTF8.GetBytes(json.Serialize(o));
                // Flush(true) pushes the bytes to disk, and Position is reset to 0 so the hash
                // reads the file from its start.
                qualificato.Write(dati, 0, dati.Length); qualificato.Flush(true); qualificato.Position = 0L;
                // The hash is lowercase hex of the bytes in the file. It is added to the
                // dictionary only after writing, so the file itself does not contain it.
                using (SHA256 sha = SHA256.Create()) o["provaHashSha256"] = BitConverter.ToString(sha.ComputeHash(qualificato)).Replace("-", string.Empty).ToLowerInvariant();
                completato = true;
                return o;
            }
            }
            finally { if (!completato) File.Delete(prova); }
        }

        /// <summary>
        /// Throws when Compile returns null, when a count is missing or negative, or when the state
        /// is inconsistent, so a doubtful result never becomes a report.
        /// </summary>
        static Report Compila(object servizio, string ambito, string tipo)
        {
            object risultato = Api.Chiama(servizio, "Compile"); if (risultato == null)
                throw new InvalidOperationException("ICompilable.Compile non ha restituito CompilerResult.");
            int errori = Conteggio(risultato, "ErrorCount"), avvisi = Conteggio(risultato, "WarningCount");
            string stato = Api.Testo(risultato, "State");
            // Only the four listed states are accepted. For example, "Warning" with errori 0
            // passes, but "Error" with errori 0 throws.
            if ((stato != "Success" && stato != "Information" && stato != "Warning" && stato != "Error")
                || (stato == "Error" && errori == 0)) throw new InvalidOperationException("Stato CompilerResult sconosciuto o incoerente con il conteggio degli errori.");
            object[] m = Messaggi(Api.Prop(risultato, "Messages")).ToArray();
            return new Report { ambitoApi = ambito, tipoOggetto = tipo, stato = stato, errori = errori,
                avvisi = avvisi, messaggi = m, messaggiInTutto = m.Length, troncato = false };
        }

        /// <summary>
        /// Convert.ToInt32 also throws if the value cannot be converted or does not fit in an int.
        /// </summary>
        static int Conteggio(object risultato, string nome)
        {
            object v = Api.Prop(risultato, nome);
            if (v == null) throw new InvalidOperationException("CompilerResult privo di " + nome + ".");
            int n = Convert.ToInt32(v, CultureInfo.InvariantCulture); if (n < 0) throw new InvalidOperationException("CompilerResult con conteggio negativo: " + nome + ".");
            return n;
        }

        /// <summary>
        /// Walks the tree depth-first, yielding each message before its nested Messages. The result
        /// is a flat list in document order, with no nesting level recorded.
        /// </summary>
        static IEnumerable<object> Messaggi(object lista)
        {
            foreach (object m in Api.Elenco(lista))
            {
                yield return new {
                    stato = Api.Testo(m, "State"), percorso = Api.Testo(m, "Path"),
                    descrizione = Api.Testo(m, "Description"), dataOra = Api.Testo(m, "DateTime") };
                foreach (object annidato in Messaggi(Api.Prop(m, "Messages")))
                    yield return annidato;
            }
        }
    }
}
