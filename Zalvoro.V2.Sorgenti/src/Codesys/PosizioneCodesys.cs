using System.Text.RegularExpressions;

namespace Zalvoro.V2.Sorgenti.Codesys
{
    /// <summary>
    /// La posizione di un messaggio del compilatore di CODESYS letta dal suo testo, per esempio
    /// «Line 12, Column 5 (Impl)» o «Zeile 12, Spalte 5 (Decl)». La forma non e' verificata su un IDE
    /// vero: cio' che non si riconosce resta senza coordinate.
    /// </summary>
    public static class PosizioneCodesys
    {
        private static readonly Regex Riga = new Regex(@"\b(?:line|zeile|riga|linea|l[ií]nea|ligne|row|ln)\b\D{0,3}?(\d+)",
            RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        private static readonly Regex Colonna = new Regex(@"\b(?:column|spalte|colonna|colonne|columna|col)\b\D{0,3}?(\d+)",
            RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        private static readonly Regex Coppia = new Regex(@"(\d+)\s*[,:]\s*(\d+)", RegexOptions.Compiled);
        private static readonly Regex Oggetto = new Regex(@"\(([^()]*)\)\s*$", RegexOptions.Compiled);

        /// <param name="oggetto">La parte della POU fra parentesi in fondo («Impl», «Decl»), vuota se non c'e'.</param>
        public static void Leggi(string testo, out int? riga, out int? colonna, out string oggetto)
        {
            riga = null; colonna = null; oggetto = "";
            testo = testo ?? "";
            var o = Oggetto.Match(testo);
            if (o.Success) oggetto = o.Groups[1].Value.Trim();

            var r = Riga.Match(testo);
            var c = Colonna.Match(testo);
            if (r.Success || c.Success)
            {
                if (r.Success && int.TryParse(r.Groups[1].Value, out var nr)) riga = nr;
                if (c.Success && int.TryParse(c.Groups[1].Value, out var nc)) colonna = nc;
                return;
            }
            var p = Coppia.Match(testo);
            if (p.Success && int.TryParse(p.Groups[1].Value, out var pr) && int.TryParse(p.Groups[2].Value, out var pc))
            {
                riga = pr; colonna = pc;
            }
        }
    }
}
