using System.Text;

namespace Zalvoro.V2.Tools;

/// <summary>
/// Lettura di file di testo nella loro codifica: BOM (UTF-8, UTF-16), altrimenti UTF-8 se valido,
/// altrimenti Latin-1 (gli export di vecchi IDE). Gli strumenti di lettura e ricerca non devono
/// mostrare caratteri sostituiti dove il file ne ha di leggibili.
/// </summary>
public static class CodificaTesto
{
    private static readonly UTF8Encoding Utf8Rigoroso = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    /// <summary>Riconosce la codifica dai byte: BOM, poi UTF-8 valido, poi Latin-1.</summary>
    public static Encoding Riconosci(byte[] byte_)
    {
        if (byte_.Length >= 3 && byte_[0] == 0xEF && byte_[1] == 0xBB && byte_[2] == 0xBF) return new UTF8Encoding(true);
        if (byte_.Length >= 2 && byte_[0] == 0xFF && byte_[1] == 0xFE) return Encoding.Unicode;
        if (byte_.Length >= 2 && byte_[0] == 0xFE && byte_[1] == 0xFF) return Encoding.BigEndianUnicode;
        try { Utf8Rigoroso.GetCharCount(byte_); return new UTF8Encoding(false); }
        catch (DecoderFallbackException) { return Encoding.Latin1; }
    }

    private static string Decodifica(byte[] byte_, Encoding codifica)
    {
        int salto = codifica.GetPreamble().Length;
        if (salto > 0 && byte_.Length >= salto && byte_.AsSpan(0, salto).SequenceEqual(codifica.GetPreamble())) return codifica.GetString(byte_, salto, byte_.Length - salto);
        return codifica.GetString(byte_);
    }

    /// <summary>Tutto il testo del file, nella sua codifica.</summary>
    public static string LeggiTutto(string percorso)
    {
        var byte_ = File.ReadAllBytes(percorso);
        return Decodifica(byte_, Riconosci(byte_));
    }

    /// <summary>Tutto il testo e la codifica riconosciuta, per riscriverlo nella stessa.</summary>
    public static async Task<(string Testo, Encoding Codifica)> LeggiTuttoConCodificaAsync(string percorso, CancellationToken ct)
    {
        var byte_ = await File.ReadAllBytesAsync(percorso, ct);
        var codifica = Riconosci(byte_);
        return (Decodifica(byte_, codifica), codifica);
    }

    /// <summary>
    /// Una finestra di righe: da <paramref name="daRiga"/> (1 = la prima) per al massimo
    /// <paramref name="quante"/> righe e <paramref name="maxByte"/> byte UTF-8. Le righe totali del
    /// file si contano solo se la finestra non è stata interrotta dal tetto in byte.
    /// </summary>
    public static async Task<(IReadOnlyList<string> Righe, int RigheTotali, bool Troncato, Encoding Codifica)> LeggiFinestraAsync(
        string percorso, int daRiga, int quante, int maxByte, CancellationToken ct)
    {
        var (testo, codifica) = await LeggiTuttoConCodificaAsync(percorso, ct);
        var righe = new List<string>();
        int numero = 0;
        long usati = 0;
        bool troncato = false;
        using var lettore = new StringReader(testo);
        while (lettore.ReadLine() is { } riga)
        {
            numero++;
            if (troncato || numero < daRiga || righe.Count >= quante) continue;
            ct.ThrowIfCancellationRequested();
            long peso = Encoding.UTF8.GetByteCount(riga) + 1;
            if (usati + peso > maxByte) { troncato = true; continue; }
            usati += peso;
            righe.Add(riga);
        }
        return (righe, numero, troncato, codifica);
    }
}
