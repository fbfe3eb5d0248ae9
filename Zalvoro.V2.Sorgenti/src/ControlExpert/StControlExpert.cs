using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Zalvoro.V2.Sorgenti.ControlExpert;

/// <summary>
/// Il corpo ST di una sezione di Control Expert: come si legge da un .XST, come si scrive nello
/// STSource e che cosa non ci va (una sezione e' solo corpo).
/// </summary>
public static class StControlExpert
{
    // Le intestazioni e i blocchi di dichiarazione: in una sezione le variabili stanno nell'editor dei dati.
    private static readonly string[] Intestazioni = { "PROGRAM", "END_PROGRAM", "FUNCTION_BLOCK", "END_FUNCTION_BLOCK",
        "FUNCTION", "END_FUNCTION", "VAR", "VAR_INPUT", "VAR_OUTPUT", "VAR_IN_OUT", "VAR_TEMP", "VAR_GLOBAL", "END_VAR",
        "METHOD", "PROPERTY" };

    private static readonly Regex Parola = new(@"[A-Za-z_][A-Za-z0-9_]*", RegexOptions.CultureInvariant);
    private static readonly Regex Stringa = new(@"'(?:[^'$]|\$.)*'|""(?:[^""$]|\$.)*""", RegexOptions.CultureInvariant);

    /// <summary>Il testo ST di una sezione (l&apos;elemento program di un STExchangeFile), righe in «\n».</summary>
    public static string Testo(XElement sezione)
    {
        var sorgente = sezione.Elements().FirstOrDefault(e => e.Name.LocalName == "STSource");
        return sorgente == null ? "" : Normalizza(sorgente.Value);
    }

    /// <summary>
    /// Il corpo come va nello STSource: righe in «\n» senza spazi in coda, senza righe vuote in testa
    /// e in fondo, chiuso da un «\n».
    /// </summary>
    public static string Normalizza(string testo)
    {
        var righe = Lettura.Righe(testo.TrimStart('\uFEFF')).Select(r => r.TrimEnd()).ToList();
        while (righe.Count > 0 && righe[0].Length == 0) righe.RemoveAt(0);
        while (righe.Count > 0 && righe[righe.Count - 1].Length == 0) righe.RemoveAt(righe.Count - 1);
        return righe.Count == 0 ? "" : string.Join("\n", righe) + "\n";
    }

    /// <summary>Cio' che non va nel corpo di una sezione ST; nessun elemento se va bene.</summary>
    public static IReadOnlyList<string> Controlla(string testo)
    {
        var errori = new List<string>();
        var righe = Lettura.Righe(testo ?? "");
        if (righe.All(r => r.Trim().Length == 0)) { errori.Add("il corpo ST e' vuoto"); return errori; }

        bool dentro = false;
        int inizioCommento = 0;
        for (int i = 0; i < righe.Length; i++)
        {
            int n = i + 1;
            bool prima = dentro;
            var nuda = Stringa.Replace(Lettura.SenzaCommenti(righe[i], ref dentro), "''");
            if (dentro && !prima) inizioCommento = n;
            foreach (Match p in Parola.Matches(nuda))
            {
                if (Intestazioni.Contains(p.Value.ToUpperInvariant()))
                    errori.Add($"riga {n}: «{p.Value}» non va in una sezione di Control Expert: la sezione e' solo corpo, le variabili stanno nell'editor dei dati (file .XSY)");
            }
        }
        if (dentro) errori.Add($"un commento aperto alla riga {inizioCommento} non si chiude");
        errori.AddRange(CostruttiSt.Bilancio(testo ?? ""));
        return errori;
    }
}
