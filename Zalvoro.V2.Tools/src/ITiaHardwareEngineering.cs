/*
 * Compiles a device's hardware in a project, taking a prova argument, returning JSON.
 */
using System.Text.Json;

namespace Zalvoro.V2.Tools;

public interface ITiaHardwareEngineering
{
    JsonElement CompilaHardware(string progetto, string dispositivo, string prova);
}
