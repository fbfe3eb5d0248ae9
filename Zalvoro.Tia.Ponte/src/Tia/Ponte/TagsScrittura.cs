/*
 * Plans and then applies renames and creations of PLC tags in a TIA Portal project copy through
 * Openness, in two separate calls. Pianifica reads every tag table under the CPU's TagTableGroup,
 * together with each tag's native object identifier. It hashes that inventory, exports the tables,
 * writes a plan XML and stores a Piano in the static Emessi registry, keyed by the plan's full
 * path. Applica accepts only a plan from that registry whose file and hash still match. It
 * rechecks the inventory and identities under exclusive access, writes a ledger, applies the
 * changes in one transaction and verifies them before committing. It then rereads and exports the
 * tables and records the outcome in esito.xml.
 */
using Zalvoro.V2.Formati;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Xml.Linq;

namespace Zalvoro.V2.Tia.Ponte
{
    internal static class TagsScrittura
    {
        /// <summary>
        /// Plans issued by this process, keyed by the plan file's full path with case ignored. The
        /// registry lives only in memory, so Applica rejects any plan after a restart or one
        /// written by another process, even if the file and hash are intact. Entries are never
        /// removed; Consumato marks the ones already attempted.
        /// </summary>
        private static readonly Dictionary<string, Piano> Emessi = new Dictionary<string, Piano>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Builds a plan without applying it. The copy guard, the Openness identifier service, the
        /// CPU choice and the JSON parsing all run before anything is created on disk. The target
        /// folder must not exist yet, so each plan gets a fresh folder and no earlier evidence is
        /// overwritten.
        /// </summary>
        public static object Pianifica(Api api, Programma.Collegamento c, string dispositivo, string modificheJson, string cartella, string radiceCopie)
        {
            // Checked once before any file is created, so a wrong project or version fails without
            // leaving an empty folder behind.
            Guardia(api, c, radiceCopie);
            object identificatore = Identificatore(api, c);
            Programma.Cpu cpu = Programma.CpuScelta(c, dispositivo);
            List<ContrattoTagPlc.Modifica> modifiche = LeggiModifiche(modificheJson);
            if (Directory.Exists(cartella)) throw new InvalidOperationException("La cartella del piano tag deve essere nuova.");
            Directory.CreateDirectory(cartella);
            // The object returned by ExclusiveAccess is held as an IDisposable for the whole
            // inventory, export and plan write, and released when the using block ends.
            using (new Finestre(api, c.Portale))
            using ((IDisposable)Api.Chiama(c.Portale, "ExclusiveAccess", new object[] { "Zalvoro: acquisizione piano tag PLC" }))
            {
                // Repeated after exclusive access is obtained, because the copy can change between
                // the first check and acquiring the lock.
                Guardia(api, c, radiceCopie);
                // Materialized once, so the tag rows, the reserved names, the export and the state
                // hash all come from the same enumeration of tables.
                List<Tabella> tabelle = Tabelle(cpu.Software).ToList();
                List<Riga> righe = Righe(tabelle, identificatore);
                string[] riservati = Riservati(tabelle).ToArray();
                // The expected end state is computed from the current tags, the requested changes,
                // the existing table paths and the names of all system and user constants. It is
                // kept both as XML in the plan and as the StatoDopo fingerprint.
                IReadOnlyList<ContrattoTagPlc.Tag> attesi = ContrattoTagPlc.Proponi(righe.Select(r => r.Dato), modifiche, tabelle.Select(t => t.Percorso), riservati);
                // Rejects a comment in a language that is not active in the project before any
                // export is written.
                VerificaLingue(c, modifiche);
                object[] esportati = EsportaTabelle(api, tabelle, Path.Combine(cartella, "prima"));
                string filePiano = Path.Combine(cartella, "piano-tag.xml");
                // Hash of the table paths, constants and tag data; Applica must find this exact
                // value again before writing.
                string statoPrima = Stato(tabelle, righe);
                // The plan records project, PID, CPU, the prior state hash, each tag's native
                // identifier and the prior and expected snapshots. A new GUID makes every plan
                // file distinct even when the same changes are planned twice.
                XDocument documento = new XDocument(new XElement("piano_tag_plc",
                    new XAttribute("versione", "1"),
                    new XAttribute("id", Guid.NewGuid().ToString("N")),
                    new XAttribute("pid", c.Pid),
                    new XAttribute("progetto", c.Percorso),
                    new XAttribute("cpu", cpu.Id),
                    new XAttribute("sha256_prima", statoPrima),
                    new XElement("identita_tag", righe.Select(r => new XElement("tag",
                        new XAttribute("tabella", r.Dato.Tabella),
                        new XAttribute("nome", r.Dato.Nome),
                        new XAttribute("identificatore", r.Identita)))),
                    new XElement("modifiche", modifiche.Select(XmlModifica)),
                    new XElement("prima", ContrattoTagPlc.Fotografia(righe.Select(r => r.Dato))),
                    new XElement("dopo_atteso", ContrattoTagPlc.Fotografia(attesi))));
                // Written unformatted and in UTF-8 without a BOM. HashFile then hashes the exact
                // bytes on disk, and the same bytes must still be there in Applica.
                File.WriteAllText(filePiano, documento.ToString(SaveOptions.DisableFormatting), new UTF8Encoding(false));
                Piano piano = new Piano
                {
                    File = Path.GetFullPath(filePiano),
                    Hash = HashFile(filePiano),
                    Progetto = c.Percorso,
                    Pid = c.Pid,
                    Cpu = cpu.Id,
                    StatoPrima = statoPrima,
                    StatoDopo = ContrattoTagPlc.Impronta(attesi),
                    Modifiche = modifiche,
                    Righe = righe,
                    Attesi = attesi
                };
                // Add rather than the indexer, so an already registered path throws instead of
                // silently replacing a live plan.
                Emessi.Add(piano.File, piano);
                return new
                {
                    file_piano = filePiano,
                    sha256_piano = piano.Hash,
                    cpu = cpu.Id,
                    modifiche = modifiche.Count,
                    sha256_prima = statoPrima,
                    export_prima = esportati,
                    tia_modificato = false,
                    salvato = false,
                    nota = "Piano acquisito sulla copia senza modificare TIA. Usa tia_applica_tag con questo file e hash; il servizio decide l'assenso. Il piano vale per questo ponte e questa revisione."
                };
            }
        }

