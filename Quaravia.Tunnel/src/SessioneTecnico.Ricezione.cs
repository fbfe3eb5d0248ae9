/*
 * Runs the receive loop of the technician side of a session. Each message read from _canale is
 * decoded and dispatched by type. Depending on the type, it completes the consent or network task
 * sources, goes to the per-flow objects looked up in _flussi under _gate, or goes into the frame
 * channel. The loop stops when a handler returns a reason, when the channel returns null, or when
 * one of the listed exceptions is caught; the reason chosen is then passed to Termina with avvisa
 * set to false.
 */
using System.Net.Sockets;
using System.Text.Json;

namespace Quaravia.Tunnel;

public sealed partial class SessioneTecnico
{
    /// <summary>
    /// Riceve dalla postazione e smista: il consenso o il rifiuto, le aperture e i dati dei flussi, la rete
    /// e le sue trame, la chiusura. Quando il canale si chiude, per qualunque motivo, chiude la sessione.
    /// </summary>
    private async Task CicloRicezioneAsync()
    {
        // Each exit from the loop and each catch below assigns motivo before Termina reads it; an
        // exception of any other type propagates out of the method without reaching Termina.
        string motivo;
        try
        {
            while (true)
            {
                // If _vita.Token is cancelled and this await throws OperationCanceledException,
                // the reason becomes the closed-by-technician text.
                var dati = await _canale.RiceviAsync(_vita.Token);
                if (dati is null)
                {
                    motivo = _canale.MotivoChiusura ?? "la postazione ha chiuso il collegamento";
                    break;
                }
                // SmistaAsync returns a non-null string only when the session must end; null means
                // keep receiving.
                if (await SmistaAsync(Messaggio.Decodifica(dati)) is { } fine)
                {
                    motivo = fine;
                    break;
                }
            }
        }
        catch (OperationCanceledException) { motivo = "chiusa dal tecnico"; }
        catch (CanaleCompromessoException e) { motivo = "canale compromesso: " + e.Message; }
        catch (Exception e) when (e is ProtocolloViolatoException or JsonException)
        { motivo = "la postazione non segue il protocollo: " + e.Message; }
        catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException)
        { motivo = "collegamento con la postazione caduto: " + e.Message; }
        Termina(motivo, avvisa: false);
    }

    /// <returns>Il motivo della fine della sessione, o <c>null</c> se si continua a ricevere.</returns>
    private async Task<string?> SmistaAsync(Messaggio msg)
    {
        // Flow id 0 marks a message that belongs to no flow, so only other ids are looked up,
        // under _gate; f stays null when the id is unknown.
        FlussoTecnico? f = null;
        if (msg.Flusso != 0)
            lock (_gate) _flussi.TryGetValue(msg.Flusso, out f);
        switch (msg.Tipo)
        {
            case TipoMessaggio.Consenso:
                var consenso = ConsensoPostazione.DaJson(msg.Corpo.Span);
                // The property is assigned before TrySetResult, so a repeated Consenso message
                // still overwrites it even though the task source keeps its first result.
                Consenso = consenso;
                _consenso.TrySetResult(consenso);
                return null;
            case TipoMessaggio.Rifiuto:
                _consenso.TrySetException(new ConsensoNegatoException(msg.Testo));
                // A refusal both fails whoever awaits consent and ends the session with the
                // refusal text.
                return "consenso negato: " + msg.Testo;
            case TipoMessaggio.Aperto:
                if (f is null) Sconosciuto(msg.Flusso);
                else f.Apertura.TrySetResult();
                return null;
            case TipoMessaggio.Negato:
                f?.TerminaDaRemoto(new FlussoNegatoException(msg.Testo));
                return null;
            case TipoMessaggio.Dati:
                if (f is null) { Sconosciuto(msg.Flusso); return null; }
                // A false result is treated as nobody having taken the data within AttesaConsegna.
                // The flow is ended locally at once, the other side is told the flow has ended,
                // and Avviso reports it.
                if (!await f.ConsegnaAsync(msg.Corpo.ToArray(), AttesaConsegna, _vita.Token))
                {
                    f.TerminaDaRemoto(new IOException("nessuno ha letto il flusso"), subito: true);
                    // The end-of-flow send is not awaited, so the receive loop is not held up by
                    // it; its outcome is discarded.
                    _ = MandaFineFlussoAsync(f.Id);
                    Avviso?.Invoke($"Flusso {f.Id} chiuso: per {AttesaConsegna.TotalSeconds:0} secondi nessuno ha letto quello che arrivava.");
                }
                return null;
            case TipoMessaggio.FineFlusso:
                f?.TerminaDaRemoto();
                return null;
            case TipoMessaggio.ReteAperta:
                _rete.TrySetResult(InfoRete.DaJson(msg.Corpo.Span));
                return null;
            case TipoMessaggio.ReteNegata:
                _rete.TrySetException(new ReteNegataException(msg.Testo));
                return null;
            case TipoMessaggio.Trama:
                // When the frame channel refuses the write, the frame is dropped and counted
                // atomically in _trameCadute instead of blocking the loop.
                if (!_trame.Writer.TryWrite(msg.Corpo.ToArray())) Interlocked.Increment(ref _trameCadute);
                return null;
            case TipoMessaggio.Chiudi:
                // The text is appended only when the body is non-empty; an empty body gives just
                // "chiusa dalla postazione".
                return "chiusa dalla postazione" + (msg.Corpo.Length > 0 ? ": " + msg.Testo : "");
            default:
                // CicloRicezioneAsync catches this exception type and turns it into the
                // protocol-violation reason.
                throw new ProtocolloViolatoException($"messaggio di tipo {(byte)msg.Tipo} che il tecnico non conosce");
        }
    }
}
