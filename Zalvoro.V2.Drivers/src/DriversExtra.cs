/*
 * Gives OPC UA security and authentication choices, plus Modbus word orders and data areas.
 */
namespace Zalvoro.V2.Drivers;

public enum ModoSicurezzaOpcUa { None = 0, Sign = 1, SignAndEncrypt = 2 }
public enum AutenticazioneOpcUa { Anonima = 0, Utente = 1 }
public enum OrdineModbus { ABCD = 0, CDAB = 1, BADC = 2, DCBA = 3 }
public enum AreaModbus { Coil = 0, IngressoDiscreto = 1, RegistroIngresso = 2, RegistroHolding = 3 }
