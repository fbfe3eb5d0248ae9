/*
 * Lists the four Modbus data areas: coils, discrete inputs, input registers and holding registers.
 */
namespace Zalvoro.V2.Drivers;

public enum AreaModbus
{
    Coil = 0,
    IngressoDiscreto = 1,
    RegistroIngresso = 2,
    RegistroHolding = 3,
}
