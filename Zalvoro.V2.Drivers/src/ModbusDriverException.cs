using System;

namespace Zalvoro.V2.Drivers;

/// <summary>
/// Errore del driver Modbus, che porta con sé se l'esito dell'operazione è rimasto ignoto.
/// </summary>
public sealed class ModbusDriverException : Exception
{
    private readonly bool _esitoIgnoto;

    public ModbusDriverException(string message, bool esitoIgnoto = false) : base(message) => _esitoIgnoto = esitoIgnoto;

    /// <summary>
    /// Vero se non si sa se l'operazione sia avvenuta o no.
    /// </summary>
    public bool EsitoIgnoto => _esitoIgnoto;
}
