/*
 * Stores AI profiles as JSON files under DataRoot/ai: one global default in preferenze.json, and
 * one file per conversation named by the SHA-256 of its id. Every file is validated again by
 * Valida when it is read, so a badly edited file raises an error instead of producing a profile.
 * Fissa copies the default into a conversation once; afterwards only the budget, an empty
 * account-mode model and the owner record change. Owner identities are stored only as hashes in a
 * side file next to the profile. Every file access takes _gate, and writes go through a temporary
 * file.
 */
using System.Text;
using System.Text.Json;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Zalvoro.V2.Local;

/// <summary>Profilo AI scelto, come predefinito o fissato per una conversazione.</summary>
public sealed record ConfigurazioneAi(string Modalita = "account", string Modello = "", string Endpoint = "",
	string VariabileChiave = "", decimal BudgetEuro = 5m, int? ContestoToken = null, int? TimeoutSecondi = null,
	int? MassimoOutputToken = null, bool GestitaLocale = false);

/// <summary>Preferenze locali dell'utente. I segreti sono solo nomi di variabili.</summary>
public sealed class PreferenzeAi {
	/// <summary>
	/// Web defaults write camelCase property names and read them case-insensitively.
	/// </summary>
	private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
	private readonly object _gate = new();
	private readonly string _radice;
	public PreferenzeAi(string radice) => _radice = Path.Combine(radice, "ai");
	/// <summary>
	/// Without a saved file the default is account mode with no model.
	/// </summary>
	public ConfigurazioneAi Leggi() {
		lock (_gate) return LeggiFile(Questo())
				?? new ConfigurazioneAi();
	}
	public ConfigurazioneAi Salva(ConfigurazioneAi configurazione) {
		// Validation runs outside the lock; the normalized profile that was written is returned,
		// not the input.
		var valida = Valida(configurazione);
		lock (_gate) Scrivi(Questo(), valida);
		return valida;
	}
	/// <summary>
	/// Returns null while the conversation has no fixed profile.
	/// </summary>
	public ConfigurazioneAi? DellaConversazione(string? id) { if (id is null) return null; lock (_gate) return LeggiFile(Percorso(id)); }
	public ConfigurazioneAi Fissa(string id, bool sessionePreesistente) {
		lock (_gate) {
			// Once fixed, a profile is returned unchanged, so later edits to the default never
			// reach this conversation.
			var puntuale = LeggiFile(Percorso(id));
			if (puntuale is not null) return puntuale;
			// Seleziona la predefinita una sola volta: il suo modello, gli importi e la chiave nominata.
			var scelta = sessionePreesistente ? new ConfigurazioneAi() : Leggi();
			Scrivi(Percorso(id), scelta);
			return scelta;
		}
	}
	public ConfigurazioneAi AggiornaBudget(string id, decimal budgetEuro) {
		lock (_gate) {
			// Only zalvoro-mode profiles have a credit budget, and the new amount goes through
			// the same range checks as Salva.
			var attuale = LeggiFile(Percorso(id)) ?? throw new InvalidOperationException("La conversazione non ha ancora un profilo AI fissato.");
			if (attuale.Modalita != "zalvoro") throw new InvalidOperationException("Il saldo Zalvoro non è usato da questa conversazione.");
			var aggiornata = Valida(attuale with { BudgetEuro = budgetEuro });
			Scrivi(Percorso(id), aggiornata);
			return aggiornata;
		}
	}
	public void FissaModelloAccount(string id, string modello) {
		if (String.IsNullOrWhiteSpace(modello)) return;
		lock (_gate) {
			var attuale = LeggiFile(Percorso(id));
			// This only fills in an empty model for account mode; an existing model or another
			// mode is left as it is, and nothing is written when no profile exists.
			if (attuale?.Modalita == "account" && attuale.Modello == "")
				Scrivi(Percorso(id), Valida(attuale with { Modello = modello }));
		}
	}
	public bool TitolareCorrisponde(string id, string? identita) {
		if (String.IsNullOrWhiteSpace(identita)) return false;
		lock (_gate) {
			var registrazione = Percorso(id) + ".titolare";
			// A blank identity never matches. A conversation with no owner file matches anyone.
			// Otherwise the comparison is against the hash of the trimmed, lowercased identity, so
			// "A@x " matches "a@x".
			return !File.Exists(registrazione) || File.ReadAllText(registrazione) == Identificativo(identita.Trim().ToLowerInvariant());
		}
	}
	public void FissaTitolare(string id, string? identita) {
		lock (_gate) {
			// This check also rejects a null or blank identity, so the identity! below is never
			// null.
			if (!TitolareCorrisponde(id, identita))
				throw new InvalidOperationException("Questa conversazione usa il saldo di un altro account Zalvoro. " +
					"Rientra con quell'account oppure crea una nuova conversazione.");
			var registrazione = Percorso(id) + ".titolare";
			Directory.CreateDirectory(Path.GetDirectoryName(registrazione)!);
			// Il titolare si fissa alla prima registrazione e poi non cambia.
			if (!File.Exists(registrazione))
				File.WriteAllText(registrazione, Identificativo(identita!.Trim().ToLowerInvariant()));
		}
	}

