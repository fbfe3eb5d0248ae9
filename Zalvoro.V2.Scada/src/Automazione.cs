using System;
using System.Collections.Generic;
using Zalvoro.V2.Drivers;

namespace Zalvoro.V2.Scada;

/// <summary>
/// Le regole con cui si controllano gli strumenti che agiscono sull'impianto.
///
/// Comando, Parametro e Allarme si verificano con funzioni pure: ricevono la definizione e il tag a cui
/// si riferisce, e restituiscono l'elenco dei difetti trovati, ognuno legato al campo che lo causa.
/// Un elenco vuoto vuol dire che la definizione è accettabile.
/// </summary>
public static class Automazione
{
	/// <summary>
	/// Un impianto non lo governa chi lo guarda
	/// — ed è il server a impedirlo, non il telecomando nascosto.
	/// </summary>
	public const Ruolo MinimoPerComandare = Ruolo.Operatore;

	/// <summary>Un comando può toccare soltanto un <b>Bool</b> scrivibile.</summary>
	public static IReadOnlyList<Difetto> Comando(Comando c, Tag? tag)
	{
		var fuori = new List<Difetto>();

		if (!Validazione.NomeAmmesso.IsMatch(c.Nome))
			fuori.Add(new Difetto("nome", $"'{c.Nome}' non è un nome ammesso."));

		if (tag is null)
		{
			fuori.Add(new Difetto("tag", "Il tag del comando non esiste in questo progetto."));
			return fuori;
		}

		if (!Validazione.Booleano(tag.Tipo))
			fuori.Add(new Difetto("tag", $"Un comando scrive un Bool, e '{tag.Nome}' è {tag.Tipo}."));

		if (tag.Accesso != AccessoTag.LetturaScrittura)
			fuori.Add(new Difetto("tag",
				$"'{tag.Nome}' è in sola lettura: un comando che non può scrivere è un pulsante finto."));

		if (c.RuoloMinimo < Ruolo.Operatore)
			fuori.Add(new Difetto("ruoloMinimo",
				$"Un comando non può essere dato da un {c.RuoloMinimo}: almeno {Ruolo.Operatore}. " +
				"Il controllo lo fa il server prima del gateway, non il pulsante nascosto."));

		if (string.IsNullOrWhiteSpace(c.ConfermaChiave))
			fuori.Add(new Difetto("confermaChiave",
				"Un comando senza testo di conferma si dà con un clic di troppo, e su un impianto un clic di troppo è una manovra."));

		return fuori;
	}

