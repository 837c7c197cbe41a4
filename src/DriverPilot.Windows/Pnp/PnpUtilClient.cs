/*
 * Runs pnputil.exe through an injectable process runner and turns its output into driver and
 * device models. Each public method builds an argument string and passes it to RunPnpUtilAsync.
 * That method checks the arguments with PnpUtilCommandGuard, runs the process and logs the result.
 * EnsureSuccess then throws a PnpUtilException if the run failed, and the enumeration methods hand
 * stdout to PnpUtilParser.
 */
using DriverPilot.Models;

namespace DriverPilot.Windows.Pnp;

public sealed class PnpUtilClient : IPnpUtilClient
{
    private readonly IProcessRunner _processRunner;
    private readonly ICommandLogger _commandLogger;
    private readonly string _pnpUtilPath;

    /// <summary>
    /// Null dependencies fall back to a new ProcessRunner and the no-op logger, so only the tool
    /// path must be valid.
    /// </summary>
    public PnpUtilClient(
        IProcessRunner? processRunner = null,
        ICommandLogger? commandLogger = null,
        string pnpUtilPath = "pnputil.exe")
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pnpUtilPath);
        _processRunner = processRunner ?? new ProcessRunner();
        _commandLogger = commandLogger ?? NullCommandLogger.Instance;
        _pnpUtilPath = pnpUtilPath;
    }

    public async Task<IReadOnlyList<PnpDeviceDriverInfo>> EnumConnectedDevicesAsync(CancellationToken cancellationToken)
    {
        var result = await RunPnpUtilAsync("/enum-devices /connected /drivers /deviceids", cancellationToken).ConfigureAwait(false);
        EnsureSuccess(result, "枚举已连接设备失败。");
        return PnpUtilParser.ParseConnectedDevices(result.StdOut);
    }

    public async Task<IReadOnlyList<PnpPublishedDriverInfo>> EnumDriversAsync(CancellationToken cancellationToken)
    {
        var result = await RunPnpUtilAsync("/enum-drivers", cancellationToken).ConfigureAwait(false);
        EnsureSuccess(result, "枚举驱动仓库失败。");
        return PnpUtilParser.ParsePublishedDrivers(result.StdOut);
    }

    public async Task<PnpCommandResult> ExportDriversAsync(string backupDirectory, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(backupDirectory);
        // Creates the target folder first so the export has somewhere to write; this is a no-op if
        // the folder already exists.
        Directory.CreateDirectory(backupDirectory);
        var result = await RunPnpUtilAsync($"/export-driver * {Quote(backupDirectory)}", cancellationToken).ConfigureAwait(false);
        EnsureSuccess(result, "导出驱动备份失败。");
        return result;
    }

    public async Task<PnpCommandResult> AddDriverAsync(string infPath, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(infPath);
        // The extension check is case-insensitive, so "Driver.INF" passes.
        if (!string.Equals(Path.GetExtension(infPath), ".inf", StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("只能安装 .inf 驱动包。", nameof(infPath));
        }

        var result = await RunPnpUtilAsync($"/add-driver {Quote(infPath)} /install /reboot", cancellationToken).ConfigureAwait(false);
        EnsureSuccess(result, "安装驱动失败。");
        return result;
    }

    internal async Task<PnpCommandResult> RunPnpUtilAsync(string arguments, CancellationToken cancellationToken)
    {
        // The guard runs before any process starts. The log call comes after the run but before
        // EnsureSuccess, so failed runs are logged too.
        PnpUtilCommandGuard.ThrowIfForbidden(arguments);
        var result = await _processRunner.RunAsync(_pnpUtilPath, arguments, cancellationToken).ConfigureAwait(false);
        await _commandLogger.LogAsync(result, cancellationToken).ConfigureAwait(false);
        return result;
    }

    private static void EnsureSuccess(PnpCommandResult result, string message)
    {
        if (!result.Success)
        {
            throw new PnpUtilException(message, result);
        }
    }

    private static string Quote(string value)
    {
        // Embedded quotes become \" so they don't end the argument early.
        var escaped = value.Replace("\"", "\\\"", StringComparison.Ordinal);
        // Trailing backslashes are doubled so the closing quote stays literal: C:\Backup\ has one
        // trailing backslash and becomes "C:\Backup\\".
        var trailingBackslashes = escaped.Length - escaped.TrimEnd('\\').Length;
        return $"\"{escaped}{new string('\\', trailingBackslashes)}\"";
    }
}

public static class PnpUtilCommandGuard
{
    public static void ThrowIfForbidden(string arguments)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(arguments);
        // Lowercasing makes the check case-insensitive. The substring match also catches these
        // texts inside quoted paths.
        var normalized = arguments.ToLowerInvariant();
        if (normalized.Contains("/delete-driver", StringComparison.Ordinal) ||
            normalized.Contains("/force", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("DriverPilot 不允许执行删除驱动或强制删除驱动的 pnputil 命令。");
        }
    }
}

public sealed class PnpUtilException : Exception
{
    public PnpUtilException(string message, PnpCommandResult result)
        : base($"{message} ExitCode={result.ExitCode}")
    {
        Result = result;
    }

    public PnpCommandResult Result { get; }
}
