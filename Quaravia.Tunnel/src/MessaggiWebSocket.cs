namespace Quaravia.Tunnel;

using System.Net.WebSockets;
using System.Text.Json;

/// <summary>
/// Lettura e scrittura di messaggi interi su un WebSocket: i dati viaggiano in
/// binario, le buste di controllo in testo JSON.
/// </summary>
public static class MessaggiWebSocket
{
    /// <summary>
    /// Legge un messaggio intero, uniti quanti ne servono. Ciò che eccede il
    /// limite dichiarato è di chi parla male: lo si dice da subito, senza lasciar
    /// montare il buffer.
    /// </summary>
    public static async Task<(WebSocketMessageType Tipo, byte[]? Dati)> LeggiAsync(
        WebSocket ws, int massimo, CancellationToken ct)
    {
        var buffer = new byte[16384];
        using var accumulo = new MemoryStream();

        ValueWebSocketReceiveResult r;
        do
        {
            r = await ws.ReceiveAsync(buffer.AsMemory(), ct);
            if (r.MessageType == WebSocketMessageType.Close) return (r.MessageType, null);

            if (accumulo.Length + r.Count > massimo)
                throw new WebSocketException(WebSocketError.Faulted,
                    $"messaggio oltre {massimo} byte");

            accumulo.Write(buffer, 0, r.Count);
        }
        while (!r.EndOfMessage);

        return (r.MessageType, accumulo.ToArray());
    }

    /// <summary>Invia un oggetto serializzato in JSON come messaggio di testo.</summary>
    public static Task InviaTestoAsync(WebSocket ws, object messaggio, CancellationToken ct)
        => ws.SendAsync(new ArraySegment<byte>(JsonSerializer.SerializeToUtf8Bytes(messaggio)),
            WebSocketMessageType.Text, endOfMessage: true, ct);

    /// <summary>
    /// La prossima busta di testo, o null se il socket è stato chiuso.
    /// </summary>
    public static async Task<MessaggioDiTesto?> LeggiTestoAsync(WebSocket ws, CancellationToken ct)
    {
        var (tipo, dati) = await LeggiAsync(ws, 16384, ct);
        if (dati is null) return null;
        if (tipo != WebSocketMessageType.Text)
            throw new WebSocketException(WebSocketError.InvalidMessageType,
                "atteso un messaggio di testo");
        return Testo(dati);
    }

    /// <summary>Interpreta un messaggio di testo: se non è JSON, il testo intero diventa il motivo.</summary>
    public static MessaggioDiTesto Testo(byte[] dati)
    {
        try
        {
            using var doc = JsonDocument.Parse(dati);
            var corpo = doc.RootElement.Clone();
            return new MessaggioDiTesto(Tipo(corpo, "tipo"), Tipo(corpo, "motivo"), corpo);
        }
        catch (JsonException)
        {
            return new MessaggioDiTesto(null,
                System.Text.Encoding.UTF8.GetString(dati), default);
        }
    }

    /// <summary>Campo testuale del messaggio, se c'è e se è testo.</summary>
    public static string? Campo(this MessaggioDiTesto m, string nome)
        => m.Corpo.ValueKind == JsonValueKind.Object
            && m.Corpo.TryGetProperty(nome, out var v)
            && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>Campo booleano del messaggio: assente conta come falso.</summary>
    public static bool Vero(this MessaggioDiTesto m, string nome)
        => m.Corpo.ValueKind == JsonValueKind.Object
            && m.Corpo.TryGetProperty(nome, out var v)
            && v.ValueKind == JsonValueKind.True;

    private static string? Tipo(JsonElement corpo, string nome)
        => corpo.ValueKind == JsonValueKind.Object
            && corpo.TryGetProperty(nome, out var v)
            && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    public sealed record MessaggioDiTesto(string? Tipo, string? Motivo, JsonElement Corpo);
}
