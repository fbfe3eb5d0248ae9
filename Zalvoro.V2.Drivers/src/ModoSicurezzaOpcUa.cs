/*
 * OPC UA message security modes: none, signed, or signed and encrypted.
 */
namespace Zalvoro.V2.Drivers;

public enum ModoSicurezzaOpcUa
{
    None = 0,
    Sign = 1,
    SignAndEncrypt = 2,
}
