/*
 * Validates the inputs of engineering writes and keeps one receipt file per operation, so a write
 * is not repeated when its outcome is unknown. RegoleEngineeringTia turns a name, an operation
 * GUID and a hardware fingerprint into canonical forms. It builds the managed destination folder
 * and refuses any path whose existing directories include a reparse point. MotivoSicurezza says
 * why a block name must be refused for safety reasons. RegistroOperazioniEngineering names its
 * file after the canonical GUID and stores the fingerprint on the second line. A caller opens it
 * with Apri, then calls SegnaInviata or SegnaNonInviata, and may call Completa only after
 * SegnaInviata on the same instance.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Zalvoro.V2.Formati {
    public static class RegoleEngineeringTia {
        /// <summary>
        /// Returns the name unchanged or throws. Null, a leading digit or hyphen, more than 50
        /// characters, a trailing space or a reserved device name such as com3 all fail.
        /// </summary>
        public static string Nome(string nome) {
            // The \z anchor rejects a trailing newline that $ would let through. The reserved-name
            // pattern needs no such care, because the first pattern has already excluded newlines.
            if (nome == null || !Regex.IsMatch(nome, @"^[A-Za-z_][A-Za-z0-9 _-]{0,49}\z") ||
                nome.EndsWith(" ", StringComparison.Ordinal) ||
                Regex.IsMatch(nome, @"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])$", RegexOptions.IgnoreCase)) {
                throw new InvalidOperationException("Nome non valido: usa da 1 a 50 lettere ASCII, cifre, spazi interni, trattini o underscore; inizia con lettera o underscore.");
            }
            return nome;
        }
        public static string Operazione(string operazione) {
            Guid g;
            // Both the 32-digit and the hyphenated GUID spellings are accepted, and Guid.Empty is
            // refused.
            if ((!Guid.TryParseExact(operazione, "N", out g) && !Guid.TryParseExact(operazione, "D", out g)) || g == Guid.Empty)
                throw new InvalidOperationException("id_operazione deve essere un GUID non vuoto. Conservalo per il riscontro: non cambiare GUID per ripetere una scrittura dall'esito incerto.");
            // The result is always 32 lowercase hex digits without hyphens, so both spellings of
            // one GUID name the same receipt file.
            return g.ToString("N");
        }
        public static string Impronta(string impronta) {
            if (impronta == null || !Regex.IsMatch(impronta, @"^[0-9a-fA-F]{64}\z"))
                throw new InvalidOperationException("impronta_hardware deve essere lo SHA-256 restituito da tia_stato_engineering sulla revisione corrente.");
            // Lowercased so the same 64 hex digits, typed in either case, equal the fingerprint
            // stored in a receipt.
            return impronta.ToLowerInvariant();
        }
        /// <summary>
        /// Name and operation are checked before the root, so invalid arguments are reported first.
        /// Example: root D:\Tia with name Linea1 gives D:\Tia\Nuovo_Linea1_ followed by the 32 hex
        /// digits, 52 characters in all.
        /// </summary>
        public static string Destinazione(string radice, string nome, string operazione) {
            Nome(nome);
            string op = Operazione(operazione);
            if (string.IsNullOrWhiteSpace(radice) || !Path.IsPathRooted(radice))
                throw new InvalidOperationException("Radice gestita dei progetti TIA non configurata.");
            // Trailing separators are removed so the drive-root test below works: C:\ becomes C:,
            // which the length test rejects.
            string root = Path.GetFullPath(radice).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (root.Length < 4 || string.Equals(root, Path.GetPathRoot(root).TrimEnd(Path.DirectorySeparatorChar),
                    StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("La radice gestita non può essere la radice del disco.");
            SenzaLink(root);
            string d = Path.Combine(root, "Nuovo_" + nome + "_" + op);
            // With a 50-character name, the part appended to the root can reach 90 characters, so
            // a long root is what usually hits this limit.
            if (d.Length > 210)
                throw new InvalidOperationException("Percorso del progetto TIA troppo lungo: scegli un nome più breve o una radice gestita più corta.");
            // The destination usually does not exist yet, so this check inspects only its existing
            // ancestors.
            SenzaLink(d);
            return d;
        }

        // Un blocco di sicurezza e' quello il cui LINGUAGGIO comincia con F_: F_FBD, F_LAD, F_STL, F_SCL.
        public static bool LinguaggioDiSicurezza(string linguaggio)
        { return (linguaggio ?? "").Trim().StartsWith("F_", StringComparison.OrdinalIgnoreCase); }

        // Perche' un nome va rifiutato, e come dirlo. Vuoto = il nome passa.
        public static string MotivoSicurezza(string nome, string linguaggioEsistente,
            System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, string>> blocchiDelProgrammaF,
            bool bloccoDiSistema = false)
        {
            // The checks run in a fixed order: an existing block in a safety language, then a name
            // used by the safety program, then a system block. The first match decides the
            // message. linguaggioEsistente cannot be null here, because LinguaggioDiSicurezza
            // returns false for null.
            if (LinguaggioDiSicurezza(linguaggioEsistente))
                return "Il blocco '" + nome + "' e' un blocco di sicurezza (linguaggio " + linguaggioEsistente.Trim() + "). Zalvoro non crea, non sostituisce e "
                    + "non modifica i blocchi F, in nessuna modalita': la firma del programma di sicurezza e il suo collaudo sono di chi li ha fatti. "
                    + "Lavoraci da TIA, con le procedure di sicurezza dell'impianto.";
            // Only the values are compared, trimmed and ignoring case, and a null nome counts as
            // empty. The key only names the role in the message, and blank values never match.
            if (blocchiDelProgrammaF != null)
                foreach (var b in blocchiDelProgrammaF)
                    if (!string.IsNullOrWhiteSpace(b.Value) && string.Equals(b.Value.Trim(), (nome ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                        return "Il nome '" + nome + "' e' quello che il programma di sicurezza della CPU usa come " + b.Key + ". "
                            + "Zalvoro non crea, non sostituisce e non modifica i blocchi F, in nessuna modalita'. "
                            + "Lavoraci da TIA, con le procedure di sicurezza dell'impianto.";
            if (bloccoDiSistema)
                return "Il nome '" + nome + "' e' quello di un blocco di sistema della CPU (fra questi stanno i blocchi generati dal programma di sicurezza). "
                    + "Zalvoro non crea e non sostituisce blocchi di sistema: scegli un altro nome.";
            return "";
        }

        // Rifiuta il percorso se esso o uno dei suoi antenati esistenti e' un collegamento.
        public static void SenzaLink(string percorso) {
            // Walks from the full path up to the drive root. Levels that do not exist are skipped,
            // so a path still to be created passes when its existing ancestors have no reparse
            // point.
            DirectoryInfo cur = new DirectoryInfo(Path.GetFullPath(percorso));
            for (; cur != null; cur = cur.Parent) {
                if (cur.Exists && (cur.Attributes & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidOperationException("Percorso engineering attraverso un collegamento: " + cur.FullName);
            }
        }
    }

    /// <summary>
    /// The receipt holds the state on its first line, the fingerprint on the second and, once
    /// completed, the result JSON on the third. The states prenotata and non_inviata allow a later
    /// send. The state inviata blocks new writes, and completata keeps the result for replay.
    /// </summary>
    public sealed class RegistroOperazioniEngineering {
        /// <summary>
        /// Every existing receipt must repeat this fingerprint on its second line. A different one
        /// means the GUID was reused with other parameters.
        /// </summary>
        string _impronta;
        public string Percorso { get; private set; }
        /// <summary>
        /// Non-null means the operation is finished. SegnaInviata, SegnaNonInviata and Completa
        /// then all throw.
        /// </summary>
        public string RisultatoGiaCompletato { get; private set; }
        /// <summary>
        /// True only after SegnaInviata on this instance. Apri never sets it, and it throws on a
        /// receipt already in the inviata state.
        /// </summary>
        public bool Inviata { get; private set; }

        /// <summary>
        /// Order matters: the folder is checked and created first. Then an existing receipt for
        /// this GUID is reused. Only a new GUID scans the folder before reserving its own file.
        /// </summary>
        public static RegistroOperazioniEngineering Apri(string cartella, string operazione, string impronta) {
            RegoleEngineeringTia.SenzaLink(cartella);
            Directory.CreateDirectory(cartella);
            var r = new RegistroOperazioniEngineering { Percorso = Path.Combine(cartella, RegoleEngineeringTia.Operazione(operazione) + ".jsonl"), _impronta = RegoleEngineeringTia.Impronta(impronta) };
            if (File.Exists(r.Percorso)) {
                if ((File.GetAttributes(r.Percorso) & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidOperationException("Ricevuta engineering attraverso un collegamento: nessuna scrittura.");
                // ReadAllLines drops the final newline, so a completed receipt written as three
                // terminated lines reads back as exactly three lines.
                string[] l = File.ReadAllLines(r.Percorso, Encoding.UTF8);
                if (l.Length < 2 || l[1] != r._impronta) throw new InvalidOperationException("id_operazione già usato con parametri differenti o ricevuta non valida: nessuna nuova scrittura.");
                if (l[0] == "completata" && l.Length == 3 && l[2].Length > 0) { r.RisultatoGiaCompletato = l[2]; return r; }
                // A reserved or not-sent receipt is reopened as it is, so a retry with the same
                // GUID can go on. Any other first line, including inviata, ends in the
                // uncertain-outcome error.
                if (l[0] == "prenotata" || l[0] == "non_inviata") return r;
                throw new InvalidOperationException("Esito incerto di engineering: l'operazione è già stata inviata e non ha una ricevuta completata. Non ripetere, neppure con un altro GUID. Verifica lo stato TIA e la ricevuta " + r.Percorso);
            }
            // A new GUID is refused while any receipt in the folder has a first line other than
            // the three settled states. An inviata receipt, an empty file or an unknown state
            // blocks every new operation in that folder.
            foreach (string q in Directory.GetFiles(cartella, "*.jsonl")) {
                if ((File.GetAttributes(q) & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidOperationException("Registro engineering attraverso un collegamento: nessuna scrittura.");
                using (var s = File.OpenText(q)) {
                    string stato = s.ReadLine();
                    if (stato != "completata" && stato != "prenotata" && stato != "non_inviata")
                        throw new InvalidOperationException("Esito incerto di un'operazione precedente: non si aggira cambiando GUID. Verifica " + q);
                }
            }
            // CreateNew fails if the file appeared after the check above. Flush(true) writes the
            // bytes through to disk before returning.
            using (var fs = new FileStream(r.Percorso, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (var w = new StreamWriter(fs, new UTF8Encoding(false))) {
                w.Write("prenotata\n" + r._impronta + "\n"); w.Flush(); fs.Flush(true);
            }
            return r;
        }
        public void SegnaInviata() {
            // The file is rewritten before the flag changes, so a failed write leaves Inviata
            // false.
            if (RisultatoGiaCompletato != null || Inviata) throw new InvalidOperationException("Operazione già inviata/completata: nessun replay.");
            CambiaNonInviata("inviata");
            Inviata = true;
        }
        /// <summary>
        /// Allowed only before SegnaInviata. The receipt stays reusable by a later Apri with the
        /// same GUID.
        /// </summary>
        public void SegnaNonInviata() {
            if (Inviata || RisultatoGiaCompletato != null) throw new InvalidOperationException("L'operazione inviata non può essere riclassificata come non inviata.");
            CambiaNonInviata("non_inviata");
        }
        /// <summary>
        /// Both state changes pass through here, under an exclusive handle. The file is read again
        /// rather than trusting the instance, so a receipt changed on disk since Apri is refused.
        /// </summary>
        void CambiaNonInviata(string stato) {
            RegoleEngineeringTia.SenzaLink(Path.GetDirectoryName(Percorso)); if ((File.GetAttributes(Percorso) & FileAttributes.ReparsePoint) != 0) throw new InvalidOperationException("Ricevuta attraverso un collegamento.");
            using (var fs = new FileStream(Percorso, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) {
                // leaveOpen keeps the FileStream usable after the reader is disposed, for the
                // truncate and rewrite that follow.
                string c; using (var r = new StreamReader(fs, Encoding.UTF8, true, 1024, true)) c = r.ReadToEnd();
                // Splitting on \n leaves an empty last element, which the checks ignore. Only
                // prenotata or non_inviata, with the same fingerprint, may change state.
                string[] l = c.Split('\n'); if (l.Length < 2 || l[1] != _impronta || (l[0] != "prenotata" && l[0] != "non_inviata")) throw new InvalidOperationException("Ricevuta cambiata o operazione già inviata: nessuna nuova mutazione.");
                // Truncating first removes the old content. Without it, writing inviata over the
                // longer prenotata would leave characters behind.
                fs.Position = 0; fs.SetLength(0);
                using (var w = new StreamWriter(fs, new UTF8Encoding(false), 1024, true)) { w.Write(stato + "\n" + _impronta + "\n"); w.Flush(); }
                fs.Flush(true);
            }
        }
        public void Completa(string risultatoJson) {
            if (RisultatoGiaCompletato != null) throw new InvalidOperationException("Operazione già completata: non riscrivere la ricevuta.");
            if (!Inviata) throw new InvalidOperationException("Nessuna invocazione mutante registrata: non dichiarare l'operazione completata.");
            // The result must be a single non-blank line, because Apri reads it back as the third
            // line and requires exactly three lines.
            if (string.IsNullOrWhiteSpace(risultatoJson) || risultatoJson.Contains("\n") || risultatoJson.Contains("\r")) throw new InvalidOperationException("Ricevuta finale non valida: deve essere JSON su una sola riga.");
            RegoleEngineeringTia.SenzaLink(Path.GetDirectoryName(Percorso));
            // The whole completed receipt goes to a uniquely named temporary file first. A failure
            // while writing it leaves the inviata receipt untouched.
            string tmp = Percorso + "." + Guid.NewGuid().ToString("N") + ".tmp";
            using (var fs = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (var w = new StreamWriter(fs, new UTF8Encoding(false))) {
                w.Write("completata\n" + _impronta + "\n" + risultatoJson + "\n"); w.Flush(); fs.Flush(true);
            }
            // No backup is kept. RisultatoGiaCompletato is set only after the replace succeeds.
            File.Replace(tmp, Percorso, null);
            RisultatoGiaCompletato = risultatoJson;
        }
    }
}
