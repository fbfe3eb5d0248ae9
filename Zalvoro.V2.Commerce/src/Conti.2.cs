using System.Net.Mail;
using System.Security.Cryptography;

using Microsoft.Data.Sqlite;

using Zalvoro.V2.Engine;

namespace Zalvoro.V2.Commerce;

/// <summary>Chi può accedere al sistema, e a fare cosa.</summary>
public sealed class Conti
{
	/// <summary>Quanto resta chiuso un conto dopo troppi tentativi sbagliati.</summary>
	public static readonly TimeSpan DurataBlocco = TimeSpan.FromMinutes(15);

	/// <summary>Dopo quanti tentativi sbagliati di fila si blocca il conto.</summary>
	public const int TentativiPrimaDelBlocco = 5;

	/// <summary>Per quanto un gettone resta valido senza che se ne faccia un altro.</summary>
	public static readonly TimeSpan DurataSessione = TimeSpan.FromHours(12);

	public static readonly IReadOnlySet<string> Ruoli = new HashSet<string>(StringComparer.Ordinal) { "titolare", "utente" };

	private readonly ZalvoroStore _store;
	private readonly IClock _clock;

	public Conti(ZalvoroStore store, IClock clock)
	{
		_store = store;
		_clock = clock;
		_store.InTransazione((cn, tx) =>
		{
			using var cmd = cn.CreateCommand(); cmd.Transaction = tx;
			cmd.CommandText = """
			CREATE TABLE IF NOT EXISTS conti (
			    conto_id TEXT PRIMARY KEY,
			    email TEXT NOT NULL,
			    impronta_password TEXT NOT NULL,
			    ruolo TEXT NOT NULL,
			    attivo INTEGER NOT NULL,
			    tentativi_falliti INTEGER NOT NULL DEFAULT 0,
			    bloccato_fino_a TEXT,
			    creato_il TEXT NOT NULL
			);
			CREATE UNIQUE INDEX IF NOT EXISTS ix_conti_email ON conti(email);

			CREATE TABLE IF NOT EXISTS sessioni (
			    impronta_gettone TEXT PRIMARY KEY,
			    conto_id TEXT NOT NULL,
			    creata_il TEXT NOT NULL,
			    scade_il TEXT NOT NULL,
			    chiusa_il TEXT,
			    FOREIGN KEY(conto_id) REFERENCES conti(conto_id)
			);
			CREATE INDEX IF NOT EXISTS ix_sessioni_conto ON sessioni(conto_id);
			""";
			cmd.ExecuteNonQuery();
			return 0;
		});
	}

	private static string Normalizza(string email) => (email ?? string.Empty).Trim().ToLowerInvariant();

	/// <summary>
	/// Se un indirizzo è buono per mandarci una posta: deve contenere un <c>'@'</c>, essere
	/// accettato da <c>MailAddress.TryCreate</c> e coincidere esattamente con l'indirizzo che ne
	/// risulta (niente nome visualizzato, niente spazi intorno).
	/// </summary>
	public static bool IndirizzoSpedibile(string email)
		=> !string.IsNullOrEmpty(email) && email.Contains('@') && MailAddress.TryCreate(email, out var indirizzo)
			&& string.Equals(indirizzo.Address, email, StringComparison.Ordinal);

