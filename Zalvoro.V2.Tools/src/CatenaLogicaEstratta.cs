namespace Zalvoro.V2.Tools;

/// <summary>
/// Catena logica di una rete con bersaglio e tipo di uscita.
/// </summary>
public sealed record CatenaLogicaEstratta(
	string Blocco,
	string Linguaggio,
	int NumeroRete,
	string TitoloRete,
	string Bersaglio,
	string TipoUscita,
	int RigaSorgente,
	NodoLogicoPlc Radice);
