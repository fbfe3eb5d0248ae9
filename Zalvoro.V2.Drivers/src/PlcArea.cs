/*
 * PLC memory areas an address can point into: data blocks, memory, inputs and outputs.
 */
namespace Zalvoro.V2.Drivers;

public enum PlcArea
{
    DataBlock = 0,
    Memory = 1,
    Input = 2,
    Output = 3,
}
