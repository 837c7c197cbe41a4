/*
 * Unit tests for the core pipeline, built from TestSupport factory data. They cover the policy
 * engine's device-to-driver-to-candidate join and its state order, the matcher, the install
 * planner's filters, JSON and HTML persistence of plans and reports, and the scan workflow's
 * handling of a failing or cancelled update search. Each test builds its own engine, planner or
 * workflow, so no state is shared between tests. The three private fakes return fixed data and
 * ignore the cancellation token.
 */
using System.Text.Json;
using DriverPilot.Core.Abstractions;
using DriverPilot.Core.Models;
using DriverPilot.Core.Plans;
using DriverPilot.Core.Policies;
using DriverPilot.Core.Reports;
using DriverPilot.Core.Workflows;
using static DriverPilot.Tests.TestSupport;

namespace DriverPilot.Tests;

public sealed class CoreTests
{
    [Fact]
    public void AssessMany_JoinsEachDeviceWithItsDriverAndCandidates()
    {
        // The installed driver's DeviceId "dev-a" differs in case from DEV-A, so the join by
        // device id must ignore case. DEV-B has no driver at all.
        var assessments = new PolicyEngine().AssessMany(
            [Device("DEV-A", "HW-A"), Device("DEV-B", "HW-B")],
            [Driver("dev-a")],
            [Candidate("HW-A"), Candidate("HW-B")]);

        // DEV-A has a driver and a trusted candidate, so it gets UpdateAvailable. DEV-B has no
        // driver, so it is Missing even though a candidate matches it.
        Assert.Equal(DriverState.UpdateAvailable, assessments[0].State);
        Assert.Equal("dev-a", assessments[0].CurrentDriver?.DeviceId);
        Assert.Equal(DriverState.Missing, assessments[1].State);
        Assert.Equal("HW-B", assessments[1].Candidate?.MatchedHardwareId);
    }

    [Fact]
    public void Assess_AppliesStatesInOrder()
    {
        var engine = new PolicyEngine();
        var candidates = new[] { Candidate("HW"), Candidate(compatibleId: "CID") };

        // Each assertion removes the condition that decided the case before it. A problem code
        // gives Broken even with no driver, so Broken is checked before Missing. Risk is checked
        // before any update match, and OK is left when nothing matches.
        Assert.Equal(DriverState.Broken, engine.Assess(Device("D", "HW", problemCode: 28), null, candidates).State);
        Assert.Equal(DriverState.Missing, engine.Assess(Device("D", "HW"), null, candidates).State);
        // A signed driver with an invalid signature gets a different Risk reason than an unsigned
        // one. The test pins both reason texts.
        var unsigned = engine.Assess(Device("D", "HW"), Driver("D", isSigned: false), candidates);
        Assert.Equal((DriverState.Risk, "当前驱动未签名。"), (unsigned.State, unsigned.Reason));
        var invalid = engine.Assess(Device("D", "HW"), Driver("D", signatureValid: false), candidates);
        Assert.Equal((DriverState.Risk, "当前驱动签名无效。"), (invalid.State, invalid.Reason));
        var byHardwareId = engine.Assess(Device("D", "HW"), Driver("D"), candidates);
        Assert.Equal((DriverState.UpdateAvailable, DriverMatchKind.HardwareId), (byHardwareId.State, byHardwareId.MatchKind));
        // The device's compatible id "cid" matches the candidate's "CID", so compatible-id
        // matching ignores case.
        var byCompatibleId = engine.Assess(Device("D", compatibleId: "cid"), Driver("D"), candidates);
        Assert.Equal((DriverState.UpdateAvailable, DriverMatchKind.CompatibleId), (byCompatibleId.State, byCompatibleId.MatchKind));
        // Neither candidate names OTHER, so a device with a good driver and no match stays OK.
        Assert.Equal(DriverState.OK, engine.Assess(Device("D", "OTHER"), Driver("D"), candidates).State);
    }

    [Fact]
    public void Assess_IgnoresUntrustedCandidates()
    {
        // Both candidates match by hardware id, but neither has Trusted status. The result is OK
        // with no candidate, as if nothing had matched.
        var assessment = new PolicyEngine().Assess(
            Device("D", "HW"),
            Driver("D"),
            [Candidate("HW", trust: DriverTrustStatus.Unknown), Candidate("HW", trust: DriverTrustStatus.Untrusted)]);

        Assert.Equal(DriverState.OK, assessment.State);
        Assert.Null(assessment.Candidate);
    }

