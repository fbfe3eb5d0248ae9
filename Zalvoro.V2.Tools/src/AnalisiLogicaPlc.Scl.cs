/*
 * Parses structured text into the same node trees the graphical reader builds, evaluates those
 * trees against live controller samples, and extracts lines from statement-list sources.
 * TokenizzaEspressioniScl splits text into ID, NUM, OP and PUNT tokens with line numbers.
 * AnalizzaCorpoScl scans them for IF/ELSIF/ELSE conditions, kept on a stack, and for assignments,
 * and ParseaEspressioneScl turns each expression into AND/OR/NOT/comparison nodes while recording
 * contacts. ValutaAlbero then resolves symbols through the tag map, attaches samples and computes
 * states bottom-up. RaccogliFoglieCritiche and RaccogliOperandi walk the result for causes and for
 * addresses to read.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Zalvoro.V2.Core;
using Zalvoro.V2.Drivers;

namespace Zalvoro.V2.Tools;

public static partial class AnalisiLogicaPlc
{
    /// <summary>
    /// A token with its text, the line counter at the moment it was emitted, and its kind. ID
    /// covers names, keywords, %-addresses and typed constants; NUM covers numbers and quoted
    /// strings; OP covers operators; PUNT covers any other single character.
    /// </summary>
    private sealed record TokScl(string Testo, int Riga, string Genere);

    // -------------------------------------------------------------------
    // StructuredText SimaticML -> testo SCL
    // -------------------------------------------------------------------

    private static string RicostruisciTestoStructuredText(XElement structuredText)
    {
        // Rebuilds SCL text from the XML token elements in document order. NewLine and Blank
        // expand to their Num count (at least one); Token contributes its Text, Access the same
        // text the graphical reader shows, and Text its value. Comments contribute nothing, and
        // any other element is descended into. For example, Access to local Avvio, Blank, Token
        // :=, Blank, Token TRUE gives "#Avvio := TRUE".
        var sb = new StringBuilder();

        void Visita(XElement el)
        {
            switch (el.Name.LocalName)
            {
                case "NewLine":
                    sb.Append('\n', int.TryParse((string?)el.Attribute("Num"), out var righe) ? Math.Max(1, righe) : 1);
                    return;
                case "Blank":
                    sb.Append(' ', int.TryParse((string?)el.Attribute("Num"), out var spazi) ? Math.Max(1, spazi) : 1);
                    return;
                case "Token":
                    sb.Append((string?)el.Attribute("Text") ?? "");
                    return;
                case "Access":
                    sb.Append(LeggiAccessoFlg(el).Testo);
                    return;
                case "Text":
                    sb.Append(el.Value);
                    return;
                case "LineComment" or "Comment":
                    return;
                default:
                    foreach (var figlio in el.Elements()) Visita(figlio);
                    return;
            }
        }

        foreach (var elemento in structuredText.Elements()) Visita(elemento);
        return sb.ToString();
    }

    // -------------------------------------------------------------------
    // Testo grezzo SCL: una sola rete con assegnazioni e motore espressioni.
    // -------------------------------------------------------------------

    public static BloccoAnalizzatoPlc AnalizzaTestoScl(string nomeFallback, string sorgente, CancellationToken ct)
    {
        // Line endings are unified first, so the declaration scan and the tokenizer count lines
        // the same way. The first declaration from SorgenteScl.Dichiarazioni supplies the block
        // name and type, falling back to the file name and FUNCTION_BLOCK.
        var testo = sorgente.Replace("\r\n", "\n").Replace('\r', '\n');
        var righe = testo.Split('\n');
        var dichiarazioni = SorgenteScl.Dichiarazioni(righe);
        var nome = dichiarazioni.Count > 0 ? dichiarazioni[0].Nome : nomeFallback;
        var tipoDichiarato = dichiarazioni.Count > 0 ? dichiarazioni[0].Tipo : "FUNCTION_BLOCK";
        // Declarations map to the block kinds OB, FC and GlobalDB; anything else, including
        // FUNCTION_BLOCK, is FB. The whole text forms one network numbered 1, and the block number
        // passed on is 1.
        var tipoBlocco = tipoDichiarato switch
        {
            "ORGANIZATION_BLOCK" => "OB",
            "FUNCTION" => "FC",
            "DATA_BLOCK" => "GlobalDB",
            _ => "FB"
        };
        var interfaccia = EstraiInterfacciaScl(righe);
        var (catene, contatti) = AnalizzaCorpoScl(nome, "SCL", 1, "Corpo SCL", testo, 1, ct);
        // The kept source lines are trimmed, and blank lines and whole-line // comments are
        // dropped.
        var righeSorgente = righe
            .Select(r => r.Trim())
            .Where(r => r.Length > 0 && !r.StartsWith("//", StringComparison.Ordinal))
            .ToArray();
        var rete = new ReteBloccoEstratta(1, "Corpo SCL", "", "SCL", catene, contatti, Array.Empty<ChiamataReteEstratta>(), righeSorgente);
        // Declared variables go to the statics list for data blocks and to the interface list for
        // every other kind, as in the XML reader.
        return new BloccoAnalizzatoPlc(nome, tipoBlocco, "SCL", 1, new[] { rete },
            tipoBlocco == "GlobalDB" ? interfaccia : new List<MembroDbEstratto>(),
            tipoBlocco == "GlobalDB" ? new List<MembroDbEstratto>() : interfaccia);
    }

    private static List<MembroDbEstratto> EstraiInterfacciaScl(string[] righe)
    {
        // Reads declarations up to the first BEGIN line. A VAR, VAR_... or STRUCT header sets the
        // prefix to its first word in upper case, END_VAR clears it, and lines outside a section
        // are ignored. For example, "Velocita : Real := 1.5; // giri" inside VAR_INPUT yields
        // VAR_INPUT/Velocita, type Real, start value 1.5 and comment giri. Quoted names lose their
        // quotes, and lines without a closing semicolon are skipped.
        var risultato = new List<MembroDbEstratto>();
        // SCL: nome : tipo := valore ; // commento
        string? prefisso = null;
        var regex = new Regex(@"^\s*(?<nome>""[^""]+""|[A-Za-z_][A-Za-z0-9_]*)\s*:\s*(?<tipo>[^;:=]+?)(?:\s*:=\s*(?<val>[^;]+))?\s*;(?:\s*//\s*(?<comm>.*))?$", RegexOptions.Compiled);
        foreach (var riga in righe)
        {
            var trim = riga.Trim();
            if (trim.Equals("BEGIN", StringComparison.OrdinalIgnoreCase)) break;
            if (trim.StartsWith("VAR_", StringComparison.OrdinalIgnoreCase) || trim.Equals("VAR", StringComparison.OrdinalIgnoreCase) || trim.StartsWith("STRUCT", StringComparison.OrdinalIgnoreCase))
            {
                prefisso = trim.Split(' ', StringSplitOptions.RemoveEmptyEntries)[0].ToUpperInvariant();
                continue;
            }
            if (trim.Equals("END_VAR", StringComparison.OrdinalIgnoreCase))
            {
                prefisso = null;
                continue;
            }
            if (prefisso is null) continue;
            var m = regex.Match(riga);
            if (!m.Success) continue;
            var nome = m.Groups["nome"].Value.Trim('"');
            var tipo = m.Groups["tipo"].Value.Trim();
            var val = m.Groups["val"].Success ? m.Groups["val"].Value.Trim() : null;
            var comm = m.Groups["comm"].Success ? m.Groups["comm"].Value.Trim() : null;
            risultato.Add(new MembroDbEstratto(prefisso + "/" + nome, tipo, val, null, comm));
        }
        return risultato;
    }

    private static (IReadOnlyList<CatenaLogicaEstratta> Catene, IReadOnlyList<ContattoUsatoPlc> Contatti) AnalizzaCorpoScl(string nomeBlocco, string linguaggio, int numeroRete, string titoloRete, string testo, int rigaBase, CancellationToken ct)
    {
        // Node ids are "scl" plus the network number and a counter local to this call, so they are
        // unique per network.
        int idProg = 0;
        string ProssimoId() => $"scl{numeroRete}_{++idProg}";
        var tokens = TokenizzaEspressioniScl(testo, rigaBase, ct);

        // Salta fino a BEGIN esplicito, altrimenti parte dall'inizio.
        var idxBegin = Array.FindIndex(tokens, t => t.Genere == "ID" && t.Testo.Equals("BEGIN", StringComparison.OrdinalIgnoreCase));
        // Without a BEGIN keyword, the scan starts at the first token, so a bare statement list
        // without a header is accepted. Declarations before BEGIN are never read as assignments.
        var inizio = idxBegin >= 0 ? idxBegin + 1 : 0;

        var catene = new List<CatenaLogicaEstratta>();
        var contatti = new List<ContattoUsatoPlc>();
        // pilaIf holds one condition per open IF: ELSIF replaces the top, ELSE replaces it with
        // its negation, and END_IF pops it. An assignment therefore sees the AND of every
        // enclosing condition.
        var pilaIf = new List<NodoLogicoPlc>();

        for (var i = inizio; i < tokens.Length; i++)
        {
            ct.ThrowIfCancellationRequested();
            var t = tokens[i];

            // Other END_ keywords, such as END_FOR or END_CASE, are skipped without effect.
            // END_FUNCTION, END_FUNCTION_BLOCK and END_ORGANIZATION_BLOCK stop the scan.
            if (t.Genere == "ID" && t.Testo.StartsWith("END_", StringComparison.OrdinalIgnoreCase))
            {
                if (t.Testo.Equals("END_IF", StringComparison.OrdinalIgnoreCase) && pilaIf.Count > 0) { pilaIf.RemoveAt(pilaIf.Count - 1); continue; }
                if (t.Testo.StartsWith("END_FUNCTION", StringComparison.OrdinalIgnoreCase)) break;
                if (t.Testo.Equals("END_ORGANIZATION_BLOCK", StringComparison.OrdinalIgnoreCase)) break;
                continue;
            }

            // A FOR header runs up to DO; its counter initialisation is not a body assignment.
            if (t.Genere == "ID" && t.Testo.Equals("FOR", StringComparison.OrdinalIgnoreCase))
            {
                var idxDo = TrovaToken(tokens, i + 1, "ID", "DO");
                if (idxDo > i) { i = idxDo; continue; }
            }

            if (t.Genere == "ID" && (t.Testo.Equals("IF", StringComparison.OrdinalIgnoreCase) || t.Testo.Equals("ELSIF", StringComparison.OrdinalIgnoreCase)))
            {
                // The condition runs from after IF or ELSIF to the THEN found at parenthesis depth
                // zero. When THEN is missing or the condition is empty, the keyword is passed over
                // and scanning goes on. Otherwise the index jumps to THEN, so the condition tokens
                // are not scanned again as statements.
                var idxThen = TrovaToken(tokens, i + 1, "ID", "THEN");
                if (idxThen > i + 1)
                {
                    var albero = ParseaEspressioneScl(tokens[(i + 1)..idxThen], ProssimoId, nomeBlocco, linguaggio, numeroRete, "IF", contatti);
                    if (t.Testo.Equals("ELSIF", StringComparison.OrdinalIgnoreCase) && pilaIf.Count > 0) pilaIf[^1] = albero;
                    else pilaIf.Add(albero);
                    i = idxThen; continue;
                }
            }

            // ELSE negates only the condition currently on top of the stack; with an empty stack
            // the keyword is ignored.
            if (t.Genere == "ID" && t.Testo.Equals("ELSE", StringComparison.OrdinalIgnoreCase) && pilaIf.Count > 0)
            {
                var attuale = pilaIf[^1];
                pilaIf[^1] = new NodoLogicoPlc(ProssimoId(), "NOT", $"NOT ({attuale.Etichetta})", null, null, "Bool", true, "NOT", null, new[] { attuale }, null, null, null, "non_valutato", null, null);
            }
            // Assegnamento: destinazione (ID, '.', '#', indici) ':=' ... fino a ';' a parentesi zero
            else if (t.Genere == "OP" && t.Testo == ":=" && i > inizio)
            {
                // An assignment needs a ';' at depth zero after :=, and the right-hand side is the
                // tokens in between. A := followed directly by the semicolon is ignored.
                var idxPuntoVirgola = TrovaToken(tokens, i + 1, "PUNT", ";");
                if (idxPuntoVirgola > i + 1)
                {
                    // The destination is found by walking back from the token before := across
                    // '.', '#' and bracketed indexes, counting bracket depth. For
                    // "#Motori[#i].Avvio := x", the walk passes the '.', skips "[#i]" as a unit
                    // and then the leading '#', rebuilding "#Motori[#i].Avvio". The walk never
                    // goes before the scan start.
                    var inizioDest = i - 1;
                    while (inizioDest > inizio && tokens[inizioDest - 1].Testo is "." or "#" or "]" or "[")
                    {
                        if (tokens[inizioDest - 1].Testo == "]")
                        {
                            var profondita = 1;
                            inizioDest -= 2;
                            for (; inizioDest > inizio && profondita > 0; inizioDest--)
                            {
                                if (tokens[inizioDest].Testo == "]") profondita++;
                                else if (tokens[inizioDest].Testo == "[") profondita--;
                            }
                        }
                        else
                        {
                            inizioDest--;
                            if (tokens[inizioDest].Testo == "." && inizioDest > inizio && tokens[inizioDest - 1].Genere == "ID") inizioDest--;
                        }
                    }
                    // Parametro nominato di una chiamata (dopo '(' o ','): non e' un'assegnazione.
                    if (inizioDest > inizio && tokens[inizioDest - 1].Testo is "(" or ",") continue;
                    var destinazione = RicostruisciOperando(tokens[inizioDest..i]);
                    if (string.IsNullOrWhiteSpace(destinazione)) continue;

                    // The right-hand side is parsed with the destination as context, so the
                    // contacts it records are labelled with the variable they drive.
                    var alberoRigaLocale = ParseaEspressioneScl(tokens[(i + 1)..idxPuntoVirgola], ProssimoId, nomeBlocco, linguaggio, numeroRete, destinazione, contatti);
                    var albero = alberoRigaLocale;
                    // Inside IF blocks the chain becomes AND(conditions, right-hand side). For "IF
                    // #A THEN #Q := #B;" the root "#Q := ..." sits over AND(#A, #B), whose
                    // evaluated state is vero only when both hold.
                    if (pilaIf.Count > 0)
                    {
                        var condizioneStack = pilaIf.Count == 1 ? pilaIf[0] : new NodoLogicoPlc(ProssimoId(), "AND", "Condizioni IF annidate", null, null, "Bool", false, "AND", null, pilaIf.ToArray(), null, null, null, "non_valutato", null, null);
                        albero = new NodoLogicoPlc(ProssimoId(), "AND", $"IF ({condizioneStack.Etichetta}) -> {alberoRigaLocale.Etichetta}", null, null, "Bool", false, "AND", null, new[] { condizioneStack, alberoRigaLocale }, null, null, null, "non_valutato", null, null);
                    }
                    // An absolute destination such as %Q0.1 gets its normalized address and type.
                    // Any other destination keeps a null address and the Bool default written by
                    // EIndirizzoS7Assoluto.
                    EIndirizzoS7Assoluto(destinazione, out var indirizzo, out var tipoDiretto);
                    var etichettaRadice = new NodoLogicoPlc(ProssimoId(), "USCITA", $"{destinazione} := ...", destinazione, indirizzo.Length > 0 ? indirizzo : null, tipoDiretto, false, ":=", null, new[] { albero }, null, null, null, "non_valutato", null, null);
                    // The chain line is the line of the := token. The scan resumes after the
                    // semicolon, so the right-hand side is not scanned again.
                    catene.Add(new CatenaLogicaEstratta(nomeBlocco, linguaggio, numeroRete, titoloRete, destinazione, "ASSEGNAZIONE_SCL", t.Riga, etichettaRadice));

                    i = idxPuntoVirgola;
                }
            }
        }
        return (catene, contatti);
    }

    /// <summary>
    /// Returns the index of the first token of the given kind and text (case-insensitive) at
    /// parenthesis depth zero from position da, or -1. A ';' at depth zero ends the search unless
    /// ';' itself is sought, so a missing THEN yields -1 instead of matching one in a later
    /// statement.
    /// </summary>
    private static int TrovaToken(TokScl[] tokens, int da, string genere, string testo)
    {
        var profondita = 0;
        for (var k = da; k < tokens.Length; k++)
        {
            if (tokens[k].Testo == "(") profondita++;
            else if (tokens[k].Testo == ")" && profondita > 0) profondita--;
            else if (profondita == 0 && tokens[k].Genere == genere && tokens[k].Testo.Equals(testo, StringComparison.OrdinalIgnoreCase)) return k;
            else if (profondita == 0 && testo != ";" && tokens[k].Testo == ";") return -1;
        }
        return -1;
    }

    /// <summary>
    /// Token texts are joined without separators, so "DB12", ".", "DBX0" gives back DB12.DBX0.
    /// </summary>
    private static string RicostruisciOperando(TokScl[] fetta)
    {
        var sb = new StringBuilder();
        foreach (var t in fetta) sb.Append(t.Testo);
        return sb.ToString().Trim();
    }

    /// <summary>
    /// Recursive descent over one token slice. Precedence, from lowest: OR/XOR, then AND or &amp;,
    /// then NOT, then a single comparison, then terms. pos is shared by reference so each level
    /// resumes where the inner one stopped, and tokens left after the top level are ignored. For
    /// example, "#A AND NOT #B OR #C" gives OR(AND(#A, NC #B), #C).
    /// </summary>
    private static NodoLogicoPlc ParseaEspressioneScl(TokScl[] fetta, Func<string> nuovoId, string nomeBlocco, string linguaggio, int numeroRete, string contesto, List<ContattoUsatoPlc> contatti)
    {
        var pos = 0;
        return OrScl(ref pos);

        NodoLogicoPlc OrScl(ref int p)
        {
            var sinistra = AndScl(ref p);
            var figli = new List<NodoLogicoPlc> { sinistra };
            // OR operands gather into one n-ary OR node, while an XOR folds the current left
            // operand and the next AND term into a binary XOR node.
            while (p < fetta.Length && fetta[p].Genere == "ID" && (fetta[p].Testo.Equals("OR", StringComparison.OrdinalIgnoreCase) || fetta[p].Testo.Equals("XOR", StringComparison.OrdinalIgnoreCase)))
            {
                var op = fetta[p++].Testo.ToUpperInvariant();
                var destra = AndScl(ref p);
                if (op == "XOR")
                {
                    sinistra = new NodoLogicoPlc(nuovoId(), "XOR", sinistra.Etichetta + " XOR " + destra.Etichetta, null, null, "Bool", false, "XOR", null, new[] { sinistra, destra }, null, null, null, "non_valutato", null, null);
                    figli = new List<NodoLogicoPlc> { sinistra };
                }
                else figli.Add(destra);
            }
            return figli.Count == 1 ? figli[0] : new NodoLogicoPlc(nuovoId(), "OR", " Disgiunzione (OR)", null, null, "Bool", false, "OR", null, figli, null, null, null, "non_valutato", null, null);
        }
        NodoLogicoPlc AndScl(ref int p)
        {
            var figli = new List<NodoLogicoPlc> { NotScl(ref p) };
            while (p < fetta.Length && ((fetta[p].Genere == "ID" && fetta[p].Testo.Equals("AND", StringComparison.OrdinalIgnoreCase)) || (fetta[p].Genere == "OP" && fetta[p].Testo == "&")))
            {
                p++;
                figli.Add(NotScl(ref p));
            }
            return figli.Count == 1 ? figli[0] : new NodoLogicoPlc(nuovoId(), "AND", "Congiunzione (AND)", null, null, "Bool", false, "AND", null, figli, null, null, null, "non_valutato", null, null);
        }
        NodoLogicoPlc NotScl(ref int p)
        {
            if (p < fetta.Length && fetta[p].Genere == "ID" && fetta[p].Testo.Equals("NOT", StringComparison.OrdinalIgnoreCase))
            {
                var rigaNot = fetta[p].Riga;
                p++;
                var operando = NotScl(ref p);
                // Only NOT over a single named operand or NO contact is folded into an NC contact,
                // which reuses the operand's id. NOT over anything else, e.g. "NOT (#A OR #B)",
                // stays a NOT node over the subtree.
                if (operando.TipoNodo is "CONTATTO_NO" or "OPERANDO" && operando.Simbolo is { Length: > 0 })
                {
                    // Deduplica per NOT (...): un contatto appena contato non negato che compare
                    // dentro un NOT passa a contarsi negato invece di raddoppiare.
                    if (contatti.Count > 0 && contatti[^1].Simbolo == operando.Simbolo && !contatti[^1].Negato)
                    {
                        contatti[^1] = contatti[^1] with { Negato = true };
                    }
                    else
                    {
                        contatti.Add(new ContattoUsatoPlc(nomeBlocco, linguaggio, numeroRete, rigaNot, operando.Simbolo, true, contesto));
                    }
                    return operando with { TipoNodo = "CONTATTO_NC", Etichetta = "NOT " + operando.Simbolo, Negato = true };
                }
                return new NodoLogicoPlc(nuovoId(), "NOT", $"NOT ({operando.Etichetta})", null, null, "Bool", true, "NOT", null, new[] { operando }, null, null, null, "non_valutato", null, null);
            }
            return ConfrontoScl(ref p);
        }
        NodoLogicoPlc ConfrontoScl(ref int p)
        {
            // The left term is parsed without recording a contact; it becomes a contact only if no
            // comparison operator follows. Operands inside comparisons therefore never appear in
            // the contact list.
            var sinistra = TermineScl(registraComeContatto: false, out var rigaAtomo, ref p);
            if (p < fetta.Length && fetta[p].Genere == "OP" && fetta[p].Testo is "=" or "<>" or "<" or "<=" or ">" or ">=")
            {
                // "=" is normalized to "==" to match the graphical operator names. The constant,
                // if any, is taken from the right side first, so "#T > 80" and "80 < #T" both keep
                // 80.
                var opConfronto = fetta[p++].Testo;
                if (opConfronto == "=") opConfronto = "==";
                var destra = TermineScl(registraComeContatto: false, out _, ref p);
                string? costanteTipizzata = destra.TipoNodo == "COSTANTE" ? destra.CostanteConfronto : (sinistra.TipoNodo == "COSTANTE" ? sinistra.CostanteConfronto : null);

                // Non-constant sides become OPERANDO_MISURA, with a type guessed from the
                // constant. With one measured side, the comparison copies that side's symbol,
                // address and type; otherwise it has no address and type Real, as in the graphical
                // reader.
                var figliQualificati = new List<NodoLogicoPlc>();
                if (sinistra.TipoNodo != "COSTANTE")
                {
                    figliQualificati.Add(sinistra with { TipoNodo = "OPERANDO_MISURA", TipoDato = IndovinaTipoConfronto(sinistra.TipoDato, sinistra.IndirizzoRisolto, costanteTipizzata) });
                }
                if (destra.TipoNodo != "COSTANTE")
                {
                    figliQualificati.Add(destra with { TipoNodo = "OPERANDO_MISURA", TipoDato = IndovinaTipoConfronto(destra.TipoDato, destra.IndirizzoRisolto, costanteTipizzata) });
                }

                return new NodoLogicoPlc(
                    nuovoId(),
                    "CONFRONTO",
                    $"{sinistra.Etichetta} {opConfronto} {destra.Etichetta}",
                    figliQualificati.Count == 1 ? figliQualificati[0].Simbolo : null,
                    figliQualificati.Count == 1 ? figliQualificati[0].IndirizzoRisolto : null,
                    figliQualificati.Count == 1 ? figliQualificati[0].TipoDato : "Real",
                    false,
                    opConfronto,
                    costanteTipizzata,
                    figliQualificati,
                    null, null, null, "non_valutato", null, null);
            }
            if (sinistra.TipoNodo == "OPERANDO" && sinistra.Simbolo is { Length: > 0 })
            {
                contatti.Add(new ContattoUsatoPlc(nomeBlocco, linguaggio, numeroRete, rigaAtomo, sinistra.Simbolo, false, contesto));
                return sinistra with { TipoNodo = "CONTATTO_NO", Etichetta = sinistra.Simbolo };
            }
            return sinistra;
        }
        NodoLogicoPlc TermineScl(bool registraComeContatto, out int rigaAtomo, ref int p)
        {
            // Running past the end of the slice yields an SCONOSCIUTO "?" node without advancing,
            // e.g. for a trailing AND.
            rigaAtomo = p < fetta.Length ? fetta[p].Riga : 1;
            if (p >= fetta.Length) return new NodoLogicoPlc(nuovoId(), "SCONOSCIUTO", "?", null, null, null, false, null, null, Array.Empty<NodoLogicoPlc>(), null, null, null, "non_valutato", null, null);
            // A parenthesis restarts parsing at the OR level; a missing closing parenthesis is
            // tolerated.
            if (fetta[p].Testo == "(")
            {
                p++;
                var interno = OrScl(ref p);
                if (p < fetta.Length && fetta[p].Testo == ")") p++;
                return interno;
            }
            // Numbers, quoted strings (tokenized as NUM), TRUE, FALSE and names containing '#'
            // such as T#5s are constants. TRUE and FALSE carry a fixed vero or falso state and
            // type Bool; every other constant is typed Real and left unvalued.
            if (fetta[p].Genere is "NUM" || (fetta[p].Genere == "ID" && (fetta[p].Testo.Equals("TRUE", StringComparison.OrdinalIgnoreCase) || fetta[p].Testo.Equals("FALSE", StringComparison.OrdinalIgnoreCase) || fetta[p].Testo.Contains('#'))))
            {
                var tok = fetta[p++];
                var testo = tok.Testo;
                var valore = testo.Equals("TRUE", StringComparison.OrdinalIgnoreCase) ? "vero" : testo.Equals("FALSE", StringComparison.OrdinalIgnoreCase) ? "falso" : "non_valutato";
                return new NodoLogicoPlc(nuovoId(), "COSTANTE", testo, null, null, valore != "non_valutato" ? "Bool" : "Real", false, null, testo, Array.Empty<NodoLogicoPlc>(), testo, "Good", null, valore, null, null);
            }
            // PAROLA / xxx.yyy / %I0.0 / DB12.DBX0.3
            var sb = new StringBuilder();
            // Operands are rebuilt from ID tokens joined by '.', '#' or '%', plus numbers that
            // follow a dot, so "DB12", ".", "DBX0", ".", "3" gives DB12.DBX0.3. A second name
            // directly after a name ends the operand, which stops it at keywords such as AND or
            // THEN.
            while (p < fetta.Length)
            {
                var t = fetta[p];
                // A '(' after a name copies the whole balanced call text into an ISTRUZIONE node
                // with no children, e.g. "TON(IN:=#A,PT:=T#5s)" without spaces. Its arguments are
                // not parsed.
                var parolaContinua = t.Testo == "(" && sb.Length > 0; // es. TON(IN := ...)
                if (parolaContinua)
                {
                    var profondita = 1;
                    sb.Append('(');
                    p++;
                    while (p < fetta.Length && profondita > 0)
                    {
                        if (fetta[p].Testo == "(") profondita++;
                        else if (fetta[p].Testo == ")") profondita--;
                        sb.Append(fetta[p].Testo);
                        p++;
                    }
                    var intera = sb.ToString();
                    return new NodoLogicoPlc(nuovoId(), "ISTRUZIONE", intera, null, null, null, false, null, null, Array.Empty<NodoLogicoPlc>(), null, null, null, "non_valutato", null, null);
                }
                if (t.Testo == "[" && sb.Length > 0)
                {
                    // Indice d'array (anche dinamico): copiato per intero nel testo
                    // dell'operando, cosi' le variabili che lo pilotano restano visibili.
                    var profondita = 1;
                    sb.Append('[');
                    p++;
                    while (p < fetta.Length && profondita > 0)
                    {
                        if (fetta[p].Testo == "[") profondita++;
                        else if (fetta[p].Testo == "]") profondita--;
                        sb.Append(fetta[p].Testo);
                        p++;
                    }
                    continue;
                }
                if (t.Genere == "ID" || t.Testo == "." || t.Testo == "#" || t.Testo == "%")
                {
                    if (sb.Length > 0 && sb[^1] != '.' && sb[^1] != '#' && sb[^1] != '%' && t.Genere == "ID") break;
                    sb.Append(t.Testo);
                    p++;
                    continue;
                }
                if (t.Genere == "NUM" && sb.Length > 0 && sb[^1] == '.')
                {
                    sb.Append(t.Testo);
                    p++;
                    continue;
                }
                break;
            }
            // When the first token fits none of the forms, e.g. a stray operator, it is consumed
            // as an unvalued constant, so parsing always advances.
            if (sb.Length == 0)
            {
                var tok = fetta[p++];
                return new NodoLogicoPlc(nuovoId(), "COSTANTE", tok.Testo, null, null, null, false, null, tok.Testo, Array.Empty<NodoLogicoPlc>(), null, null, null, "non_valutato", null, null);
            }
            var testoOperando = sb.ToString();
            // Absolute operands get a normalized address and a width-based type. Other names keep
            // a null address and the Bool type left by EIndirizzoS7Assoluto, to be resolved later
            // through the tag map.
            EIndirizzoS7Assoluto(testoOperando, out var normalizzato, out var tipo);
            if (registraComeContatto)
            {
                contatti.Add(new ContattoUsatoPlc(nomeBlocco, linguaggio, numeroRete, rigaAtomo, testoOperando, false, contesto));
            }
            return new NodoLogicoPlc(nuovoId(), "OPERANDO", testoOperando, testoOperando, normalizzato.Length > 0 ? normalizzato : null, tipo, false, null, null, Array.Empty<NodoLogicoPlc>(), null, null, null, "non_valutato", null, null);
        }
    }

    private static TokScl[] TokenizzaEspressioniScl(string testo, int rigaBase, CancellationToken ct)
    {
        var tokens = new List<TokScl>();
        var riga = rigaBase;
        var i = 0;
        while (i < testo.Length)
        {
            if (i % 4096 == 0) ct.ThrowIfCancellationRequested();
            var c = testo[i];
            if (c == '\n')
            {
                riga++;
                i++;
            }
            else if (char.IsWhiteSpace(c))
            {
                i++;
            }
            else if (c == '/' && i + 1 < testo.Length && testo[i + 1] == '/')
            {
                // Commento di riga
                while (i < testo.Length && testo[i] != '\n') i++;
            }
            else if (c == '(' && i + 1 < testo.Length && testo[i + 1] == '*')
            {
                // Commento di blocco (* ... *), anche annidato
                i += 2;
                // The nesting level makes "(* a (* b *) c *)" one comment; an unclosed comment
                // runs to the end of the text.
                var livello = 1;
                while (i < testo.Length && livello > 0)
                {
                    if (testo[i] == '\n') riga++;
                    if (i + 1 < testo.Length && testo[i] == '(' && testo[i + 1] == '*') { livello++; i += 2; }
                    else if (i + 1 < testo.Length && testo[i] == '*' && testo[i + 1] == ')') { livello--; i += 2; }
                    else i++;
                }
            }
            else if (c is '\'' or '{')
            {
                // Stringa tra apici (diventa un valore) oppure pragma tra graffe (scartato)
                var chiusura = c == '{' ? '}' : '\'';
                var inizio = i++;
                while (i < testo.Length)
                {
                    if (testo[i] == '\n') riga++;
                    if (c == '\'' && testo[i] == '$' && i + 1 < testo.Length)
                    {
                        i += 2;
                    }
                    else if (testo[i++] == chiusura)
                    {
                        if (c != '\'' || i >= testo.Length || testo[i] != '\'') break;
                        i++;
                    }
                }
                if (c == '\'') tokens.Add(new TokScl(testo[inizio..i], riga, "NUM"));
            }
            else if (c == '"')
            {
                // Identificatore tra virgolette ("" = virgoletta letterale)
                i++;
                // The quotes are dropped, so "Nastro 1" becomes the ID Nastro 1 with its inner
                // space kept.
                var sb = new StringBuilder();
                while (i < testo.Length)
                {
                    if (testo[i] == '\n') riga++;
                    if (testo[i] == '"')
                    {
                        i++;
                        if (i >= testo.Length || testo[i] != '"') break;
                        sb.Append('"');
                        i++;
                    }
                    else
                    {
                        sb.Append(testo[i++]);
                    }
                }
                tokens.Add(new TokScl(sb.ToString(), riga, "ID"));
            }
            else if (c == '%' && i + 1 < testo.Length && char.IsLetter(testo[i + 1]))
            {
                // Indirizzo assoluto %I0.0 / %MW20
                var inizio = i++;
                while (i < testo.Length && (char.IsLetterOrDigit(testo[i]) || testo[i] == '.')) i++;
                // A %-address runs over letters, digits and dots, so %I0.0 and %MW20 are single ID
                // tokens.
                tokens.Add(new TokScl(testo[inizio..i], riga, "ID"));
            }
            else if (char.IsDigit(c) || (c == '-' && i + 1 < testo.Length && char.IsDigit(testo[i + 1]) && (tokens.Count == 0 || tokens[^1].Genere == "OP" || tokens[^1].Testo == "(")))
            {
                // A '-' starts a number only at the start of the text or after an operator or '(',
                // so "x := -5" gives the NUM -5 while "a-5" gives '-' as an operator. A dot joins
                // a number only when a digit follows, so 1.5 is one token.
                var inizio = i++;
                while (i < testo.Length && (char.IsDigit(testo[i]) || (testo[i] == '.' && i + 1 < testo.Length && char.IsDigit(testo[i + 1])))) i++;
                if (i < testo.Length && testo[i] == '#')
                {
                    i++;
                    while (i < testo.Length && (char.IsLetterOrDigit(testo[i]) || testo[i] == '_')) i++;
                }
                else if (i + 1 < testo.Length && (testo[i] is 'e' or 'E') && (char.IsDigit(testo[i + 1]) || ((testo[i + 1] is '+' or '-') && i + 2 < testo.Length && char.IsDigit(testo[i + 2]))))
                {
                    i += 2;
                    while (i < testo.Length && char.IsDigit(testo[i])) i++;
                }
                tokens.Add(new TokScl(testo[inizio..i], riga, "NUM"));
            }
            else if (char.IsLetter(c) || c == '_')
            {
                // Identificatore; dopo '#' prosegue come costante tipizzata (T#1s, REAL#1.5, 16#FF)
                var inizio = i++;
                // After a '#', the name continues over letters, digits, +, -, . and _, so T#1s,
                // REAL#-1.5 and DINT#10 are single ID tokens. A '#' at the start of a name is a
                // separate PUNT token, which is how #Avvio splits into '#' and Avvio.
                while (i < testo.Length && (char.IsLetterOrDigit(testo[i]) || testo[i] is '#' or '_'))
                {
                    if (testo[i] == '#')
                    {
                        i++;
                        while (i < testo.Length && (char.IsLetterOrDigit(testo[i]) || testo[i] is '+' or '-' or '.' or '_')) i++;
                        break;
                    }
                    i++;
                }
                tokens.Add(new TokScl(testo[inizio..i], riga, "ID"));
            }
            else if (i + 1 < testo.Length && testo.Substring(i, 2) is ":=" or "<>" or "<=" or ">=" or "=>")
            {
                // Two-character operators are matched before single ones, so := and <= never
                // split; => is also kept as one operator.
                tokens.Add(new TokScl(testo.Substring(i, 2), riga, "OP"));
                i += 2;
            }
            else if (c is '&' or '*' or '+' or '-' or '/' or '<' or '=' or '>')
            {
                tokens.Add(new TokScl(c.ToString(), riga, "OP"));
                i++;
            }
            else
            {
                // Every other character, including ; ( ) [ ] , . # and :, becomes a one-character
                // PUNT token.
                tokens.Add(new TokScl(c.ToString(), riga, "PUNT"));
                i++;
            }
        }
        return tokens.ToArray();
    }

    /// <summary>
    /// Forma testuale compatta di un albero logico (usata per i pin delle chiamate).
    /// </summary>
    public static string SintetizzaEspressione(NodoLogicoPlc nodo) => nodo.TipoNodo switch
    {
        "USCITA" when nodo.Figli.Count == 1 => nodo.Simbolo + " <= " + SintetizzaEspressione(nodo.Figli[0]),
        "AND" => "(" + string.Join(" AND ", nodo.Figli.Select(SintetizzaEspressione)) + ")",
        "OR" => "(" + string.Join(" OR ", nodo.Figli.Select(SintetizzaEspressione)) + ")",
        "NOT" when nodo.Figli.Count == 1 => "NOT (" + SintetizzaEspressione(nodo.Figli[0]) + ")",
        "CONTATTO_NC" => "NOT " + nodo.Simbolo,
        "CONTATTO_NO" or "OPERANDO" or "OPERANDO_MISURA" => nodo.Simbolo ?? nodo.Etichetta,
        _ => nodo.Etichetta
    };

    /// <summary>
    /// Valuta l'albero logico sui campioni PLC per indirizzo: risolve gli indirizzi
    /// tramite la mappa dei tag, annota qualita'/freschezza del campione e propaga lo
    /// stato (vero/falso/incerto) dalle foglie alla radice. Un campione non buono o
    /// scaduto non viene mai usato come stato certo.
    /// </summary>
    public static NodoLogicoPlc ValutaAlbero(
        NodoLogicoPlc nodo,
        IReadOnlyDictionary<string, TagRisoltoPlc> mappaTag,
        IReadOnlyDictionary<string, PlcSample>? campioniPerIndirizzo,
        Func<string, string?, IReadOnlyList<RiferimentoSchemaPdf>>? cercaSchema,
        TimeSpan freschezzaMassima,
        DateTimeOffset adesso,
        string? protocolloPlc)
    {
        // Children are evaluated first, so every composite rule below reads its children's
        // finished states. The node itself is returned as a modified copy.
        var figliValutati = nodo.Figli.Select(f => ValutaAlbero(f, mappaTag, campioniPerIndirizzo, cercaSchema, freschezzaMassima, adesso, protocolloPlc)).ToArray();

        var indirizzoRisolto = nodo.IndirizzoRisolto;
        var tipoDato = nodo.TipoDato;

        if (nodo.Simbolo is { Length: > 0 } simbolo)
        {
            // A symbol is looked up as written and then without a leading # and surrounding
            // quotes, so #Avvio also matches Avvio. A tag entry overrides the built address and
            // type only with non-blank values.
            var simboloSenzaPrefisso = simbolo.TrimStart('#').Trim('"');
            if (mappaTag.TryGetValue(simbolo, out var tagMappato) || mappaTag.TryGetValue(simboloSenzaPrefisso, out tagMappato))
            {
                if (!string.IsNullOrWhiteSpace(tagMappato.Indirizzo)) indirizzoRisolto = tagMappato.Indirizzo;
                if (!string.IsNullOrWhiteSpace(tagMappato.Tipo)) tipoDato = tagMappato.Tipo;
            }
            else if (indirizzoRisolto is null && string.Equals(protocolloPlc, "EtherNetIp", StringComparison.OrdinalIgnoreCase) && !simbolo.StartsWith('#'))
            {
                // In EtherNet/IP il nome del simbolo e' gia' il percorso del tag.
                indirizzoRisolto = simbolo;
            }
        }
        // Confronto con un solo operando misurato: l'indirizzo vive nel figlio.
        if (nodo.TipoNodo == "CONFRONTO" && figliValutati.Length == 1)
        {
            // A comparison with one measured side takes the child's address when it has none, and
            // the child's type when that is non-blank. The comparison node then reads the same
            // sample as its operand.
            if (indirizzoRisolto is null) indirizzoRisolto = figliValutati[0].IndirizzoRisolto;
            if (!string.IsNullOrWhiteSpace(figliValutati[0].TipoDato)) tipoDato = figliValutati[0].TipoDato;
        }

        IReadOnlyList<RiferimentoSchemaPdf>? schema = null;
        if (cercaSchema is not null && nodo.Simbolo is { Length: > 0 })
        {
            // The schema lookup receives the symbol and the resolved address, which may still be
            // null.
            schema = cercaSchema(nodo.Simbolo, indirizzoRisolto);
        }

        // Senza campioni PLC la valutazione resta allo stato gia' assegnato al nodo.
        if (campioniPerIndirizzo is null)
        {
            return nodo with { IndirizzoRisolto = indirizzoRisolto, TipoDato = tipoDato, Figli = figliValutati, StatoLogico = nodo.StatoLogico, RiferimentiSchema = schema };
        }

        PlcSample? campione = null;
        string? notaOsservabilita = null;
        // A sample is found only through the resolved address. A sample with bad quality, or one
        // the freshness window no longer proves, is kept on the node with a note, and LeggiBool
        // does not use it as a certain state.
        if (indirizzoRisolto is { Length: > 0 } indirizzo && campioniPerIndirizzo.TryGetValue(indirizzo, out var campionePlc))
        {
            campione = campionePlc;
            if (campionePlc.Quality != SampleQuality.Good)
            {
                notaOsservabilita = $"Campione con qualità {campionePlc.Quality}: {campionePlc.Error ?? "non utilizzabile come stato certo"}.";
            }
            else if (!campionePlc.ToProvenance(freschezzaMassima).ProvesCurrentState(adesso))
            {
                notaOsservabilita = $"Campione scaduto (acquisito {campionePlc.CapturedAt:HH:mm:ss.fff}, oltre finestra {freschezzaMassima.TotalSeconds:0}s).";
            }
        }
        else if (nodo.Simbolo is { Length: > 0 })
        {
            // Without an address, locals marked # are reported as not readable from outside. Other
            // symbols get a message that depends on whether the protocol is S7.
            if (nodo.Simbolo.StartsWith('#'))
            {
                notaOsservabilita = "Variabile locale/temporanea del blocco (#): non indirizzabile dall'esterno senza istanza o OPC UA.";
            }
            else
            {
                notaOsservabilita = protocolloPlc == "S7"
                    ? "Simbolo senza indirizzo assoluto S7 risolto (es. DB ottimizzato o tabella variabili non esportata)."
                    : "Indirizzo runtime del protocollo non risolto dalle tabelle della commessa.";
            }
        }

        // POWERRAIL is always vero, and constants keep the state set when they were built (only
        // TRUE and FALSE have one). NO contacts and plain operands follow the live boolean and NC
        // contacts its inverse; a missing, bad or stale sample gives incerto.
        var stato = nodo.StatoLogico;
        switch (nodo.TipoNodo)
        {
            case "POWERRAIL":
                stato = "vero";
                break;
            case "COSTANTE":
                break;
            case "CONTATTO_NO" or "OPERANDO":
                stato = LeggiBool(campione) switch { true => "vero", false => "falso", null => "incerto" };
                break;
            case "CONTATTO_NC":
                stato = LeggiBool(campione) switch { true => "falso", false => "vero", null => "incerto" };
                break;
            case "FRONTE_SALITA" or "FRONTE_DISCESA":
                // Edge contacts are always incerto, because a single read cannot see a one-scan
                // transition; the current level is only added to the note.
                var livello = LeggiBool(campione);
                notaOsservabilita = "Contatto sul fronte: transitorio di un ciclo scansione, una lettura istantanea vede solo il livello attuale.";
                stato = "incerto";
                if (livello is { } valoreLivello)
                {
                    notaOsservabilita += " Livello attuale dell'operando: " + (valoreLivello ? "TRUE" : "FALSE") + ".";
                }
                break;
            case "AND":
                // For an AND, one falso child decides falso even when others are incerto, and all
                // vero gives vero. Children vero, incerto and falso give falso; vero and incerto
                // give incerto. An AND with no children counts as vero.
                if (figliValutati.Any(f => f.StatoLogico == "falso"))
                {
                    stato = "falso";
                }
                else if (figliValutati.All(f => f.StatoLogico == "vero"))
                {
                    stato = "vero";
                }
                else
                {
                    stato = "incerto";
                }
                break;
            case "OR":
                // OR mirrors AND: any vero child gives vero, all falso gives falso, and anything
                // else is incerto. With no children it counts as falso.
                if (figliValutati.Any(f => f.StatoLogico == "vero"))
                {
                    stato = "vero";
                }
                else if (figliValutati.All(f => f.StatoLogico == "falso"))
                {
                    stato = "falso";
                }
                else
                {
                    stato = "incerto";
                }
                break;
            case "XOR":
                // XOR needs exactly two children with certain states; otherwise it stays incerto.
                if (figliValutati.Length == 2 && figliValutati.All(f => f.StatoLogico is "vero" or "falso"))
                {
                    stato = figliValutati[0].StatoLogico != figliValutati[1].StatoLogico ? "vero" : "falso";
                }
                else stato = "incerto";
                break;
            case "NOT":
                var valoreOperando = figliValutati.FirstOrDefault()?.StatoLogico ?? "incerto";
                stato = valoreOperando == "vero" ? "falso" : valoreOperando == "falso" ? "vero" : "incerto";
                break;
            case "CONFRONTO":
                {
                    // Two measured sides compare their live numbers. With one side and a constant,
                    // the side's position is taken from the label. "#Temp > 80" starts with the
                    // child label #Temp, so the live value goes on the left, and a live 85 gives
                    // 85 > 80, vero.
                    double? sinGrezza = null;
                    double? destGrezzo = null;
                    if (figliValutati.Length == 2)
                    {
                        sinGrezza = NumericoFresco(figliValutati[0]);
                        destGrezzo = NumericoFresco(figliValutati[1]);
                    }
                    else if (figliValutati.Length == 1 && nodo.CostanteConfronto is { } costVal)
                    {
                        var numDaOsservato = NumericoFresco(figliValutati[0]);
                        var numCostante = ParseCostanteNumerica(costVal);
                        var osservatoAPrimo = nodo.Etichetta.StartsWith(figliValutati[0].Etichetta, StringComparison.Ordinal);
                        (sinGrezza, destGrezzo) = osservatoAPrimo ? (numDaOsservato, numCostante) : (numCostante, numDaOsservato);
                    }

                    // Equality uses a 1e-9 tolerance, so a computed 0.1+0.2 equals 0.3. An unknown
                    // operator gives incerto.
                    if (sinGrezza is { } s && destGrezzo is { } d)
                    {
                        bool? risultato = nodo.Operatore switch
                        {
                            "==" => Math.Abs(s - d) < 1e-9,
                            "<>" => Math.Abs(s - d) >= 1e-9,
                            ">" => s > d,
                            ">=" => s >= d,
                            "<" => s < d,
                            "<=" => s <= d,
                            _ => default(bool?)
                        };
                        stato = risultato switch { true => "vero", false => "falso", _ => "incerto" };
                        notaOsservabilita = null; // al calcolo riuscito la nota "non osservabile" decade
                    }
                    else
                    {
                        stato = "incerto";
                        notaOsservabilita ??= "Almeno un termine del confronto non ha valore numerico live osservabile.";
                    }
                    break;
                }
            case "OPERANDO_MISURA":
                // Measured operands are not booleans: their state is osservato when a good, fresh
                // sample exists and incerto otherwise. The enclosing comparison decides vero or
                // falso.
                stato = campione is null || campione.Quality != SampleQuality.Good || !campione.ToProvenance(freschezzaMassima).ProvesCurrentState(adesso)
                    ? "incerto"
                    : "osservato";
                break;
            case "USCITA":
                // For an output, the value read from the controller wins over the network's
                // computed input. A mismatch is noted only for plain coils and non-negated :=
                // assignments with a certain input. Set, reset and edge coils can hold a value
                // that differs from their input.
                var statoEntrata = figliValutati.FirstOrDefault()?.StatoLogico ?? "incerto";
                if (LeggiBool(campione) is { } boolReale)
                {
                    stato = boolReale ? "vero" : "falso";
                    var faClausolaSetReset = nodo.Operatore is "Coil" or ":=" && !nodo.Negato;
                    if (faClausolaSetReset && statoEntrata is "vero" or "falso" && statoEntrata != stato)
                    {
                        var etichetta = boolReale ? "TRUE" : "FALSE";
                        notaOsservabilita = $"Attenzione: l'uscita letta sul PLC è {etichetta}, mentre questa rete valuta {statoEntrata.ToUpperInvariant()} (possibile scrittura multipla, blocco non richiamato o ciclo successivo).";
                    }
                }
                else
                {
                    stato = statoEntrata;
                }
                break;
            // Timers, flip-flops, instructions, pin boxes, call outputs and unknown nodes use the
            // live boolean when one is readable. Otherwise only a TON with a falso input is
            // concluded falso, and everything else is incerto.
            default:
                // Lettura reale del PLC prima di ogni deduzione dai figli.
                if (LeggiBool(campione) is { } boolGenerico)
                {
                    stato = boolGenerico ? "vero" : "falso";
                }
                else if (figliValutati.Any(f => f.StatoLogico == "falso") && nodo.TipoNodo == "TIMER" && nodo.Operatore == "TON")
                {
                    stato = "falso"; // Timer ON con ingresso falso: sicuramente spento.
                }
                else
                {
                    stato = "incerto";
                }
                break;
        }

        // Live values are formatted with the invariant culture when formattable, so a double 12.5
        // becomes "12.5" on any machine and NumericoLive can parse it back. Without a sample, the
        // node keeps its earlier value, quality and time.
        var valoreStringa = campione?.Value is IFormattable formattabile
            ? formattabile.ToString(null, CultureInfo.InvariantCulture)
            : campione?.Value?.ToString() ?? nodo.ValoreLive;
        return nodo with
        {
            IndirizzoRisolto = indirizzoRisolto,
            TipoDato = tipoDato,
            Figli = figliValutati,
            ValoreLive = valoreStringa,
            QualitaLive = campione?.Quality.ToString() ?? nodo.QualitaLive,
            IstanteLive = campione?.CapturedAt ?? nodo.IstanteLive,
            StatoLogico = stato,
            NotaOsservabilita = notaOsservabilita,
            RiferimentiSchema = schema
        };

        // Valore numerico di un figlio solo se il suo campione non ha reso lo stato incerto.
        double? NumericoFresco(NodoLogicoPlc figlio) => figlio.StatoLogico == "incerto" ? null : NumericoLive(figlio);

        // Valore booleano certo del campione: solo se di qualita' buona e ancora fresco.
        bool? LeggiBool(PlcSample? daLeggere)
        {
            // Only a good, fresh sample yields a boolean. Bool values are used directly; strings
            // may be true/false in any case or 1/0; any other convertible value counts as true
            // when nonzero, so "2" becomes true. A conversion that throws, as for "abc", yields
            // null.
            if (daLeggere is null || daLeggere.Quality != SampleQuality.Good || !daLeggere.ToProvenance(freschezzaMassima).ProvesCurrentState(adesso))
            {
                return null;
            }
            if (daLeggere.Value is bool booleano) return booleano;
            if (daLeggere.Value is string testo)
            {
                if (bool.TryParse(testo, out var letto)) return letto;
                if (testo == "1") return true;
                if (testo == "0") return false;
            }
            if (daLeggere.Value is IConvertible convertibile)
            {
                try
                {
                    return Convert.ToDouble(convertibile, CultureInfo.InvariantCulture) != 0d;
                }
                catch
                {
                    return null;
                }
            }
            return null;
        }
    }

    internal static double? NumericoLive(NodoLogicoPlc figlio)
    {
        // A child's live value is read as a number only when its recorded quality is Good and its
        // text parses with the invariant culture used when it was stored.
        if (figlio.ValoreLive is { Length: > 0 } valore && figlio.QualitaLive == "Good"
            && double.TryParse(valore, NumberStyles.Float, CultureInfo.InvariantCulture, out var numero))
        {
            return numero;
        }
        return null;
    }

    private static double? ParseCostanteNumerica(string testo)
    {
        // Drops any type prefix up to the last '#' and removes digit separators, so REAL#1_000.5
        // gives 1000.5. Values that remain non-numeric, such as the 5s of T#5s, give null, and the
        // comparison stays incerto.
        var pulito = testo.Trim();
        var cancelletto = pulito.LastIndexOf('#');
        if (cancelletto >= 0 && cancelletto + 1 < pulito.Length) pulito = pulito[(cancelletto + 1)..];
        pulito = pulito.Replace("_", "");
        return double.TryParse(pulito, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;
    }

    public static void RaccogliFoglieCritiche(NodoLogicoPlc nodo, List<NodoLogicoPlc> causeBloccanti, List<NodoLogicoPlc> nonOsservabili)
    {
        // Collects from an evaluated tree the nodes that block the output and the nodes that
        // cannot be observed. The root output only forwards to its input.
        if (nodo.TipoNodo == "USCITA")
        {
            foreach (var figlio in nodo.Figli) RaccogliFoglieCritiche(figlio, causeBloccanti, nonOsservabili);
            return;
        }

        switch (nodo.TipoNodo)
        {
            case "CONTATTO_NO" or "CONTATTO_NC" or "OPERANDO" or "CONFRONTO" or "TIMER" or "FRONTE_SALITA" or "FRONTE_DISCESA":
                // A leaf-like node that is falso, comparisons included, is a blocking cause in
                // itself. A falso timer with a falso input defers to that input, so the report
                // names the condition rather than the timer.
                if (nodo.StatoLogico == "falso")
                {
                    if (nodo.TipoNodo == "TIMER" && nodo.Figli.Any(f => f.StatoLogico == "falso"))
                    {
                        // Un timer fermo con un suo ingresso gia' falso: la causa
                        // e' nell'ingresso, non nel timer.
                        foreach (var figlio in nodo.Figli.Where(f => f.StatoLogico == "falso"))
                        {
                            RaccogliFoglieCritiche(figlio, causeBloccanti, nonOsservabili);
                        }
                    }
                    else
                    {
                        causeBloccanti.Add(nodo);
                    }
                }
                else if (nodo.StatoLogico == "incerto")
                {
                    // Si scende nei figli per trovare gli elementi certi o non osservabili.
                    if (nodo.Figli.Count > 0)
                    {
                        foreach (var figlio in nodo.Figli) RaccogliFoglieCritiche(figlio, causeBloccanti, nonOsservabili);
                    }
                    // An incerto node is recorded as unobservable only when it has a symbol or an
                    // explanatory note. Anonymous constructs are left out, while their leaves are
                    // still reported.
                    if (nodo.Simbolo is { Length: > 0 } || nodo.NotaOsservabilita is { Length: > 0 })
                    {
                        nonOsservabili.Add(nodo);
                    }
                }
                break;

            case "AND":
                // Inside an AND, vero children cannot be why it fails, so only falso and incerto
                // children are followed.
                foreach (var figlio in nodo.Figli.Where(f => f.StatoLogico is "falso" or "incerto"))
                {
                    RaccogliFoglieCritiche(figlio, causeBloccanti, nonOsservabili);
                }
                break;

            case "OR":
                // An OR that is vero has a satisfied branch and is not followed; otherwise every
                // branch is examined.
                if (nodo.StatoLogico != "vero")
                {
                    foreach (var figlio in nodo.Figli) RaccogliFoglieCritiche(figlio, causeBloccanti, nonOsservabili);
                }
                break;

            default:
                // NOT, XOR, instruction, flip-flop and pin-box nodes pass through to all their
                // children, whatever their state.
                foreach (var figlio in nodo.Figli) RaccogliFoglieCritiche(figlio, causeBloccanti, nonOsservabili);
                break;
        }
    }

    /// <summary>
    /// Raccoglie gli indirizzi risolti dell'albero con il tipo di lettura normalizzato.
    /// </summary>
    public static void RaccogliOperandi(NodoLogicoPlc nodo, Dictionary<string, string> indirizziETipi, string? protocolloPlc = null)
    {
        // Children are visited before the node, and TryAdd keeps the first type recorded for an
        // address. A leaf's type therefore wins over a comparison that shares its address; a blank
        // type reads as Bool.
        foreach (var figlio in nodo.Figli)
        {
            RaccogliOperandi(figlio, indirizziETipi, protocolloPlc);
        }
        if (nodo.IndirizzoRisolto is { Length: > 0 } indirizzo)
        {
            var tipo = string.IsNullOrWhiteSpace(nodo.TipoDato) ? "Bool" : nodo.TipoDato;
            indirizziETipi.TryAdd(indirizzo, NormalizzaTipoLetturaPlc(tipo, indirizzo, protocolloPlc));
        }
    }

    /// <summary>
    /// Punto unico di normalizzazione del tipo con cui leggere un tag dal PLC.
    /// Per S7 i tipi senza lettura nativa sono ricondotti a Word/DWord/Byte/DInt;
    /// un tipo sconosciuto ricade sul tipo dell'indirizzo assoluto, altrimenti Bool.
    /// </summary>
    public static string NormalizzaTipoLetturaPlc(string tipoDichiarato, string? indirizzo, string? protocolloPlc = null)
    {
        // S7 rules apply when the protocol is S7, or when no protocol is given and the address is
        // absolute. For example, ("UInt", "%MW20", null) is inferred as S7 and read as Word, and
        // ("Time", "DB1.DBD4", "S7") is read as DInt.
        var puntate = tipoDichiarato.Trim();
        var inferenzaS7 = string.Equals(protocolloPlc, "S7", StringComparison.OrdinalIgnoreCase)
            || (protocolloPlc is null && EIndirizzoS7Assoluto(indirizzo, out _, out _));
        if (inferenzaS7)
        {
            if (puntate.Equals("UInt", StringComparison.OrdinalIgnoreCase) || puntate.Equals("Date", StringComparison.OrdinalIgnoreCase)) return "Word";
            if (puntate.Equals("UDInt", StringComparison.OrdinalIgnoreCase)) return "DWord";
            if (puntate.Equals("SInt", StringComparison.OrdinalIgnoreCase) || puntate.Equals("USInt", StringComparison.OrdinalIgnoreCase) || puntate.Equals("Char", StringComparison.OrdinalIgnoreCase)) return "Byte";
            if (puntate.Equals("Time", StringComparison.OrdinalIgnoreCase) || puntate.Equals("Time_Of_Day", StringComparison.OrdinalIgnoreCase) || puntate.Equals("TOD", StringComparison.OrdinalIgnoreCase)) return "DInt";
        }
        // Types that IndirizziPlc.Tipo accepts are returned unchanged. The rest are mapped by
        // name, then by the width of an absolute address (e.g. %MB4 gives Byte), and finally
        // default to Bool.
        if (IndirizziPlc.Tipo(puntate) is not null) return puntate;
        if (!inferenzaS7 && puntate.Equals("LReal", StringComparison.OrdinalIgnoreCase)) return "Real";
        if (puntate.Equals("UInt", StringComparison.OrdinalIgnoreCase) || puntate.Equals("SInt", StringComparison.OrdinalIgnoreCase)) return "Int";
        if (puntate.Equals("UDInt", StringComparison.OrdinalIgnoreCase) || puntate.Equals("Time", StringComparison.OrdinalIgnoreCase)) return "DInt";
        if (EIndirizzoS7Assoluto(indirizzo, out _, out var tipoS7)) return tipoS7;
        return "Bool";
    }

    private static string? IndovinaTipoConfronto(string? tipoCorrente, string? indirizzoDiretto, string? costante)
    {
        // A constant that looks real (REAL#, LREAL#, or a plain number with a dot or exponent)
        // turns a Bool, DInt or missing type into Real. Any other constant turns a Bool or missing
        // type into DInt, and with no constant a Bool or missing type becomes Real. A declared Int
        // stays Int in every case. TRUE and FALSE keep the current type, or Bool when missing.
        if (costante is { Length: > 0 } b && (b.Equals("TRUE", StringComparison.OrdinalIgnoreCase) || b.Equals("FALSE", StringComparison.OrdinalIgnoreCase)))
        {
            return string.IsNullOrWhiteSpace(tipoCorrente) ? "Bool" : tipoCorrente;
        }
        if (costante is { Length: > 0 } c && (c.StartsWith("REAL#", StringComparison.OrdinalIgnoreCase) || c.StartsWith("LREAL#", StringComparison.OrdinalIgnoreCase) || (!c.Contains('#') && (c.Contains('.') || c.Contains('e') || c.Contains('E')))))
        {
            return tipoCorrente is null or "" or "Bool" or "DInt" ? "Real" : tipoCorrente;
        }
        if (costante is { Length: > 0 })
        {
            return tipoCorrente is null or "" or "Bool" ? "DInt" : tipoCorrente;
        }
        return string.IsNullOrWhiteSpace(tipoCorrente) || tipoCorrente == "Bool" ? "Real" : tipoCorrente;
    }

    private static string[] EstraiRigheStatementList(XElement statementList)
    {
        var risultato = new List<string>();
        // Lo StatementList SimaticML non conserva testo grezzo: ogni istruzione e'
        // uno <StlStatement> con figli StlToken/Component/ConstantValue/LabelDeclaration
        // in ordine di documento. Ricostruisco una riga per istruzione.
        var stlStatements = statementList.Elements().Where(e => e.Name.LocalName == "StlStatement").ToArray();
        // Each statement yields one line of space-separated parts, so the components of an operand
        // also appear separated by spaces. EMPTY_LINE markers add nothing, and statements with no
        // parts add no line.
        if (stlStatements.Length > 0)
        {
            foreach (var statement in stlStatements)
            {
                var parti = new List<string>();
                foreach (var nodo in statement.Descendants())
                {
                    if (nodo.Name.LocalName == "StlToken" && nodo.Attribute("Text")?.Value is { Length: > 0 } testo)
                    {
                        var trim = testo.Trim();
                        if (trim.Length > 0 && trim != "EMPTY_LINE") parti.Add(trim);
                        continue;
                    }
                    if (nodo.Name.LocalName == "Component" && nodo.Attribute("Name")?.Value is { Length: > 0 } nome)
                    {
                        parti.Add(nome);
                        continue;
                    }
                    if (nodo.Name.LocalName is "ConstantValue" or "StringAttribute" && !nodo.HasElements && !string.IsNullOrWhiteSpace(nodo.Value))
                    {
                        parti.Add(nodo.Value.Trim());
                        continue;
                    }
                    if (nodo.Name.LocalName == "LabelDeclaration" && nodo.Attribute("Name")?.Value is { Length: > 0 } etichetta)
                    {
                        parti.Add(etichetta + ":");
                    }
                }
                if (parti.Count > 0) risultato.Add(string.Join(" ", parti));
            }
        }
        // When no statement produced a line, the element's whole text is split on newlines,
        // trimmed, and blank lines are dropped.
        if (risultato.Count == 0)
        {
            // Fallback: testo grezzo spezzato in righe.
            foreach (var riga in statementList.Value.Split('\n'))
            {
                var t = riga.Trim();
                if (t.Length > 0) risultato.Add(t);
            }
        }
        return risultato.ToArray();
    }

    // -------------------------------------------------------------------
    // Testo grezzo AWL/STL: righe raggruppate per NETWORK.
    // -------------------------------------------------------------------

    private static BloccoAnalizzatoPlc AnalizzaTestoAwl(string nomeFallback, string sorgente, CancellationToken ct)
    {
        // Raggruppa per NETWORK in ordine di documento, una rete per blocco di righe.
        var nome = nomeFallback;
        // Lines are scanned once. Header lines set the block kind and name, NETWORK starts a new
        // group, "TITLE = text" sets that group's title, and END_FUNCTION... or
        // END_ORGANIZATION_BLOCK stops the scan. Every other non-blank line is kept as statement
        // text, nothing is parsed into chains, and the block number is 0.
        var tipoBlocco = "FB";
        var tutteLeRighe = sorgente.Split('\n').Select(r => r.TrimEnd('\r')).ToArray();

        var reti = new List<ReteBloccoEstratta>();
        var correnti = new List<string>();
        var titolo = "";
        var indice = 0;
        void ChiudiRete()
        {
            // The guard skips closing while nothing has been collected and no network exists yet.
            // Networks are numbered from 1 as they close.
            if (correnti.Count == 0 && indice == 0) return;
            indice++;
            reti.Add(new ReteBloccoEstratta(indice, titolo, "", "STL", Array.Empty<CatenaLogicaEstratta>(), Array.Empty<ContattoUsatoPlc>(), Array.Empty<ChiamataReteEstratta>(), correnti.ToArray()));
            correnti.Clear();
            titolo = "";
        }

        foreach (var riga in tutteLeRighe)
        {
            ct.ThrowIfCancellationRequested();
            var t = riga.Trim();
            if (t.Length == 0) continue;
            // Names are taken from after the keyword and unquoted; a header without a name keeps
            // the file name.
            if (t.StartsWith("FUNCTION_BLOCK", StringComparison.OrdinalIgnoreCase)) { tipoBlocco = "FB"; var n = t["FUNCTION_BLOCK".Length..].Trim().Trim('"'); if (n.Length > 0) nome = n; continue; }
            // FUNCTION must be followed by a space, so it does not match FUNCTION_BLOCK, and the
            // return type is dropped: FUNCTION "Pompa" : VOID gives Pompa.
            if (t.StartsWith("FUNCTION ", StringComparison.OrdinalIgnoreCase)) { tipoBlocco = "FC"; var n = t["FUNCTION".Length..].Split(':')[0].Trim().Trim('"'); if (n.Length > 0) nome = n; continue; }
            if (t.StartsWith("ORGANIZATION_BLOCK", StringComparison.OrdinalIgnoreCase)) { tipoBlocco = "OB"; var n = t["ORGANIZATION_BLOCK".Length..].Trim().Trim('"'); if (n.Length > 0) nome = n; continue; }
            if (t.Equals("NETWORK", StringComparison.OrdinalIgnoreCase))
            {
                // A NETWORK line closes the previous group only when it has lines or a title, so a
                // leading NETWORK opens the first group without an empty one before it.
                if (correnti.Count > 0 || titolo.Length > 0) ChiudiRete();
                continue;
            }
            if (t.StartsWith("TITLE", StringComparison.OrdinalIgnoreCase) && t.Contains('='))
            {
                titolo = t[(t.IndexOf('=') + 1)..].Trim();
                continue;
            }
            if (t.StartsWith("END_FUNCTION", StringComparison.OrdinalIgnoreCase) || t.StartsWith("END_ORGANIZATION_BLOCK", StringComparison.OrdinalIgnoreCase)) break;
            correnti.Add(t);
        }
        // The last group is closed after the loop. A source with no statement lines reaches
        // ChiudiRete too, but its guard leaves the block with zero networks.
        if (correnti.Count > 0 || reti.Count == 0) ChiudiRete();
        return new BloccoAnalizzatoPlc(nome, tipoBlocco, "STL", 0, reti, Array.Empty<MembroDbEstratto>(), Array.Empty<MembroDbEstratto>());
    }
}
