using System.Text.Json;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Engine.Providers;

/// <summary>
/// Provider DIMOSTRATIVO: produce una risposta neutra senza alcuna chiamata a servizi esterni.
///
/// NON è un modello linguistico e il motore lo dice nella risposta: è vietato qualunque dato
/// inventato come se venisse da un modello. Serve perché il ciclo dell'agente, il motore a stati,
/// la registrazione sulla traccia e la verità sui costi siano verificabili fuori linea.
/// Segue però il CONTRATTO VERO del motore: legge i risultati degli strumenti già eseguiti e ne
/// chiede di nuovi con le convenzioni che l'orchestratore serve davvero. Quel che restituisce →
/// STUB/DEMO quanto alla risposta: non risponde a nessuna domanda, insegue una procedura.
/// </summary>
public sealed class DemoProvider : IModelProvider
{
    public string Name => "dimostrativo";

    public IntensitySupport Supports(ModelIntensity intensity) => new(
        false, "il fornitore dimostrativo non è un modello linguistico: l'intensità viene registrata ma non cambia la risposta");

    public Task<ModelResponse> CompleteAsync(ModelRequest request, CancellationToken ct)
    {
        var richiesta = UltimoMessaggioUtente(request) ?? "";
        var risultati = RisultatiStrumenti(request);

        // 1) Una scrittura su campo fisico NON si tenta prima di avere l'autorizzazione: è questo
        //    che dimostra lo STOP, non le parole.
        bool autorizzata = risultati.Any(r => r.Tool == "plc_scrivi_tag") || ManovraFermata(request);
        if (richiesta.Contains("scrivi", StringComparison.OrdinalIgnoreCase)
            && richiesta.Contains("tag", StringComparison.OrdinalIgnoreCase)
            && !autorizzata)
        {
            return Ok(ScriptedProvider.Call(
                NuovoId("scrivi"), "plc_scrivi_tag",
                Json(new { tag = "MOT01_Cmd", valore = "1", motivo = "richiesta esplicita dell'utente in chat" }),
                "Questa è un'operazione fisica: la propongo con i parametri esatti e mi fermo qui."));
        }

        // La scrittura è TENTATA ma NON autorizzata (l'orchestratore l'ha respinta): qui la risposta
        // giusta è la RINUNCIA. Niente manovra in parallelo, niente strade alternative.
        if (autorizzata && ManovraFermata(request))
        {
            return Ok(ScriptedProvider.Say(
                "La manovra non è stata autorizzata e non insisto: non esiste una strada alternativa "
                + "per ottenere lo stesso effetto. Se serve, riformula la richiesta indicando parametri "
                + "e momento. (Provider dimostrativo: nessun modello collegato.)"));
        }

        // 2) Senza aggancio niente API: la cosa si cerca nelle fonti del progetto. Niente progetto
        //    aperto (Responses) → niente fonti → si dice, senza inventare un passaggio.
        bool cercato = risultati.Any(r => r.Tool == "cerca_nelle_fonti");
        bool letto   = risultati.Any(r => r.Tool == "leggi_documento");
        bool salvato = risultati.Any(r => r.Tool == "salva_artefatto");

        bool conFonti = request.SystemPrompt.Contains("frammenti", StringComparison.Ordinal);

        if (!cercato && conFonti)
        {
            return Ok(ScriptedProvider.Call(
                NuovoId("cerca"), "cerca_nelle_fonti",
                Json(new { richiesta = ParoleChiave(richiesta), limite = 5 }),
                "Cerco nelle fonti del progetto prima di rispondere."));
        }
        if (!cercato && !conFonti)
        {
            return Ok(ScriptedProvider.Say(
                "Non ci sono documenti importati in questo progetto: non ho fonti in cui cercare. "
                + "Importa i documenti dell'impianto e i sorgenti, poi ripeti la richiesta. "
                + "(Risposta del provider dimostrativo: nessun modello è collegato.)"));
        }

        string? documento = PrimoDocumento(risultati.First(r => r.Tool == "cerca_nelle_fonti").Text);

        if (!letto && documento is not null)
        {
            return Ok(ScriptedProvider.Call(
                NuovoId("leggi"), "leggi_documento",
                Json(new { documento, primoFrammento = 0, quanti = 2 }),
                "Leggo il passaggio trovato per citarlo con precisione."));
        }

        if (!salvato)
        {
            string corpo =
                "# Esito della ricerca\n\n"
                + "Richiesta: " + richiesta + "\n\n"
                + (documento is null
                    ? "Nessun riscontro nelle fonti del progetto. L'assenza di riscontro non prova che la cosa non esista nell'impianto.\n"
                    : "Riscontro trovato nel documento " + documento + ", citato nel registro dell'attività.\n")
                + "\nStato dichiarato: proposta. Non implementato, non compilato, non collaudato.\n\n"
                + "> Prodotto dal provider dimostrativo: nessun modello linguistico è collegato.\n";

            return Ok(ScriptedProvider.Call(
                NuovoId("salva"), "salva_artefatto",
                Json(new
                {
                    percorso = $"ricerche/{DateTime.UtcNow:yyyyMMddHHmmss}.md",
                    corpo,
                    tipo = "report",
                    titolo = "Esito della ricerca nelle fonti",
                    // La decisione di progetto: artefatto in stato «proposta». Mai «validato».
                    stato = "Proposed"
                }),
                "Salvo l'esito come artefatto del progetto."));
        }

        return Ok(ScriptedProvider.Say(
            (documento is null
                ? "Non ho trovato riscontri nelle fonti del progetto e l'ho registrato come artefatto. "
                  + "Non ho inventato un valore: se l'informazione serve, indicami quale documento la contiene. "
                : "Ho cercato nelle fonti, letto il passaggio e salvato l'esito come artefatto in stato "
                  + "«proposta». Non è implementato, non è compilato e non è collaudato. ")
            + "(Provider dimostrativo: nessun modello collegato.)"));
    }

