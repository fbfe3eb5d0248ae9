/*
 * Drives the TIA Portal engineering API through Api's reflective calls to create offline projects,
 * page through the hardware catalog, read a project's hardware tree and add devices or modules,
 * with each mutating step bracketed by a RegistroOperazioniEngineering receipt. Crea records each
 * portal instance it starts in CreazioniDaVerificare until the project is linked into the caller's
 * collegati dictionary; Possedute lists those entries and may adopt them, and CheckpointEChiusura
 * refuses to run while any remain. Writes follow a fixed order: Stato returns a SHA-256
 * fingerprint of the node list built by Nodi, and Scrivi mutates only while the current tree still
 * hashes to that fingerprint, repeating its checks inside exclusive access and a transaction.
 * Scrivi returns the stored result when the same operation already has a completed receipt, and
 * both write paths save a proof file under prove.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Zalvoro.V2.Formati;
using Zalvoro.V2.Tia.Ponte;

namespace Zalvoro.V2.Tia.Ponte
{
    internal static class ProjectEngineering
    {
        /// <summary>
        /// Shared serializer for fingerprints, receipts and proof files; MaxJsonLength is raised to
        /// 64*1024*1024 = 67,108,864 characters so large node lists and stored results still
        /// serialize.
        /// </summary>
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 64*1024*1024 };
        /// <summary>
        /// Portal instances started by Crea whose project is not yet in collegati. An entry leaves
        /// when Crea links the project, when Crea closes an empty instance after an unsent failure,
        /// or when Possedute adopts it. While any remain, CheckpointEChiusura refuses to close.
        /// </summary>
        static readonly List<CreazionePosseduta> CreazioniDaVerificare = new List<CreazionePosseduta>();

        /// <summary>
        /// Tracking record for one created instance. Stato starts as non_inviata, becomes inviata
        /// just before Projects.Create, chiusura_non_confermata when closing after an unsent
        /// failure fails, and collegata when Possedute adopts it.
        /// </summary>
        sealed class CreazionePosseduta
        {
            public string Progetto;
            public string Nome;
            public string Destinazione;
            public string Stato;
            public object Portale;
            public object ProgettoTia;
            public int Pid;
        }

        /// <summary>
        /// Creates a new offline project in a portal instance started here without user interface,
        /// under the destination derived from radiceGestita, nome and operazione. The request
        /// fingerprint hashes project key, name, normalized operation, destination and TIA version,
        /// so a retry with identical inputs opens the same receipt. Returns the anonymous result
        /// that is also written as a proof file and stored in the receipt.
        /// </summary>
        public static object Crea(Api api, Dictionary<string, Programma.Collegamento> collegati, string progetto,
            string nome, string operazione, string radiceGestita, string prove)
        {
            string percorso = RegoleEngineeringTia.Destinazione(radiceGestita, nome, operazione);
            string improntaRichiesta = Hash(Json.Serialize(new { progetto, nome,
                operazione = RegoleEngineeringTia.Operazione(operazione), percorso,
                versioneTia = api.Versione }));
            // Creation receipts live under the managed root rather than under prove.
            string registroOperazioni = Path.Combine(radiceGestita, ".engineering-operazioni");
            Programma.Collegamento esistente;
            // An already linked key is accepted only as a replay of this same creation: the link
            // must be owned, its project file must lie under the destination, and the receipt must
            // hold a final result, which is returned after the copy is checked again.
            if (collegati.TryGetValue(progetto, out esistente))
            {
                if (esistente.Posseduto && Dentro(esistente.Percorso, percorso))
                {
                    RegistroOperazioniEngineering registroGia =
                        RegistroOperazioniEngineering.Apri(registroOperazioni, operazione, improntaRichiesta);
                    // Owned and inside the destination but with no final result means the earlier
                    // attempt's outcome is unknown, so it is refused rather than repeated.
                    if (registroGia.RisultatoGiaCompletato == null)
                        throw new InvalidOperationException(
                            "Creazione senza ricevuta finale: non ripetere.");
                    Scrittura.VerificaCopia(api, esistente, radiceGestita);
                    return Json.DeserializeObject(registroGia.RisultatoGiaCompletato);
                }
                throw new InvalidOperationException("Sessione TIA già collegata: salvala e scollegala prima di creare un nuovo progetto. Nessuna sessione esistente viene sostituita.");
            }
            RegistroOperazioniEngineering registro = RegistroOperazioniEngineering.Apri(registroOperazioni,
                operazione, improntaRichiesta);
            // A completed receipt with no matching link means the project was created but is not
            // linked now; it is reported with the receipt path instead of being reopened.
            if (registro.RisultatoGiaCompletato != null)
                throw new InvalidOperationException(
                    "Progetto già creato in precedenza. Non viene riaperto automaticamente: rileggi PID/percorso " +
                    "e collega esplicitamente il progetto. Ricevuta: " + registro.Percorso);
            // An existing file, or a directory with any entry, counts as occupied; an empty
            // directory is reused. The receipt is marked not sent because no mutating call has
            // happened yet.
            if (File.Exists(percorso) || (Directory.Exists(percorso) &&
                Directory.EnumerateFileSystemEntries(percorso).Any()))
            {
                registro.SegnaNonInviata();
                throw new InvalidOperationException(
                    "Destinazione occupata: non viene riutilizzata né sovrascritta. " +
                    "Nessun metodo TIA mutante è stato inviato: " + percorso);
            }

            // Declared outside the try so the catch can decide whether the instance may be closed.
            object portale = null; object progettoTia = null; CreazionePosseduta creazioneInCanale = null;
            try
            {
                portale = Activator.CreateInstance(
                    api.Tipo("Siemens.Engineering.TiaPortal"),
                    Enum.Parse(api.Tipo("Siemens.Engineering.TiaPortalMode"), "WithoutUserInterface"));
                // The instance is tracked before its PID is read, so if reading the PID or any
                // later step throws, Possedute and CheckpointEChiusura still see it.
                creazioneInCanale = new CreazionePosseduta { Progetto = progetto, Nome = nome, Destinazione = percorso, Portale = portale, Stato = "non_inviata" };
                CreazioniDaVerificare.Add(creazioneInCanale);
                creazioneInCanale.Pid = Convert.ToInt32(Api.Prop(Api.Chiama(portale, "GetCurrentProcess"), "Id"));
                using (Finestre finestre = new Finestre(api, portale))
                {
                    // The directory is created and checked by SenzaLink before anything is sent to
                    // TIA.
                    Directory.CreateDirectory(percorso); RegoleEngineeringTia.SenzaLink(percorso);
                    object progetti = Api.Prop(portale, "Projects");
                    if (progetti == null) throw new InvalidOperationException("La composizione Projects non è esposta.");
                    // The receipt is marked sent before Create, so a throw inside Create is
                    // reported as an outcome to verify rather than as unsent.
                    registro.SegnaInviata(); creazioneInCanale.Stato = "inviata";
                    progettoTia = Api.Chiama(progetti, "Create", new DirectoryInfo(percorso), nome);
                    creazioneInCanale.ProgettoTia = progettoTia;
                    if (progettoTia == null) throw new InvalidOperationException("TIA non ha restituito il progetto creato.");
                    // The link is registered and the tracking entry dropped before the identity
                    // checks below, so a failing check leaves the project linked and owned in
                    // collegati.
                    Programma.Collegamento nuovo = new Programma.Collegamento { Portale = portale, Progetto = progettoTia, Posseduto = true,
                        Pid = Convert.ToInt32(Api.Prop(Api.Chiama(portale, "GetCurrentProcess"), "Id")),
                        Percorso = Api.Testo(progettoTia, "Path"), Nome = Api.Testo(progettoTia, "Name") };
                    collegati.Add(progetto, nuovo); CreazioniDaVerificare.Remove(creazioneInCanale);
                    // Identity check: positive PID, name exactly as requested, and project file
                    // strictly inside the destination directory as tested by Dentro.
                    if (nuovo.Pid <= 0 || nuovo.Nome != nome || !Dentro(nuovo.Percorso, percorso))
                        throw new InvalidOperationException("Identità del nuovo progetto diversa dal destinatario autorizzato.");
                    Scrittura.VerificaCopia(api, nuovo, radiceGestita);
                    // Save must leave IsModified as a bool false and the project file present; a
                    // non-bool value also fails the creation.
                    Api.Chiama(progettoTia, "Save"); object modificato = Api.Prop(progettoTia, "IsModified");
                    if (!(modificato is bool) || (bool)modificato || !File.Exists(nuovo.Percorso))
                        throw new InvalidOperationException("Salvataggio del progetto creato non verificato.");
                    // The project's parent directory is checked again after TIA has written into
                    // it.
                    RegoleEngineeringTia.SenzaLink(Path.GetDirectoryName(nuovo.Percorso));
                    object stato = Stato(api, nuovo);
                    var risultato = new { pid = nuovo.Pid, nome = nuovo.Nome, percorso = nuovo.Percorso,
                        posseduta = true, offline = true, operazione = RegoleEngineeringTia.Operazione(operazione),
                        ricevuta = registro.Percorso,
                        prova = Path.Combine(prove, "progetto-" + RegoleEngineeringTia.Operazione(operazione) + ".json"),
                        salvato = true, stato, in_scrittura = false, piano_in_attesa = false, scaricato = false,
                        viste_tia_aperte = finestre.Viste.ToArray(),
                        validazione = "Progetto TIA offline creato e salvato; nessun hardware fisico contattato." };
                    // The proof is written with CreateNew before the receipt is completed; if that
                    // file already exists the call throws and the receipt keeps no final result.
                    SalvaProva(prove, "progetto-" + RegoleEngineeringTia.Operazione(operazione) + ".json", risultato);
                    registro.Completa(Json.Serialize(risultato)); return risultato;
                }
            }
            catch (Exception ex)
            {
                // Before the send mark, the owned instance is closed only if it holds no project;
                // a failure while checking or closing is appended as a note and leaves the
                // tracking entry with Stato chiusura_non_confermata. After the send mark the
                // instance is left open.
                string nota = "";
                if (!registro.Inviata)
                {
                    registro.SegnaNonInviata();
                    if (portale != null)
                        try {
                            // A null Projects is treated like a non-empty one: the instance stays
                            // open and the reason goes into the note.
                            if (Api.Elenco(Api.Prop(portale, "Projects") ?? throw new InvalidOperationException(
                                "Impossibile verificare che l'istanza posseduta sia vuota.")).Any())
                                throw new InvalidOperationException("L'istanza posseduta non è vuota: non viene chiusa automaticamente.");
                            IDisposable h = portale as IDisposable;
                            if (h == null) throw new InvalidOperationException("Istanza posseduta non chiudibile.");
                            h.Dispose(); CreazioniDaVerificare.Remove(creazioneInCanale);
                        }
                        catch (Exception chiusuraEx) { if (creazioneInCanale != null) creazioneInCanale.Stato = "chiusura_non_confermata";
                            nota = " Chiusura dell'istanza posseduta NON confermata: " + chiusuraEx.GetBaseException().Message; }
                }
                // The message tells sent and unsent failures apart so the caller knows whether a
                // retry is allowed; the original exception is kept as the inner exception.
                throw new InvalidOperationException((registro.Inviata ?
                    "Creazione TIA dall'esito da verificare: non ripetere né cambiare GUID. " :
                    "Creazione TIA non inviata: nessun metodo Siemens mutante eseguito; la prenotazione non blocca le altre operazioni. ") +
                    "Nessuna sessione utente è stata usata. Destinazione: " + percorso + "; ricevuta: " +
                    registro.Percorso + ". " + ex.GetBaseException().Message + nota, ex);
            }
        }

        /// <summary>
        /// Lists owned links plus tracked creations, probing each tracked entry again: a missing
        /// PID is re-read and a missing project is taken as the first one in the instance.
        /// Iterating over ToArray lets entries be removed inside the loop. complete is false when
        /// any probe threw; the failing entry is still listed with what is known.
        /// </summary>
        public static object Possedute(Dictionary<string, Programma.Collegamento> collegati)
        {
            List<object> righe = new List<object>(); List<string> errori = new List<string>();
            foreach (KeyValuePair<string, Programma.Collegamento> voce in collegati.Where(x => x.Value.Posseduto))
            {
                Programma.Collegamento c = voce.Value;
                righe.Add(new { progetto = voce.Key, pid = c.Pid, nome = c.Nome, percorso = c.Percorso, destinazione = "", collegata = c.Progetto != null, stato = "collegata" });
            }
            foreach (CreazionePosseduta c in CreazioniDaVerificare.ToArray())
            {
                string percorso = ""; string nome = c.Nome;
                try
                {
                    // Only values not yet known are read, so an entry whose earlier probe partly
                    // succeeded keeps those results.
                    if (c.Pid <= 0) c.Pid = Convert.ToInt32(Api.Prop(Api.Chiama(c.Portale, "GetCurrentProcess"), "Id"));
                    if (c.ProgettoTia == null)
                        c.ProgettoTia = Api.Elenco(Api.Prop(c.Portale, "Projects")).FirstOrDefault();
                    if (c.ProgettoTia != null)
                    {
                        percorso = Api.Testo(c.ProgettoTia, "Path"); nome = Api.Testo(c.ProgettoTia, "Name");
                        // Adoption needs a positive PID, a project path under the recorded
                        // destination and a key not already linked; otherwise the entry stays
                        // tracked and is listed with its current Stato.
                        if (c.Pid > 0 && Dentro(percorso, c.Destinazione) && !collegati.ContainsKey(c.Progetto))
                        {
                            collegati.Add(c.Progetto, new Programma.Collegamento { Pid = c.Pid, Nome = nome, Percorso = percorso, Portale = c.Portale, Progetto = c.ProgettoTia, Posseduto = true }); CreazioniDaVerificare.Remove(c); c.Stato = "collegata";
                        }
                    }
                }
                catch (Exception ex) { errori.Add("Proprietà " + c.Progetto + ": " + ex.GetBaseException().Message); }
                righe.Add(new { progetto = c.Progetto, pid = c.Pid, nome, percorso, destinazione = c.Destinazione, collegata = c.ProgettoTia != null, stato = c.Stato });
            }
            return new { complete = errori.Count == 0, voci = righe.ToArray(), errori = errori.ToArray() };
        }

        /// <summary>
        /// Saves and closes every link, and refuses outright while any creation is still tracked,
        /// embedding the Possedute listing in the error; that call may itself adopt entries. Each
        /// owned link must pass VerificaSessione, is saved only when IsModified is true, and must
        /// then read back IsModified false. Processing stops at the first failure, so earlier links
        /// are already closed and removed while later ones remain.
        /// </summary>
        public static void CheckpointEChiusura(Api api, Dictionary<string, Programma.Collegamento> collegati)
        {
            if (CreazioniDaVerificare.Count > 0)
                throw new InvalidOperationException("Ci sono creazioni possedute dall'esito o dalla chiusura da verificare: non chiudere automaticamente il ponte. " +
                    Json.Serialize(Possedute(collegati)));
            // Snapshot with ToArray because entries are removed during the loop.
            foreach (KeyValuePair<string, Programma.Collegamento> voce in collegati.ToArray())
            {
                Programma.Collegamento c = voce.Value;
                if (c.Posseduto)
                {
                    VerificaSessione(c);
                    object modificato = Api.Prop(c.Progetto, "IsModified");
                    if (!(modificato is bool))
                        throw new InvalidOperationException("Stato delle modifiche non leggibile per PID " + c.Pid + ": chiusura rifiutata.");
                    // A non-bool IsModified is rejected before and after the save, so an
                    // unreadable state never counts as saved.
                    if ((bool)modificato) Api.Chiama(c.Progetto, "Save");
                    modificato = Api.Prop(c.Progetto, "IsModified");
                    if (!(modificato is bool) || (bool)modificato)
                        throw new InvalidOperationException("Checkpoint non verificato per PID " + c.Pid + ": chiusura rifiutata.");
                }
                // Every link, owned or not, has its portal disposed and is removed from collegati.
                IDisposable portale = c.Portale as IDisposable;
                if (portale == null) throw new InvalidOperationException("Portale PID " + c.Pid + " non chiudibile.");
                portale.Dispose(); collegati.Remove(voce.Key);
            }
        }

        /// <summary>
        /// Pages through the installed hardware catalog. Limits: inizio at least 0, quanti from 1
        /// to 100, filtro up to 256 characters and compatibileCon up to 500; an empty
        /// compatibileCon uses the one-argument Find.
        /// </summary>
        public static object Catalogo(Api api, Programma.Collegamento c, string filtro, string compatibileCon,
            int inizio, int quanti)
        {
            VerificaSessione(c);
            if (inizio < 0 || quanti < 1 || quanti > 100 || filtro.Length > 256 || compatibileCon.Length > 500)
                throw new InvalidOperationException("Filtro o pagina catalogo non valido.");
            object catalogo = Api.Prop(c.Portale, "HardwareCatalog") ??
                throw new InvalidOperationException("Il TIA installato non espone HardwareCatalog.");
            object[] voci = Api.Elenco(compatibileCon.Length == 0 ? Api.Chiama(catalogo, "Find", filtro) :
                Api.Chiama(catalogo, "Find", filtro, compatibileCon)).ToArray();
            // inizio equal to the total is allowed and yields an empty page.
            if (inizio > voci.Length)
                throw new InvalidOperationException("Pagina oltre il catalogo corrente.");
            // Example: 250 matches, inizio 200 and quanti 100 give 50 entries and prossimoInizio
            // null because 300 >= 250; inizio 0 gives prossimoInizio 100.
            return new {
                versioneTia = api.Versione, totale = voci.Length,
                prossimoInizio = inizio + quanti >= voci.Length ? (int?)null : inizio + quanti,
                voci = voci.Skip(inizio).Take(quanti).Select(x => new {
                    typeIdentifier = Api.Testo(x, "TypeIdentifier"),
                    articleNumber = Api.Testo(x, "ArticleNumber"),
                    version = Api.Testo(x, "Version"),
                    tipo = Api.Testo(x, "TypeName"),
                    descrizione = Api.Testo(x, "Description"),
                    percorso = Api.Testo(x, "CatalogPath")
                }).ToArray(),
                filtro, filtroCompatibilita = compatibileCon, offline = true,
                validazione = "Catalogo locale installato. Una voce trovata non prova una posizione " +
                    "inseribile: CanPlugNew la verifica al momento della scrittura."
            };
        }

        /// <summary>
        /// Reads the current hardware tree and returns it with its fingerprint, the SHA-256 of the
        /// serialized Dati projection. That fingerprint is what AggiungiDispositivo and
        /// InserisciModulo expect as improntaHardware, and node ids are what InserisciModulo
        /// expects as padre.
        /// </summary>
        public static object Stato(Api api, Programma.Collegamento c)
        {
            VerificaSessione(c);
            object[] dati = Dati(Nodi(c.Progetto));
            return new { pid = c.Pid, percorso = c.Percorso, posseduta = c.Posseduto, modalita = "offline",
                impronta = Hash(Json.Serialize(dati)), nodi = dati, sola_lettura = true,
                validazione = "Struttura letta dal progetto TIA; non certifica collegamento, I/O o cablaggio " +
                    "di un PLC reale." };
        }

        /// <summary>
        /// Adds a device station; the empty parent and position -1 are not validated or used for
        /// devices.
        /// </summary>
        public static object AggiungiDispositivo(Api api, Programma.Collegamento c, string progetto,
            string typeIdentifier, string nome, string nomeElemento, string improntaHardware, string operazione,
            string radiceCopie, string prove)
        {
            return Scrivi(api, c, progetto, "dispositivo", "", typeIdentifier, nome, nomeElemento, -1,
                improntaHardware, operazione, radiceCopie, prove);
        }

        /// <summary>
        /// Plugs a module into an existing container; padre must be a node Id from Stato and
        /// posizione the slot number. No device item name applies, so it is passed empty.
        /// </summary>
        public static object InserisciModulo(Api api, Programma.Collegamento c, string progetto,
            string padre, string typeIdentifier, string nome, int posizione, string improntaHardware,
            string operazione, string radiceCopie, string prove)
        {
            return Scrivi(api, c, progetto, "modulo", padre, typeIdentifier, nome, "", posizione,
                improntaHardware, operazione, radiceCopie, prove);
        }

        /// <summary>
        /// One element of the hardware tree. Id is a path built by Gruppo and Visita, Padre the Id
        /// of the group or element that contains it, Posizione null when PositionNumber reads null,
        /// and Oggetto the live TIA object, which Dati leaves out of the fingerprint.
        /// </summary>
        sealed class Nodo
        {
            public string Id, Padre, Nome, Tipo, TypeIdentifier; public int? Posizione;
            public object[] Indirizzi; public object Oggetto;
        }

        /// <summary>
        /// Shared write path for both additions. Order: validate inputs, check the copy, replay a
        /// completed receipt, check the type in the catalog, compare the fingerprint, preflight,
        /// archive the project, open the receipt, then repeat the copy, fingerprint and preflight
        /// checks under ExclusiveAccess and a Transaction before the single create call. The
        /// receipt hash covers every input of the write, with the fingerprint lowercased.
        /// </summary>
        static object Scrivi(Api api, Programma.Collegamento c, string progetto, string tipo, string padre,
            string typeIdentifier, string nome, string nomeElemento, int posizione, string impronta,
            string operazione, string radiceCopie, string prove)
        {
            RegoleEngineeringTia.Nome(nome);
            if (tipo == "dispositivo") RegoleEngineeringTia.Nome(nomeElemento);
            RegoleEngineeringTia.Operazione(operazione); RegoleEngineeringTia.Impronta(impronta);
            // TypeIdentifier must be non-blank, at most 500 characters and free of control
            // characters.
            if (string.IsNullOrWhiteSpace(typeIdentifier) || typeIdentifier.Length > 500 ||
                typeIdentifier.Any(char.IsControl))
                throw new InvalidOperationException("TypeIdentifier non valido.");
            // Module slots are accepted from 0 to 65535 and need a parent id; devices skip this
            // check.
            if (tipo == "modulo" && (posizione < 0 || posizione > 65535 || string.IsNullOrWhiteSpace(padre)))
                throw new InvalidOperationException("Contenitore/posizione modulo non valido.");
            Scrittura.VerificaCopia(api, c, radiceCopie);
            string sorgente = Json.Serialize(new { progetto, percorso = c.Percorso, tipo, padre,
                typeIdentifier, nome, nomeElemento, posizione, impronta = impronta.ToLowerInvariant() });
            string cartellaOperazioni = Path.Combine(prove, "operazioni");
            // The receipt is reopened for a replay only when its .jsonl file already exists, so a
            // first attempt does not open it before the checks below.
            if (File.Exists(Path.Combine(cartellaOperazioni,
                RegoleEngineeringTia.Operazione(operazione) + ".jsonl")))
            {
                RegistroOperazioniEngineering giaPresente = RegistroOperazioniEngineering.Apri(
                    cartellaOperazioni, operazione, Hash(sorgente));
                if (giaPresente.RisultatoGiaCompletato != null)
                    return Json.DeserializeObject(giaPresente.RisultatoGiaCompletato);
            }
            VerificaTipoCatalogo(c, typeIdentifier);
            // prima is read outside exclusive access; it stays the baseline for VerificaAggiunta
            // because the later re-read must hash to the same fingerprint.
            List<Nodo> prima = Nodi(c.Progetto);
            VerificaImpronta(prima, impronta);
            object contenitore = Preflight(c, prima, tipo, padre, typeIdentifier, nome, posizione);
            // The archive is named hw- plus the first eight characters of the normalized operation
            // and is taken before any mutation.
            string archivio = Scrittura.Archivia(api, c.Progetto, prove, "hw-" + RegoleEngineeringTia.
                Operazione(operazione).Substring(0, 8));
            RegistroOperazioniEngineering registro = RegistroOperazioniEngineering.Apri(cartellaOperazioni,
                operazione, Hash(sorgente));
            using (Finestre finestre = new Finestre(api, c.Portale))
            {
                object accesso = null; object transazione = null; bool confermata = false;
                try
                {
                    // The checks are repeated once exclusive access is held, because the project
                    // could change between the first reading and the lock.
                    accesso = Api.Chiama(c.Portale, "ExclusiveAccess", "Zalvoro: aggiunta hardware offline " + nome);
                    Scrittura.VerificaCopia(api, c, radiceCopie);
                    List<Nodo> corrente = Nodi(c.Progetto); VerificaImpronta(corrente, impronta);
                    contenitore = Preflight(c, corrente, tipo, padre, typeIdentifier, nome, posizione);
                    transazione = Api.Chiama(accesso, "Transaction", c.Progetto, "Zalvoro: aggiunta " + tipo + " " + nome);
                    // Sent is marked only once the transaction is open, just before the single
                    // mutating call.
                    registro.SegnaInviata();
                    // Devices use CreateWithItem(typeIdentifier, nomeElemento, nome) on the
                    // Devices composition; modules use PlugNew(typeIdentifier, nome, posizione) on
                    // the container object.
                    object creato = tipo == "dispositivo" ? Api.Chiama(contenitore, "CreateWithItem", typeIdentifier,
                        nomeElemento, nome) : Api.Chiama(contenitore, "PlugNew", typeIdentifier, nome, posizione);
                    if (creato == null) throw new InvalidOperationException("TIA non ha restituito l'oggetto creato.");
                    VerificaAggiunta(prima, Nodi(c.Progetto), tipo, padre, typeIdentifier, nome, posizione, creato);
                    // CommitOnDispose is called only after VerificaAggiunta passes; otherwise
                    // disposing the transaction in finally undoes the change.
                    Api.Chiama(transazione, "CommitOnDispose"); confermata = true;
                }
                catch (Exception ex)
                {
                    // Failures before the send mark are recorded as unsent; either way the archive
                    // and receipt paths go into the message.
                    if (!registro.Inviata) registro.SegnaNonInviata();
                    throw new InvalidOperationException((registro.Inviata ?
                        "Aggiunta hardware non completata: non ripetere prima del riscontro. " :
                        "Aggiunta hardware non inviata: nessun metodo Siemens mutante eseguito. ") +
                        "Archivio: " + archivio + "; ricevuta: " + registro.Percorso + ". " +
                        ex.GetBaseException().Message, ex);
                }
                finally
                {
                    // Disposing the transaction applies the commit or the rollback; if that
                    // throws, the outcome is unknown and reported as such. Exclusive access is
                    // released in the inner finally whether or not this throws.
                    try { (transazione as IDisposable)?.Dispose(); }
                    catch (Exception ex) {
                        throw new InvalidOperationException((confermata ? "Conferma" : "Annullamento") +
                        " hardware dall'esito incerto: non ripetere. Archivio: " + archivio + "; ricevuta: " +
                        registro.Percorso + ". " + ex.GetBaseException().Message, ex);
                    } finally { (accesso as IDisposable)?.Dispose(); }
                }
                // The tree is read again after the transaction ends to find the new element for
                // the result.
                c.Esploratore = null; List<Nodo> dopo = Nodi(c.Progetto);
                // A device is matched by name and Device type, a module by name, parent and slot;
                // SingleOrDefault throws if more than one node matches.
                Nodo riscontro = dopo.SingleOrDefault(n => n.Nome == nome && (tipo == "dispositivo" ?
                    n.Tipo == "Device" : (n.Padre == padre && n.Posizione == posizione)));
                if (riscontro == null) throw new InvalidOperationException("Hardware confermato ma riscontro finale non trovato: non ripetere. Archivio: " + archivio);
                // salvato is false: the addition is not saved here.
                object risultato = new { operazione = RegoleEngineeringTia.Operazione(operazione), tipo, nome,
                    tipo_tia = typeIdentifier, id = riscontro.Id, padre, posizione = tipo == "modulo" ? (int?)posizione : null,
                    archivio, ricevuta = registro.Percorso,
                    prova = Path.Combine(prove, "hardware-" + RegoleEngineeringTia.Operazione(operazione) + ".json"),
                    prima_impronta = impronta.ToLowerInvariant(), dopo_impronta = Hash(Json.Serialize(Dati(dopo))),
                    dopo = Dati(dopo), percorso = c.Percorso, pid = c.Pid, salvato = false,
                    compilato = false, scaricato = false, in_scrittura = false,
                    viste_tia_aperte = finestre.Viste.ToArray(),
                    validazione = "Hardware aggiunto e riletto nella copia offline. Compilazione PLC/HMI e " +
                        "salvataggio sono passi separati; nessun download o accesso a CPU reali." };
                // As in Crea, the proof file is written with CreateNew before the receipt is
                // completed.
                SalvaProva(prove, "hardware-" + RegoleEngineeringTia.Operazione(operazione) + ".json", risultato);
                registro.Completa(Json.Serialize(risultato)); return risultato;
            }
        }

        /// <summary>
        /// Returns the object to call the create method on, or throws. For a device, no existing
        /// Device may share the name ignoring case, and the project's Devices composition is
        /// returned.
        /// </summary>
        static object Preflight(Programma.Collegamento c, List<Nodo> nodi, string tipo, string padre,
            string typeIdentifier, string nome, int posizione)
        {
            if (tipo == "dispositivo")
            {
                if (nodi.Any(n => n.Tipo == "Device" && string.Equals(n.Nome, nome, StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidOperationException("Dispositivo già presente: aggiunta rifiutata, nessuna sostituzione implicita.");
                return Api.Prop(c.Progetto, "Devices") ?? throw new InvalidOperationException("Composizione Devices non esposta.");
            }
            // For a module, padre must match one Device or DeviceItem node exactly by Id.
            Nodo contenitore = nodi.SingleOrDefault(n => n.Id == padre && (n.Tipo == "Device" || n.Tipo == "DeviceItem")) ??
                throw new InvalidOperationException("Contenitore non presente nella struttura corrente: rileggi tia_stato_engineering.");
            // No child of the container may use the same slot or the same name ignoring case;
            // nothing is moved or replaced to make room.
            if (nodi.Any(n => n.Padre == padre && (n.Posizione == posizione ||
                string.Equals(n.Nome, nome, StringComparison.OrdinalIgnoreCase))))
                throw new InvalidOperationException("Posizione o nome già occupato: nessun modulo viene eliminato o spostato.");
            // TIA's CanPlugNew must return the bool true; any other value, including a non-bool,
            // rejects the slot.
            object ammesso = Api.Chiama(contenitore.Oggetto, "CanPlugNew", typeIdentifier, nome, posizione);
            if (!(ammesso is bool) || !(bool)ammesso)
                throw new InvalidOperationException("TIA CanPlugNew rifiuta tipo/nome/posizione nel contenitore. " +
                    "Scegli uno slot libero e una voce compatibile dal catalogo.");
            return contenitore.Oggetto;
        }

        /// <summary>
        /// Runs inside the transaction before commit, so any throw here undoes the addition. The
        /// returned object's Name must equal nome.
        /// </summary>
        static void VerificaAggiunta(List<Nodo> prima, List<Nodo> dopo, string tipo, string padre,
            string typeIdentifier, string nome, int posizione, object creato)
        {
            if (Api.Testo(creato, "Name") != nome)
                throw new InvalidOperationException("Nome restituito da TIA diverso da quello autorizzato: transazione annullata.");
            foreach (Nodo precedente in prima)
            {
                // Every node present before must still exist by Id with the same name, type
                // identifier, position and addresses, with addresses compared as serialized JSON.
                Nodo attuale = dopo.SingleOrDefault(n => n.Id == precedente.Id);
                if (attuale == null || attuale.Nome != precedente.Nome ||
                    attuale.TypeIdentifier != precedente.TypeIdentifier ||
                    attuale.Posizione != precedente.Posizione ||
                    Json.Serialize(attuale.Indirizzi) != Json.Serialize(precedente.Indirizzi))
                    throw new InvalidOperationException("L'aggiunta ha cambiato un elemento preesistente: transazione annullata.");
            }
            if (tipo == "modulo")
            {
                Nodo atteso = dopo.SingleOrDefault(n => n.Padre == padre && n.Nome == nome && n.Posizione == posizione);
                if (atteso == null || atteso.TypeIdentifier != typeIdentifier)
                    throw new InvalidOperationException("Modulo creato senza corrispondenza di tipo/posizione: transazione annullata.");
            }
            else
            {
                Nodo nuovo = dopo.SingleOrDefault(n => n.Tipo == "Device" && n.Nome == nome);
                // For a device the type identifier may sit on the Device node or on any node
                // beneath it. The '/' appended to the prefix stops device:PLC_1 from matching
                // device:PLC_10, and Identita escapes names so '/' appears only as a separator.
                if (nuovo == null || !dopo.Any(n => (n.Id == nuovo.Id || n.Id.StartsWith(nuovo.Id + "/", StringComparison.Ordinal)) &&
                    n.TypeIdentifier == typeIdentifier))
                    throw new InvalidOperationException("Stazione creata senza il type_identifier autorizzato: transazione annullata.");
            }
        }

        /// <summary>
        /// Confirms that typeIdentifier exists exactly in the installed catalog before any write.
        /// </summary>
        static void VerificaTipoCatalogo(Programma.Collegamento c, string typeIdentifier)
        {
            object catalogo = Api.Prop(c.Portale, "HardwareCatalog");
            if (catalogo == null)
                throw new InvalidOperationException("Catalogo hardware non esposto dalla versione TIA installata.");
            // The search term is the text after the first ':' and before the next '/'; for example
            // Prefix:ABC-123/V1.0 searches ABC-123, and the results must then contain an entry
            // whose full identifier is unchanged.
            string riferimento = typeIdentifier.Contains(":") ?
                typeIdentifier.Substring(typeIdentifier.IndexOf(':') + 1) : typeIdentifier;
            if (riferimento.Contains("/")) riferimento = riferimento.Substring(0, riferimento.IndexOf('/'));
            if (!Api.Elenco(Api.Chiama(catalogo, "Find", riferimento)).Any(
                x => Api.Testo(x, "TypeIdentifier") == typeIdentifier))
                throw new InvalidOperationException("TypeIdentifier esatto assente dal catalogo installato. " +
                    "Non scegliere firmware o HSP inventati: rileggi tia_cerca_catalogo.");
        }

        /// <summary>
        /// The comparison ignores case because Hash emits lowercase hex while the caller may send
        /// upper case.
        /// </summary>
        static void VerificaImpronta(List<Nodo> nodi, string impronta)
        {
            if (!string.Equals(Hash(Json.Serialize(Dati(nodi))), impronta, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Struttura hardware cambiata: rileggi tia_stato_engineering " +
                    "e ripianifica sulla revisione corrente.");
        }

        /// <summary>
        /// Projection used for fingerprints and results. It drops Oggetto so the hash depends only
        /// on readable data, and it keeps list order, so the fingerprint depends on traversal
        /// order.
        /// </summary>
        static object[] Dati(List<Nodo> nodi)
        {
            return nodi.Select(n => new { id = n.Id, padre = n.Padre, nome = n.Nome, tipo = n.Tipo,
                typeIdentifier = n.TypeIdentifier, posizione = n.Posizione, indirizzi = n.Indirizzi }).ToArray();
        }

        /// <summary>
        /// Builds the full hardware inventory depth first: grouped devices under root id progetto,
        /// then the ungrouped-devices group under non-raggruppati, which is not searched for
        /// subgroups. An unreadable composition throws instead of returning a partial list, which
        /// would let the fingerprint and occupancy checks miss elements.
        /// </summary>
        static List<Nodo> Nodi(object progetto)
        {
            List<Nodo> nodi = new List<Nodo>();
            Gruppo(progetto, "progetto", "DeviceGroups", nodi);
            object senzaGruppo = Api.Prop(progetto, "UngroupedDevicesGroup");
            if (senzaGruppo != null) Gruppo(senzaGruppo, "non-raggruppati", null, nodi);
            return nodi;
        }

        /// <summary>
        /// Visits the devices of g, then recurses into its subgroups; the top level reads subgroups
        /// from DeviceGroups and nested groups read them from Groups. Ids grow one segment at a
        /// time, for example progetto/gruppo:Linea%201/device:PLC_1.
        /// </summary>
        static void Gruppo(object g, string percorso, string gruppi, List<Nodo> nodi)
        {
            foreach (object d in Api.Elenco(Api.Prop(g, "Devices") ??
                throw new InvalidOperationException("Inventario hardware incompleto: Devices non esposto su " + percorso)))
                Visita(d, percorso + "/device:" + Identita(d), percorso, "Device", nodi);
            if (gruppi == null) return;
            foreach (object grp in Api.Elenco(Api.Prop(g, gruppi) ??
                throw new InvalidOperationException("Inventario hardware incompleto: " + gruppi + " non esposto su " + percorso)))
                Gruppo(grp, percorso + "/gruppo:" + Identita(grp), "Groups", nodi);
        }

        /// <summary>
        /// Adds o, then its DeviceItems recursively; each item's Id extends o's Id with /item: and
        /// the escaped name, and its Padre is o's Id.
        /// </summary>
        static void Visita(object o, string id, string padre, string tipo, List<Nodo> nodi)
        {
            object pos = Api.Prop(o, "PositionNumber");
            nodi.Add(new Nodo { Id = id, Padre = padre, Nome = Api.Testo(o, "Name"), Tipo = tipo,
                TypeIdentifier = Api.Testo(o, "TypeIdentifier"),
                Posizione = pos == null ? (int?)null : Convert.ToInt32(pos), Indirizzi = Indirizzi(o, tipo),
                Oggetto = o });
            foreach (object c in Api.Elenco(Api.Prop(o, "DeviceItems") ??
                throw new InvalidOperationException("Inventario hardware incompleto: DeviceItems non esposto su " + id)))
                Visita(c, id + "/item:" + Identita(c), id, "DeviceItem", nodi);
        }

        /// <summary>
        /// Builds an Id segment from the element's name; a blank name throws because the element
        /// could not be told apart. Uri.EscapeDataString turns '/' into %2F and ':' into %3A, so a
        /// name cannot imitate a separator.
        /// </summary>
        static string Identita(object o)
        {
            string nome = Api.Testo(o, "Name");
            if (string.IsNullOrWhiteSpace(nome))
                throw new InvalidOperationException("Elemento hardware senza nome leggibile: inventario incompleto, nessuna scrittura autorizzata.");
            return Uri.EscapeDataString(nome);
        }

        /// <summary>
        /// Only DeviceItem nodes carry addresses; devices get an empty array. A null Addresses,
        /// StartAddress or Length throws, so no write proceeds on a partial reading.
        /// </summary>
        static object[] Indirizzi(object o, string tipo)
        {
            if (tipo != "DeviceItem") return new object[0];
            return Api.Elenco(Api.Prop(o, "Addresses") ?? throw new InvalidOperationException(
                "Indirizzi del modulo non leggibili: inventario incompleto, nessuna scrittura hardware."))
                .Select(x => new { tipo = Api.Testo(x, "IoType"),
                    inizio = Api.Prop(x, "StartAddress") ?? throw new InvalidOperationException(
                    "StartAddress non leggibile: nessuna scrittura hardware."),
                    lunghezza = Api.Prop(x, "Length") ?? throw new InvalidOperationException(
                    "Length non leggibile: nessuna scrittura hardware.") }).ToArray();
        }

        /// <summary>
        /// Rejects a link whose live project now has another path: the project's Path must equal
        /// the recorded Percorso as full paths, ignoring case. A null link also throws.
        /// </summary>
        static void VerificaSessione(Programma.Collegamento c)
        {
            if (c == null || !StessoFile(Api.Testo(c.Progetto, "Path"), c.Percorso))
                throw new InvalidOperationException("Sessione/progetto TIA cambiato: rileggi e ricollega il destinatario esatto.");
        }

        /// <summary>
        /// SHA-256 of the UTF-8 text as 64 lowercase hex characters.
        /// </summary>
        static string Hash(string testo)
        {
            using (SHA256 hash = SHA256.Create())
                return BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(testo))).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// True only when file lies strictly below radice; case is ignored and a blank file gives
        /// false. The appended separator stops sibling prefixes: with radice C:\a\b, C:\a\b\p
        /// passes, while C:\a\bc\p and C:\a\b itself fail.
        /// </summary>
        static bool Dentro(string file, string radice)
        {
            return !string.IsNullOrWhiteSpace(file) && Path.GetFullPath(file)
                .StartsWith(Path.GetFullPath(radice).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Blank values never match; otherwise full paths are compared ignoring case.
        /// </summary>
        static bool StessoFile(string a, string b)
        {
            return !string.IsNullOrWhiteSpace(a) && !string.IsNullOrWhiteSpace(b) &&
                string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Writes one proof file. The folder is checked with SenzaLink before it is created,
        /// FileMode.CreateNew throws if the file already exists so a proof is not overwritten, the
        /// text is UTF-8 without BOM, and Flush(true) pushes the data to disk before returning.
        /// </summary>
        static void SalvaProva(string cartella, string nome, object risultato)
        {
            RegoleEngineeringTia.SenzaLink(cartella);
            Directory.CreateDirectory(cartella);
            using (FileStream flusso = new FileStream(Path.Combine(cartella, nome), FileMode.CreateNew,
                FileAccess.Write, FileShare.None))
            using (StreamWriter scrittore = new StreamWriter(flusso, new UTF8Encoding(false)))
            {
                scrittore.Write(Json.Serialize(risultato));
                scrittore.Flush(); flusso.Flush(true);
            }
        }
    }
}
