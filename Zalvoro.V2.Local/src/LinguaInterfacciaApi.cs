using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Zalvoro.V2.Local;

/// Espone all'interfaccia la sua lingua e la disposizione dei pannelli.
///
/// I valori vivono nei file della cartella dei dati, dove restano anche tra un
/// riavvio e l'altro: qui non si tiene copia, per non averne due.
public static class LinguaInterfacciaApi
{
    public static void MappaLinguaInterfaccia(this Microsoft.AspNetCore.Builder.WebApplication app)
    {
        app.MapGet("/api/interfaccia/disposizione", (Workbench w) =>
            Results.Json(DisposizioneInterfaccia.Leggi(w.Options.DataRoot)));

        app.MapPost("/api/interfaccia/disposizione", (Workbench w, LarghezzeInterfaccia richiesta) =>
        {
            if (!DisposizioneInterfaccia.Valida(richiesta))
                return Results.BadRequest();
            DisposizioneInterfaccia.Salva(w.Options.DataRoot, richiesta);
            return Results.Json(richiesta);
        });

        app.MapGet("/api/interfaccia/lingua", (Workbench w) =>
            Results.Json(new { lingua = LinguaInterfaccia.Leggi(w.Options.DataRoot) }));

        app.MapPost("/api/interfaccia/lingua", (Workbench w, SceltaLingua richiesta) =>
        {
            if (!LinguaInterfaccia.Supportate.Contains(richiesta.Lingua))
                return Results.BadRequest(new { messaggio = "Unsupported language." });

            LinguaInterfaccia.Salva(w.Options.DataRoot, richiesta.Lingua);
            return Results.Json(new { lingua = richiesta.Lingua });
        });
    }

    public sealed record SceltaLingua(string Lingua);
}
