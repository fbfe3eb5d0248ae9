/*
 * Turns a JSON specification into two texts for an HMI project: a CSV address library and a macro
 * that copies typed data between endpoints. Both public methods walk a JSON array and check each
 * entry with the shared helpers (type lookup in Tipi, the two regexes, the text limits). The first
 * bad entry throws ArgumentException, so a result is returned only when every entry passes. TagCsv
 * also refuses duplicate names and two tags on the same device/register/address. Macro fills a
 * declaration section and a body side by side and joins them at the end; no state is kept between
 * calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Zalvoro.V2.Tools.HmiMultimarca;

/// <summary>
/// Testi per EasyBuilder Pro generati da una specifica JSON: la libreria indirizzi (tag.csv, sei
/// colonne senza intestazione: nome, dispositivo, registro, indirizzo, tipo, commento) e una macro
/// di trasferimento tipizzato con GetData/SetData. Niente viene eseguito: sono file proposti.
/// </summary>
internal static class GeneratoreWeintek
{
    // Tipo della specifica -> nome del tipo dati nella libreria indirizzi e tipo della variabile di macro.
    private static readonly Dictionary<string, (string Libreria, string Macro)> Tipi = new(StringComparer.Ordinal)
    {
        ["bit"] = ("Bit", "bool"),
        ["uint16"] = ("16-bit Unsigned", "unsigned short"),
        ["int16"] = ("16-bit Signed", "short"),
        ["uint32"] = ("32-bit Unsigned", "unsigned int"),
        ["int32"] = ("32-bit Signed", "int"),
        ["float32"] = ("32-bit Float", "float"),
    };

    /// <summary>
    /// Address is 1 to 9 digits with an optional bit suffix of 1 or 2 digits: "100" and "100.7"
    /// match, "100.123" and "-5" do not; the bit range itself is checked in IndirizzoDi.
    /// </summary>
    private static readonly Regex Indirizzo = new(@"^[0-9]{1,9}(\.[0-9]{1,2})?$", RegexOptions.CultureInvariant);
    /// <summary>
    /// A register starts with a letter and has at most 16 characters of letters, digits and
    /// underscores, so it can be written unquoted in both the CSV and the macro without commas or
    /// quotes slipping in.
    /// </summary>
    private static readonly Regex Registro = new(@"^[A-Za-z][A-Za-z0-9_]{0,15}$", RegexOptions.CultureInvariant);

    public static string TagCsv(JsonElement spec)
    {
        var tag = HmiDati.Array(spec, "tag");
        // The specification must hold between 1 and 10000 tags.
        if (tag.GetArrayLength() == 0) throw new ArgumentException("Nessun tag nella specifica.");
        if (tag.GetArrayLength() > 10_000) throw new ArgumentException("Oltre 10000 tag: dividere la specifica.");
        // Names compare ignoring case, so "Motore" and "motore" count as a duplicate.
        var nomi = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var posti = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var csv = new StringBuilder();
        foreach (var t in tag.EnumerateArray())
        {
            var nome = HmiDati.Nome(HmiDati.Str(t, "nome"));
            if (!nomi.Add(nome)) throw new ArgumentException("Nome tag duplicato: " + nome + ".");
            var dispositivo = Testo(HmiDati.Str(t, "dispositivo"), "dispositivo", nome);
            var registro = HmiDati.Str(t, "registro");
            if (!Registro.IsMatch(registro)) throw new ArgumentException($"Registro non valido per {nome}: «{registro}».");
            var tipo = Tipo(HmiDati.Str(t, "tipo"), nome);
            var indirizzo = IndirizzoDi(HmiDati.Str(t, "indirizzo"), tipo, nome);
            // The key joins device, register and address with '|' and is compared ignoring case,
            // so "d1|D|100" and "D1|d|100" are the same place and the second tag is refused.
            var posto = dispositivo + "|" + registro + "|" + indirizzo;
            if (posti.TryGetValue(posto, out var altro))
                throw new ArgumentException($"{nome} e {altro} puntano allo stesso indirizzo {registro} {indirizzo} di «{dispositivo}»: dati ambigui.");
            posti[posto] = nome;
            // The comment is optional; when present it may be empty but still goes through the
            // length and control-character checks.
            var commento = t.TryGetProperty("commento", out _) ? Testo(HmiDati.Str(t, "commento"), "commento", nome, vuotoAmmesso: true) : "";
            // Each row has six fields, each quoted by Campo when needed, and ends with CRLF;
            // Tipi[tipo] cannot miss because Tipo has already checked the key.
            csv.Append(string.Join(",", new[] { nome, dispositivo, registro, indirizzo, Tipi[tipo].Libreria, commento }.Select(Campo))).Append("\r\n");
        }
        return csv.ToString();
    }

    public static string Macro(JsonElement spec)
    {
        var nome = HmiDati.Nome(HmiDati.Str(spec, "nome"));
        var trasferimenti = HmiDati.Array(spec, "trasferimenti");
        if (trasferimenti.GetArrayLength() == 0) throw new ArgumentException("Nessun trasferimento nella specifica.");
        // A macro takes between 1 and 200 transfers.
        if (trasferimenti.GetArrayLength() > 200) throw new ArgumentException("Oltre 200 trasferimenti: dividere la macro.");
        var dichiarazioni = new StringBuilder();
        var corpo = new StringBuilder();
        int i = 0;
        foreach (var tr in trasferimenti.EnumerateArray())
        {
            var tipo = Tipo(HmiDati.Str(tr, "tipo"), "trasferimento " + (i + 1));
            int elementi = HmiDati.Int(tr, "elementi", 1);
            // Each transfer moves between 1 and 1024 elements.
            if (elementi is < 1 or > 1024) throw new ArgumentException($"trasferimento {i + 1}: elementi da 1 a 1024.");
            // Buffers are named by the zero-based index (dati0, dati1, ...), so each transfer has
            // its own array, while messages count from 1.
            var buffer = "dati" + i;
            // For example, uint16 with 4 elements at index 0 declares "unsigned short dati0[4]".
            dichiarazioni.Append($"    {Tipi[tipo].Macro} {buffer}[{elementi}]\r\n");
            corpo.Append($"    // trasferimento {i + 1}: {tipo} x {elementi}\r\n");
            // Within one transfer the read from 'da' into the buffer is emitted before the write
            // of that buffer to 'a'; swapped, SetData would write an unfilled buffer.
            corpo.Append($"    GetData({buffer}[0], {Endpoint(HmiDati.Object(tr, "da"), tipo, elementi, i + 1)}, {elementi})\r\n");
            corpo.Append($"    SetData({buffer}[0], {Endpoint(HmiDati.Object(tr, "a"), tipo, elementi, i + 1)}, {elementi})\r\n");
            i++;
        }
        // Layout: two header comment lines, the main macro opening, the declarations, a blank
        // line, the body, then the closing line.
        return $"// Macro {nome}: generata da Zalvoro, PROPOSTA. Non compilata, non installata, non eseguita.\r\n" +
               "// SetData scrive sugli endpoint 'a' solo se la macro viene installata ed eseguita sull'HMI.\r\n" +
               "macro_command main()\r\n" + dichiarazioni + "\r\n" + corpo + "end macro_command\r\n";
    }

    // Un endpoint e' registro+indirizzo oppure un tag simbolico della libreria, mai tutti e due.
    private static string Endpoint(JsonElement e, string tipo, int elementi, int n)
    {
        var dispositivo = Testo(HmiDati.Str(e, "dispositivo"), "dispositivo", "trasferimento " + n);
        bool conTag = e.TryGetProperty("tag", out _);
        // A lone "indirizzo" is enough to count as the register form, so a tag together with just
        // an address is refused as both.
        bool conRegistro = e.TryGetProperty("registro", out _) || e.TryGetProperty("indirizzo", out _);
        // Equal flags mean both forms or neither, and either case is refused.
        if (conTag == conRegistro) throw new ArgumentException($"trasferimento {n}: ogni endpoint usa registro+indirizzo oppure tag, non entrambi ne' nessuno.");
        // In the tag form device and tag name are both emitted as quoted literals; in the register
        // form only the device is quoted.
        if (conTag) return Stringa(dispositivo) + ", " + Stringa(HmiDati.Nome(HmiDati.Str(e, "tag")));
        var registro = HmiDati.Str(e, "registro");
        if (!Registro.IsMatch(registro)) throw new ArgumentException($"trasferimento {n}: registro non valido «{registro}».");
        var indirizzo = IndirizzoDi(HmiDati.Str(e, "indirizzo"), tipo, "trasferimento " + n);
        if (tipo != "bit" && elementi > 1 && indirizzo.Contains('.')) throw new ArgumentException($"trasferimento {n}: piu' elementi partono da una parola, non da un bit.");
        return Stringa(dispositivo) + ", " + registro + ", " + indirizzo;
    }

    /// <summary>
    /// Returns the key unchanged; the error lists the allowed keys.
    /// </summary>
    private static string Tipo(string tipo, string dove) =>
        Tipi.ContainsKey(tipo) ? tipo : throw new ArgumentException($"Tipo «{tipo}» non ammesso per {dove}: " + string.Join(", ", Tipi.Keys) + ".");

    private static string IndirizzoDi(string indirizzo, string tipo, string dove)
    {
        if (!Indirizzo.IsMatch(indirizzo)) throw new ArgumentException($"Indirizzo non valido per {dove}: «{indirizzo}» (numero, eventualmente .bit).");
        // A bit suffix is allowed only for the "bit" type.
        if (indirizzo.Contains('.') && tipo != "bit") throw new ArgumentException($"{dove}: un indirizzo con .bit vale solo per il tipo bit.");
        // The digits after the dot are the bit number: "100.15" passes, "100.16" is refused; the
        // regex already limits them to two digits.
        if (indirizzo.Contains('.') && int.Parse(indirizzo[(indirizzo.IndexOf('.') + 1)..], CultureInfo.InvariantCulture) > 15)
            throw new ArgumentException($"{dove}: bit oltre 15 in «{indirizzo}».");
        return indirizzo;
    }

    private static string Testo(string valore, string campo, string dove, bool vuotoAmmesso = false)
    {
        // Empty or whitespace-only text is refused unless vuotoAmmesso; the length limit of 256
        // and the control-character check apply in both cases.
        if (!vuotoAmmesso && string.IsNullOrWhiteSpace(valore)) throw new ArgumentException($"'{campo}' vuoto per {dove}.");
        if (valore.Length > 256 || valore.Any(char.IsControl)) throw new ArgumentException($"'{campo}' troppo lungo o con caratteri di controllo per {dove}.");
        return valore;
    }

    /// <summary>
    /// A field containing a comma or a double quote is wrapped in quotes with inner quotes doubled:
    /// a"b becomes "a""b"; other fields are written as they are.
    /// </summary>
    private static string Campo(string s) => s.IndexOfAny(new[] { ',', '"' }) >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
    /// <summary>
    /// Backslashes are doubled before quotes are escaped, so the backslash added before a quote is
    /// not doubled again: a"b becomes "a\"b".
    /// </summary>
    private static string Stringa(string s) => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
}
