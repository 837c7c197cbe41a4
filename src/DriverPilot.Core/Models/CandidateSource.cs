/*
 * Lists driver candidate sources; WindowsUpdate is the zero value, so an unset source reads as
 * WindowsUpdate.
 */
namespace DriverPilot.Core.Models;

public enum CandidateSource
{
    WindowsUpdate,
    VendorPlugin,
    LocalInf
}
