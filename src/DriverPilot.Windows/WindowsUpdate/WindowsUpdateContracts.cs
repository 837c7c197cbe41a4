namespace DriverPilot.Windows.WindowsUpdate;

/// <summary>
/// The criteria string is passed through unchanged. WindowsUpdateDriverScanner asks only for driver
/// updates that are neither installed nor hidden.
/// </summary>
public interface IWindowsUpdateAgent
{
    Task<IReadOnlyList<WindowsUpdateDriverUpdate>> SearchDriverUpdatesAsync(string criteria, CancellationToken cancellationToken);
}

public interface IWindowsUpdateInstaller
{
    Task<WindowsUpdateInstallResult> InstallDriverUpdateAsync(string updateId, CancellationToken cancellationToken);
}

/// <summary>
/// Unknown is the first member, so it is also the default value.
/// </summary>
public enum WindowsUpdateFailureKind
{
    Unknown,
    Network,
    ServiceUnavailable,
    Disabled,
    PolicyBlocked
}

/// <summary>
/// String members default to empty rather than null, so the scanner's Normalize can call Trim on
/// any field left unset.
/// </summary>
public sealed record WindowsUpdateDriverUpdate
{
    public string UpdateId { get; init; } = string.Empty;

    public string Title { get; init; } = string.Empty;

    public string Manufacturer { get; init; } = string.Empty;

    public string Provider { get; init; } = string.Empty;

    public string Model { get; init; } = string.Empty;

    public string HardwareId { get; init; } = string.Empty;

    public string CompatibleId { get; init; } = string.Empty;

    public DateTime? DriverDate { get; init; }

    public string Version { get; init; } = string.Empty;

    public bool RequiresReboot { get; init; }
}

public sealed record WindowsUpdateInstallResult
{
    public bool Success { get; init; }

    public bool NeedsReboot { get; init; }

    public int ResultCode { get; init; }

    public int HResult { get; init; }

    public string Message { get; init; } = string.Empty;
}
