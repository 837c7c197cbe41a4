/*
 * Grades trust in a driver; Unknown is the zero value, so an unset status reads as Unknown.
 */
namespace DriverPilot.Core.Models;

public enum DriverTrustStatus
{
    Unknown,
    Trusted,
    Untrusted
}
