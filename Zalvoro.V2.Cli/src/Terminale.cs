using System.Text;
using System.Text.Json;

namespace Zalvoro.V2.Cli;

/// <summary>Il terminale su cui parla la sessione: righe in uscita, righe e segreti in entrata.</summary>
public interface ITerminale
{
    void Riga(string testo);
    string? LeggiRiga(string invito);
    string? LeggiSegreto(string invito);
    int Larghezza { get; }
    bool Colori { get; }
    /// <summary>L'ingresso non viene da una tastiera: quel che si legge non compare da sé e va ripetuto.</summary>
    bool EcoNecessaria { get; }
}

/// <summary>Il terminale della console, con le sequenze ANSI quando si può (o quando si forzano).</summary>
public sealed class TerminaleAnsi : ITerminale
{
    public TerminaleAnsi(bool colori, bool forza)
    {
        Console.OutputEncoding = Encoding.UTF8;
        if (!colori || forza) MotivoSenzaColori = null;
        else if (Environment.GetEnvironmentVariable("NO_COLOR") is { Length: > 0 }) MotivoSenzaColori = "NO_COLOR è impostata";
        else if (Console.IsOutputRedirected) MotivoSenzaColori = "l'uscita non è un terminale";
        else if (Environment.GetEnvironmentVariable("TERM") == "dumb") MotivoSenzaColori = "TERM=dumb";
        Colori = colori && MotivoSenzaColori is null;
    }

    /// <summary>Perché i colori chiesti non si usano; null se si usano o se non sono stati chiesti.</summary>
    public string? MotivoSenzaColori { get; }
    public bool Colori { get; }
    public bool EcoNecessaria => Console.IsInputRedirected;

    public int Larghezza
    {
        get
        {
            if (Console.IsOutputRedirected) return 100;
            try { return Console.WindowWidth > 20 ? Console.WindowWidth : 80; }
            catch (IOException) { return 80; }
        }
    }

    public void Riga(string testo) => Console.Out.WriteLine(testo);

    public string? LeggiRiga(string invito)
    {
        Console.Out.Write(invito);
        Console.Out.Flush();
        var r = Console.In.ReadLine();
        if (r is null) Console.Out.WriteLine();
        return r;
    }

    public string? LeggiSegreto(string invito)
    {
        if (Console.IsInputRedirected) return LeggiRiga(invito);
        Console.Out.Write(invito);
        var sb = new StringBuilder();
        while (true)
        {
            var k = Console.ReadKey(intercept: true);
            if (k.Key == ConsoleKey.Enter) break;
            if (k.Key == ConsoleKey.Backspace) { if (sb.Length > 0) sb.Length--; continue; }
            if (!char.IsControl(k.KeyChar)) sb.Append(k.KeyChar);
        }
        Console.Out.WriteLine();
        return sb.ToString();
    }
}

/// <summary>Colora il testo con una sequenza ANSI, o lo lascia com'è quando i colori sono spenti.</summary>
public sealed class Pennello
{
    public Pennello(bool colori) => Colori = colori;

    public bool Colori { get; }

    public string Tinta(string ansi, string testo) => Colori ? ansi + testo + "\u001b[0m" : testo;

    public string Forte(string testo) => Colori ? "\u001b[1m" + testo + "\u001b[0m" : testo;
}

/// <summary>Il testo messo in forma per il terminale: a capo alla larghezza, troncato, JSON leggibile.</summary>
public static class Testo
{
    /// <summary>Il testo andato a capo per parole entro la larghezza; le righe vuote restano.</summary>
    public static IEnumerable<string> AMandare(string? testo, int larghezza)
    {
        larghezza = Math.Max(10, larghezza);
        foreach (var riga in (testo ?? "").ReplaceLineEndings("\n").Split('\n'))
        {
            if (riga.Length <= larghezza) { yield return riga; continue; }
            var corrente = new StringBuilder();
            foreach (var parola in riga.Split(' '))
            {
                var p = parola;
                while (p.Length > larghezza)
                {
                    if (corrente.Length > 0) { yield return corrente.ToString(); corrente.Clear(); }
                    yield return p[..larghezza];
                    p = p[larghezza..];
                }
                if (corrente.Length > 0 && corrente.Length + 1 + p.Length > larghezza)
                {
                    yield return corrente.ToString();
                    corrente.Clear();
                }
                if (corrente.Length > 0) corrente.Append(' ');
                corrente.Append(p);
            }
            yield return corrente.ToString();
        }
    }

    /// <summary>Il JSON indentato, riga per riga, ciascuna troncata alla larghezza; il testo non JSON va a capo.</summary>
    public static IEnumerable<string> JsonIndentato(string? json, int larghezza)
    {
        string testo;
        try
        {
            using var doc = JsonDocument.Parse(json ?? "");
            testo = JsonSerializer.Serialize(doc.RootElement, new JsonSerializerOptions
            {
                WriteIndented = true,
                Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            });
        }
        catch (JsonException) { return AMandare(json, larghezza); }
        return testo.ReplaceLineEndings("\n").Split('\n').Select(r => Tronca(r, larghezza));
    }

    /// <summary>Il JSON compatto su una riga, troncato alla larghezza.</summary>
    public static string JsonInRiga(string? json, int larghezza)
    {
        string testo;
        try
        {
            using var doc = JsonDocument.Parse(json ?? "");
            testo = JsonSerializer.Serialize(doc.RootElement, new JsonSerializerOptions
            {
                Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            });
        }
        catch (JsonException) { testo = (json ?? "").ReplaceLineEndings(" "); }
        return Tronca(testo, larghezza);
    }

    /// <summary>Sì o no alla domanda: «s», «si», «sì», «y», «yes», senza curarsi delle maiuscole.</summary>
    public static bool Affermativo(string? risposta) =>
        (risposta ?? "").Trim().ToLowerInvariant() is "s" or "si" or "sì" or "y" or "yes";

    /// <summary>Il testo entro n caratteri, con i puntini di sospensione quando è tagliato.</summary>
    public static string Tronca(string? testo, int n)
    {
        var t = testo ?? "";
        n = Math.Max(1, n);
        return t.Length <= n ? t : t[..(n - 1)] + "…";
    }
}
