/*
 * Chooses how an OPC UA session logs in: anonymously or as a user.
 */
namespace Zalvoro.V2.Drivers;

public enum AutenticazioneOpcUa
{
    Anonima = 0,
    Utente = 1,
}
