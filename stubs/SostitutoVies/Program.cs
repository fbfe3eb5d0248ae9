// Sta al posto del VIES della Commissione europea (l'interfaccia REST «check-vat-number») per le prove e le
// esecuzioni locali del portale, su 127.0.0.1. Risponde da un registro piccolo, un file di testo con una partita
// IVA per riga («IT01111111116 Cliente Spa»): un numero nel registro è valido, ogni altro no.
//
// Avvio: SostitutoVies [--porta N] [--registro FILE]  (oppure SOSTITUTO_VIES_PORTA e SOSTITUTO_VIES_REGISTRO).
// Il portale lo usa con Zalvoro:Vies:Indirizzo=http://127.0.0.1:N
using System.Globalization;

string? Opzione(string nome, string variabile) =>
    args.SkipWhile(a => a != nome).Skip(1).FirstOrDefault() ?? Environment.GetEnvironmentVariable(variabile);

var porta = int.Parse(Opzione("--porta", "SOSTITUTO_VIES_PORTA") ?? "0", CultureInfo.InvariantCulture);
var registro = Opzione("--registro", "SOSTITUTO_VIES_REGISTRO");

var costruttore = WebApplication.CreateBuilder(new WebApplicationOptions { Args = [] });
costruttore.Logging.SetMinimumLevel(LogLevel.Warning);
var app = costruttore.Build();
app.Urls.Add($"http://127.0.0.1:{porta}");

// Il registro si rilegge a ogni domanda, così una prova può aggiungere un numero mentre il sostituto gira.
Dictionary<string, string> Registro()
{
    var voci = new Dictionary<string, string>(StringComparer.Ordinal);
    if (registro is null || !File.Exists(registro)) return voci;
    foreach (var riga in File.ReadAllLines(registro))
    {
        var pezzi = riga.Trim().Split(' ', 2, StringSplitOptions.TrimEntries);
        if (pezzi[0].Length > 2 && !pezzi[0].StartsWith('#'))
            voci[pezzi[0].ToUpperInvariant()] = pezzi.Length > 1 ? pezzi[1] : "---";
    }
    return voci;
}

app.MapPost("/check-vat-number", (Domanda d) =>
{
    var paese = (d.countryCode ?? "").Trim().ToUpperInvariant();
    var numero = (d.vatNumber ?? "").Trim().ToUpperInvariant();
    if (paese.Length != 2 || numero.Length == 0)
        return Results.Json(new { countryCode = paese, vatNumber = numero, valid = false, userError = "INVALID_INPUT" });
    var trovato = Registro().TryGetValue(paese + numero, out var nome);
    return Results.Json(new
    {
        countryCode = paese, vatNumber = numero, requestDate = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture),
        valid = trovato, userError = trovato ? "VALID" : "INVALID", name = trovato ? nome : "---", address = "---",
    });
});

app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine("SostitutoVies in ascolto su " + string.Join(", ", app.Urls)));
app.Run();

sealed record Domanda(string? countryCode, string? vatNumber);
