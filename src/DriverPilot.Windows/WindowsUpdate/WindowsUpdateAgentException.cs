/*
 * An exception that carries a WindowsUpdateFailureKind next to its message, so callers can branch
 * on the category.
 */
namespace DriverPilot.Windows.WindowsUpdate;

public sealed class WindowsUpdateAgentException(
    WindowsUpdateFailureKind kind,
    string message,
    Exception? innerException = null) : Exception(message, innerException)
{
    public WindowsUpdateFailureKind Kind { get; } = kind;
}
