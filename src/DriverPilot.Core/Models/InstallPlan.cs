namespace DriverPilot.Core.Models;

public sealed record InstallPlan
{
    public bool DryRun { get; init; }

    public IReadOnlyList<InstallPlanItem> Items { get; init; } = [];
}

public sealed record InstallPlanItem
{
    public DeviceInfo Device { get; init; } = new();

    public InstalledDriverInfo? CurrentDriver { get; init; }

    public DriverCandidate Candidate { get; init; } = new();

    public DriverMatchKind MatchKind { get; init; }

    public bool RequiresReboot => Candidate.RequiresReboot;
}
