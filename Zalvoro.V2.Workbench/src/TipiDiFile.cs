using System.Text;

namespace Zalvoro.V2.Local;

/// <summary>
/// Come si mostra un allegato: per il nome, e se non basta per il nome, per come ha aperto.
/// </summary>
/// <remarks>
/// Il nome dice già quasi tutto: i sorgenti dei PLC, come `.scl` e `.awl`, si leggono come testo. Dove il nome
/// non dice nulla si guarda com'è fatto: un testo senza estensione lo riconosce chiunque, e farne a meno costa
/// poco.
/// </remarks>
public static class TipiDiFile
{
    /// <summary>Le immagini che il browser mostra da sé, con il loro tipo.</summary>
    private static readonly Dictionary<string, string> Immagini = new(StringComparer.OrdinalIgnoreCase)
    {
        [".png"] = "image/png", [".jpg"] = "image/jpeg", [".jpeg"] = "image/jpeg",
        [".gif"] = "image/gif", [".webp"] = "image/webp",
    };

    /// <summary>Loro si leggono come testo e il browser le mostra da sé: anche i formati del lavoro — `.scl`, `.awl`.</summary>
    private static readonly HashSet<string> Leggibili = new(StringComparer.OrdinalIgnoreCase)
    {
        ".txt", ".md", ".markdown", ".csv", ".tsv", ".log", ".json", ".xml", ".yaml", ".yml",
        ".ini", ".cfg", ".conf", ".sql", ".diff", ".patch", ".scl", ".awl", ".st", ".db", ".udt", ".sdf", ".asc",
        ".cfc",
        // Un dispositivo di campo si descrive nel suo file GSD o GSDML.
        ".gsd", ".gsdml",
    };

    /// <summary>I binari che vanno scaricati anche quando il nome da solo non basta a mostrarli: vedi
    /// <see cref="Resa"/>.</summary>
    private static readonly HashSet<string> Binari = new(StringComparer.OrdinalIgnoreCase)
    {
        // Gli archivi si scaricano e non si aprono: il browser non ci trova nulla da mostrare sopra.
        ".zip", ".7z", ".rar", ".gz", ".tar", ".cab", ".msi", ".exe", ".dll", ".bin",
        // I documenti office vanno trattati a parte: qui non ci si apre un Excel.
        ".xlsx", ".xls", ".docx", ".doc", ".pptx", ".ppt",
        // Anche i CAD, immagini e binari di memorie.
        ".dwg", ".dxf", ".step", ".stp", ".bmp", ".tif", ".tiff", ".ico", ".mp4", ".avi", ".mp3", ".wav", ".db3",
        // I database e gli archivi di progetto in forma binaria: il browser non ci fa nulla, si scaricano.
        ".sqlite", ".zap16", ".zap17", ".ap16", ".ap17", ".ap18", ".ap19", ".ap20",
    };

    /// <summary>Il tipo del file e se mostrarlo sopra la finestra o lasciarlo come scaricabile.</summary>
    public static (string Tipo, ResaDelFile Resa) Di(string nome)
    {
        var estensione = Path.GetExtension(nome);
        if (Immagini.TryGetValue(estensione, out var immagine))
        {
            return (immagine, ResaDelFile.Immagine);
        }
        if (string.Equals(estensione, ".pdf", StringComparison.OrdinalIgnoreCase))
        {
            return ("application/pdf", ResaDelFile.Pdf);
        }
        if (Leggibili.Contains(estensione))
        {
            return ("text/plain; charset=utf-8", ResaDelFile.Testo);
        }
        return ("text/plain; charset=utf-8", ResaDelFile.Nessuna);
    }

    /// <summary>Se il browser mostra il file, a giudicare dal solo nome.</summary>
    public static bool SiMostra(string nome) => Di(nome).Resa != ResaDelFile.Nessuna;

    /// <summary>
    /// Se un file è da mostrare o da scaricare, guardando il nome e, se non basta, l'inizio del contenuto.
    /// </summary>
    /// <remarks>Prima decide il nome. Se non basta, un binario noto si scarica; per il resto il file si mostra
    /// come testo se non ha byte nulli ed è UTF-8 valido.</remarks>
    /// <param name="nome">Il nome del file.</param>
    /// <param name="primiByte">L'inizio del file — basta un paio di KiB.</param>
    public static ResaDelFile Resa(string nome, ReadOnlySpan<byte> primiByte)
    {
        var resa = Di(nome).Resa;
        if (resa != ResaDelFile.Nessuna)
        {
            return resa;
        }

        if (Binari.Contains(Path.GetExtension(nome)))
        {
            return ResaDelFile.Nessuna;
        }
        return SembraTesto(primiByte) ? ResaDelFile.Testo : ResaDelFile.Nessuna;
    }

    private static bool SembraTesto(ReadOnlySpan<byte> b)
    {
        if (b.IndexOf((byte)0) >= 0)
        {
            return false;
        }

        try
        {
            // L'ultimo carattere potrebbe essere tagliato a metà: gli ultimi byte restano fuori dalla verifica.
            var coda = Math.Max(0, b.Length - 4);
            new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true).GetDecoder().GetCharCount(b[..coda], flush: false);
            return true;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }
}
