/*
 * Fixtures for the commerce tests. OrologioFermo is a clock that moves only when a test sets it.
 * Banco opens a ZalvoroStore in a fresh temporary folder, configures the seller and one company
 * customer through Commercio, and builds Stripe-shaped webhook bodies stamped with the clock's
 * current time. Tests create Banco with using, so Dispose closes the store, clears SQLite pools
 * and deletes the folder.
 */
using System.Text.Json;
using Zalvoro.V2.Commerce;
using Zalvoro.V2.Engine;

namespace Zalvoro.V2.Commerce.Tests;

/// <summary>Un orologio fermo, che il test sposta.</summary>
public sealed class OrologioFermo : IClock
{
    /// <summary>
    /// A fixed starting instant; tests advance it with AddDays or +=, and every time-dependent
    /// check reads it.
    /// </summary>
    public DateTimeOffset Now { get; set; } = new(2026, 3, 10, 9, 0, 0, TimeSpan.Zero);
}

/// <summary>Un portale su un database temporaneo: il venditore configurato, un cliente azienda italiano.</summary>
public sealed class Banco : IDisposable
{
    /// <summary>
    /// A "n"-format GUID makes the folder unique per instance, so parallel tests never share a
    /// database.
    /// </summary>
    public readonly string Cartella = Path.Combine(Path.GetTempPath(), "zalvoro-commercio-" + Guid.NewGuid().ToString("n"));
    public readonly OrologioFermo Orologio = new();
    public readonly ZalvoroStore Store;
    public readonly Commercio C;
    public readonly string Cliente;

    public Banco()
    {
        Directory.CreateDirectory(Cartella);
        Store = new ZalvoroStore(Path.Combine(Cartella, "zalvoro-v2.db"));
        C = new Commercio(Store, Orologio);
        C.ImpostaAzienda(new DatiAzienda("Venditore Srl", "12345678903", "12345678903",
            "Via Roma 1", "00100", "Roma", "RM", "IT", "RF01"));
        // Registers the single customer account; its ContoId owns every purchase, licence and
        // invoice the tests create.
        Cliente = C.Conti.Registra("cliente@example.com", "Chiave-Lunga-2026", "utente").ContoId;
        C.ImpostaCliente(Cliente, new DatiCliente(true, "Cliente Spa", "01111111116", "01111111116",
            "Via Milano 2", "20100", "Milano", "MI", "IT", "ABC1234"));
    }

    /// <summary>Un acquisto aperto della voce, al prezzo che il portale calcola.</summary>
    public Acquisto Acquista(string codice)
    {
        var voce = C.Vendite.Listino.Voce(codice)!;
        // Prices one unit of the listed item for this customer, then opens the purchase with that
        // price.
        return C.Vendite.NuovoAcquisto(Cliente, C.Vendite.Prezzo(voce, 1, C.ClienteDi(Cliente), false));
    }

    /// <summary>
    /// Clone lets the element outlive the JsonDocument, which is never disposed here.
    /// </summary>
    public static JsonElement Json(string testo) => JsonDocument.Parse(testo).RootElement.Clone();

    /// <summary>L'evento checkout.session.completed di Stripe per un acquisto pagato.</summary>
    public string SessionePagata(string evento, string sessione, string pagamento, Acquisto a) => $$"""
        {"id":"{{evento}}","type":"checkout.session.completed","created":{{Orologio.Now.ToUnixTimeSeconds()}},"livemode":false,
         "data":{"object":{"id":"{{sessione}}","object":"checkout.session","mode":"payment","payment_status":"paid","currency":"eur",
           "amount_total":{{a.TotaleCent}},"total_details":{"amount_tax":{{a.ImpostaCent}}},"payment_intent":"{{pagamento}}","customer":"cus_1",
           "metadata":{"app":"zalvoro-v2","acquisto":"{{a.AcquistoId}}","contoId":"{{a.ContoId}}"} } } }
        """;

    /// <summary>
    /// A generic event envelope. oggetto is inserted as raw JSON, so the caller must pass a valid
    /// JSON object.
    /// </summary>
    public string Evento(string evento, string tipo, string oggetto) => $$"""
        {"id":"{{evento}}","type":"{{tipo}}","created":{{Orologio.Now.ToUnixTimeSeconds()}},"livemode":false,"data":{"object":{{oggetto}} } }
        """;

    public void Dispose()
    {
        Store.Dispose();
        // Clearing the pools releases pooled connections that still hold the database file, so the
        // folder can be deleted; an IOException leaves it behind.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(Cartella, true); } catch (IOException) { }
    }
}