        /// <summary>
        /// Applies a registered plan exactly once. The checks run in this order: registry and
        /// Consumato, file hash, PID, path and CPU, inventory state and identities, and active
        /// languages. Only after all of them pass are the exports and the archive made, a ledger is
        /// written and the changes go into one transaction. After the ledger is written the plan is
        /// consumed, so any later failure still blocks a retry.
        /// </summary>
        public static object Applica(Api api, Programma.Collegamento c, string dispositivo, string filePiano, string sha256Piano, string cartellaProve, string radiceCopie)
        {
            Guardia(api, c, radiceCopie);
            object identificatore = Identificatore(api, c);
            // Normalized so that a relative or differently written path finds the same registry
            // key that Pianifica stored.
            string percorsoPiano = Path.GetFullPath(filePiano);
            Piano piano;
            if (!Emessi.TryGetValue(percorsoPiano, out piano)) throw new InvalidOperationException("Piano tag non emesso da questo ponte: dopo un riavvio acquisisci un nuovo inventario, non ripetere automaticamente la scrittura.");
            // Consumato is set just before the transaction opens. An attempt that failed
            // afterwards therefore cannot be repeated with the same plan.
            if (piano.Consumato) throw new InvalidOperationException("Piano tag gia' tentato: non ripetere. Rileggi inventario, diagnostica e ledger prima di un nuovo piano.");
            // Open for the rest of the method with read-only sharing, so other processes can still
            // read the plan file but cannot write to it while it is checked and applied.
            using (new FileStream(percorsoPiano, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // Both values must equal the hash recorded at planning time: the one passed by the
                // caller and a fresh hash of the file on disk. The caller's value is compared with
                // case ignored.
                if (!string.Equals(sha256Piano, piano.Hash, StringComparison.OrdinalIgnoreCase) || HashFile(percorsoPiano) != piano.Hash)
                    throw new InvalidOperationException("Hash del piano tag diverso dal contenuto emesso: nessuna scrittura.");
                Programma.Cpu cpu = Programma.CpuScelta(c, dispositivo);
                // The connection must be the same process, the same project path after
                // normalization and the same CPU id as when the plan was made.
                if (c.Pid != piano.Pid || !StessoPercorso(c.Percorso, piano.Progetto) || cpu.Id != piano.Cpu)
                    throw new InvalidOperationException("PID, percorso o CPU diversi dal piano tag: nessuna promozione del bersaglio.");
                // First verification outside exclusive access, so a stale plan fails before the
                // exports and the archive are made. It is repeated under the lock below.
                List<Tabella> tabelle = Tabelle(cpu.Software).ToList();
                List<Riga> righe = Righe(tabelle, identificatore);
                VerificaPrima(piano, tabelle, righe);
                VerificaLingue(c, piano.Modifiche);
                Directory.CreateDirectory(cartellaProve);
                string idTentativo = Guid.NewGuid().ToString("N");
                string cartellaTentativo = Path.Combine(cartellaProve, idTentativo);
                Directory.CreateDirectory(cartellaTentativo);
                object[] esportatiPrima = EsportaTabelle(api, tabelle, Path.Combine(cartellaTentativo, "prima"));
                // CopyNew with overwrite disabled keeps a copy of the plan inside the attempt
                // folder next to its evidence.
                File.Copy(percorsoPiano, Path.Combine(cartellaTentativo, "piano-tag.xml"), false);
                // The archive name uses the first 8 characters of the attempt GUID; an id
                // beginning "0123abcd" gives "tag-0123abcd".
                string archivio = Scrittura.Archivia(api, c.Progetto, cartellaTentativo, "tag-" + idTentativo.Substring(0, 8));
                // The ledger sits next to the plan file, so there can be at most one ledger per
                // plan path.
                string ledger = percorsoPiano + ".tentativo.xml";
                string esito = Path.Combine(cartellaTentativo, "esito.xml");
                using (Finestre finestre = new Finestre(api, c.Portale))
                {
                    object accesso = null;
                    object transazione = null;
                    bool confermata = false;
                    bool inviato = false;
                    bool chiusa = false;
                    try
                    {
                        accesso = Api.Chiama(c.Portale, "ExclusiveAccess", new object[] { "Zalvoro: applicazione tag PLC sulla copia" });
                        Guardia(api, c, radiceCopie);
                        // Reread under exclusive access. The objects written below come from this
                        // read and not from the unlocked one above.
                        tabelle = Tabelle(cpu.Software).ToList();
                        righe = Righe(tabelle, identificatore);
                        VerificaPrima(piano, tabelle, righe);
                        VerificaLingue(c, piano.Modifiche);
                        // CreateNew fails if a ledger for this plan already exists, so a second
                        // attempt stops here before any write. Flush(true) pushes the record to
                        // disk before the transaction starts.
                        using (FileStream fs = new FileStream(ledger, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                        {
                            byte[] dati = Encoding.UTF8.GetBytes(new XElement("tentativo_tag",
                                new XAttribute("sha256_piano", piano.Hash),
                                new XAttribute("pid", c.Pid),
                                new XAttribute("progetto", c.Percorso),
                                new XAttribute("cpu", cpu.Id),
                                new XAttribute("archivio", archivio),
                                new XAttribute("prova", esito),
                                new XAttribute("stato", "inviato_esito_da_verificare")).ToString());
                            fs.Write(dati, 0, dati.Length);
                            fs.Flush(true);
                        }
                        // Set before any Openness write. From here on, even a failure to open the
                        // transaction consumes the plan, and inviato makes the outcome be recorded
                        // as an attempt instead of a refusal.
                        piano.Consumato = true;
                        inviato = true;
                        transazione = Api.Chiama(accesso, "Transaction", new object[] { c.Progetto, "Zalvoro: simboli PLC" });
                        foreach (ContrattoTagPlc.Modifica modifica in piano.Modifiche)
                        {
                            // Single throws if no table, or more than one table, has this exact
                            // path.
                            Tabella tabella = tabelle.Single(t => t.Percorso == modifica.Tabella);
                            object tag;
                            // Only "rinomina" changes an existing object, through its Name
                            // property. Every other action creates a new tag with canonical type
                            // and address.
                            if (modifica.Azione == "rinomina")
                            {
                                // The tag is looked up by its old name in the rows read under the
                                // lock, so the same native object is renamed and not replaced.
                                tag = righe.Single(r => r.Dato.Tabella == modifica.Tabella && r.Dato.Nome == modifica.Nome).Oggetto;
                                Imposta(tag, "Name", modifica.NuovoNome);
                            }
                            else
                            {
                                tag = Api.Chiama(Api.Prop(tabella.Oggetto, "Tags"), "Create", new object[] { modifica.Nome, ContrattoTagPlc.TipoCanonico(modifica.Tipo), ContrattoTagPlc.IndirizzoCanonico(modifica.Indirizzo) });
                            }
                            if (tag == null) throw new InvalidOperationException("TIA non ha restituito il tag richiesto.");
                            if (modifica.Commento != null) ScriviCommento(tag, modifica.Lingua, modifica.Commento);
                        }
                        // Checked inside the transaction with a fresh read. A mismatch throws
                        // before CommitOnDispose, so the disposal in finally runs without a commit
                        // request.
                        VerificaDopo(piano, tabelle, Righe(tabelle, identificatore));
                        Api.Chiama(transazione, "CommitOnDispose", Array.Empty<object>());
                        // Set only after CommitOnDispose returns; the finally block uses it to
                        // tell a committed close from an annulled one.
                        confermata = true;
                    }
                    catch (Exception ex)
                    {
                        // Records the failure and rethrows. When inviato is set, the finally block
                        // below may overwrite this esito with annullato_da_transazione, because
                        // SalvaProva replaces the whole file on each call.
                        SalvaProva(esito, piano, archivio, inviato ? "tentativo_da_annullare" : "rifiutato_prima_della_scrittura", ex.Message);
                        throw;
                    }
                    finally
                    {
                        try
                        {
                            IDisposable chiusura = transazione as IDisposable;
                            if (chiusura != null)
                            {
                                try
                                {
                                    // Disposing the transaction is where the commit or rollback
                                    // actually happens. An exception here leaves the copy's state
                                    // unknown, so it is recorded as esito_incerto and reported
                                    // without suggesting a retry.
                                    chiusura.Dispose();
                                    // True only when disposal succeeded after CommitOnDispose had
                                    // been requested.
                                    chiusa = confermata;
                                }
                                catch (Exception ex)
                                {
                                    SalvaProva(esito, piano, archivio, "esito_incerto", ex.GetBaseException().Message);
                                    throw new InvalidOperationException("Esito incerto della transazione tag: non ripetere. Verifica la copia e l'archivio " + archivio + "; ledger " + ledger + ". " + ex.GetBaseException().Message, ex);
                                }
                                // Reached when the write had started but no commit was requested.
                                // The esito records the plan as consumed and annulled by the
                                // transaction.
                                if (!confermata & inviato)
                                    SalvaProva(esito, piano, archivio, "annullato_da_transazione", "Il piano e' consumato; rileggi prima di pianificare una correzione.");
                            }
                        }
                        finally
                        {
                            // Exceptions from releasing exclusive access are discarded, so they
                            // neither replace the exception already propagating nor block the
                            // result.
                            try { (accesso as IDisposable)?.Dispose(); }
                            catch { }
                        }
                    }
                    // Reached only when no exception occurred. It throws if there was no
                    // disposable transaction to close.
                    if (!chiusa) throw new InvalidOperationException("Transazione tag non confermata: non ripetere il piano.");
                    // Post-commit check with a fresh read of the tables. Any failure here leaves
                    // the changes committed, so it is reported as an uncertain outcome rather than
                    // a refusal.
                    try
                    {
                        List<Riga> dopo = Righe(Tabelle(cpu.Software).ToList(), identificatore);
                        VerificaDopo(piano, Tabelle(cpu.Software).ToList(), dopo);
                        object[] esportatiDopo = EsportaTabelle(api, Tabelle(cpu.Software).ToList(), Path.Combine(cartellaTentativo, "dopo"));
                        // The final esito state says the tags were written and reread but not
                        // compiled.
                        SalvaProva(esito, piano, archivio, "scritto_riletto_non_compilato", "Compilare PLC e HMI consumatori e salvare prima di consegnare.");
                        return new
                        {
                            cpu = cpu.Id,
                            modifiche = piano.Modifiche.Count,
                            archivio = archivio,
                            export_prima = esportatiPrima,
                            export_dopo = esportatiDopo,
                            prova = esito,
                            ledger = ledger,
                            sha256_piano = piano.Hash,
                            sha256_dopo = Stato(Tabelle(cpu.Software).ToList(), dopo),
                            tia_modificato = true,
                            riletto = true,
                            identita_conservata = true,
                            metodo_identita = "ObjectIdentifierProvider.GetIdentifier",
                            compilato = false,
                            salvataggio_richiesto = true,
                            eliminazioni = false,
                            rimappature = false,
                            scrittura_runtime = false,
                            passi_successivi = new[] { "tia_compila sulla CPU modificata", "tia_hmi_compila per gli HMI che consumano questi simboli", "tia_salva_progetto" },
                            nota = "Tag scritti sulla copia e riletti. Rinomina nativa degli stessi oggetti, nessuna eliminazione, rimappatura o scrittura runtime. La compilazione e i collegamenti PLC/HMI non sono certificati da questa operazione.",
                            finestre = finestre.Viste.ToArray()
                        };
                    }
                    catch (Exception ex)
                    {
                        SalvaProva(esito, piano, archivio, "esito_incerto_riscontro_dopo_commit", ex.Message);
                        throw new InvalidOperationException("Esito incerto del riscontro tag dopo commit: non ripetere. Archivio " + archivio + "; ledger " + ledger + ". " + ex.Message, ex);
                    }
                }
            }
        }

        /// <summary>
        /// Checks the project copy through Scrittura.VerificaCopia, then requires the Openness
        /// major version to be 20. For example, "20.0.1" passes and "19.0" throws.
        /// </summary>
        private static void Guardia(Api api, Programma.Collegamento c, string radice)
        {
            Scrittura.VerificaCopia(api, c, radice);
            if (api.Versione.Split('.')[0] != "20") throw new InvalidOperationException("Il nuovo adattatore tag richiede Openness V20; altre versioni non sono qualificate da questa consegna.");
        }

        /// <summary>
        /// Compares two paths after full-path normalization with case ignored, so "C:\P\x.ap20" and
        /// "c:\p\X.ap20" count as the same.
        /// </summary>
        private static bool StessoPercorso(string a, string b)
        {
            return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// SHA-256 of the file bytes as lowercase hex without separators; bytes 0xAB 0x01 give
        /// "ab01".
        /// </summary>
        private static string HashFile(string path)
        {
            using (FileStream fs = File.OpenRead(path))
            using (SHA256 sha = SHA256.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Overwrites the evidence file with a single element each time. Only the last recorded
        /// state survives, and the detail text becomes the element's content.
        /// </summary>
        private static void SalvaProva(string path, Piano p, string archivio, string stato, string dettaglio)
        {
            new XElement("esito_tag",
                new XAttribute("sha256_piano", p.Hash),
                new XAttribute("stato", stato),
                new XAttribute("archivio", archivio),
                new XAttribute("cpu", p.Cpu),
                new XAttribute("pid", p.Pid),
                dettaglio).Save(path);
        }

        /// <summary>
        /// Serializes one change for the plan. Only commento can be null; the element is then left
        /// out. Every other field comes from Testo and is at least an empty string, so each
        /// XAttribute gets a value.
        /// </summary>
        private static XElement XmlModifica(ContrattoTagPlc.Modifica m)
        {
            return new XElement("modifica",
                new XAttribute("azione", m.Azione),
                new XAttribute("tabella", m.Tabella),
                new XAttribute("nome", m.Nome),
                new XAttribute("nuovo_nome", m.NuovoNome),
                new XAttribute("tipo", m.Tipo),
                new XAttribute("indirizzo", m.Indirizzo),
                m.Commento == null ? null : new XElement("commento", new XAttribute("lingua", m.Lingua), m.Commento));
        }

        /// <summary>
        /// Parses the changes strictly: at most 2097152 characters, a JSON array, and objects with
        /// only the eight known keys and string values. Numbers, booleans, nulls, nested values and
        /// unknown keys all throw. Missing keys become empty strings, except commento, which stays
        /// null when absent. For example,
        /// {"azione":"rinomina","tabella":"T","nome":"A","nuovo_nome":"B"} gives empty Tipo,
        /// Indirizzo and Lingua and a null Commento.
        /// </summary>
        private static List<ContrattoTagPlc.Modifica> LeggiModifiche(string json)
        {
            if ((json ?? "").Length > 2097152) throw new InvalidOperationException("Piano tag troppo grande.");
            object[] voci;
            try { voci = new JavaScriptSerializer { MaxJsonLength = 2097152 }.Deserialize<object[]>(json); }
            catch (Exception ex) { throw new InvalidOperationException("modifiche_json deve essere un array JSON di azioni tag.", ex); }
            if (voci == null) throw new InvalidOperationException("Lista modifiche tag assente.");
            HashSet<string> ammessi = new HashSet<string>(new[] { "azione", "tabella", "nome", "nuovo_nome", "tipo", "indirizzo", "commento", "lingua" }, StringComparer.Ordinal);
            return voci.Select(voce =>
            {
                Dictionary<string, object> campi = voce as Dictionary<string, object>;
                if (campi == null || campi.Keys.Any(k => !ammessi.Contains(k)) || campi.Values.Any(v => !(v is string)))
                    throw new InvalidOperationException("Azione tag con campi sconosciuti o valori non testuali: nessuna interpretazione implicita.");
                return new ContrattoTagPlc.Modifica
                {
                    Azione = Testo(campi, "azione"),
                    Tabella = Testo(campi, "tabella"),
                    Nome = Testo(campi, "nome"),
                    NuovoNome = Testo(campi, "nuovo_nome"),
                    Tipo = Testo(campi, "tipo"),
                    Indirizzo = Testo(campi, "indirizzo"),
                    Commento = campi.ContainsKey("commento") ? Testo(campi, "commento") : null,
                    Lingua = Testo(campi, "lingua")
                };
            }).ToList();
        }

        /// <summary>
        /// Empty string when the key is missing. The cast cannot fail here, because LeggiModifiche
        /// has already rejected values that are not strings.
        /// </summary>
        private static string Testo(Dictionary<string, object> a, string k)
        {
            object valore;
            if (!a.TryGetValue(k, out valore)) return "";
            return (string)valore;
        }

        /// <summary>
        /// Entry point of the table walk; a null TagTableGroup throws instead of giving an empty
        /// inventory.
        /// </summary>
        private static IEnumerable<Tabella> Tabelle(object software)
        {
            object gruppo = Api.Prop(software, "TagTableGroup");
            if (gruppo == null) throw new InvalidOperationException("Openness non espone TagTableGroup.");
            return TabelleGruppo(gruppo, "");
        }

        /// <summary>
        /// Lazy depth-first walk: the tables of a group come first, then each subgroup. The paths
        /// drop the root group's name, so table "Ingressi" in subgroup "Linea1" becomes
        /// "Linea1/Ingressi".
        /// </summary>
        private static IEnumerable<Tabella> TabelleGruppo(object gruppo, string prefix)
        {
            foreach (object tabella in Api.Elenco(Api.Prop(gruppo, "TagTables")))
                yield return new Tabella { Percorso = prefix + Api.Testo(tabella, "Name"), Oggetto = tabella };
            foreach (object sottogruppo in Api.Elenco(Api.Prop(gruppo, "Groups")))
                foreach (Tabella interna in TabelleGruppo(sottogruppo, prefix + Api.Testo(sottogruppo, "Name") + "/"))
                    yield return interna;
        }

        /// <summary>
        /// Names of every system and user constant in every table, passed to
        /// ContrattoTagPlc.Proponi with the proposed changes.
        /// </summary>
        private static IEnumerable<string> Riservati(List<Tabella> tabelle)
        {
            return tabelle
                .SelectMany(t => Api.Elenco(Api.Prop(t.Oggetto, "SystemConstants")).Concat(Api.Elenco(Api.Prop(t.Oggetto, "UserConstants"))))
                .Select(costante => Api.Testo(costante, "Name"));
        }

        /// <summary>
        /// Native identifier service for the project; without it no tag identity can be compared,
        /// so its absence throws.
        /// </summary>
        private static object Identificatore(Api api, Programma.Collegamento c)
        {
            return api.Servizio(c.Progetto, "Siemens.Engineering.ObjectIdentifierProvider") ?? throw new InvalidOperationException("ObjectIdentifierProvider non disponibile: non posso provare la conservazione degli oggetti tag.");
        }

        /// <summary>
        /// Reads one row per tag across all tables: name, type, address, comments by culture, the
        /// four access and safety attributes that are present, and the native identifier. A missing
        /// address, a missing identifier or an identifier shared by two tags throws. An inventory
        /// that cannot be matched one-to-one is never used for planning or writing.
        /// </summary>
        private static List<Riga> Righe(List<Tabella> tabelle, object identificatore)
        {
            List<Riga> righe = tabelle.SelectMany(t => Api.Elenco(Api.Prop(t.Oggetto, "Tags")).Select(tag =>
            {
                ContrattoTagPlc.Tag dato = new ContrattoTagPlc.Tag
                {
                    Tabella = t.Percorso,
                    Nome = Api.Testo(tag, "Name"),
                    Tipo = Api.Testo(tag, "DataTypeName"),
                    Indirizzo = Api.Testo(tag, "LogicalAddress")
                };
                // Falls back to LogAddress when LogicalAddress reads as empty; if both are empty
                // the tag cannot be planned.
                if (dato.Indirizzo.Length == 0) dato.Indirizzo = Api.Testo(tag, "LogAddress");
                if (dato.Indirizzo.Length == 0) throw new InvalidOperationException("Indirizzo tag non osservabile: " + dato.Nome);
                foreach (object voce in Api.Elenco(Api.Prop(Api.Prop(tag, "Comment"), "Items")))
                {
                    string testo = Api.Testo(voce, "Text");
                    // Only comment items with non-empty text are kept, keyed by the normalized
                    // culture name from Cultura.
                    if (testo.Length > 0) dato.Commenti.Add(Cultura(Api.Prop(voce, "Language")), testo);
                }
                foreach (string attributo in new[] { "ExternalAccessible", "ExternalVisible", "ExternalWritable", "IsSafety" })
                {
                    object valore = Api.Prop(tag, attributo);
                    // A null property is left out, and values are rendered with the invariant
                    // culture, so a boolean true is stored as "True".
                    if (valore != null) dato.Attributi.Add(attributo, Convert.ToString(valore, CultureInfo.InvariantCulture));
                }
                string identita = Api.Chiama(identificatore, "GetIdentifier", new object[] { tag }) as string;
                if (string.IsNullOrWhiteSpace(identita)) throw new InvalidOperationException("Identificatore nativo del tag non osservabile: " + dato.Nome);
                return new Riga { Dato = dato, Oggetto = tag, Identita = identita };
            })).ToList();
            // Ordinal grouping by identifier; any group with more than one row stops the
            // operation.
            if (righe.GroupBy(r => r.Identita, StringComparer.Ordinal).Any(g => g.Count() != 1))
                throw new InvalidOperationException("Identificatori nativi tag duplicati: inventario ambiguo, nessuna scrittura autorizzabile.");
            return righe;
        }

        /// <summary>
        /// Turns an Openness language into a culture name. The Culture property is preferred;
        /// otherwise Name goes through GetCultureInfo, which normalizes casing, so "it-it" becomes
        /// "it-IT". An empty name throws.
        /// </summary>
        private static string Cultura(object lingua)
        {
            CultureInfo cultura = Api.Prop(lingua, "Culture") as CultureInfo;
            if (cultura != null) return cultura.Name;
            string nome = Api.Testo(lingua, "Name");
            if (nome.Length == 0) throw new InvalidOperationException("Lingua del commento non osservabile.");
            return CultureInfo.GetCultureInfo(nome).Name;
        }

        /// <summary>
        /// Only languages of changes that carry a comment are checked. Requested names are not
        /// normalized and are compared ordinally with the normalized active ones, so a request for
        /// "it-it" fails even when "it-IT" is active.
        /// </summary>
        private static void VerificaLingue(Programma.Collegamento c, List<ContrattoTagPlc.Modifica> modifiche)
        {
            string[] richieste = modifiche.Where(m => m.Commento != null).Select(m => m.Lingua).Distinct(StringComparer.Ordinal).ToArray();
            if (richieste.Length == 0) return;
            string[] attive = Api.Elenco(Api.Prop(Api.Prop(c.Progetto, "LanguageSettings"), "ActiveLanguages")).Select(Cultura).ToArray();
            foreach (string lingua in richieste)
            {
                if (!attive.Contains(lingua, StringComparer.Ordinal))
                    throw new InvalidOperationException("Lingua non attiva nel progetto TIA: " + lingua + ". Nessuna modifica implicita alle lingue del progetto.");
            }
        }

        /// <summary>
        /// Writes into the single existing comment item for the culture. No item throws here, and
        /// SingleOrDefault throws if two items map to the same culture.
        /// </summary>
        private static void ScriviCommento(object tag, string lingua, string testo)
        {
            object voce = Api.Elenco(Api.Prop(Api.Prop(tag, "Comment"), "Items")).SingleOrDefault(v => Cultura(Api.Prop(v, "Language")) == lingua);
            if (voce == null) throw new InvalidOperationException("TIA non espone il commento nella lingua richiesta: " + lingua);
            Imposta(voce, "Text", testo);
        }

        /// <summary>
        /// Sets a public instance property found through reflection on the runtime type. If the
        /// property is missing or read-only it throws, and no other way of writing is tried. The
        /// inner exception of a TargetInvocationException is rethrown, so callers see the Openness
        /// error itself.
        /// </summary>
        private static void Imposta(object o, string nome, object valore)
        {
            PropertyInfo proprieta = o.GetType().GetProperty(nome, BindingFlags.Instance | BindingFlags.Public);
            if (proprieta == null || !proprieta.CanWrite)
                throw new InvalidOperationException("Openness non espone la scrittura nativa di " + nome + ". Nessun fallback a eliminazione/import.");
            try { proprieta.SetValue(o, valore); }
            catch (TargetInvocationException ex) { throw ex.InnerException ?? ex; }
        }

        /// <summary>
        /// Canonical inventory hash. Tables are ordered by path and their constants by name, both
        /// ordinally, and each constant contributes its name, type and value. The tag snapshot from
        /// ContrattoTagPlc.Fotografia follows, and the whole XML is serialized without formatting
        /// before hashing.
        /// </summary>
        private static string Stato(List<Tabella> tabelle, List<Riga> righe)
        {
            return ContrattoTagPlc.Hash(new XElement("inventario_tag",
                tabelle.OrderBy(t => t.Percorso, StringComparer.Ordinal).Select(t => new XElement("tabella",
                    new XAttribute("percorso", t.Percorso),
                    Api.Elenco(Api.Prop(t.Oggetto, "SystemConstants")).Concat(Api.Elenco(Api.Prop(t.Oggetto, "UserConstants")))
                        .OrderBy(v => Api.Testo(v, "Name"), StringComparer.Ordinal)
                        .Select(v => new XElement("costante",
                            new XAttribute("nome", Api.Testo(v, "Name")),
                            new XAttribute("tipo", Api.Testo(v, "DataTypeName")),
                            Api.Testo(v, "Value"))))),
                ContrattoTagPlc.Fotografia(righe.Select(r => r.Dato))).ToString(SaveOptions.DisableFormatting));
        }

        /// <summary>
        /// The current state hash must equal the one stored in the plan. Then every planned row
        /// must map, by table and name, to a current tag with the same native identifier.
        /// </summary>
        private static void VerificaPrima(Piano p, List<Tabella> tabelle, List<Riga> righe)
        {
            if (Stato(tabelle, righe) != p.StatoPrima)
                throw new InvalidOperationException("Inventario tag o costanti cambiato dopo il piano: acquisisci una nuova revisione prima di scrivere.");
            foreach (Riga r in p.Righe)
            {
                if (!string.Equals(righe.Single(t => t.Dato.Tabella == r.Dato.Tabella && t.Dato.Nome == r.Dato.Nome).Identita, r.Identita, StringComparison.Ordinal))
                    throw new InvalidOperationException("Identita' del tag cambiata dopo il piano: non sostituisco oggetti o consumatori.");
            }
        }

        /// <summary>
        /// Three checks after the write. First, the reread tags must match the expected
        /// fingerprint. Second, every original tag, under its new name if renamed, must keep its
        /// native identifier. Third, the table paths and constants must be unchanged.
        /// </summary>
        private static void VerificaDopo(Piano p, List<Tabella> tabelle, List<Riga> righe)
        {
            // Copies are taken so that clearing attributes below does not alter the rows still
            // used for the identity checks.
            List<ContrattoTagPlc.Tag> osservati = righe.Select(r => r.Dato.Copia()).ToList();
            // The attributes read back on each created tag are cleared before fingerprinting, and
            // those of existing tags are kept. Single throws if a planned creation is missing or
            // duplicated.
            foreach (ContrattoTagPlc.Modifica creazione in p.Modifiche.Where(m => m.Azione == "crea"))
                osservati.Single(t => t.Tabella == creazione.Tabella && t.Nome == creazione.Nome).Attributi.Clear();
            if (ContrattoTagPlc.Impronta(osservati) != p.StatoDopo)
                throw new InvalidOperationException("Il riscontro tag differisce dal piano: nomi, tipi, indirizzi, commenti o attributi non corrispondono.");
            foreach (Riga originale in p.Righe)
            {
                ContrattoTagPlc.Modifica rinomina = p.Modifiche.SingleOrDefault(m => m.Azione == "rinomina" && m.Tabella == originale.Dato.Tabella && m.Nome == originale.Dato.Nome);
                string nome = rinomina == null ? originale.Dato.Nome : rinomina.NuovoNome;
                if (!string.Equals(righe.Single(t => t.Dato.Tabella == originale.Dato.Tabella && t.Dato.Nome == nome).Identita, originale.Identita, StringComparison.Ordinal))
                    throw new InvalidOperationException("Identita' del tag esistente non conservata: rifiuto eliminazione/ricreazione.");
            }
            // Hashing the current tables and constants together with the original tag snapshot
            // reproduces StatoPrima only if the table paths and constants did not change, whatever
            // happened to the tags.
            List<Riga> originali = new List<Riga>();
            foreach (Riga riga in p.Righe) originali.Add(riga);
            if (Stato(tabelle, originali) != p.StatoPrima)
                throw new InvalidOperationException("Tabelle o costanti mutate fuori dal piano tag.");
        }

        /// <summary>
        /// Exports every table into a folder as numbered XML files in ordinal path order. For
        /// example, "A", "B/C" and "a" give 0000.xml, 0001.xml and 0002.xml. An existing file
        /// throws, and so does a missing or empty export. Each result carries the table path, the
        /// file, its hash and its size.
        /// </summary>
        private static object[] EsportaTabelle(Api api, List<Tabella> tabelle, string cartella)
        {
            Directory.CreateDirectory(cartella);
            return tabelle.OrderBy(t => t.Percorso, StringComparer.Ordinal).Select((t, i) =>
            {
                string file = Path.Combine(cartella, i.ToString("D4", CultureInfo.InvariantCulture) + ".xml");
                if (File.Exists(file)) throw new InvalidOperationException("Export tag gia' presente: nessuna sovrascrittura delle prove.");
                // ExportOptions is resolved from the loaded Openness assembly and parsed by name,
                // to pass WithDefaults.
                Api.Chiama(t.Oggetto, "Export", new object[] { new FileInfo(file), Enum.Parse(api.Tipo("Siemens.Engineering.ExportOptions"), "WithDefaults") });
                if (!File.Exists(file) || new FileInfo(file).Length == 0L)
                    throw new InvalidOperationException("Export tabella PLC non riuscito: " + t.Percorso);
                return (object)new { tabella = t.Percorso, file = file, sha256 = HashFile(file), byte_ = new FileInfo(file).Length };
            }).ToArray();
        }

        /// <summary>
        /// A tag table together with its slash-separated group path as built by TabelleGruppo.
        /// </summary>
        private sealed class Tabella
        {
            public string Percorso;
            public object Oggetto;
        }

        /// <summary>
        /// One tag: its comparable data, the live Openness object used for writes, and its native
        /// identifier.
        /// </summary>
        private sealed class Riga
        {
            public ContrattoTagPlc.Tag Dato;
            public object Oggetto;
            public string Identita;
        }

        /// <summary>
        /// A plan issued in this process. File and Hash identify the plan file. Pid, Progetto and
        /// Cpu bind it to one connection, and StatoPrima and StatoDopo are the hashes before and
        /// after. Righe keeps the planned rows with their identities, and Consumato is set once an
        /// attempt has started.
        /// </summary>
        private sealed class Piano
        {
            public string File;
            public string Hash;
            public string Progetto;
            public string Cpu;
            public string StatoPrima;
            public string StatoDopo;
            public int Pid;
            public List<ContrattoTagPlc.Modifica> Modifiche;
            public List<Riga> Righe;
            public IReadOnlyList<ContrattoTagPlc.Tag> Attesi;
            public bool Consumato;
        }
    }
}
