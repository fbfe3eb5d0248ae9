using System.Net;
using System.Net.Mail;
using System.Text;

namespace Zalvoro.V2.Commerce;

/// <param name="Host">Server SMTP del provider.</param>
/// <param name="Porta">587 con STARTTLS; la 465 con SSL implicito non è supportata.</param>
/// <param name="Utente">Indirizzo con cui autenticarsi.</param>
/// <param name="Password">Quella della casella mittente: è un segreto, non va nel repository.</param>
/// <param name="Mittente">Indirizzo che spedisce, normalmente lo stesso della casella.</param>
/// <param name="Tls">Se usare STARTTLS: spegnerlo serve solo per un server di prova in locale.</param>
public sealed record OpzioniPosta(
    string Host, int Porta, string Utente, string Password, string Mittente, bool Tls = true);

/// <summary>
/// Spedisce le email di uscita attraverso un server SMTP reale. Restituisce <c>null</c> se
/// l'invio è riuscito, altrimenti il motivo del fallimento.
/// </summary>
public sealed class PostaSmtp : IInvioEmail
{
	OpzioniPosta opzioni;

	/// <summary>
	/// La porta dell'SSL implicito: il canale è cifrato fin dal primo byte, non è STARTTLS, e
	/// qui non è supportata.
	/// </summary>
	public const int PortaSslImplicito = 465;

	public PostaSmtp(OpzioniPosta opzioni)
	{
		this.opzioni = opzioni;
	}

	public bool Configurato => !string.IsNullOrWhiteSpace(opzioni.Host) && !string.IsNullOrWhiteSpace(opzioni.Mittente);

	public async Task<string?> InviaAsync(string a, string oggetto, string testo,
		CancellationToken ct, string? html = null)
	{
		if (!Configurato)
			return "Server di posta configurato a metà: manca l'indirizzo o il mittente.";
		if (opzioni.Porta == PortaSslImplicito)
			return $"La porta {PortaSslImplicito} usa SSL dal primo byte e qui non è supportata: "
				+ "usa la 587, che gli stessi provider offrono con STARTTLS.";
		try
		{
			var client = new SmtpClient(opzioni.Host, opzioni.Porta) { EnableSsl = opzioni.Tls };
			using (client)
			{
				if (!string.IsNullOrWhiteSpace(opzioni.Utente))
					client.Credentials = new NetworkCredential(opzioni.Utente, opzioni.Password);
				var messaggio = new MailMessage(opzioni.Mittente, a, oggetto, testo)
				{
					SubjectEncoding = Encoding.UTF8,
					BodyEncoding = Encoding.UTF8,
				};
				using (messaggio)
				{
					if (!string.IsNullOrWhiteSpace(html))
						messaggio.AlternateViews.Add(
							AlternateView.CreateAlternateViewFromString(html, Encoding.UTF8, "text/html"));
					await client.SendMailAsync(messaggio, ct);
					return null;
				}
			}
		}
		catch (Exception e) when (e is SmtpException or InvalidOperationException or System.IO.IOException
			or FormatException)
		{
			return e.Message;
		}
	}
}