    [Fact]
    public void Match_PrefersHardwareIdOverCompatibleId()
    {
        var compatible = Candidate(compatibleId: "CID");
        // The hardware candidate's id has spaces and lower case, and it is listed after the
        // compatible one. It must still win, so ids are trimmed, compared without case, and a
        // hardware-id match ranks above a compatible-id match whatever the list order.
        var hardware = Candidate(" hw ");

        var result = new DriverMatcher().Match(Device("D", "HW", "CID"), [compatible, hardware]);

        Assert.Equal(new DriverMatchResult(hardware, DriverMatchKind.HardwareId), result);
    }

    [Fact]
    public void CreatePlan_TakesOnlyTrustedMatchedMissingOrBrokenDevices()
    {
        var trusted = Candidate("HW");
        // Each device's InstanceId is its state name, so the plan's items can be identified by the
        // state they came from.
        DriverAssessment Assessment(DriverState state, DriverCandidate? candidate, DriverMatchKind kind = DriverMatchKind.HardwareId) =>
            new() { Device = Device(state.ToString()), Candidate = candidate, MatchKind = kind, State = state };

        // Of seven assessments only the first two qualify. UpdateAvailable and Risk are excluded
        // by state, and the last three by a missing candidate, an untrusted candidate and a None
        // match kind.
        var plan = new InstallPlanner().CreatePlan(
            [
                Assessment(DriverState.Missing, trusted),
                Assessment(DriverState.Broken, trusted with { RequiresReboot = true }),
                Assessment(DriverState.UpdateAvailable, trusted),
                Assessment(DriverState.Risk, trusted),
                Assessment(DriverState.Missing, null),
                Assessment(DriverState.Missing, trusted with { TrustStatus = DriverTrustStatus.Unknown }),
                Assessment(DriverState.Broken, trusted, DriverMatchKind.None)
            ],
            dryRun: true);

        Assert.True(plan.DryRun);
        // Items keep input order. RequiresReboot is copied from the candidate, so only the Broken
        // item has it set.
        Assert.Equal(["Missing", "Broken"], plan.Items.Select(item => item.Device.InstanceId));
        Assert.True(plan.Items[1].RequiresReboot);
    }

    [Fact]
    public async Task InstallPlanJsonFile_WritesAndReadsThePlan()
    {
        // The "nested" folder does not exist yet, so WriteAsync must create missing directories.
        var path = Path.Combine(CreateTempDirectory(), "nested", "plan.json");
        var plan = new InstallPlan
        {
            DryRun = true,
            Items = [new InstallPlanItem { Device = Device("DEV", "HW"), Candidate = Candidate("HW") with { PackagePath = "C:\\drv\\a.inf" }, MatchKind = DriverMatchKind.HardwareId }]
        };

        await InstallPlanJsonFile.WriteAsync(plan, path, CancellationToken.None);
        var read = await InstallPlanJsonFile.ReadAsync(path, CancellationToken.None);

        // The match kind is written as its enum name, not as a number.
        Assert.Contains("\"HardwareId\"", await File.ReadAllTextAsync(path));
        Assert.True(read.DryRun);
        // Candidate is a record, so this compares all of its values after the round trip,
        // PackagePath included.
        Assert.Equal(plan.Items[0].Candidate, read.Items[0].Candidate);
        Assert.Equal(["HW"], read.Items[0].Device.HardwareIds);
    }

    [Fact]
    public async Task DriverReportWriter_WritesJsonAndEncodedHtml()
    {
        var directory = CreateTempDirectory();
        var report = SampleReport();
        var writer = new DriverReportWriter();

        await writer.WriteJsonAsync(report, Path.Combine(directory, "report.json"), CancellationToken.None);
        await writer.WriteHtmlAsync(report, Path.Combine(directory, "report.html"), CancellationToken.None);

        // The report JSON uses camelCase property names and writes DriverState as its name.
        using var json = JsonDocument.Parse(await File.ReadAllTextAsync(Path.Combine(directory, "report.json")));
        Assert.Equal("Missing", json.RootElement.GetProperty("assessments")[0].GetProperty("state").GetString());
        Assert.Equal("<Contoso>", json.RootElement.GetProperty("hardware").GetProperty("cpu").GetString());
        var html = await File.ReadAllTextAsync(Path.Combine(directory, "report.html"));
        // The CPU name and device name carry markup characters, so the HTML must encode them. Raw
        // "<Contoso>" must not appear, while the JSON above keeps it unencoded.
        Assert.Contains("&lt;Contoso&gt;", html);
        Assert.DoesNotContain("<Contoso>", html);
        Assert.Contains("<td>Camera &amp; Mic</td>", html);
        Assert.Contains("<li>搜索失败</li>", html);
    }

