namespace Zalvoro.V2.Local;

/// <summary>La prova del PLC - un tentativo unico sulla connessione effimera del PLC. Con <see cref="AutorizzoTest"/> false rifiutata com'era prima (409 TestNonAutorizzato, nessun tentativo sulla rete).</summary>
/// <param name="Host">L'indirizzo del PLC.</param>
/// <param name="Rack">Il rack del PLC.</param>
/// <param name="Slot">Lo slot del PLC.</param>
/// <param name="Porta">La porta TCP del PLC (102 standard S7).</param>
/// <param name="AutorizzoTest">L'autorizzazione del proprietario.</param>
public sealed record TestS7Request(string? Host, int Rack, int Slot, int Porta, bool AutorizzoTest);
