using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Zalvoro.V2.Core;
using Zalvoro.V2.Local;

namespace Zalvoro.V2.Local.Tests;

public class ConversazioniTests
{
    /// <summary>
    /// Il progetto e la conversazione nascono come li crea il terminale, nel registro del servizio;
    /// il messaggio mandato alla rotta della conversazione si ferma al cancello con le sue parole, e
    /// nessuna attività viene aperta. Anche gli eventi della conversazione restano dietro al cancello.
    /// </summary>
    [Fact]
    public async Task SenzaLicenza_IlMessaggioAllaConversazioneSiFermaAlCancelloSenzaAprireAttivita()
    {
        await using var s = await ServizioAvviato.AvviaAsync();
        var w = s.App.Services.GetRequiredService<Workbench>();
        var (progetto, _) = await w.CreaProgettoAsync("Linea 4", "ACME", "1", false, default, null);
        var conversazione = w.Store.CreateConversation(
            new Conversation(Guid.NewGuid().ToString("n"), progetto.ProjectId, "Collaudo", w.Clock.Now));

        var risposta = await s.Http.PostAsJsonAsync($"/api/conversazioni/{conversazione.ConversationId}/messaggi",
            new { testo = "avvia la pompa", progettoId = progetto.ProjectId });

        Assert.Equal(HttpStatusCode.PaymentRequired, risposta.StatusCode);
        var rifiuto = await Assert.ThrowsAsync<LavoroNonConsentito>(() => w.Cancello.ControllaAsync(progetto.ProjectId, default));
        var corpo = await risposta.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(rifiuto.Rifiuto.Messaggio, corpo.GetProperty("error").GetString());
        Assert.Equal(rifiuto.Rifiuto.Caso, corpo.GetProperty("rifiuto").GetProperty("caso").GetString());
        Assert.Empty(w.Store.ListTasks(conversazione.ConversationId));
        Assert.Equal(HttpStatusCode.PaymentRequired,
            (await s.Http.GetAsync($"/api/conversazioni/{conversazione.ConversationId}/eventi")).StatusCode);
    }
}
