/*
 * Runs the driver-management window. A scan passes the hardware, installed-driver and Windows
 * Update scanners through one workflow, and the resulting report fills the summary, the filterable
 * driver grid and the install plan before the report is saved to the history store. The plan held
 * in _currentInstallPlan, or else the last report's plan, is the state that export, precheck,
 * install and local INF import read or replace. Precheck and install write that plan into a
 * per-run folder and launch a separate worker executable with paths to the plan, logs and backup
 * folder. Only the real install asks for elevation, and it rescans when the worker exits with code
 * zero.
 */
using System.IO;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using DriverPilot.Core.Abstractions;
using DriverPilot.Core.Models;
using DriverPilot.Core.Policies;
using DriverPilot.Core.Plans;
using DriverPilot.Core.Reports;
using DriverPilot.Core.Workflows;
using DriverPilot.Windows.Scanning;
using DriverPilot.Windows.Wmi;
using DriverPilot.Windows.WindowsUpdate;

namespace DriverPilot.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Used only by the JSON and HTML export handlers, which pass it to ExportReportAsync as the
    /// writer delegate.
    /// </summary>
    private readonly IReportWriter _reportWriter = new DriverReportWriter();
    /// <summary>
    /// Built once in the constructor and used both for user-started scans and for the rescan after
    /// a successful install.
    /// </summary>
    private readonly DriverScanWorkflow _scanWorkflow;
    private readonly DriverReportHistoryStore _historyStore;
    /// <summary>
    /// All rows from the last scan, unfiltered. ApplyDriverFilter builds the grid's items from this
    /// list, so changing the filter needs no rescan. It starts empty, so filtering before a scan
    /// gives an empty grid.
    /// </summary>
    private IReadOnlyList<DriverGridRow> _allDriverRows = Array.Empty<DriverGridRow>();
    /// <summary>
    /// Plan that export, precheck and install act on. Each scan, each local INF import and each
    /// post-install rescan replace it. While it is null, the readers fall back to
    /// _lastReport.InstallPlan.
    /// </summary>
    private InstallPlan? _currentInstallPlan;
    private DriverReport? _lastReport;
    private DriverReportHistoryEntry? _lastHistoryEntry;
    /// <summary>
    /// Run folder of the latest precheck or install. The open-folder handler returns without doing
    /// anything while this is still empty.
    /// </summary>
    private string _lastInstallRunFolder = string.Empty;

    public MainWindow()
    {
        InitializeComponent();
        // History lives under the same local application data root that CreateWorkerRunPaths uses
        // for run folders, in its own History subfolder.
        _historyStore = new DriverReportHistoryStore(
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "DordaliaDriverAssistant",
                "History"));
        // One query runner is shared by the hardware scanner and the installed-driver reader.
        var wmi = new SystemManagementWmiQueryRunner();
        _scanWorkflow = new DriverScanWorkflow(
            new WmiHardwareScanner(wmi),
            new WmiDriverInventoryReader(wmi),
            new WindowsUpdateDriverScanner(new ComWindowsUpdateAgent()));
        // Sets the header and highlight before any section has been chosen.
        SetActiveNavigation(OverviewNavButton, "总览");
    }

    private async void StartScanButton_Click(object sender, RoutedEventArgs e)
    {
        // Disabling the button stops a second scan from starting while this one is awaited. The
        // finally block re-enables it whether the scan succeeds or throws.
        StartScanButton.IsEnabled = false;
        Cursor = System.Windows.Input.Cursors.Wait;
        ScanStatusText.Text = "正在扫描本机硬件、当前驱动和微软官方驱动更新...";

        try
        {
            var report = await _scanWorkflow.ScanAsync(CancellationToken.None);
            _lastReport = report;
            // A new scan replaces the current plan, so local INF items imported earlier are
            // dropped.
            _currentInstallPlan = report.InstallPlan;
            // UpdateSummary reads _currentInstallPlan for the plan status, so the field must be
            // assigned before this call.
            UpdateSummary(report);
            UpdateDriverGrid(report.Assessments);
            UpdatePlanUi(_currentInstallPlan);
            // Must come after _lastReport is set, because SetReportButtonsEnabled enables the
            // export buttons only when a report exists.
            SetReportButtonsEnabled(true);
            SetPlanButtonsEnabled(true);
            // Saving happens after the UI is updated. If the save throws, the results stay on
            // screen, and the general catch below still shows the unexpected-error message.
            _lastHistoryEntry = await _historyStore.SaveAsync(report, CancellationToken.None);
            UpdateHistorySummary(_lastHistoryEntry);

            var hardware = report.Hardware;
            // Only the first scan error goes into the status line. The hardware summary lists up
            // to four errors through FormatList.
            var warned = report.Errors.Count == 0 ? string.Empty : $" 提示：{report.Errors[0]}";
            ScanStatusText.Text = $"扫描完成：设备 {hardware?.Devices.Count ?? 0} 个，已安装驱动记录 {report.CurrentDrivers.Count} 条，官方候选更新 {report.Candidates.Count} 条。历史报告已保存。{warned}";
        }
        catch (WmiScanException ex)
        {
            ScanStatusText.Text = ex.Message;
            MessageBox.Show(this, ex.Message, "扫描失败", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            ScanStatusText.Text = "扫描时发生未预期错误。";
            MessageBox.Show(this, $"扫描时发生未预期错误。\n{ex.Message}", "扫描失败", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            Cursor = System.Windows.Input.Cursors.Arrow;
            StartScanButton.IsEnabled = true;
        }
    }

    private async void ExportJsonButton_Click(object sender, RoutedEventArgs e)
    {
        // Both export buttons share ExportReportAsync. Only the file filter, the default file name
        // and the writer method differ.
        await ExportReportAsync(
            "数据报告|*.json",
            "dordalia-driver-report.json",
            (report, path, token) => _reportWriter.WriteJsonAsync(report, path, token));
    }

    private async void ExportHtmlButton_Click(object sender, RoutedEventArgs e)
    {
        await ExportReportAsync(
            "网页报告|*.html",
            "dordalia-driver-report.html",
            (report, path, token) => _reportWriter.WriteHtmlAsync(report, path, token));
    }

    private async void ExportPlanButton_Click(object sender, RoutedEventArgs e)
    {
        // A plan with zero items still counts here, so an empty plan can be exported.
        if (!TryGetCurrentPlan(out var plan))
        {
            return;
        }

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "安装计划|*.json",
            FileName = "dordalia-driver-install-plan.json",
            AddExtension = true,
            OverwritePrompt = true
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            // Plan buttons are disabled while the file is written. SetPlanButtonsEnabled(true) in
            // finally recomputes their state from the current plan.
            SetPlanButtonsEnabled(false);
            await InstallPlanJsonFile.WriteAsync(plan, dialog.FileName, CancellationToken.None);
            ScanStatusText.Text = $"安装计划已导出：{dialog.FileName}";
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"导出安装计划失败：{ex.Message}", "导出失败", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            SetPlanButtonsEnabled(true);
        }
    }

    private async void RunDryRunButton_Click(object sender, RoutedEventArgs e)
    {
        if (!TryGetCurrentPlan(out var plan))
        {
            return;
        }

        // Precheck runs the same worker as install, but with the dry-run argument and without
        // elevation, so its output can be captured.
        var workerPath = ResolveWorkerPath();
        if (workerPath is null)
        {
            MessageBox.Show(this, "未找到驱动安装服务，请先重新生成或安装完整程序。", "无法执行安装预检", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Each precheck gets a new time-stamped folder under the Precheck mode folder.
        var paths = CreateWorkerRunPaths("Precheck");

        try
        {
            SetPlanButtonsEnabled(false);
            SetActiveNavigation(InstallProgressNavButton, "安装进度");
            InstallProgressSection.BringIntoView();
            InstallProgressBar.IsIndeterminate = true;
            InstallLogTextBox.Text = string.Empty;
            ScanStatusText.Text = "正在执行安装预检...";
            InstallProgressText.Text = "正在执行安装预检，不会修改系统。";
            // The worker reads the plan from this file, so it must be written before the process
            // starts. The plan is written unchanged; the dry run is requested only through the
            // command-line argument.
            await InstallPlanJsonFile.WriteAsync(plan, paths.PlanPath, CancellationToken.None);
            var result = await RunWorkerAsync(workerPath, paths, dryRun: true, requireElevation: false);
            PlanSummaryText.Text = result.ExitCode == 0
                ? $"安装预检完成，未修改系统。日志：{paths.LogPath}"
                : $"安装预检失败，退出码 {result.ExitCode}。日志：{paths.LogPath}";
            // The status line shows the worker's combined stdout and stderr when there is any, and
            // otherwise the summary text.
            ScanStatusText.Text = result.Output.Trim().Length == 0 ? PlanSummaryText.Text : result.Output.Trim();
            InstallProgressText.Text = PlanSummaryText.Text;
            // Only the last 80 lines of the worker log are shown.
            InstallLogTextBox.Text = ReadLogTail(paths.LogPath);
            _lastInstallRunFolder = paths.RunRoot;
            OpenInstallRunFolderButton.IsEnabled = true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"安装预检失败：{ex.Message}", "执行失败", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            InstallProgressBar.IsIndeterminate = false;
            SetPlanButtonsEnabled(true);
        }
    }

    private async void RunInstallButton_Click(object sender, RoutedEventArgs e)
    {
        if (!TryGetCurrentPlan(out var plan))
        {
            return;
        }

        // Unlike the official-install button, this runs the whole current plan, with both official
        // and local INF items.
        await RunInstallPlanAsync(plan, "确认安装驱动");
    }

    private void CheckOfficialUpdatesButton_Click(object sender, RoutedEventArgs e)
    {
        SetActiveNavigation(DriverListNavButton, "驱动更新");
        DriverListSection.BringIntoView();
        // The scan handler is async void, so this call returns at the scan's first await and the
        // scan finishes later on its own.
        StartScanButton_Click(sender, e);
    }

    private async void OfficialInstallButton_Click(object sender, RoutedEventArgs e)
    {
        // Same fallback order as TryGetCurrentPlan and SetPlanButtonsEnabled: current plan first,
        // then the last report's plan.
        var sourcePlan = _currentInstallPlan ?? _lastReport?.InstallPlan;
        if (sourcePlan is null)
        {
            MessageBox.Show(this,
                "请先点击“检查官方更新”，扫描到可用官方驱动后再下载安装。",
                "请先检查更新",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            SetActiveNavigation(InstallPlanNavButton, "驱动安装");
            InstallPlanSection.BringIntoView();
            return;
        }

        // Keeps only Windows Update items. Local INF items in the current plan are left out of
        // this run.
        var officialItems = sourcePlan.Items
            .Where(item => item.Candidate.Source == CandidateSource.WindowsUpdate)
            .ToArray();
        if (officialItems.Length == 0)
        {
            MessageBox.Show(this,
                "当前没有可下载并安装的官方驱动更新。你可以重新检查官方更新，或选择厂商提供的本地 .inf 驱动包。",
                "暂无官方更新",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // The with-copy keeps the source plan's other properties and swaps only Items, so the
        // stored current plan is not changed.
        var plan = sourcePlan with { Items = officialItems };
        await RunInstallPlanAsync(plan, "下载并安装官方驱动");
    }

    /// <summary>
    /// Shared by both install buttons. It confirms with the user, finds the worker, writes a
    /// non-dry-run copy of the plan, runs the worker elevated and rescans on success.
    /// </summary>
    private async Task RunInstallPlanAsync(InstallPlan plan, string confirmationTitle)
    {
        // Checked before the confirmation dialog, so an empty plan never reaches the worker.
        if (plan.Items.Count == 0)
        {
            MessageBox.Show(this, "当前没有可安装的可信驱动候选。", "暂无安装项", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Items from any other source are counted in the total but in neither of these counts. For
        // example, with one Windows Update, one local and one vendor plugin item, the dialog shows
        // 3 total, 1 official and 1 local.
        var officialCount = plan.Items.Count(item => item.Candidate.Source == CandidateSource.WindowsUpdate);
        var localCount = plan.Items.Count(item => item.Candidate.Source == CandidateSource.LocalInf);
        var confirm = MessageBox.Show(this,
            $"准备安装/更新 {plan.Items.Count} 个驱动：官方更新 {officialCount} 个，本地驱动包 {localCount} 个。\n\n程序会先备份当前第三方驱动，并触发 Windows 管理员权限确认。本地 INF 会在安装服务中做签名校验，校验失败会自动拒绝安装。安装期间请不要关闭电脑。",
            confirmationTitle,
            MessageBoxButton.OKCancel,
            MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.OK)
        {
            return;
        }

        var workerPath = ResolveWorkerPath();
        if (workerPath is null)
        {
            MessageBox.Show(this, "未找到驱动安装服务，请先重新生成或安装完整程序。", "无法安装", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // DryRun is forced off only in the copy written for the worker; the caller's plan keeps
        // its own value. The worker is also started without the dry-run argument.
        var installPlan = plan with { DryRun = false };
        var paths = CreateWorkerRunPaths("Install");

        try
        {
            SetPlanButtonsEnabled(false);
            SetActiveNavigation(InstallProgressNavButton, "安装进度");
            InstallProgressSection.BringIntoView();
            InstallProgressBar.IsIndeterminate = true;
            InstallLogTextBox.Text = string.Empty;
            InstallProgressText.Text = "等待管理员权限确认，随后开始备份和安装。";
            ScanStatusText.Text = "正在启动管理员权限安装流程...";
            await InstallPlanJsonFile.WriteAsync(installPlan, paths.PlanPath, CancellationToken.None);
            // The elevated worker runs through the shell, so no output is captured. Exit code and
            // log tail are the only results available.
            var result = await RunWorkerAsync(workerPath, paths, dryRun: false, requireElevation: true);
            _lastInstallRunFolder = paths.RunRoot;
            OpenInstallRunFolderButton.IsEnabled = true;
            InstallLogTextBox.Text = ReadLogTail(paths.LogPath);
            InstallProgressText.Text = result.ExitCode == 0
                ? $"安装流程完成。日志：{paths.LogPath}"
                : $"安装流程结束，退出码 {result.ExitCode}。请查看日志：{paths.LogPath}";
            ScanStatusText.Text = InstallProgressText.Text;
            // Only exit code zero triggers a rescan. Any other code leaves the previous grid, plan
            // and report in place.
            if (result.ExitCode == 0)
            {
                ScanStatusText.Text = "安装完成，正在重新扫描验证结果...";
                var report = await _scanWorkflow.ScanAsync(CancellationToken.None);
                _lastReport = report;
                // The rescan's plan replaces the current one, so items the install just handled
                // drop out if the scan no longer proposes them.
                _currentInstallPlan = report.InstallPlan;
                UpdateSummary(report);
                UpdateDriverGrid(report.Assessments);
                UpdatePlanUi(_currentInstallPlan);
                _lastHistoryEntry = await _historyStore.SaveAsync(report, CancellationToken.None);
                UpdateHistorySummary(_lastHistoryEntry);
                SetReportButtonsEnabled(true);
                SetPlanButtonsEnabled(true);
                ScanStatusText.Text = $"安装后复扫完成：设备 {report.Hardware?.Devices.Count ?? 0} 个，候选更新 {report.Candidates.Count} 条。";
            }
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            InstallProgressText.Text = "用户取消了管理员权限确认，安装未执行。";
            ScanStatusText.Text = InstallProgressText.Text;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"安装流程启动失败：{ex.Message}", "安装失败", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            InstallProgressBar.IsIndeterminate = false;
            SetPlanButtonsEnabled(true);
        }
    }

    private void InstallAvailableButton_Click(object sender, RoutedEventArgs e)
    {
        // Same action as the official-install button.
        OfficialInstallButton_Click(sender, e);
    }

    /// <summary>
    /// Adds the chosen INF files to the current plan in memory. Nothing is written to disk until a
    /// precheck, install or plan export runs.
    /// </summary>
    private void ImportLocalInfButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "选择本地驱动 INF 文件",
            Filter = "驱动 INF 文件|*.inf",
            Multiselect = true,
            CheckFileExists = true,
            AddExtension = true
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        // Each file becomes one plan item. CreateLocalInfInstallPlanItem reads the grid selection
        // on every call, so all files picked in one dialog are attached to the same selected
        // device, if any.
        var localItems = dialog.FileNames
            .Select(CreateLocalInfInstallPlanItem)
            .ToArray();
        // Full paths compared without regard to case, so the same file picked with different
        // letter case counts once.
        var importedPaths = localItems
            .Select(item => item.Candidate.PackagePath)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var currentItems = _currentInstallPlan?.Items ?? Array.Empty<InstallPlanItem>();
        // Drops earlier local INF items whose path is being imported again, so a re-import
        // replaces rather than duplicates. All non-local items are kept. Example: a plan with one
        // Windows Update item and a.inf, importing a.inf and b.inf, gives three items: the Windows
        // Update item, the new a.inf and b.inf.
        var combinedItems = currentItems
            .Where(item => item.Candidate.Source != CandidateSource.LocalInf ||
                           !importedPaths.Contains(item.Candidate.PackagePath))
            .Concat(localItems)
            .ToArray();

        // A fresh plan with DryRun on and only Items set. Any other properties of the previous
        // plan are not carried over.
        var plan = new InstallPlan
        {
            DryRun = true,
            Items = combinedItems
        };
        // Stores the merged plan as _currentInstallPlan. _lastReport.InstallPlan still holds the
        // scanned plan.
        UpdatePlanUi(plan);
        SetActiveNavigation(InstallPlanNavButton, "驱动安装");
        InstallPlanSection.BringIntoView();
        ScanStatusText.Text = $"已加入 {localItems.Length} 个本地驱动包。建议先点击“安装预检”，确认通过后再立即安装。";
    }

    private void OpenHistoryButton_Click(object sender, RoutedEventArgs e)
    {
        // Creating the folder first lets the shell open it even before any report has been saved.
        Directory.CreateDirectory(_historyStore.RootDirectory);
        Process.Start(new ProcessStartInfo
        {
            FileName = _historyStore.RootDirectory,
            UseShellExecute = true
        });
    }

    private void OpenInstallRunFolderButton_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_lastInstallRunFolder))
        {
            return;
        }

        // Recreated in case the folder was removed after the run, so the shell has a folder to
        // open.
        Directory.CreateDirectory(_lastInstallRunFolder);
        Process.Start(new ProcessStartInfo
        {
            FileName = _lastInstallRunFolder,
            UseShellExecute = true
        });
    }

    /// <summary>
    /// The sender is compared by reference with each navigation button. A sender that matches none
    /// of them does nothing.
    /// </summary>
    private void NavigationButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender == OverviewNavButton)
        {
            OverviewSection.BringIntoView();
            SetActiveNavigation(OverviewNavButton, "总览");
            return;
        }

        if (sender == DriverListNavButton)
        {
            DriverListSection.BringIntoView();
            SetActiveNavigation(DriverListNavButton, "驱动更新");
            return;
        }

        if (sender == DriverDetailNavButton)
        {
            DriverDetailSection.BringIntoView();
            SetActiveNavigation(DriverDetailNavButton, "驱动详情");
            return;
        }

        if (sender == InstallPlanNavButton)
        {
            InstallPlanSection.BringIntoView();
            SetActiveNavigation(InstallPlanNavButton, "驱动安装");
            return;
        }

        if (sender == InstallProgressNavButton)
        {
            InstallProgressSection.BringIntoView();
            SetActiveNavigation(InstallProgressNavButton, "安装进度");
            return;
        }

        if (sender == ReportsNavButton)
        {
            ReportsSection.BringIntoView();
            SetActiveNavigation(ReportsNavButton, "报告");
        }
    }

    /// <summary>
    /// The active button gets a fixed blue background and white text. ClearValue returns every
    /// other button to its style or default look instead of setting a colour explicitly.
    /// </summary>
    private void SetActiveNavigation(System.Windows.Controls.Button activeButton, string title)
    {
        HeaderTitleText.Text = title;
        foreach (var button in new[]
        {
            OverviewNavButton,
            DriverListNavButton,
            DriverDetailNavButton,
            InstallPlanNavButton,
            InstallProgressNavButton,
            ReportsNavButton
        })
        {
            if (ReferenceEquals(button, activeButton))
            {
                button.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(37, 99, 235));
                button.Foreground = System.Windows.Media.Brushes.White;
            }
            else
            {
                button.ClearValue(System.Windows.Controls.Control.BackgroundProperty);
                button.ClearValue(System.Windows.Controls.Control.ForegroundProperty);
            }
        }
    }

    private async Task ExportReportAsync(
        string filter,
        string fileName,
        Func<DriverReport, string, CancellationToken, Task> writer)
    {
        // Guards against exporting before any scan. The writer delegate receives the report, the
        // chosen path and a token that never cancels.
        if (_lastReport is null)
        {
            MessageBox.Show(this, "请先完成一次扫描。", "暂无报告", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = filter,
            FileName = fileName,
            AddExtension = true,
            OverwritePrompt = true
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            // SetReportButtonsEnabled(true) in finally re-enables the buttons only because
            // _lastReport is non-null here.
            SetReportButtonsEnabled(false);
            await writer(_lastReport, dialog.FileName, CancellationToken.None);
            ScanStatusText.Text = $"报告已导出：{dialog.FileName}";
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"导出报告失败：{ex.Message}", "导出失败", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            SetReportButtonsEnabled(true);
        }
    }

    private void UpdateSummary(DriverReport report)
    {
        // An empty snapshot stands in for a missing one, so every line below falls back to unknown
        // or zero.
        var hardware = report.Hardware ?? new HardwareSnapshot();
        var updateCount = report.Assessments.Count(assessment => assessment.State == DriverState.UpdateAvailable);
        // Missing, Broken and Risk are grouped as problems, the same grouping used by filter index
        // 2 in ApplyDriverFilter.
        var riskCount = report.Assessments.Count(assessment =>
            assessment.State is DriverState.Missing or DriverState.Broken or DriverState.Risk);

        DeviceCountText.Text = hardware.Devices.Count.ToString();
        UpdateCountText.Text = updateCount.ToString();
        RiskCountText.Text = riskCount.ToString();
        // Prefers the current plan, so a plan with imported local items is reflected after a scan
        // refresh.
        UpdatePlanStatus(_currentInstallPlan ?? report.InstallPlan);
        HardwareSummaryText.Text = string.Join(Environment.NewLine,
            $"系统：{hardware.OperatingSystem}",
            $"CPU：{EmptyAsUnknown(hardware.Cpu)}",
            $"内存：{FormatMemory(hardware.MemoryBytes)}",
            $"BIOS：{EmptyAsUnknown(hardware.Bios)}",
            $"主板：{EmptyAsUnknown(hardware.Mainboard)}",
            $"显卡：{FormatList(hardware.Gpus)}",
            $"网卡：{FormatList(hardware.NetworkAdapters)}",
            $"硬盘：{FormatList(hardware.Disks)}",
            $"已安装驱动记录：{report.CurrentDrivers.Count}",
            $"微软官方候选更新：{report.Candidates.Count}",
            $"扫描提示：{FormatList(report.Errors)}");
    }

    private void UpdateDriverGrid(IReadOnlyList<DriverAssessment> assessments)
    {
        // Each row keeps its assessment, so filtering and the details panel can read the raw state
        // without parsing display text.
        _allDriverRows = assessments
            .Select(assessment => new DriverGridRow(
                Device: EmptyAsUnknown(assessment.Device.Name),
                Category: EmptyAsUnknown(assessment.Device.ClassName),
                CurrentDriver: FormatDriver(assessment.CurrentDriver),
                Status: FormatStatus(assessment),
                Reason: FormatReason(assessment),
                Assessment: assessment))
            .ToArray();
        ApplyDriverFilter();
    }

    private void ApplyDriverFilter()
    {
        // Returns early while the grid does not exist yet. This can happen if the filter combo box
        // raises SelectionChanged during InitializeComponent.
        if (DriverGrid is null)
        {
            return;
        }

        var selected = DriverFilterComboBox?.SelectedIndex ?? 0;
        IEnumerable<DriverGridRow> filtered = _allDriverRows;
        // Combo box index mapping: 1 is updates, 2 is problems, 3 is OK, 4 is manual, and 0 or any
        // other index shows all rows. The combo box items must stay in this order.
        filtered = selected switch
        {
            1 => filtered.Where(row => row.Assessment.State == DriverState.UpdateAvailable),
            2 => filtered.Where(row => row.Assessment.State is DriverState.Missing or DriverState.Broken or DriverState.Risk),
            3 => filtered.Where(row => row.Assessment.State == DriverState.OK),
            4 => filtered.Where(row => row.Assessment.State == DriverState.Manual),
            _ => filtered
        };
        DriverGrid.ItemsSource = filtered.ToArray();
    }

    private void DriverFilterComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        ApplyDriverFilter();
    }

    private void DriverGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // With no selection, for example after ItemsSource is replaced, placeholder help text is
        // shown.
        if (DriverGrid.SelectedItem is not DriverGridRow row)
        {
            DriverDetailText.Text = "在驱动列表中选择一项后，会显示设备 ID、匹配方式、当前驱动和候选驱动。";
            return;
        }

        var assessment = row.Assessment;
        DriverDetailText.Text = string.Join(Environment.NewLine,
            $"设备：{row.Device}",
            $"设备 ID：{EmptyAsUnknown(assessment.Device.InstanceId)}",
            $"类别：{row.Category}",
            $"当前驱动：{row.CurrentDriver}",
            $"状态：{row.Status}",
            $"原因：{row.Reason}",
            $"硬件 ID：{FormatList(assessment.Device.HardwareIds)}",
            $"兼容 ID：{FormatList(assessment.Device.CompatibleIds)}",
            assessment.Candidate is null
                ? "候选驱动：暂无"
                : $"候选驱动：{assessment.Candidate.Title} / {assessment.Candidate.Version} / {FormatSource(assessment.Candidate.Source)}");
    }

    private void UpdatePlanGrid(InstallPlan? plan)
    {
        // A null plan gives an empty grid instead of throwing.
        PlanGrid.ItemsSource = (plan?.Items ?? Array.Empty<InstallPlanItem>())
            .Select(item => new PlanGridRow(
                Device: EmptyAsUnknown(item.Device.Name),
                Candidate: FormatPlanCandidate(item.Candidate),
                Match: FormatMatch(item.MatchKind),
                Reboot: item.RequiresReboot ? "需要" : "不需要"))
            .ToArray();
    }

    private void UpdatePlanUi(InstallPlan? plan)
    {
        // Every plan replacement goes through here. It stores the plan, refreshes the grid and
        // status, and re-enables the plan buttons based on the new plan.
        _currentInstallPlan = plan;
        UpdatePlanGrid(plan);
        UpdatePlanStatus(plan);
        SetPlanButtonsEnabled(true);
    }

    private void UpdatePlanStatus(InstallPlan? plan)
    {
        // A null plan and an empty plan are treated the same way.
        var count = plan?.Items.Count ?? 0;
        if (count == 0)
        {
            PlanStatusText.Text = "无安装项";
            PlanSummaryText.Text = "当前没有可安装的官方更新。你可以先扫描官方更新，也可以选择厂商提供的本地 .inf 驱动包安装。";
            return;
        }

        // plan is non-null here, because a count above zero needs a plan.
        var officialCount = plan!.Items.Count(item => item.Candidate.Source == CandidateSource.WindowsUpdate);
        var localCount = plan.Items.Count(item => item.Candidate.Source == CandidateSource.LocalInf);
        PlanStatusText.Text = $"{count} 项";
        PlanSummaryText.Text = $"已生成安装计划：官方更新 {officialCount} 项，本地驱动包 {localCount} 项。安装前会备份驱动，本地包会校验签名。";
    }

    /// <summary>
    /// Builds a local INF plan item. It uses the device selected in the grid when there is one;
    /// otherwise it uses a placeholder device named after the INF file. The trust status is left
    /// Unknown.
    /// </summary>
    private InstallPlanItem CreateLocalInfInstallPlanItem(string infPath)
    {
        var fullPath = Path.GetFullPath(infPath);
        var selected = (DriverGrid?.SelectedItem as DriverGridRow)?.Assessment;
        var device = selected?.Device ?? new DeviceInfo
        {
            InstanceId = "LOCAL-INF:" + Path.GetFileName(fullPath),
            Name = "本地驱动包：" + Path.GetFileName(fullPath),
            ClassName = "本地驱动包",
            Manufacturer = "未知",
            Status = "待安装",
            Present = true
        };

        var hardwareId = device.HardwareIds.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;
        var compatibleId = device.CompatibleIds.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;
        // HardwareId wins when the device has any non-blank hardware ID, then CompatibleId,
        // otherwise None. For example, a device with no hardware IDs but one compatible ID gets
        // CompatibleId, with that ID recorded on the candidate.
        var matchKind = !string.IsNullOrWhiteSpace(hardwareId)
            ? DriverMatchKind.HardwareId
            : !string.IsNullOrWhiteSpace(compatibleId)
                ? DriverMatchKind.CompatibleId
                : DriverMatchKind.None;
        var candidate = new DriverCandidate
        {
            Source = CandidateSource.LocalInf,
            Title = Path.GetFileNameWithoutExtension(fullPath),
            Provider = "本地驱动包",
            Manufacturer = device.Manufacturer,
            Model = device.Name,
            PackagePath = fullPath,
            MatchedHardwareId = hardwareId,
            MatchedCompatibleId = compatibleId,
            TrustStatus = DriverTrustStatus.Unknown
        };

        // CurrentDriver comes from the grid selection and is null when the placeholder device is
        // used.
        return new InstallPlanItem
        {
            Device = device,
            CurrentDriver = selected?.CurrentDriver,
            Candidate = candidate,
            MatchKind = matchKind
        };
    }

    private void UpdateHistorySummary(DriverReportHistoryEntry entry)
    {
        // Shows the save time to the second and both saved report paths.
        HistorySummaryText.Text = string.Join(Environment.NewLine,
            $"最近报告：{entry.Timestamp:yyyy-MM-dd HH:mm:ss}",
            $"数据报告：{entry.JsonPath}",
            $"网页报告：{entry.HtmlPath}");
        OpenHistoryButton.IsEnabled = true;
    }

    private void SetReportButtonsEnabled(bool enabled)
    {
        // Export stays disabled until a report exists, whatever the requested state.
        ExportJsonButton.IsEnabled = enabled && _lastReport is not null;
        ExportHtmlButton.IsEnabled = enabled && _lastReport is not null;
    }

    private void SetPlanButtonsEnabled(bool enabled)
    {
        // Recomputed from the plan on every call, so callers only pass whether an operation is
        // running. For example, with a plan of only local items, precheck and install are enabled
        // but the install-available button is not.
        var plan = _currentInstallPlan ?? _lastReport?.InstallPlan;
        var hasPlan = plan is not null;
        var hasInstallableItems = (plan?.Items.Count ?? 0) > 0;
        var hasOfficialItems = plan?.Items.Any(item => item.Candidate.Source == CandidateSource.WindowsUpdate) == true;

        // These two follow only the requested state, because both still work, and show guidance,
        // when no plan exists.
        CheckOfficialUpdatesButton.IsEnabled = enabled;
        OfficialInstallButton.IsEnabled = enabled;
        ExportPlanButton.IsEnabled = enabled && hasPlan;
        RunDryRunButton.IsEnabled = enabled && hasInstallableItems;
        RunInstallButton.IsEnabled = enabled && hasInstallableItems;
        InstallAvailableButton.IsEnabled = enabled && hasOfficialItems;
    }

    private bool TryGetCurrentPlan(out InstallPlan plan)
    {
        // The out value is never null, but it is a blank plan when false is returned. An existing
        // plan with zero items still returns true.
        plan = _currentInstallPlan ?? _lastReport?.InstallPlan ?? new InstallPlan();
        if (_currentInstallPlan is not null || _lastReport?.InstallPlan is not null)
        {
            return true;
        }

        MessageBox.Show(this,
            "请先扫描官方驱动更新，或在“驱动安装”中选择本地 .inf 驱动包。",
            "暂无安装计划",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
        return false;
    }

    private static string? ResolveWorkerPath()
    {
        var baseDirectory = AppContext.BaseDirectory;
        // Checked in order: next to the app, a sibling worker folder, then Debug and Release build
        // outputs four levels up. The first existing file wins, and null means none was found.
        var candidates = new[]
        {
            Path.Combine(baseDirectory, "DriverPilot.ElevatedWorker.exe"),
            Path.GetFullPath(Path.Combine(baseDirectory, "..", "worker", "DriverPilot.ElevatedWorker.exe")),
            Path.GetFullPath(Path.Combine(baseDirectory, "..", "..", "..", "..", "DriverPilot.ElevatedWorker", "bin", "Debug", "net8.0-windows", "DriverPilot.ElevatedWorker.exe")),
            Path.GetFullPath(Path.Combine(baseDirectory, "..", "..", "..", "..", "DriverPilot.ElevatedWorker", "bin", "Release", "net8.0-windows", "win-x64", "DriverPilot.ElevatedWorker.exe"))
        };

        return candidates.FirstOrDefault(File.Exists);
    }

    private static WorkerRunPaths CreateWorkerRunPaths(string mode)
    {
        // The layout is mode folder, then a folder named with the local date and time to the
        // second. The worker writes plan, logs and backup inside it.
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DordaliaDriverAssistant",
            mode,
            DateTime.Now.ToString("yyyyMMdd-HHmmss"));
        return new WorkerRunPaths(
            RunRoot: folder,
            PlanPath: Path.Combine(folder, "install-plan.json"),
            LogPath: Path.Combine(folder, "elevated-worker.jsonl"),
            CommandLogPath: Path.Combine(folder, "pnputil-commands.jsonl"),
            BackupPath: Path.Combine(folder, "backup"));
    }

    private static async Task<WorkerRunResult> RunWorkerAsync(
        string workerPath,
        WorkerRunPaths paths,
        bool dryRun,
        bool requireElevation)
    {
        var dryRunArgument = dryRun ? " --dry-run" : string.Empty;
        var arguments = $"--plan {Quote(paths.PlanPath)}{dryRunArgument} --log {Quote(paths.LogPath)} --command-log {Quote(paths.CommandLogPath)} --backup {Quote(paths.BackupPath)}";

        // Elevation needs shell execute with the runas verb, which cannot redirect streams. So the
        // elevated path captures nothing, and the non-elevated path redirects both streams and
        // hides the window.
        var startInfo = new ProcessStartInfo
        {
            FileName = workerPath,
            Arguments = arguments,
            WorkingDirectory = Path.GetDirectoryName(workerPath) ?? AppContext.BaseDirectory,
            UseShellExecute = requireElevation,
            Verb = requireElevation ? "runas" : string.Empty,
            RedirectStandardOutput = !requireElevation,
            RedirectStandardError = !requireElevation,
            CreateNoWindow = !requireElevation
        };

        using var process = new Process { StartInfo = startInfo };
        process.Start();
        // Reading starts before waiting for exit, so a full output pipe cannot block the worker
        // while this method waits on it.
        var stdoutTask = requireElevation
            ? Task.FromResult(string.Empty)
            : process.StandardOutput.ReadToEndAsync();
        var stderrTask = requireElevation
            ? Task.FromResult(string.Empty)
            : process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        var stdout = await stdoutTask;
        var stderr = await stderrTask;
        // Joins only the non-blank streams, so an empty stderr adds no blank line.
        var output = string.Join(Environment.NewLine, new[] { stdout, stderr }.Where(value => !string.IsNullOrWhiteSpace(value)));
        // ExitCode is read after WaitForExitAsync has completed, while the process object is still
        // open.
        return new WorkerRunResult(process.ExitCode, output);
    }

    private static string ReadLogTail(string logPath)
    {
        // A missing log, for example when the worker failed before writing, gives a fixed message
        // instead of an exception.
        if (!File.Exists(logPath))
        {
            return "暂无日志内容。";
        }

        var lines = File.ReadLines(logPath).TakeLast(80);
        return string.Join(Environment.NewLine, lines);
    }

    private static string Quote(string value)
    {
        // Wraps the value in double quotes and puts a backslash before each embedded quote. For
        // example, a"b becomes "a\"b".
        return "\"" + value.Replace("\"", "\\\"", StringComparison.Ordinal) + "\"";
    }

    private static string FormatDriver(InstalledDriverInfo? driver)
    {
        if (driver is null)
        {
            return "未匹配到驱动记录";
        }

        var provider = EmptyAsUnknown(driver.Provider);
        var version = EmptyAsUnknown(driver.Version);
        var inf = string.IsNullOrWhiteSpace(driver.InfName) ? string.Empty : $" / {driver.InfName}";
        // Example: blank provider, version 1.0 and INF oem3.inf give the unknown placeholder, then
        // 1.0, then / oem3.inf. The INF part is left out when it is blank.
        return $"{provider} {version}{inf}";
    }

    private static string FormatStatus(DriverAssessment assessment)
    {
        // A device that is not present shows the offline text whatever its assessed state.
        if (!assessment.Device.Present)
        {
            return "未在线";
        }

        return assessment.State switch
        {
            DriverState.OK => "正常",
            DriverState.UpdateAvailable => "可更新",
            DriverState.Missing => "缺失",
            DriverState.Broken => "异常",
            DriverState.Risk => "风险",
            DriverState.Manual => "需手动处理",
            _ => "未知"
        };
    }

    private static string FormatReason(DriverAssessment assessment)
    {
        // Without a candidate, only the assessment's reason is shown.
        if (assessment.Candidate is null)
        {
            return assessment.Reason;
        }

        var match = FormatMatch(assessment.MatchKind);
        return $"{assessment.Reason} 候选：{assessment.Candidate.Title} / {assessment.Candidate.Version} / {match}";
    }

    private static string FormatPlanCandidate(DriverCandidate candidate)
    {
        // Trim removes the trailing space when Version is blank. For example, a local item from
        // foo.inf shows as foo / foo.inf.
        var prefix = (candidate.Title + " " + candidate.Version).Trim();
        if (candidate.Source == CandidateSource.LocalInf)
        {
            var file = Path.GetFileName(candidate.PackagePath);
            return string.IsNullOrWhiteSpace(file)
                ? prefix + " / 本地 INF"
                : prefix + " / " + file;
        }

        return prefix + " / " + FormatSource(candidate.Source);
    }

    private static string FormatMatch(DriverMatchKind matchKind)
    {
        return matchKind switch
        {
            DriverMatchKind.HardwareId => "硬件 ID 精确匹配",
            DriverMatchKind.CompatibleId => "兼容 ID 匹配",
            _ => "未匹配"
        };
    }

    private static string FormatSource(CandidateSource source)
    {
        return source switch
        {
            CandidateSource.WindowsUpdate => "微软官方驱动更新",
            CandidateSource.LocalInf => "本地官方驱动包",
            CandidateSource.VendorPlugin => "厂商官方插件",
            _ => "未知来源"
        };
    }

    private static string FormatMemory(ulong? bytes)
    {
        // Divides by 1024 three times and keeps one decimal. For example, 17179869184 bytes show
        // as 16.0 GB.
        return bytes is null ? "未知" : $"{bytes.Value / 1024d / 1024d / 1024d:0.0} GB";
    }

    private static string FormatList(IReadOnlyList<string> values)
    {
        // Shows at most the first four values. An empty list shows the unknown placeholder.
        return values.Count == 0 ? "未知" : string.Join("、", values.Take(4));
    }

    private static string EmptyAsUnknown(string? value)
    {
        // Whitespace-only values count as empty.
        return string.IsNullOrWhiteSpace(value) ? "未知" : value;
    }

    /// <summary>
    /// The display strings are computed once when the row is built; Assessment keeps the source
    /// data for filtering and details.
    /// </summary>
    private sealed record DriverGridRow(
        string Device,
        string Category,
        string CurrentDriver,
        string Status,
        string Reason,
        DriverAssessment Assessment);

    private sealed record PlanGridRow(string Device, string Candidate, string Match, string Reboot);

    /// <summary>
    /// Paths for one worker run, all inside RunRoot. Each one is passed to the worker as a quoted
    /// argument.
    /// </summary>
    private sealed record WorkerRunPaths(
        string RunRoot,
        string PlanPath,
        string LogPath,
        string CommandLogPath,
        string BackupPath);

    /// <summary>
    /// Output is always empty for elevated runs, because their streams are not redirected.
    /// </summary>
    private sealed record WorkerRunResult(int ExitCode, string Output);
}
