using DriverPilot.Core.Abstractions;
using DriverPilot.Core.Models;
using DriverPilot.Windows.Pnp;
using DriverPilot.Windows.Signatures;
using DriverPilot.Windows.WindowsUpdate;

namespace DriverPilot.ElevatedWorker;

public sealed class ElevatedDriverInstaller : IDriverInstaller
{
    private readonly string _backupDirectory;
    private readonly WorkerLog _log;
    private readonly IPnpUtilClient _pnpUtilClient;
    private readonly ISignatureVerifier _signatureVerifier;
    private readonly IWindowsUpdateInstaller _windowsUpdateInstaller;

    public ElevatedDriverInstaller(
        string backupDirectory,
        WorkerLog log,
        IPnpUtilClient? pnpUtilClient = null,
        ISignatureVerifier? signatureVerifier = null,
        IWindowsUpdateInstaller? windowsUpdateInstaller = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(backupDirectory);
        ArgumentNullException.ThrowIfNull(log);
        _backupDirectory = backupDirectory;
        _log = log;
        _pnpUtilClient = pnpUtilClient ?? new PnpUtilClient();
        _signatureVerifier = signatureVerifier ?? new DriverPackageSignatureVerifier();
        _windowsUpdateInstaller = windowsUpdateInstaller ?? new ComWindowsUpdateInstaller();
    }

    public async Task<IReadOnlyList<DriverInstallResult>> InstallAsync(InstallPlan plan, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(plan);

        if (!plan.DryRun)
        {
            try
            {
                await _pnpUtilClient.ExportDriversAsync(_backupDirectory, cancellationToken).ConfigureAwait(false);
                await _log.WriteAsync("backup", $"已备份当前第三方驱动：{_backupDirectory}").ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                var message = $"备份当前驱动失败，未安装任何驱动：{exception.Message}";
                await _log.WriteAsync("backup", message).ConfigureAwait(false);
                return plan.Items.Select(item => Result(item, false, message)).ToArray();
            }
        }

        List<DriverInstallResult> results = [];
        foreach (var item in plan.Items)
        {
            DriverInstallResult result;
            try
            {
                result = await InstallItemAsync(item, plan.DryRun, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                result = Result(item, false, $"安装失败：{exception.Message}");
            }

            await _log.WriteAsync("item", result.Message, result).ConfigureAwait(false);
            results.Add(result);
        }

        return results;
    }

    private async Task<DriverInstallResult> InstallItemAsync(InstallPlanItem item, bool dryRun, CancellationToken cancellationToken)
    {
        var candidate = item.Candidate;
        if (!string.IsNullOrWhiteSpace(candidate.PackagePath))
        {
            var signature = await _signatureVerifier.VerifyPackageAsync(candidate.PackagePath, cancellationToken).ConfigureAwait(false);
            if (!signature.IsValid)
            {
                return Result(item, false, $"本地驱动包签名校验未通过，已拒绝安装：{signature.Message}");
            }

            if (dryRun)
            {
                return Result(item, true, $"预检通过，可以安装：{signature.Message}");
            }

            var added = await _pnpUtilClient.AddDriverAsync(candidate.PackagePath, cancellationToken).ConfigureAwait(false);
            var needsReboot = added.ExitCode == PnpCommandResult.RebootRequiredExitCode;
            return Result(item, true, needsReboot ? "本地驱动包安装完成，需要重启后生效。" : "本地驱动包安装完成。", needsReboot);
        }

        if (string.IsNullOrWhiteSpace(candidate.UpdateId))
        {
            return Result(item, false, "安装项既没有本地驱动包，也没有微软官方更新编号，已拒绝安装。");
        }

        if (dryRun)
        {
            return Result(item, true, "预检通过，可以下载并安装微软官方驱动更新。");
        }

        var installed = await _windowsUpdateInstaller.InstallDriverUpdateAsync(candidate.UpdateId, cancellationToken).ConfigureAwait(false);
        return Result(item, installed.Success, installed.Message, installed.NeedsReboot);
    }

    private static DriverInstallResult Result(InstallPlanItem item, bool success, string message, bool needsReboot = false) => new()
    {
        Item = item,
        Success = success,
        NeedsReboot = needsReboot,
        Message = message
    };
}