    [Fact]
    public async Task DriverReportHistoryStore_SavesJsonAndHtmlPair()
    {
        var store = new DriverReportHistoryStore(Path.Combine(CreateTempDirectory(), "History"));

        // SaveAsync writes a JSON file into RootDirectory and an HTML file of the same name beside
        // it, then returns both paths.
        var entry = await store.SaveAsync(SampleReport(), CancellationToken.None);

        Assert.Equal(store.RootDirectory, Path.GetDirectoryName(entry.JsonPath));
        Assert.Equal(Path.ChangeExtension(entry.JsonPath, ".html"), entry.HtmlPath);
        Assert.Contains("Camera", await File.ReadAllTextAsync(entry.JsonPath));
        Assert.Contains("Camera", await File.ReadAllTextAsync(entry.HtmlPath));
    }

    [Fact]
    public async Task DriverScanWorkflow_KeepsLocalResultsWhenUpdateSearchFails()
    {
        // The fake update scanner throws synchronously from SearchDriverUpdatesAsync, not through
        // a faulted task. The workflow still returns the local assessment, no candidates, and the
        // exception's message as the only error.
        var workflow = new DriverScanWorkflow(
            new FakeHardwareScanner([Device("DEV-A", "HW-A")]),
            new FakeInventory([]),
            new FakeUpdateScanner(() => throw new InvalidOperationException("微软官方驱动更新服务当前不可用，已保留本机扫描结果。")));

        var report = await workflow.ScanAsync(CancellationToken.None);

        Assert.Equal(DriverState.Missing, Assert.Single(report.Assessments).State);
        Assert.Empty(report.Candidates);
        Assert.Equal(["微软官方驱动更新服务当前不可用，已保留本机扫描结果。"], report.Errors);

        // Cancellation is the exception that is not caught: OperationCanceledException must reach
        // the caller instead of being recorded in Errors.
        var cancelled = new DriverScanWorkflow(
            new FakeHardwareScanner([]),
            new FakeInventory([]),
            new FakeUpdateScanner(() => throw new OperationCanceledException()));
        await Assert.ThrowsAsync<OperationCanceledException>(() => cancelled.ScanAsync(CancellationToken.None));
    }

    /// <summary>
    /// Builds a report whose CPU and device name need HTML encoding. It also has one error, so the
    /// list rendering can be checked.
    /// </summary>
    private static DriverReport SampleReport()
    {
        var device = Device("USB\\CAM", "HW") with { Name = "Camera & Mic" };
        var assessment = new DriverAssessment { Device = device, Candidate = Candidate("HW"), State = DriverState.Missing, Reason = "未找到已安装驱动。" };
        return new DriverReport
        {
            Hardware = new HardwareSnapshot { Cpu = "<Contoso>", Devices = [device] },
            Assessments = [assessment],
            InstallPlan = new InstallPlanner().CreatePlan([assessment with { MatchKind = DriverMatchKind.HardwareId }], dryRun: true),
            Errors = ["搜索失败"]
        };
    }

    /// <summary>
    /// Returns a snapshot holding only the given devices, with every other hardware field left at
    /// its default.
    /// </summary>
    private sealed class FakeHardwareScanner(IReadOnlyList<DeviceInfo> devices) : IHardwareScanner
    {
        public Task<HardwareSnapshot> ScanAsync(CancellationToken cancellationToken) =>
            Task.FromResult(new HardwareSnapshot { Devices = devices });
    }

    private sealed class FakeInventory(IReadOnlyList<InstalledDriverInfo> drivers) : IDriverInventoryReader
    {
        public Task<IReadOnlyList<InstalledDriverInfo>> ReadInstalledDriversAsync(CancellationToken cancellationToken) =>
            Task.FromResult(drivers);
    }

    /// <summary>
    /// Calls the delegate on each search, so a test can return data or throw.
    /// </summary>
    private sealed class FakeUpdateScanner(Func<IReadOnlyList<DriverCandidate>> search) : IWindowsUpdateDriverScanner
    {
        public Task<IReadOnlyList<DriverCandidate>> SearchDriverUpdatesAsync(IReadOnlyList<DeviceInfo> devices, CancellationToken cancellationToken) =>
            Task.FromResult(search());
    }
}
