namespace Zalvoro.V2.Local;

/// <summary>La configurazione PLC S7 del dispositivo, fissata una volta per tutte - con la freschezza del suo riscontro in cima. Nessun dato di processo entra o esce attraverso queste rotte: sono la sola faccia del sottosistema S7 perimettrato sul banco.</summary>
/// <param name="Host">L'indirizzo del PLC.</param>
/// <param name="Rack">Il rack del PLC.</param>
/// <param name="Slot">Lo slot del PLC.</param>
/// <param name="Porta">La porta TCP del PLC. Assente = lo standard S7 (102).</param>
/// <param name="FreschezzaSecondi">La freschezza del riscontro, in secondi.</param>
public sealed record S7Request(string? Host, int Rack, int Slot, int? Porta, int? FreschezzaSecondi);
