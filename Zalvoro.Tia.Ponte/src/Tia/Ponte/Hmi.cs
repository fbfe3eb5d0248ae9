/*
 * Reads, exports, compiles and imports WinCC HMI objects of an open engineering project through
 * the reflective Api wrapper, returning anonymous objects meant for JSON serialization. Each
 * public entry point resolves an HMI target through Targets and Scegli, which walk every device
 * and device item of the connected project. Objects are addressed by slash-separated folder paths
 * that Normalizza, Cartella and Nome split, and that Composizione and Oggetti map onto engineering
 * collections. Importa is the only method that imports into the project: it needs a verified copy,
 * a receipt keyed by request hash, a project archive and an exclusive-access transaction, and it
 * checks fingerprints before and after the write.
 */
namespace Zalvoro.V2.Tia.Ponte;

using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Xml;

internal static class Hmi
{
    /// <summary>
    /// Shared serializer for the idempotency request text and for storing and replaying completed
    /// import results; 64&lt;&lt;20 allows 67,108,864 characters.
    /// </summary>
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 64<<20 };
    /// <summary>
    /// Builds the full row list for the chosen scope, then pages it in memory. Example: with 120
    /// rows, inizio=0 and quanti=50 return 50 rows and prossimo_inizio 50, while inizio=100 returns
    /// 20 rows and prossimo_inizio null. The dispositivi scope lists classic and Unified targets
    /// alike; every other scope needs a classic target.
    /// </summary>
    public static object Inventario(Api api, Programma.Collegamento c, string id, string ambito, string tabella, int inizio, int quanti)
    {
        SessioneCoerente(c);
        // The page is checked before any project walk, so bad arguments fail early; one page holds
        // at most 500 rows.
        if (inizio < 0 || quanti < 1 || quanti > 500) throw new InvalidOperationException("Pagina HMI non valida: inizio >= 0, quanti da 1 a 500.");
        List<object> righe;
        if (ambito == "dispositivi") {
            righe = Targets(api, c).Select(t => new { id = t.Id, nome = t.Nome, dispositivo = t.Dispositivo, tipo = t.Tipo, classico = t.Classico,
                vincolo = t.Classico ? "WinCC classico: schermate, template in lettura, liste testi e tabelle tag" : "WinCC Unified: API distinta, import/export non qualificati da questo adattatore" }).Cast<object>().ToList();
        } else {
            Target t = Scegli(api, c, id, true);
            if (ambito == "connessioni") {
                // Materialized once because it is enumerated twice: for the rows and for the name
                // set below.
                object[] esposte = Api.Elenco(Api.Prop(t.Software, "Connections")).ToArray();
                righe = esposte.Select(connessione => (object)new { nome = Api.Testo(connessione, "Name"), tipo = connessione.GetType().FullName,
                    driver = Attributo(connessione, "CommunicationDriver"), integrata = Attributo(connessione, "IsIntegrated"), certezza = "composizione_connections",
                    vincolo = "Attributi non esposti restano null; l'esistenza della configurazione non prova la comunicazione runtime." }).ToList();
                // Names referenced by tags but absent from Connections are appended as extra rows
                // with null type fields, since Connections may omit integrated connections;
                // ordinal comparison keeps names that differ only in case distinct.
                HashSet<string> nomiEsposti = new HashSet<string>(esposte.Select(x => Api.Testo(x, "Name")), StringComparer.Ordinal);
                righe.AddRange(NomiConnessioniTag(t.Software).Where(x => !nomiEsposti.Contains(x)).Select(nome => (object)new { nome, tipo = (string)null, driver = (string)null,
                    integrata = (string)null, certezza = "binding_tag", vincolo = "Nome letto da Connection dei tag. Connections puo omettere le integrate: il riferimento non prova tipo di connessione o comunicazione runtime; non ricrearlo implicitamente." }));
            } else if (ambito == "schermate" || ambito == "tabelle_tag" || ambito == "liste_testi" || ambito == "template") {
                // Maps the plural scope to the singular object kind used by Oggetti, Trova and
                // Composizione; tabelle_tag falls through to tabella_tag.
                string tipo = ambito == "schermate" ? "schermata" : ambito == "liste_testi" ? "lista_testi" : ambito == "template" ? "template" : "tabella_tag";
                righe = Oggetti(t.Software, tipo).Select(v => (object)new { percorso = v.Percorso, nome = Api.Testo(v.Oggetto, "Name"), tipo, numero = Attributo(v.Oggetto, "Number"), sistema = Attributo(v.Oggetto, "IsSystemObject") }).ToList();
            } else if (ambito == "tag") {
                IEnumerable<Voce> tabelle = Oggetti(t.Software, "tabella_tag");
                // A named table replaces the recursive list of all tables; Trova throws when that
                // path is missing instead of yielding an empty page.
                if (!string.IsNullOrWhiteSpace(tabella)) tabelle = new[] { Trova(t.Software, "tabella_tag", tabella) };
                righe = tabelle.SelectMany(v => Api.Elenco(Api.Prop(v.Oggetto, "Tags")).Select(tag => (object)new { tabella = v.Percorso, nome = Api.Testo(tag, "Name"), tipo = Attributo(tag, "DataType"), connessione = Attributo(tag, "Connection"), indirizzo = Attributo(tag, "Address"), tag_plc = Attributo(tag, "PlcTag"), valore_iniziale = Attributo(tag, "StartValue") })).ToList();
            } else throw new InvalidOperationException("Ambito HMI sconosciuto: dispositivi, schermate, template, liste_testi, tabelle_tag, tag o connessioni.");
        }
        object[] pagina = righe.Skip(inizio).Take(quanti).ToArray();
        return new { ambito, righe = pagina, totale = righe.Count, inizio, restituite = pagina.Length, prossimo_inizio = inizio + pagina.Length < righe.Count ? (int?)(inizio + pagina.Length) : null,
            hmi_installati = false, hmi_in_esecuzione = false };
    }

    public static object Prontezza(Api api, Programma.Collegamento c, string id)
    {
        SessioneCoerente(c);
        // Unified targets are accepted here so the report can state why they are not supported.
        Target t = Scegli(api, c, id, false);
        object connections = Api.Prop(t.Software, "Connections");
        string[] configured = Api.Elenco(connections).Select(x => Api.Testo(x, "Name")).ToArray();
        // Tag-side names are collected only for classic targets; for Unified only the Connections
        // collection is reported.
        string[] onTags = t.Classico ? NomiConnessioniTag(t.Software) : new string[0];
        // The merged list keeps configured names first and drops exact duplicates.
        string[] connessioni = configured.Concat(onTags).Distinct(StringComparer.Ordinal).ToArray();
        bool canExport = connections != null && connections.GetType().GetMethods().Any(m => m.Name == "Import" && m.GetParameters().Length == 2 && m.GetParameters()[0].ParameterType == typeof(FileInfo) && m.GetParameters()[1].ParameterType.FullName == "Siemens.Engineering.ImportOptions");
        bool canImport = connections != null && connections.GetType().GetMethods().Any(m => m.Name == "Create" && m.GetParameters().Length != 0);
        var motivi = new List<string>();
        // Only a Unified target adds a reason, which turns pronto_runtime into DaCompletare;
        // classic targets stop at ConfigurazioneDaVerificare because compilation and runtime are
        // never checked here.
        if (!t.Classico) motivi.Add("WINCC_UNIFIED_ADATTATORE_DISTINTO");
        return new { id_dispositivo = t.Id, nome = t.Nome, dispositivo = t.Dispositivo, tipo = t.Tipo, versione = t.Classico ? "WinCC classico" : "WinCC Unified", versione_tia = api.Versione, verificato_utc = DateTimeOffset.UtcNow.ToString("O"), compilazione_verificata = false, trasferimento_runtime = false,
            pronto_runtime = motivi.Count > 0 ? "DaCompletare" : "ConfigurazioneDaVerificare",
            schermata_iniziale = new { configurata = false, stato = "DaVerificareConCompilazione", nota = "WinCC classico: progetto/template nativo con schermata iniziale gia configurata; il modello pubblico di questo adattatore non espone un setter StartScreen." },
            motivazioni = motivi.ToArray(),
            connessioni = new { trovate = connessioni.Length, nomi = connessioni, configurate = configured, nomi_tag = onTags, certezza = "Parziale: le connessioni integrate possono non comparire in Connections. Nessuna assenza dedotta da un elenco vuoto.", stato_import = connessioni.Length != 0 ? "RiferimentiConfiguratiDaVerificare" : "NonOsservabileDaQuestoInventario" },
            modello = new { dispositivo_hmi = t.Classico, schermate = t.Classico, liste_testi = t.Classico && Api.Prop(t.Software, "TextLists") != null, template_schermate = t.Classico && Api.Prop(t.Software, "ScreenTemplateFolder") != null, export = canExport, import_qualificato = t.Classico && canExport, connessioni = canImport, compilazione = false, runtime = false, proprieta_pn = !t.Classico, download = false },
            riferimento_connessione = t.Classico ? "Connessione non integrata: esportare un modello Siemens della stessa versione e importarlo con tia_hmi_importa tipo=connessione, dopo archivio della copia. Per connessioni integrate serve un progetto/template gia configurato: Openness non le esporta e l'import non le sovrascrive." : "Usare il modello HmiSoftware/HmiConnections e le API Unified; gli XML HmiTarget classici non sono compatibili e non vengono importati da Zalvoro.",
            linguaggi = new { stato = "NonVerificato", testo = "Esportare schermate e tabelle, usare formato nativo della stessa versione; verificare tag, connessioni e compilazione HMI. XML ben formato non prova binding o runtime.", simboli = "Non tentare LinkList/ProcessValue o LinkList/Tag inventati a livello IOField. Usare un export nativo qualificato con la dinamizzazione completa; gli XSD PLC non validano HMI." },
            limiti = "Solo diagnosi engineering in lettura. Nessun download, avvio runtime, test rete o modifica delle protezioni CPU. Compilazione PLC e HMI sono verifiche separate; connessioni presenti non dimostrano runtime funzionante." };
    }

    /// <summary>
    /// Exports one object and reads the file back. The returned impronta is the HmiXml fingerprint
    /// that Importa later expects as improntaPrecedente, while sha256 hashes the raw bytes.
    /// </summary>
    public static object Esporta(Api api, Programma.Collegamento c, string id, string tipo, string percorso, string destinazione)
    {
        SessioneCoerente(c);
        Target t = Scegli(api, c, id, true);
        Voce v = Trova(t.Software, tipo, percorso);
        // Export refuses an existing destination, so every call needs a new file name.
        Export(api, v.Oggetto, destinazione);
        var x = Zalvoro.V2.Formati.HmiXml.Leggi(destinazione);
        // The XML kind and name must match the requested kind and the object's live name, so an
        // export of the wrong object is not returned as valid.
        if (x.Tipo != tipo || x.Nome != Api.Testo(v.Oggetto, "Name")) throw new InvalidOperationException("L'export HMI non corrisponde all'oggetto richiesto.");
        return new { id_dispositivo = t.Id, tipo, percorso = v.Percorso, estratto_il = destinazione, impronta = x.Impronta, sha256 = Hash(destinazione), byte_scritti = new FileInfo(destinazione).Length, sensibile = false };
    }

    public static object Compila(Api api, Programma.Collegamento c, string id, string radiceCopie, string prova)
    {
        // Compilation runs only after Scrittura.VerificaCopia accepts the open project against
        // radiceCopie.
        Scrittura.VerificaCopia(api, c, radiceCopie);
        Target t = Scegli(api, c, id, true);
        // A null service ends here with a readable message instead of a failure inside the
        // reflective call.
        object indagine = api.Servizio(t.Software, "Siemens.Engineering.Compiler.ICompilable") ?? throw new InvalidOperationException("La versione TIA non offre ICompilable per questo HmiTarget.");
        using (Finestre finestre = new Finestre(api, c.Portale)) {
        object esito = Api.Chiama(indagine, "Compile");
        // Messaggi flattens nested messages depth-first, each parent before its children.
        object[] messaggi = Messaggi(Api.Prop(esito, "Messages")).ToArray();
        // Only the first 200 messages go into the returned object. Example: 350 messages give 200
        // entries, messaggi_totali 350 and messaggi_troncati true; the full list is written to the
        // report file.
        var risultato = new { id_dispositivo = t.Id, stato = Api.Testo(esito, "State"), errori = Convert.ToInt32(Api.Prop(esito, "ErrorCount")), avvisi = Convert.ToInt32(Api.Prop(esito, "WarningCount")), messaggi = messaggi.Take(200).ToArray(), messaggi_totali = messaggi.Length, messaggi_troncati = messaggi.Length > 200, percorso_prova = prova, hmi_installati = false, hmi_in_esecuzione = false, finestre_aperte = finestre.Viste.ToArray() };
        // The report directory is created on demand, and WriteAllText overwrites an existing
        // report, unlike export destinations.
        Directory.CreateDirectory(Path.GetDirectoryName(prova));
        File.WriteAllText(prova, new JavaScriptSerializer { MaxJsonLength = 64<<20 }.Serialize(new { rapporto = risultato, messaggi }));
        return risultato;
        }
    }

    /// <summary>
    /// Creates or replaces one classic HMI object from an XML file. The order matters: file checks,
    /// copy check, receipt lookup, expectation check, proposal copy, pre-image export and project
    /// archive come first; then exclusive access, a second check, transaction, import and
    /// read-back. Any failure before CommitOnDispose disposes the transaction unconfirmed, which
    /// the messages treat as cancellation.
    /// </summary>
    public static object Importa(Api api, Programma.Collegamento c, string id, string tipo, string percorso, string sorgente, string improntaPrecedente, string radiceCopie,
        string cartellaArchivio, string operazione)
    {
        // The source stays open with FileShare.Read for the whole import, so no writer can change
        // it between validation, hashing and copying; this same handle, still at position 0, feeds
        // the proposal copy.
        using (FileStream sorgenteLettura = new FileStream(sorgente, FileMode.Open, FileAccess.Read, FileShare.Read)) {
        var xml = Zalvoro.V2.Formati.HmiXml.Leggi(sorgente);
        // A file that HmiXml marks as not importable is rejected before any project access.
        if (!xml.Importabile) throw new InvalidOperationException("Template HMI: solo inventario/export, nessun import qualificato.");
        xml.VerificaVersioneConnessione(api.Versione);
        string nome = Nome(percorso);
        // The XML must describe exactly the object named by the last segment of percorso; folder
        // segments are not compared here.
        if (xml.Tipo != tipo || xml.Nome != nome) throw new InvalidOperationException("Tipo/nome dell'XML HMI diverso dall'oggetto autorizzato.");
        string copia = Scrittura.VerificaCopia(api, c, radiceCopie);
        operazione = Zalvoro.V2.Formati.RegoleEngineeringTia.Operazione(operazione);
        // The request text joins copy, TIA version, device, kind, path, source hash and expected
        // fingerprint; its SHA-256 keys the receipt, so an identical request under the same
        // operation finds the same receipt.
        string domanda = Json.Serialize(new { Copia = copia, Tia = api.Versione, Dispositivo = id, Tipo = tipo, Percorso = percorso, Xml = Hash(sorgente), Attesa = improntaPrecedente });
        var ricevuta = Zalvoro.V2.Formati.RegistroOperazioniEngineering.Apri(Path.Combine(cartellaArchivio, "operazioni"), operazione, HashTesto(domanda));
        // A receipt already completed replays its stored result without touching the project.
        if (ricevuta.RisultatoGiaCompletato != null) return Json.DeserializeObject(ricevuta.RisultatoGiaCompletato);
        Target t = Scegli(api, c, id, true);
        object collezione = Composizione(t.Software, tipo, Cartella(percorso));
        object esistente = InComposizione(collezione, nome);
        // First expectation check; it is repeated under exclusive access because the project can
        // change while the archive is made.
        VerificaAspettativa(esistente, improntaPrecedente);
        Directory.CreateDirectory(cartellaArchivio);
        // One GUID in N format names every artifact of this import; its first 8 characters tag the
        // archive.
        string prova = Guid.NewGuid().ToString("N");
        string propostaXml = Path.Combine(cartellaArchivio, "hmi-proposto-" + prova + ".xml");
        // CreateNew makes the proposal file unique, and the import reads this copy rather than the
        // caller's file.
        using (FileStream scrittura = new FileStream(propostaXml, FileMode.CreateNew, FileAccess.Write, FileShare.None)) sorgenteLettura.CopyTo(scrittura);
        // Held open read-only so the proposal cannot be rewritten while it is hashed and imported.
        using (FileStream propostaLettura = new FileStream(propostaXml, FileMode.Open, FileAccess.Read, FileShare.Read)) {
        string impronta = Hash(propostaXml);
        string prima = esistente == null ? null : Path.Combine(cartellaArchivio, "hmi-prima-" + prova + ".xml");
        string dopo = Path.Combine(cartellaArchivio, "hmi-dopo-" + prova + ".xml");
        Zalvoro.V2.Formati.HmiXml esistenteLetto = null;
        // When replacing, the current object is exported and its fingerprint compared, ignoring
        // case, with the one from the caller's earlier export; a screen must also keep its number.
        if (esistente != null) { Export(api, esistente, prima); esistenteLetto = Zalvoro.V2.Formati.HmiXml.Leggi(prima);
            if (!string.Equals(esistenteLetto.Impronta, improntaPrecedente, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Oggetto HMI cambiato rispetto all'export letto: esporta di nuovo e prepara la modifica su quella revisione.");
            if (tipo == "schermata" && esistenteLetto.Numero != xml.Numero) throw new InvalidOperationException("Il numero della schermata deve rimanere invariato."); }
        // The archive is taken before any write and is named in every later error message as the
        // recovery point.
        string archivio = Scrittura.Archivia(api, c.Progetto, cartellaArchivio, "hmi-" + prova.Substring(0, 8));
        using (Finestre finestre = new Finestre(api, c.Portale)) {
            object portale = null; object transazione = null; bool confermata = false;
            try {
                // After exclusive access is granted, the copy and the object are checked again,
                // because either may have changed while the archive was being made.
                portale = Api.Chiama(c.Portale, "ExclusiveAccess", "Zalvoro: import HMI " + nome);
                Scrittura.VerificaCopia(api, c, radiceCopie);
                object secondoParere = InComposizione(collezione, nome);
                VerificaAspettativa(secondoParere, improntaPrecedente);
                // A fresh export confirms the object's fingerprint is still the expected one now
                // that access is exclusive.
                if (secondoParere != null) { string aperturaXml = Path.Combine(cartellaArchivio, "hmi-controllo-" + prova + ".xml"); Export(api, secondoParere, aperturaXml); if (!string.Equals(Zalvoro.V2.Formati.HmiXml.Leggi(aperturaXml).Impronta, improntaPrecedente, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Oggetto HMI cambiato durante l'archiviazione: scrittura rifiutata."); }
                transazione = Api.Chiama(portale, "Transaction", new object[]{c.Progetto, "Zalvoro: import HMI " + nome});
                // Marked as sent just before Import: from here a failure is reported as possibly
                // applied, not to be retried before checking.
                ricevuta.SegnaInviata();
                // ImportOptions None for a new object and Override when replacing, chosen from the
                // first lookup.
                object[] importati = Api.Elenco(Api.Chiama(collezione, "Import", new object[]{new FileInfo(propostaXml), Enum.Parse(api.Tipo("Siemens.Engineering.ImportOptions"), esistente == null ? "None" : "Override")})).ToArray();
                Type tipoSdk = api.Tipo("Siemens.Engineering." + xml.Classe);
                // Exactly one object of the SDK class named by the XML, with the authorized name,
                // must come back; anything else aborts before commit.
                if (importati.Length != 1 || !tipoSdk.IsInstanceOfType(importati[0]) || Api.Testo(importati[0], "Name") != nome) throw new InvalidOperationException("L'import HMI non ha prodotto esattamente l'oggetto autorizzato: annullo la transazione.");
                object riletto = InComposizione(collezione, nome);
                if (riletto == null) throw new InvalidOperationException("Oggetto HMI non riletto dopo l'import: annullo la transazione.");
                // The read-back export must keep the proposal's kind, name and number, and
                // VerificaRiscontroLista adds HmiXml's own comparison.
                Export(api, riletto, dopo); Zalvoro.V2.Formati.HmiXml prodotto = Zalvoro.V2.Formati.HmiXml.Leggi(dopo);
                if (prodotto.Tipo != xml.Tipo || prodotto.Nome != xml.Nome || prodotto.Numero != xml.Numero) throw new InvalidOperationException("Identita/numero HMI modificati dall'import: annullo la transazione.");
                xml.VerificaRiscontroLista(prodotto);
                // confermata turns true only after CommitOnDispose succeeds, and in the finally
                // block it decides whether a disposal failure means an uncertain commit or an
                // uncertain cancellation.
                Api.Chiama(transazione, "CommitOnDispose"); confermata = true;
            } catch (Exception ex) {
                // A receipt not yet sent is marked not sent, so a retry stays allowed; the message
                // says which case applies and names the archive and the receipt.
                if (!ricevuta.Inviata) ricevuta.SegnaNonInviata();
                throw new InvalidOperationException((ricevuta.Inviata ? "Import HMI inviato senza completamento: non ripetere prima del riscontro. " : "Import HMI non inviato. ") + "Archivio: " + archivio + "; ricevuta: " + ricevuta.Percorso + ". " + ex.GetBaseException().Message, ex);
            } finally {
                // An exception thrown here replaces any exception from the try block. When
                // confermata is true the transaction is known to be non-null, so the direct cast
                // is used.
                try { if (confermata) ((IDisposable)transazione).Dispose(); else (transazione as IDisposable)?.Dispose(); }
                catch (Exception exc) { throw new InvalidOperationException((confermata ? "Conferma HMI con esito incerto: non ripetere l'import" : "Annullamento HMI non confermato: esito incerto, non ripetere l'import") + ". Rileggi l'oggetto; archivio: " + archivio + ". " + exc.GetBaseException().Message, exc); }
                finally { try { (portale as IDisposable)?.Dispose(); } catch { } }
            }
            // A last export after commit records what was actually saved.
            string confermataXml = Path.Combine(cartellaArchivio, "hmi-confermato-" + prova + ".xml"); string improntaDopo; Zalvoro.V2.Formati.HmiXml letto;
            try {
                object rilettura = InComposizione(collezione, nome) ?? throw new InvalidOperationException("Oggetto non riletto dopo commit.");
                Export(api, rilettura, confermataXml); improntaDopo = Hash(confermataXml); letto = Zalvoro.V2.Formati.HmiXml.Leggi(confermataXml);
                if (letto.Tipo != xml.Tipo || letto.Nome != xml.Nome || letto.Numero != xml.Numero) throw new InvalidOperationException("Identita/numero non corrispondenti dopo commit.");
                xml.VerificaRiscontroLista(letto);
            } catch (Exception ex) { throw new InvalidOperationException("Import HMI confermato ma export finale fallito: non ripetere. Archivio: " + archivio + ". " + ex.Message, ex); }
            // impronta_proposta and impronta_confermata are raw SHA-256 values of files, while
            // impronta_dopo is the HmiXml fingerprint, the one a later import needs as
            // improntaPrecedente.
            var risultato = new { id_dispositivo = t.Id, tipo, percorso, sostituito = esistente != null, operazione, ricevuta_operazione = ricevuta.Percorso, archivio_progetto = archivio, archivio_prima = prima, confermato = confermataXml, proposto = propostaXml, impronta_proposta = impronta, impronta_confermata = improntaDopo, impronta_dopo = letto.Impronta, copia = copia, hmi_installato = false, hmi_eseguito = false, hmi_compilato = false, finestre_aperte = finestre.Viste.ToArray() };
            // The stored result lets a later identical request replay it instead of importing
            // again.
            ricevuta.Completa(Json.Serialize(risultato));
            return risultato;
        }
        }
        }
    }
    /// <summary>
    /// Three rules: replacing needs a fingerprint from a fresh export, a fingerprint for an object
    /// that no longer exists is refused rather than recreating it, and system objects are never
    /// replaced.
    /// </summary>
    static void VerificaAspettativa(object esistente, string impronta)
    {
        if (esistente != null && String.IsNullOrWhiteSpace(impronta)) throw new InvalidOperationException("Per sostituire un oggetto HMI serve impronta_precedente restituita dall'export fresco.");
        if (esistente == null && !String.IsNullOrWhiteSpace(impronta)) throw new InvalidOperationException("L'oggetto HMI atteso non esiste piu: non lo ricreo implicitamente.");
        if (esistente != null && String.Equals(Attributo(esistente, "IsSystemObject"), "True", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Oggetto HMI di sistema: import rifiutato.");
    }
    /// <summary>
    /// Full paths are compared ignoring case, so a different project, or one reopened from another
    /// path, fails before any read.
    /// </summary>
    static void SessioneCoerente(Programma.Collegamento c)
    {
        if (!String.Equals(Path.GetFullPath(Api.Testo(c.Progetto, "Path")), Path.GetFullPath(c.Percorso), StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Progetto TIA cambiato: rileggi PID e percorso.");
    }
    /// <summary>
    /// Refuses an existing destination, creates its directory, exports with default options, and
    /// rejects a missing or zero-length result.
    /// </summary>
    static void Export(Api api, object oggetto, string path)
    {
        if (File.Exists(path)) throw new InvalidOperationException("La destinazione export HMI esiste gia: scegli un file nuovo.");
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        Api.Chiama(oggetto, "Export", new object[]{new FileInfo(path), Enum.Parse(api.Tipo("Siemens.Engineering.ExportOptions"), "WithDefaults")});
        if (!File.Exists(path) || new FileInfo(path).Length == 0) throw new InvalidOperationException("TIA non ha scritto un export HMI non vuoto.");
    }
    /// <summary>
    /// Lowercase hex SHA-256 of the file contents, always 64 characters.
    /// </summary>
    static string Hash(string path)
    {
        using (FileStream input = File.OpenRead(path)) using (SHA256 hash = SHA256.Create())
            return BitConverter.ToString(hash.ComputeHash(input)).Replace("-", "").ToLowerInvariant();
    }
    /// <summary>
    /// Same format as Hash, computed over the UTF-8 bytes of the text.
    /// </summary>
    static string HashTesto(string testo)
    {
        using (SHA256 hash = SHA256.Create())
            return BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(testo))).Replace("-", "").ToLowerInvariant();
    }
    /// <summary>
    /// Walks every tag table recursively and returns the distinct, non-blank Connection values of
    /// their tags, compared ordinally.
    /// </summary>
    static string[] NomiConnessioniTag(object software)
    {
        return Oggetti(software, "tabella_tag").SelectMany(v => Api.Elenco(Api.Prop(v.Oggetto, "Tags"))).Select(t => Attributo(t, "Connection")).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.Ordinal).ToArray();
    }
    /// <summary>
    /// Tries a direct property first, then GetAttribute; any GetAttribute failure yields null, so
    /// missing attributes show as null rather than errors.
    /// </summary>
    static string Attributo(object o, string nome)
    {
        object diretto = Api.Prop(o, nome); if (diretto != null) return diretto.ToString();
        try { return Api.Chiama(o, "GetAttribute", nome)?.ToString(); } catch { return null; }
    }
    /// <summary>
    /// Recursive flattening: each message is yielded before its nested Messages.
    /// </summary>
    static IEnumerable<object> Messaggi(object lista)
    {
        foreach (object m in Api.Elenco(lista)) {
            yield return new { stato = Api.Testo(m, "State"), percorso = Api.Testo(m, "Path"), descrizione = Api.Testo(m, "Description") };
            foreach (object c in Messaggi(Api.Prop(m, "Messages"))) yield return c;
        }
    }
    /// <summary>
    /// Turns backslashes into slashes and rejects empty, "." or ".." segments, so null, empty,
    /// leading, trailing or doubled slashes all throw. Example: "Linea\\Pompa" becomes
    /// "Linea/Pompa".
    /// </summary>
    static string Normalizza(string path)
    { string x = (path ?? "").Replace('\\', '/'); if (x.Split('/').Any(s => s == "." || s == ".." || s.Length == 0)) throw new InvalidOperationException("Percorso oggetto HMI non valido."); return x; }
    /// <summary>
    /// Last segment. Example: "Linea/Pompa" gives "Pompa".
    /// </summary>
    static string Nome(string path) { return Normalizza(path).Split('/').Last(); }
    /// <summary>
    /// Everything before the last slash. Example: "Linea/Pompa" gives "Linea", while "Pompa" gives
    /// "".
    /// </summary>
    static string Cartella(string path) { string x = Normalizza(path); int i = x.LastIndexOf('/'); return i < 0 ? "" : x.Substring(0, i); }
    /// <summary>
    /// Ordinal name match; SingleOrDefault throws if two entries share the name, and returns null
    /// when none does.
    /// </summary>
    static object InComposizione(object lista, string nome) { return Api.Elenco(lista).SingleOrDefault(o => string.Equals(Api.Testo(o, "Name"), nome, StringComparison.Ordinal)); }
    /// <summary>
    /// Returns the collection that holds objects of the given kind in the given folder; connections
    /// and text lists are flat, so any folder is refused for them.
    /// </summary>
    static object Composizione(object software, string tipo, string cartella)
    {
        if (tipo == "connessione" || tipo == "lista_testi") {
            if (cartella.Length != 0) throw new InvalidOperationException("Connessioni/liste testi HMI non hanno cartelle: indica il solo nome.");
            return Api.Prop(software, tipo == "connessione" ? "Connections" : "TextLists") ?? throw new InvalidOperationException("Composizione HMI non disponibile per questo tipo.");
        }
        if (tipo != "schermata" && tipo != "tabella_tag" && tipo != "template") throw new InvalidOperationException("Tipo HMI ammesso: schermata, template (lettura), tabella_tag, connessione o lista_testi.");
        object radice = Api.Prop(software, tipo == "schermata" ? "ScreenFolder" : tipo == "template" ? "ScreenTemplateFolder" : "TagFolder");
        // Descends one Folders level per segment, failing on the first missing folder.
        if (cartella.Length > 0) foreach (string s in Normalizza(cartella).Split('/')) radice = InComposizione(Api.Prop(radice, "Folders"), s) ?? throw new InvalidOperationException("Cartella HMI non trovata: " + cartella);
        return Api.Prop(radice, tipo == "schermata" ? "Screens" : tipo == "template" ? "ScreenTemplates" : "TagTables") ?? throw new InvalidOperationException("Composizione HMI non disponibile.");
    }
    /// <summary>
    /// Lists all objects of a kind with their relative paths; text lists are flat, so their path is
    /// just the name.
    /// </summary>
    static IEnumerable<Voce> Oggetti(object software, string tipo)
    {
        if (tipo == "lista_testi") { object composizione = Api.Prop(software, "TextLists"); return Api.Elenco(composizione).Select(o => new Voce { Percorso = Api.Testo(o, "Name"), Oggetto = o, Composizione = composizione }); }
        return Raccogli(Api.Prop(software, tipo == "schermata" ? "ScreenFolder" : tipo == "template" ? "ScreenTemplateFolder" : "TagFolder"), tipo == "schermata" ? "Screens" : tipo == "template" ? "ScreenTemplates" : "TagTables", "");
    }
    /// <summary>
    /// Yields the objects of the current folder before recursing into subfolders, extending the
    /// prefix. Example: screen "Pompa" inside folder "Linea" gets path "Linea/Pompa".
    /// </summary>
    static IEnumerable<Voce> Raccogli(object gruppo, string composizione, string prefisso)
    {
        object lista = Api.Prop(gruppo, composizione); foreach (object o in Api.Elenco(lista)) yield return new Voce { Percorso = prefisso + Api.Testo(o, "Name"), Oggetto = o, Composizione = lista };
        foreach (object g in Api.Elenco(Api.Prop(gruppo, "Folders"))) foreach (Voce v in Raccogli(g, composizione, prefisso + Api.Testo(g, "Name") + "/")) yield return v;
    }
    /// <summary>
    /// Resolves a path to one existing object, throwing if it is absent; used both for export and
    /// for naming a single tag table.
    /// </summary>
    static Voce Trova(object software, string tipo, string path)
    {
        object coll = Composizione(software, tipo, Cartella(path)); object o = InComposizione(coll, Nome(path));
        if (o == null) throw new InvalidOperationException("Oggetto HMI non trovato: " + path);
        return new Voce { Percorso = path, Oggetto = o, Composizione = coll };
    }
    /// <summary>
    /// Classico is true only for the classic HmiTarget type name; Unified software is listed but
    /// refused by most operations.
    /// </summary>
    private sealed class Target { public string Id, Nome, Dispositivo, Tipo; public object Software; public bool Classico { get { return Tipo == "Siemens.Engineering.Hmi.HmiTarget"; } } }
    /// <summary>
    /// Percorso is relative with slashes; Composizione is the collection holding Oggetto.
    /// </summary>
    private sealed class Voce { public string Percorso; public object Oggetto, Composizione; }
    /// <summary>
    /// A blank id selects the target only when exactly one exists; otherwise the id must match
    /// ignoring case, and the error lists the available ids.
    /// </summary>
    static Target Scegli(Api api, Programma.Collegamento c, string id, bool classicoRichiesto = true)
    {
        List<Target> v = Targets(api,c); Target t = String.IsNullOrWhiteSpace(id) && v.Count == 1 ? v[0] : v.SingleOrDefault(x => String.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
        if (t == null) throw new InvalidOperationException("Indica id_dispositivo HMI da inventario. Disponibili: " + String.Join(", ", v.Select(x => x.Id).ToArray()));
        if (classicoRichiesto && !t.Classico) throw new InvalidOperationException("WinCC Unified usa HmiSoftware e API diverse: questo adattatore supporta soltanto HmiTarget WinCC classico.");
        return t;
    }
    /// <summary>
    /// Collects every HMI software of the project, classic or Unified, with an id built from device
    /// name and software name.
    /// </summary>
    static List<Target> Targets(Api api, Programma.Collegamento c)
    {
        List<Target> r = new List<Target>();
        foreach (object d in Dispositivi(c.Progetto)) foreach (object i in Elementi(d)) {
            // Device items without a software container are skipped by catching the service lookup
            // failure.
            object sc; try { sc = api.Servizio(i, "Siemens.Engineering.HW.Features.SoftwareContainer"); } catch { continue; }
            object s = Api.Prop(sc, "Software"); string tipo = s?.GetType().FullName ?? ""; string dispositivo = Api.Testo(d, "Name");
            if (tipo == "Siemens.Engineering.Hmi.HmiTarget" || tipo == "Siemens.Engineering.HmiUnified.HmiSoftware") { string nome = Api.Testo(s, "Name"); r.Add(new Target { Id = Programma.Normalizzato(dispositivo + "__" + nome), Nome = nome, Dispositivo = dispositivo, Tipo = tipo, Software = s }); }
        }
        // Ids that collide ignoring case abort the whole listing, so no target is picked by
        // position.
        if (r.GroupBy(t => t.Id, StringComparer.OrdinalIgnoreCase).Any(g => g.Count() > 1)) throw new InvalidOperationException("Identificativi HMI ambigui: rinomina i dispositivi invece di scegliere il primo.");
        return r;
    }
    /// <summary>
    /// Yields ungrouped devices of root, then recurses into DeviceGroups (or Groups when that is
    /// null), then into UngroupedDevicesGroup.
    /// </summary>
    static IEnumerable<object> Dispositivi(object root) { foreach (object d in Api.Elenco(Api.Prop(root, "Devices"))) yield return d; foreach (object g in Api.Elenco(Api.Prop(root, "DeviceGroups") ?? Api.Prop(root, "Groups"))) foreach (object d in Dispositivi(g)) yield return d; object s = Api.Prop(root, "UngroupedDevicesGroup"); if (s != null) foreach (object d in Dispositivi(s)) yield return d; }
    /// <summary>
    /// Depth-first over DeviceItems, each item before its children.
    /// </summary>
    static IEnumerable<object> Elementi(object root) { foreach (object item in Api.Elenco(Api.Prop(root, "DeviceItems"))) { yield return item; foreach (object c in Elementi(item)) yield return c; } }
}
