using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Zalvoro.V2.Drivers;

/// <summary>
/// Il tag di un controllore Logix: <c>Livello</c>, <c>Param.Temperatura</c>,
/// <c>Ricetta[2].Tempo</c>, <c>Stati.15</c> (un bit) e, fuori dagli scope,
/// <c>Program:MainProgram.Livello</c>.
/// <para>
/// Il nome non dice il tipo: per questo il tipo è <b>dichiarato</b> insieme all'indirizzo.
/// </para>
/// </summary>
public sealed record LogixTag
{
    /// <summary>Un segmento: lettera o trattino basso, poi lettere, cifre e trattini bassi, e un indice opzionale tra parentesi quadre.</summary>
    static readonly Regex Segmento = new(@"^[A-Za-z_][A-Za-z0-9_]{0,39}(\[[0-9]+(,[0-9]+){0,2}\])?$", RegexOptions.Compiled);

    static readonly Regex Identificatore = new(@"^[A-Za-z_][A-Za-z0-9_]{0,39}$", RegexOptions.Compiled);

    public LogixTag(string? Programma, IReadOnlyList<string> Segmenti, int? Bit, PlcDataType DataType, string Original)
    {
        this.Programma = Programma;
        this.Segmenti = Segmenti;
        this.Bit = Bit;
        this.DataType = DataType;
        this.Original = Original;
    }

    /// <summary>
    /// Ambito di programma, se dichiarato: <c>Program:&lt;nome&gt;.&lt;tag&gt;</c>. <c>null</c> per il tag del controllore.
    /// </summary>
    public string? Programma { get; init; }
    /// <summary>I pezzi del nome, nell'ordine in cui si leggono: <c>[&quot;Ricetta[2]&quot;, &quot;Tempo&quot;]</c>. Un elemento di un array è un pezzo come gli altri, col suo indice.</summary>
    public IReadOnlyList<string> Segmenti { get; init; }
    /// <summary>Indice di bit, se l'indirizzo è di un bit: vale solo con <see cref="DataType"/> = <see cref="PlcDataType.Bool"/>.</summary>
    public int? Bit { get; init; }
    /// <summary>Tipo dichiarato dell'indirizzo.</summary>
    public PlcDataType DataType { get; init; }
    /// <summary>Il testo dell'indirizzo così come era, per leggerlo nei messaggi.</summary>
    public string Original { get; init; }

    /// <summary>Legge un indirizzo Logix. Getta <see cref="PlcAddressException"/> se la sintassi è sbagliata o se il tipo non si usa con questo protocollo.</summary>
    public static LogixTag Parse(string address, PlcDataType dataType)
    {
        if (string.IsNullOrWhiteSpace(address))
            throw new PlcAddressException("Nome di tag vuoto.");

        var s = address.Trim();
        if (s.Any(char.IsWhiteSpace))
            throw new PlcAddressException($"Il nome di tag «{address}» contiene spazi: in Logix un nome non ne ha.");

        string? programma = null;
        if (s.StartsWith("Program:", StringComparison.OrdinalIgnoreCase))
        {
            var resto = s["Program:".Length..];
            var finePrefisso = resto.IndexOf('.');
            if (finePrefisso <= 0 || finePrefisso == resto.Length - 1)
                throw new PlcAddressException($"«{address}»: un tag di programma si scrive Program:<programma>.<tag>, per esempio Program:MainProgram.Livello.");

            programma = resto[..finePrefisso];
            if (!Identificatore.IsMatch(programma))
                throw new PlcAddressException($"«{address}»: «{programma}» non è un nome di programma Logix.");

            s = resto[(finePrefisso + 1)..];
        }

        var segmenti = s.Split('.');

        // Un ultimo pezzo di sole cifre è il numero di un bit: Stati.5.
        int? bit = null;
        if (segmenti.Length > 1)
        {
            var ultimo = segmenti[^1];
            if (ultimo.All(char.IsAsciiDigit) && ultimo.Length > 0)
            {
                if (!int.TryParse(ultimo, NumberStyles.None, CultureInfo.InvariantCulture, out var n) || n > 63)
                    throw new PlcAddressException($"«{address}»: il numero di bit va da 0 a 63 (e deve stare nel tipo del membro).");
                bit = n;
                segmenti = segmenti[..^1];
            }
        }

        foreach (var seg in segmenti)
            if (!Segmento.IsMatch(seg))
                throw new PlcAddressException(
                    $"«{address}»: «{seg}» non è un pezzo di nome Logix. Ogni pezzo comincia con una lettera o un trattino basso, " +
                    "ha lettere, cifre e trattini bassi (fino a 40), e può avere un indice come [3] o [1,2]. " +
                    "Esempi: Livello, Program:MainProgram.Livello, Ricetta[2].Tempo, Stati.5.");

        if (bit is not null && dataType != PlcDataType.Bool)
            throw new PlcAddressException(
                $"«{address}» indica un bit, ma il tipo dichiarato è {dataType}. Ammesso: Bool.");

        switch (dataType)
        {
            case PlcDataType.Word or PlcDataType.DWord:
                throw new PlcAddressException(
                    $"«{address}»: il tipo {dataType} non è gestito dal driver EtherNet/IP. Su ControlLogix e CompactLogix non " +
                    "esiste: usa Int o DInt (UInt e UDInt dove il controllore li ha). Sul Micro800 WORD e DWORD esistono, ma non sono ancora gestiti.");
            case PlcDataType.Time:
                throw new PlcAddressException(
                    $"«{address}»: il tipo Time non è gestito dal driver EtherNet/IP. Su ControlLogix e CompactLogix un timer è una struttura: " +
                    "si leggono .PRE e .ACC come DInt (millisecondi). Sul Micro800 TIME esiste, ma non è ancora gestito.");
            default:
                return new LogixTag(programma, segmenti, bit, dataType, address);
        }
    }

    public void Deconstruct(out string? Programma, out IReadOnlyList<string> Segmenti, out int? Bit, out PlcDataType DataType, out string Original)
    {
        Programma = this.Programma;
        Segmenti = this.Segmenti;
        Bit = this.Bit;
        DataType = this.DataType;
        Original = this.Original;
    }

    /// <summary>
    /// L'indirizzo ricomposto: <c>Program:MainProgram.Livello.2</c>.
    /// </summary>
    public override string ToString()
    {
        var prefisso = Programma is null ? "" : $"Program:{Programma}.";
        var riga = string.Join('.', Segmenti) + (Bit is { } b ? $".{b}" : "");
        return prefisso + riga;
    }
}
