/*
 * Gives, for one address, when its value was acquired; the return type is nullable, so an address
 * may have no time.
 */
namespace Zalvoro.V2.Drivers;

public interface IPlcAcquisitionTime
{
    DateTimeOffset? AcquiredAt(string address);
}
