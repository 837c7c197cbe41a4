namespace DriverPilot.Core.Models;

public sealed record DriverMatchResult(DriverCandidate? Candidate, DriverMatchKind MatchKind);
