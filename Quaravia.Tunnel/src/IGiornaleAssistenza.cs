/*
 * Single-method sink that records each EventoAssistenza passed to it.
 */
namespace Quaravia.Tunnel;

public interface IGiornaleAssistenza
{
    void Registra(EventoAssistenza evento);
}
