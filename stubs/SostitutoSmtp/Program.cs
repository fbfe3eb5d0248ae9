// Sta al posto del server SMTP del fornitore di posta per le prove e le esecuzioni locali del portale, su 127.0.0.1.
// Parla SMTP semplice (senza STARTTLS: il portale va impostato con Zalvoro:Smtp:Tls=false) e scrive ogni messaggio
// ricevuto in un file .eml della cartella data, dove una prova lo legge (per esempio il collegamento di conferma).
//
// Avvio: SostitutoSmtp [--porta N] [--cartella DIR]  (oppure SOSTITUTO_SMTP_PORTA e SOSTITUTO_SMTP_CARTELLA).
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

string? Opzione(string nome, string variabile) =>
    args.SkipWhile(a => a != nome).Skip(1).FirstOrDefault() ?? Environment.GetEnvironmentVariable(variabile);

var porta = int.Parse(Opzione("--porta", "SOSTITUTO_SMTP_PORTA") ?? "0", CultureInfo.InvariantCulture);
var cartella = Opzione("--cartella", "SOSTITUTO_SMTP_CARTELLA") ?? Path.Combine(Path.GetTempPath(), "sostituto-smtp");
Directory.CreateDirectory(cartella);

var ascolto = new TcpListener(IPAddress.Loopback, porta);
ascolto.Start();
Console.WriteLine($"SostitutoSmtp in ascolto su 127.0.0.1:{((IPEndPoint)ascolto.LocalEndpoint).Port}, posta in {cartella}");
var contatore = 0;

while (true)
{
    var cliente = await ascolto.AcceptTcpClientAsync();
    _ = Task.Run(() => ServiAsync(cliente));
}

async Task ServiAsync(TcpClient cliente)
{
    using var _ = cliente;
    using var flusso = cliente.GetStream();
    using var leggi = new StreamReader(flusso, Encoding.UTF8);
    using var scrivi = new StreamWriter(flusso, new UTF8Encoding(false)) { NewLine = "\r\n", AutoFlush = true };
    await scrivi.WriteLineAsync("220 127.0.0.1 SostitutoSmtp");
    string mittente = "";
    var destinatari = new List<string>();
    while (await leggi.ReadLineAsync() is { } riga)
    {
        var comando = riga.Length >= 4 ? riga[..4].ToUpperInvariant() : riga.ToUpperInvariant();
        switch (comando)
        {
            case "EHLO":
                await scrivi.WriteLineAsync("250-127.0.0.1");
                await scrivi.WriteLineAsync("250-8BITMIME");
                await scrivi.WriteLineAsync("250 SMTPUTF8");
                break;
            case "HELO": await scrivi.WriteLineAsync("250 127.0.0.1"); break;
            case "MAIL": mittente = Indirizzo(riga); destinatari.Clear(); await scrivi.WriteLineAsync("250 OK"); break;
            // Any recipient gets 250, even before MAIL, and its address is not checked. An SMTP
            // server following RFC 5321 answers a RCPT without an earlier MAIL with 503.
            case "RCPT": destinatari.Add(Indirizzo(riga)); await scrivi.WriteLineAsync("250 OK"); break;
            case "RSET": mittente = ""; destinatari.Clear(); await scrivi.WriteLineAsync("250 OK"); break;
            case "NOOP": await scrivi.WriteLineAsync("250 OK"); break;
            case "QUIT": await scrivi.WriteLineAsync("221 Arrivederci"); return;
            case "DATA":
                if (destinatari.Count == 0) { await scrivi.WriteLineAsync("503 Manca il destinatario"); break; }
                await scrivi.WriteLineAsync("354 Fine con <CRLF>.<CRLF>");
                var corpo = new StringBuilder();
                while (await leggi.ReadLineAsync() is { } r && r != ".")
                    corpo.Append(r.StartsWith("..", StringComparison.Ordinal) ? r[1..] : r).Append("\r\n");
                var n = Interlocked.Increment(ref contatore);
                var file = Path.Combine(cartella, $"{DateTime.UtcNow:yyyyMMddHHmmssfff}-{n:D4}.eml");
                await File.WriteAllTextAsync(file, $"X-Mittente: {mittente}\r\nX-Destinatari: {string.Join(", ", destinatari)}\r\n{corpo}");
                Console.WriteLine($"Posta per {string.Join(", ", destinatari)}: {file}");
                await scrivi.WriteLineAsync("250 OK messaggio " + n);
                break;
            // STARTTLS and AUTH end up here and get 502, so a client that requires either one
            // stops. The EHLO reply above advertises neither.
            default: await scrivi.WriteLineAsync("502 Comando non gestito"); break;
        }
    }
}

static string Indirizzo(string riga)
{
    var a = riga.IndexOf('<');
    var b = riga.IndexOf('>', a + 1);
    return a >= 0 && b > a ? riga[(a + 1)..b] : riga[(riga.IndexOf(':') + 1)..].Trim();
}
