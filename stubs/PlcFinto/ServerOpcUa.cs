// Stand-in for an OPC UA server on a PLC: serves the OPC UA stand-in (stubs/Opc.Ua) with JSON lines
// (endpoint, sessione, leggi, scrivi, vivo). Address space: the named tags under ns=2 (s=<nome>) and
// the server state (i=2259). Presents its own self-signed certificate on the signed endpoints.
using System.Globalization;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

namespace PlcFinto;

public sealed class ServerOpcUa
{
    private const uint Good = 0, BadNodeIdUnknown = 0x80340000, BadNotWritable = 0x803B0000, BadTypeMismatch = 0x80740000,
        BadUserAccessDenied = 0x801F0000, BadSessionIdInvalid = 0x80250000, BadServiceUnsupported = 0x800B0000;
    private const string Politiche = "http://opcfoundation.org/UA/SecurityPolicy#";
    private static readonly string[] Spazi = ["http://opcfoundation.org/UA/", "urn:127.0.0.1:PlcFinto", "urn:zalvoro:plcfinto"];

    private readonly Memoria _m;
    private readonly (string Utente, string Password)? _utente;
    private readonly byte[] _certificato;
    public int Porta { get; set; }

    public ServerOpcUa(Memoria m, (string, string)? utente)
    {
        _m = m;
        _utente = utente;
        using var rsa = RSA.Create(2048);
        var domanda = new CertificateRequest("CN=PlcFinto, O=Zalvoro stand-in", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var c = domanda.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddYears(1));
        _certificato = c.RawData;
    }

