/*
 * Four byte orders for building a multi-byte value out of Modbus registers.
 */
namespace Zalvoro.V2.Drivers;

public enum OrdineModbus
{
    ABCD = 0,
    CDAB = 1,
    BADC = 2,
    DCBA = 3,
}
