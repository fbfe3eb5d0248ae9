using System.Text.Json;

namespace Zalvoro.V2.Scada;

/// <summary>
/// La pelle del progetto: una tavolozza di base, scura o chiara, con i colori scelti sopra. Da qui escono le
/// variabili del foglio di stile e i difetti del tema: la forma dei colori, i contrasti e la distanza tra gli stati.
/// </summary>
public static class Tema
{
    public const string Scuro = "scuro", Chiaro = "chiaro";

    /// <summary>Il contrasto minimo del testo sui fondi.</summary>
    public const double ContrastoTesto = 4.5;
    /// <summary>Tre è il minimo di uno stato sopra il fondo.</summary>
    public const double ContrastoStato = 3.0;
    /// <summary>Dieci di distanza in Lab: sotto, due stati si confondono.</summary>
    public const double DistanzaMinima = 10.0;

    /// <summary>
    /// Il nome canonico di un colore cercato nel JSON: il testo di chi lo compila, confrontato senza maiuscole e
    /// con i <b>sinonimi</b> di prima.
    /// </summary>
    public static string? NomeColore(string nome)
    {
        var n = nome.Trim();
        return Sinonimi.TryGetValue(n, out var giusto) ? giusto
            : NomiColori.FirstOrDefault(x => string.Equals(x, n, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Il valore di un campo <b>col suo nome</b>: lo stesso con cui lo si cerca nel JSON.</summary>
    public static string? Colore(ColoriTema c, string nome) => nome switch
    {
        "fondo" => c.Fondo, "fondo2" => c.Fondo2, "fondo3" => c.Fondo3, "bordo" => c.Bordo,
        "testo" => c.Testo, "tenue" => c.Tenue, "accento" => c.Accento, "suAccento" => c.SuAccento,
        "tela" => c.Tela, "verde" => c.Verde, "rosso" => c.Rosso, "ambra" => c.Ambra,
        "neutro" => c.Neutro, "grigio" => c.Grigio, "allarmeAlta" => c.AllarmeAlta,
        "allarmeMedia" => c.AllarmeMedia, "allarmeBassa" => c.AllarmeBassa,
        _ => throw new ArgumentException($"'{nome}' non è un colore del tema."),
    };

    /// <summary>Lo stesso record con un campo messo: <c>Con(c, "verde", "#00ff00")</c> è <c>Verde = "#00ff00"</c>.</summary>
    public static ColoriTema Con(ColoriTema c, string nome, string valore) => nome switch
    {
        "fondo" => c with { Fondo = valore }, "fondo2" => c with { Fondo2 = valore },
        "fondo3" => c with { Fondo3 = valore }, "bordo" => c with { Bordo = valore },
        "testo" => c with { Testo = valore }, "tenue" => c with { Tenue = valore },
        "accento" => c with { Accento = valore }, "suAccento" => c with { SuAccento = valore },
        "tela" => c with { Tela = valore }, "verde" => c with { Verde = valore },
        "rosso" => c with { Rosso = valore }, "ambra" => c with { Ambra = valore },
        "neutro" => c with { Neutro = valore }, "grigio" => c with { Grigio = valore },
        "allarmeAlta" => c with { AllarmeAlta = valore }, "allarmeMedia" => c with { AllarmeMedia = valore },
        "allarmeBassa" => c with { AllarmeBassa = valore },
        _ => throw new ArgumentException($"'{nome}' non è un colore del tema."),
    };

    /// <summary>La tavolozza di base: la chiara per <c>chiaro</c>, la scura per ogni altro nome.</summary>
    public static ColoriTema Base(string nome) => nome == Chiaro
        ? new("#f4f6f8", "#ffffff", "#e8ecf0", "#c5ced8", "#14202b", "#55636f", "#0b62d6", "#ffffff", "#ffffff",
            "#1a7f37", "#cf222e", "#9a6700", "#6e7781", "#8c959f", "#cf222e", "#9a6700", "#1b7c83")
        : new("#10151b", "#171e26", "#1f2833", "#2d3a48", "#e6edf3", "#8b9bab", "#3d8bfd", "#ffffff", "#0c1116",
            "#2ea043", "#e5484d", "#e0a010", "#55636f", "#39434e", "#e5484d", "#e0a010", "#4ea8de");

    /// <summary>I colori scelti, con ogni campo mancante riempito dalla base.</summary>
    public static ColoriTema Risolti(TemaScada t)
    {
        var b = Base(t.Base);
        var c = t.Colori ?? new ColoriTema(null, null, null, null, null, null, null, null, null,
            null, null, null, null, null, null, null, null);
        foreach (var nome in NomiColori)
            if (Colore(c, nome) is null) c = Con(c, nome, Colore(b, nome)!);
        return c;
    }

    /// <summary>
    /// Le variabili con cui il foglio di stile si applica, ognuna col suo nome. Gli stati hanno anche la variante
    /// <c>-tenue</c> per il riempimento.
    /// </summary>
    public static IReadOnlyList<(string Variabile, string Valore)> Variabili(TemaScada t)
    {
        static string Variabile(string x) => x switch
        {
            "allarmeAlta" => "--allarme-alta",
            "allarmeMedia" => "--allarme-media",
            "allarmeBassa" => "--allarme-bassa",
            _ => "--" + x,
        };
        var c = Risolti(t);
        var scelti = t.Colori ?? new ColoriTema(null, null, null, null, null, null, null, null, null,
            null, null, null, null, null, null, null, null);
        var chiaro = t.Base == Chiaro;
        var fondo = Colore(c, "fondo")!;
        var lista = new List<(string, string)>
        {
            ("--fondo", fondo), ("--fondo-2", c.Fondo2), ("--fondo-3", c.Fondo3), ("--bordo", c.Bordo),
            ("--testo", c.Testo), ("--tenue", c.Tenue), ("--accento", c.Accento), ("--su-accento", c.SuAccento),
            ("--tela", c.Tela),
        };
        foreach (var nome in new[] { "verde", "rosso", "ambra", "neutro", "grigio",
            "allarmeAlta", "allarmeMedia", "allarmeBassa" })
        {
            var colore = Colore(c, nome)!;
            lista.Add((Variabile(nome), colore));
            // Nello scuro, se né il fondo né il colore sono stati cambiati, la tinta spenta è quella scelta a mano;
            // altrimenti si mescola il colore col fondo.
            string tenue;
            if (!chiaro && scelti.Fondo is null && Colore(scelti, nome) is null
                && TenuiScuri.TryGetValue(nome, out var messo)) tenue = messo;
            else tenue = Mescola(colore, fondo, chiaro ? 0.14 : 0.22);
            lista.Add((Variabile(nome) + "-tenue", tenue));
        }
        // Il testo sopra uno stato e sopra l'ambra: bianco o nero, quello che si legge.
        lista.Add(("--su-stato", Contrasto("#ffffff", c.Rosso) >= 3 ? "#ffffff" : "#000000"));
        lista.Add(("--su-ambra", Contrasto("#000000", c.Ambra) >= Contrasto("#ffffff", c.Ambra) ? "#221a04" : "#ffffff"));
        // La velatura dietro l'allarme modale.
        var (r, g, b) = Rgb(chiaro ? c.Testo : fondo);
        lista.Add(("--velo", chiaro ? $"rgba({r}, {g}, {b}, .45)"
            : scelti.Fondo is null ? "rgba(4, 7, 10, .72)"
            : $"rgba({(int)(r * 0.3)}, {(int)(g * 0.3)}, {(int)(b * 0.3)}, .72)"));
        return lista;
    }

    /// <summary>
    /// Ogni difetto del tema: la versione, la base, la forma dei colori, e poi i <b>contrasti</b> del testo, delle
    /// note e degli stati, e la distanza minima tra due stati o due priorità d'allarme perché non si confondano.
    /// </summary>
    public static IReadOnlyList<Difetto> Difetti(TemaScada t)
    {
        var fuori = new List<Difetto>();
        if (t.Versione != 1) fuori.Add(new Difetto("versione",
            $"Versione {t.Versione} del tema: questo programma legge la 1."));
        if (t.Base is not (Scuro or Chiaro)) fuori.Add(new Difetto("base",
            $"La base «{t.Base}» non esiste: «{Scuro}» o «{Chiaro}»."));
        var c = t.Colori ?? new ColoriTema(null, null, null, null, null, null, null, null, null, null, null, null,
            null, null, null, null, null);
        foreach (var nome in NomiColori)
        {
            var v = Colore(c, nome);
            if (v is not null && !Esadecimale(v)) fuori.Add(new Difetto(nome,
                $"«{v}» non è un colore #RRGGBB. Si accetta solo quella forma: nessun testo del "
                + "progetto finisce in un foglio di stile."));
        }
        if (fuori.Count > 0) return fuori;   // senza colori validi a cosa calcolo i contrasti?
        var r = Risolti(t);
        void Almeno(string sopra, string sotto, double minimo, string perche)
        {
            var misura = Contrasto(Colore(r, sopra)!, Colore(r, sotto)!);
            if (misura < minimo) fuori.Add(new Difetto(sopra,
                $"{sopra} {Colore(r, sopra)} su {sotto} {Colore(r, sotto)}: contrasto {misura:0.0}:1, "
                + $"ne serve almeno {minimo:0.0}:1 — {perche}"));
        }
        void Distinti(string[] nomi, string cosa)
        {
            for (var i = 0; i < nomi.Length; i++) for (var j = i + 1; j < nomi.Length; j++)
            {
                var d = DistanzaLab(Colore(r, nomi[i])!, Colore(r, nomi[j])!);
                if (d < DistanzaMinima) fuori.Add(new Difetto(nomi[j],
                    $"{nomi[i]} {Colore(r, nomi[i])} e {nomi[j]} {Colore(r, nomi[j])} quasi uguali "
                    + $"(distanza {d:0.0}, almeno {DistanzaMinima:0}): {cosa}"));
            }
        }
        foreach (var su in new[] { "fondo", "fondo2", "fondo3" })
            Almeno("testo", su, ContrastoTesto, "altrimenti su un pannello al sole non si legge.");
        foreach (var su in new[] { "fondo", "fondo2" })
            Almeno("tenue", su, 3.0, "le note e le etichette spariscono.");
        Almeno("suAccento", "accento", 3.0, "il pulsante principale e la voce scelta del menu non si leggono.");
        foreach (var id in new[] { "verde", "rosso", "ambra", "allarmeAlta", "allarmeMedia", "allarmeBassa" })
            Almeno(id, "fondo", ContrastoStato, "uno stato che non si stacca dallo sfondo non si vede da tre metri.");
        // Due stati che si leggono uguali non sono una variante grafica, sono una bugia: un motore a fermo e uno
        // in guasto scambiati uno con l'altro.
        Distinti(new[] { "verde", "rosso", "ambra", "neutro", "grigio" },
            "due stati diversi che si leggono uguali — un fermo scambiato per un guasto.");
        Distinti(new[] { "allarmeAlta", "allarmeMedia", "allarmeBassa" },
            "due priorità che si leggono uguali.");
        if (t.Logo is { } logo) fuori.AddRange(Logo.Difetti(logo));
        return fuori;
    }

    /// <summary><c>#RRGGBB</c> e basta: nessun nome, niente <c>rgb(...)</c>, e niente trasparenza — il canale alfa non c'è.</summary>
    public static bool Esadecimale(string v) => v.Length == 7 && v[0] == '#' && v.Skip(1).All(Uri.IsHexDigit);

    public static (int R, int G, int B) Rgb(string esadecimale) => (
        Convert.ToInt32(esadecimale.Substring(1, 2), 16),
        Convert.ToInt32(esadecimale.Substring(3, 2), 16),
        Convert.ToInt32(esadecimale.Substring(5, 2), 16));

    /// <summary>Il rapporto di contrasto di WCAG 2.2, da 1 a 21.</summary>
    public static double Contrasto(string a, string b)
    {
        var la = Luminanza(a); var lb = Luminanza(b);
        return (Math.Max(la, lb) + 0.05) / (Math.Min(la, lb) + 0.05);
    }

    static double Luminanza(string c)
    {
        var (r, g, b) = Rgb(c);
        return 0.2126 * Lineare(r) + 0.7152 * Lineare(g) + 0.0722 * Lineare(b);
    }

    static double Lineare(int canale)
    {
        var s = canale / 255.0;
        return s <= 0.04045 ? s / 12.92 : Math.Pow((s + 0.055) / 1.055, 2.4);
    }

    /// <summary>La distanza euclidea tra due colori in Lab.</summary>
    public static double DistanzaLab(string a, string b)
    {
        var (l1, a1, b1) = Lab(a); var (l2, a2, b2) = Lab(b);
        return Math.Sqrt((l1 - l2) * (l1 - l2) + (a1 - a2) * (a1 - a2) + (b1 - b2) * (b1 - b2));
    }

    static (double L, double A, double B) Lab(string c)
    {
        var (r, g, b) = Rgb(c);
        double Lineare(int canale) { var s = canale / 255.0; return s <= 0.04045 ? s / 12.92 : Math.Pow((s + 0.055) / 1.055, 2.4); }
        double X(double t) => t > 0.008856 ? Math.Cbrt(t) : 7.787 * t + 16.0 / 116.0;
        var rl = Lineare(r); var gl = Lineare(g); var bl = Lineare(b);
        var xx = (0.4124 * rl + 0.3576 * gl + 0.1805 * bl) / 0.95047;
        var yy = 0.2126 * rl + 0.7152 * gl + 0.0722 * bl;
        var zz = (0.0193 * rl + 0.1192 * gl + 0.9505 * bl) / 1.08883;
        return (116.0 * X(yy) - 16.0, 500.0 * (X(xx) - X(yy)), 200.0 * (X(yy) - X(zz)));
    }

    static string Mescola(string colore, string fondo, double quota)
    {
        var (r, g, b) = Rgb(colore); var (rf, gf, bf) = Rgb(fondo);
        int M(int a, int p) => (int)Math.Round(p + (a - p) * quota);
        return $"#{M(r, rf):x2}{M(g, gf):x2}{M(b, bf):x2}";
    }

    /// <summary>Le tinte spente degli stati sul fondo scuro di base, scelte a mano una per una.</summary>
    static readonly Dictionary<string, string> TenuiScuri = new(StringComparer.Ordinal)
    {
        ["verde"] = "#12331c", ["rosso"] = "#3a1417", ["ambra"] = "#38280a", ["neutro"] = "#1c242d",
        ["grigio"] = "#1a1f26", ["allarmeAlta"] = "#3a1417", ["allarmeMedia"] = "#38280a",
        ["allarmeBassa"] = "#1e3546",
    };

    /// <summary>I nomi canonici dei colori: prima fondi, bordo e testo, poi gli stati e le priorità d'allarme.</summary>
    public static readonly string[] NomiColori =
    {
        "fondo", "fondo2", "fondo3", "bordo", "testo", "tenue", "accento", "suAccento", "tela",
        "verde", "rosso", "ambra", "neutro", "grigio", "allarmeAlta", "allarmeMedia", "allarmeBassa",
    };

    /// <summary>I nomi di prima dei colori, tradotti nei nomi canonici.</summary>
    static readonly Dictionary<string, string> Sinonimi = new(StringComparer.OrdinalIgnoreCase)
    {
        ["sfondo"] = "fondo", ["pannello"] = "fondo2", ["pannelli"] = "fondo2", ["rilievo"] = "fondo3",
        ["testoTenue"] = "tenue", ["testoSuAccento"] = "suAccento", ["sinottico"] = "tela",
        ["attivo"] = "verde", ["guasto"] = "rosso", ["transizione"] = "ambra", ["fermo"] = "neutro",
        ["ignoto"] = "grigio", ["sconosciuto"] = "grigio",
    };
}
