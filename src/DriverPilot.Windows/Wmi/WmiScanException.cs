/*
 * Exception type for failures while reading WMI data; wraps the underlying cause.
 */
namespace DriverPilot.Windows.Wmi;

public sealed class WmiScanException(string message, Exception? innerException) : Exception(message, innerException);
