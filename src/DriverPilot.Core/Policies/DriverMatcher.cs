/*
 * Picks a driver candidate for a device. A candidate whose hardware ID is among the device's
 * hardware IDs wins over one that only matches a compatible ID. IDs on both sides are trimmed and
 * upper-cased, so spacing and case differences don't block a match. When several candidates hit at
 * the same level, the first in input order wins.
 */
using DriverPilot.Core.Abstractions;
using DriverPilot.Core.Models;

namespace DriverPilot.Core.Policies;

public sealed class DriverMatcher : IDriverMatcher
{
    public DriverMatchResult Match(DeviceInfo device, IEnumerable<DriverCandidate> candidates)
    {
        var hardwareIds = ToSet(device.HardwareIds);
        var compatibleIds = ToSet(device.CompatibleIds);
        // Materialized once because the candidates may be scanned twice.
        var candidateArray = candidates.ToArray();

        // For example, a device ID " ab " and a candidate ID "AB" both normalize to "AB" and
        // match.
        var strongMatch = candidateArray.FirstOrDefault(candidate =>
            !string.IsNullOrWhiteSpace(candidate.MatchedHardwareId) &&
            hardwareIds.Contains(Normalize(candidate.MatchedHardwareId)));
        if (strongMatch is not null)
        {
            return new DriverMatchResult(strongMatch, DriverMatchKind.HardwareId);
        }

        // Reached only when no candidate hit a hardware ID. Compatible IDs are compared only with
        // compatible IDs, never across the two lists.
        var compatibleMatch = candidateArray.FirstOrDefault(candidate =>
            !string.IsNullOrWhiteSpace(candidate.MatchedCompatibleId) &&
            compatibleIds.Contains(Normalize(candidate.MatchedCompatibleId)));
        return compatibleMatch is null
            ? new DriverMatchResult(null, DriverMatchKind.None)
            : new DriverMatchResult(compatibleMatch, DriverMatchKind.CompatibleId);
    }

    private static HashSet<string> ToSet(IEnumerable<string> values)
    {
        return values
            .Select(Normalize)
            .Where(value => value.Length > 0)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    private static string Normalize(string value)
    {
        return value.Trim().ToUpperInvariant();
    }
}
