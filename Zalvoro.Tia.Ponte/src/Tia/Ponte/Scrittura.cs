/*
 * Performs guarded writes to a TIA project that is open through Openness, and only when that
 * project sits under a declared working-copy root and the session's PID and version still match
 * the connection. ArchivioFinale and Importa share one pattern: check, take exclusive access,
 * check again, act, then re-read the result before reporting success; any doubt raises an
 * exception. Importa takes a project archive and a copy of the block before it opens a
 * transaction, and commits only if the single authorised object and nothing else appeared.
 * Start-value changes to an existing GlobalDB must run in order: PianificaDb records hashes of
 * every CPU object, PreparaCandidatoDb proves the change in a separately retrieved project and
 * registers it, and AdottaCandidatoDb accepts only what that process registered. The static
 * dictionary CandidatiDb is the only state shared between calls, and it is lost when the process
 * ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Zalvoro.V2.Tia.Ponte {
    /// <summary>
    /// Scrittura vera su un progetto esistente, sempre su una copia di lavoro dichiarata.
    ///
    /// Tre cose non si negoziano e stanno qui, prima ancora di importare:
    ///
    /// 1. **Copia del progetto adesso.** `Archive` prima di qualunque import: è l'unico
    ///    posto da cui si torna indietro.
    /// 2. **Copia del blocco che c'era** (`prima-di-<nome>-…scl` o `.xml`), generata da TIA.
    ///    Se non riesce, non sostituisco: "impossibile" non è il segnale per andare avanti,
    ///    è il segnale per fermarsi.
    /// 3. **Nome controllato prima di importare**, e *comparando*: il sorgente dichiara un blocco
    ///    solo, e quel blocco è quello autorizzato – un generato in più non viene confermato.
    ///
    /// Tutto dentro un **accesso esclusivo con transazione**: senza, TIA può portare
    /// avanti l'import mentre chi guida fa un'altra cosa sugli stessi gruppi.
    /// </summary>
    internal static class Scrittura {

        /// <summary>
        /// Archiviazione finale del progetto corrente. Questa scrittura rifiuta qualunque
        /// percorso o successo non verificato.
        /// </summary>
        public static object ArchivioFinale(Api api, Programma.Collegamento c, string radiceCopie, string cartella, string nome) {
            // Returns the live project path only after checking that the PID's session still has
            // the connected file open, that it lies under radiceCopie, and that the session
            // version matches.
            var progetto = VerificaCopia(api, c, radiceCopie);
            // The project extension must match the major Openness version. For example, an
            // api.Versione of "20.0" splits to "20", so only a ".ap20" project passes; any other
            // version suffix is refused here, before anything is created.
            if(!string.Equals(Path.GetExtension(progetto), ".ap" + api.Versione.Split('.')[0],
                StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(
                    "Formato di progetto diverso dalla versione Openness corrente.");
            // The destination must be an absolute path. The name must be 1 to 100 characters, each
            // a letter, a digit, '_' or '-', so it cannot add folders or change the extension of
            // the archive name.
            if(string.IsNullOrWhiteSpace(cartella) || !Path.IsPathRooted(cartella) ||
                string.IsNullOrWhiteSpace(nome) || nome.Length > 100 ||
                nome.Any(ch => !char.IsLetterOrDigit(ch) && ch != '_' && ch != '-'))
                throw new InvalidOperationException(
                    "Destinazione o nome dell'archivio finale non validi.");
            // Trailing separators are removed so that "C:\Out\" and "C:\Out" give the same string,
            // which matters for the hash key below and for the existence checks.
            cartella = Path.GetFullPath(cartella).TrimEnd(
                Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var radice = Path.GetFullPath(radiceCopie).TrimEnd(
                Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // The copies root must be at least four characters long and must not equal its own
            // drive root. For example, "C:\" trims to "C:" (length 2) and is refused, and "D:\" is
            // refused by the same test.
            if(radice.Length < 4 || string.Equals(radice,
                Path.GetPathRoot(radice).TrimEnd(Path.DirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(
                    "La radice delle copie non può essere la radice del disco.");
            // Builds the archive extension from the project extension without its leading ".ap".
            // For example, ".ap20".Substring(3) is "20", which gives ".zap20".
            var estensione = ".zap" + Path.GetExtension(progetto).Substring(3);
            string radicePrep;
            // The preparation folder name is the first 12 hex characters of SHA-256 over the
            // upper-cased destination. The same destination therefore always maps to the same
            // preparation folder, whatever its letter case, so a leftover from an earlier run is
            // found by the check below.
            using(var sha=System.Security.Cryptography.SHA256.Create()){
                var chiave=cartella.ToUpperInvariant();
                radicePrep=BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(chiave)))
                    .Replace("-","").ToLowerInvariant().Substring(0,12);
            }
            // Layout is <root>\a\<12 hex>\a<extension>, with short fixed parts so that the native
            // path stays as short as possible.
            var preparazione=Path.Combine(radice,"a",radicePrep);
            var native=Path.Combine(preparazione,"a"+estensione);
            var dest=Path.Combine(cartella,nome+estensione);
            // Refuses a native path of 143 characters or more before any TIA call or folder
            // creation, so nothing exists yet to clean up.
            if(native.Length>=143)
                throw new InvalidOperationException(
                    "Percorso nativo Archive troppo lungo ("+native.Length+" caratteri): "+
                    "deve essere inferiore a 143. Configurare una radice delle copie più "+
                    "corta; nessun archivio è stato avviato.");
            // The link check runs on the root, the destination and the preparation folder before
            // any of them is used, and it runs again on the folders after each step that writes to
            // disk.
            Zalvoro.V2.Formati.RegoleEngineeringTia.SenzaLink(radice); Zalvoro.V2.Formati.RegoleEngineeringTia.SenzaLink(cartella); Zalvoro.V2.Formati.RegoleEngineeringTia.SenzaLink(preparazione);
            // Prima della prima lettura TIA: un archivio precedente è un esito da
            // verificare, non un oggetto da riusare o cancellare in silenzio.
            ArchivioDestinazioneLibera(cartella,preparazione);

            // Finestre wraps the portal for the duration of the call. The exclusive access object
            // is released by the using block even when an exception escapes.
            using(new Finestre(api, c.Portale))
            using(var accesso = Api.Chiama(c.Portale, "ExclusiveAccess", "Zalvoro: archivio finale della copia") as IDisposable){
                // If the call does not return an IDisposable, the cast yields null and the archive
                // is refused rather than run without a lock.
                if(accesso==null)
                    throw new InvalidOperationException("Accesso esclusivo TIA non disponibile.");
                // The copy is checked again under the lock, because the session could have
                // switched project between the first check and acquiring exclusive access.
                VerificaCopia(api,c,radiceCopie);
                // Only a readable bool false passes. A null or non-bool IsModified is treated as
                // unsaved, so an archive is never taken from a state that has not been confirmed
                // as saved.
                var modificato=Api.Prop(c.Progetto,"IsModified");
                if(!(modificato is bool)||(bool)modificato)
                    throw new InvalidOperationException(
                        "Salvare prima la copia con tia_salva_progetto: stato di salvataggio non confermato.");
                // The free-destination check is repeated under the lock, because the first check
                // ran before access was exclusive.
                ArchivioDestinazioneLibera(cartella,preparazione);
                try{
                    // The folders are created first and checked for emptiness afterwards, so a
                    // folder that appears between the check and the creation still causes a
                    // refusal instead of being reused.
                    Directory.CreateDirectory(preparazione);
                    Directory.CreateDirectory(cartella);
                    Zalvoro.V2.Formati.RegoleEngineeringTia.SenzaLink(preparazione); Zalvoro.V2.Formati.RegoleEngineeringTia.SenzaLink(cartella);
                    if(Directory.GetFileSystemEntries(preparazione).Length!=0||
                        Directory.GetFileSystemEntries(cartella).Length!=0)
                        throw new InvalidOperationException(
                            "Destinazione occupata durante la preparazione: nessuna sovrascrittura.");
                    // VerificaCopia runs on both sides of Archive, so an archive taken from a
                    // session that switched project during the call is not reported as valid.
                    VerificaCopia(api,c,radiceCopie);
                    Api.Chiama(c.Progetto,"Archive",new DirectoryInfo(preparazione),"a"+estensione,
                        Enum.Parse(api.Tipo("Siemens.Engineering.ProjectArchivationMode"),"Compressed"));
                    VerificaCopia(api,c,radiceCopie);
                    Zalvoro.V2.Formati.RegoleEngineeringTia.SenzaLink(preparazione);
                    // All four conditions must hold: the file exists, it is the only entry in the
                    // preparation folder, it is not empty, and it is not a reparse point. Any
                    // extra file produced by Archive makes the result untrusted.
                    if(!File.Exists(native)||Directory.GetFileSystemEntries(preparazione).Length!=1||
                        new FileInfo(native).Length==0||
                        (File.GetAttributes(native)&FileAttributes.ReparsePoint)!=0)
                        throw new InvalidOperationException(
                            "Archive non ha prodotto l'unico file nativo atteso, non vuoto.");
                    // Size and hash are taken from the native file before the move, and the moved
                    // file must reproduce both exactly.
                    var bytesNativi=new FileInfo(native).Length;
                    var shaFinaleNativo=HashArchivioFinale(native);
                    Zalvoro.V2.Formati.RegoleEngineeringTia.SenzaLink(cartella);
                    // The destination is checked for emptiness again just before the move, so that
                    // nothing written there during the archive is replaced.
                    if(Directory.GetFileSystemEntries(cartella).Length!=0||
                        File.Exists(dest)||Directory.Exists(dest))
                        throw new InvalidOperationException(
                            "Destinazione finale occupata: nessuna sovrascrittura.");
                    // File.Move does not overwrite: if dest appeared in the meantime it throws,
                    // and the catch below reports the whole operation as unconfirmed.
                    File.Move(native,dest);
                    Zalvoro.V2.Formati.RegoleEngineeringTia.SenzaLink(cartella);
                    // After the move the destination must exist, must not be a reparse point, and
                    // must match the pre-move byte count and SHA-256. For example, a 0-byte or
                    // truncated result fails on the length test before any hashing is done.
                    if(!File.Exists(dest)||
                        (File.GetAttributes(dest)&FileAttributes.ReparsePoint)!=0||
                        new FileInfo(dest).Length!=bytesNativi||
                        HashArchivioFinale(dest)!=shaFinaleNativo)
                        throw new InvalidOperationException(
                            "Archivio finale diverso dal file nativo verificato prima del trasferimento.");
                    // ripristinoVerificato is always false: the result states what was archived,
                    // not that it restores or compiles.
                    return new {
                        archiviato=true, simulato=false,
                        progetto=progetto, pid=c.Pid, archivio=dest,
                        @byte=bytesNativi, sha256=shaFinaleNativo,
                        api="Siemens.Engineering.Project.Archive",
                        modo="Compressed", preparazione=preparazione, percorsoNativo=native,
                        creatoIlUtc=DateTime.UtcNow.ToString("O"),
                        ripristinoVerificato=false,
                        nota="Archivio nativo completo PLC e HMI. Non prova "+
                            "compilazione, simulazione, ripristino o verifica in campo."
                    };
                } catch(Exception e) {
                    // Every failure inside the lock is wrapped with both paths. Files are
                    // deliberately left in place, and the message says that the outcome must be
                    // checked rather than retried.
                    throw new InvalidOperationException(
                        "Archivio finale non confermato: "+e.Message+
                        " Esito da verificare, nessun replay. Nessun residuo è stato "+
                        "cancellato. Preparazione: "+preparazione+"; destinazione: "+
                        cartella+".",e);
                }
            }
        }
        /// <summary>
        /// Refuses when either path already exists as a file or a folder. This runs before the
        /// first TIA read and again under the lock, so an earlier archive result is never reused or
        /// deleted.
        /// </summary>
        private static void ArchivioDestinazioneLibera(string cartella,string preparazione){
            Zalvoro.V2.Formati.RegoleEngineeringTia.SenzaLink(cartella); Zalvoro.V2.Formati.RegoleEngineeringTia.SenzaLink(preparazione);
            if(Directory.Exists(cartella)||File.Exists(cartella)||
                Directory.Exists(preparazione)||File.Exists(preparazione))
                throw new InvalidOperationException(
                    "Destinazione o preparazione già presente: verificare l'esito precedente, "+
                    "nessun replay. Preparazione: "+preparazione+"; destinazione: "+cartella+".");
        }
        /// <summary>
        /// Streams the file through SHA-256 and returns lower-case hex without dashes. This is the
        /// same format used for radicePrep, so the strings can be compared directly.
        /// </summary>
        private static string HashArchivioFinale(string file){
            using(var f=File.OpenRead(file))
            using(var sha=System.Security.Cryptography.SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(f)).Replace("-","").ToLowerInvariant();
        }

        /// <summary>
        /// Salva la copia di lavoro aperta, verificata sulla copia effettiva.
        /// </summary>
        public static object Salva(Api api, Programma.Collegamento c, string radiceCopie) {
            // The session must still have exactly the connected file open. An empty path means
            // that no project is open, and the message reports that case.
            var progetto=PercorsoVivo(api,c.Pid);
            if(!StessoFile(progetto,c.Percorso))
                throw new InvalidOperationException("La sessione PID "+c.Pid+" adesso ha aperto '"+(progetto.Length==0?"nessun progetto":progetto)+"', non '"+c.Percorso+"' come al collegamento. Il salvataggio è rifiutato: ricollegati e verifica.");
            GuardiaCopia(progetto,radiceCopie);
            var modificato=true;
            // If IsModified cannot be read or is null, modificato stays true and Save runs. An
            // error while reading it is swallowed, not reported.
            try{var m=Api.Prop(c.Progetto,"IsModified");if(m!=null)modificato=Convert.ToBoolean(m);}catch(Exception){}
            // An already-saved project returns gia=true without calling Save, so repeated calls
            // have no side effect.
            if(!modificato)return new{salvato=false,gia=true,progetto=c.Nome,percorso=progetto};
            Api.Chiama(c.Progetto,"Save");
            return new{salvato=true,gia=false,progetto=c.Nome,percorso=progetto};
        }

        /// <summary>Import di un sorgente SCL sulla CPU scelta del progetto VIVO.</summary>
        public static object Importa(Api api, Programma.Collegamento c, string percorsoSorgente,
            string bloccoAtteso, string radiceCopie, string cartellaArchivio, string dispositivo,
            string pianoDati = "")
        {
            // Any non-empty pianoDati is refused outright. Existing GlobalDB changes go only
            // through the plan, candidate and adoption path.
            if(!string.IsNullOrWhiteSpace(pianoDati))
                throw new InvalidOperationException(
                    "L'aggiornamento diretto di GlobalDB esistenti e' rifiutato: TIA non consente compilazione e confronto dentro la transazione. Usa tia_prepara_candidato_db e poi tia_adotta_candidato_db con il piano esatto.");
            if(!File.Exists(percorsoSorgente))
                throw new InvalidOperationException("Il file sorgente non esiste: " + percorsoSorgente);
            // Sorgente.Leggi returns the declarations found in the file. Zero declarations and
            // more than one are both refused, so exactly one object is ever authorised per import.
            var dichiarati = Sorgente.Leggi(percorsoSorgente);
            if(dichiarati.Count == 0)
                throw new InvalidOperationException(
                    "Nel file non c'è nessuna dichiarazione di blocco (FUNCTION_BLOCK, FUNCTION, ORGANIZATION_BLOCK). Se è un export SimaticML, questa versione non lo importa: scrivi il blocco in SCL.");
            if(dichiarati.Count > 1)
                throw new InvalidOperationException(
                    "Il file dichiara " + dichiarati.Count + " blocchi (" +
                    string.Join(", ", dichiarati.Select(d => d.Tipo + " " + d.Nome)) +
                    "). Un import alla volta: quello che viene autorizzato deve essere una cosa sola e riconoscibile.");
            var dichiarato = dichiarati[0];
            // A TYPE declaration means a UDT, which takes the create-only path with compile and
            // export checks after commit.
            var esUdt = dichiarato.Tipo == "TYPE";
            // The declared name and the expected name are compared case-insensitively. The
            // caller's bloccoAtteso must match the file's content, not the other way round.
            if(!string.Equals(dichiarato.Nome, bloccoAtteso, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(
                    "Il file dichiara '" + dichiarato.Nome + "', non '" + bloccoAtteso +
                    "'. Il nome si verifica dentro il file, non si crede a chi chiama.");

            // Sull'esatto Pid collegato, mai su "qualunque progetto aperto": con due finestre
            // di TIA si aprirebbe la roba dell'altra. Il Pid mostra l'identità della sessione;
            // non basta da solo perché il processo potrebbe aver aperto un altro progetto.
            var progetto = PercorsoVivo(api, c.Pid);
            // The same PID and path check as in Salva, repeated here because Importa does not go
            // through VerificaCopia.
            if(!StessoFile(progetto, c.Percorso))
                throw new InvalidOperationException("La sessione PID " + c.Pid + " adesso ha aperto '" + (progetto.Length == 0 ? "nessun progetto" : progetto) + "', non '" + c.Percorso + "' come al collegamento. La scrittura è rifiutata: ricollegati e verifica.");
            GuardiaCopia(progetto, radiceCopie);
            // A session that reports no version skips this test. Otherwise the session version
            // must start with the loaded major version; for example, "20.0.1" passes against
            // "20.0".
            var versioneTia = VersioneDi(api, c.Pid);
            if(versioneTia.Length > 0 && !versioneTia.StartsWith(api.Versione.Split('.')[0], StringComparison.Ordinal))
                throw new InvalidOperationException("La sessione TIA dichiara versione '" + versioneTia +
                    "' ma il ponte ha caricato Openness " + api.Versione + ". Scrivere attraverso una Openness di versione diversa non è qualificato: chiudi Zalvoro e riaprilo con la versione giusta.");
            // Selects the target CPU named by dispositivo; all later lookups use its Software.
            var cpu = Programma.CpuScelta(c, dispositivo);
            var software = cpu.Software;
            // A UDT name must be free both as a type and as a block name. The check is repeated
            // later under exclusive access.
            if(esUdt) VerificaTipoNuovo(software, dichiarato.Nome);

            // Il blocco che c'è già, per riconoscere la sorgente e archiviarlo.
            var groupBlocchi = Api.Prop(software, "BlockGroup");
            // Looks up an existing block of that name, if any; it decides replace or create, the
            // block copy, and the language and number checks.
            var esistente = Programma.CercaBlocco(groupBlocchi, dichiarato.Nome);
            // The safety guard runs before any archive or copy, so a refused name costs nothing on
            // disk.
            GuardiaSicurezza(api, cpu, esistente, dichiarato.Nome);
            // Only a ".xml" extension (any letter case) switches to SimaticML import. Its declared
            // language and number then replace those derived from the SCL text.
            Zalvoro.V2.Formati.BloccoXml xml=System.IO.Path.GetExtension(percorsoSorgente).Equals(".xml",StringComparison.OrdinalIgnoreCase)?Zalvoro.V2.Formati.BloccoXml.Leggi(percorsoSorgente):null;
            // Existing data blocks are never overwritten here. New DBs can still be created.
            if(dichiarato.Tipo=="DATA_BLOCK" && esistente!=null)
                throw new InvalidOperationException("Il DB esiste gia: per i soli valori iniziali di un GlobalDB usa tia_pianifica_db, tia_prepara_candidato_db e tia_adotta_candidato_db. Questo import crea nuovi DB, non sovrascrive quelli esistenti; InstanceDB e migrazioni di schema restano rifiutati.");
            // TipoBlocco returns "" for any class it does not map, so an existing object of an
            // unmapped class never equals the declared type and is refused.
            if(esistente != null && TipoBlocco(esistente) != dichiarato.Tipo)
                throw new InvalidOperationException("Il nome esiste con un altro tipo di blocco: non cambio FB/FC/OB/DB durante l'import.");
            int numeroPrima = 0; string linguaggioPrima = "";
            if(esistente != null) {
                // Only a readable bool true counts as know-how protected. Any other value lets the
                // import continue.
                var protetto = Api.Prop(esistente, "IsKnowHowProtected");
                if(protetto is bool && (bool)protetto)
                    throw new InvalidOperationException("Il blocco '" + dichiarato.Nome + "' è protetto (know-how protection). Non lo tocco, senza eccezioni: un blocco protetto è di chi l'ha scritto, di solito il costruttore della macchina, e Openness non offre nessun modo di rimettere la protezione dopo averlo sostituito.");
                // An unreadable number leaves numeroPrima at 0, which turns off both renumbering
                // checks below.
                try { numeroPrima = Convert.ToInt32(Api.Prop(esistente, "Number") ?? (object)0); } catch(Exception) { }
                linguaggioPrima = Api.Testo(esistente, "ProgrammingLanguage");
                // The expected language is the XML's declared language, otherwise "DB" for a data
                // block and "SCL" for anything else. For example, an existing block in a graphical
                // language fed an SCL file is refused.
                var atteso=xml?.Linguaggio??(dichiarato.Tipo=="DATA_BLOCK"?"DB":"SCL");
                if(!string.Equals(linguaggioPrima,atteso,StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Conserva il linguaggio del blocco esistente (" + linguaggioPrima + "). Per KOP/FUP modifica l'export XML fresco, senza riscriverlo in SCL.");
            }
            // Il numero dichiarato nel sorgente, se c'è, dev'essere coerente: una rinumerazione
            // si compila e rompe ogni indirizzo assoluto che punta al vecchio blocco.
            int numeroNelFile = esUdt ? 0 : (xml?.Numero ?? NumeroDichiarato(percorsoSorgente));
            // A number of 0, meaning none declared, skips both number checks.
            if(numeroNelFile > 0) {
                // Un numero è di un tipo: stesso numero su un tipo diverso convive.
                var giaPreso = BloccoConNumero(Api.Prop(software, "BlockGroup"), numeroNelFile, dichiarato.Tipo);
                if(giaPreso != null && !string.Equals(giaPreso, dichiarato.Nome, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Il numero " + numeroNelFile + " dichiarato nel file è già di '" + giaPreso + "'. Rifiutato.");
                // For example, an existing FB numbered 10 with a file that declares 12 is refused
                // before any write.
                if(esistente != null && numeroPrima != 0 && numeroNelFile != numeroPrima)
                    throw new InvalidOperationException("Il file rinumererebbe '" + dichiarato.Nome + "' da " + numeroPrima + " a " + numeroNelFile + ". Una rinumerazione silenziosa passa la compilazione e rompe gli indirizzi assoluti altrove. Rifiutata.");
            }

            // Prima di qualunque scrittura: l'archivio del progetto, e una copia del blocco così
            // com'è. Entrambi dal progetto *vivo*. L'archivio usa un percorso DIVERSO per ogni scrittura.
            string archivioPreso;
            // The project archive is taken before the block copy and before exclusive access. If
            // it fails, Importa stops with nothing written.
            archivioPreso=Archivia(api,c.Progetto,cartellaArchivio,dichiarato.Nome);
            // A copy is taken only when a block is being replaced. The xml flag decides between an
            // XML export and an SCL source generation.
            var copiaPrecedente = esistente == null ? null : CopiaDelBlocco(api, software, esistente, cartellaArchivio, dichiarato.Nome, xml!=null);

            // The external source name carries a timestamp to the second. It is also removed again
            // before commit.
            var sessione = "Zalvoro_" + dichiarato.Nome + "_" + DateTime.Now.ToString("yyyyMMddHHmmss");
            object definizioni = null;
            using(var portale = new Finestre(api, c.Portale)) {
                // Kept outside the try so that the finally block can release or delete whatever
                // was actually obtained.
                object accesso = null, transazione = null, sorgenteCreata = null;
                var conferma=false;
                string numOut, linguaggioOra;
                try {
                    // The transaction is opened on the exclusive access object for the connected
                    // project. Everything imported below belongs to it until commit.
                    accesso = Api.Chiama(c.Portale, "ExclusiveAccess", "Zalvoro sta scrivendo il blocco " + dichiarato.Nome + " — non toccare TIA finché non finisce.");
                    transazione = Api.Chiama(accesso, "Transaction", c.Progetto, "Zalvoro: import di " + dichiarato.Nome);
                    // The UDT name check is repeated under the lock, because a type could have
                    // been created since the first check.
                    if(esUdt) VerificaTipoNuovo(software, dichiarato.Nome);
                    // A snapshot of all block and type names before import. It is later compared
                    // with the names after import to find objects that the import added.
                    var nomiPrima = NomiDegliOggetti(software);

                    // An XML import goes into the Blocks collection of the group that holds the
                    // existing block, so a replaced block keeps its folder. A new block, for which
                    // ComposizioneDelBlocco returns null, goes into the root Blocks. Override is
                    // used only when replacing.
                    if(xml!=null){
                        definizioni=Api.Chiama(ComposizioneDelBlocco(Api.Prop(software,"BlockGroup"),dichiarato.Nome) ?? Api.Prop(Api.Prop(software,"BlockGroup"),"Blocks"),
                            "Import", new FileInfo(percorsoSorgente), Enum.Parse(api.Tipo("Siemens.Engineering.ImportOptions"), esistente==null?"None":"Override"));
                    } else {
                        // For SCL, a temporary external source is created from the file, and
                        // blocks are generated from it with option None.
                        sorgenteCreata = Api.Chiama(Api.Prop(Api.Prop(software, "ExternalSourceGroup"), "ExternalSources"),
                            "CreateFromFile", sessione, percorsoSorgente);
                        if(sorgenteCreata == null) throw new InvalidOperationException("TIA non ha creato la sorgente esterna dal file.");
                        // Nessuna sostituzione permessa nella generazione dalla sorgente.
                        var opzione = Enum.Parse(api.Tipo("Siemens.Engineering.SW.ExternalSources.GenerateBlockOption"), "None");
                        #pragma warning disable CS0618
                        // definizioni holds the objects that generation reports. It is used below
                        // to detect more than one generated object.
                        definizioni = Api.Chiama(sorgenteCreata, "GenerateBlocksFromSource", opzione);
                        #pragma warning restore CS0618
                    }

                    // Il blocco autorizzato, da riconoscere *subito* tra quelli appena caricati.
                    var cercato = esUdt ? CercaTipo(Api.Prop(software,"TypeGroup"), dichiarato.Nome) : Programma.CercaBlocco(Api.Prop(software, "BlockGroup"), dichiarato.Nome);
                    // If the object is missing, the exception leaves conferma false, so the
                    // finally block disposes the transaction without committing.
                    if(cercato == null) throw new InvalidOperationException("Dopo la generazione il blocco '" + dichiarato.Nome + "' non c'è. Niente è stato confermato.");
                    // A UDT is accepted only if the object found is a PlcType with that name and,
                    // when generation reported objects, exactly one was reported and it is that
                    // same type.
                    if(esUdt){
                        var tipoUdt=api.Tipo("Siemens.Engineering.SW.Types.PlcType");
                        var giusto=tipoUdt.IsInstanceOfType(cercato)&&string.Equals(Api.Testo(cercato,"Name"),dichiarato.Nome,StringComparison.OrdinalIgnoreCase);
                        if(definizioni!=null){var creati=Api.Elenco(definizioni).ToList();giusto=giusto&&creati.Count==1&&tipoUdt.IsInstanceOfType(creati[0])&&string.Equals(Api.Testo(creati[0],"Name"),dichiarato.Nome,StringComparison.OrdinalIgnoreCase);}
                        if(!giusto)throw new InvalidOperationException("La sorgente TYPE non ha generato soltanto l'UDT atteso. La transazione non viene confermata.");
                    }
                    // For blocks, two lists are passed: the reported generated objects as (type,
                    // name) pairs, and the names that are new since the snapshot. GeneratiInattesi
                    // returns the text to report, empty when nothing unrequested appeared. For
                    // example, an FB that also brings a new DB gives non-empty text.
                    var parassiti = definizioni == null || esUdt ? null : Api.Elenco(definizioni).ToList(); var extra = Zalvoro.V2.Formati.DichiarazioniScl.GeneratiInattesi(parassiti == null ? null : parassiti.Select(g => new KeyValuePair<string,string>(TipoBlocco(g), Api.Testo(g, "Name"))).ToList(),
                        NomiDegliOggetti(software).Except(nomiPrima, StringComparer.OrdinalIgnoreCase).ToList(),
                        dichiarato.Tipo, dichiarato.Nome);
                    // The archive path is included in the message, because a partial generation
                    // may survive even without a commit.
                    if(extra.Length>0)throw new InvalidOperationException(extra+", mentre il sorgente autorizzato dichiara soltanto "+dichiarato.Tipo+" '"+dichiarato.Nome+"'. La transazione NON viene confermata. ESITO INCERTO: non e' verificato che TIA annulli per intero una generazione parziale. Non ripetere l'import: rileggi i blocchi in TIA e, se qualcosa di non richiesto e' rimasto, torna all'archivio fatto prima della scrittura: "+archivioPreso);

                    // The number is read after generation. A replaced block that changed number is
                    // refused even when the file declared no number.
                    int numeroOra = 0;
                    try { numeroOra = Convert.ToInt32(Api.Prop(cercato, "Number") ?? (object)0); } catch(Exception) { }
                    if(esistente != null && numeroPrima != 0 && numeroOra != numeroPrima)
                        throw new InvalidOperationException("Il blocco è stato rinumerato da " + numeroPrima + " a " + numeroOra + ". Non confermo: gli indirizzi assoluti altrove punterebbero a un numero che non esiste più.");
                    numOut = esUdt ? "" : numeroOra.ToString();
                    linguaggioOra = esUdt?"UDT":Api.Testo(cercato, "ProgrammingLanguage");
                    // La sorgente esterna temporanea si toglie prima della conferma.
                    try { Api.Chiama(sorgenteCreata,"Delete"); sorgenteCreata=null; } catch(Exception) { }
                    // CommitOnDispose only marks the transaction. The commit itself happens when
                    // the finally block disposes it.
                    Api.Chiama(transazione, "CommitOnDispose");
                    conferma = true;
                } finally {
                    // On failure, the temporary source is deleted separately in case the rollback
                    // does not remove it. Errors from that delete are ignored.
                    if(!conferma&&sorgenteCreata!=null)try{Api.Chiama(sorgenteCreata,"Delete");}catch(Exception){}
                    // Solo dopo la conferma un dispose rifiutato è un errore da dire.
                    try {
                        if(conferma) LiberaDicendolo(transazione, "la conferma della scrittura");
                        else Libera(transazione);
                    } finally {
                        // Access is released after the transaction, so the commit or rollback always
                        // happens while the lock is still held.
                        Libera(accesso);
                    }
                }
                // Dopo la conferma il blocco dev'essere rileggibile nel progetto.
                var cercatoFinale = esUdt ? CercaTipo(Api.Prop(software,"TypeGroup"), dichiarato.Nome) : Programma.CercaBlocco(Api.Prop(software, "BlockGroup"), dichiarato.Nome);
                if(cercatoFinale == null)
                    throw new InvalidOperationException("La conferma è passata ma il blocco '" + dichiarato.Nome + "' non si ritrova nel progetto. Non dichiaro scritto un blocco che non riesco a rileggere: guarda TIA prima di ricompilare.");
                // Solo per l'UDT: compilazione mirata ed export di verifica.
                string udtExport=null; object udtEsito=null;
                // Only UDTs get this step: a targeted compile, a JSON compile log and an XML
                // export under random names in cartellaArchivio.
                if(esUdt){
                    udtExport=System.IO.Path.Combine(cartellaArchivio,"udt-importato-"+Guid.NewGuid().ToString("N")+".xml");
                    try{
                        var comp=api.Servizio(cercatoFinale,"Siemens.Engineering.Compiler.ICompilable");
                        if(comp==null)throw new InvalidOperationException("Openness non espone la compilazione mirata di questo UDT.");
                        // A missing ErrorCount reads as 0, so only a reported, non-zero count
                        // fails the compile here.
                        var r=Api.Chiama(comp,"Compile");int errori=Convert.ToInt32(Api.Prop(r,"ErrorCount")??(object)0);
                        var messaggi=MessaggiTipo(Api.Prop(r,"Messages")).ToArray();udtEsito=new{stato=Api.Testo(r,"State"),errori=errori,avvisi=Convert.ToInt32(Api.Prop(r,"WarningCount")??(object)0),messaggi=messaggi};
                        var logUdt=System.IO.Path.ChangeExtension(udtExport,".compilazione.json");
                        // The log is written before the error check, so a failed compile still
                        // leaves its messages on disk as evidence.
                        System.IO.File.WriteAllText(logUdt,new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(udtEsito),new UTF8Encoding(false));
                        if(errori!=0)throw new InvalidOperationException("La compilazione mirata del tipo ha "+errori+" errori. Prova: "+logUdt);
                        Api.Chiama(cercatoFinale,"Export",new FileInfo(udtExport),Enum.Parse(api.Tipo("Siemens.Engineering.ExportOptions"),"WithDefaults"));
                        if(!System.IO.File.Exists(udtExport)||new FileInfo(udtExport).Length==0)throw new InvalidOperationException("TIA non ha prodotto un export XML non vuoto.");
                    }catch(Exception e){
                        // The UDT is already committed at this point, so the message warns against
                        // repeating the import and gives the archive path.
                        throw new InvalidOperationException("L'UDT e' stato creato sulla copia, ma la compilazione mirata o l'export di verifica e' fallito. Non ripetere l'import: rileggi il tipo. Archivio: "+archivioPreso+". "+e.GetBaseException().Message,e);
                    }
                }
                // generati counts the objects reported by generation or import. It is 0 when
                // nothing was reported.
                return new {
                    blocco = dichiarato.Nome, tipo = dichiarato.Tipo,
                    sostituito = esistente != null, numeroPrima = esistente == null ? (int?)null : numeroPrima,
                    numero = numOut, linguaggioPrima = linguaggioPrima, linguaggio = linguaggioOra,
                    archivioProgetto = archivioPreso, copiaDelBloccoPrecedente = copiaPrecedente,
                    verificaDopoImport = udtExport, compilazioneTipo = udtEsito,
                    generati = definizioni == null ? 0 : Api.Elenco(definizioni).Count(),
                    finestreDiTia = portale.Viste.ToArray(),
                    progetto = c.Nome, percorso = progetto
                };
            }
        }
        /// <summary>
        /// Shared precondition for every write: same file open in that PID, under the copies root,
        /// and a matching major version when the session reports one.
        /// </summary>
        internal static string VerificaCopia(Api api,Programma.Collegamento c,string radiceCopie){
            var vivo=PercorsoVivo(api,c.Pid);
            if(!StessoFile(vivo,c.Percorso))throw new InvalidOperationException("La sessione TIA ha cambiato progetto: rileggi PID e percorso prima di scrivere.");
            GuardiaCopia(vivo,radiceCopie);
            var versione=VersioneDi(api,c.Pid);if(versione.Length>0&&!versione.StartsWith(api.Versione.Split('.')[0],StringComparison.Ordinal))throw new InvalidOperationException("Versione TIA della sessione diversa dal ponte: scrittura non qualificata.");
            return vivo;
        }
        /// <summary>
        /// Depth-first search of a type group and its subgroups. Returns the first case-insensitive
        /// name match, or null for a null group.
        /// </summary>
        internal static object CercaTipo(object gruppo,string nome){
            if(gruppo==null)return null;
            foreach(var t in Api.Elenco(Api.Prop(gruppo,"Types")))if(string.Equals(Api.Testo(t,"Name"),nome,StringComparison.OrdinalIgnoreCase))return t;
            foreach(var f in Api.Elenco(Api.Prop(gruppo,"Groups"))){var r=CercaTipo(f,nome);if(r!=null)return r;}
            return null;
        }
        /// <summary>
        /// Flattens compiler messages recursively, parent before children, into state, path and
        /// description objects.
        /// </summary>
        private static IEnumerable<object> MessaggiTipo(object messaggi){
            foreach(var m in Api.Elenco(messaggi)){yield return new{stato=Api.Testo(m,"State"),dove=Api.Testo(m,"Path"),testo=Api.Testo(m,"Description")};foreach(var x in MessaggiTipo(Api.Prop(m,"Messages")))yield return x;}
        }

        /// <summary>
        /// A new UDT needs an existing TypeGroup, no type with that name anywhere in the type tree,
        /// and no block with that name.
        /// </summary>
        private static void VerificaTipoNuovo(object software, string nome)
        {
            var tipi = Api.Prop(software, "TypeGroup");
            if(tipi == null) throw new InvalidOperationException("La CPU non espone TypeGroup: la creazione UDT non e' qualificata.");
            if(CercaTipo(tipi, nome) != null) throw new InvalidOperationException(
                "L'UDT esiste gia: questo import crea nuovi tipi di dato (UDT), non sostituisce tipi con dipendenze, valori di avvio e ritenzione da preservare.");
            if(Programma.CercaBlocco(Api.Prop(software, "BlockGroup"), nome) != null)
                throw new InvalidOperationException("Il nome del nuovo UDT e' gia usato da un blocco PLC. Scegli un nome distinto.");
        }

        /// <summary>
        /// Collects the names of every block and type of the CPU, in the key order of TuttiDati.
        /// </summary>
        private static List<string> NomiDegliOggetti(object software)
        {
            return TuttiDati(software).Select(x => Api.Testo(x.Oggetto, "Name")).ToList();
        }

        // -------------------- sicurezza safety (F) --------------------

        // I componenti di sicurezza sono ruoli del programma safety, non qualunque OB.
        private static readonly KeyValuePair<string,string>[] RuoliDelProgrammaF = new[] {
            new KeyValuePair<string,string>("FOBName","OB di sicurezza (F-OB)"),
            new KeyValuePair<string,string>("MainSafetyBlockName","blocco principale di sicurezza"),
            new KeyValuePair<string,string>("MainSafetyBlockIDbName","DB di istanza del blocco principale di sicurezza"),
            new KeyValuePair<string,string>("InfoDbName","DB informativo del gruppo di esecuzione F"),
            new KeyValuePair<string,string>("PreProcessingName","blocco di pre-elaborazione"),
            new KeyValuePair<string,string>("PostProcessingName","blocco di post-elaborazione")
        };

        /// <summary>
        /// L'amministrazione safety della CPU, per nome. Valore vuoto = CPU standard.
        /// Se la CPU ha safety e la lettura si rompe, è UNKNOWN, non "standard".
        /// </summary>
        internal static void GuardiaSicurezza(Api api, Programma.Cpu cpu, object esistente, string nome)
        {
            // letta reports whether the safety administration could be read. ruoli pairs each role
            // description with the block name configured for it.
            bool letta;
            var ruoli = BlocchiDelProgrammaF(api, cpu, out letta);
            // MotivoSicurezza returns a refusal text, empty to allow. The system-block flag is
            // checked only for new names, so a name that would shadow a system block is still
            // passed on to the rule.
            var m = Zalvoro.V2.Formati.RegoleEngineeringTia.MotivoSicurezza(nome,
                esistente == null ? "" : Api.Testo(esistente, "ProgrammingLanguage"), ruoli,
                esistente == null && CercaBloccoDiSistema(Api.Prop(cpu.Software,"BlockGroup"), nome) != null);
            if(m.Length > 0) throw new InvalidOperationException(m);
            // If the safety data could not be read, an existing OB cannot be ruled out as the
            // safety OB, so it is refused.
            if(!letta && esistente != null && esistente.GetType().Name == "OB")
                throw new InvalidOperationException("Non riesco a leggere l'amministrazione di sicurezza della CPU, quindi non so se '" + nome + "' sia l'OB del programma di sicurezza. Un OB esistente non lo sostituisco senza saperlo: fallo da TIA.");
        }

        private static List<KeyValuePair<string, string>> BlocchiDelProgrammaF(Api api, Programma.Cpu cpu, out bool letta)
        {
            var ruoli = new List<KeyValuePair<string, string>>();
            letta = false;
            try {
                // When the service is absent, admin is null and letta still becomes true: the CPU
                // is treated as standard.
                var admin = api.Servizio(cpu.Elemento, "Siemens.Engineering.Safety.SafetyAdministration");
                // Each runtime group adds six pairs, one per role: the description with the group
                // name, and the name read from that group's property.
                if(admin != null) foreach(var g in Api.Elenco(Api.Prop(admin, "RuntimeGroups"))) {
                    foreach(var r in RuoliDelProgrammaF) ruoli.Add(new KeyValuePair<string, string>(
                        r.Value + " (gruppo «" + Api.Testo(g, "Name") + "»)", Api.Testo(g, r.Key)));
                }
                // An exception anywhere above skips this line, so letta stays false while any
                // pairs already collected are still returned.
                letta = true;
            } catch(Exception) { }
            return ruoli;
        }

        /// <summary>
        /// Searches only the system block groups; normal blocks are searched by
        /// Programma.CercaBlocco.
        /// </summary>
        private static object CercaBloccoDiSistema(object gruppoBlocchi, string nome)
        {
            // i blocchi di sistema stanno in SystemBlockGroups, non in Blocks
            foreach(var g in Api.Elenco(Api.Prop(gruppoBlocchi, "SystemBlockGroups"))) {
                var b = Programma.CercaBlocco(g, nome);
                if(b != null) return b;
            }
            return null;
        }

        // -------------------- scrittura non ammessa fuori dalla copia --------------------

        /// <summary>
        /// Il progetto aperto deve stare *sotto la cartella dichiarata di copie di lavoro*,
        /// e quella cartella dev'essere dichiarata prima di qualunque scrittura. Senza
        /// dichiarazione non si scrive nulla: un file di progetto non porta scritto se è
        /// l'originale dell'impianto o una copia.
        /// </summary>
        private static void GuardiaCopia(string progetto, string radice)
        {
            // An empty or blank root is refused before any path is resolved, so no write can
            // happen without a declared copies root.
            if(string.IsNullOrWhiteSpace(radice))
                throw new InvalidOperationException(
                    "La cartella delle copie di lavoro non è dichiarata. Finché non "+
                    "lo è, non scrivo in nessun progetto: un file di progetto non "+
                    "porta scritto se è l'originale dell'impianto o una copia.");
            string real, base2;
            try {
                // Niente link o reparse point sul percorso della radice e del progetto.
                Copie.SenzaLink(Path.GetFullPath(radice).TrimEnd(Path.DirectorySeparatorChar));
                Copie.SenzaLink(Path.GetDirectoryName(Path.GetFullPath(progetto)));
                // Both the root and the project folder go through the link check, and the project
                // path is then resolved. Any failure becomes a single "invalid paths" error.
                real = Zalvoro.V2.Formati.ConfineCopie.Risolvi(progetto);
            } catch(Exception e) {
                throw new InvalidOperationException("Percorsi non validi: " + e.GetBaseException().Message);
            }
            base2=Zalvoro.V2.Formati.ConfineCopie.Radice(radice);
            // The resolved project path must lie under the resolved root. Otherwise the write is
            // refused.
            if(!Zalvoro.V2.Formati.ConfineCopie.Sotto(real,base2))
                throw new InvalidOperationException(
                    "Il progetto aperto ('" + real + "') non sta sotto la cartella "+
                    "delle copie di lavoro ('" + base2 + "'). Scrivere nell'originale "+
                    "di un impianto non si annulla: rifiutato.");
        }

        // Il percorso del progetto aperto adesso nella sessione con quel PID.
        private static string PercorsoVivo(Api api,int pid){var proc=api.Tipo("Siemens.Engineering.TiaPortal").GetMethod("GetProcesses",Type.EmptyTypes).Invoke(null,null);foreach(var p in Api.Elenco(proc))if(Convert.ToInt32(Api.Prop(p,"Id")??(object)0)==pid){try{var v=Api.Prop(p,"ProjectPath");return v==null?"":v.ToString();}catch(Exception){return "";}}throw new InvalidOperationException("La sessione TIA con PID "+pid+" non c'è più.");}

        // La versione TIA dichiarata dalla sessione con quel PID; vuota se non si trova.
        private static string VersioneDi(Api api,int pid){var proc=api.Tipo("Siemens.Engineering.TiaPortal").GetMethod("GetProcesses",Type.EmptyTypes).Invoke(null,null);foreach(var p in Api.Elenco(proc))if(Convert.ToInt32(Api.Prop(p,"Id")??(object)0)==pid)return Api.Testo(p,"Version");return "";}
        /// <summary>
        /// Blank input never matches. Full paths are compared case-insensitively, and if
        /// GetFullPath throws the raw strings are compared instead.
        /// </summary>
        private static bool StessoFile(string a,string b){if(string.IsNullOrWhiteSpace(a)||string.IsNullOrWhiteSpace(b))return false;try{return string.Equals(Path.GetFullPath(a),Path.GetFullPath(b),StringComparison.OrdinalIgnoreCase);}catch(Exception){return string.Equals(a,b,StringComparison.OrdinalIgnoreCase);}}

        /// <summary>
        /// Il numero dichiarato nel sorgente con il commento `// BLOCK_NUMBER: n`; 0 se non c'è.
        /// </summary>
        private static int NumeroDichiarato(string percorso)
        {
            var testo = File.ReadAllText(percorso);
            // A match gives a number only when the BLOCK_NUMBER line alternative matched. For
            // example, "// BLOCK_NUMBER: 42" at the start of a line returns 42, and matches on the
            // S7_Optimized_Access attribute are skipped.
            foreach (Match m in Regex.Matches(testo, @"\{\s*S7_Optimized_Access[^}]*\}|^\s*//\s*BLOCK_NUMBER\s*:\s*(\d+)",
                                RegexOptions.IgnoreCase | RegexOptions.Multiline))
                // A digit string too large for int makes int.Parse throw, and Importa stops before
                // anything is archived.
                if (m.Groups.Count > 1 && m.Groups[1].Success) return int.Parse(m.Groups[1].Value);
            return 0;
        }

        /// <summary>Blocco *dello stesso tipo* col numero dato, se c'è. Stesso numero, tipo diverso, convive.</summary>
        private static string BloccoConNumero(object gruppo, int numero, string tipo)
        {
            if(gruppo == null) return null;
            foreach(var b in Api.Elenco(Api.Prop(gruppo, "Blocks"))) {
                // Blocks whose number cannot be read are skipped, so they never count as a
                // conflict.
                int n; try { n = Convert.ToInt32(Api.Prop(b, "Number") ?? (object)0); } catch(Exception) { continue; }
                // Checks the blocks of this group first, then recurses into subgroups depth-first.
                // Returns the first same-type block with that number.
                if(n == numero && TipoBlocco(b) == tipo) return Api.Testo(b, "Name");
            }
            foreach(var sub in Api.Elenco(Api.Prop(gruppo, "Groups"))) {
                var trovato = BloccoConNumero(sub, numero, tipo);
                if(trovato != null) return trovato;
            }
            return null;
        }

        /// <summary>
        /// La collezione `Blocks` del gruppo che contiene quel blocco.
        /// </summary>
        private static object ComposizioneDelBlocco(object gruppo, string nome)
        {
            // Returns the Blocks collection that directly contains the name, searching
            // depth-first. Returns null when no group holds the block.
            var blocks = Api.Prop(gruppo, "Blocks");
            if(Api.Elenco(blocks).Any(b => string.Equals(Api.Testo(b, "Name"), nome, StringComparison.OrdinalIgnoreCase))) return blocks;
            foreach(var sub in Api.Elenco(Api.Prop(gruppo, "Groups"))) {
                var trovato = ComposizioneDelBlocco(sub, nome);
                if(trovato != null) return trovato;
            }
            return null;
        }

        private static string TipoBlocco(object blocco)
        {
            // Maps the runtime class name of the Openness object to the SCL keyword used by
            // Sorgente. Both GlobalDB and InstanceDB become DATA_BLOCK.
            switch(blocco.GetType().Name) {
                case "FB": return "FUNCTION_BLOCK";
                case "FC": return "FUNCTION";
                case "OB": return "ORGANIZATION_BLOCK";
                case "InstanceDB": case "GlobalDB": return "DATA_BLOCK";
                default: return "";
            }
        }

        /// <summary>
        /// Archivio del progetto prima di scrivere: vale per *il gesto che sta per seguire*.
        /// Si prende ciò che è là *adesso*, sul progetto vivo, con un'etichetta che lo
        /// riconduce a cosa sta per succedere. Senza archivio non si scrive.
        /// </summary>
        internal static string Archivia(Api api, object progetto, string cartella, string blocco)
        {
            // No archive folder means no write. The import stops before any TIA call.
            if(string.IsNullOrWhiteSpace(cartella))
                throw new InvalidOperationException("Nessuna cartella per l'archivio del progetto: non scrivo senza rete.");
            Directory.CreateDirectory(cartella);
            // The label names the block about to be written, with a timestamp to the second.
            var etichetta = "prima-di-" + blocco + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
            // Archive writes into a fresh temporary folder, which is removed in the finally block
            // whatever the outcome.
            var tmp = Path.Combine(Path.GetTempPath(), "sa-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(tmp);
            try {
                object modo;
                try {
                    modo = Enum.Parse(api.Tipo("Siemens.Engineering.ProjectArchivationMode"), "Compressed");
                    // Any Archive failure becomes an exception that cancels the import. Nothing
                    // has been written to the project at this point.
                    Api.Chiama(progetto, "Archive", new DirectoryInfo(tmp), "a", modo);
                }
                catch(Exception e) { throw new InvalidOperationException(
                    "Archivio del progetto non riuscito (" + e.GetBaseException().Message +
                    "). L'import è annullato: senza archivio non c'è modo di tornare indietro. "+
                    "Spesso basta salvare il progetto in TIA e riprovare."); }
                // Takes the newest file starting with "a" in the temporary folder. A missing or
                // empty file is refused.
                var fatto = Directory.GetFiles(tmp, "a*").OrderByDescending(f => new FileInfo(f).LastWriteTimeUtc).FirstOrDefault();
                if(fatto == null || new FileInfo(fatto).Length == 0) throw new InvalidOperationException(
                    "L'archivio del progetto risulta vuoto o assente. Import annullato.");
                var ext = Path.GetExtension(fatto);
                var preso = Path.Combine(cartella, etichetta + ext);
                // If two archives for the same block land in the same second, a four-character
                // random suffix avoids overwriting the first.
                if(File.Exists(preso)) preso = Path.Combine(cartella, etichetta + "-" + Guid.NewGuid().ToString("N").Substring(0, 4) + ext);
                File.Move(fatto, preso);
                if(!File.Exists(preso) || new FileInfo(preso).Length == 0) throw new InvalidOperationException(
                    "L'archivio del progetto risulta vuoto o assente. Import annullato.");
                // Returns the final path, which Importa reports and quotes in its failure
                // messages.
                return preso;
            } finally {
                // Cleanup errors are ignored so that they do not hide the archive result or the
                // original exception.
                try { if(Directory.Exists(tmp)) Directory.Delete(tmp, true); } catch(Exception) { }
            }
        }

        /// <summary>
        /// Copia del blocco *così com'è*, generata da TIA (`ExternalSourceGroup.GenerateSource`
        /// sul solo blocco, oppure export XML) e salvata come sorgente riutilizzabile.
        /// Se non riesce, non sostituisco.
        /// </summary>
        private static string CopiaDelBlocco(Api api, object software, object blocco, string cartella, string nome, bool xml = false)
        {
            Directory.CreateDirectory(cartella);
            // The copy file name follows the project archive label, with a .xml or .scl extension.
            var e = Path.Combine(cartella, "prima-di-" + nome + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss")+(xml?".xml":".scl"));
            try {
                if(xml)
                    Api.Chiama(blocco,"Export",new FileInfo(e),Enum.Parse(api.Tipo("Siemens.Engineering.ExportOptions"),"WithDefaults"));
                else{
                    var eg = Api.Prop(software, "ExternalSourceGroup");
                    var opzioni = Enum.Parse(api.Tipo("Siemens.Engineering.SW.ExternalSources.GenerateOptions"), "None");
                    var blocchi = Array.CreateInstance(api.Tipo("Siemens.Engineering.SW.ExternalSources.IGenerateSource"), 1);
                    blocchi.SetValue(blocco, 0);
                    #pragma warning disable CS0618
                    // GenerateSource receives a one-element array of the interface type, so only
                    // this block's source is written.
                    Api.Chiama(eg, "GenerateSource", blocchi, new FileInfo(e), opzioni);
                    #pragma warning restore CS0618
                }
            } catch(Exception ex) {
                // If the copy fails, the import is cancelled. The project archive taken earlier
                // remains on disk.
                throw new InvalidOperationException(
                    "Copia del blocco '" + nome + "' non riuscita (" + ex.GetBaseException().Message +
                    "). L'import è annullato: non sostituisco un blocco di cui non ho una copia.");
            }
            // A missing or empty copy file is refused as well, even when the call did not throw.
            if(!File.Exists(e) || new FileInfo(e).Length == 0) throw new InvalidOperationException(
                "La copia del blocco risulta vuota. Import annullato.");
            return e;
        }

        /// <summary>
        /// Best-effort release: null and non-disposable objects are ignored, and dispose errors are
        /// swallowed.
        /// </summary>
        private static void Libera(object o)
        {
            var d = o as IDisposable;
            if(d != null) { try { d.Dispose(); } catch(Exception) { } }
        }

        /// <summary>
        /// Dispose che deve riuscire: la *transazione* segna il lavoro definitivo. Se TIA la
        /// rifiuta, non va in silenzio: l'errore dice di guardare TIA prima di riprovare.
        /// </summary>
        private static void LiberaDicendolo(object o, string cosa)
        {
            // A null or non-disposable object is ignored here too. A dispose error is turned into
            // an exception that names the step and points to the prior archive.
            var d = o as IDisposable;
            if(d == null) return;
            try { d.Dispose(); } catch(Exception e) {
                throw new InvalidOperationException(
                    "TIA ha rifiutato " + cosa + ": " + e.GetBaseException().Message +
                    ". Niente è stato scritto, oppure è stato scritto a metà: guarda il "+
                    "progetto in TIA prima di riprovare. L'archivio fatto prima della "+
                    "scrittura è il punto a cui tornare.", e);
            }
        }

        // -------------- candidato DB separato e adozione isolata --------------

        internal static object PreparaCandidatoDb(Api api, Programma.Collegamento origine,
            string sorgente, string nome, string radice, string cartellaArchivio,
            string dispositivo, string filePiano) {
            // GuardiaDati adds to VerificaCopia the rule that only Openness 20 may update existing
            // DBs.
            GuardiaDati(api, origine, radice);
            // The plan and proposal files are held open with FileShare.Read, so they cannot be
            // changed while the candidate is prepared.
            using(var ps=new FileStream(filePiano,FileMode.Open,FileAccess.Read,FileShare.Read))
            using(var ss=new FileStream(sorgente,FileMode.Open,FileAccess.Read,FileShare.Read)) {
            using(new Finestre(api, origine.Portale))
            using((IDisposable)Api.Chiama(origine.Portale,"ExclusiveAccess","Zalvoro prepara un candidato DB separato")) {
                // The checks are repeated under exclusive access. The origin must be saved;
                // nothing is saved automatically here.
                GuardiaDati(api,origine,radice);
                var modificato=Api.Prop(origine.Progetto,"IsModified");
                if(!(modificato is bool)||(bool)modificato)throw new InvalidOperationException("La copia origine deve essere salvata prima di preparare il candidato DB. Nessun salvataggio automatico eseguito.");
                var doc=Zalvoro.V2.Formati.ContrattoDatiTia.Leggi(filePiano);Zalvoro.V2.Formati.ContrattoDatiTia.Cambi(doc);
                var cpu=Programma.CpuScelta(origine,dispositivo);
                // The plan is bound to this origin file, CPU id, article, firmware, exact TIA
                // version and block name. Any difference refuses the plan.
                if(!StessoFile((string)doc.Root.Attribute("progetto"),origine.Percorso)||(string)doc.Root.Attribute("cpu")!=cpu.Id||(string)doc.Root.Attribute("articolo")!=cpu.Articolo||(string)doc.Root.Attribute("firmware")!=cpu.Firmware||(string)doc.Root.Attribute("tia")!=api.Versione||(string)doc.Root.Attribute("blocco")!=nome)throw new InvalidOperationException("Piano legato a un altro progetto, CPU, versione TIA o DB.");
                // The proposal's file hash must equal the one recorded in the plan.
                if(Zalvoro.V2.Formati.ContrattoDatiTia.HashFile(sorgente)!=(string)doc.Root.Attribute("sha256Proposta"))throw new InvalidOperationException("Contenuto della proposta cambiato dopo il piano.");
                // A fresh GUID folder keeps the proposal and plan snapshots and all evidence files
                // for this attempt.
                var cartella=Path.Combine(cartellaArchivio,"cand-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(cartella);
                var file=Path.Combine(cartella,"proposta.xml");File.Copy(sorgente,file);
                var copiaPiano=Path.Combine(cartella,"piano.xml");File.Copy(filePiano,copiaPiano);var hashPiano=Zalvoro.V2.Formati.ContrattoDatiTia.HashFile(filePiano);
                using(new System.IO.FileStream(file,System.IO.FileMode.Open,System.IO.FileAccess.Read,System.IO.FileShare.Read)){
                // The snapshot is re-read and must be a GlobalDB with the planned name and the
                // planned hash. The open stream keeps it from changing afterwards.
                var letta=Zalvoro.V2.Formati.BloccoXml.Leggi(file);if(letta.Classe!="GlobalDB"||letta.Nome!=nome||Zalvoro.V2.Formati.ContrattoDatiTia.HashFile(file)!=(string)doc.Root.Attribute("sha256Proposta"))throw new InvalidOperationException("Snapshot diverso dal solo GlobalDB pianificato.");
                // The origin block must still exist as a GlobalDB and must pass the safety guard.
                var corrente=Programma.CercaBlocco(Api.Prop(cpu.Software,"BlockGroup"),nome);GuardiaSicurezza(api,cpu,corrente,nome);if(corrente==null||corrente.GetType().Name!="GlobalDB")throw new InvalidOperationException("Il piano richiede un GlobalDB esistente.");
                var exp=ExportDati(api,corrente,cartella,"origine-prima");
                var proposta=Zalvoro.V2.Formati.ContrattoDatiTia.Leggi(file);
                // The proposal is checked against a fresh export of the origin block and against
                // the plan.
                Zalvoro.V2.Formati.ContrattoDatiTia.VerificaProposta(Zalvoro.V2.Formati.ContrattoDatiTia.Leggi(exp),proposta,doc);
                // Every CPU object in the origin must still match the hashes recorded in the plan
                // before any change is made.
                ConfrontaCpu(api,cpu.Software,doc,Path.Combine(cartella,"origine-cpu-prima"));
                // Single throws unless exactly one GlobalDB with this exact name is in the
                // inventory. Its key marks the one object that may differ later.
                var chiave=TuttiDati(cpu.Software).Single(x=>x.Oggetto.GetType().Name=="GlobalDB"&&Api.Testo(x.Oggetto,"Name")==nome).Chiave;
                // The origin archive is also the source that the candidate is retrieved from, so
                // the candidate starts from what was just checked.
                var archivioOrigine=Archivia(api,origine.Progetto,cartellaArchivio,"cand-"+Guid.NewGuid().ToString("N").Substring(0,8));
                using(new System.IO.FileStream(archivioOrigine,System.IO.FileMode.Open,System.IO.FileAccess.Read,System.IO.FileShare.Read)){
                // Records the origin's on-disk hashes, to show later that the origin did not
                // change while the candidate was prepared.
                var revisioneOrigine=RevisionePersistenteDb(origine.Percorso);
                // The contract hash the target block must have after the change; ConfrontaCpu
                // compares the target against it.
                var hashTarget=Zalvoro.V2.Formati.ContrattoDatiTia.HashContratto(proposta);
                // The candidate goes to a new random folder under the copies root, so it passes
                // GuardiaCopia like any working copy.
                var destinazione=Path.Combine(Path.GetFullPath(radice),"Candidato_"+Guid.NewGuid().ToString("N").Substring(0,12));
                Copie.SenzaLink(destinazione);if(Directory.Exists(destinazione)||File.Exists(destinazione))throw new InvalidOperationException("Destinazione candidato gia esistente.");
                object tia=null;string progetto=null,esportDopo=null;object controlloCompilazione=null;var importato=false;
                try{
                    // A separate portal without user interface is used, so the connected session's
                    // project is never touched.
                    tia=Activator.CreateInstance(api.Tipo("Siemens.Engineering.TiaPortal"),Enum.Parse(api.Tipo("Siemens.Engineering.TiaPortalMode"),"WithoutUserInterface"));
                    using(new Finestre(api,tia)){
                        var copia=Api.Chiama(Api.Prop(tia,"Projects"),"Retrieve",new FileInfo(archivioOrigine),new DirectoryInfo(destinazione));progetto=Api.Testo(copia,"Path");
                        // The retrieved project must lie inside the candidate folder. The
                        // candidate connection uses this portal's own PID.
                        var rootD=System.IO.Path.GetFullPath(destinazione);if(!System.IO.Path.GetFullPath(progetto).StartsWith(rootD+System.IO.Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Retrieve ha restituito un progetto fuori dalla destinazione del candidato.");var candidato=new Programma.Collegamento{Portale=tia,Progetto=copia,Pid=Convert.ToInt32(Api.Prop(Api.Chiama(tia,"GetCurrentProcess"),"Id")),Percorso=progetto,Nome=Api.Testo(copia,"Name")};
                        using(var accessoCan=(IDisposable)Api.Chiama(tia,"ExclusiveAccess","Zalvoro verifica il candidato DB")){
                            GuardiaDati(api,candidato,radice);
                            var cpuCan=Programma.CpuScelta(candidato,cpu.Id);
                            // The candidate CPU must match the origin CPU in both article and
                            // firmware.
                            if(cpuCan.Articolo!=cpu.Articolo||cpuCan.Firmware!=cpu.Firmware)throw new InvalidOperationException("CPU del candidato differente dall'origine.");
                            // Before import, the candidate CPU must equal the plan object for
                            // object.
                            ConfrontaCpu(api,cpuCan.Software,doc,Path.Combine(cartella,"candidato-cpu-prima"));
                            object transazioneCan=null;var confermato=false;
                            try{
                                transazioneCan=Api.Chiama(accessoCan,"Transaction",copia,"Zalvoro: valori iniziali sul solo candidato DB");
                                // The import goes into the group that holds the block, with
                                // Override. Exactly one GlobalDB with the planned name must come
                                // back.
                                var importati=Api.Elenco(Api.Chiama(ComposizioneDelBlocco(Api.Prop(cpuCan.Software,"BlockGroup"),nome),"Import",new FileInfo(file),Enum.Parse(api.Tipo("Siemens.Engineering.ImportOptions"),"Override"))).ToArray();
                                if(importati.Length!=1||Api.Testo(importati[0],"Name")!=nome||importati[0].GetType().Name!="GlobalDB")throw new InvalidOperationException("Import candidato diverso dal solo GlobalDB pianificato.");
                                Api.Chiama(transazioneCan,"CommitOnDispose");confermato=true;
                            }finally{LiberaDicendolo(transazioneCan,confermato?"la conferma sul solo candidato DB":"l'annullamento sul solo candidato DB");}
                            // From here a failure is reported as already confirmed inside the
                            // candidate, but never adoptable.
                            importato=true;
                            // The whole CPU software is compiled. A missing ErrorCount is refused
                            // rather than read as zero.
                            var compilazione=api.Servizio(cpuCan.Software,"Siemens.Engineering.Compiler.ICompilable");if(compilazione==null)throw new InvalidOperationException("Compilazione software CPU non disponibile sul candidato.");var esito=Api.Chiama(compilazione,"Compile");var err=Api.Prop(esito,"ErrorCount");if(err==null)throw new InvalidOperationException("Compilazione candidato senza conteggio errori osservabile.");var errori=Convert.ToInt32(err);
                            controlloCompilazione=new{stato=Api.Testo(esito,"State"),errori=errori,avvisi=Convert.ToInt32(Api.Prop(esito,"WarningCount")??(object)0),messaggi=MessaggiTipo(Api.Prop(esito,"Messages")).ToArray()};
                            // The compile evidence is written before the error check, so it
                            // survives a failing compile.
                            File.WriteAllText(Path.Combine(cartella,"compilazione-candidato.json"),new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(controlloCompilazione));
                            if(errori!=0)throw new InvalidOperationException("Compilazione candidato con "+errori+" errori.");
                            // After compile, every object must match the plan, except the target
                            // key, which must match hashTarget.
                            ConfrontaCpu(api,cpuCan.Software,doc,Path.Combine(cartella,"candidato-cpu-compilato"),chiave,hashTarget);esportDopo=ExportDati(api,Programma.CercaBlocco(Api.Prop(cpuCan.Software,"BlockGroup"),nome),cartella,"candidato-compilato");
                            Api.Chiama(copia,"Save");
                        }
                        // Closing and reopening shows that the saved file, not only the in-memory
                        // state, carries the change. The comparison is repeated on the reopened
                        // project.
                        Api.Chiama(copia,"Close");
                        candidato.Progetto=Api.Chiama(Api.Prop(tia,"Projects"),"Open",new FileInfo(progetto));
                        using((IDisposable)Api.Chiama(tia,"ExclusiveAccess","Zalvoro verifica il candidato DB riaperto")){
                            GuardiaDati(api,candidato,radice);var cpuRi=Programma.CpuScelta(candidato,cpu.Id);ConfrontaCpu(api,cpuRi.Software,doc,Path.Combine(cartella,"candidato-cpu-riaperto"),chiave,hashTarget);esportDopo=ExportDati(api,Programma.CercaBlocco(Api.Prop(cpuRi.Software,"BlockGroup"),nome),cartella,"candidato-riaperto");
                        }
                        // The reopened candidate is closed. The portal is disposed in the finally
                        // block below.
                        Api.Chiama(candidato.Progetto,"Close");
                    }
                }catch(Exception e){File.WriteAllText(Path.Combine(cartella,"candidato-rifiutato.json"),new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(new{percorsoCandidato=progetto,confermatoNelCandidato=importato,adottabile=false,errore=e.GetBaseException().Message}));throw new InvalidOperationException("Candidato DB non adottabile. La copia collegata non e' stata importata o salvata. Prove: "+cartella+". "+e.GetBaseException().Message,e);}
                finally{if(tia is IDisposable d)d.Dispose();}
                // The origin must still be the same saved session, with the same on-disk revision
                // as before the candidate work.
                GuardiaDati(api,origine,radice);
                var modificatoAtteso=Api.Prop(origine.Progetto,"IsModified");
                // The same message is used for an unsaved origin and for changed revision hashes.
                if(!(modificatoAtteso is bool)||(bool)modificatoAtteso)throw new InvalidOperationException("La revisione origine e' cambiata: candidato non adottabile.");if(!StessaRevisioneDb(revisioneOrigine,RevisionePersistenteDb(origine.Percorso)))throw new InvalidOperationException("La revisione origine e' cambiata: candidato non adottabile.");
                // After all candidate work, the origin CPU must still equal the plan without any
                // target exception.
                ConfrontaCpu(api,cpu.Software,doc,Path.Combine(cartella,"origine-cpu-dopo"));
                // The candidate's on-disk hashes are recorded; adoption refuses any later
                // difference.
                var revisioneCandidato=RevisionePersistenteDb(progetto);
                var manifest=Path.Combine(cartella,"candidato-verificato.json");
                var risultato=new{stato="candidato_verificato_non_adottato",manifest=manifest,blocco=nome,id_dispositivo=cpu.Id,origine=origine.Percorso,candidato=progetto,piano=copiaPiano,proposta=file,sha256Piano=hashPiano,sha256Proposta=Zalvoro.V2.Formati.ContrattoDatiTia.HashFile(file),archivio=archivioOrigine,sha256Archivio=Zalvoro.V2.Formati.ContrattoDatiTia.HashFile(archivioOrigine),hashContrattoPrima=Zalvoro.V2.Formati.ContrattoDatiTia.HashContratto(exp),hashContrattoDopo=hashTarget,verifica=esportDopo,compilazione=controlloCompilazione,revisioneOrigine=revisioneOrigine,revisioneCandidato=revisioneCandidato,sessioneInvariata=true,salvatoERiaperto=true,consumatoriEsterni="non osservati",valoriRuntime="non acquisiti"};
                // The plan snapshot must still have the hash taken when it was copied.
                if(Zalvoro.V2.Formati.ContrattoDatiTia.HashFile(copiaPiano)!=hashPiano)throw new InvalidOperationException("Snapshot piano cambiato durante la preparazione candidato.");
                // The manifest's hash is computed over exactly the UTF-8 bytes that are written,
                // without a BOM, so adoption can re-hash the file and compare.
                var testo=new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(risultato);var bytes=new System.Text.UTF8Encoding(false).GetBytes(testo);string hash;using(var sha=System.Security.Cryptography.SHA256.Create())hash=BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-","").ToLowerInvariant();System.IO.File.WriteAllBytes(manifest,bytes);
                // Registration keeps every hash and both revisions in memory. Only a manifest
                // registered here can be adopted, and Add throws on a key that is already present.
                CandidatiDb.Add(manifest,new CandidatoDbVerificato{Manifest=manifest,HashManifest=hash,Piano=copiaPiano,HashPiano=hashPiano,Proposta=file,HashProposta=Zalvoro.V2.Formati.ContrattoDatiTia.HashFile(file),Percorso=progetto,Origine=origine.Percorso,PidOrigine=origine.Pid,Cpu=cpu.Id,Nome=nome,Target=chiave,HashTarget=hashTarget,RevisioneOrigine=revisioneOrigine,RevisioneCandidato=revisioneCandidato});
                return risultato;
            }}
            }
            }
        }

        internal static Programma.Collegamento AdottaCandidatoDb(Api api, Programma.Collegamento origine,
            string manifest, string radice, string dossier) {
            // The manifest path is normalised and looked up case-insensitively. Anything not
            // registered in this process is refused.
            GuardiaDati(api, origine, radice);manifest=Path.GetFullPath(manifest);CandidatoDbVerificato v;if(!CandidatiDb.TryGetValue(manifest,out v))throw new InvalidOperationException("Candidato non registrato in questo ponte: prepararlo e qualificarlo nuovamente. Un manifest esterno o di una sessione precedente non autorizza l'adozione.");
            // The origin path and PID must be the ones that prepared the candidate.
            if(!StessoFile(v.Origine,origine.Percorso)||v.PidOrigine!=origine.Pid)throw new InvalidOperationException("La sessione origine del candidato e' cambiata. Nessuna adozione eseguita.");
            object tia=null;var adottato=false;Programma.Collegamento candidato=null;
            // The manifest, plan and proposal are held open read-shared while the origin is locked
            // and checked.
            try{using(new System.IO.FileStream(manifest,System.IO.FileMode.Open,System.IO.FileAccess.Read,System.IO.FileShare.Read))using(new System.IO.FileStream(v.Piano,System.IO.FileMode.Open,System.IO.FileAccess.Read,System.IO.FileShare.Read))using(new System.IO.FileStream(v.Proposta,System.IO.FileMode.Open,System.IO.FileAccess.Read,System.IO.FileShare.Read))using(new Finestre(api,origine.Portale))using((IDisposable)Api.Chiama(origine.Portale,"ExclusiveAccess","Zalvoro verifica l'origine prima di adottare il candidato DB")){
                // The three files must still match the registered hashes.
                GuardiaDati(api,origine,radice);if(Zalvoro.V2.Formati.ContrattoDatiTia.HashFile(manifest)!=v.HashManifest||Zalvoro.V2.Formati.ContrattoDatiTia.HashFile(v.Piano)!=v.HashPiano||Zalvoro.V2.Formati.ContrattoDatiTia.HashFile(v.Proposta)!=v.HashProposta)throw new InvalidOperationException("Manifest, piano o proposta del candidato modificati: adozione rifiutata.");
                // The origin must be saved and unchanged on disk, and the candidate's files must
                // be unchanged too.
                var ora=Api.Prop(origine.Progetto,"IsModified");if(!(ora is bool)||(bool)ora)throw new InvalidOperationException("Revisione origine cambiata o modifiche non salvate: adozione rifiutata.");if(!StessaRevisioneDb(v.RevisioneOrigine,RevisionePersistenteDb(origine.Percorso)))throw new InvalidOperationException("Revisione origine cambiata o modifiche non salvate: adozione rifiutata.");if(!StessaRevisioneDb(v.RevisioneCandidato,RevisionePersistenteDb(v.Percorso)))throw new InvalidOperationException("Revisione del candidato modificata: adozione rifiutata.");
                // Evidence for this attempt goes into a new folder. The origin CPU must still
                // equal the plan with no target exception, so the change was not made in the
                // origin.
                var piano=Zalvoro.V2.Formati.ContrattoDatiTia.Leggi(v.Piano);var telemetria=Path.Combine(dossier,"adotta-"+Guid.NewGuid().ToString("N"));var cpu=Programma.CpuScelta(origine,v.Cpu);ConfrontaCpu(api,cpu.Software,piano,Path.Combine(telemetria,"origine-cpu"));tia=Activator.CreateInstance(api.Tipo("Siemens.Engineering.TiaPortal"),Enum.Parse(api.Tipo("Siemens.Engineering.TiaPortalMode"),"WithoutUserInterface"));using(new Finestre(api,tia)){
                    // The candidate is opened in a new headless portal. Posseduto marks that the
                    // returned connection owns this portal.
                    var aperto=Api.Chiama(Api.Prop(tia,"Projects"),"Open",new FileInfo(v.Percorso));candidato=new Programma.Collegamento{Portale=tia,Progetto=aperto,Posseduto=true,Pid=Convert.ToInt32(Api.Prop(Api.Chiama(tia,"GetCurrentProcess"),"Id")),Percorso=Api.Testo(aperto,"Path"),Nome=Api.Testo(aperto,"Name")};using((IDisposable)Api.Chiama(tia,"ExclusiveAccess","Zalvoro rilegge il candidato prima del cambio sessione")){
                        // The opened path must be the registered one, saved, with the same
                        // revision. Its CPU identity must match the origin, and its contracts must
                        // match the plan with the target at hashTarget. The origin is checked once
                        // more after that.
                        GuardiaDati(api,candidato,radice);var stessa=StessoFile(candidato.Percorso,v.Percorso);bool sporco=true;if(stessa){var x=Api.Prop(aperto,"IsModified");sporco=!(x is bool)||(bool)x;}if(!stessa||sporco||!StessaRevisioneDb(v.RevisioneCandidato,RevisionePersistenteDb(v.Percorso)))throw new InvalidOperationException("Candidato cambiato durante l'apertura: nessuna adozione.");var ca=Programma.CpuScelta(candidato,v.Cpu);if(ca.Articolo!=cpu.Articolo||ca.Firmware!=cpu.Firmware)throw new InvalidOperationException("Identita CPU del candidato differente dall'origine.");ConfrontaCpu(api,ca.Software,piano,Path.Combine(telemetria,"candidato-cpu"),v.Target,v.HashTarget);GuardiaDati(api,origine,radice);var ed=Api.Prop(origine.Progetto,"IsModified");var chg=!(ed is bool)||(bool)ed;if(chg||!StessaRevisioneDb(v.RevisioneOrigine,RevisionePersistenteDb(origine.Percorso)))throw new InvalidOperationException("Origine cambiata durante apertura candidato: nessuna adozione.");
                    }File.WriteAllText(Path.Combine(telemetria,"adozione-verificata.json"),new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(new{origine=origine.Percorso,pidOrigine=origine.Pid,candidato=candidato.Percorso,pid=candidato.Pid,manifest=manifest,sha256Manifest=v.HashManifest,sessionePrecedenteNonChiusa=true}));}
                // On success, the entry is removed so that a manifest adopts only once. The portal
                // is disposed only on failure; on success it stays alive inside the returned
                // connection.
                adottato=true;
            }CandidatiDb.Remove(manifest);return candidato;}finally{if(!adottato&&tia is IDisposable d)d.Dispose();}
        }

        /// <summary>
        /// Hashes the project file and every .plf file in the project folder tree, keyed by path in
        /// ordinal order. Both must be present, or the revision counts as not observable.
        /// FileShare.ReadWrite lets this read files that TIA holds open.
        /// </summary>
        private static Dictionary<string,string> RevisionePersistenteDb(string progetto){var cartella=Path.GetDirectoryName(Path.GetFullPath(progetto));Copie.SenzaLink(cartella);var files=Directory.GetFiles(cartella,"*",SearchOption.AllDirectories).Where(x=>string.Equals(x,progetto,StringComparison.OrdinalIgnoreCase)||Path.GetExtension(x).Equals(".plf",StringComparison.OrdinalIgnoreCase)).OrderBy(x=>x,StringComparer.Ordinal).ToArray();if(!files.Contains(progetto,StringComparer.OrdinalIgnoreCase)||!files.Any(x=>Path.GetExtension(x).Equals(".plf",StringComparison.OrdinalIgnoreCase)))throw new InvalidOperationException("Revisione persistente del progetto non osservabile.");var r=new Dictionary<string,string>(StringComparer.Ordinal);foreach(var f in files){Copie.SenzaLink(Path.GetDirectoryName(f));using(var s=new System.IO.FileStream(f,System.IO.FileMode.Open,System.IO.FileAccess.Read,System.IO.FileShare.ReadWrite))using(var sha=System.Security.Cryptography.SHA256.Create())r.Add(f,BitConverter.ToString(sha.ComputeHash(s)).Replace("-","").ToLowerInvariant());}return r;}
        /// <summary>
        /// Equal only when both maps have the same number of paths and every path has the same
        /// hash. For example, one added .plf file or one changed hash makes them differ.
        /// </summary>
        private static bool StessaRevisioneDb(Dictionary<string,string> prima,Dictionary<string,string> dopo){return prima.Count==dopo.Count&&prima.All(x=>{string y;return dopo.TryGetValue(x.Key,out y)&&y==x.Value;});}
        /// <summary>
        /// Everything registered for a verified candidate, compared again at adoption.
        /// </summary>
        private sealed class CandidatoDbVerificato{public string Manifest,HashManifest,Piano,HashPiano,Proposta,HashProposta,Percorso,Origine,Cpu,Nome,Target,HashTarget;public int PidOrigine;public Dictionary<string,string> RevisioneOrigine,RevisioneCandidato;}
        /// <summary>
        /// Process-wide and never persisted. Every entry ends when the process ends, and adoption
        /// removes its own entry.
        /// </summary>
        private static readonly Dictionary<string,CandidatoDbVerificato> CandidatiDb=new Dictionary<string,CandidatoDbVerificato>(StringComparer.OrdinalIgnoreCase);

        // Impronta su disco del progetto, per confrontare due momenti.
        internal static Dictionary<string,string> ImprontaSuDisco(string progetto,out string motivo){motivo="";try{return RevisionePersistenteDb(progetto);}catch(Exception e){motivo=e.GetBaseException().Message;return null;}}
        /// <summary>
        /// Exposes the revision comparison to other callers under the fingerprint name.
        /// </summary>
        internal static bool StessaImpronta(Dictionary<string,string> prima,Dictionary<string,string> dopo){return StessaRevisioneDb(prima,dopo);}

        // Inventario di blocchi e tipi della CPU, con una chiave di percorso stabile.
        private sealed class OggettoDati{public string Chiave;public object Oggetto;}
        /// <summary>
        /// The key is the collection name, a colon, the group path and the object name. For
        /// example, X at the root gives "Blocks:/X", and X inside group G gives "Blocks:/G/X".
        /// </summary>
        private static IEnumerable<OggettoDati> OggettiDati(object gruppo,string composizione,string percorso){
            foreach(var o in Api.Elenco(Api.Prop(gruppo,composizione)))yield return new OggettoDati{Chiave=composizione+":"+percorso+"/"+Api.Testo(o,"Name"),Oggetto=o};
            foreach(var sub in Api.Elenco(Api.Prop(gruppo,"Groups")))foreach(var o in OggettiDati(sub,composizione,percorso+"/"+Api.Testo(sub,"Name")))yield return o;
        }
        /// <summary>
        /// Blocks and types are combined and sorted by key in ordinal order, so the same CPU always
        /// gives the same sequence for comparison.
        /// </summary>
        private static OggettoDati[] TuttiDati(object software){return OggettiDati(Api.Prop(software,"BlockGroup"),"Blocks","").Concat(OggettiDati(Api.Prop(software,"TypeGroup"),"Types","")).OrderBy(x=>x.Chiave,StringComparer.Ordinal).ToArray();}
        /// <summary>
        /// A protected GlobalDB is refused because its contract cannot be exported. Any export that
        /// is missing or empty is refused as well.
        /// </summary>
        private static string ExportDati(Api api,object oggetto,string cartella,string etichetta){if(oggetto.GetType().Name=="GlobalDB"&&Api.Prop(oggetto,"IsKnowHowProtected") is bool&&(bool)Api.Prop(oggetto,"IsKnowHowProtected"))throw new InvalidOperationException("Contratto non osservabile: blocco protetto "+Api.Testo(oggetto,"Name")+". Piano dati rifiutato.");Directory.CreateDirectory(cartella);var p=Path.Combine(cartella,etichetta+".xml");Api.Chiama(oggetto,"Export",new FileInfo(p),Enum.Parse(api.Tipo("Siemens.Engineering.ExportOptions"),"WithDefaults"));if(!File.Exists(p)||new FileInfo(p).Length==0)throw new InvalidOperationException("Export dati assente: "+p);return p;}
        /// <summary>
        /// Every data-plan step needs the copy checks plus Openness major version 20.
        /// </summary>
        private static void GuardiaDati(Api api,Programma.Collegamento c,string radice){VerificaCopia(api,c,radice);if(api.Versione.Split('.')[0]!="20")throw new InvalidOperationException("Aggiornamento DB esistente disponibile soltanto con Openness V20 qualificata.");}
        public static object PianificaDb(Api api, Programma.Collegamento c, string nome, string modificheJson, string cartella, string radice, string dispositivo)
        {
            GuardiaDati(api,c,radice);
            // The JSON must be an object mapping member paths to new start values as strings.
            var modifiche=new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string,string>>(modificheJson);
            // The plan folder must not exist yet, so the exports of different plans never mix.
            if(Directory.Exists(cartella))throw new InvalidOperationException("La cartella del piano deve essere nuova.");
            Directory.CreateDirectory(cartella);
            // After the lock and the same checks, only an existing GlobalDB is planned. Its name
            // is taken from TIA's own spelling.
            using(new Finestre(api,c.Portale))using((IDisposable)Api.Chiama(c.Portale,"ExclusiveAccess","Zalvoro acquisisce il contratto DB e i consumatori offline")){GuardiaDati(api,c,radice);var cpu=Programma.CpuScelta(c,dispositivo);var software=cpu.Software;var corrente=Programma.CercaBlocco(Api.Prop(software,"BlockGroup"),nome);GuardiaSicurezza(api,cpu,corrente,nome);if(corrente==null||corrente.GetType().Name!="GlobalDB")throw new InvalidOperationException("Piano disponibile soltanto per GlobalDB esistenti, non InstanceDB o UDT.");nome=Api.Testo(corrente,"Name");
                var prima=Zalvoro.V2.Formati.ContrattoDatiTia.Leggi(ExportDati(api,corrente,cartella,"prima"));
                // Proponi applies the changes to the exported contract. Members maps paths to
                // member elements, and every planned path must be found there.
                var dopo=Zalvoro.V2.Formati.ContrattoDatiTia.Proponi(prima,modifiche);var fileProposta=Path.Combine(cartella,"proposta.xml");dopo.Save(fileProposta);var membri=Zalvoro.V2.Formati.ContrattoDatiTia.Membri(prima);
                // Every block and type of the CPU is exported as cpu-00001, cpu-00002 and so on,
                // and its contract hash is recorded under its key.
                var cpuDoc=new XElement("ContrattiCpu");int n=0;foreach(var o in TuttiDati(software)){var t=ExportDati(api,o.Oggetto,cartella,"cpu-"+(++n).ToString("D5"));cpuDoc.Add(new XElement("Oggetto",new XAttribute("chiave",o.Chiave),new XAttribute("hash",Zalvoro.V2.Formati.ContrattoDatiTia.HashContratto(t)),new XAttribute("file",Path.GetFileName(t))));}
                // The plan binds project, CPU, article, firmware, TIA version, block, the before
                // hash and the proposal's file hash. For each change it records the data type,
                // whether a start value existed, the old value (empty if none) and the new value.
                var piano=new XDocument(new XElement("PianoImportDati",new XAttribute("versione","1"),new XAttribute("progetto",c.Percorso),new XAttribute("cpu",cpu.Id),new XAttribute("articolo",cpu.Articolo),new XAttribute("firmware",cpu.Firmware),new XAttribute("tia",api.Versione),new XAttribute("blocco",nome),new XAttribute("hashPrima",Zalvoro.V2.Formati.ContrattoDatiTia.HashContratto(prima)),new XAttribute("sha256Proposta",Zalvoro.V2.Formati.ContrattoDatiTia.HashFile(fileProposta)),new XElement("Modifiche",modifiche.Select(x=>new XElement("Membro",new XAttribute("percorso",x.Key),new XAttribute("tipo",(string)membri[x.Key].Attribute("Datatype")??""),new XAttribute("primaPresente",membri[x.Key].Elements().Any(y=>y.Name.LocalName=="StartValue")),new XElement("Prima",(membri[x.Key].Elements().FirstOrDefault(y=>y.Name.LocalName=="StartValue")?.Value)??""),new XElement("Dopo",x.Value)))),cpuDoc));
                var file=Path.Combine(cartella,"piano.xml");piano.Save(file);
                // Nothing is written to the project in this step; it only reads, exports and
                // writes files.
                return new{blocco=nome,id_dispositivo=cpu.Id,percorso=fileProposta,piano_dati=file,sha256Proposta=Zalvoro.V2.Formati.ContrattoDatiTia.HashFile(fileProposta),sha256Piano=Zalvoro.V2.Formati.ContrattoDatiTia.HashFile(file),hashContrattoPrima=Zalvoro.V2.Formati.ContrattoDatiTia.HashContratto(prima),modifiche=modifiche,contrattiCpu=n,nota="Piano acquisito; TIA non modificato. Tutti i dati non pianificati devono restare identici. Nessuna attestazione dello stato runtime o dei consumatori esterni HMI."};}
        }

        /// <summary>
        /// The current key list must equal the plan keys in sorted order. Each export must then
        /// hash to the planned value, except the target key, which must hash to hashTarget. For
        /// example, an added block changes the key list and fails before any export.
        /// </summary>
        private static void ConfrontaCpu(Api api,object software,XDocument piano,string cartella,string target=null,string hashTarget=null){var attesi=piano.Root.Element("ContrattiCpu").Elements("Oggetto").ToDictionary(x=>(string)x.Attribute("chiave"),x=>(string)x.Attribute("hash"),StringComparer.Ordinal);var attuali=TuttiDati(software).ToArray();if(!attuali.Select(x=>x.Chiave).SequenceEqual(attesi.Keys.OrderBy(x=>x,StringComparer.Ordinal)))throw new InvalidOperationException("Inventario CPU cambiato dopo il piano: nessun import confermato.");var altre=0;foreach(var o in attuali){var h=Zalvoro.V2.Formati.ContrattoDatiTia.HashContratto(ExportDati(api,o.Oggetto,cartella,"cpu-"+(++altre).ToString("D5")));var atteso=target!=null&&o.Chiave==target?hashTarget:attesi[o.Chiave];if(h!=atteso)throw new InvalidOperationException("Contratto CPU diverso dal piano: "+o.Chiave+". Nessun import confermato.");}}
    }
}
