/*
 * Reads a server-sent event stream, joining «data:» lines into one JSON event at each blank line.
 * It forwards every event except tool-call items with a renumbered sequence_number. It keeps the
 * response.completed or response.incomplete payload as the receipt. When the stream ends it checks
 * the tool calls in the receipt and fills _trattenuti with the receipt's terminal and tool-call
 * events. ConcludiAsync must run after LeggiAsync to send these, and it continues the same
 * numbering, since both share _sequenza.
 */
using System.Text;
using System.Text.Json.Nodes;

namespace Zalvoro.V2.Local;

/// <summary>
/// Il flusso eventi di OpenAI, inoltrato evento per evento con sequence_number rinumerato.
/// Le chiamate agli strumenti e la conclusione restano in coda fino a <see cref="ConcludiAsync"/>.
/// </summary>
public sealed class FlussoOpenAi
{
    /// <summary>
    /// Both limits count decoded characters, not bytes: 2,097,152 for the pending line plus event
    /// data, and 67,108,864 for the whole stream.
    /// </summary>
    private const int MassimoEvento = 2 * 1024 * 1024;
    private const long MassimoFlusso = 64L * 1024 * 1024;

    /// <summary>Inoltra gli eventi del flusso e restituisce la ricevuta finale.</summary>
    public async Task<JsonObject> LeggiAsync(
        Stream stream,
        Func<JsonObject, Task> invia,
        CancellationToken ct)
    {
        // leaveOpen keeps the caller's stream undisposed. A byte order mark, if present, overrides
        // UTF-8.
        using var lettore = new StreamReader(stream, Encoding.UTF8, true, 4096, leaveOpen: true);
        var dati = new StringBuilder();
        JsonObject? conclusione = null;
        long totale = 0;
        // Holds the ids of items announced as tool calls, so their later delta events can be
        // suppressed by item_id.
        var strumenti = new HashSet<string>(StringComparer.Ordinal);
        var blocco = new char[4096];
        var riga = new StringBuilder();

        // Handles one complete line. A trailing '\r' is dropped for CRLF streams, and a blank line
        // ends the event. Lines other than «data:» (event:, id:, comments) are ignored.
        async Task Evento()
        {
            var linea = riga.ToString().TrimEnd('\r');
            riga.Clear();
            if (linea.Length == 0)
            {
                await CompletaAsync();
                return;
            }

            if (linea.StartsWith("data:", StringComparison.Ordinal))
            {
                if (dati.Length > 0)
                {
                    dati.Append('\n');
                }

                // Several data lines in one event are joined with '\n'. TrimStart removes all
                // leading whitespace, not just one space.
                dati.Append(linea.AsSpan(5).TrimStart());
            }
        }

        while (true)
        {
            var letti = await lettore.ReadAsync(blocco.AsMemory(), ct);
            if (letti <= 0)
            {
                break;
            }

            totale += letti;
            if (totale > MassimoFlusso)
            {
                throw new System.Text.Json.JsonException("Flusso AI troppo grande.");
            }

            for (var i = 0; i < letti; i++)
            {
                if (blocco[i] == '\n')
                {
                    await Evento();
                }
                else
                {
                    riga.Append(blocco[i]);
                }

                // Checked after every character, so an oversized event fails as soon as it passes
                // the limit.
                if (riga.Length + dati.Length > MassimoEvento)
                {
                    throw new System.Text.Json.JsonException("Evento AI troppo grande.");
                }
            }
        }

        // A last line without a newline is still processed, and CompletaAsync then flushes an
        // event that was never closed by a blank line.
        if (riga.Length > 0)
        {
            await Evento();
        }

        await CompletaAsync();
        if (conclusione is null)
        {
            throw new System.Text.Json.JsonException("Flusso AI interrotto senza ricevuta finale.");
        }
        if (conclusione["output"] is not JsonArray elementi)
        {
            throw new System.Text.Json.JsonException("Output della ricevuta AI mancante.");
        }

        // Each function_call or custom_tool_call needs a unique, non-blank id, a call_id and a
        // name, plus a string in arguments or input (which may be empty). Two items both with id
        // fc_1 fail on the second Add.
        var chiamate = new HashSet<string>(StringComparer.Ordinal);
        foreach (var elemento in elementi.OfType<JsonObject>().Where(i =>
                     i["type"]?.GetValue<string>() is "function_call" or "custom_tool_call"))
        {
            var id = elemento["id"]?.GetValue<string>();
            if (string.IsNullOrWhiteSpace(id) || !chiamate.Add(id) ||
                string.IsNullOrWhiteSpace(elemento["call_id"]?.GetValue<string>()) ||
                string.IsNullOrWhiteSpace(elemento["name"]?.GetValue<string>()) ||
                elemento[elemento["type"]!.GetValue<string>() == "function_call" ? "arguments" : "input"]?.GetValue<string>() is null)
            {
                throw new System.Text.Json.JsonException("Chiamata di strumento nella ricevuta AI non valida.");
            }
        }

        // Only events from AnthropicResponses.Eventi that are terminal or belong to a validated
        // call are kept, so the tool events sent later come from the receipt and not from the
        // stream.
        foreach (var evento in AnthropicResponses.Eventi(conclusione))
        {
            var tipo = evento["type"]!.GetValue<string>();
            var idEvento = evento["item"]?["id"]?.GetValue<string>() ?? evento["item_id"]?.GetValue<string>();
            if (tipo is "response.completed" or "response.incomplete" || idEvento is not null && chiamate.Contains(idEvento))
            {
                _trattenuti.Add(evento);
            }
        }

        return conclusione;

        async Task CompletaAsync()
        {
            if (dati.Length == 0)
            {
                return;
            }

            var testo = dati.ToString();
            dati.Clear();
            // The [DONE] sentinel is skipped before the after-conclusion check, so it may follow
            // the receipt.
            if (testo.Trim() == "[DONE]")
            {
                return;
            }
            if (conclusione is not null)
            {
                throw new System.Text.Json.JsonException("Eventi dopo la conclusione AI.");
            }

            var evento = JsonNode.Parse(testo) as JsonObject
                         ?? throw new System.Text.Json.JsonException("Evento AI non valido.");
            var tipo = evento["type"]?.GetValue<string>()
                       ?? throw new System.Text.Json.JsonException("Tipo evento AI mancante.");
            // An error, failed or cancelled event aborts reading, so no receipt or held events are
            // produced.
            if (tipo is "error" or "response.failed" or "response.cancelled")
            {
                throw new System.Text.Json.JsonException("Il flusso AI non si è concluso.");
            }

            if (tipo is "response.completed" or "response.incomplete")
            {
                conclusione = evento["response"] as JsonObject
                              ?? throw new System.Text.Json.JsonException("Ricevuta AI mancante.");
                // The payload status must match the event type, for example response.completed
                // with status "completed".
                if (conclusione["status"]?.GetValue<string>() != (tipo == "response.completed" ? "completed" : "incomplete"))
                {
                    throw new System.Text.Json.JsonException("Stato della ricevuta AI incoerente.");
                }

                return;
            }

            var item = evento["item"];
            // The id comes from item.id for item events and from item_id for deltas. When both are
            // absent it is "".
            var item_id = item?["id"]?.GetValue<string>() ?? evento["item_id"]?.GetValue<string>() ?? "";
            var itemType = item?["type"]?.GetValue<string>();
            if (itemType is "function_call" or "custom_tool_call")
            {
                strumenti.Add(item_id);
            }

            // Events of tool-call items and any response.function_call… or
            // response.custom_tool_call… event are held back, never forwarded during reading.
            if (strumenti.Contains(item_id) || tipo.StartsWith("response.function_call", StringComparison.Ordinal) ||
                tipo.StartsWith("response.custom_tool_call", StringComparison.Ordinal))
            {
                return;
            }

            evento["sequence_number"] = _sequenza++;
            await invia(evento);
        }
    }

    /// <summary>Gli strumenti sono finiti: gli eventi trattenuti e la fine del flusso arrivano ora.</summary>
    public async Task ConcludiAsync(Func<JsonObject, Task> invia)
    {
        // Numbering continues after the forwarded events: after 0 to 4 were sent, the held events
        // get 5, 6 and so on.
        foreach (var evento in _trattenuti)
        {
            evento["sequence_number"] = _sequenza++;
            await invia(evento);
        }

        _trattenuti.Clear();
    }

    /// <summary>
    /// Filled by LeggiAsync and emptied by ConcludiAsync. With _sequenza, this is the state shared
    /// by the two calls.
    /// </summary>
    private readonly List<JsonObject> _trattenuti = [];
    private int _sequenza;
}
