/*
 * Keeps a support log both as a rolling in-memory list and, when a path is given, as a file with
 * one JSON entry per line. Scrivi feeds both stores, Ultime reads only the memory copy, and Pota
 * works only on disk: it renames the current file after the UTC month of its first entry once that
 * month is over, then trims every matching file by date. Writing and trimming share one lock on
 * the file, so an append never lands between a rename and a rewrite. File errors go to standard
 * error instead of being thrown.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace Zalvoro.V2.Local;

/// <summary>Una voce del registro: chi guarda, da quando, e se ne è uscito.</summary>
public sealed record VoceRegistroAssistenza(
    DateTimeOffset Quando,
    string Evento,
    string Sessione,
    string? Postazione = null,
    string? IndirizzoPostazione = null,
    string? Tecnico = null,
    string? IndirizzoTecnico = null,
    long? ByteVersoTecnico = null,
    long? ByteVersoPostazione = null,
    long? Messaggi = null,
    string? Motivo = null);

/// <summary>Il registro in memoria e su un file JSON a parte.</summary>
public sealed class RegistroAssistenza(string? file)
{
    private readonly List<VoceRegistroAssistenza> _voci = [];
    private const int InMemoria = 1000;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly object _file = new();

    public string? File { get; } = file;

    public void Scrivi(VoceRegistroAssistenza voce)
    {
        lock (_voci)
        {
            _voci.Add(voce);
            // Scrivi adds one entry per call, so dropping the head keeps the list at InMemoria
            // entries: the 1001st write removes the oldest.
            if (_voci.Count > InMemoria) _voci.RemoveAt(0);
        }
        if (File is null) return;
        // The trailing newline puts each entry on its own line, which is how PrimaData and Pota
        // read the file back.
        var riga = JsonSerializer.Serialize(voce, Json) + "\n";
        lock (_file)
        {
            try
            {
                var cartella = Path.GetDirectoryName(File);
                // A bare file name has no folder part, so no folder is created and the file is
                // written relative to the working directory.
                if (!string.IsNullOrEmpty(cartella)) Directory.CreateDirectory(cartella);
                System.IO.File.AppendAllText(File, riga);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException or NotSupportedException)
            {
                // A failed disk write is only logged, and the entry stays in memory.
                Console.Error.WriteLine($"Assistenza: registro non scritto: {e.Message}");
            }
        }
    }

    public IReadOnlyList<VoceRegistroAssistenza> Ultime(int quante)
    {
        // The list is copied under the lock so callers can iterate while Scrivi keeps adding. A
        // count of zero or less gives an empty list.
        lock (_voci) return [.. _voci.TakeLast(quante)];
    }

    /// <summary>Chiude il mese in corso e toglie tutto ciò che ha più di
    /// <paramref name="limite"/> alle spalle.
    /// Riscrive i file di nuovo solo se qualcosa è cambiato.</summary>
    public (int rimosse, int mesiChiusi, string? errore) Pota(
        DateTimeOffset adesso, DateTimeOffset limite)
    {
        if (File is null) return (0, 0, null);
        lock (_file)
        {
            try
            {
                var cartella = Path.GetDirectoryName(File)!;
                if (!Directory.Exists(cartella)) return (0, 0, null);
                var base_ = Path.GetFileNameWithoutExtension(File);
                var estensione = Path.GetExtension(File);
                // Se il file corrente è di un mese prima, si chiude rinominandolo col suo mese.
                if (System.IO.File.Exists(File))
                {
                    var prima = PrimaData(File);
                    // A file whose first line has no readable date is never renamed.
                    if (prima is { } d && (d.UtcDateTime.Year != adesso.UtcDateTime.Year
                                           || d.UtcDateTime.Month != adesso.UtcDateTime.Month))
                    {
                        var destinazione = Path.Combine(cartella,
                            $"{base_}-{d.UtcDateTime:yyyy-MM}{estensione}");
                        var numero = 2;
                        // If base-yyyy-MM is taken, this tries base-yyyy-MM-2, then -3, so an
                        // earlier closed month is not overwritten.
                        while (System.IO.File.Exists(destinazione))
                            destinazione = Path.Combine(cartella,
                                $"{base_}-{d.UtcDateTime:yyyy-MM}-{numero++}{estensione}");
                        System.IO.File.Move(File, destinazione);
                    }
                }
                var rimosse = 0;
                var mesiChiusi = 0;
                // The pattern also matches the file just renamed, so it is trimmed in the same
                // pass.
                foreach (var percorso in Directory.GetFiles(cartella, base_ + "*" + estensione))
                {
                    var righe = System.IO.File.ReadAllLines(percorso);
                    var tenute = new List<string>();
                    DateTimeOffset? ultima = null;
                    foreach (var riga in righe)
                    {
                        if (riga.Length == 0) continue;
                        // An unreadable line takes the date of the last readable line above it.
                        // Lines before any readable date stay undated and are dropped.
                        ultima = DataDi(riga) ?? ultima;
                        if (ultima is { } quando && quando >= limite) tenute.Add(riga);
                    }
                    var tolte = righe.Count(r => r.Length > 0) - tenute.Count;
                    if (tolte == 0) continue;
                    rimosse += tolte;
                    if (tenute.Count == 0)
                    {
                        System.IO.File.Delete(percorso);
                        // This counts deleted files, not the renames above.
                        mesiChiusi++;
                        continue;
                    }
                    var di = percorso + ".nuovo";
                    // The new content is written to a side file and then moved over the original,
                    // so a failure midway leaves the old file whole.
                    System.IO.File.WriteAllText(di, string.Join("\n", tenute) + "\n");
                    System.IO.File.Move(di, percorso, overwrite: true);
                }
                return (rimosse, mesiChiusi, null);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException or NotSupportedException)
            {
                Console.Error.WriteLine($"Assistenza: conservazione del registro non riuscita: {e.Message}");
                // Counts gathered before the failure are discarded.
                return (0, 0, e.Message);
            }
        }
    }

    private static DateTimeOffset? PrimaData(string percorso)
    {
        foreach (var riga in System.IO.File.ReadLines(percorso))
            if (riga.Length > 0 && DataDi(riga) is { } d) return d;
        return null;
    }

    private static DateTimeOffset? DataDi(string riga)
    {
        // Uses the same web options as Scrivi, so the camelCase property names match. Invalid JSON
        // gives null instead of an exception.
        try { return JsonSerializer.Deserialize<VoceRegistroAssistenza>(riga, Json)?.Quando; }
        catch (JsonException) { return null; }
    }
}
