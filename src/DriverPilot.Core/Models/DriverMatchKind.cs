/*
 * Lists how a device and a driver matched; None is the zero value and so the default.
 */
namespace DriverPilot.Core.Models;

public enum DriverMatchKind
{
    None,
    HardwareId,
    CompatibleId
}
