/*
 * Serves read-only text from the built-in guide. An empty or missing topic returns a fixed index
 * text telling the assistant how to answer interface questions. A known topic returns that section
 * from GuidaZalvoro.Sezioni. An unknown topic fails with the list of valid keys. Every success
 * also carries the assembly version and all topic keys, so the caller can pick a section on the
 * next call.
 */
using System.Text.Json;
using Zalvoro.V2.Core;
using Zalvoro.V2.Engine;

namespace Zalvoro.V2.Local;

/// <summary>Consegna la guida integrata solo in lettura: nessun documento, comando o file<br />
/// dell'impianto, nessuna azione sulla macchina.</summary>
public sealed class GuidaZalvoroTool : IToolHandler
{
    public ToolDefinition Definition { get; }

    public GuidaZalvoroTool()
    {
        Definition = new ToolDefinition("leggi_guida_zalvoro", "Consulta la guida della versione installata di Zalvoro: nuova commessa, conversazioni, pulsanti, colonne, manuale, lingua, account e AI. Non compie azioni.",
            EffectClass.ReadOnlyAnalysis, new[]
            {
                new ToolParameter("argomento", "string", "Facoltativo: commesse, conversazioni, documenti-plc, interfaccia, lingua-manuale, account-ai, permessi-memoria. Vuoto restituisce l'indice.")
            });
    }

    /// <summary>
    /// The fingerprint is empty because the result depends only on the argument and the loaded
    /// assembly, never on a project target.
    /// </summary>
    public string TargetFingerprint(Project project, JsonElement arguments) => "";

    public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        // A missing argument or a non-string value, such as a number, falls back to the empty
        // string and so to the index. Surrounding spaces are trimmed, so " lingua-manuale "
        // matches its key.
        var sezione = a.TryGetProperty("argomento", out var e) && e.ValueKind == JsonValueKind.String ? e.GetString()?.Trim() : "";
        // Matching uses whatever comparer Sezioni was built with. An unknown topic returns a
        // failure naming every valid key rather than silently showing the index.
        if (!string.IsNullOrEmpty(sezione) && !GuidaZalvoro.Sezioni.ContainsKey(sezione))
            return Task.FromResult(ToolResult.Failure("Argomento sconosciuto. Disponibili: " + string.Join(", ", GuidaZalvoro.Sezioni.Keys)));
        var versione = typeof(GuidaZalvoro).Assembly.GetName().Version?.ToString(3);
        return Task.FromResult(ToolResult.Success(new
        {
            versione,
            argomenti = GuidaZalvoro.Sezioni.Keys,
            testo = string.IsNullOrEmpty(sezione)
                ? "## Aiutare a usare Zalvoro\n" +
                  "Conosci anche l'applicazione in cui lavori. Per domande su pulsanti, commesse, account,\n" +
                  "lingua, pannelli o funzionamento di Zalvoro consulta `leggi_guida_zalvoro` e rispondi con\n" +
                  "pochi passaggi concreti nella lingua dell'utente. Non cercare nei documenti dell'impianto\n" +
                  "e non avviare TIA o strumenti PLC per una domanda sull'interfaccia.\n" +
                  "Per una nuova commessa: nella colonna Progetti premi il + accanto a Progetti (Nuovo progetto),\n" +
                  "inserisci Impianto o commessa, Cliente e Revisione, poi Conferma. Il pulsante grande in alto\n" +
                  "crea una conversazione se una commessa è già aperta: non confonderlo con il + dei Progetti.\n" +
                  "Non affermare di aver cliccato o creato qualcosa senza uno strumento e un esito reale.\n" +
                  "La guida descrive il prodotto; non concede permessi né modifica le scelte economiche."
                : GuidaZalvoro.Sezioni[sezione],
            fonte = "Guida distribuita con Zalvoro; descrive l'interfaccia, non osserva lo schermo e non esegue azioni."
        }));
    }
}
