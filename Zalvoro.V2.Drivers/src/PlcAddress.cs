/*
 * Turns a textual Siemens-style address into a validated PlcAddress, or throws
 * PlcAddressException. Parse normalises the text and tries six anchored patterns in a fixed order:
 * data block bit, byte, word and double word, then area bit and area sized. On the first match it
 * checks the declared type against the address form with Require and converts each digit group
 * with Numero. TryParse wraps Parse so the error comes back as text instead of an exception.
 * ToString rebuilds a canonical address from the parsed fields, while Original keeps the input
 * exactly as given.
 */
using System.Text.RegularExpressions;

namespace Zalvoro.V2.Drivers;

/// <summary>
/// The message carries the whole diagnostic, including the offending address, and TryParse hands it
/// back as the error text.
/// </summary>
public sealed class PlcAddressException : Exception
{
    public PlcAddressException(string message) : base(message) { }
}

/// <summary>
/// Indirizzo PLC interpretato dal <b>codice</b>: la stringa dichiarativa viene validata da
/// questo parser. O l'indirizzo si scompone bene, o il sistema dice no.
///
/// Forme ammesse (anche con il prefisso % degli indirizzi assoluti TIA):
/// <list type="bullet">
///   <item><c>DB100.DBX0.0</c>, <c>DB100.DBB4</c>, <c>DB100.DBW4</c>, <c>DB100.DBD8</c> — data block</item>
///   <item><c>M0.0</c>, <c>MB1</c>, <c>MW2</c>, <c>MD4</c> — memoria (area M; F tedesco → M)</item>
///   <item><c>I0.0</c>, <c>IB0</c>, <c>IW0</c>, <c>ID0</c>; ammessi <c>E</c> tedesco e il bit anche come <c>IX0.0</c></item>
///   <item><c>Q0.0</c>, <c>QB0</c>, <c>QW0</c>, <c>QD0</c>; ammesso <c>A</c> tedesco e <c>QX0.0</c></item>
/// </list>
/// Indici di bit 0..7. La <c>DataType</c> deve essere coerente con la forma dell'indirizzo:
/// un Bool vuole la forma X/bit, un Byte la B, Int e Word la W, DInt/DWord/Real la D.
/// </summary>
public sealed record PlcAddress(
    PlcArea Area,
    int DbNumber,          // significativo solo per DataBlock; 0 per M/I/Q
    int ByteOffset,
    int BitOffset,         // 0 per tipi non-Bool
    PlcDataType DataType,
    string Original)
{
    /// <summary>
    /// Patterns run against the trimmed, upper-cased text, so they only need capital letters. The ^
    /// and $ anchors reject trailing junk such as DB1.DBW2X.
    /// </summary>
    private static readonly Regex DbBit   = new(@"^DB([0-9]+)\.DBX([0-9]+)\.([0-9]+)$", RegexOptions.Compiled);
    private static readonly Regex DbByte  = new(@"^DB([0-9]+)\.DBB([0-9]+)$",       RegexOptions.Compiled);
    private static readonly Regex DbWord  = new(@"^DB([0-9]+)\.DBW([0-9]+)$",       RegexOptions.Compiled);
    private static readonly Regex DbDword = new(@"^DB([0-9]+)\.DBD([0-9]+)$",       RegexOptions.Compiled);
    /// <summary>
    /// The optional X lets IX0.0 and QX0.0 match as well as I0.0. Group 1 is the area letter, which
    /// AreaOf maps later; groups 2 and 3 are the byte and the bit.
    /// </summary>
    private static readonly Regex AreaBit = new(@"^([MFIEQA])X?([0-9]+)\.([0-9]+)$", RegexOptions.Compiled);
    /// <summary>
    /// Group 2 picks the width, B, W or D, which Parse checks against the declared type.
    /// </summary>
    private static readonly Regex AreaSized = new(@"^([MFIEQA])([BWD])([0-9]+)$", RegexOptions.Compiled);

    /// <summary>Byte di memoria coperti da una lettura di questo tipo.</summary>
    public int ByteCount => DataType switch
    {
        PlcDataType.Bool => 1,
        PlcDataType.Byte => 1,
        PlcDataType.Int => 2,
        PlcDataType.Word => 2,
        PlcDataType.DInt => 4,
        PlcDataType.DWord => 4,
        PlcDataType.Real => 4,
        _ => throw new PlcAddressException($"Tipo non gestito: {DataType}")
    };

    /// <summary>
    /// Folds the German letters onto the same areas as the English ones, so EW2 becomes Input.
    /// Parse never reaches the default arm, because its regexes only capture MFIEQA.
    /// </summary>
    private static PlcArea AreaOf(char c) => c switch
    {
        'F' or 'M' => PlcArea.Memory,
        'E' or 'I' => PlcArea.Input,
        'A' or 'Q' => PlcArea.Output,
        _ => throw new PlcAddressException($"Lettera di area sconosciuta: '{c}'")
    };

    /// <summary>Scompone l'indirizzo e verifica la compatibilità col tipo dichiarato.</summary>
    public static PlcAddress Parse(string address, PlcDataType dataType)
    {
        // This also catches null, so a null address is reported as PlcAddressException rather than
        // failing on Trim.
        if (string.IsNullOrWhiteSpace(address))
            throw new PlcAddressException("Indirizzo vuoto.");

        // In TIA le forme assolute hanno il % davanti: %DB100.DBD0, %MD20, %I0.0.
        var s = address.Trim().TrimStart('%').ToUpperInvariant();

        Match m;

        // Example: '%db100.dbd8' with Real becomes 'DB100.DBD8' and skips the first three
        // patterns. DbDword matches it, giving DataBlock, DbNumber 100, ByteOffset 8, BitOffset 0
        // and Real, so ByteCount is 4.
        if ((m = DbBit.Match(s)).Success)
        {
            // The type check runs before the bit range check, so DB1.DBX0.9 declared as Int
            // reports the type mismatch, not the bit.
            Require(dataType == PlcDataType.Bool, address, "DBX", "Bool");
            var bit = Numero(m.Groups[3].Value, address, "il numero di bit");
            // Numero cannot return a negative number, so only the upper bound needs checking;
            // DB1.DBX0.8 fails here.
            if (bit > 7)
                throw new PlcAddressException($"Indirizzo {address}: il numero di bit è {bit}, ammessi 0..7.");
            return new PlcAddress(PlcArea.DataBlock, Numero(m.Groups[1].Value, address, "il numero di blocco"),
                Numero(m.Groups[2].Value, address, "l'offset"), bit, PlcDataType.Bool, address);
        }

        if ((m = DbByte.Match(s)).Success)
        {
            Require(dataType == PlcDataType.Byte, address, "DBB", "Byte");
            return new PlcAddress(PlcArea.DataBlock, Numero(m.Groups[1].Value, address, "il numero di blocco"),
                Numero(m.Groups[2].Value, address, "l'offset"), 0, PlcDataType.Byte, address);
        }

        if ((m = DbWord.Match(s)).Success)
        {
            // The declared type is stored as given, which keeps Int and Word apart even though
            // both cover two bytes.
            Require(dataType is PlcDataType.Int or PlcDataType.Word, address, "DBW", "Int o Word");
            return new PlcAddress(PlcArea.DataBlock, Numero(m.Groups[1].Value, address, "il numero di blocco"),
                Numero(m.Groups[2].Value, address, "l'offset"), 0, dataType, address);
        }

        if ((m = DbDword.Match(s)).Success)
        {
            Require(dataType is PlcDataType.DInt or PlcDataType.DWord or PlcDataType.Real,
                    address, "DBD", "DInt, DWord o Real");
            return new PlcAddress(PlcArea.DataBlock, Numero(m.Groups[1].Value, address, "il numero di blocco"),
                Numero(m.Groups[2].Value, address, "l'offset"), 0, dataType, address);
        }

        // Bit d'area: M0.0, I0.0, E0.0, Q0.0, A0.0, IX0.0 — la forma X è la scrittura TIA, accettata.
        if ((m = AreaBit.Match(s)).Success)
        {
            Require(dataType == PlcDataType.Bool, address, "un bit", "Bool");
            var bit = Numero(m.Groups[3].Value, address, "il numero di bit");
            if (bit > 7)
                throw new PlcAddressException($"Indirizzo {address}: il numero di bit è {bit}, ammessi 0..7.");
            // Memory, input and output addresses always get DbNumber 0; only the letter decides
            // the area.
            return new PlcAddress(AreaOf(m.Groups[1].Value[0]), 0,
                Numero(m.Groups[2].Value, address, "l'offset"), bit, PlcDataType.Bool, address);
        }

        if ((m = AreaSized.Match(s)).Success)
        {
            switch (m.Groups[2].Value[0])
            {
                case 'B': Require(dataType == PlcDataType.Byte, address, "un byte", "Byte"); break;
                case 'W': Require(dataType is PlcDataType.Int or PlcDataType.Word,
                                  address, "una word", "Int o Word"); break;
                case 'D': Require(dataType is PlcDataType.DInt or PlcDataType.DWord or PlcDataType.Real,
                                  address, "una doppia word", "DInt, DWord o Real"); break;
            }
            return new PlcAddress(AreaOf(m.Groups[1].Value[0]), 0,
                Numero(m.Groups[3].Value, address, "l'offset"), 0, dataType, address);
        }

        // Reached when no pattern matches, for example 'DB1.DBW' with no offset, or 'X0.0'.
        throw new PlcAddressException(
            $"Formato indirizzo non riconosciuto: «{address}». Ammessi: DB<n>.DBX<b>.<bit>, " +
            $"DB<n>.DBB/DBW/DBD<b>, M<b>.<bit>, MB/MW/MD<b>, e gli stessi per I e Q " +
            $"(anche con % iniziale e lettere tedesche E/A/F).");
    }

    /// <summary>
    /// Digits come from [0-9]+ groups, so only overflow can fail here. '99999999999' exceeds
    /// int.MaxValue and becomes a PlcAddressException that names the field.
    /// </summary>
    private static int Numero(string testo, string address, string campo)
    {
        // TryParse, non Parse: l'eccezione sui grandi numeri DEVE essere PlcAddressException,
        // perché Parse promette di lanciare solo quella.
        if (!int.TryParse(testo, System.Globalization.NumberStyles.None,
                          System.Globalization.CultureInfo.InvariantCulture, out var n))
            throw new PlcAddressException(
                $"Indirizzo {address}: {campo} «{testo}» fuori dall'intervallo ammesso (0..{int.MaxValue}).");
        return n;
    }

    private static void Require(bool ok, string address, string forma, string tipiAmmessi)
    {
        if (!ok)
            throw new PlcAddressException(
                $"Indirizzo {address} è {forma}, ma il tipo dichiarato non è compatibile. Ammessi: {tipiAmmessi}.");
    }

    /// <summary>
    /// Variante senza eccezioni: l'errore torna come testo. Oltre a PlcAddressException
    /// intercetta anche OverflowException, FormatException e ArgumentException.
    /// </summary>
    public static bool TryParse(string address, PlcDataType dataType,
        out PlcAddress? parsed, out string? errore)
    {
        // Only the listed exception types become false; any other exception still propagates to
        // the caller.
        try
        {
            parsed = Parse(address, dataType);
            errore = null;
            return true;
        }
        catch (Exception ex) when (ex is PlcAddressException or OverflowException or FormatException or ArgumentException)
        {
            parsed = null;
            errore = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Prints upper case without % and with English letters, so 'EW2' parsed as Int prints as 'IW2'
    /// while Original keeps 'EW2'.
    /// </summary>
    public override string ToString() => Area switch
    {
        PlcArea.DataBlock when DataType == PlcDataType.Bool => $"DB{DbNumber}.DBX{ByteOffset}.{BitOffset}",
        PlcArea.DataBlock => $"DB{DbNumber}.DB{Suffisso}{ByteOffset}",
        _ when DataType == PlcDataType.Bool => $"{Lettera}{ByteOffset}.{BitOffset}",
        _ => $"{Lettera}{Suffisso}{ByteOffset}"
    };

    private char Lettera => Area switch
    {
        PlcArea.Memory => 'M',
        PlcArea.Input => 'I',
        PlcArea.Output => 'Q',
        _ => 'D'
    };

    /// <summary>
    /// ToString reaches this only for non-Bool types. DInt, DWord and Real share D, matching the
    /// DBD and MD forms that Parse accepts.
    /// </summary>
    private char Suffisso => DataType switch
    {
        PlcDataType.Byte => 'B',
        PlcDataType.Int or PlcDataType.Word => 'W',
        _ => 'D'
    };
}
