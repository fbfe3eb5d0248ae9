/*
 * Handles the /conoscenza command, which turns automatic participation on or off, lists the open
 * project's knowledge drafts, or sends one draft to the portal by hand. Sending goes in a fixed
 * order: show the draft text, check the portal address, get the user's confirmation, read the
 * credentials, log in, then hand the draft to CondividiAsync with a callback that posts it. A
 * private HttpClient carries the login, the post and the logout. The token lives outside the try,
 * so the finally block logs out with whatever token was obtained, null included, and uses
 * CancellationToken.None.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Zalvoro.V2.Core;
using Zalvoro.V2.Local;

namespace Zalvoro.V2.Cli;

public sealed partial class Chat
{
    /// <summary>
    /// /conoscenza: «attiva» o «disattiva» la partecipazione automatica; «stato» (senza argomenti)
    /// dice la scelta e le bozze del progetto aperto; «invia id» manda una bozza alla revisione del
    /// portale, dopo averla mostrata e fatta confermare.
    /// </summary>
    private async Task Conoscenza(Comando c, CancellationToken ct)
    {
        // No argument means "stato". The verb is lower-cased, so "ATTIVA" matches, and "on" and
        // "off" are accepted as aliases.
        switch ((c.Arg(0) ?? "stato").ToLowerInvariant())
        {
            case "attiva" or "on":
                await ConfiguraConoscenza("attiva", ct);
                return;
            case "disattiva" or "off":
                await ConfiguraConoscenza("disattiva", ct);
                return;
            case "stato":
                // Null is passed instead of a verb when showing the status.
                await ConfiguraConoscenza(null, ct);
                // Drafts belong to a project, so with none open only the participation choice is
                // shown.
                if (_progetto == null) return;
                var bozze = _wb.Conoscenza.Bozze(_progetto.ProjectId);
                if (bozze.Count == 0) { _term.Riga(_p.Tinta(Grigio, "  nessuna bozza di conoscenza in questo progetto")); return; }
                // Each line is cut to the width minus the id minus 6, which covers the four spaces
                // around the id plus a margin. For example, width 80 with an 8-character id leaves
                // 66 characters. The "· inviata" mark is added before the cut, so a narrow
                // terminal can hide it.
                foreach (var b in bozze)
                    _term.Riga($"  {b.Id}  " + _p.Tinta(Grigio, Testo.Tronca($"{b.Lezione.Prodotto} {b.Lezione.Versione} · {b.Lezione.Problema}"
                        + (string.IsNullOrEmpty(b.ContributoId) ? "" : " · inviata"), _term.Larghezza - b.Id.Length - 6)));
                _term.Riga(_p.Tinta(Grigio, "  /conoscenza invia <id> per mandarne una alla revisione"));
                return;
            case "invia":
                await InviaBozza(c.Arg(1), ct);
                return;
            default:
                Avviso("Serve: /conoscenza [attiva|disattiva|stato|invia id]");
                return;
        }
    }

    /// <summary>Invio manuale di una bozza: il testo si mostra, si conferma, poi si entra nel portale
    /// e si manda; la ricevuta deve corrispondere al testo inviato.</summary>
    private async Task InviaBozza(string? id, CancellationToken ct)
    {
        if (_progetto == null) { Avviso("Nessun progetto aperto."); return; }
        if (string.IsNullOrWhiteSpace(id)) { Avviso("Serve: /conoscenza invia <id>"); return; }
        // The id is looked up only among the open project's drafts, so an id from another project
        // is reported as not found.
        var bozza = _wb.Conoscenza.Bozze(_progetto.ProjectId).FirstOrDefault(b => b.Id == id);
        if (bozza == null) { Avviso("Bozza non trovata in questa commessa."); return; }
        var l = bozza.Lezione;
        _term.Riga("");
        foreach (var (nome, valore) in new[] { ("categoria", l.Categoria), ("prodotto", l.Prodotto + " " + l.Versione),
                     ("problema", l.Problema), ("soluzione", l.Soluzione), ("verifica", l.Verifica) })
            foreach (var r in Testo.AMandare(nome + ": " + valore, _term.Larghezza - 4)) _term.Riga("  " + r);
        var portale = _wb.Options.Portale;
        // This check runs before the confirmation and the credentials, so nothing is typed for a
        // portal that fails it.
        if (!IndirizzoDelPortale.Cifrato(portale)) { Avviso("Serve un portale HTTPS."); return; }
        var conferma = _term.LeggiRiga(_p.Tinta(Ambra, "  ho controllato il testo: niente dati riservati o personali. Lo invio alla revisione? [s/N] "));
        // Any answer that Affermativo does not accept aborts, including null at end of input.
        if (!Testo.Affermativo(conferma)) { _term.Riga(_p.Tinta(Grigio, "  non ho inviato niente")); return; }
        var email = _term.LeggiRiga("  email del portale: ");
        if (string.IsNullOrWhiteSpace(email)) return;
        var password = _term.LeggiSegreto("  password: ");
        if (password == null) return;

        // Redirects are not followed, so a 3xx answer to the post counts as non-success below.
        // Cookies are off because the session cookie is written by hand on the request.
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
        { Timeout = TimeSpan.FromSeconds(30) };
        var accesso = new AccessoDelTerminale(http, portale);
        string? token = null;
        try
        {
            var (gettone, motivo) = await accesso.AccediAsync(email.Trim(), password, ct);
            token = gettone;
            // A failed login still reaches the finally block, which then logs out with a null
            // token.
            if (token == null) { Avviso(motivo); return; }
            var ricevuta = await _wb.Conoscenza.CondividiAsync(_progetto.ProjectId, bozza.Id, bozza.Impronta, true, async (lezione, t) =>
            {
                using var req = new HttpRequestMessage(HttpMethod.Post, portale.TrimEnd('/') + "/api/conoscenza/contributi");
                req.Headers.Add("Cookie", "zalvoro_sessione=" + token);
                req.Content = JsonContent.Create(new { lezione, consenso = true, versioneConsenso = "conoscenza-2026-09-26" }, options: JsonOpts.Default);
                using var risposta = await http.SendAsync(req, t);
                // Any non-success status, redirects included, becomes a ConoscenzaException, and
                // its message is what the user sees.
                if (!risposta.IsSuccessStatusCode)
                    throw new ConoscenzaException("Contributo non confermato dal portale. Verifica l'accesso e riprova; un invio ripetuto non crea duplicati.");
                // A body that deserializes to null is reported as an unreadable receipt.
                return JsonSerializer.Deserialize<ContributoConoscenza>(await risposta.Content.ReadAsStringAsync(t), JsonOpts.Default)
                    ?? throw new ConoscenzaException("Ricevuta non leggibile.");
            }, ct);
            _term.Riga(_p.Tinta(Verde, $"  inviata: contributo {ricevuta.Id} · {ricevuta.Stato}"));
        }
        catch (Exception e) when (e is ConoscenzaException or HttpRequestException or TaskCanceledException)
        {
            // Only these three exception types are caught. A timeout arrives as
            // TaskCanceledException and gets the generic retry message.
            Avviso(e is ConoscenzaException ? e.Message : "Risposta del portale non ricevuta. Puoi riprovare lo stesso contributo senza duplicarlo.");
        }
        finally { await accesso.EsciAsync(token, CancellationToken.None); }
    }
}
