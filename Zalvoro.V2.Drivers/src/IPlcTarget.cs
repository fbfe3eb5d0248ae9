/*
 * Tells where a PLC is reached (protocol, host and port) and gives a text description of it.
 */
namespace Zalvoro.V2.Drivers;

public interface IPlcTarget
{
    string Protocol { get; }

    string Host { get; }

    int Port { get; }

    string Describe();
}
