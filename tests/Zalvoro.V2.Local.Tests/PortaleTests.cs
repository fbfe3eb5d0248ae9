using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Zalvoro.V2.Local;

namespace Zalvoro.V2.Local.Tests;

/// <summary>
/// I sostituti di Stripe, del VIES e del server SMTP (stubs/), avviati una volta su porte libere di 127.0.0.1.
/// </summary>
public sealed class SostitutiAvviati : IDisposable
{
    private readonly List<Process> _processi = [];
    public string Stripe { get; }
    public string Vies { get; }
    public int PortaSmtp { get; }
    public string Posta { get; } = Directory.CreateTempSubdirectory("zalvoro-posta-").FullName;
    public string RegistroVies { get; } = Path.GetTempFileName();
    /// <summary>
    /// The same secret is configured in every portal from PortaleAsync, and AvvisaPagatoAsync signs
    /// webhooks with it.
    /// </summary>
    public const string SegretoWebhook = "whsec_segreto_delle_prove";

    public SostitutiAvviati()
    {
        File.WriteAllText(RegistroVies, "DE123456789 Kunde GmbH\n");
        Stripe = Avvia("SostitutoStripe", @"(http://127\.0\.0\.1:\d+/v1)", "--porta", "0");
        Vies = Avvia("SostitutoVies", @"(http://127\.0\.0\.1:\d+)", "--porta", "0", "--registro", RegistroVies);
        PortaSmtp = int.Parse(Avvia("SostitutoSmtp", @"127\.0\.0\.1:(\d+)", "--porta", "0", "--cartella", Posta));
    }

    private string Avvia(string nome, string modello, params string[] argomenti)
    {
        var avvio = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
        avvio.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, nome + ".dll"));
        foreach (var a in argomenti) avvio.ArgumentList.Add(a);
        var processo = Process.Start(avvio)!;
        _processi.Add(processo);
        // Reads standard output line by line until a line matches; if output ends first, the
        // process is treated as not started and the constructor throws.
        while (processo.StandardOutput.ReadLine() is { } riga)
            if (Regex.Match(riga, modello) is { Success: true } m) return m.Groups[1].Value;
        throw new InvalidOperationException(nome + " non è partito.");
    }

    /// <summary>Il portale con i sostituti: posta, VIES e Stripe (chiave di prova, segreto del webhook).</summary>
    public Task<ServizioAvviato> PortaleAsync() => ServizioAvviato.AvviaAsync(
        "--Zalvoro:Modalita=Portale", "--Zalvoro:Smtp:Host=127.0.0.1", $"--Zalvoro:Smtp:Porta={PortaSmtp}",
        "--Zalvoro:Smtp:Tls=false", "--Zalvoro:Smtp:Mittente=portale@example.com", $"--Zalvoro:Vies:Indirizzo={Vies}",
        "--Zalvoro:Stripe:Chiave=sk_test_prove", $"--Zalvoro:Stripe:SegretoWebhook={SegretoWebhook}",
        $"--Zalvoro:Stripe:Indirizzo={Stripe}", "--Zalvoro:Stripe:RiconciliaOgniMinuti=0");

    /// <summary>Il testo semplice dell'ultima email arrivata al sostituto SMTP per quell'indirizzo.</summary>
    public string UltimaEmail(string a)
    {
        // Files are sorted by name and the last one whose first two lines hold the X-Destinatari
        // header with that address is taken; Last throws if none matches.
        var file = Directory.GetFiles(Posta, "*.eml").Order()
            .Last(f => File.ReadLines(f).Take(2).Any(r => r.StartsWith("X-Destinatari:") && r.Contains(a)));
        var testo = File.ReadAllText(file);
        // Extracts the base64 body of the text/plain part; its line breaks are removed before
        // decoding, and the bytes are read as UTF-8.
        var parte = Regex.Match(testo, @"Content-Type: text/plain[^\r\n]*\r\nContent-Transfer-Encoding: base64\r\n\r\n([A-Za-z0-9+/=\r\n]+)");
        return Encoding.UTF8.GetString(Convert.FromBase64String(parte.Groups[1].Value.Replace("\r\n", "")));
    }

    public void Dispose()
    {
        foreach (var p in _processi)
        {
            // Kill throws InvalidOperationException if the process has already exited; otherwise
            // the exit is awaited for up to 5 seconds.
            try { p.Kill(); p.WaitForExit(5000); } catch (InvalidOperationException) { }
            p.Dispose();
        }
    }
}

