using System.Text;
using Zalvoro.V2.Commerce;
using Zalvoro.V2.Core;

namespace Zalvoro.V2.Local;

/// <summary>
/// Le impostazioni che arrivano in un <c>POST</c> della maschera di amministrazione:
/// <c>null</c> dove il valore non è stato indicato.
/// </summary>
public sealed record ImpostazioniRequest(
	string? Tia,
	bool? CreditiAttivi,
	decimal? Moltiplicatore,
	bool? RegistrazioneAperta = null,
	int? CreditiOmaggio = null,
	string? CopieTia = null,
	bool? TiaSimulato = null);

/// <summary>
/// Una riga della matrice prezzi: provider, modello, le due tariffe per milione,
/// la valuta e la fonte, com'è scritta nel <c>POST</c> della maschera.
/// </summary>
public sealed record TariffaRequest(
	string Provider,
	string Modello,
	decimal InputPerMilione,
	decimal OutputPerMilione,
	string Valuta,
	string Fonte);

/// <summary>
/// Una richiesta verso un modello dopo l'autenticazione della chiamata: la struttura
/// con i parametri e l'identificativo dell'applicazione che la usa.
/// </summary>
public sealed record RichiestaModello(ModelRequest Richiesta, string ChiaveUso);

/// <summary>
/// La sessione del portale sulla macchina di questa installazione.
///
/// Il portale manda il suo gettone, l'indirizzo e il ruolo dell'operatore: la sessione
/// li tiene fino alla scadenza ed emette un gettone locale, l'unico che
/// <see cref="Riconosce"/> accetta. Il gettone del portale va riverificato dopo ogni
/// intervallo di riverifica (<see cref="DaRiverificare"/>); i dati confermati si
/// scrivono con <see cref="Aggiorna"/>.
/// </summary>
public sealed class SessionePortale {
	/// <summary>
	/// L'intervallo ordinario di riverifica: la sessione chiede una nuova conferma
	/// al portale dopo al massimo questo tempo.
	/// </summary>
	public static readonly TimeSpan PredefinitoRiverifica = TimeSpan.FromMinutes(1);

	private readonly Lock _serratura = new();
	private string? _gettoneLocale;
	private string? _gettonePortale;

	/// <summary>
	/// L'intervallo tra due riletture del gettone dal portale.
	/// </summary>
	public TimeSpan OgniQuantoRiverificare { get; init; } = PredefinitoRiverifica;

	/// <summary>
	/// Il file dove la sessione si ricorda tra due avvii del locale. Vuoto (il default),
	/// la sessione non viene scritta su disco.
	/// </summary>
	public string Archivio { get; init; } = "";

	/// <summary>L'indirizzo dell'operatore della sessione.</summary>
	public string? Email { get; private set; }

	/// <summary>Il ruolo dell'operatore della sessione.</summary>
	public string? Ruolo { get; private set; }

	/// <summary>L'istante in cui la sessione scade.</summary>
	public DateTimeOffset Scade { get; private set; }

	/// <summary>L'istante dell'ultima conferma con il portale.</summary>
	public DateTimeOffset Verificata { get; private set; }
	/// <summary>
	/// Se vale la pena rileggere il gettone dal portale, adesso: la sessione è ancora
	/// attiva e l'ultima conferma è lontana almeno quanto l'intervallo di
	/// riverifica.
	/// </summary>
	public bool DaRiverificare(DateTimeOffset adesso) {
		lock (_serratura) return Attiva && adesso - Verificata >= OgniQuantoRiverificare;
	}

	/// <summary>
	/// Scrive nella sessione i dati <b>confermati dal portale</b>: l'<paramref name="email"/>
	/// e il <paramref name="ruolo"/> letti ora, e l'istante di questa conferma perché
	/// la prossima rilettura si faccia dopo l'intervallo. Solo se c'è una sessione
	/// aperta, e solo sui dati, mai sul gettone.
	/// </summary>
	public void Aggiorna(string email, string ruolo, DateTimeOffset adesso)
	{
		lock (_serratura)
		{
			if (_gettonePortale is null) return;
			Email = email;
			Ruolo = ruolo;
			Verificata = adesso;
		}
	}

	/// <summary>
	/// Il gettone del portale se la sessione è ancora attiva, altrimenti <c>null</c>.
	/// </summary>
	public string? GettonePortale {
		get {
			lock (_serratura) return Attiva ? _gettonePortale : null;
		}
	}

	private bool Attiva => _gettonePortale is not null && DateTimeOffset.UtcNow < Scade;

