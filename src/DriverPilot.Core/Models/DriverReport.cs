namespace DriverPilot.Core.Models;

public sealed record DriverReport
{
    public HardwareSnapshot? Hardware { get; init; }

    public IReadOnlyList<InstalledDriverInfo> CurrentDrivers { get; init; } = [];

    public IReadOnlyList<DriverCandidate> Candidates { get; init; } = [];

    public IReadOnlyList<DriverAssessment> Assessments { get; init; } = [];

    public InstallPlan InstallPlan { get; init; } = new();

    public IReadOnlyList<string> Errors { get; init; } = [];
}
