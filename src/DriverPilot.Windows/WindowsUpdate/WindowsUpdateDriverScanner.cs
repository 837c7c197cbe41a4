/*
 * Turns Windows Update driver search results into driver candidates and records, for each update,
 * whether its hardware or compatible ID matches any of the given devices. IDs are trimmed and
 * upper-cased before they are compared.
 */
using DriverPilot.Core.Abstractions;
using DriverPilot.Core.Models;

namespace DriverPilot.Windows.WindowsUpdate;

public sealed class WindowsUpdateDriverScanner(IWindowsUpdateAgent agent) : IWindowsUpdateDriverScanner
{
    public async Task<IReadOnlyList<DriverCandidate>> SearchDriverUpdatesAsync(
        IReadOnlyList<DeviceInfo> devices,
        CancellationToken cancellationToken)
    {
        // The query asks the agent only for driver updates that are neither installed nor hidden.
        var updates = await agent
            .SearchDriverUpdatesAsync("IsInstalled=0 AND Type='Driver' AND IsHidden=0", cancellationToken)
            .ConfigureAwait(false);
        var hardwareIds = devices
            .SelectMany(device => device.HardwareIds)
            .Select(Normalize)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var compatibleIds = devices
            .SelectMany(device => device.CompatibleIds)
            .Select(Normalize)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Every update with a title is returned, whether it matches or not. A match only fills
        // MatchedHardwareId or MatchedCompatibleId.
        return updates
            .Select(update => ToCandidate(update, hardwareIds, compatibleIds))
            .Where(candidate => !string.IsNullOrWhiteSpace(candidate.Title))
            .ToArray();
    }

    private static DriverCandidate ToCandidate(
        WindowsUpdateDriverUpdate update,
        IReadOnlySet<string> hardwareIds,
        IReadOnlySet<string> compatibleIds)
    {
        var normalizedHardwareId = Normalize(update.HardwareId);
        var normalizedCompatibleId = Normalize(update.CompatibleId);
        return new DriverCandidate
        {
            Source = CandidateSource.WindowsUpdate,
            UpdateId = update.UpdateId,
            Title = update.Title,
            Provider = update.Provider,
            Manufacturer = update.Manufacturer,
            Model = update.Model,
            MatchedHardwareId = hardwareIds.Contains(normalizedHardwareId) ? update.HardwareId : string.Empty,
            MatchedCompatibleId = compatibleIds.Contains(normalizedCompatibleId) ? update.CompatibleId : string.Empty,
            Version = update.Version,
            DriverDate = update.DriverDate,
            RequiresReboot = update.RequiresReboot,
            TrustStatus = DriverTrustStatus.Trusted
        };
    }

    private static string Normalize(string value) => value.Trim().ToUpperInvariant();
}