	/// <summary>
	/// Il contratto di un comando: i tag che cita devono esistere e stare sullo stesso dispositivo del tag
	/// comandato, la finestra di osservazione deve bastare a vedere l'esito, l'esito fisico dev'essere un Bool
	/// in sola lettura diverso dal tag comandato, e una mailbox deve avere innesco, numero di richiesta e ack.
	/// </summary>
	public static IReadOnlyList<Difetto> Contratto(
		Comando c,
		ContrattoComando k,
		Tag? tagComandato,
		Func<string, Tag?> perId,
		int? periodoLetturaMs = null)
	{
		var fuori = new List<Difetto>();
		if (tagComandato is null)
		{
			fuori.Add(new Difetto("tag", "Il tag del comando non esiste in questo progetto."));
			return fuori;
		}

		foreach (var id in k.TagCitati)
		{
			var t = perId(id);
			if (t is null)
				fuori.Add(new Difetto("contratto",
					$"Il contratto del comando '{c.Nome}' cita un tag che non esiste in questo progetto."));
			else if (!string.Equals(t.DeviceId, tagComandato.DeviceId, StringComparison.Ordinal))
				fuori.Add(new Difetto("contratto",
					$"'{t.Nome}' sta su un dispositivo diverso da '{tagComandato.Nome}': una manovra si instrada su una CPU sola, " +
					"e un contratto sparso su due macchine scriverebbe di qua e aspetterebbe la risposta di là."));
		}

		var osservabile = k.TagEsitoFisicoId is not null || c.Genere is GenereComando.Mailbox;
		if (k.FinestraOsservazioneMs <= 0)
			fuori.Add(new Difetto("finestraOsservazioneMs", "La finestra di osservazione dev'essere positiva."));
		else if (osservabile && periodoLetturaMs is { } periodo && periodo > 0)
		{
			// Sotto tre periodi di lettura l'osservazione non è severa, è cieca.
			const int periodiMinimi = 3;
			var minimo = periodo * periodiMinimi;
			if (k.FinestraOsservazioneMs < minimo)
				fuori.Add(new Difetto("finestraOsservazioneMs",
					$"{k.FinestraOsservazioneMs} ms sono meno di {periodiMinimi} periodi di lettura " +
					$"({periodo} ms): l'osservazione passa dai campioni del ciclo, e sotto quel limite non è severa, è cieca — " +
					$"direbbe «non confermato» anche su manovre riuscite. Almeno {minimo} ms."));
		}

		if (k.TagEsitoFisicoId is not null)
		{
			var t = perId(k.TagEsitoFisicoId);
			if (t is not null)
			{
				if (string.Equals(t.TagId, c.TagId, StringComparison.Ordinal))
					fuori.Add(new Difetto("tagEsitoFisico",
						"L'esito fisico non può essere il tag comandato: confermerebbe sempre, e una rilettura uguale non certifica una marcia. " +
						"Serve il segnale che torna dal campo — un finecorsa, un contatto di marcia."));
				if (t.Accesso != AccessoTag.Lettura)
					fuori.Add(new Difetto("tagEsitoFisico",
						$"'{t.Nome}' è scrivibile: un esito fisico che il supervisore può scrivere non è un esito, è un'eco. Dichiaralo in sola lettura."));
				if (!Validazione.Booleano(t.Tipo))
					fuori.Add(new Difetto("tagEsitoFisico",
						$"L'esito fisico è un Bool, e '{t.Nome}' è {t.Tipo}."));
			}
		}
		if (c.Genere == GenereComando.Impulso)
		{
			if (k.TagInnescoId is not null || k.TagAckId is not null || k.TagSequenzaId is not null)
				fuori.Add(new Difetto("genere",
					"Un impulso non ha innesco, sequenza né ack: quelli sono di una mailbox. Dichiara Mailbox, oppure togli i tag che non le appartengono."));
		}

		if (c.Genere == GenereComando.Mailbox)
		{
			if (k.TagInnescoId is null)
				fuori.Add(new Difetto("tagInnesco",
					"Una mailbox senza innesco non è una mailbox: nessuno dice alla macchina che c'è una richiesta."));
			if (k.TagSequenzaId is null)
				fuori.Add(new Difetto("tagSequenza",
					"Una mailbox senza numero di richiesta ha un ack che non si può attribuire: indistinguibile da quello di " +
					"un'altra postazione o dal residuo della richiesta precedente."));
			if (k.TagAckId is null)
				fuori.Add(new Difetto("tagAck",
					"Una mailbox senza ack è una scrittura diretta con più passi: la macchina non risponde."));

			Richiesta(k.TagInnescoId, "tagInnesco", scrivibile: true, booleano: true);
			Richiesta(k.TagSequenzaId, "tagSequenza", scrivibile: true, booleano: false);
			Richiesta(k.TagAckId, "tagAck", scrivibile: false, booleano: false);
			Richiesta(k.TagArgomentoId, "tagArgomento", scrivibile: true, booleano: null);
		}
		else if (k.TagArgomentoId is not null)
			fuori.Add(new Difetto("tagArgomento",
				"Un argomento accompagna una richiesta di mailbox: una scrittura diretta porta un valore solo."));

		return fuori;

		// `scrivibile`: true per i tag che scrive il runtime — l'innesco, la sequenza, l'argomento;
		// `false` per quelli che scrive la macchina, che devono restare in sola lettura.
		// `booleano`: true per un Bool, false per un numero, null per qualunque tipo.
		void Richiesta(string? id, string campo, bool scrivibile, bool? booleano)
		{
			if (id is null) return;
			if (perId(id) is not { } t) return;

			if (scrivibile && t.Accesso != AccessoTag.LetturaScrittura)
				fuori.Add(new Difetto(campo, $"'{t.Nome}' è in sola lettura: il runtime non potrebbe scriverlo."));

			if (!scrivibile && t.Accesso != AccessoTag.Lettura)
				fuori.Add(new Difetto(campo,
					$"'{t.Nome}' è scrivibile dal supervisore: l'ack lo scrive la macchina, e un ack che possiamo scrivere noi " +
					"non dimostra che qualcuno abbia preso in carico niente."));

			if (booleano == true && !Validazione.Booleano(t.Tipo))
				fuori.Add(new Difetto(campo, $"'{t.Nome}' è {t.Tipo}: qui serve un Bool."));
			if (booleano == false && !Validazione.Numerico(t.Tipo))
				fuori.Add(new Difetto(campo, $"'{t.Nome}' è {t.Tipo}: qui serve un numero."));
		}
	}
	/// <summary>Un parametro è un numero con minimo e massimo — senza, può mandare la macchina in un punto che nessuno ha previsto.</summary>
	public static IReadOnlyList<Difetto> Parametro(Parametro p, Tag? tag)
	{
		var fuori = new List<Difetto>();

		if (!Validazione.NomeAmmesso.IsMatch(p.Nome))
			fuori.Add(new Difetto("nome", $"'{p.Nome}' non è un nome ammesso."));

		if (tag is null)
		{
			fuori.Add(new Difetto("tag", "Il tag del parametro non esiste in questo progetto."));
			return fuori;
		}

		if (!Validazione.Numerico(tag.Tipo))
			fuori.Add(new Difetto("tag", $"Un parametro è un numero, e '{tag.Nome}' è {tag.Tipo}."));

		if (tag.Accesso != AccessoTag.LetturaScrittura)
			fuori.Add(new Difetto("tag", $"'{tag.Nome}' è in sola lettura: non si può impostare."));

		if (p.Minimo is { } min && p.Massimo is { } max && min >= max)
			fuori.Add(new Difetto("limiti",
				$"Il minimo ({min}) non è sotto il massimo ({max}): non resterebbe nessun valore ammesso."));

		if (p.Minimo is null || p.Massimo is null)
			fuori.Add(new Difetto("limiti",
				"Un parametro senza limiti accetta qualunque numero, compreso quello che ferma l'impianto."));

		if (p.RuoloMinimo < Ruolo.Operatore)
			fuori.Add(new Difetto("ruoloMinimo", "Un parametro non si cambia da visualizzatore."));

		return fuori;
	}

