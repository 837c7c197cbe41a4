namespace DriverPilot.Core.Models;

public sealed record DriverAssessment
{
    public DeviceInfo Device { get; init; } = new();

    public InstalledDriverInfo? CurrentDriver { get; init; }

    public DriverCandidate? Candidate { get; init; }

    public DriverMatchKind MatchKind { get; init; }

    public DriverState State { get; init; }

    public string Reason { get; init; } = string.Empty;
}
