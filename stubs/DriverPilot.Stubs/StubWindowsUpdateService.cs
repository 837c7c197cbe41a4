// Stand-in for the Windows Update agent's COM service (not Microsoft's code): it searches and installs
// driver updates from a list it is given, keeping which updates are installed.
using DriverPilot.Windows.WindowsUpdate;

namespace DriverPilot.Stubs;

public sealed class StubWindowsUpdateService(
    IEnumerable<WindowsUpdateDriverUpdate> updates,
    IEnumerable<string>? hiddenUpdateIds = null) : IWindowsUpdateAgent, IWindowsUpdateInstaller
{
    private const int OperationSucceeded = 2;
    private readonly IReadOnlyList<WindowsUpdateDriverUpdate> _updates = updates.ToArray();
    private readonly HashSet<string> _hiddenUpdateIds = new(hiddenUpdateIds ?? [], StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _installedUpdateIds = new(StringComparer.OrdinalIgnoreCase);

    public Task<IReadOnlyList<WindowsUpdateDriverUpdate>> SearchDriverUpdatesAsync(string criteria, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(criteria);
        cancellationToken.ThrowIfCancellationRequested();
        // Only the literal substrings IsInstalled=0 and IsHidden=0 are honoured, whereas Windows
        // Update evaluates the whole criteria expression.
        var notInstalled = criteria.Contains("IsInstalled=0", StringComparison.OrdinalIgnoreCase);
        var notHidden = criteria.Contains("IsHidden=0", StringComparison.OrdinalIgnoreCase);
        IReadOnlyList<WindowsUpdateDriverUpdate> result = _updates
            .Where(update => !notInstalled || !_installedUpdateIds.Contains(update.UpdateId))
            .Where(update => !notHidden || !_hiddenUpdateIds.Contains(update.UpdateId))
            .ToArray();
        return Task.FromResult(result);
    }

    public Task<WindowsUpdateInstallResult> InstallDriverUpdateAsync(string updateId, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(updateId);
        cancellationToken.ThrowIfCancellationRequested();
        var update = _updates.FirstOrDefault(candidate =>
            string.Equals(candidate.UpdateId, updateId, StringComparison.OrdinalIgnoreCase));
        if (update is null)
        {
            return Task.FromResult(new WindowsUpdateInstallResult
            {
                Success = false,
                Message = "未在微软官方驱动更新中找到该候选，安装已取消。"
            });
        }

        // Any known id always installs successfully here, unlike Windows Update, where an install
        // can fail.
        _installedUpdateIds.Add(update.UpdateId);
        return Task.FromResult(new WindowsUpdateInstallResult
        {
            Success = true,
            NeedsReboot = update.RequiresReboot,
            ResultCode = OperationSucceeded,
            Message = update.RequiresReboot ? "微软官方驱动更新安装完成，需要重启后生效。" : "微软官方驱动更新安装完成。"
        });
    }
}
