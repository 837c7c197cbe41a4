using DriverPilot.Core.Abstractions;
using DriverPilot.Core.Models;
using DriverPilot.Core.Plans;
using DriverPilot.ElevatedWorker;
using DriverPilot.Stubs;
using DriverPilot.Windows.Pnp;
using DriverPilot.Windows.WindowsUpdate;
using static DriverPilot.Tests.TestSupport;

namespace DriverPilot.Tests;

public sealed class WorkerTests
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own stub state and work folder.
    /// </summary>
    private readonly string _state = UseFreshPnpUtilState();
    private readonly string _work = CreateTempDirectory();

    [Fact]
    public async Task PrecheckThenInstall_BacksUpAddsLocalPackageAndInstallsOfficialUpdate()
    {
        var updates = new StubWindowsUpdateService([new WindowsUpdateDriverUpdate { UpdateId = "cam-1", Title = "Camera", RequiresReboot = true }]);
        var plan = new InstallPlan { Items = [LocalItem(WriteInf(_work, "good.inf", "CatalogFile=good.cat")), OfficialItem("cam-1")] };

        // The with copy leaves plan itself non-dry, so the later call performs the real install.
        var precheck = await Installer(new FakeSignatureVerifier(), updates).InstallAsync(plan with { DryRun = true }, CancellationToken.None);
        Assert.All(precheck, result => Assert.True(result.Success));
        Assert.False(Directory.Exists(Path.Combine(_state, "store", "oem0")));
        Assert.False(Directory.Exists(Path.Combine(_work, "backup")));
        Assert.Single(await updates.SearchDriverUpdatesAsync("IsInstalled=0", CancellationToken.None));

        var installed = await Installer(new FakeSignatureVerifier(), updates).InstallAsync(plan, CancellationToken.None);
        // The local package reports no reboot. The official update carries RequiresReboot from the
        // stubbed search result.
        Assert.Equal([(true, false), (true, true)], installed.Select(result => (result.Success, result.NeedsReboot)));
        Assert.True(File.Exists(Path.Combine(_state, "store", "oem0", "good.inf")));
        Assert.True(Directory.Exists(Path.Combine(_work, "backup")));
        Assert.Empty(await updates.SearchDriverUpdatesAsync("IsInstalled=0", CancellationToken.None));
        // Index 7 of a quote split is the value of the second JSON property, which holds the step
        // here. The dry run logs two items and no backup. The real run logs the backup before any
        // item.
        Assert.Equal(["item", "item", "backup", "item", "item"], File.ReadLines(Path.Combine(_work, "worker.jsonl")).Select(line => line.Split('"')[7]));
    }

    [Fact]
    public async Task Install_NeverAddsRefusedPackageAndGoesOnAfterAFailingItem()
    {
        var refused = WriteInf(_work, "bad.inf", "CatalogFile=bad.cat");
        var good = WriteInf(_work, "good.inf", "CatalogFile=good.cat");
        var plan = new InstallPlan { Items = [OfficialItem("throws"), LocalItem(refused), LocalItem(good)] };

        // The first item throws from the update installer, yet the later local items are still
        // processed.
        var results = await Installer(new FakeSignatureVerifier(refused), new ThrowingUpdateInstaller()).InstallAsync(plan, CancellationToken.None);

        Assert.Equal([false, false, true], results.Select(result => result.Success));
        Assert.Equal("安装失败：微软官方驱动更新服务当前不可用，已保留本机扫描结果。", results[0].Message);
        Assert.StartsWith("本地驱动包签名校验未通过，已拒绝安装", results[1].Message);
        // Only the accepted package gets a store slot. The refused one is never added, so
        // numbering still starts at oem0.
        Assert.Equal(["oem0"], Directory.GetDirectories(Path.Combine(_state, "store")).Select(Path.GetFileName));
        Assert.True(File.Exists(Path.Combine(_state, "store", "oem0", "good.inf")));
    }

    [Fact]
    public async Task Install_InstallsNothingWhenBackupFails()
    {
        // A plain file at the backup path makes creating the backup folder fail, so no item may be
        // installed.
        File.WriteAllText(Path.Combine(_work, "backup"), "a file where the backup folder should be");
        var plan = new InstallPlan { Items = [LocalItem(WriteInf(_work, "good.inf", "CatalogFile=good.cat"))] };

        var result = Assert.Single(await Installer(new FakeSignatureVerifier(), new ThrowingUpdateInstaller()).InstallAsync(plan, CancellationToken.None));

        Assert.False(result.Success);
        Assert.StartsWith("备份当前驱动失败，未安装任何驱动", result.Message);
        Assert.False(Directory.Exists(Path.Combine(_state, "store", "oem0")));
    }

    [Fact]
    public async Task Main_ExitsNonZeroOnAnyFailureAndOnUsageErrors()
    {
        var planPath = Path.Combine(_work, "plan.json");
        string[] Args(params string[] extra) =>
            ["--plan", planPath, .. extra, "--log", Path.Combine(_work, "log.jsonl"), "--command-log", Path.Combine(_work, "cmd.jsonl"), "--backup", Path.Combine(_work, "backup")];

        await InstallPlanJsonFile.WriteAsync(new InstallPlan { Items = [OfficialItem("cam-1")] }, planPath, CancellationToken.None);
        Assert.Equal(0, await Program.Main(Args("--dry-run")));

        var unsigned = WriteInf(_work, "nocat.inf", string.Empty);
        await InstallPlanJsonFile.WriteAsync(new InstallPlan { DryRun = true, Items = [OfficialItem("cam-1"), LocalItem(unsigned)] }, planPath, CancellationToken.None);
        // A dry run still exits 1 when any item fails, here the package without a catalog line.
        Assert.Equal(1, await Program.Main(Args()));
        // The end step is logged even on a failing run.
        Assert.Contains("\"step\":\"end\"", File.ReadLines(Path.Combine(_work, "log.jsonl")).Last());
        Assert.False(Directory.Exists(Path.Combine(_work, "backup")));

        var error = new StringWriter();
        Console.SetError(error);
        // Omitting the log and backup options, or passing an unknown option, is a usage error with
        // exit code 2.
        Assert.Equal(2, await Program.Main(["--plan", planPath, "--dry-run"]));
        Assert.Equal(2, await Program.Main(Args("--force")));
        Assert.StartsWith("用法：DriverPilot.ElevatedWorker --plan PATH", error.ToString());
    }

    private ElevatedDriverInstaller Installer(ISignatureVerifier verifier, IWindowsUpdateInstaller updates) => new(
        Path.Combine(_work, "backup"),
        new WorkerLog(Path.Combine(_work, "worker.jsonl")),
        new PnpUtilClient(pnpUtilPath: PnpUtilStub),
        verifier,
        updates);

    private static InstallPlanItem LocalItem(string infPath) => new()
    {
        Device = Device("LOCAL-INF:" + Path.GetFileName(infPath)),
        Candidate = new DriverCandidate { Source = CandidateSource.LocalInf, PackagePath = infPath }
    };

    private static InstallPlanItem OfficialItem(string updateId) => new()
    {
        Device = Device("USB\\CAM\\0", "USB\\VID_1"),
        Candidate = Candidate("USB\\VID_1") with { UpdateId = updateId },
        MatchKind = DriverMatchKind.HardwareId
    };

    private sealed class FakeSignatureVerifier(params string[] refusedPaths) : ISignatureVerifier
    {
        /// <summary>
        /// Refusal matches the exact path string passed in.
        /// </summary>
        public Task<SignatureVerificationResult> VerifyPackageAsync(string infPath, CancellationToken cancellationToken) =>
            Task.FromResult(refusedPaths.Contains(infPath)
                ? new SignatureVerificationResult { Message = "未找到有效签名目录文件。" }
                : new SignatureVerificationResult { IsValid = true, Message = "目录文件签名有效。" });
    }

    /// <summary>
    /// This always throws, so it stands in wherever an official install should fail or never be
    /// reached.
    /// </summary>
    private sealed class ThrowingUpdateInstaller : IWindowsUpdateInstaller
    {
        public Task<WindowsUpdateInstallResult> InstallDriverUpdateAsync(string updateId, CancellationToken cancellationToken) =>
            throw new WindowsUpdateAgentException(
                WindowsUpdateFailureKind.ServiceUnavailable,
                WindowsUpdateErrorMapper.ToUserMessage(WindowsUpdateFailureKind.ServiceUnavailable));
    }
}