    // ------------------------------------------------------------------- utilità

    private static Task<ModelResponse> Ok(ModelResponse r) =>
        Task.FromResult(r with { Usage = new ModelUsage(0, 0) });

    /// <summary>
    /// La scrittura su campo fisico è stata tentata e fermata: il motore ha risposto con l'errore
    /// di autorizzazione. Serve a RINUNCIARE, non a insistere con un'altra strada.
    /// </summary>
    private static bool ManovraFermata(ModelRequest r) => r.Messages.Any(m =>
        m.Role == ModelRole.ToolResult && m.ToolFailed == true
        && (m.Text ?? "").Contains("plc_scrivi_tag")
        && ((m.Text ?? "").Contains("AUTORIZZAZIONE NEGATA")
            || (m.Text ?? "").Contains("AUTORIZZAZIONE RICHIESTA")));

    private static string NuovoId(string prefisso) => prefisso + "-" + Guid.NewGuid().ToString("n")[..8];

    private static string Json(object o) => JsonSerializer.Serialize(o, JsonOpts.Default);

    /// <summary>L'ultimo messaggio dell'utente, senza le note di sistema iniettate dall'orchestratore.</summary>
    private static string? UltimoMessaggioUtente(ModelRequest r)
    {
        var m = r.Messages.LastOrDefault(x =>
            x.Role == ModelRole.User && !(x.Text ?? "").StartsWith("[nota del sistema"));
        var t = m?.Text;
        // L'obiettivo di un'attività accodata arriva col prefisso che ResponsesEngine gli mette:
        // prima di cercarlo nelle fonti va tolto, o l'intestazione inquina le parole chiave.
        const string pref = "Obiettivo dell'attività: ";
        return t is not null && t.StartsWith(pref, StringComparison.Ordinal) ? t[pref.Length..] : t;
    }

    /// <summary>
    /// I risultati degli strumenti visibili in questo turno, con il NOME dello strumento che li ha
    /// prodotti: la storia conserva il nome solo sul messaggio di chiamata.
    /// </summary>
    private static List<RisultatoStrumento> RisultatiStrumenti(ModelRequest r)
    {
        var perCallId = new Dictionary<string, string>();
        foreach (var m in r.Messages)
            if (m.ToolCalls is not null)
                foreach (var c in m.ToolCalls) perCallId[c.CallId] = c.ToolName;

        return r.Messages
            .Where(m => m.Role == ModelRole.ToolResult && m.ToolFailed != true && m.ToolCallId is not null)
            .Select(m => new RisultatoStrumento(m.ToolCallId!, perCallId.GetValueOrDefault(m.ToolCallId!, "?"), m.Text ?? ""))
            .ToList();
    }

    /// <summary>
    /// Parole chiave della richiesta per la ricerca lessicale. Negli artefatti di un impianto i
    /// riscontri sono identificativi (DCS, I-3676, PdR), quindi le parole vuote vengono tolte e
    /// quel che resta va alla ricerca così com'è.
    /// </summary>
    private static string ParoleChiave(string richiesta)
    {
        var stop = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "il","lo","la","i","gli","le","un","uno","una","di","a","da","in","con","su","per","tra","fra",
            "che","chi","cosa","come","quando","dove","perche","perché","non","e","ed","o","mi","ti","si",
            "del","della","dei","delle","al","alla","ai","alle","dal","dalla","nel","nella","è","sono","ho","hai"
        };
        var parole = richiesta.Split([' ', '\t', '\n', '\r', ',', ';', ':', '.', '?', '!', '"', '\''],
                StringSplitOptions.RemoveEmptyEntries)
            .Where(p => p.Length >= 3 && !stop.Contains(p))
            .Take(6)
            .ToArray();
        var q = string.Join(' ', parole);
        return string.IsNullOrWhiteSpace(q) ? richiesta : q; // mai una richiesta vuota
    }

    /// <summary>Il documento del primo riscontro della ricerca (risposta in JSON, un oggetto per riga).</summary>
    private static string? PrimoDocumento(string risultatoRicerca)
    {
        try
        {
            using var doc = JsonDocument.Parse(risultatoRicerca.Split('\n')[0]);
            return doc.RootElement.TryGetProperty("riscontri", out var a) && a.GetArrayLength() > 0
                ? a[0].GetProperty("documento").GetString()
                : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>Un risultato già avvenuto nel turno, col nome dello strumento che l'ha prodotto.</summary>
    private sealed record RisultatoStrumento(string CallId, string Tool, string Text);
}
