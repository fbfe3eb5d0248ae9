/*
 * Names the three Logix controller families a driver can be set to.
 */
namespace Zalvoro.V2.Drivers;

public enum FamigliaLogix
{
    ControlLogix = 0,
    CompactLogix = 1,
    Micro800 = 2,
}
