namespace DriverPilot.Core.Models;

public sealed record DriverCandidate
{
    public CandidateSource Source { get; init; }

    public string UpdateId { get; init; } = string.Empty;

    public string Title { get; init; } = string.Empty;

    public string Provider { get; init; } = string.Empty;

    public string Manufacturer { get; init; } = string.Empty;

    public string Model { get; init; } = string.Empty;

    public string MatchedHardwareId { get; init; } = string.Empty;

    public string MatchedCompatibleId { get; init; } = string.Empty;

    public string Version { get; init; } = string.Empty;

    public DateTime? DriverDate { get; init; }

    public bool RequiresReboot { get; init; }

    public DriverTrustStatus TrustStatus { get; init; }

    public string PackagePath { get; init; } = string.Empty;
}
