/*
 * Writes one typed value to a PLC address and returns a bool for success.
 */
namespace Zalvoro.V2.Drivers;

public interface IPlcWriter
{
    Task<bool> WriteAsync(string address, PlcDataType dataType, object value, CancellationToken ct = default);
}
