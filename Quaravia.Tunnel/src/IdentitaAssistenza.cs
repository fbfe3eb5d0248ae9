using System.Security.Cryptography;
using System.Text;

namespace Quaravia.Tunnel;

/// <summary>
/// L'identità del tecnico e della postazione: i dati che ciascuno firma nella
/// stretta di mano, e la loro verifica.
///
/// La firma del tecnico copre il trascritto, il conto, il modo e la postazione
/// chiesta: una dichiarazione firmata per un modo o per una postazione non vale
/// per un altro modo o per un'altra postazione.
/// </summary>
public static class IdentitaAssistenza {
	/// <summary>La postazione attesa quando il chiamante non ne indica una:
	/// lo sportello con il codice.</summary>
	public const string SportelloConCodice = "sportello-con-codice";
	/// <summary>Le etichette che aprono i dati firmati: tengono separate le
	/// firme tra loro.</summary>
	private static readonly byte[] EtichettaTecnico = Encoding.ASCII.GetBytes("quaravia-assistenza/1 identita del tecnico");
	private static readonly byte[] EtichettaPostazione = Encoding.ASCII.GetBytes("quaravia-assistenza/1 identita della postazione");
	/// <summary>L'etichetta della sfida dello sportello: la firma copre il nonce
	/// della connessione, non un trascritto.</summary>
	private static readonly byte[] EtichettaSfida = Encoding.ASCII.GetBytes("quaravia-assistenza/1 sportello permanente");

	/// <summary>I byte firmati dal tecnico: etichetta + 0x00 + trascritto + conto
	/// (UTF-8, normalizzato) + 0x00 + modo + 0x00 + postazione (UTF-8, non
	/// normalizzati).</summary>
	public static byte[] DatiDelTecnico(ReadOnlySpan<byte> trascritto, string conto, string modo, string postazione) {
		var l = new List<byte>();
		l.AddRange(EtichettaTecnico);
		l.Add(0);
		foreach (var b in trascritto) l.Add(b);
		l.AddRange(Encoding.UTF8.GetBytes(Conto(conto)));
		l.Add(0);
		l.AddRange(Encoding.UTF8.GetBytes(modo));
		l.Add(0);
		l.AddRange(Encoding.UTF8.GetBytes(postazione));
		return l.ToArray();
	}

	/// <summary>I byte firmati dalla postazione nella sfida del ponte:
	/// etichetta + 0x00 + nonce + idPostazione (UTF-8). L'identificativo è
	/// dentro: altrimenti la firma non lo legherebbe alla chiave.</summary>
	public static byte[] DatiDellaSfida(ReadOnlySpan<byte> nonce, string idPostazione) {
		var l = new List<byte>();
		l.AddRange(EtichettaSfida);
		l.Add(0);
		foreach (var b in nonce) l.Add(b);
		l.AddRange(Encoding.UTF8.GetBytes(idPostazione));
		return l.ToArray();
	}

	/// <summary>I byte firmati dalla postazione: etichetta + 0x00 + trascritto
	/// + idPostazione (UTF-8).</summary>
	public static byte[] DatiDellaPostazione(ReadOnlySpan<byte> trascritto, string idPostazione) {
		var l = new List<byte>();
		l.AddRange(EtichettaPostazione);
		l.Add(0);
		foreach (var b in trascritto) l.Add(b);
		l.AddRange(Encoding.UTF8.GetBytes(idPostazione));
		return l.ToArray();
	}

	/// <summary>Il conto come entra nei dati firmati: senza spazi ai margini e
	/// minuscolo. Un conto nullo vale come vuoto.</summary>
	public static string Conto(string? conto) {
		return (conto ?? "").Trim().ToLowerInvariant();
	}

	/// <summary>L'impronta di una chiave, nel formato in cui è mostrata: le
	/// prime 32 cifre esadecimali dello SHA-256, in otto gruppi di quattro
	/// separati da spazi.</summary>
	public static string Impronta(ReadOnlySpan<byte> chiavePubblica) {
		var sha = SHA256.HashData(chiavePubblica);
		var esa = Convert.ToHexString(sha)[..32];
		return string.Join(' ', Enumerable.Range(0, 8).Select(i => esa.Substring(i * 4, 4)));
	}

	/// <summary>La chiave è una chiave sulla curva P-256 (riconosciuta per OID
	/// o per nome).</summary>
	internal static bool EP256(ECDsa k) {
		if (k.KeySize != 256) return false;
		var curva = k.ExportParameters(false).Curve;
		return curva.IsNamed && (curva.Oid.Value == "1.2.840.10045.3.1.7" ||
			string.Equals(curva.Oid.FriendlyName, "nistP256", StringComparison.OrdinalIgnoreCase) ||
			string.Equals(curva.Oid.FriendlyName, "ECDSA_P256", StringComparison.OrdinalIgnoreCase));
	}

	/// <summary>Verifica la dichiarazione d'identità del tecnico per lo
	/// sportello con il codice (<see cref="SportelloConCodice"/>).</summary>
	public static string? Verifica(DichiarazioneIdentita d, ReadOnlySpan<byte> trascritto, string contoDelPonte, out IdentitaVerificata? identita) {
		return Verifica(d, trascritto, contoDelPonte, SportelloConCodice, out identita);
	}

