using DriverPilot.Core.Abstractions;
using DriverPilot.Core.Models;
using DriverPilot.Core.Policies;

namespace DriverPilot.Core.Workflows;

public sealed class DriverScanWorkflow(
    IHardwareScanner hardwareScanner,
    IDriverInventoryReader driverInventoryReader,
    IWindowsUpdateDriverScanner windowsUpdateDriverScanner)
{
    private readonly PolicyEngine _policyEngine = new();
    private readonly InstallPlanner _installPlanner = new();

    public async Task<DriverReport> ScanAsync(CancellationToken cancellationToken)
    {
        var hardware = await hardwareScanner.ScanAsync(cancellationToken).ConfigureAwait(false);
        var currentDrivers = await driverInventoryReader.ReadInstalledDriversAsync(cancellationToken).ConfigureAwait(false);

        List<string> errors = [];
        IReadOnlyList<DriverCandidate> candidates = [];
        try
        {
            candidates = await windowsUpdateDriverScanner
                .SearchDriverUpdatesAsync(hardware.Devices, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            errors.Add(exception.Message);
        }

        var assessments = _policyEngine.AssessMany(hardware.Devices, currentDrivers, candidates);
        return new DriverReport
        {
            Hardware = hardware,
            CurrentDrivers = currentDrivers,
            Candidates = candidates,
            Assessments = assessments,
            InstallPlan = _installPlanner.CreatePlan(assessments, dryRun: true),
            Errors = errors
        };
    }
}