/// <summary>
/// The fixture and its mail folder are shared by every test in the class, so each test finds its
/// own mail through a unique email address.
/// </summary>
public class PortaleTests(SostitutiAvviati sostituti) : IClassFixture<SostitutiAvviati>
{
    private const string Password = "Parola-Segreta-2026";

    /// <summary>Registra il conto, lo conferma col collegamento arrivato per email ed entra.</summary>
    private async Task<string> EntraAsync(ServizioAvviato s)
    {
        // A new address per call keeps the mails of different tests and portal instances apart in
        // the shared folder.
        var email = $"cliente-{Guid.NewGuid():n}@example.com";
        (await s.Http.PostAsJsonAsync("/api/registrazione", new { email, password = Password })).EnsureSuccessStatusCode();
        var collegamento = Regex.Match(sostituti.UltimaEmail(email), @"http://\S+/api/verifica/\w+").Value;
        // Redirects are turned off so the Location header of the verification response can be
        // read; it must carry verifica=ok.
        using var senzaRinvio = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        Assert.Contains("verifica=ok", (await senzaRinvio.GetAsync(collegamento)).Headers.Location!.ToString());
        (await s.Http.PostAsJsonAsync("/api/accesso", new { email, password = Password })).EnsureSuccessStatusCode();
        return email;
    }

    /// <summary>Fornitore, dati di fatturazione, condizioni accettate col codice per email, crediti attivi.</summary>
    private static readonly object ClienteItaliano = new
    {
        azienda = true, denominazione = "Cliente Spa", partitaIva = "01111111116", codiceFiscale = "01111111116",
        indirizzo = "Via Roma 1", cap = "20100", comune = "Milano", provincia = "MI", nazione = "IT", codiceDestinatario = "0000000",
    };

    private static object ClienteTedesco(string partitaIva) => new
    {
        azienda = true, denominazione = "Kunde GmbH", partitaIva, codiceFiscale = "", indirizzo = "Hauptstr. 1",
        cap = "10115", comune = "Berlin", provincia = "", nazione = "DE", codiceDestinatario = "XXXXXXX",
    };

    /// <summary>
    /// The order matters: supplier data, then customer billing data (Italian unless given), then
    /// the current terms with version, fingerprint and every clause id. The six-digit code emailed
    /// on acceptance is then confirmed, and credits are turned on.
    /// </summary>
    private async Task PreparaPerComprareAsync(ServizioAvviato s, string email, object? cliente = null)
    {
        (await s.Http.PostAsJsonAsync("/api/azienda", new
        {
            denominazione = "Borealis Studio Srl", partitaIva = "02222222222", codiceFiscale = "02222222222",
            indirizzo = "Via Verdi 2", cap = "10121", comune = "Torino", provincia = "TO", nazione = "IT", regimeFiscale = "RF01",
        })).EnsureSuccessStatusCode();
        (await s.Http.PostAsJsonAsync("/api/conto/anagrafica", cliente ?? ClienteItaliano)).EnsureSuccessStatusCode();
        var condizioni = await s.Http.GetFromJsonAsync<JsonElement>("/api/accettazione");
        (await s.Http.PostAsJsonAsync("/api/accettazione", new
        {
            versione = condizioni.GetProperty("versione").GetString(), impronta = condizioni.GetProperty("impronta").GetString(),
            condizioni = true, privacy = true, professionista = true,
            clausole = condizioni.GetProperty("clausole").EnumerateArray().Select(c => c.GetProperty("id").GetString()).ToArray(),
        })).EnsureSuccessStatusCode();
        // The code is taken from the latest email as the first line made only of six digits, with
        // optional whitespace around them.
        var codice = Regex.Match(sostituti.UltimaEmail(email), @"^\s+(\d{6})\s*$", RegexOptions.Multiline).Groups[1].Value;
        (await s.Http.PostAsJsonAsync("/api/accettazione/conferma", new { codice })).EnsureSuccessStatusCode();
        (await s.Http.PostAsJsonAsync("/api/impostazioni", new { creditiAttivi = true })).EnsureSuccessStatusCode();
    }

    private async Task<JsonObject> SessioneSuStripeAsync(string id)
    {
        using var stripe = new HttpClient();
        stripe.DefaultRequestHeaders.Authorization = new("Bearer", "sk_test_prove");
        return (await stripe.GetFromJsonAsync<JsonObject>(sostituti.Stripe + "/checkout/sessions/" + id))!;
    }

