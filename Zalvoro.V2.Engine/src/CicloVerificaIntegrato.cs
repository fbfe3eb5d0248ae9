/*
 * Turns a task's event log into a verification summary without running anything again. Leggi walks
 * the events once and pairs each failure, uncertain outcome and completion with its earlier
 * request by call id and tool name. Chiave groups failures by the identity of the call, so that a
 * later success of the same call can close them. EsitoEsplicito reads a pass or fail only from
 * fields the tool declared, and the final state is chosen by a fixed priority among whatever
 * remains open.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Engine;

/// <summary>Decisione del ciclo di verifica senza rieseguire effetti esterni.</summary>
public sealed record PassoCicloVerifica(long Sequenza, string Strumento, string Stato);

/// <summary>
/// Esito dell'unico capitolo che collega letture, modifiche, verifiche e compilazioni.
/// Non usa euristiche testuali: correla solo chiamate e risultati dichiarati.
/// </summary>
public sealed record RiscontroCicloVerifica(
    string Stato,
    IReadOnlyList<PassoCicloVerifica> FallimentiAperti,
    IReadOnlyList<PassoCicloVerifica> EsitiIncerti,
    IReadOnlyList<PassoCicloVerifica> Modifiche,
    IReadOnlyList<PassoCicloVerifica> Verifiche,
    bool ProvaFunzionale,
    string Nota);

/// <summary>Projector deterministico del capitolo mutevole «Ciclo di verifica».</summary>
public static class CicloVerifica
{
    public static RiscontroCicloVerifica Leggi(IReadOnlyList<TaskEvent> eventi, int quanti = 12)
    {
        // The limit is forced into 1..40, so 0 becomes 1 and 100 becomes 40. It trims only the
        // modifications and verifications, keeping the most recent.
        quanti = Math.Clamp(quanti, 1, 40);
        var richieste = new Dictionary<string, ToolCallRequestedPayload>();
        var fallimenti = new Dictionary<string, PassoCicloVerifica>();
        var incerti = new List<PassoCicloVerifica>();
        var modifiche = new List<PassoCicloVerifica>();
        var verifiche = new List<PassoCicloVerifica>();
        long ultimaModifica = 0, ultimaVerificaPositiva = 0;

        foreach (var ev in eventi)
        {
            if (ev.Kind == TaskEventKind.ToolCallRequested)
            {
                var richiesta = ev.Payload<ToolCallRequestedPayload>();
                // A later request that reuses the same call id replaces the earlier one, so
                // outcomes pair with the latest request.
                richieste[richiesta.CallId] = richiesta;
            }
            else if (ev.Kind == TaskEventKind.ToolCallFailed)
            {
                var p = ev.Payload<ToolCallFailedPayload>();
                // Events with no matching request, or naming a different tool, are ignored.
                if (richieste.TryGetValue(p.CallId, out var richiesta) && richiesta.ToolName == p.ToolName)
                    fallimenti[Chiave(richiesta)] = new PassoCicloVerifica(ev.Seq, p.ToolName, "strumento_fallito");
            }
            else if (ev.Kind == TaskEventKind.ToolCallIndeterminate)
            {
                var p = ev.Payload<ToolCallIndeterminatePayload>();
                if (richieste.TryGetValue(p.CallId, out var richiesta) && richiesta.ToolName == p.ToolName)
                    incerti.Add(new PassoCicloVerifica(ev.Seq, p.ToolName,
                        p.Effect is EffectClass.ReadOnlyAnalysis or EffectClass.RuntimeRead
                            ? "lettura_interrotta_rileggibile_con_permessi_correnti"
                            : "esito_incerto_non_ripetere"));
            }
            else if (ev.Kind == TaskEventKind.ToolCallCompleted)
            {
                var p = ev.Payload<ToolCallCompletedPayload>();
                if (!richieste.TryGetValue(p.CallId, out var richiesta) || richiesta.ToolName != p.ToolName) continue;
                var chiave = Chiave(richiesta);
                // A true result closes any open failure for this key, and a false one opens a
                // negative verification. With no declared outcome, only a plain tool failure is
                // closed. For example, a call that fails and later completes without an outcome
                // field clears its failure, but one that returned superata:false stays open.
                var esito = EsitoEsplicito(p.ResultJson);
                if (esito is false)
                    fallimenti[chiave] = new PassoCicloVerifica(ev.Seq, p.ToolName, "verifica_negativa");
                else if (fallimenti.TryGetValue(chiave, out var precedente)
                         && (esito is true || precedente.Stato == "strumento_fallito"))
                    fallimenti.Remove(chiave);

                if (esito is bool riuscito)
                {
                    verifiche.Add(new PassoCicloVerifica(ev.Seq, p.ToolName,
                        riuscito ? "positiva_nel_registro" : "negativa_nel_registro"));
                    if (riuscito) ultimaVerificaPositiva = ev.Seq;
                }

                // Only completed writes count as modifications, and tools accepted by
                // Assensi.EUnComando are left out.
                if (richiesta.Effect is EffectClass.LocalWrite or EffectClass.EngineeringWrite
                    && !Assensi.EUnComando(richiesta.ToolName))
                {
                    modifiche.Add(new PassoCicloVerifica(ev.Seq, p.ToolName, "modifica_conclusa"));
                    ultimaModifica = ev.Seq;
                }
            }
        }

        // The first rule that matches wins. For example, a modification completed at sequence 10
        // after the last positive verification at 7, with no failure or blocking uncertainty,
        // gives modifiche_da_riverificare.
        var stato = incerti.Any(x => x.Stato == "esito_incerto_non_ripetere") ? "riscontrare_esiti_incerti"
            : fallimenti.Count > 0 ? "correggere_fallimenti"
            : ultimaModifica > ultimaVerificaPositiva ? "modifiche_da_riverificare"
            : incerti.Count > 0 ? "letture_da_ripetere_con_permessi_correnti"
            : ultimaVerificaPositiva > 0 ? "verifiche_presenti_da_correlare" : "nessuna_verifica_esplicita";
        // ProvaFunzionale is always false here, and the list of uncertain outcomes is returned in
        // full.
        return new RiscontroCicloVerifica(stato, fallimenti.Values.OrderBy(x => x.Sequenza).ToArray(), incerti, modifiche.TakeLast(quanti).ToArray(), verifiche.TakeLast(quanti).ToArray(), false,
            "Riepilogo dell'attività corrente: le prove positive restano da correlare a criterio, bersaglio e revisione. Letture, testo dell'agente e assenza di errori non provano correttezza funzionale. Per engineering usa anche verifica_consegna_engineering; per apprendere usa leggi_prove_correzione. Nessun invio o ripetizione eseguiti.");
    }

    private static bool? EsitoEsplicito(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            // Only a JSON object can declare an outcome; arrays, scalars and malformed text all
            // give null.
            if (document.RootElement.ValueKind != JsonValueKind.Object) return null;
            var root = document.RootElement;
            // superata is read before pass, and only a real JSON boolean counts, so "pass": "yes"
            // is ignored.
            foreach (var nome in new[] { "superata", "pass" })
                if (root.TryGetProperty(nome, out var dichiarato)
                    && dichiarato.ValueKind is JsonValueKind.True or JsonValueKind.False)
                    return dichiarato.GetBoolean();
            // Un conteggio, da solo, non nomina un bersaglio o un criterio.
            return root.TryGetProperty("errori", out var errori) && errori.ValueKind == JsonValueKind.Number
                   && errori.TryGetInt32(out var n) && n >= 0 ? n == 0 : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// The same tool, target fingerprint and byte-identical argument JSON give the same key, so
    /// reordered or reformatted arguments hash differently.
    /// </summary>
    private static string Chiave(ToolCallRequestedPayload r) =>
        r.ToolName + ":" + r.TargetFingerprint + ":"
        + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(r.ArgumentsJson)));
}