	public static ConfigurazioneAi Valida(ConfigurazioneAi c) {
		// Examples: "API" becomes "api", "cloud" is rejected, and a null mode is rejected.
		var m = c.Modalita?.Trim().ToLowerInvariant();
		if (m is not ("account" or "api" or "zalvoro" or "locale")) throw new ArgumentException("Scegli account, API personale, AI Zalvoro o modello locale.");
		var modello = (c.Modello ?? "").Trim();
		if (m == "account") {
			if (modello.Length > 160 || modello.Any(Char.IsControl))
				throw new ArgumentException("Modello non valido.");
			// Account mode keeps only the model; endpoint, key and token limits are dropped, and
			// the budget falls back to the record default.
			return new ConfigurazioneAi("account", modello);
		}
		if (modello.Length is < 1 or > 160 || modello.Any(Char.IsControl))
			throw new ArgumentException("Indica esplicitamente il modello da usare.");
		if (m == "locale") {
			if (!String.IsNullOrWhiteSpace(c.VariabileChiave))
				throw new ArgumentException("Il modello locale non usa chiavi cloud: lascia vuota la variabile della chiave.");
			// These range checks let null through, so a local profile may leave context, timeout
			// and output unset.
			if (c.ContestoToken is < 1024 or > 1048576)
				throw new ArgumentException("Il contesto locale deve essere compreso fra 1.024 e 1.048.576 token.");
			if (c.TimeoutSecondi is < 30 or > 3600)
				throw new ArgumentException("Il tempo di attesa locale deve essere compreso fra 30 e 3.600 secondi.");
			// For example, context 4096 with output 4096 fails, while context 4096 with output
			// 2048 passes.
			if (c.MassimoOutputToken is < 128 or > 32768 || c.MassimoOutputToken >= c.ContestoToken)
				throw new ArgumentException("La risposta massima locale deve essere fra 128 e 32.768 token e inferiore al contesto.");
			// Local profiles carry no budget or key, and their endpoint is normalized by
			// EndpointLocale.
			return new ConfigurazioneAi("locale", modello, EndpointLocale(c.Endpoint), "", 0,
				c.ContestoToken, c.TimeoutSecondi, c.MassimoOutputToken, c.GestitaLocale);
		}
		// The budget must have at most two decimals: 12.34 passes, while 12.345, 0 and 1000.01
		// fail.
		if (c.BudgetEuro is <= 0 or > 1000 || decimal.Round(c.BudgetEuro, 2) != c.BudgetEuro)
			throw new ArgumentException("Il budget deve essere compreso fra 0,01 e 1.000 euro, con al massimo due decimali.");
		// The zalvoro mode clears any endpoint and key that were supplied.
		if (m == "zalvoro") return new ConfigurazioneAi(m, modello, "", "", c.BudgetEuro);
		var endpoint = (c.Endpoint ?? "").Trim().TrimEnd('/');
		if (!Uri.TryCreate(endpoint, UriKind.Absolute, out var uri) || uri.UserInfo.Length > 0 || uri.Query.Length > 0 || uri.Fragment.Length > 0
			|| (uri.Scheme != Uri.UriSchemeHttps && (uri.Scheme != Uri.UriSchemeHttp || !uri.IsLoopback)))
			throw new ArgumentException("L'endpoint Responses deve usare HTTPS, oppure HTTP su localhost, senza credenziali né query nell'indirizzo.");
		var chiave = (c.VariabileChiave ?? "").Trim();
		// A key variable name may be omitted only for a loopback endpoint. A name must start with
		// a letter or underscore and be at most 100 characters long.
		if ((chiave.Length == 0 && !uri.IsLoopback)
			|| chiave.Length > 0 && !Regex.IsMatch(chiave, "^[A-Za-z_][A-Za-z0-9_]{0,99}$"))
			throw new ArgumentException("Indica il nome della variabile d'ambiente che contiene la chiave API; non incollare la chiave.");
		if (chiave.Length > 0 && VariabileRiservata(chiave))
			throw new ArgumentException("Questa variabile d'ambiente è riservata al sistema o ad altri servizi e non può essere usata come chiave API.");
		return new ConfigurazioneAi(m, modello, endpoint, chiave, c.BudgetEuro);
	}
	/// <summary>Variabili del sistema, dei segreti di Zalvoro e di altri servizi, che non
	/// possono fare da chiave API per un profilo AI.</summary>
	private static bool VariabileRiservata(string nome) {
		// The comparison is case-insensitive because the name is uppercased first; names that
		// match exactly or by prefix are refused.
		var n = nome.ToUpperInvariant();
		if (n is "PATH" or "HOME" or "TEMP" or "PATHEXT" or "COMSPEC" or "APPDATA" or "SYSTEMROOT"
			or "WINDIR" or "USERPROFILE" or "LOCALAPPDATA" or "COMPUTERNAME" or "GITHUB_TOKEN"
			or "GITLAB_TOKEN" or "TMP" or "USERNAME" or "GH_TOKEN" or "NPM_TOKEN" or "NUGET_API_KEY") return true;
		return n.StartsWith("ZALVORO_PORTALE", StringComparison.Ordinal)
			|| n.StartsWith("ZALVORO_STRIPE", StringComparison.Ordinal)
			|| n.StartsWith("ZALVORO_SMTP", StringComparison.Ordinal)
			|| n.StartsWith("ZALVORO_FIRMA", StringComparison.Ordinal)
			|| n.StartsWith("ZALVORO_AI_GATEWAY", StringComparison.Ordinal)
			|| n.StartsWith("STRIPE_", StringComparison.Ordinal)
			|| n.StartsWith("SMTP_", StringComparison.Ordinal)
			|| n.StartsWith("AWS_SECRET", StringComparison.Ordinal)
			|| n.StartsWith("AWS_SESSION", StringComparison.Ordinal);
	}
	/// <summary>Endpoint locale con indirizzo loopback verificato: «localhost» diventa 127.0.0.1,
	/// altrimenti si accetta solo un IP loopback letterale, IPv4 o IPv6. Indirizzi di rete o nomi
	/// remoti vengono respinti.</summary>
	public static string EndpointLocale(string? indirizzo) {
		var raw = (indirizzo ?? "").Trim().TrimEnd('/');
		if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri) || uri.Scheme is not "http" and not "https"
			|| uri.UserInfo.Length > 0 || uri.Query.Length > 0 || uri.Fragment.Length > 0)
			throw new ArgumentException("L'endpoint locale deve usare HTTP o HTTPS sul PC, senza credenziali, query o frammenti.");
		// The host is taken from the raw text, because Uri would already have normalized forms
		// such as 127.1 into 127.0.0.1.
		var hostDigitato = Regex.Match(raw, @"^https?://(?<host>\[[^\]]+\]|[^/:]+)(?::[0-9]+)?(?:/.*)?$",
			RegexOptions.IgnoreCase).Groups["host"].Value;
		if (hostDigitato.Equals("localhost", StringComparison.OrdinalIgnoreCase))
			return new UriBuilder(uri) { Host = "127.0.0.1" }.Uri.AbsoluteUri.TrimEnd('/');
		var indirizzoDigitato = hostDigitato.Trim('[', ']');
		if (!IPAddress.TryParse(indirizzoDigitato, out var ip) || !IPAddress.IsLoopback(ip)
			|| ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && indirizzoDigitato != ip.ToString()
			|| ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 && !hostDigitato.StartsWith('['))
			throw new ArgumentException("Il modello locale deve ascoltare su un IP loopback letterale (127.0.0.1 o ::1), oppure localhost.");
		return uri.AbsoluteUri.TrimEnd('/');
	}
	/// <summary>
	/// Gives 64 lowercase hex characters, so any id or identity becomes a safe, fixed-length file
	/// name or owner record.
	/// </summary>
	public static string Identificativo(string valore) =>
		Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(valore))).ToLowerInvariant();
	private string Questo() => Path.Combine(_radice, "preferenze.json");
	private string Percorso(string? id) => Path.Combine(_radice, "conversazioni", Identificativo(id!) + ".json");
	/// <summary>
	/// A stored literal null raises InvalidDataException; any other content is validated again as
	/// if it were being saved.
	/// </summary>
	private static ConfigurazioneAi? LeggiFile(string p) => File.Exists(p)
		? Valida(JsonSerializer.Deserialize<ConfigurazioneAi>(File.ReadAllText(p), Json)
				?? throw new InvalidDataException("Configurazione AI non leggibile."))
		: null;
	/// <summary>
	/// The JSON is written to a .tmp file and then moved over the target, so a reader sees either
	/// the old content or the new content, never a partial file.
	/// </summary>
	private static void Scrivi(string p, ConfigurazioneAi c) { Directory.CreateDirectory(Path.GetDirectoryName(p)!); File.WriteAllText(p + ".tmp", JsonSerializer.Serialize(c, Json)); File.Move(p + ".tmp", p, overwrite: true); }
}
