namespace Zalvoro.V2.Scada;

/// <summary>Comando HMI eseguibile su un driver: <i>cosa</i> si invia al PLC, su quale tag e con quali permessi.</summary>
/// <param name="Genere">Genere del comando.</param>
/// <param name="RuoloMinimo">Ruolo minimo richiesto per eseguire il comando.</param>
/// <param name="ConfermaChiave">Se non-null, chiave i18n del testo di conferma chiesto all'operatore prima di
/// eseguire il comando.</param>
public sealed record Comando(string ComandoId, string ProjectId, string Nome, GenereComando Genere, string TagId,
    Ruolo RuoloMinimo, string? ConfermaChiave, string Revisione);

/// <summary>Parametro HMI: setpoint tipizzato con range, unita' di misura e ruolo minimo.</summary>
/// <param name="TagId">Tag su cui si legge il valore corrente del setpoint.</param>
/// <param name="Minimo">Estremo inferiore ammissibile, null se non limitato.</param>
/// <param name="Massimo">Estremo superiore ammissibile, null se non limitato.</param>
/// <param name="Unita">Unita' di misura.</param>
/// <param name="RuoloMinimo">Ruolo minimo richiesto per leggere/scrivere il parametro.</param>
/// <param name="Ritentivo">Se <c>true</c>, il valore sopravvive al power-cycle.</param>
/// <param name="Revisione">Token di revisione.</param>
public sealed record Parametro(string ParametroId, string ProjectId, string Nome, string TagId,
    double? Minimo, double? Massimo, string Unita, Ruolo RuoloMinimo, bool Ritentivo, string Revisione);

/// <summary>Allarme tipizzato con gravita': il dato che la UI usa per <i>visualizzare</i> l'allarme.</summary>
/// <param name="AttivoQuando">Valore del tag per cui l'allarme e' attivo.</param>
/// <param name="Gravita">Gravita' dell'allarme.</param>
/// <param name="TestoChiave">Chiave i18n del messaggio visualizzato.</param>
/// <param name="AckSeparatoDaReset">Se <c>true</c>, ack e reset sono passi distinti e l'allarme resta attivo
/// finche' l'operatore non lo resetta; con <c>false</c> si spegne da solo al rientro della condizione.</param>
/// <param name="Revisione">Token di revisione.</param>
public sealed record Allarme(string AllarmeId, string ProjectId, string Nome, string TagId,
    bool AttivoQuando, Gravita Gravita, string? TestoChiave, bool AckSeparatoDaReset, string Revisione);