	private static string ImprontaGettone(string gettone) => Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(gettone)));

	/// <summary>Quanti conti ci sono?</summary>
	public int Quanti() => _store.InLettura(cn =>
	{
		using var cmd = cn.CreateCommand();
		cmd.CommandText = "SELECT COUNT(*) FROM conti;";
		return Convert.ToInt32(cmd.ExecuteScalar());
	});

	public Conto Registra(string email, string password, string ruolo = Ruolo.Utente)
	{
		var normalizzata = Normalizza(email);
		if (!IndirizzoSpedibile(normalizzata))
		{
			throw new ArgumentException("Email non valida.");
		}

		if (Password.Controlla(password, normalizzata) is { } errore)
		{
			throw new ArgumentException(errore);
		}

		var conto = new Conto(Guid.NewGuid().ToString("n"), normalizzata, ruolo, true, 0, null, _clock.Now);
		var impronta = Password.Impronta(password);
		try
		{
			_store.InTransazione((cn, tx) =>
			{
				using var cmd = cn.CreateCommand(); cmd.Transaction = tx;
				cmd.CommandText = """
				INSERT INTO conti (conto_id,email,impronta_password,ruolo,attivo,tentativi_falliti,bloccato_fino_a,creato_il)
				VALUES ($i,$e,$h,$r,1,0,NULL,$c);
				""";
				cmd.Parameters.AddWithValue("$i", conto.ContoId);
				cmd.Parameters.AddWithValue("$e", conto.Email);
				cmd.Parameters.AddWithValue("$h", impronta);
				cmd.Parameters.AddWithValue("$r", ruolo);
				cmd.Parameters.AddWithValue("$c", conto.CreatoIl.ToString("O"));
				return cmd.ExecuteNonQuery();
			});
		}
		catch (SqliteException e) when (e.SqliteErrorCode == 19) // violazione di vincolo: email già usata
		{
			throw new ArgumentException("Esiste già un conto con questa email.");
		}
		return conto;
	}

	public Conto? PerEmail(string email) => _store.InLettura(cn => LeggiPerEmail(cn, Normalizza(email))?.Conto);

	public Conto? PerId(string contoId) => _store.InLettura(cn =>
	{
		using var cmd = cn.CreateCommand();
		cmd.CommandText = """
		SELECT conto_id,email,ruolo,attivo,tentativi_falliti,bloccato_fino_a,creato_il
		FROM conti WHERE conto_id=$i;
		""";
		cmd.Parameters.AddWithValue("$i", contoId);
		using var r = cmd.ExecuteReader();
		if (!r.Read())
		{
			return null;
		}
		return new Conto(r.GetString(0), r.GetString(1), r.GetString(2), r.GetInt32(3) == 1,
			r.GetInt32(4), r.IsDBNull(5) ? null : DateTimeOffset.Parse(r.GetString(5)), DateTimeOffset.Parse(r.GetString(6)));
	});

	private sealed record Riga(Conto Conto, string ImprontaPassword);

	private static Riga? LeggiPerEmail(SqliteConnection cn, string email)
	{
		using var cmd = cn.CreateCommand();
		cmd.CommandText = """
		SELECT conto_id,email,impronta_password,ruolo,attivo,tentativi_falliti,bloccato_fino_a,creato_il
		FROM conti WHERE email=$e;
		""";
		cmd.Parameters.AddWithValue("$e", email);
		using var r = cmd.ExecuteReader();
		if (!r.Read())
		{
			return null;
		}
		var conto = new Conto(r.GetString(0), r.GetString(1), r.GetString(3), r.GetInt32(4) == 1,
			r.GetInt32(5), r.IsDBNull(6) ? null : DateTimeOffset.Parse(r.GetString(6)), DateTimeOffset.Parse(r.GetString(7)));
		return new Riga(conto, r.GetString(2));
	}

	/// <summary>Verifica la password e, se giusta, mette in funzione una sessione.</summary>
	public EsitoAccesso Accedi(string email, string password)
	{
		var normalizzata = Normalizza(email);
		var adesso = _clock.Now;

		return _store.InTransazione((cn, tx) =>
		{
			var riga = LeggiPerEmail(cn, normalizzata);

			// Stesso messaggio per «non esiste» e «password sbagliata»: chi inserisce l'email non
			// deve capire se l'indirizzo è registrato o no.
			if (riga is null || !riga.Conto.Attivo)
			{
				return new EsitoAccesso(null, null, "Email o password non validi.");
			}

			if (riga.Conto.BloccatoFinoA is { } bloccato && bloccato > adesso)
			{
				var mancano = Math.Max(1, (int)Math.Ceiling((bloccato - adesso).TotalMinutes));
				return new EsitoAccesso(null, null, $"Conto bloccato per troppi tentativi falliti. Riprova fra {mancano} minuti.");
			}

			if (!Password.Verifica(password, riga.ImprontaPassword))
			{
				var falliti = riga.Conto.TentativiFalliti + 1;
				var bloccoFinoA = falliti >= TentativiPrimaDelBlocco ? adesso + DurataBlocco : (DateTimeOffset?)null;
				using (var cmd = cn.CreateCommand())
				{
					cmd.Transaction = tx;
					cmd.CommandText = "UPDATE conti SET tentativi_falliti=$t, bloccato_fino_a=$b WHERE conto_id=$i;";
					cmd.Parameters.AddWithValue("$t", falliti);
					cmd.Parameters.AddWithValue("$b", bloccoFinoA?.ToString("O") ?? (object)DBNull.Value);
					cmd.Parameters.AddWithValue("$i", riga.Conto.ContoId);
					cmd.ExecuteNonQuery();
				}
				return new EsitoAccesso(null, null, "Email o password non validi.");
			}

			// Password giusta: si azzera il contatore e si apre una sessione.
			using (var cmd = cn.CreateCommand())
			{
				cmd.Transaction = tx;
				cmd.CommandText = "UPDATE conti SET tentativi_falliti=0, bloccato_fino_a=NULL WHERE conto_id=$i;";
				cmd.Parameters.AddWithValue("$i", riga.Conto.ContoId);
				cmd.ExecuteNonQuery();
			}
			// Base64Url: il gettone deve poter viaggiare in un indirizzo o in un'intestazione senza
			// essere riscritto, quindi niente '+', '/' né '=' finali.
			var gettone = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
				.Replace('+', '-').Replace('/', '_').TrimEnd('=');
			using (var cmd = cn.CreateCommand())
			{
				cmd.Transaction = tx;
				cmd.CommandText = "INSERT INTO sessioni (impronta_gettone,conto_id,creata_il,scade_il) VALUES ($h,$c,$a,$s);";
				cmd.Parameters.AddWithValue("$h", ImprontaGettone(gettone));
				cmd.Parameters.AddWithValue("$c", riga.Conto.ContoId);
				cmd.Parameters.AddWithValue("$a", adesso.ToString("O"));
				cmd.Parameters.AddWithValue("$s", (adesso + DurataSessione).ToString("O"));
				cmd.ExecuteNonQuery();
			}
			var conto = riga.Conto with { TentativiFalliti = 0, BloccatoFinoA = null };
			return new EsitoAccesso(conto, gettone, null);
		});
	}

	/// <summary>Il conto di un gettone ancora valido, se c'è.</summary>
	public Conto? DaGettone(string gettone)
	{
		if (string.IsNullOrWhiteSpace(gettone))
		{
			return null;
		}
		var impronta = ImprontaGettone(gettone);
		var adesso = _clock.Now;
		return _store.InLettura(cn =>
		{
			using var cmd = cn.CreateCommand();
			cmd.CommandText = """
			SELECT c.conto_id,c.email,c.ruolo,c.attivo,c.tentativi_falliti,c.bloccato_fino_a,c.creato_il,s.scade_il,s.chiusa_il
			FROM sessioni s JOIN conti c ON c.conto_id = s.conto_id
			WHERE s.impronta_gettone=$h;
			""";
			cmd.Parameters.AddWithValue("$h", impronta);
			using var r = cmd.ExecuteReader();
			if (!r.Read())
			{
				return null;
			}
			var chiusa = !r.IsDBNull(8);
			if (chiusa)
			{
				return null;
			}
			var scade = DateTimeOffset.Parse(r.GetString(7));
			if (scade <= adesso)
			{
				return null;
			}
			if (r.GetInt32(3) != 1)
			{
				return null; // sessione aperta, conto disabilitato dopo: non vale più
			}
			return new Conto(r.GetString(0), r.GetString(1), r.GetString(2), true,
				r.GetInt32(4), r.IsDBNull(5) ? null : DateTimeOffset.Parse(r.GetString(5)), DateTimeOffset.Parse(r.GetString(6)));
		});
	}

	/// <summary>
	/// Cambia la password di un conto, verificando prima quella attuale. Restituisce <c>null</c> se
	/// l'operazione è riuscita, altrimenti il motivo. Chiude anche tutte le sessioni aperte, perché
	/// chi ha cambiato password non vuole portarsi dietro chi aveva già indovinato la precedente.
	/// </summary>
	public string? CambiaPassword(string contoId, string vecchia, string nuova)
	{
		var conto = PerId(contoId);
		if (conto is null)
		{
			return "Conto inesistente.";
		}
		if (Password.Controlla(nuova, conto.Email) is { } errore)
		{
			return errore;
		}
		if (vecchia == nuova)
		{
			return "La nuova password è uguale a quella vecchia.";
		}

		var adesso = _clock.Now;
		return _store.InTransazione((cn, tx) =>
		{
			var riga = LeggiPerEmail(cn, conto.Email);
			if (riga is null || !Password.Verifica(vecchia, riga.ImprontaPassword))
			{
				return "La password attuale non è corretta.";
			}
			using (var cmd = cn.CreateCommand())
			{
				cmd.Transaction = tx;
				cmd.CommandText = "UPDATE conti SET impronta_password=$h WHERE conto_id=$i;";
				cmd.Parameters.AddWithValue("$h", Password.Impronta(nuova));
				cmd.Parameters.AddWithValue("$i", contoId);
				cmd.ExecuteNonQuery();
			}
			using (var cmd = cn.CreateCommand())
			{
				cmd.Transaction = tx;
				cmd.CommandText = "UPDATE sessioni SET chiusa_il=$q WHERE conto_id=$i AND chiusa_il IS NULL;";
				cmd.Parameters.AddWithValue("$q", adesso.ToString("O"));
				cmd.Parameters.AddWithValue("$i", contoId);
				cmd.ExecuteNonQuery();
			}
			return null;
		});
	}

	// --- amministrazione dei conti ---

	/// <summary>Tutti i conti, dal più vecchio al più nuovo.</summary>
	public IReadOnlyList<Conto> Elenco() => _store.InLettura(cn =>
	{
		var conti = new List<Conto>();
		using var cmd = cn.CreateCommand();
		cmd.CommandText = """
			SELECT conto_id,email,ruolo,attivo,tentativi_falliti,bloccato_fino_a,creato_il
			FROM conti ORDER BY creato_il;
			""";
		using var r = cmd.ExecuteReader();
		while (r.Read())
		{
			conti.Add(new Conto(r.GetString(0), r.GetString(1), r.GetString(2), r.GetInt32(3) == 1, r.GetInt32(4),
				r.IsDBNull(5) ? null : DateTimeOffset.Parse(r.GetString(5)), DateTimeOffset.Parse(r.GetString(6))));
		}
		return (IReadOnlyList<Conto>)conti;
	});

	/// <summary>
	/// Cambia il ruolo di un conto. <c>null</c> se l'operazione è riuscita, altrimenti il motivo.
	/// </summary>
	public string? ImpostaRuolo(string contoId, string ruolo)
	{
		if (!Ruoli.Contains(ruolo))
		{
			return $"Ruolo «{ruolo}» sconosciuto. Ammessi: {string.Join(", ", Ruoli)}.";
		}
		return _store.InTransazione((cn, tx) =>
		{
			// La verifica e la scrittura stanno nella stessa transazione: due titolari che togliessero
			// i ruoli insieme, ciascuno visto dall'altro quando ancora ce n'era uno, qui non passano.
			using (var cmd = cn.CreateCommand())
			{
				cmd.Transaction = tx;
				cmd.CommandText = "SELECT COUNT(*) FROM conti WHERE ruolo='titolare' AND attivo=1 AND conto_id<>$i;";
				cmd.Parameters.AddWithValue("$i", contoId);
				var altri = Convert.ToInt32(cmd.ExecuteScalar());
				if (ruolo != Ruolo.Titolare && altri == 0)
				{
					return "È l'ultimo titolare: toglierlo lascerebbe l'installazione senza nessuno che possa amministrarla.";
				}
			}
			using var aggiorna = cn.CreateCommand();
			aggiorna.Transaction = tx;
			aggiorna.CommandText = "UPDATE conti SET ruolo=$r WHERE conto_id=$i;";
			aggiorna.Parameters.AddWithValue("$r", ruolo);
			aggiorna.Parameters.AddWithValue("$i", contoId);
			return aggiorna.ExecuteNonQuery() == 1 ? null : "Conto inesistente.";
		});
	}

	/// <summary>
	/// Abilita o disabilita un conto. Disabilitarne uno chiude anche le sue sessioni: senza, un conto
	/// fermato a mezzogiorno resterebbe dentro fino alle dodici del giorno dopo.
	/// </summary>
	public string? ImpostaAttivo(string contoId, bool attivo)
	{
		return _store.InTransazione((cn, tx) =>
		{
			// La verifica sta deliberatamente nella stessa transazione dell'UPDATE: così nemmeno
			// due titolari insieme riescono a fermarsi a vicenda.
			if (!attivo)
			{
				using var conta = cn.CreateCommand();
				conta.Transaction = tx;
				conta.CommandText = "SELECT COUNT(*) FROM conti WHERE ruolo='titolare' AND attivo=1 AND conto_id<>$i;";
				conta.Parameters.AddWithValue("$i", contoId);
				if (Convert.ToInt32(conta.ExecuteScalar()) == 0)
				{
					return "È l'ultimo titolare attivo: bloccarlo lascerebbe l'installazione senza nessuno che possa amministrarla.";
				}
			}
			using var cmd = cn.CreateCommand();
			cmd.Transaction = tx;
			cmd.CommandText = "UPDATE conti SET attivo=$a WHERE conto_id=$i;";
			cmd.Parameters.AddWithValue("$a", attivo ? 1 : 0);
			cmd.Parameters.AddWithValue("$i", contoId);
			if (cmd.ExecuteNonQuery() != 1)
			{
				return "Conto inesistente.";
			}
			if (!attivo)
			{
				using var chiudi = cn.CreateCommand();
				chiudi.Transaction = tx;
				chiudi.CommandText = "UPDATE sessioni SET chiusa_il=$q WHERE conto_id=$i AND chiusa_il IS NULL;";
				chiudi.Parameters.AddWithValue("$q", _clock.Now.ToString("o"));
				chiudi.Parameters.AddWithValue("$i", contoId);
				chiudi.ExecuteNonQuery();
			}
			return null;
		});
	}

	/// <summary>Chiude una sessione (uscita manuale).</summary>
	public void Esci(string gettone)
	{
		if (string.IsNullOrWhiteSpace(gettone))
		{
			return;
		}
		var impronta = ImprontaGettone(gettone);
		var adesso = _clock.Now;
		_store.InTransazione((cn, tx) =>
		{
			using var cmd = cn.CreateCommand();
			cmd.Transaction = tx;
			cmd.CommandText = "UPDATE sessioni SET chiusa_il=$q WHERE impronta_gettone=$h AND chiusa_il IS NULL;";
			cmd.Parameters.AddWithValue("$q", adesso.ToString("O"));
			cmd.Parameters.AddWithValue("$h", impronta);
			return cmd.ExecuteNonQuery();
		});
	}
}