    /// <summary>
    /// L'avviso firmato di Stripe che dice pagata la sessione (com'è sul sostituto, con «paid»): solo una prova lo manda.
    /// </summary>
    private async Task<HttpResponseMessage> AvvisaPagatoAsync(ServizioAvviato s, string sessioneId, string segreto,
        string? idEvento = null, string? abbonamento = null)
    {
        var sessione = await SessioneSuStripeAsync(sessioneId);
        if (abbonamento is not null) sessione["subscription"] = abbonamento;
        sessione["payment_status"] = "paid";
        sessione["status"] = "complete";
        var corpo = new JsonObject
        {
            ["id"] = idEvento ?? "evt_" + sessioneId, ["object"] = "event", ["type"] = "checkout.session.completed",
            ["livemode"] = false, ["created"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            ["data"] = new JsonObject { ["object"] = sessione },
        }.ToJsonString();
        var t = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // The signature is HMAC-SHA256 with the secret over "timestamp.body" in lowercase hex,
        // sent as t=...,v1=... in the Stripe-Signature header.
        var firma = Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(segreto), Encoding.UTF8.GetBytes($"{t}.{corpo}")));
        var richiesta = new HttpRequestMessage(HttpMethod.Post, "/api/stripe/avvisi") { Content = new StringContent(corpo, Encoding.UTF8, "application/json") };
        richiesta.Headers.Add("Stripe-Signature", $"t={t},v1={firma}");
        return await s.Http.SendAsync(richiesta);
    }

    [Fact]
    public async Task Registrazione_ConfermaDalCollegamentoInviato_EntrataEUscita()
    {
        await using var s = await sostituti.PortaleAsync();
        var email = $"nuovo-{Guid.NewGuid():n}@example.com";
        (await s.Http.PostAsJsonAsync("/api/registrazione", new { email, password = Password })).EnsureSuccessStatusCode();
        (await s.Http.PostAsJsonAsync("/api/accesso", new { email, password = Password })).EnsureSuccessStatusCode();
        // Signing in works before verification, but the account reports verificato as false.
        Assert.False((await s.Http.GetFromJsonAsync<JsonElement>("/api/conto")).GetProperty("verificato").GetBoolean());

        var collegamento = Regex.Match(sostituti.UltimaEmail(email), @"http://\S+/api/verifica/\w+").Value;
        // The emailed link must be built on the portal's own base address.
        Assert.StartsWith(s.Http.BaseAddress!.ToString().TrimEnd('/'), collegamento);
        await s.Http.GetAsync(collegamento);
        Assert.True((await s.Http.GetFromJsonAsync<JsonElement>("/api/conto")).GetProperty("verificato").GetBoolean());

        // Sign-out answers 204, after which the account route answers 401 because the session has
        // ended.
        Assert.Equal(HttpStatusCode.NoContent, (await s.Http.PostAsync("/api/uscita", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await s.Http.GetAsync("/api/conto")).StatusCode);
    }

    [Fact]
    public async Task DatiDiFatturazione_LaPartitaIvaEsteraSiVerificaSulVies()
    {
        await using var s = await sostituti.PortaleAsync();
        await EntraAsync(s);
        async Task<string> Esito(string partitaIva)
        {
            var r = await s.Http.PostAsJsonAsync("/api/conto/anagrafica", ClienteTedesco(partitaIva));
            var verifica = (await r.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonElement>()).GetProperty("verificaPartitaIva");
            Assert.Equal("vies", verifica.GetProperty("fonte").GetString());
            return verifica.GetProperty("esito").GetString()!;
        }
        Assert.Equal("valida", await Esito("DE123456789"));
        Assert.Equal("non-valida", await Esito("DE999999999"));
        Assert.Equal("Kunde GmbH", (await s.Http.GetFromJsonAsync<JsonElement>("/api/conto/anagrafica")).GetProperty("denominazione").GetString());
        // Un cliente italiano senza CAP: il messaggio che lo chiede, non un errore del servizio.
        var senzaCap = await s.Http.PostAsJsonAsync("/api/conto/anagrafica", new
        {
            azienda = true, denominazione = "Cliente Spa", partitaIva = "01111111116", codiceFiscale = "01111111116",
            indirizzo = "Via Roma 1", comune = "Milano", provincia = "MI", nazione = "IT", codiceDestinatario = "0000000",
        });
        // A missing CAP gets a 400 whose body names the field.
        Assert.Equal(HttpStatusCode.BadRequest, senzaCap.StatusCode);
        Assert.Contains("CAP", await senzaCap.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Ricarica_SiApreSulSostitutoDiStripe_ERestaDaPagare()
    {
        await using var s = await sostituti.PortaleAsync();
        var email = await EntraAsync(s);
        var rifiutata = await s.Http.PostAsJsonAsync("/api/crediti/ricarica", new { pacchetto = "ricarica-20" });
        Assert.Equal(HttpStatusCode.Conflict, rifiutata.StatusCode);   // crediti spenti, condizioni non accettate
        await PreparaPerComprareAsync(s, email);

        var ricarica = await (await s.Http.PostAsJsonAsync("/api/crediti/ricarica", new { pacchetto = "ricarica-20" }))
            .EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonElement>();
        Assert.StartsWith(sostituti.Stripe.Replace("/v1", "/pagamento/"), ricarica.GetProperty("url").GetString());
        var sessione = await SessioneSuStripeAsync(ricarica.GetProperty("id").GetString()!);
        Assert.Equal("unpaid", (string?)sessione["payment_status"]);
        // Stripe amounts are in cents, so 2440 is 24.40, the same total the paid invoice shows in
        // the webhook test.
        Assert.Equal(2440, (long)sessione["line_items"]![0]!["price_data"]!["unit_amount"]!);
        // No invoice exists while the session is unpaid.
        Assert.Empty(await s.Http.GetFromJsonAsync<JsonElement[]>("/api/fatture") ?? []);
    }

    [Fact]
    public async Task AvvisoFirmatoPagato_AccreditaEFattura_InXmlEHtml()
    {
        await using var s = await sostituti.PortaleAsync();
        var email = await EntraAsync(s);
        await PreparaPerComprareAsync(s, email);
        var ricarica = await (await s.Http.PostAsJsonAsync("/api/crediti/ricarica", new { pacchetto = "ricarica-20" }))
            .EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonElement>();
        var sessione = ricarica.GetProperty("id").GetString()!;
        Task<HttpResponseMessage> Avvisa(string segreto) => AvvisaPagatoAsync(s, sessione, segreto);
        // A webhook signed with a wrong secret gets 400 and creates no invoice; the right secret
        // gets 200 and creates exactly one.
        Assert.Equal(HttpStatusCode.BadRequest, (await Avvisa("whsec_di_un_altro")).StatusCode);
        Assert.Empty(await s.Http.GetFromJsonAsync<JsonElement[]>("/api/fatture") ?? []);
        Assert.Equal(HttpStatusCode.OK, (await Avvisa(SostitutiAvviati.SegretoWebhook)).StatusCode);

        var fattura = Assert.Single(await s.Http.GetFromJsonAsync<JsonElement[]>("/api/fatture") ?? []);
        Assert.Equal(24.40m, fattura.GetProperty("totale").GetDecimal());
        // The document number is four digits, a slash and a number; the two parts form the address
        // of the invoice's XML and HTML versions.
        var documento = Regex.Match(fattura.GetProperty("numeroDocumento").GetString()!, @"^(\d{4})/(\d+)$");
        var (anno, numero) = (documento.Groups[1].Value, int.Parse(documento.Groups[2].Value));
        var xml = XDocument.Parse(await s.Http.GetStringAsync($"/api/fatture/{anno}/{numero}?formato=xml"));
        // In the XML, the buyer's IdCodice is the customer's VAT number and the document total is
        // 24.40.
        Assert.Equal("01111111116", xml.Descendants("CessionarioCommittente").Descendants("IdCodice").Single().Value);
        Assert.Equal("24.40", xml.Descendants("ImportoTotaleDocumento").Single().Value);
        Assert.Contains("Cliente Spa", await s.Http.GetStringAsync($"/api/fatture/{anno}/{numero}?formato=html"));
        // Lo stesso avviso ripetuto non accredita due volte.
        Assert.Equal(HttpStatusCode.OK, (await Avvisa(SostitutiAvviati.SegretoWebhook)).StatusCode);
        Assert.Single(await s.Http.GetFromJsonAsync<JsonElement[]>("/api/fatture") ?? []);
    }

    /// <summary>Il catalogo sincronizzato sul sostituto di Stripe («--stripe sincronizza»), poi la voce comprata e pagata.</summary>
    private async Task<string> AcquistoPagatoAsync(ServizioAvviato s, string codice = "quaravia", string? abbonamento = null)
    {
        Environment.SetEnvironmentVariable("STRIPE_API_KEY", "sk_test_prove");
        Environment.SetEnvironmentVariable("Zalvoro__Stripe__Indirizzo", sostituti.Stripe);
        var righe = new StringWriter();
        // Sync must succeed and print a price line for the default product code.
        Assert.Equal(0, StripeDaRigaDiComando.Esegui(["--stripe", "sincronizza"], righe, new StringWriter()));
        Assert.Contains("prezzo zalvoro-v2-quaravia", righe.ToString());
        // One seat is bought; the response carries the purchase id and the Stripe session id, and
        // the webhook uses the session id.
        var acquisto = await (await s.Http.PostAsJsonAsync("/api/acquisti", new { codice, postazioni = 1 }))
            .EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonElement>();
        var id = acquisto.GetProperty("acquisto").GetString()!;
        // Before the webhook the purchase is 'aperto'; callers then check that it turned 'pagato'.
        Assert.Equal("aperto", (await s.Http.GetFromJsonAsync<JsonElement>($"/api/acquisti/{id}/stato")).GetProperty("stato").GetString());
        Assert.Equal(HttpStatusCode.OK, (await AvvisaPagatoAsync(s, acquisto.GetProperty("id").GetString()!, SostitutiAvviati.SegretoWebhook, abbonamento: abbonamento)).StatusCode);
        return id;
    }

    [Fact]
    public async Task Acquisto_DopoIlCatalogoSincronizzato_LAvvisoPagatoEmetteLaLicenza()
    {
        await using var s = await sostituti.PortaleAsync();
        await PreparaPerComprareAsync(s, await EntraAsync(s));
        var id = await AcquistoPagatoAsync(s);

        var stato = await s.Http.GetFromJsonAsync<JsonElement>($"/api/acquisti/{id}/stato");
        Assert.Equal("pagato", stato.GetProperty("stato").GetString());
        var licenze = (await s.Http.GetFromJsonAsync<JsonElement>("/api/mie-licenze")).GetProperty("licenze");
        // The license whose id the purchase state reports must be listed with its product name,
        // and exactly one invoice must exist.
        Assert.Equal("Quaravia", Assert.Single(licenze.EnumerateArray(), l => l.GetProperty("licenzaId").GetString() == stato.GetProperty("licenzaId").GetString()).GetProperty("prodotto").GetString());
        Assert.Single(await s.Http.GetFromJsonAsync<JsonElement[]>("/api/fatture") ?? []);

        // Il recesso dichiarato sull'acquisto pagato: ricevuta al cliente, riga nel registro del titolare.
        (await s.Http.PostAsJsonAsync($"/api/acquisti/{id}/recesso", new { nome = "Mario Rossi", conferma = true })).EnsureSuccessStatusCode();
        // After the withdrawal, its receipt is served for the purchase and a single entry appears
        // in the full register.
        Assert.Contains("Ricevuta di recesso", await s.Http.GetStringAsync($"/api/acquisti/{id}/recesso"));
        Assert.Single(await s.Http.GetFromJsonAsync<JsonElement[]>("/api/recessi?tutti=true") ?? []);
    }

    [Fact]
    public async Task Abbonamento_PagatoSiDisdiceSuStripe_AFinePeriodo()
    {
        await using var s = await sostituti.PortaleAsync();
        await PreparaPerComprareAsync(s, await EntraAsync(s));
        using var stripe = new HttpClient();
        stripe.DefaultRequestHeaders.Authorization = new("Bearer", "sk_test_prove");
        var sub = (await (await stripe.PostAsync(sostituti.Stripe + "/subscriptions", new FormUrlEncodedContent(
            [new("status", "active"), new("metadata[app]", "zalvoro-v2")]))).Content.ReadFromJsonAsync<JsonObject>())!["id"]!.ToString();
        var id = await AcquistoPagatoAsync(s, "zalvoro-annuale", sub);
        Assert.Equal("pagato", (await s.Http.GetFromJsonAsync<JsonElement>($"/api/acquisti/{id}/stato")).GetProperty("stato").GetString());

        var disdetta = await (await s.Http.PostAsJsonAsync($"/api/abbonamenti/{sub}/disdetta", new { disdici = true }))
            .EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(disdetta.GetProperty("disdetto").GetBoolean());
        Assert.Equal("true", (await stripe.GetFromJsonAsync<JsonObject>(sostituti.Stripe + "/subscriptions/" + sub))!["cancel_at_period_end"]!.ToString());
    }

    [Fact]
    public async Task SenzaIlPaeseDellaCarta_LaFatturaEsteraResta_SospesaFinoAllaChiusura()
    {
        await using var s = await sostituti.PortaleAsync();
        await PreparaPerComprareAsync(s, await EntraAsync(s), ClienteTedesco("DE123456789"));
        await AcquistoPagatoAsync(s);
        // No invoice is issued; exactly one is held, with a reason that mentions the card country.
        Assert.Empty(await s.Http.GetFromJsonAsync<JsonElement[]>("/api/fatture") ?? []);
        var sospesa = Assert.Single(await s.Http.GetFromJsonAsync<JsonElement[]>("/api/fatture/sospese") ?? []);
        Assert.Contains("paese della carta", sospesa.GetProperty("motivo").GetString());

        // Closing the held invoice with a manually issued number, a date and a note removes it
        // from the held list.
        var chiusura = await s.Http.PostAsJsonAsync($"/api/fatture/sospese/{sospesa.GetProperty("sospesaId").GetString()}/chiusura",
            new { numero = "2026/A-7", data = "2026-12-18", nota = "fattura senza IVA emessa a mano, VIES e carta verificati" });
        Assert.Equal(HttpStatusCode.OK, chiusura.StatusCode);
        Assert.Empty(await s.Http.GetFromJsonAsync<JsonElement[]>("/api/fatture/sospese") ?? []);
    }

    [Fact]
    public async Task LicenzaEmessaDaRigaDiComando_SiAttivaSullaMacchina_EIlFileSiScarica()
    {
        // Generates a key file, takes the value after the first '=' and exports it as the license
        // key variable before the portal starts.
        var chiave = Directory.CreateTempSubdirectory("zalvoro-chiave-").FullName;
        Assert.Equal(0, Program.Main(["--genera-chiavi-licenze", Path.Combine(chiave, "chiave.env")]));
        var privata = File.ReadAllText(Path.Combine(chiave, "chiave.env")).Trim().Split('=', 2)[1];
        Environment.SetEnvironmentVariable("ZALVORO_CHIAVE_LICENZE", privata);
        await using var s = await sostituti.PortaleAsync();
        var email = await EntraAsync(s);

        var uscita = new StringWriter();
        // Issues a license for the signed-in email on the portal's data folder and prints the
        // license id, which is read from the output.
        Assert.Equal(0, LicenzeDaRigaDiComando.Esegui(["--licenze", "emetti", "--prodotto", "Zalvoro", "--email", email,
            "--intestatario", "Cliente Spa", "--dati", s.Dati, "--anche-da-root"], uscita, new StringWriter()));
        var licenza = uscita.ToString().Trim();
        // Activation with a fingerprint and a machine name returns an activation id and the
        // license file.
        var attivata = await (await s.Http.PostAsJsonAsync($"/api/mie-licenze/{licenza}/attiva",
            new { impronta = "ABCD-EFGH-JKMN-PQRS-TVWX-YZ23", nomeMacchina = "officina" })).EnsureSuccessStatusCode()
            .Content.ReadFromJsonAsync<JsonElement>();
        var file = await s.Http.GetStringAsync($"/api/mie-licenze/{licenza}/attivazioni/{attivata.GetProperty("attivazioneId").GetString()}/file");
        // The downloaded file and the one returned by activation must share their first
        // dot-separated segment.
        Assert.Equal(attivata.GetProperty("file").GetString()!.Split('.')[0], file.Split('.')[0]);
        // That segment is base64url: '-' becomes '+', '_' becomes '/', and it is padded with '='
        // to a multiple of 4 (length 10 pads to 12) before decoding to JSON.
        var corpo = JsonDocument.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(
            file.Split('.')[0].Replace('-', '+').Replace('_', '/').PadRight((file.Split('.')[0].Length + 3) / 4 * 4, '=')))).RootElement;
        Assert.Equal(licenza, corpo.GetProperty("LicenzaId").GetString());
        // The stored fingerprint has its hyphens removed.
        Assert.Equal("ABCDEFGHJKMNPQRSTVWXYZ23", corpo.GetProperty("Impronta").GetString());
        // Un'altra macchina non entra: la licenza ha un posto solo.
        Assert.Equal(HttpStatusCode.BadRequest, (await s.Http.PostAsJsonAsync($"/api/mie-licenze/{licenza}/attiva",
            new { impronta = "ZZZZ-EFGH-JKMN-PQRS-TVWX-YZ23", nomeMacchina = "ufficio" })).StatusCode);
        // Removes the temporary key folder.
        Directory.Delete(chiave, true);
    }
}
