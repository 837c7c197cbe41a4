namespace DriverPilot.Core.Models;

public sealed record DriverInstallResult
{
    public InstallPlanItem Item { get; init; } = new();

    public bool Success { get; init; }

    public bool NeedsReboot { get; init; }

    public string Message { get; init; } = string.Empty;
}
