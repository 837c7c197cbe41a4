/*
 * Classifies a device's driver state and attaches a trusted candidate found by the matcher. Assess
 * checks conditions in a fixed order: problem code, no driver, unsigned, invalid signature,
 * trusted match, otherwise OK. The first that applies sets the state and the reason text.
 * AssessMany pairs each device with its installed driver before assessing it. InstallPlanner then
 * filters the resulting assessments.
 */
using DriverPilot.Core.Abstractions;
using DriverPilot.Core.Models;

namespace DriverPilot.Core.Policies;

public sealed class PolicyEngine
{
    private readonly IDriverMatcher _matcher;

    /// <summary>
    /// Falls back to DriverMatcher when no matcher is supplied.
    /// </summary>
    public PolicyEngine(IDriverMatcher? matcher = null)
    {
        _matcher = matcher ?? new DriverMatcher();
    }

    public DriverAssessment Assess(
        DeviceInfo device,
        InstalledDriverInfo? currentDriver,
        IEnumerable<DriverCandidate> candidates)
    {
        var trustedCandidates = candidates.Where(candidate => candidate.TrustStatus == DriverTrustStatus.Trusted);
        // Matching runs before the state checks, so Broken, Missing and Risk results still carry a
        // candidate; the planner needs it for Broken and Missing devices.
        var match = _matcher.Match(device, trustedCandidates);

        // Order matters here. A device with a problem code is Broken even with no driver or an
        // unsigned one; moving the null check first would report it as Missing.
        if (device.ProblemCode is not null)
        {
            return Create(device, currentDriver, match, DriverState.Broken, $"设备报告异常代码 {device.ProblemCode.Value}。");
        }

        if (currentDriver is null)
        {
            return Create(device, currentDriver, match, DriverState.Missing, "未找到已安装驱动。");
        }

        if (!currentDriver.IsSigned)
        {
            return Create(device, currentDriver, match, DriverState.Risk, "当前驱动未签名。");
        }

        if (!currentDriver.SignatureValid)
        {
            return Create(device, currentDriver, match, DriverState.Risk, "当前驱动签名无效。");
        }

        // Only reached with a signed, validly signed driver. Any trusted match here counts as
        // UpdateAvailable, with no version comparison against the current driver.
        if (match.Candidate is not null)
        {
            var matchText = match.MatchKind == DriverMatchKind.HardwareId
                ? "发现可信 HardwareId 匹配驱动更新。"
                : "发现可信 CompatibleId 匹配驱动更新。";
            return Create(device, currentDriver, match, DriverState.UpdateAvailable, matchText);
        }

        return Create(device, currentDriver, match, DriverState.OK, "当前驱动状态正常，未发现可信更新。");
    }

    public IReadOnlyList<DriverAssessment> AssessMany(
        IEnumerable<DeviceInfo> devices,
        IEnumerable<InstalledDriverInfo> currentDrivers,
        IEnumerable<DriverCandidate> candidates)
    {
        // When several drivers share a device ID, which is compared ignoring case, the first one
        // seen is kept.
        var driverByDevice = currentDrivers
            .GroupBy(driver => driver.DeviceId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

        return devices.Select(device =>
        {
            // Drivers are keyed by DeviceId but looked up by the device's InstanceId. A miss
            // leaves currentDriver null, so the device becomes Missing unless it has a problem
            // code.
            driverByDevice.TryGetValue(device.InstanceId, out var currentDriver);
            // The candidates sequence is enumerated again for every device.
            return Assess(device, currentDriver, candidates);
        }).ToArray();
    }

    private static DriverAssessment Create(
        DeviceInfo device,
        InstalledDriverInfo? currentDriver,
        DriverMatchResult match,
        DriverState state,
        string reason)
    {
        return new DriverAssessment
        {
            Device = device,
            CurrentDriver = currentDriver,
            Candidate = match.Candidate,
            MatchKind = match.MatchKind,
            State = state,
            Reason = reason
        };
    }
}
