/*
 * Classifies a driver's condition; Unknown is the zero value, so an unset state reads as Unknown.
 */
namespace DriverPilot.Core.Models;

public enum DriverState
{
    Unknown,
    OK,
    UpdateAvailable,
    Missing,
    Broken,
    Risk,
    Manual
}
