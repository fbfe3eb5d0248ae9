/*
 * Returns, as JSON, the HMI readiness of a device in a project.
 */
using System.Text.Json;

namespace Zalvoro.V2.Tools;

public interface ITiaHmiEngineering
{
    JsonElement ProntezzaHmi(string progetto, string dispositivo);
}
