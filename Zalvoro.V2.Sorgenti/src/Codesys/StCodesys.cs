using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Zalvoro.V2.Sorgenti.Codesys
{
    /// <summary>
    /// Una POU Structured Text di CODESYS divisa come la tiene l'IDE: la dichiarazione (intestazione e
    /// blocchi VAR) e l'implementazione (il corpo).
    /// </summary>
    public sealed class PouCodesys
    {
        public string Nome { get; set; } = "";
        /// <summary>"PROGRAM", "FUNCTION_BLOCK" o "FUNCTION" (maiuscolo), vuoto se manca l'intestazione.</summary>
        public string Tipo { get; set; } = "";
        /// <summary>Il tipo di ritorno di una FUNCTION, vuoto per le altre.</summary>
        public string TipoRitorno { get; set; } = "";
        public string Dichiarazione { get; set; } = "";
        public string Implementazione { get; set; } = "";
        /// <summary>La riga del file (da 1) da cui comincia il corpo; 0 se il corpo e' vuoto.</summary>
        public int RigaImplementazione { get; set; }
        /// <summary>Vero se non ci sono osservazioni: il sorgente puo' entrare nella copia.</summary>
        public bool Importabile => Osservazioni.Count == 0;
        public IReadOnlyList<string> Osservazioni { get; set; } = Array.Empty<string>();
    }

    /// <summary>
    /// Il taglio fra dichiarazione e implementazione di un file .st di CODESYS o Machine Expert: lo stesso
    /// per l'export (<see cref="Componi"/>) e per l'import (<see cref="Dividi"/>). Una POU per file:
    /// intestazione, blocchi VAR tutti in testa, corpo, e se c'e' la END_ della POU in fondo.
    /// </summary>
    public static class StCodesys
    {
        private static readonly Regex Intestazione = new Regex(
            @"^\s*(FUNCTION_BLOCK|FUNCTION|PROGRAM|INTERFACE|TYPE|METHOD|PROPERTY|ACTION)\b" +
            @"(?:\s+(?:PUBLIC|PRIVATE|PROTECTED|INTERNAL|FINAL|ABSTRACT)\b)*" +
            @"\s+(?<n>[A-Za-z_][A-Za-z0-9_]*)(?<resto>.*)$",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        private static readonly Regex Ritorno = new Regex(@"^\s*:\s*(?<t>[^;]+?)\s*;?\s*$", RegexOptions.Compiled);
        private static readonly Regex InizioVar = new Regex(@"^\s*VAR(_[A-Z_]+)?\b", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        private static readonly Regex FineVar = new Regex(@"\bEND_VAR\b", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        private static readonly Regex FinePou = new Regex(
            @"^\s*END_(?<t>FUNCTION_BLOCK|FUNCTION|PROGRAM|INTERFACE|TYPE|METHOD|PROPERTY|ACTION)\s*;?\s*$",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);
        private static readonly Regex Pragma = new Regex(@"\{[^}]*\}", RegexOptions.Compiled);
        private static readonly Regex Stringa = new Regex(@"'(?:[^'$]|\$.)*'|""(?:[^""$]|\$.)*""", RegexOptions.Compiled);

        /// <summary>Divide un file .st in dichiarazione e implementazione e dice che cosa non va.</summary>
        public static PouCodesys Dividi(string testo)
        {
            var righe = Lettura.Righe((testo ?? "").TrimStart('\uFEFF'));
            var oss = new List<string>();
            var pou = new PouCodesys();

            bool commento = false;
            int stato = 0;                 // 0 prima dell'intestazione, 1 dichiarazione, 2 dentro VAR, 3 corpo, 4 dopo la END_
            int fineDich = -1, inizioImpl = -1, fineImpl = -1, primoCommento = -1, inizioVar = 0;
            for (int i = 0; i < righe.Length; i++)
            {
                int n = i + 1;
                var pulita = Pragma.Replace(Stringa.Replace(Lettura.SenzaCommenti(righe[i], ref commento), "''"), " ").Trim();
                bool vuota = righe[i].Trim().Length == 0;
                switch (stato)
                {
                    case 0:
                        if (pulita.Length == 0) continue;
                        var m = Intestazione.Match(pulita);
                        if (!m.Success)
                        {
                            oss.Add($"riga {n}: prima dell'intestazione della POU c'e' «{pulita}»");
                            stato = 4;
                            continue;
                        }
                        pou.Tipo = m.Groups[1].Value.ToUpperInvariant();
                        pou.Nome = m.Groups["n"].Value;
                        if (pou.Tipo is "INTERFACE" or "TYPE")
                            oss.Add($"«{pou.Tipo}» non si importa da qui: si importano PROGRAM, FUNCTION_BLOCK e FUNCTION");
                        else if (pou.Tipo is "METHOD" or "PROPERTY" or "ACTION")
                            oss.Add($"«{pou.Tipo}» in CODESYS e' un oggetto figlio della POU, e questo ponte non lo crea");
                        else if (pou.Tipo == "FUNCTION")
                        {
                            var r = Ritorno.Match(m.Groups["resto"].Value);
                            if (r.Success) pou.TipoRitorno = r.Groups["t"].Value.Trim();
                            else oss.Add($"FUNCTION «{pou.Nome}» senza tipo di ritorno: si scrive FUNCTION {pou.Nome} : TIPO");
                        }
                        fineDich = i;
                        stato = 1;
                        break;

                    case 1:
                        if (pulita.Length == 0)
                        {
                            if (!vuota && primoCommento < 0) primoCommento = i;
                            continue;
                        }
                        if (FinePou.IsMatch(pulita)) { ChiudePou(pulita, pou, n, oss); fineImpl = i - 1; stato = 4; continue; }
                        if (InizioVar.IsMatch(pulita))
                        {
                            fineDich = i;
                            primoCommento = -1;
                            if (!FineVar.IsMatch(pulita)) { stato = 2; inizioVar = n; }
                            continue;
                        }
                        inizioImpl = primoCommento >= 0 ? primoCommento : i;
                        stato = 3;
                        Corpo(pulita, n, oss);
                        break;

                    case 2:
                        fineDich = i;
                        if (FineVar.IsMatch(pulita)) stato = 1;
                        break;

                    case 3:
                        if (FinePou.IsMatch(pulita)) { ChiudePou(pulita, pou, n, oss); fineImpl = i - 1; stato = 4; continue; }
                        if (InizioVar.IsMatch(pulita))
                            oss.Add($"riga {n}: blocco «{pulita.Split(' ')[0]}» dopo l'inizio del corpo: le dichiarazioni vanno tutte in testa");
                        Corpo(pulita, n, oss);
                        break;

                    case 4:
                        if (pulita.Length > 0 && pou.Tipo.Length > 0)
                        {
                            oss.Add($"riga {n}: dopo la fine della POU c'e' ancora «{pulita}»: una POU per file");
                            i = righe.Length;
                        }
                        break;
                }
            }

            if (pou.Tipo.Length == 0 && oss.Count == 0)
                oss.Add("nessuna intestazione PROGRAM, FUNCTION_BLOCK o FUNCTION trovata");
            if (stato == 2) oss.Add($"il blocco VAR aperto alla riga {inizioVar} non si chiude con END_VAR");
            if (commento) oss.Add("un commento (* ... *) resta aperto in fondo al file");

            if (fineDich >= 0)
                pou.Dichiarazione = string.Join("\n", righe.Take(fineDich + 1)).Trim('\n').TrimEnd();
            // Un corpo di soli commenti e' sempre un corpo.
            if (inizioImpl < 0 && primoCommento >= 0) inizioImpl = primoCommento;
            if (inizioImpl >= 0)
            {
                int fine = fineImpl >= 0 ? fineImpl : righe.Length - 1;
                pou.Implementazione = string.Join("\n", righe.Skip(inizioImpl).Take(Math.Max(0, fine - inizioImpl + 1))).TrimEnd();
                if (pou.Implementazione.Length > 0)
                {
                    pou.RigaImplementazione = inizioImpl + 1;
                    var dentro = false;
                    var pulite = Lettura.Righe(pou.Implementazione)
                        .Select(r => Lettura.SenzaCommenti(r, ref dentro)).ToList();
                    oss.AddRange(CostruttiSt.BilancioRighe(pulite));
                }
            }
            pou.Osservazioni = oss;
            return pou;
        }

        /// <summary>
        /// Il file .st di una POU dalle due parti che tiene l'IDE: la dichiarazione, il corpo e la END_ del
        /// suo tipo. <see cref="Dividi"/> lo riporta alle stesse due parti.
        /// </summary>
        public static string Componi(string dichiarazione, string implementazione, string tipo)
        {
            var dich = (dichiarazione ?? "").Replace("\r\n", "\n").Trim('\n').TrimEnd();
            var impl = (implementazione ?? "").Replace("\r\n", "\n").Trim('\n').TrimEnd();
            var parola = ParolaDelTipo(tipo);
            if (parola.Length == 0)
            {
                var commento = false;
                foreach (var r in Lettura.Righe(dich))
                {
                    var m = Intestazione.Match(Lettura.SenzaCommenti(r, ref commento));
                    if (m.Success) { parola = m.Groups[1].Value.ToUpperInvariant(); break; }
                }
            }
            var testo = dich + "\n";
            if (impl.Length > 0) testo += impl + "\n";
            if (parola.Length > 0) testo += "END_" + parola + "\n";
            return testo;
        }

        // Il tipo della POU come lo scrive l'IDE («FunctionBlock», «FB», «FUNCTION_BLOCK»...) nella parola ST.
        private static string ParolaDelTipo(string tipo)
        {
            var t = new string((tipo ?? "").Where(char.IsLetter).ToArray()).ToUpperInvariant();
            return t switch
            {
                "FUNCTIONBLOCK" or "FB" => "FUNCTION_BLOCK",
                "FUNCTION" or "FUN" or "FC" => "FUNCTION",
                "PROGRAM" or "PRG" => "PROGRAM",
                _ => "",
            };
        }

        private static void ChiudePou(string riga, PouCodesys pou, int n, List<string> oss)
        {
            var t = FinePou.Match(riga).Groups["t"].Value.ToUpperInvariant();
            if (pou.Tipo.Length > 0 && t != pou.Tipo)
                oss.Add($"riga {n}: «END_{t}» non chiude {pou.Tipo} {pou.Nome}");
        }

        // Quello che nel corpo di una POU non puo' stare: un'altra POU o un suo oggetto figlio.
        private static void Corpo(string pulita, int n, List<string> oss)
        {
            var m = Intestazione.Match(pulita);
            if (!m.Success) return;
            var t = m.Groups[1].Value.ToUpperInvariant();
            oss.Add(t is "METHOD" or "PROPERTY" or "ACTION"
                ? $"riga {n}: «{t} {m.Groups["n"].Value}» nello stesso file: in CODESYS e' un oggetto figlio della POU, e questo ponte non lo crea"
                : $"riga {n}: una seconda unita' «{t} {m.Groups["n"].Value}» nello stesso file: una POU per file");
        }
    }
}