    public async Task ServiAsync(TcpClient tcp)
    {
        using var _ = tcp;
        var s = tcp.GetStream();
        var leggi = new StreamReader(s, Encoding.UTF8);
        var scrivi = new StreamWriter(s, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
        var inSessione = false;
        while (await leggi.ReadLineAsync() is { } riga)
        {
            JsonObject r;
            try
            {
                var q = JsonNode.Parse(riga)!.AsObject();
                r = q["op"]?.GetValue<string>() switch
                {
                    "endpoint" => Endpoint(),
                    "sessione" => Sessione(q, ref inSessione),
                    "vivo" => inSessione ? Ok() : Errore(BadSessionIdInvalid),
                    "leggi" => inSessione ? Leggi(q) : Errore(BadSessionIdInvalid),
                    "scrivi" => inSessione ? Scrivi(q) : Errore(BadSessionIdInvalid),
                    _ => Errore(BadServiceUnsupported),
                };
            }
            catch (Exception e) when (e is System.Text.Json.JsonException or InvalidOperationException or FormatException)
            {
                // A line that cannot be parsed is answered with BadServiceUnsupported, where a
                // real OPC UA server reports a message it cannot decode with BadDecodingError.
                r = Errore(BadServiceUnsupported);
            }
            await scrivi.WriteLineAsync(r.ToJsonString());
        }
    }

    private static JsonObject Ok() => new() { ["ok"] = true };
    private static JsonObject Errore(uint stato) => new() { ["ok"] = false, ["stato"] = stato };

    private JsonObject Endpoint()
    {
        var url = $"opc.tcp://127.0.0.1:{Porta}";
        JsonObject Voce(int modo, string politica, bool utente) => new()
        {
            ["url"] = url,
            ["modo"] = modo,
            ["politica"] = Politiche + politica,
            ["token"] = utente
                ? new JsonArray(new JsonObject { ["tipo"] = 0 }, new JsonObject { ["tipo"] = 1, ["politica"] = Politiche + "Basic256Sha256" })
                : new JsonArray(new JsonObject { ["tipo"] = 0 }),
        };
        var r = Ok();
        // Endpoints 2 and 3 advertise Basic256Sha256, but nothing on this connection is signed or
        // encrypted whichever endpoint the client picks; the certificate is only reported, while a
        // real server secures every message on such endpoints.
        r["endpoint"] = new JsonArray(Voce(1, "None", false), Voce(2, "Basic256Sha256", true), Voce(3, "Basic256Sha256", true));
        r["certificato"] = Convert.ToBase64String(_certificato);
        return r;
    }

    private JsonObject Sessione(JsonObject q, ref bool inSessione)
    {
        if (q["utente"]?.GetValue<string>() is { } utente)
        {
            var password = Encoding.UTF8.GetString(Convert.FromBase64String(q["password"]?.GetValue<string>() ?? ""));
            if (_utente is not { } u || u.Utente != utente || u.Password != password) return Errore(BadUserAccessDenied);
        }
        inSessione = true;
        var r = Ok();
        r["spazi"] = new JsonArray(Spazi.Select(x => (JsonNode?)JsonValue.Create(x)).ToArray());
        r["massimoNodi"] = 100;
        return r;
    }

    /// <summary>Il tag del nodo «ns=2;s=nome»; null se il nodo non c'è.</summary>
    private Tag? Nodo(string nodo)
        => nodo.StartsWith("ns=2;s=", StringComparison.Ordinal) && _m.Tag.TryGetValue(nodo[7..], out var t) ? t : null;

    private static int TipoUa(TipoTag t) => t switch
    {
        TipoTag.Bool => 1, TipoTag.Int => 4, TipoTag.DInt => 6, TipoTag.Real => 10, _ => 12,
    };

    private JsonObject Leggi(JsonObject q)
    {
        var valori = new JsonArray();
        lock (_m.Lucchetto)
        {
            foreach (var n in q["nodi"]!.AsArray())
            {
                var nodo = n!.GetValue<string>();
                if (nodo == "i=2259")
                {
                    valori.Add(new JsonObject { ["stato"] = Good, ["tipo"] = 6, ["valore"] = 0, ["sorgente"] = DateTime.UtcNow });
                    continue;
                }
                if (Nodo(nodo) is not { } tag)
                {
                    valori.Add(new JsonObject { ["stato"] = BadNodeIdUnknown });
                    continue;
                }
                valori.Add(new JsonObject
                {
                    ["stato"] = Good,
                    ["tipo"] = TipoUa(tag.Tipo),
                    ["valore"] = tag.Valore switch
                    {
                        bool b => JsonValue.Create(b),
                        short i => JsonValue.Create(i),
                        int i => JsonValue.Create(i),
                        float f => JsonValue.Create(f),
                        _ => JsonValue.Create((string)tag.Valore),
                    },
                    ["sorgente"] = tag.Cambiato,
                });
            }
        }
        var r = Ok();
        r["valori"] = valori;
        return r;
    }

    private JsonObject Scrivi(JsonObject q)
    {
        var stati = new JsonArray();
        lock (_m.Lucchetto)
        {
            foreach (var v in q["voci"]!.AsArray())
            {
                // Only «ns=2;s=» nodes are found here, so a write to the server-state node i=2259,
                // which Leggi does serve, reports BadNodeIdUnknown; a real server, where that node
                // exists, refuses the write as not writable instead.
                if (Nodo(v!["nodo"]!.GetValue<string>()) is not { } tag) { stati.Add(BadNodeIdUnknown); continue; }
                if (tag.SoloLettura) { stati.Add(BadNotWritable); continue; }
                if (v["tipo"]?.GetValue<int>() != TipoUa(tag.Tipo)) { stati.Add(BadTypeMismatch); continue; }
                var valore = v["valore"]!;
                tag.Valore = tag.Tipo switch
                {
                    TipoTag.Bool => valore.GetValue<bool>(),
                    TipoTag.Int => valore.GetValue<short>(),
                    TipoTag.DInt => valore.GetValue<int>(),
                    TipoTag.Real => valore.GetValue<float>(),
                    _ => valore.GetValue<string>(),
                };
                tag.Cambiato = DateTime.UtcNow;
                stati.Add(Good);
            }
        }
        var r = Ok();
        r["stati"] = stati;
        return r;
    }
}
