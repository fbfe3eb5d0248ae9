/*
 * Serves an AI-facing tool that returns text from the built-in guide to the application.
 * ExecuteAsync reads an optional "argomento" string and checks it against the keys of
 * GuidaZalvoro.Sezioni. It returns that section's text, or a fixed introductory text when no topic
 * is given, along with the assembly version and the list of section keys. The constructor
 * registers the tool as read-only with that one parameter.
 */
using System.Text.Json;
using Zalvoro.V2.Core;
using Zalvoro.V2.Engine;

namespace Zalvoro.V2.Local;

/// <summary>Guida interna consultabile dall'IA come fonte fattuale per comandi, schermate e funzioni.</summary>
public sealed partial class GuidaZalvoroTool : IToolHandler
{
    /// <summary>
    /// Gives the same empty string for every project and argument set.
    /// </summary>
    public string TargetFingerprint(Project project, JsonElement arguments) => "";

    public Task<ToolResult> ExecuteAsync(ToolExecutionContext ctx, JsonElement a, CancellationToken ct)
    {
        // A missing or non-string "argomento" becomes "", and a string value is trimmed, so "
        // lingua " is looked up as "lingua".
        var specifica = a.TryGetProperty("argomento", out var x) && x.ValueKind == JsonValueKind.String
            ? x.GetString()?.Trim() : "";
        // Only a non-empty topic can fail, and the error lists every available key so the caller
        // can retry with a valid one.
        if (!string.IsNullOrEmpty(specifica) && !GuidaZalvoro.Sezioni.ContainsKey(specifica))
            return Task.FromResult(ToolResult.Failure("Argomento sconosciuto. Disponibili: " +
                string.Join(", ", GuidaZalvoro.Sezioni.Keys)));
        // An empty topic yields the built-in introduction; otherwise the key was already confirmed
        // by the ContainsKey check above.
        var testo = string.IsNullOrEmpty(specifica)
            ? "## Aiutare a usare Zalvoro\nConosci anche l'applicazione in cui lavori. Per domande su pulsanti, commesse, account,\n" +
              "lingua, pannelli o funzionamento di Zalvoro consulta `leggi_guida_zalvoro` e rispondi con\n" +
              "pochi passaggi concreti nella lingua dell'utente. Non cercare nei documenti dell'impianto\n" +
              "e non avviare TIA o strumenti PLC per una domanda sull'interfaccia.\n" +
              "Per una nuova commessa: nella colonna Progetti premi il + accanto a Progetti (Nuovo progetto),\n" +
              "inserisci Impianto o commessa, Cliente e Revisione, poi Conferma. Il pulsante grande in alto\n" +
              "crea una conversazione se una commessa è già aperta: non confonderlo con il + dei Progetti.\n" +
              "Non affermare di aver cliccato o creato qualcosa senza uno strumento e un esito reale.\n" +
              "La guida descrive il prodotto; non concede permessi né modifica le scelte economiche."
            : GuidaZalvoro.Sezioni[specifica];
        return Task.FromResult(ToolResult.Success(new {
            versione = typeof(GuidaZalvoro).Assembly.GetName().Version?.ToString(3),
            sezioni = GuidaZalvoro.Sezioni.Keys,
            testo,
            natura = "Guida distribuita con Zalvoro; descrive l'interfaccia, non osserva lo schermo e non esegue azioni."
        }));
    }

    /// <summary>
    /// The parameter's description names the accepted topics, and an empty value returns the index
    /// text.
    /// </summary>
    public GuidaZalvoroTool() => Definition = new(
        "leggi_guida_zalvoro",
        "Consulta la guida della versione installata di Zalvoro: nuova commessa, conversazioni, pulsanti, colonne, manuale, lingua, account e AI. Non compie azioni.",
        EffectClass.ReadOnly,
        [new("argomento","string","Facoltativo: commesse, conversazioni, documenti-plc, interfaccia, lingua-manuale, account-ai, permessi-memoria. Vuoto restituisce l'indice.",false)]);
}
