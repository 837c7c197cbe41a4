/*
 * Declares the contracts for scanning hardware, reading installed drivers, finding and matching
 * update candidates, verifying packages, planning and installing, and writing reports. All but
 * matching and planning are asynchronous and take a CancellationToken. The types chain them:
 * DeviceInfo lists feed the candidate search, DriverCandidate results feed IDriverMatcher,
 * DriverAssessment values feed IInstallPlanner, and its InstallPlan feeds IDriverInstaller.
 */
using DriverPilot.Core.Models;

namespace DriverPilot.Core.Abstractions;

public interface IHardwareScanner
{
    Task<HardwareSnapshot> ScanAsync(CancellationToken cancellationToken);
}

public interface IDriverInventoryReader
{
    Task<IReadOnlyList<InstalledDriverInfo>> ReadInstalledDriversAsync(CancellationToken cancellationToken);
}

public interface IWindowsUpdateDriverScanner
{
    Task<IReadOnlyList<DriverCandidate>> SearchDriverUpdatesAsync(
        IReadOnlyList<DeviceInfo> devices,
        CancellationToken cancellationToken);
}

public interface IDriverMatcher
{
    DriverMatchResult Match(DeviceInfo device, IEnumerable<DriverCandidate> candidates);
}

public interface ISignatureVerifier
{
    Task<SignatureVerificationResult> VerifyPackageAsync(string infPath, CancellationToken cancellationToken);
}

public interface IInstallPlanner
{
    InstallPlan CreatePlan(IEnumerable<DriverAssessment> assessments, bool dryRun);
}

public interface IDriverInstaller
{
    Task<IReadOnlyList<DriverInstallResult>> InstallAsync(InstallPlan plan, CancellationToken cancellationToken);
}

public interface IReportWriter
{
    /// <summary>
    /// Both writers take the same DriverReport and a target path, so one report can be written as
    /// JSON, HTML or both.
    /// </summary>
    Task WriteJsonAsync(DriverReport report, string path, CancellationToken cancellationToken);

    Task WriteHtmlAsync(DriverReport report, string path, CancellationToken cancellationToken);
}
