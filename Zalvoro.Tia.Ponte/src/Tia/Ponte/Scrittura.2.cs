/*
 * Writes to a TIA project that is open in a linked Openness session, but only when that project
 * file sits under a declared root for working copies. There are four write paths: a final native
 * archive of the copy, a save, an import of one new or replaced block or UDT from SCL or XML, and
 * a plan, prepare and adopt sequence for start values of an existing GlobalDB. Each path re-reads
 * the live project path of the PID and the session version, then applies the copy gate. It repeats
 * these checks inside exclusive access and archives or exports before writing. Failures raise
 * InvalidOperationException and nothing is deleted afterwards. PianificaDb, PreparaCandidatoDb and
 * AdottaCandidatoDb must run in that order: the plan's hashes bind the candidate, and the static
 * CandidatiDb registry links preparation to adoption within one process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Linq;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using Zalvoro.V2.Formati;

namespace Zalvoro.V2.Tia.Ponte {
    /// <summary>Scrittura del progetto PLC.</summary>
    static class Scrittura
    {
        /// <summary>
        /// Holds everything recorded for one verified candidate. This covers the manifest, plan
        /// copy and proposal copy with their hashes, the candidate project path, the origin path
        /// and PID, and the CPU id and DB name. It also keeps the inventory key of the target DB
        /// and its expected contract hash, plus file-hash snapshots of origin and candidate.
        /// AdottaCandidatoDb compares each of these against fresh reads before it hands over the
        /// candidate session.
        /// </summary>
        private sealed class CandidatoDbVerificato {
            public string Manifest, HashManifest, Piano, HashPiano, Proposta, HashProposta;
            public string Percorso, Origine, Cpu, Nome, Target, HashTarget;
            public int PidOrigine;
            /// <summary>
            /// Each dictionary maps an absolute file path to the lowercase SHA-256 hex of its
            /// content, as built by RevisionePersistenteDb.
            /// </summary>
            public Dictionary<string,string> RevisioneOrigine, RevisioneCandidato;
        }
        /// <summary>
        /// Registry keyed by the full manifest path, compared case-insensitively.
        /// PreparaCandidatoDb is the only method that adds entries, and a successful
        /// AdottaCandidatoDb is the only one that removes them. A manifest written by another
        /// process or an earlier run is therefore never found here.
        /// </summary>
        static readonly Dictionary<string,CandidatoDbVerificato> CandidatiDb = new Dictionary<string,CandidatoDbVerificato>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Archivio nativo completo del progetto senza modifiche a device, risorse o blocchi.</summary>
        public static object ArchivioFinale(Api api, Programma.Collegamento c, string radiceCopie, string cartella, string nome) {
            // VerificaCopia returns the live path only after confirming three things: the PID
            // still has the linked project open, the file is under the copies root, and the major
            // version matches. The same check is repeated inside exclusive access, and again
            // before and after Archive.
            string percorso = VerificaCopia(api, c, radiceCopie);
            // The major version becomes the required extension. For example, Openness "20.0" gives
            // "20", so the copy must end in ".ap20", compared case-insensitively.
            string estensione = api.Versione.Split('.')[0];
            if (!string.Equals(Path.GetExtension(percorso), ".ap" + estensione, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Formato di progetto diverso dalla versione Openness corrente.");
            // The destination must be an absolute path. The name must be 1 to 100 letters, digits,
            // underscores or hyphens, so it cannot carry separators, dots or an extension of its
            // own.
            if (string.IsNullOrWhiteSpace(cartella) || !Path.IsPathRooted(cartella)
                || string.IsNullOrWhiteSpace(nome) || nome.Length > 100
                || nome.Any(ch => !char.IsLetterOrDigit(ch) && ch != '_' && ch != '-'))
                throw new InvalidOperationException("Destinazione o nome dell'archivio finale non validi.");
            // Trailing separators are trimmed so that later prefix and equality checks compare the
            // same form of each path.
            cartella = Path.GetFullPath(cartella).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string radice = Path.GetFullPath(radiceCopie).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar);
            // A copies root that is a drive root is refused, and so is one shorter than 4
            // characters. For example, "C:\" trims to "C:", whose length of 2 fails the first
            // test.
            if (radice.Length<4 || string.Equals(radice,Path.GetPathRoot(radice).TrimEnd(Path.DirectorySeparatorChar),StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("La radice delle copie non può essere la radice del disco.");
            // The suffix reuses the version digits: ".ap20".Substring(3) is "20", giving ".zap20".
            // The id is the first 12 hex characters of SHA-256 over the upper-cased destination,
            // so the same destination always maps to the same preparation folder whatever its
            // letter case.
            string suffisso=".zap"+Path.GetExtension(percorso).Substring(3), id;
            using(SHA256 s=SHA256.Create()) id=BitConverter.ToString(s.ComputeHash(Encoding.UTF8.GetBytes(cartella.ToUpperInvariant()))).Replace("-","").ToLowerInvariant().Substring(0,12);
            // For destination D and name N this gives <root>\a\<id> as the preparation folder,
            // <root>\a\<id>\a.zap20 as the file Archive writes, and D\N.zap20 as the final file.
            string preparate=Path.Combine(radice,"a",id), prep=Path.Combine(preparate,"a"+suffisso), finale=Path.Combine(cartella,nome+suffisso);
            // The length of the prepared file path is checked before any folder is created. A path
            // of 143 characters or more stops here with nothing started.
            if (prep.Length>=143) throw new InvalidOperationException("Percorso nativo Archive troppo lungo ("+prep.Length+" caratteri): deve essere inferiore a 143. Configurare una radice delle copie più corta; nessun archivio è stato avviato.");
            // Each of the three paths passes RegoleEngineeringTia.SenzaLink now. Each is checked
            // again after it is created or filled.
            RegoleEngineeringTia.SenzaLink(radice); RegoleEngineeringTia.SenzaLink(cartella); RegoleEngineeringTia.SenzaLink(preparate);
            // First check, made outside exclusive access: neither the destination nor the
            // preparation folder may exist yet, even empty. The check is repeated once access is
            // held.
            ArchivioDestinazioneLibera(cartella,preparate);
            // Finestre wraps the portal for the whole archive. ExclusiveAccess is released when
            // the using ends. A result that is not IDisposable becomes null and is refused just
            // below.
            using (Finestre f = new Finestre(api, c.Portale)) using (var a = Api.Chiama(c.Portale, "ExclusiveAccess", "Zalvoro: archivio finale della copia") as IDisposable) {
                if (a == null) throw new InvalidOperationException("Accesso esclusivo TIA non disponibile.");
                VerificaCopia(api, c, radice);
                object modified=Api.Prop(c.Progetto,"IsModified");
                // IsModified must read as a bool with value false. A null, a non-bool or true
                // stops the archive, so only a saved copy is archived, as the message asks.
                if(!(modified is bool) || (bool)modified) throw new InvalidOperationException("Salvare prima la copia con tia_salva_progetto: stato di salvataggio non confermato.");
                ArchivioDestinazioneLibera(cartella,preparate);
                try {
                    // Both folders are created only now. They must then be empty, so anything that
                    // appeared between the checks stops the run before Archive.
                    Directory.CreateDirectory(preparate); Directory.CreateDirectory(cartella);
                    RegoleEngineeringTia.SenzaLink(preparate); RegoleEngineeringTia.SenzaLink(cartella);
                    if (Directory.GetFileSystemEntries(preparate).Length != 0 || Directory.GetFileSystemEntries(cartella).Length != 0) throw new InvalidOperationException("Destinazione occupata durante la preparazione: nessuna sovrascrittura.");
                    VerificaCopia(api,c,radice);
                    /* Compressione nativa nella cartella di preparazione. */
                    Api.Chiama(c.Progetto, "Archive", new DirectoryInfo(preparate), "a"+suffisso, Enum.Parse(api.Tipo("Siemens.Engineering.ProjectArchivationMode"), "Compressed"));
                    VerificaCopia(api,c,radice);
                    RegoleEngineeringTia.SenzaLink(preparate);
                    // Exactly one entry must appear: the expected file, non-empty and not a
                    // reparse point. Any extra file or folder fails the run.
                    if (!File.Exists(prep) || Directory.GetFileSystemEntries(preparate).Length != 1 || new FileInfo(prep).Length==0 || (File.GetAttributes(prep) & FileAttributes.ReparsePoint)!=0) throw new InvalidOperationException("Archive non ha prodotto l'unico file nativo atteso, non vuoto.");
                    // Size and hash are taken before the move so the file that arrives can be
                    // compared with the one produced.
                    long taglia=new FileInfo(prep).Length; string hash=HashArchivioFinale(prep);
                    RegoleEngineeringTia.SenzaLink(cartella);
                    // Checked again just before File.Move, which itself throws if the target
                    // exists. The destination folder must still be empty.
                    if (Directory.GetFileSystemEntries(cartella).Length != 0 || File.Exists(finale) || Directory.Exists(finale)) throw new InvalidOperationException("Destinazione finale occupata: nessuna sovrascrittura.");
                    File.Move(prep,finale);
                    RegoleEngineeringTia.SenzaLink(cartella);
                    // After the move, the final file must have the same size and hash as the
                    // verified prepared file and must not be a reparse point.
                    if (!File.Exists(finale) || (File.GetAttributes(finale) & FileAttributes.ReparsePoint)!=0 || new FileInfo(finale).Length!=taglia || HashArchivioFinale(finale)!=hash) throw new InvalidOperationException("Archivio finale diverso dal file nativo verificato prima del trasferimento.");
                    return new {
                        confermata = true, copiaModificata = false, progetto = percorso, pid = c.Pid,
                        archivio = finale, taglia = taglia, hash = hash, api = "Siemens.Engineering.Project.Archive",
                        compressione = "Compressed", preparazione = preparate, internoTia = prep,
                        verifica = DateTime.UtcNow.ToString("O"), device = false,
                        nota = "Archivio nativo completo PLC e HMI. Non prova compilazione, simulazione, ripristino o verifica in campo."
                    };
                } catch(Exception e) {
                    // Every failure inside the try is wrapped with both folder paths. Nothing is
                    // deleted, so a later call to the same destination is refused by
                    // ArchivioDestinazioneLibera until someone inspects and clears the residue.
                    throw new InvalidOperationException("Archivio finale non confermato: " + e.Message + " Esito da verificare, nessun replay. Nessun residuo è stato cancellato. Preparazione: " + preparate + "; destinazione: " + cartella + ".", e);
                }
            }
        }

        /// <summary>
        /// Refuses when either path already exists as a file or a directory. This makes each
        /// archive attempt to a given destination single-shot.
        /// </summary>
        static void ArchivioDestinazioneLibera(string cartella,string preparazione) {
            RegoleEngineeringTia.SenzaLink(cartella); RegoleEngineeringTia.SenzaLink(preparazione);
            if(Directory.Exists(cartella) || File.Exists(cartella) || Directory.Exists(preparazione) || File.Exists(preparazione))
                throw new InvalidOperationException("Destinazione o preparazione già presente: verificare l'esito precedente, nessun replay. Preparazione: "+preparazione+"; destinazione: "+cartella+".");
        }

        /// <summary>
        /// Hashes the whole file with SHA-256 and returns 64 lowercase hex characters without
        /// separators.
        /// </summary>
        static string HashArchivioFinale(string file) {
            using(var stream=File.OpenRead(file)) using(SHA256 sha=SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","").ToLowerInvariant();
        }

        /// <summary>Salva la copia di lavoro. Come Apri, lo fa soltanto sul progetto collegato e in copia.</summary>
        public static object Salva(Api api, Programma.Collegamento c, string radiceCopie) {
            // PercorsoVivo asks Openness which project this PID has open now. It returns an empty
            // string when none is open, and StessoFile treats an empty string as a mismatch.
            string percorso = PercorsoVivo(api, c.Pid);
            if (!StessoFile(percorso, c.Percorso))
                throw new InvalidOperationException("La sessione PID " + c.Pid + " adesso ha aperto '" + (percorso.Length == 0 ? "nessun progetto" : percorso) + "', non '" + c.Percorso + "' come al collegamento. Il salvataggio è rifiutato: ricollegati e verifica.");
            GuardiaCopia(percorso, radiceCopie);
            // Starts as true on purpose. If IsModified is null or reading it throws, the save
            // still runs. Only a readable false skips Save and returns confermata=false.
            bool modificato = true;
            try {
                object m = Api.Prop(c.Progetto, "IsModified");
                if (m != null) modificato = Convert.ToBoolean(m);
            } catch (Exception) { }
            if (!modificato)
                return new { confermata = false, salvato = false, nome = c.Nome, percorso = percorso };
            Api.Chiama(c.Progetto, "Save");
            return new { confermata = true, salvato = true, nome = c.Nome, percorso = percorso };
        }

        /// <summary>Importa un blocco (SCL o XML) nel dispositivo. Tutto è verificato prima di ogni scrittura.</summary>
        public static object Importa(Api api, Programma.Collegamento c, string percorsoSorgente, string bloccoAtteso,
                                     string radiceCopie, string cartellaArchivio, string dispositivo,
                                     string pianoDati = "") {
            // Any non-blank pianoDati is refused. Changes to existing GlobalDB start values go
            // only through the planned candidate flow further down.
            if(!string.IsNullOrWhiteSpace(pianoDati))
                throw new InvalidOperationException("L'aggiornamento diretto di GlobalDB esistenti e' rifiutato: TIA non consente compilazione e confronto dentro la transazione. Usa tia_prepara_candidato_db e poi tia_adotta_candidato_db con il piano esatto.");
            if (!File.Exists(percorsoSorgente))
                throw new InvalidOperationException("Il file sorgente non esiste: " + percorsoSorgente);

            // Sorgente.Leggi returns the block declarations found in the file. Exactly one is
            // required, and its name must match the expected name case-insensitively.
            var dichiarati = Sorgente.Leggi(percorsoSorgente);
            if (dichiarati.Count == 0)
                throw new InvalidOperationException("Nel file non c'è nessuna dichiarazione di blocco (FUNCTION_BLOCK, FUNCTION, ORGANIZATION_BLOCK). Se è un export SimaticML, questa versione non lo importa: scrivi il blocco in SCL.");
            if (dichiarati.Count > 1)
                throw new InvalidOperationException("Il file dichiara " + dichiarati.Count + " blocchi (" + string.Join(", ", dichiarati.Select(d => d.Tipo + " " + d.Nome)) + "). Un import alla volta: quello che viene autorizzato deve essere una cosa sola e riconoscibile.");
            var blocco = dichiarati[0];
            if (!string.Equals(blocco.Nome, bloccoAtteso, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Il file dichiara '" + blocco.Nome + "', non '" + bloccoAtteso + "'. Il nome si verifica dentro il file, non si crede a chi chiama.");
            // A TYPE declaration switches to the UDT path. That path declares no number, allows no
            // existing object with the name, and compiles and exports the type after the commit.
            var tipoNuovo = blocco.Tipo == "TYPE";

            string vivo = PercorsoVivo(api, c.Pid);
            if (!StessoFile(vivo, c.Percorso))
                throw new InvalidOperationException("La sessione PID " + c.Pid + " adesso ha aperto '" + (vivo.Length == 0 ? "nessun progetto" : vivo) + "', non '" + c.Percorso + "' come al collegamento. La scrittura è rifiutata: ricollegati e verifica.");
            GuardiaCopia(vivo, radiceCopie);

            // An empty version (PID not among the processes) skips this check. Otherwise the
            // session version must start with the loaded major version: "19.0" against Openness
            // "20.0" is refused.
            string versioneApri = VersioneDi(api, c.Pid);
            if (versioneApri.Length > 0 && !versioneApri.StartsWith(api.Versione.Split('.')[0], StringComparison.Ordinal))
                throw new InvalidOperationException("La sessione TIA dichiara versione '" + versioneApri + "' ma il ponte ha caricato Openness " + api.Versione + ". Scrivere attraverso una Openness di versione diversa non è qualificato: chiudi Zalvoro e riaprilo con la versione giusta.");

            var software = Programma.Software(c, dispositivo);
            // The UDT name must be free among types and blocks. The same check runs again inside
            // the transaction, in case something was created in between.
            if(tipoNuovo) VerificaTipoNuovo(software,blocco.Nome);
            var blocks = Api.Prop(software, "BlockGroup");
            object esistente = Programma.CercaBlocco(blocks, blocco.Nome);
            // XML is chosen by the file extension alone. BloccoXml.Leggi then supplies the
            // declared language and number. SCL sources leave xml null.
            var xml = Path.GetExtension(percorsoSorgente).Equals(".xml", StringComparison.OrdinalIgnoreCase) ? BloccoXml.Leggi(percorsoSorgente) : null;
            // An existing DB of either kind is never replaced here. New data blocks can still be
            // created by this import.
            if (blocco.Tipo == "DATA_BLOCK" && esistente != null)
                throw new InvalidOperationException("Il DB esiste gia: per i soli valori iniziali di un GlobalDB usa tia_pianifica_db, tia_prepara_candidato_db e tia_adotta_candidato_db. Questo import crea nuovi DB, non sovrascrive quelli esistenti; InstanceDB e migrazioni di schema restano rifiutati.");
            // TipoBlocco maps the existing object's runtime class. Replacing an FB with an FC of
            // the same name, for example, is refused.
            if (esistente != null && TipoBlocco(esistente) != blocco.Tipo)
                throw new InvalidOperationException("Il nome esiste con un altro tipo di blocco: non cambio FB/FC/OB/DB durante l'import.");
            int numero = 0;
            string linguaggioEsistente = "";
            if (esistente != null)
            {
                // A know-how protected block is refused before its number, language or anything
                // else is read.
                object protetto = Api.Prop(esistente, "IsKnowHowProtected");
                if (protetto is bool && (bool)protetto)
                    throw new InvalidOperationException("Il blocco '" + blocco.Nome + "' è protetto (know-how protection). Non lo tocco, senza eccezioni: un blocco protetto è di chi l'ha scritto, di solito il costruttore della macchina, e Openness non offre nessun modo di rimettere la protezione dopo averlo sostituito.");
                {
                    // If the number cannot be read, numero stays 0. That disables both renumbering
                    // checks, the one before the archive and the one after generation.
                    try { numero = Convert.ToInt32(Api.Prop(esistente, "Number") ?? 0); } catch (Exception) { }
                }
                linguaggioEsistente = Api.Testo(esistente, "ProgrammingLanguage");
                // The source language is the XML's declared language, otherwise "DB" for data
                // blocks, otherwise "SCL". An existing LAD block with an SCL text source is
                // refused.
                string linguaggioSorgente = (xml != null ? xml.Linguaggio : null) ?? (blocco.Tipo == "DATA_BLOCK" ? "DB" : "SCL");
                if (!string.Equals(linguaggioEsistente, linguaggioSorgente, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Conserva il linguaggio del blocco esistente (" + linguaggioEsistente + "). Per KOP/FUP modifica l'export XML fresco, senza riscriverlo in SCL.");
            }

            // The declared number is 0 for a UDT. For XML it comes from the file; for SCL it comes
            // only from a "// BLOCK_NUMBER: n" line read by NumeroDichiarato.
            int numeroScritto = tipoNuovo ? 0 : (xml != null ? xml.Numero : NumeroDichiarato(percorsoSorgente));
            if (numeroScritto > 0)
            {
                // Searches the whole block tree for the same number and block kind. A hit under
                // another name is refused; a hit under the same name is the block being replaced.
                string altro = BloccoConNumero(Api.Prop(software, "BlockGroup"), numeroScritto, blocco.Tipo);
                if (altro != null && !string.Equals(altro, blocco.Nome, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Il numero " + numeroScritto + " dichiarato nel file è già di '" + altro + "'. Rifiutato.");
                // If the existing number is known and the file declares a different positive one,
                // the import is refused. For example, existing FB 12 with the file declaring 15
                // fails here.
                if (esistente != null && numero != 0 && numeroScritto != numero)
                    throw new InvalidOperationException("Il file rinumererebbe '" + blocco.Nome + "' da " + numero + " a " + numeroScritto + ". Una rinumerazione silenziosa passa la compilazione e rompe gli indirizzi assoluti altrove. Rifiutata.");
            }

            // Archivio del progetto prima di toccare niente.
            var archivio = Archivia(api, c.Progetto, cartellaArchivio, blocco.Nome);
            // Copia del blocco esistente, prima della sostituzione.
            var copiaPrima = esistente != null ? CopiaDelBlocco(api, software, esistente, cartellaArchivio, blocco.Nome, xml != null) : null;

            // The external source name carries a local timestamp to the second.
            string nomeSorgente = "Zalvoro_" + blocco.Nome + "_" + DateTime.Now.ToString("yyyyMMddHHmmss");
            object sorgente = null;
            object generati = null;
            using (Finestre f = new Finestre(api, c.Portale))
            {
                object accesso = null;
                object transazione = null;
                bool importato = false;
                // Both are assigned only on the success path inside the try, and read in the
                // result after the finally.
                string numeroRiferimento, linguaggioRiferimento;
                try
                {
                // ExclusiveAccess is taken first, and the transaction is opened from it on the
                // project. The finally releases them in reverse order: transaction, then access.
                accesso = Api.Chiama(c.Portale, "ExclusiveAccess", "Zalvoro sta scrivendo il blocco " + blocco.Nome + " — non toccare TIA finché non finisce.");
                transazione = Api.Chiama(accesso, "Transaction", c.Progetto, "Zalvoro: import di " + blocco.Nome);
                if(tipoNuovo) VerificaTipoNuovo(software,blocco.Nome);
                if (xml != null)
                {
                    // XML imports into the Blocks composition that already holds the block, so it
                    // stays in its group. A new block goes to the root Blocks. Override is used
                    // only when replacing.
                    var gruppo = ComposizioneDelBlocco(Api.Prop(software, "BlockGroup"), blocco.Nome) ?? Api.Prop(Api.Prop(software, "BlockGroup"), "Blocks");
                    var importOpt = Enum.Parse(api.Tipo("Siemens.Engineering.ImportOptions"), esistente == null ? "None" : "Override");
                    generati = Api.Chiama(gruppo, "Import", new FileInfo(percorsoSorgente), importOpt);
                }
                else
                {
                    // SCL path: a temporary external source is created from the file and blocks
                    // are generated from it. The source object is deleted before the commit.
                    var sourceGroup = Api.Prop(Api.Prop(software, "ExternalSourceGroup"), "ExternalSources");
                    sorgente = Api.Chiama(sourceGroup, "CreateFromFile", nomeSorgente, percorsoSorgente);
                    if (sorgente == null)
                        throw new InvalidOperationException("TIA non ha creato la sorgente esterna dal file.");
                    var opt = Enum.Parse(api.Tipo("Siemens.Engineering.SW.ExternalSources.GenerateBlockOption"), "None");
                    generati = Api.Chiama(sorgente, "GenerateBlocksFromSource", opt);
                }

                // Looks the object up again inside the transaction, in TypeGroup for a UDT or
                // BlockGroup otherwise. Nothing is committed if it is missing.
                object nuovoAttesa = tipoNuovo ? CercaTipo(Api.Prop(software,"TypeGroup"),blocco.Nome) : Programma.CercaBlocco(Api.Prop(software, "BlockGroup"), blocco.Nome);
                if (nuovoAttesa == null)
                    throw new InvalidOperationException("Dopo la generazione il blocco '" + blocco.Nome + "' non c'è. Niente è stato confermato.");

                if(tipoNuovo) {
                    // For a UDT, the generated list must hold exactly one PlcType with the
                    // expected name, and the object found by name must also be a PlcType.
                    var creati=Api.Elenco(generati).ToList();
                    var plcType=api.Tipo("Siemens.Engineering.SW.Types.PlcType");
                    if(creati.Count!=1 || !plcType.IsInstanceOfType(creati[0]) || !string.Equals(Api.Testo(creati[0],"Name"),blocco.Nome,StringComparison.OrdinalIgnoreCase) || !plcType.IsInstanceOfType(nuovoAttesa))
                        throw new InvalidOperationException("La sorgente TYPE non ha generato soltanto l'UDT atteso. La transazione non viene confermata.");
                }
                int numeroNuovo = 0;
                try { numeroNuovo = Convert.ToInt32(Api.Prop(nuovoAttesa, "Number") ?? 0); } catch (Exception) { }
                // Renumbering is checked after generation as well. For example, existing 12
                // regenerated as 13 throws, and the transaction is disposed without commit.
                if (esistente != null && numero != 0 && numeroNuovo != numero)
                    throw new InvalidOperationException("Il blocco è stato rinumerato da " + numero + " a " + numeroNuovo + ". Non confermo: gli indirizzi assoluti altrove punterebbero a un numero che non esiste più.");

                numeroRiferimento = tipoNuovo ? "" : numeroNuovo.ToString();
                linguaggioRiferimento = tipoNuovo ? "UDT" : Api.Testo(nuovoAttesa, "ProgrammingLanguage");

                // La sorgente non serve più. Viene eliminata prima del commit, mentre la
                // transazione è ancora aperta e può tornare indietro.
                try { Api.Chiama(sorgente, "Delete"); sorgente = null; } catch (Exception) { }
                // CommitOnDispose only marks the transaction. The commit happens when the finally
                // disposes it through LiberaDicendolo, which turns a failing dispose into an
                // explicit error.
                Api.Chiama(transazione, "CommitOnDispose");
                importato = true;
                }
                finally
                {
                    // On failure the source is deleted best-effort and the transaction is disposed
                    // without commit, ignoring errors. The inner finally always releases the
                    // exclusive access.
                    if (!importato && sorgente != null)
                    {
                        try { Api.Chiama(sorgente, "Delete"); } catch (Exception) { }
                    }
                    try {
                        if (importato) LiberaDicendolo(transazione, "la conferma della scrittura");
                        else Libera(transazione);
                    } finally { Libera(accesso); }
                }

                // Rileggo quello che è davvero nel progetto, dopo la conferma.
                var nuovo = tipoNuovo ? CercaTipo(Api.Prop(software,"TypeGroup"),blocco.Nome) : Programma.CercaBlocco(Api.Prop(software, "BlockGroup"), blocco.Nome);
                // The object is read back after commit and release. A missing one is reported
                // rather than treated as written.
                if (nuovo == null)
                    throw new InvalidOperationException("La conferma è passata ma il blocco '" + blocco.Nome + "' non si ritrova nel progetto. Non dichiaro scritto un blocco che non riesco a rileggere: guarda TIA prima di ricompilare.");
                string exportChiuso=null; object tipoChiusura=null;
                if(tipoNuovo) {
                    // A new UDT gets a targeted compile through the ICompilable service and then
                    // an XML export with defaults. Because the commit already happened, any
                    // failure tells the caller not to repeat the import.
                    exportChiuso=Path.Combine(cartellaArchivio,"udt-importato-"+Guid.NewGuid().ToString("N")+".xml");
                    try {
                        var gestione=api.Servizio(nuovo,"Siemens.Engineering.Compiler.ICompilable");
                        if(gestione==null) throw new InvalidOperationException("Openness non espone la compilazione mirata di questo UDT.");
                        // A missing ErrorCount counts as 0. The warning count is read the same
                        // way.
                        var r=Api.Chiama(gestione,"Compile"); int errori=Convert.ToInt32(Api.Prop(r,"ErrorCount")??0);
                        var messaggi=MessaggiTipo(Api.Prop(r,"Messages")).ToArray();
                        tipoChiusura=new {stato=Api.Testo(r,"State"),errori,avvisi=Convert.ToInt32(Api.Prop(r,"WarningCount")??0),messaggi};
                        // The JSON sits beside the export, named after it:
                        // "udt-importato-<guid>.xml" becomes
                        // "udt-importato-<guid>.compilazione.json". It is written before the error
                        // check so the evidence exists either way.
                        string manifestChiusura=Path.ChangeExtension(exportChiuso,".compilazione.json");
                        File.WriteAllText(manifestChiusura,new JavaScriptSerializer().Serialize(tipoChiusura),new UTF8Encoding(false));
                        if(errori!=0) throw new InvalidOperationException("La compilazione mirata del tipo ha "+errori+" errori. Prova: "+manifestChiusura);
                        Api.Chiama(nuovo,"Export",new FileInfo(exportChiuso),Enum.Parse(api.Tipo("Siemens.Engineering.ExportOptions"),"WithDefaults"));
                        if(!File.Exists(exportChiuso)||new FileInfo(exportChiuso).Length==0) throw new InvalidOperationException("TIA non ha prodotto un export XML non vuoto.");
                    } catch(Exception e) {
                        throw new InvalidOperationException("L'UDT e' stato creato sulla copia, ma la compilazione mirata o l'export di verifica e' fallito. Non ripetere l'import: rileggi il tipo. Archivio: "+archivio+". "+e.GetBaseException().Message,e);
                    }
                }

                // scritti counts the objects returned by Import or GenerateBlocksFromSource.
                // messaggi holds what Finestre collected during the call.
                return new {
                    blocco = blocco.Nome, tipo = blocco.Tipo, sostituito = esistente != null,
                    numero = esistente != null ? (int?)numero : null, riferimento = numeroRiferimento,
                    linguaggioPrecedente = linguaggioEsistente, linguaggio = linguaggioRiferimento, archivio,
                    copiaPrecedente = copiaPrima, sorgente = exportChiuso, compilazioneTipo = tipoChiusura,
                    scritti = generati == null ? 0 : Api.Elenco(generati).Count(),
                    messaggi = f.Viste.ToArray(), progetto = c.Nome, percorso = vivo
                };
            }
        }


        /// <summary>
        /// Checks in order: the live path of the PID equals the linked path, GuardiaCopia accepts
        /// it, and the session version starts with the loaded major version unless that version is
        /// empty. It returns the live path.
        /// </summary>
        internal static string VerificaCopia(Api api,Programma.Collegamento c,string radiceCopie){string vivo=PercorsoVivo(api,c.Pid);if(!StessoFile(vivo,c.Percorso))throw new InvalidOperationException("La sessione TIA ha cambiato progetto: rileggi PID e percorso prima di scrivere.");GuardiaCopia(vivo,radiceCopie);string v=VersioneDi(api,c.Pid);if(v.Length>0 && !v.StartsWith(api.Versione.Split('.')[0],StringComparison.Ordinal))throw new InvalidOperationException("Versione TIA della sessione diversa dal ponte: scrittura non qualificata.");return vivo;}
        /// <summary>
        /// Depth-first search with case-insensitive names. It checks a group's own Types before its
        /// subgroups and returns the first match, or null, including for a null group.
        /// </summary>
        internal static object CercaTipo(object gruppo,string nome){if(gruppo==null)return null;foreach(object t in Api.Elenco(Api.Prop(gruppo,"Types"))) if(string.Equals(Api.Testo(t,"Name"),nome,StringComparison.OrdinalIgnoreCase))return t;foreach(object g in Api.Elenco(Api.Prop(gruppo,"Groups"))) {object t=CercaTipo(g,nome);if(t!=null)return t;}return null;}
        /// <summary>
        /// Flattens the compiler message tree depth-first, each parent before its children, keeping
        /// state, path and description.
        /// </summary>
        static IEnumerable<object> MessaggiTipo(object messaggi){foreach(object m in Api.Elenco(messaggi)){yield return new {stato=Api.Testo(m,"State"),percorso=Api.Testo(m,"Path"),descrizione=Api.Testo(m,"Description")};foreach(object c in MessaggiTipo(Api.Prop(m,"Messages")))yield return c;}}
        /// <summary>
        /// Checks in order: TypeGroup must exist, no type may have the name, and no block may have
        /// it either.
        /// </summary>
        static void VerificaTipoNuovo(object software,string nome){
            object tipi=Api.Prop(software,"TypeGroup");
            if(tipi==null) throw new InvalidOperationException("La CPU non espone TypeGroup: la creazione UDT non e' qualificata.");
            if(CercaTipo(tipi,nome)!=null) throw new InvalidOperationException("L'UDT esiste gia: questo import crea nuovi tipi di dato (UDT), non sostituisce tipi con dipendenze, valori di avvio e ritenzione da preservare.");
            if(Programma.CercaBlocco(Api.Prop(software,"BlockGroup"),nome)!=null) throw new InvalidOperationException("Il nome del nuovo UDT e' gia usato da un blocco PLC. Scegli un nome distinto.");
        }

        // ---------- Cancelli: senza lettera non si scrive la copia di un altro ----------

        /// <summary>La cartella delle copie è il lucchetto: nasce vuota, e finché qualcuno non ci mette
        /// dentro un progetto Zalvoro non scrive nessun progetto. Il file del progetto non porta scritto
        /// se è l'originale dell'impianto o una copia — solo lo sa chi l'ha fatto.</summary>
        static void GuardiaCopia(string progetto, string radice) {
            // With no root declared, every write is refused.
            if (string.IsNullOrWhiteSpace(radice))
                throw new InvalidOperationException(
                    "La cartella delle copie di lavoro non è dichiarata. Finché non lo è, non scrivo in nessun " +
                    "progetto: un file di progetto non porta scritto se è l'originale dell'impianto o una copia.");
            string file, cartella;
            try {
                // Path errors from normalisation or from Copie.SenzaLink on the root or on the
                // project's folder come out as one "invalid paths" error.
                file = Path.GetFullPath(progetto); cartella = Path.GetFullPath(radice).TrimEnd(Path.DirectorySeparatorChar);
                Copie.SenzaLink(cartella); Copie.SenzaLink(Path.GetDirectoryName(file));
            }
            catch (Exception e) { throw new InvalidOperationException("Percorsi non validi: " + e.GetBaseException().Message); }
            string radiceDisco = Path.GetPathRoot(cartella);
            // A drive root would make every project on that drive count as a copy, so it is
            // refused.
            if (radiceDisco != null && string.Equals(cartella, radiceDisco.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("La cartella delle copie è la radice di un'unità (" + radice + "): così ogni progetto su quel disco risulterebbe una copia. Rifiutato.");
            string utente = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (!string.IsNullOrEmpty(utente) && string.Equals(cartella, utente.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("La cartella delle copie è la cartella utente: troppo larga per essere un cancello. Rifiutato.");
            // The project must be strictly inside the root. The added separator stops
            // "D:\Copie2\x.ap20" from passing as a child of "D:\Copie". The comparison ignores
            // case.
            if (!file.StartsWith(cartella + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(
                    "Il progetto aperto ('" + file + "') non sta sotto la cartella delle copie di lavoro ('" +
                    cartella + "'). Scrivere nell'originale di un impianto non si annulla: rifiutato.");
        }

        /// <summary>Il percorso con cui Openness ha aperto davvero questo PID.</summary>
        static string PercorsoVivo(Api api, int pid) {
            // Calls the static no-argument GetProcesses through reflection and matches each
            // process by Id. Failing to read ProjectPath gives an empty string, and a missing PID
            // throws.
            var tipo = api.Tipo("Siemens.Engineering.TiaPortal");
            object processi = tipo.GetMethod("GetProcesses", new Type[0]).Invoke(null, null);
            foreach (object p in Api.Elenco(processi))
                if (Convert.ToInt32(Api.Prop(p, "Id") ?? 0) == pid) {
                    try { object v = Api.Prop(p, "ProjectPath"); return v == null ? "" : v.ToString(); }
                    catch (Exception) { return ""; }
                }
            throw new InvalidOperationException("La sessione TIA con PID " + pid + " non c'è più.");
        }

        /// <summary>Versione di TIA di quella sessione: il ponte non scrive attraverso una Openness di
        /// versione diversa senza dire nulla.</summary>
        static string VersioneDi(Api api, int pid) {
            // Same lookup as PercorsoVivo, but a missing PID returns an empty string instead of
            // throwing, and callers skip the version check on empty.
            var tipo = api.Tipo("Siemens.Engineering.TiaPortal");
            object processi = tipo.GetMethod("GetProcesses", new Type[0]).Invoke(null, null);
            foreach (object p in Api.Elenco(processi))
                if (Convert.ToInt32(Api.Prop(p, "Id") ?? 0) == pid)
                    return Api.Testo(p, "Version");
            return "";
        }

        /// <summary>
        /// Two blank values are still not the same file. Otherwise it compares normalised full
        /// paths ignoring case, and falls back to a raw comparison if normalisation throws.
        /// </summary>
        static bool StessoFile(string a, string b) {
            if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return false;
            try { return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase); }
            catch (Exception) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>Numero dichiarato nel file: senza, TIA assegna il primo libero e si sbaglia.</summary>
        static int NumeroDichiarato(string percorso) {
            // Only the second alternative has a capture group, so attribute braces matched by the
            // first are passed over. The first "// BLOCK_NUMBER: 42" line at line start returns
            // 42. No such line returns 0, and a number too large for int makes int.Parse throw.
            string testo = File.ReadAllText(percorso);
            foreach (Match m in Regex.Matches(testo, @"\{\s*S7_Optimized_Access[^}]*\}|^\s*//\s*BLOCK_NUMBER\s*:\s*(\d+)",
                                RegexOptions.IgnoreCase | RegexOptions.Multiline))
                if (m.Groups.Count > 1 && m.Groups[1].Success) return int.Parse(m.Groups[1].Value);
            return 0;
        }

        /// <summary>
        /// Searches each group's Blocks, then its subgroups, depth-first. A block whose number
        /// cannot be read is skipped. It returns the name of the first block with that number and
        /// kind.
        /// </summary>
        static string BloccoConNumero(object gruppo, int numero, string tipo) {
            if (gruppo == null) return null;
            foreach (object b in Api.Elenco(Api.Prop(gruppo, "Blocks"))) {
                int n = 0;
                try { n = Convert.ToInt32(Api.Prop(b, "Number") ?? 0); } catch (Exception) { continue; }
                if (n == numero && TipoBlocco(b) == tipo) return Api.Testo(b, "Name");
            }
            foreach (object sotto in Api.Elenco(Api.Prop(gruppo, "Groups"))) {
                string trovato = BloccoConNumero(sotto, numero, tipo);
                if (trovato != null) return trovato;
            }
            return null;
        }

        /// <summary>Il gruppo o sottogruppo che contiene davvero questo blocco.</summary>
        static object ComposizioneDelBlocco(object gruppo, string nome) {
            object blocchi = Api.Prop(gruppo, "Blocks");
            if (Api.Elenco(blocchi).Any(b => string.Equals(Api.Testo(b, "Name"), nome, StringComparison.OrdinalIgnoreCase)))
                return blocchi;
            foreach (object sotto in Api.Elenco(Api.Prop(gruppo, "Groups"))) {
                var trovato = ComposizioneDelBlocco(sotto, nome);
                if (trovato != null) return trovato;
            }
            return null;
        }

        /// <summary>
        /// Maps by runtime class name. InstanceDB and GlobalDB both become "DATA_BLOCK", and any
        /// other class, types included, becomes an empty string.
        /// </summary>
        static string TipoBlocco(object blocco) {
            switch (blocco.GetType().Name) {
                case "FB": return "FUNCTION_BLOCK";
                case "FC": return "FUNCTION";
                case "OB": return "ORGANIZATION_BLOCK";
                case "InstanceDB":
                case "GlobalDB": return "DATA_BLOCK";
                default: return "";
            }
        }

        /// <summary>Archivio del progetto completo, suffisso con marca di tempo.
        /// Restituisce il file vero archiviato, non il nome cercato.</summary>
        internal static string Archivia(Api api, object progetto, string cartella, string blocco) {
            if (string.IsNullOrWhiteSpace(cartella))
                throw new InvalidOperationException("Nessuna cartella per l'archivio del progetto: non scrivo senza rete.");
            Directory.CreateDirectory(cartella);
            // The base is "prima-di-<block>-yyyyMMdd-HHmmss" in local time. TIA adds its own
            // extension, so the result is found by prefix.
            string base_ = "prima-di-" + blocco + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
            // Il suffisso esatto lo decide TIA, a seconda della versione: si cerca il file che ha prodotto.
            string percorso;
            try {
                var modo = Enum.Parse(api.Tipo("Siemens.Engineering.ProjectArchivationMode"), "Compressed");
                Api.Chiama(progetto, "Archive", new DirectoryInfo(cartella), base_, modo);
            } catch (Exception e) {
                throw new InvalidOperationException("Archivio del progetto non riuscito (" + e.GetBaseException().Message + "). L'import è annullato: senza archivio non c'è modo di tornare indietro. Spesso basta salvare il progetto in TIA e riprovare.");
            }
            // The newest file starting with the base is taken. Two archives for the same block in
            // the same second share a base, and the later write wins.
            percorso = Directory.GetFiles(cartella, base_ + "*").OrderByDescending(f => new FileInfo(f).LastWriteTimeUtc).FirstOrDefault();
            if (percorso == null || new FileInfo(percorso).Length == 0)
                throw new InvalidOperationException("L'archivio del progetto risulta vuoto o assente. Import annullato.");
            return percorso;
        }

        /// <summary>Copia di sicurezza del blocco esistente, in SCL o XML, prima di sostituirlo.</summary>
        static string CopiaDelBlocco(Api api, object software, object blocco, string cartella, string nome, bool xml = false) {
            Directory.CreateDirectory(cartella);
            // The name uses the same local-time pattern as the project archive, with ".xml" or
            // ".scl" chosen by the source format.
            string path = Path.Combine(cartella, "prima-di-" + nome + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + (xml ? ".xml" : ".scl"));
            try {
                if (xml) Api.Chiama(blocco, "Export", new FileInfo(path), Enum.Parse(api.Tipo("Siemens.Engineering.ExportOptions"), "WithDefaults"));
                else {
                    var eg = Api.Prop(software, "ExternalSourceGroup");
                    var opt = Enum.Parse(api.Tipo("Siemens.Engineering.SW.ExternalSources.GenerateOptions"), "None");
                    // GenerateSource takes an array of IGenerateSource. A one-element array of
                    // that exact element type is built through reflection to hold the block.
                    var arr = Array.CreateInstance(api.Tipo("Siemens.Engineering.SW.ExternalSources.IGenerateSource"), 1);
                    arr.SetValue(blocco, 0);
                    Api.Chiama(eg, "GenerateSource", arr, new FileInfo(path), opt);
                }
            } catch (Exception e) {
                throw new InvalidOperationException("Copia del blocco '" + nome + "' non riuscita (" + e.GetBaseException().Message + "). L'import è annullato: non sostituisco un blocco di cui non ho una copia.");
            }
            // A missing or empty copy aborts the import even if the export call itself raised
            // nothing.
            if (!File.Exists(path) || new FileInfo(path).Length == 0)
                throw new InvalidOperationException("La copia del blocco risulta vuota. Import annullato.");
            return path;
        }


        /// <summary>
        /// Used on failure paths: a null or non-disposable object is ignored, and dispose errors
        /// are swallowed.
        /// </summary>
        static void Libera(object o) {
            var d = o as IDisposable;
            if (d != null) { try { d.Dispose(); } catch (Exception) { } }
        }

        /// <summary>Una chiusura che non va a buon fine NON è neutra: la scrittura può essere
        /// confermata, annullata o a metà. Va detto per quello che è.</summary>
        static void LiberaDicendolo(object o, string cosa) {
            // Null or non-disposable objects return silently. Only a failing dispose is turned
            // into an error, because for a transaction that is where the commit or rollback
            // happens.
            var d = o as IDisposable;
            if (d == null) return;
            try { d.Dispose(); }
            catch (Exception e) {
                throw new InvalidOperationException("TIA ha rifiutato " + cosa + ": " + e.GetBaseException().Message +
                    ". Niente è stato scritto, oppure è stato scritto a metà: guarda il progetto in TIA prima di " +
                    "riprovare. L'archivio fatto prima della scrittura è il punto a cui tornare.", e);
            }
        }

        /// <summary>
        /// Builds and checks a separate candidate project for one GlobalDB plan, without importing
        /// into the linked origin. The origin is archived and the archive retrieved into a new
        /// headless session under the copies root. The proposal is imported there, compiled, saved,
        /// closed, reopened and compared with the plan each time. Then the origin is checked as
        /// unchanged on disk and the manifest is registered in CandidatiDb.
        /// </summary>
        internal static object PreparaCandidatoDb(Api api,Programma.Collegamento origine,string sorgente,string nome,string radice,string cartellaArchivio,string dispositivo,string filePiano){
            GuardiaDati(api,origine,radice);
            // The plan and proposal are opened read-only with FileShare.Read for the whole run, so
            // other readers are allowed but writers are denied while they are checked and copied.
            XDocument piano;using(new FileStream(filePiano,FileMode.Open,FileAccess.Read,FileShare.Read)) using(new FileStream(sorgente,FileMode.Open,FileAccess.Read,FileShare.Read)) using(new Finestre(api,origine.Portale)) using(var accesso=(IDisposable)Api.Chiama(origine.Portale,"ExclusiveAccess","Zalvoro prepara un candidato DB separato")){
                GuardiaDati(api,origine,radice);
                // The origin must read as saved. Nothing is saved automatically.
                object mod=Api.Prop(origine.Progetto,"IsModified"); if(!(mod is bool)||(bool)mod) throw new InvalidOperationException("La copia origine deve essere salvata prima di preparare il candidato DB. Nessun salvataggio automatico eseguito.");
                piano=ContrattoDatiTia.Leggi(filePiano);ContrattoDatiTia.Cambi(piano);
                Programma.Cpu cpu=Programma.CpuScelta(origine,dispositivo);
                // The plan binds to the origin project file, CPU id, article number, firmware, the
                // full Openness version and the DB name. Any difference refuses it.
                if(!StessoFile((string)piano.Root.Attribute("progetto"),origine.Percorso)||(string)piano.Root.Attribute("cpu")!=cpu.Id||(string)piano.Root.Attribute("articolo")!=cpu.Articolo||(string)piano.Root.Attribute("firmware")!=cpu.Firmware||(string)piano.Root.Attribute("tia")!=api.Versione||(string)piano.Root.Attribute("blocco")!=nome) throw new InvalidOperationException("Piano legato a un altro progetto, CPU, versione TIA o DB.");
                // The proposal's file hash must still equal the one recorded when the plan was
                // made.
                if(ContrattoDatiTia.HashFile(sorgente)!=(string)piano.Root.Attribute("sha256Proposta")) throw new InvalidOperationException("Contenuto della proposta cambiato dopo il piano.");
                // A new "cand-<guid>" evidence folder receives copies of the proposal and plan.
                // Later steps work only from these copies.
                string cartella=Path.Combine(cartellaArchivio,"cand-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(cartella);
                string prop=Path.Combine(cartella,"proposta.xml");File.Copy(sorgente,prop);
                string qualifica=Path.Combine(cartella,"piano.xml");File.Copy(filePiano,qualifica);
                string hashQualifica=ContrattoDatiTia.HashFile(filePiano);
                using(new FileStream(prop,FileMode.Open,FileAccess.Read,FileShare.Read)){
                    // The copied proposal is locked, re-parsed and re-hashed. It must describe a
                    // GlobalDB with exactly the planned name and content.
                    var p=BloccoXml.Leggi(prop);if(p.Classe!="GlobalDB"||p.Nome!=nome||ContrattoDatiTia.HashFile(prop)!=(string)piano.Root.Attribute("sha256Proposta"))throw new InvalidOperationException("Snapshot diverso dal solo GlobalDB pianificato.");
                    var origineObj=Programma.CercaBlocco(Api.Prop(cpu.Software,"BlockGroup"),nome);if(origineObj==null||origineObj.GetType().Name!="GlobalDB")throw new InvalidOperationException("Il piano richiede un GlobalDB esistente.");
                    // Exports the live origin DB and checks the proposal against it and the plan.
                    // ConfrontaCpu with a null target then requires every block and type to match
                    // the plan. Single picks the GlobalDB's inventory key and throws if there is
                    // not exactly one. Last, the origin is archived under a random "cand-" base.
                    string prima=ExportDati(api,origineObj,cartella,"origine-prima");XDocument proposta=ContrattoDatiTia.Leggi(prop);ContrattoDatiTia.VerificaProposta(ContrattoDatiTia.Leggi(prima),proposta,piano);ConfrontaCpu(api,cpu.Software,piano,Path.Combine(cartella,"origine-cpu-prima"),null,null);string target=TuttiDati(cpu.Software).Single(x=>x.Oggetto.GetType().Name=="GlobalDB"&&Api.Testo(x.Oggetto,"Name")==nome).Chiave;string ha=Archivia(api,origine.Progetto,cartellaArchivio,"cand-"+Guid.NewGuid().ToString("N").Substring(0,8));
                    using(new FileStream(ha,FileMode.Open,FileAccess.Read,FileShare.Read)){
                        // r0 snapshots the origin's files. hp is the contract hash of the
                        // proposal, which the target DB must match after import. The candidate
                        // folder "Candidato_<12 hex>" under the copies root must not exist yet.
                        var r0=RevisionePersistenteDb(origine.Percorso);string hp=ContrattoDatiTia.HashContratto(proposta);string dossier=Path.Combine(Path.GetFullPath(radice),"Candidato_"+Guid.NewGuid().ToString("N").Substring(0,12));Copie.SenzaLink(dossier);
                        if(Directory.Exists(dossier)||File.Exists(dossier)) throw new InvalidOperationException("Destinazione candidato gia esistente.");
                        object istanza=null,compile=null;string percorso=null,export=null;bool committed=false;
                        // A second portal without user interface retrieves the archive into the
                        // candidate folder. The retrieved project must lie inside that folder.
                        try{istanza=Activator.CreateInstance(api.Tipo("Siemens.Engineering.TiaPortal"),new object[]{Enum.Parse(api.Tipo("Siemens.Engineering.TiaPortalMode"),"WithoutUserInterface")});using(new Finestre(api,istanza)){
                            var ps=Api.Chiama(Api.Prop(istanza,"Projects"),"Retrieve",new FileInfo(ha),new DirectoryInfo(dossier));
                            percorso=Api.Testo(ps,"Path");
                            if(!Path.GetFullPath(percorso).StartsWith(Path.GetFullPath(dossier)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Retrieve ha restituito un progetto fuori dalla destinazione del candidato.");
                            // The candidate gets its own Collegamento with the headless PID, so
                            // GuardiaDati checks it exactly as it checks the origin.
                            var sessione=new Programma.Collegamento{Portale=istanza,Progetto=ps,Pid=Convert.ToInt32(Api.Prop(Api.Chiama(istanza,"GetCurrentProcess"),"Id")),Percorso=percorso,Nome=Api.Testo(ps,"Name")};
                            using(var aCand=(IDisposable)Api.Chiama(istanza,"ExclusiveAccess","Zalvoro verifica il candidato DB")){
                                GuardiaDati(api,sessione,radice);Programma.Cpu cand=Programma.CpuScelta(sessione,cpu.Id);if(cand.Articolo!=cpu.Articolo||cand.Firmware!=cpu.Firmware)throw new InvalidOperationException("CPU del candidato differente dall'origine.");
                                // Before the import, the candidate's whole CPU must equal the
                                // plan. The import inside a transaction must produce exactly one
                                // GlobalDB with the name. LiberaDicendolo reports a failing
                                // dispose for commit and rollback alike.
                                ConfrontaCpu(api,cand.Software,piano,Path.Combine(cartella,"candidato-cpu-prima"),null,null);object tx=null;bool ok=false;try{tx=Api.Chiama(aCand,"Transaction",ps,"Zalvoro: valori iniziali sul solo candidato DB");object gruppo=ComposizioneDelBlocco(Api.Prop(cand.Software,"BlockGroup"),nome);var generati=Api.Elenco(Api.Chiama(gruppo,"Import",new FileInfo(prop),Enum.Parse(api.Tipo("Siemens.Engineering.ImportOptions"),"Override"))).ToArray();if(generati.Length!=1||Api.Testo(generati[0],"Name")!=nome||generati[0].GetType().Name!="GlobalDB")throw new InvalidOperationException("Import candidato diverso dal solo GlobalDB pianificato.");Api.Chiama(tx,"CommitOnDispose");ok=true;}finally{LiberaDicendolo(tx,ok?"la conferma sul solo candidato DB":"l'annullamento sul solo candidato DB");}
                                // committed records that the candidate project was changed, and is
                                // written into the rejection file if a later step fails.
                                committed=true;
                                var compilatore=api.Servizio(cand.Software,"Siemens.Engineering.Compiler.ICompilable");
                                if(compilatore==null) throw new InvalidOperationException("Compilazione software CPU non disponibile sul candidato.");
                                // A compile result without ErrorCount is refused rather than read
                                // as zero.
                                var r=Api.Chiama(compilatore,"Compile");object erroriRaw=Api.Prop(r,"ErrorCount");if(erroriRaw==null)throw new InvalidOperationException("Compilazione candidato senza conteggio errori osservabile.");
                                int errori=Convert.ToInt32(erroriRaw);compile=new{stato=Api.Testo(r,"State"),errori,avvisi=Convert.ToInt32(Api.Prop(r,"WarningCount")??0),messaggi=MessaggiTipo(Api.Prop(r,"Messages")).ToArray()};
                                // The compile evidence is written before the error check, so a
                                // failing compile still leaves its messages in the folder.
                                File.WriteAllText(Path.Combine(cartella,"compilazione-candidato.json"),new JavaScriptSerializer().Serialize(compile));if(errori!=0)throw new InvalidOperationException("Compilazione candidato con "+errori+" errori.");
                                // After compile, every object must equal its planned hash except
                                // the target, which must equal hp.
                                ConfrontaCpu(api,cand.Software,piano,Path.Combine(cartella,"candidato-cpu-compilato"),target,hp);export=ExportDati(api,Programma.CercaBlocco(Api.Prop(cand.Software,"BlockGroup"),nome),cartella,"candidato-compilato");
                                Api.Chiama(ps,"Save");
                            }
                            // Closing and reopening from disk checks that the saved candidate, not
                            // only the in-memory one, still matches the plan.
                            Api.Chiama(ps,"Close");sessione.Progetto=Api.Chiama(Api.Prop(istanza,"Projects"),"Open",new FileInfo(percorso));
                            using(var aCand=(IDisposable)Api.Chiama(istanza,"ExclusiveAccess","Zalvoro verifica il candidato DB riaperto")){GuardiaDati(api,sessione,radice);Programma.Cpu vivo=Programma.CpuScelta(sessione,cpu.Id);ConfrontaCpu(api,vivo.Software,piano,Path.Combine(cartella,"candidato-cpu-riaperto"),target,hp);export=ExportDati(api,Programma.CercaBlocco(Api.Prop(vivo.Software,"BlockGroup"),nome),cartella,"candidato-riaperto");}
                            Api.Chiama(sessione.Progetto,"Close");
                        }
                        }catch(Exception e){File.WriteAllText(Path.Combine(cartella,"candidato-rifiutato.json"),new JavaScriptSerializer().Serialize(new{percorso,committed,qualificato=false,motivo=e.GetBaseException().Message}));throw new InvalidOperationException("Candidato DB non adottabile. La copia collegata non e' stata importata o salvata. Prove: "+cartella+". "+e.GetBaseException().Message,e);}finally{IDisposable d=istanza as IDisposable;if(d!=null)d.Dispose();}
                        // After the headless portal is disposed, the origin must still be saved
                        // and its files byte-identical to r0, and its CPU must still match the
                        // plan. r2 then snapshots the candidate's saved files.
                        GuardiaDati(api,origine,radice);mod=Api.Prop(origine.Progetto,"IsModified");if(!(mod is bool)||(bool)mod||!StessaRevisioneDb(r0,RevisionePersistenteDb(origine.Percorso)))throw new InvalidOperationException("La revisione origine e' cambiata: candidato non adottabile.");ConfrontaCpu(api,cpu.Software,piano,Path.Combine(cartella,"origine-cpu-dopo"),null,null);var r2=RevisionePersistenteDb(percorso);
                        var verificato=new{stato="candidato_verificato_non_adottato",manifest=Path.Combine(cartella,"candidato-verificato.json"),blocco=nome,cpu=cpu.Id,origine=origine.Percorso,candidato=percorso,piano=qualifica,proposta=prop,hashPiano=hashQualifica,hashProposta=ContrattoDatiTia.HashFile(prop),archivio=ha,hashArchivio=ContrattoDatiTia.HashFile(ha),hashPrima=ContrattoDatiTia.HashContratto(prima),hashCompletoTarget=hp,exportCandidato=export,compilazione=compile,revisioneOrigine=r0,revisioneCandidato=r2,exportOrigineLettoNonComposto=true,pianoLegatoCandidato=true,verificaRuntime="non osservati",altreIstanze="non acquisiti"};
                        // The plan copy must still hash as it did when copied, otherwise nothing
                        // is registered.
                        if(ContrattoDatiTia.HashFile(qualifica)!=hashQualifica)throw new InvalidOperationException("Snapshot piano cambiato durante la preparazione candidato.");
                        string manifestPath=Path.Combine(cartella,"candidato-verificato.json");
                        string manifestTesto=new JavaScriptSerializer().Serialize(verificato);
                        // The manifest is encoded as UTF-8 without BOM, and the registered hash is
                        // taken over exactly the bytes then written.
                        var manifestBytes=new UTF8Encoding(false).GetBytes(manifestTesto);
                        string manifestHash;using(SHA256 sha=SHA256.Create())manifestHash=BitConverter.ToString(sha.ComputeHash(manifestBytes)).Replace("-","").ToLowerInvariant();
                        File.WriteAllBytes(manifestPath,manifestBytes);
                        // CandidatiDb.Add throws on an existing key. The manifest path sits in a
                        // freshly created GUID folder.
                        CandidatiDb.Add(manifestPath,new CandidatoDbVerificato{Manifest=manifestPath,HashManifest=manifestHash,Piano=qualifica,HashPiano=hashQualifica,Proposta=prop,HashProposta=ContrattoDatiTia.HashFile(prop),Percorso=percorso,Origine=origine.Percorso,PidOrigine=origine.Pid,Cpu=cpu.Id,Nome=nome,Target=target,HashTarget=hp,RevisioneOrigine=r0,RevisioneCandidato=r2});
                        return verificato;
                    }
                }
            }
        }

        /// <summary>
        /// Opens the verified candidate in a new headless portal and returns that session, still
        /// open, once origin and candidate both match what PreparaCandidatoDb recorded. The origin
        /// is checked again just before returning.
        /// </summary>
        internal static Programma.Collegamento AdottaCandidatoDb(Api api,Programma.Collegamento origine,string manifest,string radice,string dossier){
            GuardiaDati(api,origine,radice);
            manifest=Path.GetFullPath(manifest);
            CandidatoDbVerificato c;
            // Only a candidate registered in this process is accepted, keyed by the full manifest
            // path.
            if(!CandidatiDb.TryGetValue(manifest,out c)) throw new InvalidOperationException("Candidato non registrato in questo ponte: prepararlo e qualificarlo nuovamente. Un manifest esterno o di una sessione precedente non autorizza l'adozione.");
            // The origin must be the same file and the same PID as at preparation.
            if(!StessoFile(c.Origine,origine.Percorso)||c.PidOrigine!=origine.Pid)throw new InvalidOperationException("La sessione origine del candidato e' cambiata. Nessuna adozione eseguita.");
            object candidato=null;bool ok=false;Programma.Collegamento risultato=null;
            try{
            // The manifest, plan and proposal are held read-only with FileShare.Read while their
            // hashes are compared.
            using(new FileStream(manifest,FileMode.Open,FileAccess.Read,FileShare.Read))
            using(new FileStream(c.Piano,FileMode.Open,FileAccess.Read,FileShare.Read))using(new FileStream(c.Proposta,FileMode.Open,FileAccess.Read,FileShare.Read))
            using(new Finestre(api,origine.Portale))using(var accesso=(IDisposable)Api.Chiama(origine.Portale,"ExclusiveAccess","Zalvoro verifica l'origine prima di adottare il candidato DB")){
                GuardiaDati(api,origine,radice);
                if(ContrattoDatiTia.HashFile(manifest)!=c.HashManifest||ContrattoDatiTia.HashFile(c.Piano)!=c.HashPiano||ContrattoDatiTia.HashFile(c.Proposta)!=c.HashProposta)throw new InvalidOperationException("Manifest, piano o proposta del candidato modificati: adozione rifiutata.");
                // The origin must read as saved, and its project file and .plf files must hash as
                // in the recorded snapshot.
                object modOrigine=Api.Prop(origine.Progetto,"IsModified");if(!(modOrigine is bool)||(bool)modOrigine||!StessaRevisioneDb(c.RevisioneOrigine,RevisionePersistenteDb(origine.Percorso)))throw new InvalidOperationException("Revisione origine cambiata o modifiche non salvate: adozione rifiutata.");
                // The candidate's files on disk must also be unchanged since preparation, before
                // it is opened.
                if(!StessaRevisioneDb(c.RevisioneCandidato,RevisionePersistenteDb(c.Percorso)))throw new InvalidOperationException("Revisione del candidato modificata: adozione rifiutata.");
                var piano=ContrattoDatiTia.Leggi(c.Piano);string cartella=Path.Combine(dossier,"adotta-"+Guid.NewGuid().ToString("N"));
                // Rilegge l'origine vivo e concorda l'intero piano con il manifest prima di cambiare sessione.
                Programma.Cpu cpu=Programma.CpuScelta(origine,c.Cpu);ConfrontaCpu(api,cpu.Software,piano,Path.Combine(cartella,"origine-cpu"),null,null);
                candidato=Activator.CreateInstance(api.Tipo("Siemens.Engineering.TiaPortal"),new object[]{Enum.Parse(api.Tipo("Siemens.Engineering.TiaPortalMode"),"WithoutUserInterface")});
                using(new Finestre(api,candidato)){
                var p=Api.Chiama(Api.Prop(candidato,"Projects"),"Open",new FileInfo(c.Percorso));
                // Posseduto marks the new session as owned by the bridge. Its path comes from what
                // Openness reports for the opened project.
                var sessione=new Programma.Collegamento{Portale=candidato,Progetto=p,Posseduto=true,Pid=Convert.ToInt32(Api.Prop(Api.Chiama(candidato,"GetCurrentProcess"),"Id")),Percorso=Api.Testo(p,"Path"),Nome=Api.Testo(p,"Name")};
                using(var aCand=(IDisposable)Api.Chiama(candidato,"ExclusiveAccess","Zalvoro rilegge il candidato prima del cambio sessione")){
                    GuardiaDati(api,sessione,radice);
                    // Refuses if the opened path differs, IsModified is unreadable or true, or the
                    // candidate files changed while opening.
                    bool da=!StessoFile(sessione.Percorso,c.Percorso)||!(Api.Prop(p,"IsModified") is bool)||(bool)Api.Prop(p,"IsModified")||!StessaRevisioneDb(c.RevisioneCandidato,RevisionePersistenteDb(c.Percorso));
                    if(da)throw new InvalidOperationException("Candidato cambiato durante l'apertura: nessuna adozione.");
                    // The candidate CPU must match the origin's article number and firmware. Its
                    // contracts must equal the plan, with the target equal to the recorded hash.
                    Programma.Cpu cand=Programma.CpuScelta(sessione,c.Cpu);if(cand.Articolo!=cpu.Articolo||cand.Firmware!=cpu.Firmware)throw new InvalidOperationException("Identita CPU del candidato differente dall'origine.");ConfrontaCpu(api,cand.Software,piano,Path.Combine(cartella,"candidato-cpu"),c.Target,c.HashTarget);
                    // Controllo finale dell'origine prima del cambio sessione.
                    GuardiaDati(api,origine,radice);object modFinale=Api.Prop(origine.Progetto,"IsModified");
                    // The origin is checked again after the candidate checks, so a change made
                    // meanwhile still stops adoption.
                    if(!(modFinale is bool)||(bool)modFinale||!StessaRevisioneDb(c.RevisioneOrigine,RevisionePersistenteDb(origine.Percorso)))throw new InvalidOperationException("Origine cambiata durante apertura candidato: nessuna adozione.");
                }
                // The adoption evidence records both sessions and notes that the candidate stays
                // open.
                File.WriteAllText(Path.Combine(cartella,"adozione-verificata.json"),new JavaScriptSerializer().Serialize(new{origine=origine.Percorso,pidOrigine=origine.Pid,candidato=sessione.Percorso,pidCandidato=sessione.Pid,manifest=manifest,hashManifest=c.HashManifest,restaApertoCandidato=true}));
                risultato=sessione;}
            }
            // The entry is removed only after success, so each manifest can be adopted once. On
            // failure the finally disposes the headless portal; on success the caller owns it.
            CandidatiDb.Remove(manifest);ok=true;return risultato;
            }finally{if(!ok)(candidato as IDisposable)?.Dispose();}
        }

        /// <summary>
        /// Snapshots the project file plus every .plf file under the project's folder, recursively,
        /// in ordinal order. Each is hashed through a ReadWrite-shared stream. It throws unless the
        /// project file and at least one .plf are present.
        /// </summary>
        static Dictionary<string,string> RevisionePersistenteDb(string progetto){string radice=Path.GetDirectoryName(Path.GetFullPath(progetto));Copie.SenzaLink(radice);var file=Directory.GetFiles(radice,"*",SearchOption.AllDirectories).Where(x=>string.Equals(x,progetto,StringComparison.OrdinalIgnoreCase)||Path.GetExtension(x).Equals(".plf",StringComparison.OrdinalIgnoreCase)).OrderBy(x=>x,StringComparer.Ordinal).ToArray();if(!file.Contains(progetto,StringComparer.OrdinalIgnoreCase)||!file.Any(x=>Path.GetExtension(x).Equals(".plf",StringComparison.OrdinalIgnoreCase)))throw new InvalidOperationException("Revisione persistente del progetto non osservabile.");var d=new Dictionary<string,string>(StringComparer.Ordinal);foreach(string f in file){Copie.SenzaLink(Path.GetDirectoryName(f));using(var s=new FileStream(f,FileMode.Open,FileAccess.Read,FileShare.ReadWrite))using(var sha=SHA256.Create())d.Add(f,BitConverter.ToString(sha.ComputeHash(s)).Replace("-","").ToLowerInvariant());}return d;}
        /// <summary>
        /// Equal only when both hold the same number of paths and every path in the first has the
        /// same hash in the second.
        /// </summary>
        static bool StessaRevisioneDb(Dictionary<string,string> prima,Dictionary<string,string> dopo){return prima.Count==dopo.Count&&prima.All(x=>dopo.TryGetValue(x.Key,out var h)&&h==x.Value);}
        sealed class OggettoDati{public string Chiave;public object Oggetto;}
        /// <summary>
        /// Builds keys from composition, group path and name. A block "Motore" in group "Assi"
        /// gives "Blocks:/Assi/Motore", and a root type "T1" gives "Types:/T1".
        /// </summary>
        static IEnumerable<OggettoDati> OggettiDati(object gruppo,string composizione,string percorso){foreach(object x in Api.Elenco(Api.Prop(gruppo,composizione)))yield return new OggettoDati{Chiave=composizione+":"+percorso+"/"+Api.Testo(x,"Name"),Oggetto=x};foreach(object g in Api.Elenco(Api.Prop(gruppo,"Groups")))foreach(var x in OggettiDati(g,composizione,percorso+"/"+Api.Testo(g,"Name")))yield return x;}
        /// <summary>
        /// All blocks and types together, sorted by key with ordinal order, so plan and live
        /// inventory line up position by position.
        /// </summary>
        static OggettoDati[] TuttiDati(object software){return OggettiDati(Api.Prop(software,"BlockGroup"),"Blocks","").Concat(OggettiDati(Api.Prop(software,"TypeGroup"),"Types","")).OrderBy(x=>x.Chiave,StringComparer.Ordinal).ToArray();}
        static string ExportDati(Api api,object oggetto,string cartella,string etichetta){
            // A protected object cannot be exported, so its contract cannot be observed and the
            // plan is refused.
            object prot=Api.Prop(oggetto,"IsKnowHowProtected");if(prot is bool && (bool)prot)throw new InvalidOperationException("Contratto non osservabile: blocco protetto "+Api.Testo(oggetto,"Name")+". Piano dati rifiutato.");
            Directory.CreateDirectory(cartella);string file=Path.Combine(cartella,etichetta+".xml");
            Api.Chiama(oggetto,"Export",new FileInfo(file),Enum.Parse(api.Tipo("Siemens.Engineering.ExportOptions"),"WithDefaults"));
            // The export must exist with non-zero length, and its path is returned.
            if(!File.Exists(file)||new FileInfo(file).Length<=0)throw new InvalidOperationException("Export dati assente: "+file);return file;
        }
        /// <summary>
        /// Data writes add one more rule to VerificaCopia: the loaded Openness major version must
        /// be exactly "20".
        /// </summary>
        static void GuardiaDati(Api api,Programma.Collegamento c,string radice){VerificaCopia(api,c,radice);if(api.Versione.Split('.')[0]!="20")throw new InvalidOperationException("Aggiornamento DB esistente disponibile soltanto con Openness V20 qualificata.");}
        /// <summary>
        /// Writes only files: the current DB export, the proposal, an export and hash of every
        /// block and type in the CPU, and the plan that binds them. The TIA project is not changed.
        /// </summary>
        public static object PianificaDb(Api api,Programma.Collegamento c,string nome,string modificheJson,string cartella,string radice,string dispositivo){
            GuardiaDati(api,c,radice);
            // The JSON is an object mapping member path to new start value as a string.
            var modifiche=new JavaScriptSerializer().Deserialize<Dictionary<string,string>>(modificheJson);
            // The plan folder must not exist yet, so an earlier plan is never mixed with a new
            // one.
            if(Directory.Exists(cartella))throw new InvalidOperationException("La cartella del piano deve essere nuova.");Directory.CreateDirectory(cartella);
            using(new Finestre(api,c.Portale))using(var accesso=(IDisposable)Api.Chiama(c.Portale,"ExclusiveAccess","Zalvoro acquisisce il contratto DB e i consumatori offline")){
                GuardiaDati(api,c,radice);Programma.Cpu cpu=Programma.CpuScelta(c,dispositivo);object software=cpu.Software;
                // Only an existing GlobalDB is accepted. The name is then taken from TIA, so the
                // plan records its exact casing.
                object dbObj=Programma.CercaBlocco(Api.Prop(software,"BlockGroup"),nome);if(dbObj==null||dbObj.GetType().Name!="GlobalDB")throw new InvalidOperationException("Piano disponibile soltanto per GlobalDB esistenti, non InstanceDB o UDT.");nome=Api.Testo(dbObj,"Name");
                // ContrattoDatiTia.Proponi applies the changes to the current export, and the
                // result is saved as proposta.xml in the plan folder.
                var prima=ContrattoDatiTia.Leggi(ExportDati(api,dbObj,cartella,"prima"));var proposta=ContrattoDatiTia.Proponi(prima,modifiche);string file=Path.Combine(cartella,"proposta.xml");proposta.Save(file);
                var membri=ContrattoDatiTia.Membri(prima);
                var contratti=new XElement("ContrattiCpu");int contatore=0;
                // Each object in sorted key order is exported as cpu-00001.xml, cpu-00002.xml and
                // so on. Its key, contract hash and file name are recorded.
                foreach(var entry in TuttiDati(software)){string exp=ExportDati(api,entry.Oggetto,cartella,"cpu-"+(++contatore).ToString("D5"));contratti.Add(new XElement("Oggetto",new XAttribute("chiave",entry.Chiave),new XAttribute("hash",ContrattoDatiTia.HashContratto(exp)),new XAttribute("file",Path.GetFileName(exp))));}
                // The root binds project, CPU id, article, firmware, Openness version, DB name,
                // current contract hash and proposal file hash. Each Membro records datatype,
                // whether a start value existed, the old value and the new one.
                var doc=new XDocument(new XElement("PianoImportDati",new XAttribute("versione","1"),new XAttribute("progetto",c.Percorso),new XAttribute("cpu",cpu.Id),new XAttribute("articolo",cpu.Articolo),new XAttribute("firmware",cpu.Firmware),new XAttribute("tia",api.Versione),new XAttribute("blocco",nome),new XAttribute("hashPrima",ContrattoDatiTia.HashContratto(prima)),new XAttribute("sha256Proposta",ContrattoDatiTia.HashFile(file)),
                    new XElement("Modifiche",modifiche.Select(x=>new XElement("Membro",new XAttribute("percorso",x.Key),new XAttribute("tipo",(string)membri[x.Key].Attribute("Datatype")??""),new XAttribute("primaPresente",membri[x.Key].Elements().Any(y=>y.Name.LocalName=="StartValue")),new XElement("Prima",membri[x.Key].Elements().FirstOrDefault(y=>y.Name.LocalName=="StartValue")?.Value??""),new XElement("Dopo",x.Value)))),contratti));
                string manifest=Path.Combine(cartella,"piano.xml");doc.Save(manifest);return new{blocco=nome,cpu=cpu.Id,proposta=file,piano=manifest,sha256Proposta=ContrattoDatiTia.HashFile(file),sha256Piano=ContrattoDatiTia.HashFile(manifest),hashStruttura=ContrattoDatiTia.HashContratto(prima),modifiche=modifiche,contratti=contatore,limite="Piano acquisito; TIA non modificato. Tutti i dati non pianificati devono restare identici. Nessuna attestazione dello stato runtime o dei consumatori esterni HMI."};
            }
        }
        /// <summary>
        /// The live keys must equal the plan's keys in ordinal order, so no object may be added,
        /// removed or renamed. Each object is exported again and hashed. With a target key, that
        /// one object must equal hashTarget instead of its planned hash.
        /// </summary>
        static void ConfrontaCpu(Api api,object software,XDocument piano,string cartella,string target,string hashTarget){var previsti=piano.Root.Element("ContrattiCpu").Elements("Oggetto").ToDictionary(x=>(string)x.Attribute("chiave"),x=>(string)x.Attribute("hash"),StringComparer.Ordinal);var vivi=TuttiDati(software);if(!vivi.Select(x=>x.Chiave).SequenceEqual(previsti.Keys.OrderBy(x=>x,StringComparer.Ordinal)))throw new InvalidOperationException("Inventario CPU cambiato dopo il piano: nessun import confermato.");int n=0;foreach(var entry in vivi){string h=ContrattoDatiTia.HashContratto(ExportDati(api,entry.Oggetto,cartella,"cpu-"+(++n).ToString("D5")));string atteso=target!=null&&entry.Chiave==target?hashTarget:previsti[entry.Chiave];if(h!=atteso)throw new InvalidOperationException("Contratto CPU diverso dal piano: "+entry.Chiave+". Nessun import confermato.");}}
    }
}
