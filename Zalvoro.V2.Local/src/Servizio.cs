/*
 * Holds request and setup helpers for the web service. They stream files with range support, build
 * the mail sender from configuration, cache the lowercased request path for the request, and work
 * out the scheme and public base address behind a proxy.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Zalvoro.V2.Commerce;

namespace Zalvoro.V2.Local;

// ════════════════════════════ SERVIZIO ════════════════════════════
public static partial class Servizio
{
    private const int TettoTokenInUscita = 16_000;
    private const int IscrizioniPerOra = 5;
    private const int RinviiPerOra = 3;
    private const int AccessiOgniDieciMinuti = 15;
    private const int ProvePerOraDaUnIndirizzo = 5;
    private const int ProvePerGiornoDaUnConto = 5;
    private const int OreDellaProvaPerOra = 60;
    private const int LegamiDellaProvaPerOra = 10;

    /// <summary>
    /// The content type comes from the first element of what TipiDiFile.Di returns.
    /// FileShare.ReadWrite lets the file be opened even while another process is writing to it, and
    /// range processing serves partial requests.
    /// </summary>
    private static IResult ByteDelFile(string percorso, string nome)
    {
        var mime = TipiDiFile.Di(nome).Item1;

        return Results.Stream(
            new FileStream(percorso, FileMode.Open, FileAccess.Read, FileShare.ReadWrite),
            mime,
            enableRangeProcessing: true);
    }

    private static IInvioEmail CostruisciPosta(IConfiguration configurazione)
    {
        string? host     = configurazione["Zalvoro:Smtp:Host"];
        string? mittente = configurazione["Zalvoro:Smtp:Mittente"];

        // If either the host or the sender address is missing or blank, mail is switched off
        // instead of failing.
        if (string.IsNullOrWhiteSpace(host) || string.IsNullOrWhiteSpace(mittente))
            return new PostaSpenta();

        // The port falls back to 587 when the value is absent or not an integer. TLS stays on
        // unless the value is "false" in any case, so "no" still leaves TLS on.
        int    porta = int.TryParse(configurazione["Zalvoro:Smtp:Porta"], out var p) ? p : 587;
        bool   tls   = !string.Equals(configurazione["Zalvoro:Smtp:Tls"], "false", StringComparison.OrdinalIgnoreCase);
        string? utente   = configurazione["Zalvoro:Smtp:Utente"];
        string? password = configurazione["Zalvoro:Smtp:Password"];

        return new PostaSmtp(new OpzioniPosta(host, porta, utente, password, mittente, tls));
    }

    // ── Il percorso schedato una sola volta ─────────────────────────────────────
    private const string ChiavePercorso = "zalvoro.percorso";

    private static string Percorso(HttpContext ctx)
    {
        // Only the first call per request lowercases and stores the path, so later rewrites of
        // Request.Path are not seen here.
        if (ctx.Items.TryGetValue(ChiavePercorso, out var gia) && gia is string schedato)
            return schedato;
        string percorso = (ctx.Request.Path.Value ?? "").ToLowerInvariant();
        ctx.Items[ChiavePercorso] = percorso;
        return percorso;
    }

    // ── Come dichiara di arrivare — con il Proxy davanti è la verità dell'utente, non del Proxy ─
    internal static string SchemaVero(HttpRequest r)
    {
        // L'intestazione del Proxy è normalmente un valore solo, ma il suo arrivo attraverso più hop la impila: prendo il primo valore.
        string? inoltrato = r.Headers["X-Forwarded-Proto"].ToString();
        // For example, "https, http" yields "https".
        return string.IsNullOrWhiteSpace(inoltrato) ? r.Scheme : inoltrato.Split(',')[0].Trim();
    }

    internal static string? IndirizzoPubblico(HttpContext ctx, string? configurato)
    {
        if (!string.IsNullOrWhiteSpace(configurato))
            return configurato.Trim().TrimEnd('/');

        var host = ctx.Request.Host.Host;
        // Brackets are trimmed so that an IPv6 host such as "[::1]" parses and counts as loopback.
        bool locale = string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)
                      || (IPAddress.TryParse(host.Trim('[', ']'), out var ip) && IPAddress.IsLoopback(ip));

        return locale ? $"{SchemaVero(ctx.Request)}://{ctx.Request.Host}" : null;
    }
}
