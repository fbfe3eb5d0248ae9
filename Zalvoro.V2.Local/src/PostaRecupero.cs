/*
 * Accepts password-recovery mail requests into a bounded in-memory channel of 100 items and sends
 * them from a hosted background loop, so the HTTP request never waits on the mail service.
 * ExecuteAsync drains the channel in arrival order: it asks the workbench's recovery component for
 * a token, builds the message around a link under the site's #recupero fragment, and sends it.
 * Failures are only logged, by exception type name, and the loop moves on to the next item.
 */
using System.Security.Cryptography;
using Zalvoro.V2.Commerce;

namespace Zalvoro.V2.Local;

/// <summary>
/// Recapito in background delle email di recupero password: la risposta del
/// portale non dipende dall'esito dell'invio (invio saltato o invio fallito).
/// Una coda bounded e piccola: la richiesta accettata non deve dipendere dalla
/// raggiungibilita del servizio postale.
/// </summary>
public sealed class PostaRecupero : Microsoft.Extensions.Hosting.BackgroundService
{
    public PostaRecupero(Workbench banco, IInvioEmail posta, Microsoft.Extensions.Logging.ILogger<PostaRecupero> log)
    {
        _banco = banco;
        _posta = posta;
        _log = log;
    }

    /// <summary>
    /// Accoda la spedizione: <c>false</c> se la coda e piena.
    /// </summary>
    public bool Accoda(string email, string sito)
    {
        // TryWrite never blocks. When the bounded channel is at capacity it returns false instead
        // of waiting, and the caller turns that into a busy response.
        return _coda.Writer.TryWrite((email, sito));
    }

    protected override async System.Threading.Tasks.Task ExecuteAsync(System.Threading.CancellationToken stoppingToken)
    {
        await foreach ((string email, string sito) in _coda.Reader.ReadAllAsync(stoppingToken))
        {
            try
            {
                string? richiesta = _banco.Commercio.RecuperoPassword.Apri(email);
                // With a null result no link is built, and the item is skipped without any log
                // entry.
                if (richiesta is null)
                {
                    continue;
                }

                Messaggio m = Messaggi.RecuperaPassword(sito + "/#recupero/" + richiesta, sito, _banco.Commercio.Azienda);

                using System.Threading.CancellationTokenSource timeout =
                    System.Threading.CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
                // The linked source cancels the send after 30 seconds or on host shutdown,
                // whichever comes first.
                timeout.CancelAfter(System.TimeSpan.FromSeconds(30));
                var invio = await _posta.InviaAsync(email, m.Oggetto, m.Testo, timeout.Token, m.Html);
                if (invio is not null)
                {
                    Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(_log, "Email di recupero non inviata: riprovare la richiesta.");
                }
            }
            catch (System.OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                // Only a cancellation caused by shutdown ends the loop. A 30-second timeout falls
                // into the general catch below, and the next queued item is still processed.
                return;
            }
            catch (System.Exception ex)
            {
                Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(_log, "Recupero password non completato ({Tipo}).", ex.GetType().Name);
            }
        }
    }

    private readonly Workbench _banco;
    private readonly IInvioEmail _posta;
    private readonly Microsoft.Extensions.Logging.ILogger<PostaRecupero> _log;

    private readonly System.Threading.Channels.Channel<(string Email, string Sito)> _coda =
        System.Threading.Channels.Channel.CreateBounded<(string, string)>(capacity: 100);
}
