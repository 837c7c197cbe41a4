using DriverPilot.Models;

namespace DriverPilot.Windows.Pnp;

public interface IPnpUtilClient
{
    Task<IReadOnlyList<PnpDeviceDriverInfo>> EnumConnectedDevicesAsync(CancellationToken cancellationToken);

    Task<IReadOnlyList<PnpPublishedDriverInfo>> EnumDriversAsync(CancellationToken cancellationToken);

    Task<PnpCommandResult> ExportDriversAsync(string backupDirectory, CancellationToken cancellationToken);

    Task<PnpCommandResult> AddDriverAsync(string infPath, CancellationToken cancellationToken);
}

public interface IProcessRunner
{
    Task<PnpCommandResult> RunAsync(string fileName, string arguments, CancellationToken cancellationToken);
}

public interface ICommandLogger
{
    Task LogAsync(PnpCommandResult result, CancellationToken cancellationToken);
}

public sealed record PnpCommandResult
{
    // pnputil answers 3010 (ERROR_SUCCESS_REBOOT_REQUIRED) when a driver was added but needs a restart.
    public const int RebootRequiredExitCode = 3010;

    public string FileName { get; init; } = string.Empty;

    public string Arguments { get; init; } = string.Empty;

    public int ExitCode { get; init; }

    public string StdOut { get; init; } = string.Empty;

    public string StdErr { get; init; } = string.Empty;

    public bool Success => ExitCode is 0 or RebootRequiredExitCode;
}