	/// <summary>
	/// Apre la sessione con il gettone del portale, i dati dell'operatore e la
	/// <paramref name="durata"/>, e torna il gettone locale nuovo. Il nuovo gettone
	/// sostituisce ogni gettone locale già emesso.
	/// </summary>
	public string Apri(string gettonePortale, string? email, string? ruolo, TimeSpan durata) {
		lock (_serratura) {
			_gettonePortale = gettonePortale;
			_gettoneLocale =
				Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
			Email = email;
			Ruolo = ruolo;
			Verificata = DateTimeOffset.UtcNow;
			Scade = DateTimeOffset.UtcNow + durata;
			var locale = _gettoneLocale;
			Ricorda();
			return locale;
		}
	}

	/// <summary>
	/// Scrive sulla macchina la sessione ora in memoria, cifrata per il profilo di Windows,
	/// o la cancella se non c'è una sessione da ricordare. I guasti di scrittura sono
	/// ignorati: non tolgono nulla al funzionamento in corso.
	/// </summary>
	private void Ricorda() {
		if (Archivio.Length == 0 || !OperatingSystem.IsWindows()) return;
		try {
			if (_gettonePortale is null || _gettoneLocale is null) {
				if (File.Exists(Archivio)) File.Delete(Archivio);
				return;
			}
			var voce = System.Text.Json.JsonSerializer.Serialize(
				new Ricordo(_gettoneLocale, _gettonePortale, Email ?? "", Ruolo ?? "utente", Scade));
			Directory.CreateDirectory(Path.GetDirectoryName(Archivio)!);
			File.WriteAllBytes(
				Archivio,
				System.Security.Cryptography.ProtectedData.Protect(
					System.Text.Encoding.UTF8.GetBytes(voce),
					null,
					System.Security.Cryptography.DataProtectionScope.CurrentUser));
		}
		catch (Exception err) when (
			err is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException) { }
	}

	/// <summary>
	/// Riapre all'avvio la sessione ricordata, se la voce nel file non è ancora
	/// scaduta: torna il gettone locale (<c>null</c> se non c'è nulla da ripristinare).
	/// Il gettone del portale ripristinato va riverificato alla prima occasione.
	/// </summary>
	public string? Ripristina() {
		if (Archivio.Length == 0 || !OperatingSystem.IsWindows() || !File.Exists(Archivio)) return null;
		try {
			var voce = System.Text.Json.JsonSerializer.Deserialize<Ricordo>(
				System.Text.Encoding.UTF8.GetString(
					System.Security.Cryptography.ProtectedData.Unprotect(
						File.ReadAllBytes(Archivio),
						null,
						System.Security.Cryptography.DataProtectionScope.CurrentUser)));
			if (voce is null || voce.Scade <= DateTimeOffset.UtcNow) {
				File.Delete(Archivio);
				return null;
			}
			lock (_serratura) {
				_gettoneLocale = voce.GettoneLocale;
				_gettonePortale = voce.GettonePortale;
				Email = voce.Email;
				Ruolo = voce.Ruolo;
				Scade = voce.Scade;
				// MinValue = mai riletto: la prima verifica è subito dovuta
				Verificata = DateTimeOffset.MinValue;
			}
			return voce.GettoneLocale;
		}
		catch (Exception err) when (err is IOException or System.Security.Cryptography.CryptographicException
			or System.Text.Json.JsonException or UnauthorizedAccessException) {
			// file illeggibile o non decifrabile: si cancella e si riparte senza sessione
			try { File.Delete(Archivio); } catch (IOException) { }
			return null;
		}
	}

	/// <summary>La voce ricordata sulla macchina per riaprire la sessione dopo un riavvio.</summary>
	private sealed record Ricordo(
		string GettoneLocale, string GettonePortale, string Email, string Ruolo, DateTimeOffset Scade);

	/// <summary>
	/// Chiude la sessione e dimentica gettoni e dati dell'operatore.
	/// </summary>
	public void Chiudi() {
		lock (_serratura) {
			_gettoneLocale = null;
			_gettonePortale = null;
			Email = null;
			Ruolo = null;
			Scade = default;
			Ricorda();
		}
	}

	/// <summary>
	/// <c>true</c> se il <paramref name="gettoneLocale"/> corrisponde a quello emesso
	/// per la sessione attiva.
	/// </summary>
	public bool Riconosce(string? gettoneLocale) {
		if (string.IsNullOrEmpty(gettoneLocale)) return false;
		lock (_serratura) {
			if (!Attiva || _gettoneLocale is null) return false;
			return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
				Encoding.ASCII.GetBytes(gettoneLocale), Encoding.ASCII.GetBytes(_gettoneLocale));
		}
	}
}
