namespace Zalvoro.V2.Commerce;

/// <summary>
/// Una prova registrata: chi l'ha fatta, da quale macchina, quando, a quale documento è stata
/// legata e se è stata annullata.
/// </summary>
/// <param name="ImprontaProgetto">
/// Vuota finché la prova non è stata legata a un documento.
/// </param>
/// <param name="LegataIl">Quando è stata agganciata al documento.</param>
/// <param name="AnnullataIl"><c>null</c> finché è valida.</param>
public sealed record ProvaRegistrata(
	string LicenzaId, string ContoId, string Impronta, string NomeMacchina, DateTimeOffset CreataIl,
	string ImprontaProgetto, DateTimeOffset? LegataIl, DateTimeOffset? AnnullataIl, string MotivoAnnullo,
	string AnnullataDa)
{
	/// <summary>
	/// Se è stata agganciata a un documento concreto.
	/// </summary>
	public bool Legata => ImprontaProgetto.Length > 0;

	/// <summary>
	/// Se è stata annullata.
	/// </summary>
	public bool Annullata => AnnullataIl != null;
}

/// <summary>
/// L'esito di una richiesta di prova.
/// </summary>
/// <param name="Caso">Il caso riconosciuto, vuoto se nessuno.</param>
/// <param name="Licenza">La licenza legata alla prova, se trovata.</param>
/// <param name="Attivazione">L'attivazione collegata, se c'è.</param>
/// <param name="Prova">La prova registrata coinvolta, se c'è.</param>
public sealed record EsitoProva(
	bool Fatta, string Motivo, string Caso = "", Licenza? Licenza = null,
	Attivazione? Attivazione = null, ProvaRegistrata? Prova = null, string File = "");