	/// <summary>
	/// Un allarme è un Bool con un testo, e il suo riconoscimento deve restare
	/// distinto dal riarmo del guasto che lo produce.
	/// </summary>
	public static IReadOnlyList<Difetto> Allarme(Allarme a, Tag? tag)
	{
		var fuori = new List<Difetto>();

		if (!Validazione.NomeAmmesso.IsMatch(a.Nome))
			fuori.Add(new Difetto("nome", $"'{a.Nome}' non è un nome ammesso."));

		if (tag is null)
		{
			fuori.Add(new Difetto("tag", "Il tag dell'allarme non esiste in questo progetto."));
			return fuori;
		}

		if (!Validazione.Booleano(tag.Tipo))
			fuori.Add(new Difetto("tag", $"Un allarme è un Bool, e '{tag.Nome}' è {tag.Tipo}. " +
			                             "Per una soglia su una misura serve prima un Bool che la calcoli nel PLC."));

		if (string.IsNullOrWhiteSpace(a.TestoChiave))
			fuori.Add(new Difetto("testoChiave", "Un allarme senza testo compare come una riga vuota nel giornale."));

		if (!a.AckSeparatoDaReset)
			fuori.Add(new Difetto("ackSeparatoDaReset",
				"Riconoscimento e riarmo devono restare separati: l'ack dice che una persona ha visto, non che il " +
				"guasto sia rientrato. Unirli fa sparire l'allarme dallo schermo con la causa ancora presente."));

		return fuori;
	}
}