	/// <summary>Verifica la dichiarazione d'identità del tecnico per la
	/// postazione attesa: modo conosciuto, postazione chiesta uguale a quella
	/// attesa, chiave P-256, firma sul trascritto, sul conto, sul modo e sulla
	/// postazione, e conto uguale a quello del ponte. Restituisce il motivo del
	/// rifiuto, o null se la dichiarazione vale.</summary>
	public static string? Verifica(DichiarazioneIdentita d, ReadOnlySpan<byte> trascritto, string contoDelPonte, string postazioneAttesa, out IdentitaVerificata? identita) {
		identita = null;
		byte[] chiave, firma;
		try {
			chiave = Convert.FromBase64String(d.Chiave ?? "");
			firma = Convert.FromBase64String(d.Firma ?? "");
		}
		catch (FormatException) {
			return "chiave o firma non leggibili";
		}
		if (d.Modo is not (ConsensoPostazione.ModoFlussi or ConsensoPostazione.ModoRete))
			return "modo sconosciuto «" + d.Modo + "»";
		if (d.Postazione != postazioneAttesa) return "il programma del tecnico ha chiesto un'altra postazione (" + Chiesta(d.Postazione) + "), non questa";
		using var k = ECDsa.Create();
		try {
			k.ImportSubjectPublicKeyInfo(chiave, out var letti);
			if (letti != chiave.Length) return "chiave pubblica con byte in piu'";
			// La dimensione da sola non basta: conta la curva.
			if (!EP256(k)) return "la chiave non e' una chiave P-256";
			if (!k.VerifyData(DatiDelTecnico(trascritto, d.Conto ?? "", d.Modo, postazioneAttesa), firma, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
				return "la firma non vale per questa stretta di mano (chiave sostituita, o firma di un'altra sessione)";
		}
		catch (CryptographicException e) {
			return "chiave non utilizzabile: " + e.Message;
		}
		if (Conto(d.Conto) != Conto(contoDelPonte))
			return $"il programma del tecnico ha firmato per il conto «{d.Conto}», ma il ponte dice «{contoDelPonte}»";
		identita = new IdentitaVerificata(chiave, Impronta(chiave), Conto(d.Conto), d.Modo);
		return null;
	}

	/// <summary>La postazione chiesta dal programma del tecnico, come la dice il
	/// motivo del rifiuto: nessuna, lo sportello con il codice, o un
	/// identificativo (accorciato se lungo).</summary>
	private static string Chiesta(string postazione) {
		return postazione switch {
			null or "" => "nessuna: programma di una versione precedente",
			SportelloConCodice => "lo sportello con il codice",
			_ when postazione.Length > 6 => "identificativo " + postazione[..6] + "…",
			_ => '«' + postazione + '»'
		};
	}

	/// <summary>Verifica la firma della sfida dello sportello: l'identificativo
	/// è quello della chiave presentata, la chiave è P-256 e ha firmato il nonce
	/// e l'identificativo. Restituisce il motivo del rifiuto, o null se la
	/// firma vale.</summary>
	public static string? VerificaSfida(string idPostazione, string? chiavePubblica, string? firma, ReadOnlySpan<byte> nonce) {
		if (!ProtocolloPonte.IdPostazioneValido(idPostazione)) return "identificativo non valido";
		if (string.IsNullOrEmpty(chiavePubblica) || string.IsNullOrEmpty(firma)) return "la postazione non ha dimostrato di avere la chiave del suo identificativo";
		try {
			var chiave = Convert.FromBase64String(chiavePubblica);
			if (ProtocolloPonte.IdDaChiave(chiave) != idPostazione) return "l'identificativo non e' quello della chiave presentata";
			using var k = ECDsa.Create();
			k.ImportSubjectPublicKeyInfo(chiave, out var letti);
			if (letti != chiave.Length || !EP256(k)) return "chiave della postazione non valida";
			return k.VerifyData(DatiDellaSfida(nonce, idPostazione), Convert.FromBase64String(firma),
				HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation) ? null : "la firma sulla sfida del ponte non vale";
		}
		catch (Exception e) when (e is CryptographicException or FormatException) {
			return "chiave o firma non leggibili";
		}
	}

	/// <summary>L'identificativo è valido ed è quello della chiave data.</summary>
	public static bool IdDellaChiave(string idPostazione, string? chiavePostazione) {
		if (!ProtocolloPonte.IdPostazioneValido(idPostazione) || string.IsNullOrEmpty(chiavePostazione)) return false;
		try { return ProtocolloPonte.IdDaChiave(Convert.FromBase64String(chiavePostazione)) == idPostazione; }
		catch (FormatException) { return false; }
	}

	/// <summary>Verifica la firma della postazione sul trascritto e
	/// sull'identificativo, con la chiave P-256 che la postazione ha
	/// dichiarato.</summary>
	public static bool VerificaPostazione(string chiavePostazione, string? firma, ReadOnlySpan<byte> trascritto, string idPostazione) {
		if (string.IsNullOrEmpty(firma)) return false;
		try {
			using var k = ECDsa.Create();
			k.ImportSubjectPublicKeyInfo(Convert.FromBase64String(chiavePostazione), out _);
			if (!EP256(k)) return false;
			return k.VerifyData(DatiDellaPostazione(trascritto, idPostazione), Convert.FromBase64String(firma),
				HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
		}
		catch (Exception e) when (e is CryptographicException or FormatException) {
			return false;
		}
	}
}
