using System.Net.Http.Json;
using System.Text;
using Quaravia.Tunnel;

namespace Zalvoro.V2.Local.Tests;

public class AssistenzaTests
{
    [Fact]
    public async Task IlPonte_IncrociaPostazioneETecnico_ERifiutaUnCodiceSbagliato()
    {
        await using var s = await ServizioAvviato.AvviaAsync("--Zalvoro:Modalita=Portale");
        var credenziali = new { email = "tecnico.rossi@example.com", password = "Parola-Segreta-2026" };
        (await s.Http.PostAsJsonAsync("/api/registrazione", credenziali)).EnsureSuccessStatusCode();
        (await s.Http.PostAsJsonAsync("/api/accesso", credenziali)).EnsureSuccessStatusCode();
        var gettone = s.Cookies.GetCookies(s.Http.BaseAddress!)["zalvoro_sessione"]!.Value;
        using var tempo = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var ct = tempo.Token;

        await using var sportello = await SportelloPostazione.ApriAsync(s.Http.BaseAddress!, "linea-1", ct);
        Assert.Equal(9, sportello.Codice.Length);
        var attesa = sportello.AttendiTecnicoAsync(ct);

        var sbagliato = sportello.Codice == "000000000" ? "000000001" : "000000000";
        await Assert.ThrowsAsync<PonteException>(() => IngressoTecnico.EntraAsync(s.Http.BaseAddress!, gettone, sbagliato, ct));

        var tecnico = await IngressoTecnico.EntraAsync(s.Http.BaseAddress!, gettone, sportello.Codice, ct);
        var arrivo = await attesa;
        Assert.Equal("tecnico.rossi@example.com", arrivo.Tecnico);
        Assert.Equal("linea-1", tecnico.Postazione);

        await tecnico.Trasporto.InviaAsync(Encoding.UTF8.GetBytes("dal tecnico"), ct);
        Assert.Equal("dal tecnico", Encoding.UTF8.GetString((await arrivo.Trasporto.RiceviAsync(ct))!));
        await arrivo.Trasporto.InviaAsync(Encoding.UTF8.GetBytes("dalla postazione"), ct);
        Assert.Equal("dalla postazione", Encoding.UTF8.GetString((await tecnico.Trasporto.RiceviAsync(ct))!));
        await tecnico.Trasporto.DisposeAsync();
        await arrivo.Trasporto.DisposeAsync();
    }
}
