/*
 * Value types for PLC reads and writes: bits, integers of several widths, floats, strings and
 * time.
 */
namespace Zalvoro.V2.Drivers;

public enum PlcDataType
{
    Bool = 0,
    Byte = 1,
    Int = 2,
    Word = 3,
    DInt = 4,
    DWord = 5,
    Real = 6,
    SInt = 7,
    UInt = 8,
    UDInt = 9,
    LInt = 10,
    ULInt = 11,
    LReal = 12,
    String = 13,
    Time = 14,
}
