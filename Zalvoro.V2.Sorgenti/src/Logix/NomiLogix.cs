using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Zalvoro.V2.Sorgenti.Logix
{
    /// <summary>
    /// Le regole dei nomi e dei tipi di Studio 5000, <b>di qua</b>, senza alcun SDK.
    /// </summary>
    public static class NomiLogix
    {
        /// <summary>Di lunghezza massima un nome Logix. Quaranta, e non si supera.</summary>
        public const int LunghezzaMassima = 40;

        /// <summary>
        /// Il nome va bene? Si parte con una lettera o un trattino basso, poi soltanto lettere,
        /// cifre e trattini bassi e <b>due trattini bassi di fila</b> proprio no, come pure
        /// un trattino basso in fondo. <c>null</c> se va bene, altrimenti cosa non va.
        /// La forma e' <c>^[A-Za-z_][A-Za-z0-9_]*$</c>.
        /// </summary>
        public static string Problema(string nome)
        {
            var n = nome ?? "";
            if (n.Length == 0) return "il nome e' vuoto";
            if (n.Length > LunghezzaMassima) return $"«{n}» ha {n.Length} caratteri: Logix ne ammette al massimo {LunghezzaMassima}";
            if (!Forma.IsMatch(n)) return $"«{n}» deve cominciare con una lettera o un trattino basso e contenere solo lettere, cifre e trattini bassi";
            if (n.Contains("__")) return $"«{n}» contiene due trattini bassi di fila";
            if (n.EndsWith("_", StringComparison.Ordinal)) return $"«{n}» finisce con un trattino basso";
            return null;
        }

        public static bool Valido(string nome) { return Problema(nome) == null; }

        private static readonly System.Text.RegularExpressions.Regex Forma = new System.Text.RegularExpressions.Regex(@"^[A-Za-z_][A-Za-z0-9_]*$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);

        /// <summary>
        /// I tipi atomici, quelli che una variabile puo' avere con l'attributo
        /// <see cref="Radix"/>. Maiuscoli, come li scrive Logix.
        /// </summary>
        public static readonly IReadOnlyList<string> Atomici = new[] { "BOOL", "SINT", "INT", "DINT", "LINT", "REAL" };

        /// <summary>
        /// I tipi che un parametro di input o output di un AOI ammette: niente LINT.
        /// </summary>
        public static readonly IReadOnlyList<string> AmmessiInputOutputAoi = new[] { "BOOL", "SINT", "INT", "DINT", "REAL" };

        /// <summary>I tipi di sistema di Logix, quelli che non si dichiarano.</summary>
        static readonly HashSet<string> Predefiniti = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "BOOL", "SINT", "INT", "DINT", "LINT", "REAL", "LREAL", "USINT", "UINT", "UDINT", "ULINT",
            "TIMER", "COUNTER", "CONTROL", "STRING", "MESSAGE", "FBD_TIMER", "FBD_COUNTER", "FBD_ONESHOT",
        };

        public static bool EAtomico(string tipo) { return Atomici.Contains(Normalizza(tipo), StringComparer.Ordinal); }

        /// <summary>Il tipo messo in forma di chiave: senza spazi, maiuscolo.</summary>
        public static string Normalizza(string tipo) { return (tipo ?? "").Trim().ToUpperInvariant(); }

        /// <summary>
        /// Come lo scrive Logix: come sta nel tipo di sistema se ce n'e' uno (<c>real</c> diventa
        /// <c>REAL</c>), altrimenti cosi' com'e'.
        /// </summary>
        public static string TipoScritto(string tipo)
        {
            var t = (tipo ?? "").Trim();
            return Predefiniti.Contains(t) ? t.ToUpperInvariant() : t;
        }

        /// <summary>Il Radix di un tipo atomico: per il REAL e' <c>Float</c>, per il resto decimale.</summary>
        public static string Radix(string tipo) { return Normalizza(tipo) == "REAL" ? "Float" : "Decimal"; }

        /// <summary>
        /// Il valore di un atomico come va scritto nell'L5X: decimali, <c>0.0</c> per il REAL vuoto
        /// e <c>0</c> o <c>1</c> per il BOOL.
        /// <c>null</c> se il valore non sta in quel tipo.
        /// </summary>
        public static string ValoreDecorato(string tipo, string valore)
        {
            var v = (valore ?? "").Trim();
            switch (Normalizza(tipo))
            {
                case "BOOL":
                    return v == "" || v == "0" || v.Equals("false", StringComparison.OrdinalIgnoreCase) ? "0"
                        : v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase) ? "1" : null;
                case "SINT": return Intero(v, -128, 127);
                case "INT": return Intero(v, -32768, 32767);
                case "DINT": return Intero(v, -2147483648L, 2147483647L);
                case "LINT": return Intero(v, long.MinValue, long.MaxValue);
                case "REAL":
                {
                    if (v == "") return "0.0";
                    if (!double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) || double.IsNaN(d) || double.IsInfinity(d) || Math.Abs(d) > 3.4028234663852886E38) return null;
                    var s = ((float)d).ToString("R", CultureInfo.InvariantCulture);
                    return s.Contains(".") || s.Contains("E") ? s : s + ".0";
                }
                default:
                    return null;
            }
        }

        static string Intero(string v, long min, long max)
        {
            if (v == "") return "0";
            return long.TryParse(v, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var x) && x >= min && x <= max
                ? x.ToString(CultureInfo.InvariantCulture) : null;
        }

        /// <summary>
        /// Scompone un tipo scritto con l'eventuale dimensione: <c>INT[10]</c>
        /// e' un'array di dieci. <paramref name="tipo"/> e' come si scrive il tipo, <paramref name="dimensione"/>
        /// e' 0 se non e' un'array.
        /// </summary>
        public static bool Separa(string scritto, out string tipo, out int dimensione)
        {
            tipo = ""; dimensione = 0;
            var m = System.Text.RegularExpressions.Regex.Match(scritto ?? "", @"^\s*([A-Za-z_][A-Za-z0-9_:]*)\s*(?:\[\s*(\d{1,6})\s*\])?\s*$");
            if (!m.Success) return false;
            tipo = m.Groups[1].Value;
            if (m.Groups[2].Success)
            {
                dimensione = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
                if (dimensione < 1) return false;
            }
            return true;
        }
    }
}
