/*
 * Holds the shared vocabulary for addressing controllers: memory areas, data types, a target
 * contract naming protocol, host and port, and controller families.
 */
namespace Zalvoro.V2.Drivers;

public enum PlcArea { DataBlock = 0, Memory = 1, Input = 2, Output = 3 }
public enum PlcDataType { Bool = 0, Byte = 1, Int = 2, Word = 3, DInt = 4, DWord = 5, Real = 6, SInt = 7, UInt = 8, UDInt = 9, LInt = 10, ULInt = 11, LReal = 12, String = 13, Time = 14 }

public interface IPlcTarget
{
    string Protocol { get; }
    string Host { get; }
    int Port { get; }
    string Describe();
}

public enum FamigliaLogix { ControlLogix = 0, CompactLogix = 1, Micro800 = 2 }
