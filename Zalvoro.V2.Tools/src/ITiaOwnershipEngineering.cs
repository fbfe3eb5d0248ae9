/*
 * Exposes one flag telling whether engineering ownership still needs checking.
 */
namespace Zalvoro.V2.Tools;

public interface ITiaOwnershipEngineering
{
    bool OwnershipEngineeringDaVerificare { get; }
}
