/*
 * Keeps a per-operation receipt file in a folder, so that one engineering operation is sent at
 * most once and a result that is not known blocks later writes. The receipt holds a state line, a
 * fingerprint line and, once completed, one line of result JSON. Apri creates a "prenotata"
 * receipt or reopens an existing one, then SegnaInviata or SegnaNonInviata rewrites the state in
 * place, and Completa swaps in the final receipt after sending. A receipt left in any other state,
 * such as "inviata", makes Apri refuse every new operation in the folder.
 */
using System;
using System.IO;
using System.Text;

namespace Zalvoro.V2.Formati;

public sealed class RegistroOperazioniEngineering
{
    /// <summary>
    /// Fingerprint that must match line two of the receipt at every open and state change, so a
    /// reused operation id with other parameters is refused.
    /// </summary>
    private string _impronta;

    public string Percorso { get; private set; }

    /// <summary>
    /// Third line of a completed receipt. When it is set, no further state change is allowed.
    /// </summary>
    public string? RisultatoGiaCompletato { get; private set; }

    /// <summary>
    /// Set only by SegnaInviata on this instance and never read back from the file, so Completa
    /// requires the send to have been marked in the same session.
    /// </summary>
    public bool Inviata { get; private set; }

    public static RegistroOperazioniEngineering Apri(string cartella, string operazione, string impronta)
    {
        RegoleEngineeringTia.SenzaLink(cartella);
        Directory.CreateDirectory(cartella);
        var r = new RegistroOperazioniEngineering
        {
            Percorso = Path.Combine(cartella, RegoleEngineeringTia.Operazione(operazione) + ".jsonl"),
            _impronta = RegoleEngineeringTia.Impronta(impronta)
        };
        if (File.Exists(r.Percorso))
        {
            if ((File.GetAttributes(r.Percorso) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidOperationException("Ricevuta engineering attraverso un collegamento: nessuna scrittura.");
            // ReadAllLines drops the trailing newline, so "completata\nF\n{...}\n" gives exactly
            // three lines.
            var righe = File.ReadAllLines(r.Percorso, Encoding.UTF8);
            if (righe.Length < 2 || righe[1] != r._impronta)
                throw new InvalidOperationException("id_operazione già usato con parametri differenti o ricevuta non valida: nessuna nuova scrittura.");
            if (righe[0] == "completata" && righe.Length == 3 && righe[2].Length > 0)
            {
                r.RisultatoGiaCompletato = righe[2];
                return r;
            }
            // A reserved or not-sent receipt is returned unchanged, so the same operation can be
            // tried again.
            if (righe[0] == "prenotata" || righe[0] == "non_inviata")
                return r;
            // Any other first line, such as "inviata", means it may have been sent without a
            // recorded result.
            throw new InvalidOperationException("Esito incerto di engineering: l'operazione è già stata inviata e non ha una ricevuta completata. Non ripetere, neppure con un altro GUID. Verifica lo stato TIA e la ricevuta " + r.Percorso);
        }
        // Una ricevuta incerta per qualsiasi operazione e progetto nella radice gestita blocca ogni nuova scrittura: cambiare GUID non aggira lo stato ignoto.
        foreach (var precedente in Directory.GetFiles(cartella, "*.jsonl"))
        {
            if ((File.GetAttributes(precedente) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidOperationException("Registro engineering attraverso un collegamento: nessuna scrittura.");
            using (var prima = File.OpenText(precedente))
            {
                var stato = prima.ReadLine();
                if (stato != "completata" && stato != "prenotata" && stato != "non_inviata")
                    throw new InvalidOperationException("Esito incerto di un'operazione precedente: non si aggira cambiando GUID. Verifica " + precedente);
            }
        }
        // CreateNew fails if another process created the receipt after the checks above, instead
        // of overwriting it.
        using (var stream = new FileStream(r.Percorso, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
        {
            writer.Write("prenotata\n" + r._impronta + "\n");
            writer.Flush();
            // Flush(true) forces the reservation to disk before the caller sends anything.
            stream.Flush(true);
        }
        return r;
    }

    public void SegnaInviata()
    {
        if (RisultatoGiaCompletato != null || Inviata)
            throw new InvalidOperationException("Operazione già inviata/completata: nessun replay.");
        CambiaNonInviata("inviata");
        Inviata = true;
    }

    public void SegnaNonInviata()
    {
        if (Inviata || RisultatoGiaCompletato != null)
            throw new InvalidOperationException("L'operazione inviata non può essere riclassificata come non inviata.");
        CambiaNonInviata("non_inviata");
    }

    private void CambiaNonInviata(string stato)
    {
        RegoleEngineeringTia.SenzaLink(Path.GetDirectoryName(Percorso));
        if ((File.GetAttributes(Percorso) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidOperationException("Ricevuta attraverso un collegamento.");
        using (var stream = new FileStream(Percorso, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
            string testo;
            // leaveOpen keeps the stream usable for the rewrite below.
            using (var reader = new StreamReader(stream, Encoding.UTF8, true, 1024, true))
                testo = reader.ReadToEnd();
            // Split keeps the empty tail after the last newline, so a valid receipt gives three
            // parts.
            var righe = testo.Split('\n');
            if (righe.Length < 2 || righe[1] != _impronta || (righe[0] != "prenotata" && righe[0] != "non_inviata"))
                throw new InvalidOperationException("Ricevuta cambiata o operazione già inviata: nessuna nuova mutazione.");
            stream.Position = 0;
            // Truncation is needed because the new state can be shorter. Writing "inviata" over
            // "non_inviata" would otherwise leave stray bytes.
            stream.SetLength(0);
            using (var writer = new StreamWriter(stream, new UTF8Encoding(false), 1024, true))
            {
                writer.Write(stato + "\n" + _impronta + "\n");
                writer.Flush();
            }
            stream.Flush(true);
        }
    }

    public void Completa(string risultatoJson)
    {
        if (RisultatoGiaCompletato != null)
            throw new InvalidOperationException("Operazione già completata: non riscrivere la ricevuta.");
        if (!Inviata)
            throw new InvalidOperationException("Nessuna invocazione mutante registrata: non dichiarare l'operazione completata.");
        // The result must fit on one line so that Apri later reads exactly three lines.
        if (string.IsNullOrWhiteSpace(risultatoJson) || risultatoJson.Contains('\n') || risultatoJson.Contains('\r'))
            throw new InvalidOperationException("Ricevuta finale non valida: deve essere JSON su una sola riga.");
        RegoleEngineeringTia.SenzaLink(Path.GetDirectoryName(Percorso));
        // The temporary file is in the same folder with a random name, so CreateNew never clashes
        // with an earlier leftover.
        var temporaneo = Percorso + "." + Guid.NewGuid().ToString("N") + ".tmp";
        using (var stream = new FileStream(temporaneo, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
        {
            writer.Write("completata\n" + _impronta + "\n" + risultatoJson + "\n");
            writer.Flush();
            stream.Flush(true);
        }
        // The fully written temporary file replaces the receipt with no backup, instead of
        // truncating and rewriting it in place.
        File.Replace(temporaneo, Percorso, null);
        RisultatoGiaCompletato = risultatoJson;
    }
}
