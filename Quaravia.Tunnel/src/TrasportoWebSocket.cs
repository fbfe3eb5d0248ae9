using System.IO;
using System.Net.WebSockets;
using System.Text.Json;

namespace Quaravia.Tunnel;

/// <summary>Trasporto su WebSocket: il canale dati viaggia in messaggi binari verso il ponte.</summary>
public sealed class TrasportoWebSocket(WebSocket ws) : ITrasporto
{
    private readonly WebSocket _socket = ws;

    // Scritture WebSocket da fili diversi sono ammesse soltanto in sequenza.
    private readonly SemaphoreSlim _invio = new(1, 1);
    private readonly CancellationTokenSource _vita = new();
    private int _chiuso;

    /// <summary>Perché il collegamento è caduto, quando non per volere nostro.</summary>
    public string? MotivoChiusura { get; private set; }

    public async Task InviaAsync(ReadOnlyMemory<byte> messaggio, CancellationToken ct)
    {
        await _invio.WaitAsync(ct);
        try
        {
            await _socket.SendAsync(messaggio,
                WebSocketMessageType.Binary, endOfMessage: true, _vita.Token);
        }
        catch (WebSocketException ex)
        {
            throw new IOException($"Il collegamento con il ponte e' caduto: {ex.Message}", ex);
        }
        catch (OperationCanceledException) when (_vita.IsCancellationRequested)
        {
            throw new IOException("Il collegamento con il ponte e' chiuso.");
        }
        finally
        {
            _invio.Release();
        }
    }

    public async Task<byte[]?> RiceviAsync(CancellationToken ct)
    {
        while (true)
        {
            (WebSocketMessageType Tipo, byte[]? Dati) messaggio;

            try
            {
                // Chi smette di leggere non fa cadere il socket (un WebSocket annullato in lettura si
                // interrompe): il messaggio di chiusura con il motivo deve ancora poter partire.
                messaggio = await MessaggiWebSocket.LeggiAsync(
                    _socket, 131072, _vita.Token).WaitAsync(ct);
            }
            catch (WebSocketException ex)
            {
                MotivoChiusura ??= $"il collegamento con il ponte e' caduto: {ex.Message}";
                return null;
            }

            if (messaggio.Dati is null)
            {
                MotivoChiusura ??= _socket.CloseStatusDescription is { Length: > 0 } d
                    ? d : "il ponte ha chiuso il collegamento";
                return null;
            }

            if (messaggio.Tipo == WebSocketMessageType.Binary)
                return messaggio.Dati;

            var m = MessaggiWebSocket.Testo(messaggio.Dati);
            if (m.Tipo == "fine") { MotivoChiusura = m.Motivo ?? "il ponte ha chiuso la sessione"; return null; }
            // Gli altri messaggi di testo li gestisce chi ha aperto la sessione
            // prima di lasciare il passo al flusso.
        }
    }

    /// <summary>Chiude il socket lasciando al ponte il tempo di ricevere la chiusura.</summary>
    public async ValueTask DisposeAsync()
    {
        // La sessione chiude il trasporto e poi il canale sopra di esso: la seconda volta non c'e' piu' niente da fare.
        if (Interlocked.Exchange(ref _chiuso, 1) == 1) return;
        try
        {
            if (_socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
            {
                using var limite = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                await _socket.CloseAsync(WebSocketCloseStatus.NormalClosure,
                    null, limite.Token);
            }
        }
        catch { /* l'altro lato può essere già sparito */ }
        finally
        {
            _vita.Cancel();
            _socket.Dispose();
            _invio.Dispose();
            _vita.Dispose();
        }
    }
}
