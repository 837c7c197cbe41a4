using System.Formats.Asn1;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using DriverPilot.Core.Models;
using DriverPilot.Core.Workflows;
using DriverPilot.Stubs;
using DriverPilot.Windows.Pnp;
using DriverPilot.Windows.Scanning;
using DriverPilot.Windows.Signatures;
using DriverPilot.Windows.Wmi;
using DriverPilot.Windows.WindowsUpdate;
using static DriverPilot.Tests.TestSupport;

namespace DriverPilot.Tests;

public sealed class WindowsTests
{
    /// <summary>
    /// Canned WMI rows keyed by class name. They include a duplicate GPU name differing only in
    /// case, a virtual network adapter, a PnP entity without DeviceID and a signed-driver row
    /// without DeviceID, so the scanners' filtering can be checked.
    /// </summary>
    private static StubWmiQueryRunner Wmi() => new(new Dictionary<string, IReadOnlyList<IReadOnlyDictionary<string, object?>>>
    {
        ["Win32_Processor"] = [new Dictionary<string, object?> { ["Name"] = "Contoso CPU" }],
        ["Win32_ComputerSystem"] = [new Dictionary<string, object?> { ["Model"] = "X1", ["TotalPhysicalMemory"] = 17179869184UL }],
        ["Win32_OperatingSystem"] = [new Dictionary<string, object?> { ["Caption"] = "Windows 11", ["Version"] = "10.0.22631", ["OSArchitecture"] = "64-bit" }],
        ["Win32_BIOS"] = [new Dictionary<string, object?> { ["Manufacturer"] = "Contoso", ["SMBIOSBIOSVersion"] = "1.2", ["ReleaseDate"] = "20230115000000.000000+480" }],
        ["Win32_BaseBoard"] = [new Dictionary<string, object?> { ["Manufacturer"] = "Contoso", ["Product"] = "Board" }],
        ["Win32_VideoController"] = [new Dictionary<string, object?> { ["Name"] = "GPU B" }, new Dictionary<string, object?> { ["Name"] = "gpu b" }, new Dictionary<string, object?> { ["Name"] = "GPU A" }],
        ["Win32_NetworkAdapter"] =
        [
            new Dictionary<string, object?> { ["Name"] = "Ethernet", ["PhysicalAdapter"] = true },
            new Dictionary<string, object?> { ["Name"] = "Virtual", ["PhysicalAdapter"] = false }
        ],
        ["Win32_DiskDrive"] = [new Dictionary<string, object?> { ["Model"] = "SSD" }],
        ["Win32_PnPEntity"] =
        [
            new Dictionary<string, object?> { ["DeviceID"] = "PCI\\NET\\0", ["Name"] = "Network", ["PNPClass"] = "Net", ["ConfigManagerErrorCode"] = 0u, ["HardwareID"] = new[] { "PCI\\VEN_1&DEV_1", "PCI\\VEN_1" } },
            new Dictionary<string, object?> { ["DeviceID"] = "USB\\CAM\\0", ["Name"] = "Camera", ["ConfigManagerErrorCode"] = 28u, ["Present"] = false, ["CompatibleID"] = "USB\\Class_0E" },
            new Dictionary<string, object?> { ["Name"] = "No id" }
        ],
        ["Win32_PnPSignedDriver"] =
        [
            new Dictionary<string, object?> { ["DeviceID"] = "PCI\\NET\\0", ["DeviceName"] = "Network", ["InfName"] = "oem3.inf", ["DriverProviderName"] = "Contoso", ["DriverVersion"] = "1.0", ["DriverDate"] = "20230115000000.000000+480", ["IsSigned"] = true },
            new Dictionary<string, object?> { ["DeviceName"] = "Orphan" }
        ]
    });

    [Fact]
    public async Task WmiScanners_ReadHardwareAndInstalledDrivers()
    {
        var snapshot = await new WmiHardwareScanner(Wmi()).ScanAsync(CancellationToken.None);
        var drivers = await new WmiDriverInventoryReader(Wmi()).ReadInstalledDriversAsync(CancellationToken.None);

        // The OS string joins caption, version and architecture with spaces. The BIOS release date
        // in WMI datetime form is reduced to its date, 2023-01-15.
        Assert.Equal("Windows 11 10.0.22631 64-bit", snapshot.OperatingSystem);
        Assert.Equal(17179869184UL, snapshot.MemoryBytes);
        Assert.Equal("Contoso 1.2 2023-01-15", snapshot.Bios);
        // "GPU B" and "gpu b" collapse into one entry, and the result is sorted, so names are
        // de-duplicated without case. Only the adapter with PhysicalAdapter true is kept.
        Assert.Equal(["GPU A", "GPU B"], snapshot.Gpus);
        Assert.Equal(["Ethernet"], snapshot.NetworkAdapters);
        // The entity without DeviceID is dropped, and the rest are ordered by name, so Camera
        // comes before Network.
        Assert.Equal(["Camera", "Network"], snapshot.Devices.Select(device => device.Name));
        // Camera's error code 28 becomes its ProblemCode, and its explicit Present=false is kept.
        Assert.Equal((28, false), (snapshot.Devices[0].ProblemCode, snapshot.Devices[0].Present));
        Assert.Equal(["USB\\Class_0E"], snapshot.Devices[0].CompatibleIds);
        // Network's error code 0 becomes a null ProblemCode, and a missing Present column counts
        // as present. A string-array HardwareID gives two ids, while Camera's single-string
        // CompatibleID gives a list of one.
        Assert.Equal((null, true, 2), (snapshot.Devices[1].ProblemCode, snapshot.Devices[1].Present, snapshot.Devices[1].HardwareIds.Count));
        var driver = Assert.Single(drivers);
        // The orphan signed-driver row without DeviceID is skipped. IsSigned true yields
        // SignatureValid true, and the driver date keeps only the day.
        Assert.Equal((new DateTime(2023, 1, 15), true, true), (driver.DriverDate, driver.IsSigned, driver.SignatureValid));
    }

    [Fact]
    public async Task WmiScanners_WrapQueryFailures()
    {
        // TotalPhysicalMemory holds text that cannot be parsed as a number. The scan must fail at
        // Win32_ComputerSystem with the FormatException wrapped in WmiScanException.
        var failing = new StubWmiQueryRunner(new Dictionary<string, IReadOnlyList<IReadOnlyDictionary<string, object?>>>
        {
            ["Win32_Processor"] = [new Dictionary<string, object?> { ["Name"] = "CPU" }],
            ["Win32_ComputerSystem"] = [new Dictionary<string, object?> { ["TotalPhysicalMemory"] = "not a number" }]
        });

        var exception = await Assert.ThrowsAsync<WmiScanException>(() => new WmiHardwareScanner(failing).ScanAsync(CancellationToken.None));
        Assert.IsType<FormatException>(exception.InnerException);
    }

    [Fact]
    public async Task ScanWorkflow_AsMainWindowJoinsIt_PlansWindowsUpdateDriverForDeviceWithoutDriver()
    {
        // Both updates target the camera's hardware id, one in lower case. The second is hidden,
        // so only cam-1 may reach the plan.
        var updates = new StubWindowsUpdateService(
        [
            new WindowsUpdateDriverUpdate { UpdateId = "cam-1", Title = "Camera driver", HardwareId = "usb\\vid_1&pid_2", RequiresReboot = true },
            new WindowsUpdateDriverUpdate { UpdateId = "hidden", Title = "Hidden driver", HardwareId = "USB\\VID_1&PID_2" }
        ], hiddenUpdateIds: ["hidden"]);
        // No Win32_PnPSignedDriver rows exist, so the camera has no installed driver and is
        // assessed as Missing.
        var wmi = new StubWmiQueryRunner(new Dictionary<string, IReadOnlyList<IReadOnlyDictionary<string, object?>>>
        {
            ["Win32_PnPEntity"] = [new Dictionary<string, object?> { ["DeviceID"] = "USB\\CAM\\0", ["Name"] = "Camera", ["ConfigManagerErrorCode"] = 0u, ["HardwareID"] = new[] { "USB\\VID_1&PID_2" } }]
        });
        var workflow = new DriverScanWorkflow(new WmiHardwareScanner(wmi), new WmiDriverInventoryReader(wmi), new WindowsUpdateDriverScanner(updates));

        var report = await workflow.ScanAsync(CancellationToken.None);

        // A Windows Update candidate comes out Trusted, and the update's RequiresReboot carries
        // through to the plan item.
        var item = Assert.Single(report.InstallPlan.Items);
        Assert.Equal((CandidateSource.WindowsUpdate, "cam-1", DriverTrustStatus.Trusted, true), (item.Candidate.Source, item.Candidate.UpdateId, item.Candidate.TrustStatus, item.RequiresReboot));
        Assert.Equal(DriverState.Missing, Assert.Single(report.Assessments).State);

        // After the stub installs cam-1, a fresh scan expects no candidates, and the hidden update
        // stays excluded.
        Assert.True((await updates.InstallDriverUpdateAsync("cam-1", CancellationToken.None)).Success);
        Assert.Empty((await workflow.ScanAsync(CancellationToken.None)).Candidates);
    }

    [Fact]
    public async Task WindowsUpdateDriverScanner_KeepsOnlyIdsTheDevicesHave()
    {
        // Update 1 matches by hardware id only, and update 2 by compatible id only. Update 3
        // matches by hardware id but has an empty title.
        var agent = new StubWindowsUpdateService(
        [
            new WindowsUpdateDriverUpdate { UpdateId = "1", Title = "Both", HardwareId = "HW-1", CompatibleId = "CID-9" },
            new WindowsUpdateDriverUpdate { UpdateId = "2", Title = "Compatible", HardwareId = "HW-9", CompatibleId = "cid-1" },
            new WindowsUpdateDriverUpdate { UpdateId = "3", Title = string.Empty, HardwareId = "HW-1" }
        ]);

        var candidates = await new WindowsUpdateDriverScanner(agent).SearchDriverUpdatesAsync([Device("D", "hw-1", "CID-1")], CancellationToken.None);

        // Matches ignore case but keep the update's own spelling, as in "HW-1" and "cid-1". The
        // field that did not match is left empty, and update 3 with its empty title is dropped.
        Assert.Equal([("1", "HW-1", ""), ("2", "", "cid-1")], candidates.Select(c => (c.UpdateId, c.MatchedHardwareId, c.MatchedCompatibleId)));
    }

    [Fact]
    public async Task PnpUtilClient_RunsTheFourCommandsAgainstTheStandIn()
    {
        // devices.txt in the stub's state folder is what the stub prints for the connected-devices
        // command.
        var state = UseFreshPnpUtilState();
        File.WriteAllText(Path.Combine(state, "devices.txt"), ConnectedDevicesOutput);
        var work = CreateTempDirectory();
        var commandLog = Path.Combine(work, "logs", "pnputil-commands.jsonl");
        // The command log goes into a logs folder that does not exist yet. It is checked below for
        // one JSON line per command.
        var client = new PnpUtilClient(new ProcessRunner(), new JsonLinesCommandLogger(commandLog), PnpUtilStub);

        // Commands run in this order because each later one reads state the add created: enum sees
        // the published oem0.inf, and export copies it.
        var added = await client.AddDriverAsync(WriteInf(work, "contoso.inf", "CatalogFile=contoso.cat"), CancellationToken.None);
        var drivers = await client.EnumDriversAsync(CancellationToken.None);
        var exported = await client.ExportDriversAsync(Path.Combine(work, "backup dir"), CancellationToken.None);
        var devices = await client.EnumConnectedDevicesAsync(CancellationToken.None);

        Assert.Contains("Published Name:         oem0.inf", added.StdOut);
        // DriverVersion is the INF's DriverVer date and version joined by a space.
        Assert.Equal(("oem0.inf", "contoso.inf", "Contoso", "Net", "06/21/2024 1.2.3.4"), (drivers[0].PublishedName, drivers[0].OriginalName, drivers[0].ProviderName, drivers[0].ClassName, drivers[0].DriverVersion));
        Assert.True(exported.Success);
        // Export puts each driver into a subfolder named after its published name, holding its
        // original INF file. The target path contains a space to test argument quoting.
        Assert.True(File.Exists(Path.Combine(work, "backup dir", "oem0", "contoso.inf")));
        Assert.Equal(2, devices.Count);
        // Four commands give four JSON lines, and the first records the add's exit code 0.
        var logged = File.ReadAllLines(commandLog);
        Assert.Equal(4, logged.Length);
        Assert.Contains("\"ExitCode\":0", logged[0]);
    }

    [Fact]
    public async Task PnpUtilClient_RefusesForbiddenOrInvalidCommandsAndRaisesOnFailure()
    {
        UseFreshPnpUtilState();
        var client = new PnpUtilClient(pnpUtilPath: PnpUtilStub);

        // The guard rejects deleting a driver outright, and rejects a force flag even on an
        // otherwise allowed add.
        Assert.Throws<InvalidOperationException>(() => PnpUtilCommandGuard.ThrowIfForbidden("/delete-driver oem1.inf"));
        Assert.Throws<InvalidOperationException>(() => PnpUtilCommandGuard.ThrowIfForbidden("/add-driver a.inf /FORCE"));
        // A non-.inf path is rejected with ArgumentException, while a missing .inf reaches the
        // stub. The stub exits with code 2, which surfaces as PnpUtilException carrying the
        // process result.
        await Assert.ThrowsAsync<ArgumentException>(() => client.AddDriverAsync("driver.exe", CancellationToken.None));
        var failure = await Assert.ThrowsAsync<PnpUtilException>(() => client.AddDriverAsync(Path.Combine(CreateTempDirectory(), "missing.inf"), CancellationToken.None));
        Assert.Equal(2, failure.Result.ExitCode);

        var marker = Path.Combine(CreateTempDirectory(), "finished");
        using var cancellation = new CancellationTokenSource();
        // The child sleeps one second and then creates a marker file. Cancelling at once must fail
        // the await, and the marker must still be missing two seconds later, so the child did not
        // finish after cancellation.
        var running = new ProcessRunner().RunAsync("sh", $"-c \"sleep 1; touch '{marker}'\"", cancellation.Token);
        cancellation.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => running);
        await Task.Delay(2000);
        Assert.False(File.Exists(marker));
    }

    [Fact]
    public void PnpUtilParser_ReadsRealFormatOutput()
    {
        // Line ends are converted to CRLF so the parser is tested on Windows-style output.
        var devices = PnpUtilParser.ParseConnectedDevices(ConnectedDevicesOutput.Replace("\n", "\r\n"));
        var drivers = PnpUtilParser.ParsePublishedDrivers(PublishedDriversOutput);

        Assert.Equal(2, devices.Count);
        // The first device's nested Matching Drivers block lists machine.inf after oem12.inf. Its
        // Driver Name lines must not replace the device's own Driver Name.
        Assert.Equal(("PCI\\VEN_8086&DEV_A0EF\\3&11583659&0&A0", "Intel(R) Serial IO UART", "oem12.inf", "Started"), (devices[0].InstanceId, devices[0].DeviceDescription, devices[0].DriverName, devices[0].Status));
        // Indented continuation lines add further ids to the field above them.
        Assert.Equal(["PCI\\VEN_8086&DEV_A0EF&REV_20", "PCI\\VEN_8086&DEV_A0EF"], devices[0].HardwareIds);
        Assert.Equal(["PCI\\VEN_8086&CC_0C0500", "PCI\\CC_0C05"], devices[0].CompatibleIds);
        // The battery has one hardware id, and having no Compatible IDs line gives an empty list.
        Assert.Equal(("ACPI\\PNP0C0A\\1", "ACPI\\PNP0C0A"), (devices[1].InstanceId, Assert.Single(devices[1].HardwareIds)));
        Assert.Empty(devices[1].CompatibleIds);
        Assert.Equal(["oem0.inf", "oem1.inf"], drivers.Select(driver => driver.PublishedName));
        Assert.Equal(("Microsoft Windows", "{4d36e979-e325-11ce-bfc1-08002be10318}"), (drivers[0].SignerName, drivers[0].ClassGuid));
    }

    [Fact]
    public async Task DriverPackageSignatureVerifier_ChecksEachStep()
    {
        var directory = CreateTempDirectory();
        // The two verifiers differ only in what the fake file verifier says about the catalog.
        // Each step below therefore fails on the INF, the catalog or the hashes.
        var accepts = new DriverPackageSignatureVerifier(fileSignatureVerifier: new FakeFileVerifier(true));
        var refuses = new DriverPackageSignatureVerifier(fileSignatureVerifier: new FakeFileVerifier(false));
        // SourceDisksNames gives disk 1 the path \x64, and SourceDisksFiles puts signed.sys on
        // disk 1. That is why the driver file is created in the x64 subfolder.
        var signedInf = WriteInf(directory, "signed.inf", "CatalogFile=signed.cat\r\n[SourceDisksNames.amd64]\r\n1=%Disk%,,,\\x64\r\n[SourceDisksFiles.amd64]\r\nsigned.sys=1");
        var driver = Path.Combine(Directory.CreateDirectory(Path.Combine(directory, "x64")).FullName, "signed.sys");
        // The bytes set next form an MZ header whose field at 0x3C points to the PE signature at
        // 0x80. The optional header's magic 0x0B 0x02 at 0x98 marks it as PE32+, and the last byte
        // is image content covered by the hash.
        var image = new byte[0x200]; // PE32+: optional header at 0x98, checksum at 0xD8, certificate table entry at 0x128
        "MZ"u8.CopyTo(image);
        (image[0x3C], image[0x98], image[0x99], image[0x1FF]) = (0x80, 0x0B, 0x02, 1);
        "PE\0\0"u8.CopyTo(image.AsSpan(0x80));
        // The image digest leaves out the four checksum bytes and the eight bytes of the
        // certificate table entry, as Authenticode hashing does.
        WriteCatalog(Path.Combine(directory, "signed.cat"), SHA256.HashData(File.ReadAllBytes(signedInf)), SHA256.HashData([.. image[..0xD8], .. image[0xDC..0x128], .. image[0x130..]]));
        // The checksum is changed after the catalog was written. The package must still verify,
        // which shows the checksum lies outside the hash.
        image[0xD8] = 7;
        File.WriteAllBytes(driver, image);

        async Task<string> Message(DriverPackageSignatureVerifier verifier, string path) =>
            (await verifier.VerifyPackageAsync(path, CancellationToken.None)).Message;

        // The messages follow the order of checks: blank path, non-.inf file, missing INF, no
        // CatalogFile line, catalog file absent, then catalog signature refused.
        Assert.Equal("INF 路径不能为空。", await Message(accepts, " "));
        Assert.Equal("本地驱动包必须从 .inf 文件开始校验。", await Message(accepts, Path.Combine(directory, "signed.cat")));
        Assert.Equal("INF 文件不存在。", await Message(accepts, Path.Combine(directory, "none.inf")));
        Assert.Equal("INF 未声明 CatalogFile，无法确认驱动包签名。", await Message(accepts, WriteInf(directory, "nocat.inf", string.Empty)));
        Assert.Equal("未找到有效签名目录文件。 missing.cat 不存在", await Message(accepts, WriteInf(directory, "missing.inf", "CatalogFile=missing.cat")));
        Assert.Equal("未找到有效签名目录文件。 signed.cat：签名无效。", await Message(refuses, signedInf));
        var valid = await accepts.VerifyPackageAsync(signedInf, CancellationToken.None);
        // The signer is whatever the file verifier reported for the catalog, and the message names
        // the catalog.
        Assert.Equal((true, "Contoso", "目录文件签名有效：signed.cat"), (valid.IsValid, valid.Signer, valid.Message));
        // The changed byte lies inside the hashed range, so the .sys digest no longer matches the
        // catalog.
        image[0x1FF] = 2;
        File.WriteAllBytes(driver, image);
        Assert.Equal("未找到有效签名目录文件。 signed.cat：目录文件未收录 signed.sys 的哈希，文件可能已被篡改", await Message(accepts, signedInf));
        // Appending a line changes the INF's digest too. The message then lists both unmatched
        // files, INF first.
        File.AppendAllText(signedInf, "DriverVer=01/01/2025,9.9.9.9\r\n");
        Assert.Equal("未找到有效签名目录文件。 signed.cat：目录文件未收录 signed.inf、signed.sys 的哈希，文件可能已被篡改", await Message(accepts, signedInf));
    }

    // A catalog as MakeCat writes one: PKCS#7 SignedData around a certificate trust list with one SHA-256 member per digest.
    private static void WriteCatalog(string path, params byte[][] digests)
    {
        // DER encoding, as a catalog file uses. The using scopes close each sequence in reverse
        // order as the method ends.
        var writer = new AsnWriter(AsnEncodingRules.DER);
        // Context-specific tag 0, used as the explicit wrapper around both the SignedData content
        // and the trust-list content.
        var content = new Asn1Tag(TagClass.ContextSpecific, 0);
        using (writer.PushSequence())
        {
            writer.WriteObjectIdentifier("1.2.840.113549.1.7.2");
            using var explicitSignedData = writer.PushSequence(content);
            using var signedData = writer.PushSequence();
            writer.WriteInteger(1);
            // Writes an empty SET, the SignedData digest algorithms. No certificates or signer
            // infos follow, so the fake file verifier alone decides whether the catalog signature
            // counts as valid.
            writer.PushSetOf().Dispose();
            using var encapsulated = writer.PushSequence();
            writer.WriteObjectIdentifier("1.3.6.1.4.1.311.10.1");
            using var explicitTrustList = writer.PushSequence(content);
            using var trustList = writer.PushSequence();
            using (writer.PushSequence())
            {
                writer.WriteObjectIdentifier("1.3.6.1.4.1.311.12.1.1");
            }

            writer.WriteUtcTime(DateTimeOffset.UtcNow);
            using (writer.PushSequence())
            {
                writer.WriteObjectIdentifier("1.3.6.1.4.1.311.12.1.2");
            }

            // Each member's tag is the digest's uppercase hex text in UTF-16. Its attribute holds
            // a digest info naming SHA-256 and the raw digest bytes.
            using var subjects = writer.PushSequence();
            foreach (var digest in digests)
            {
                using var subject = writer.PushSequence();
                writer.WriteOctetString(System.Text.Encoding.Unicode.GetBytes(Convert.ToHexString(digest)));
                using var attributes = writer.PushSetOf();
                using var attribute = writer.PushSequence();
                writer.WriteObjectIdentifier("1.3.6.1.4.1.311.2.1.4");
                using var values = writer.PushSetOf();
                using var indirectData = writer.PushSequence();
                using (writer.PushSequence())
                {
                    writer.WriteObjectIdentifier("1.3.6.1.4.1.311.2.1.15");
                }

                using var digestInfo = writer.PushSequence();
                using (writer.PushSequence())
                {
                    writer.WriteObjectIdentifier("2.16.840.1.101.3.4.2.1");
                }

                writer.WriteOctetString(digest);
            }
        }

        // Encode is called after every scope has closed, so all sequences have their final
        // lengths.
        File.WriteAllBytes(path, writer.Encode());
    }

    [Fact]
    public void InfCatalogResolver_ReadsCatalogFilesFromVersionSectionOnly()
    {
        var directory = CreateTempDirectory();
        var inf = Path.Combine(directory, "driver.inf");
        // The INF mixes cases the resolver must skip: a comment before any section, a commented
        // line, an empty value and a [Strings] entry. It also has a quoted value with a trailing
        // comment, a platform-decorated key and a value with a foreign directory.
        File.WriteAllText(inf, "; CatalogFile=comment.cat\n[Version]\nCatalogFile = \"b.cat\" ; trailing\nCatalogFile.NTamd64=a.cat\n;CatalogFile=commented.cat\nCatalogFile=\nCatalogFile.NTx86=/elsewhere/c.cat\n[Strings]\nCatalogFile=strings.cat\n");

        var catalogs = new InfCatalogResolver().ResolveCatalogFiles(inf);

        // Only [Version] entries count. Quotes and trailing comments are removed, and
        // /elsewhere/c.cat is reduced to its file name inside the INF's own folder. Results come
        // in name order a, b, c, not file order b, a, c.
        Assert.Equal([Path.Combine(directory, "a.cat"), Path.Combine(directory, "b.cat"), Path.Combine(directory, "c.cat")], catalogs);
    }

    [Fact]
    public void WindowsUpdateErrorMapper_MapsKnownCodes()
    {
        Assert.Equal(WindowsUpdateFailureKind.Network, WindowsUpdateErrorMapper.Map(unchecked((int)0x8024402C)));
        Assert.Equal(WindowsUpdateFailureKind.Disabled, WindowsUpdateErrorMapper.Map(unchecked((int)0x8024002E)));
        Assert.Equal(WindowsUpdateFailureKind.PolicyBlocked, WindowsUpdateErrorMapper.Map(unchecked((int)0x80240438)));
        // A COMException is mapped through its HResult, and any other exception type maps to
        // Unknown.
        Assert.Equal(WindowsUpdateFailureKind.ServiceUnavailable, WindowsUpdateErrorMapper.Map(new COMException("down", unchecked((int)0x8024001E))));
        Assert.Equal(WindowsUpdateFailureKind.Unknown, WindowsUpdateErrorMapper.Map(new InvalidOperationException()));
        Assert.Equal("系统更新服务已被禁用，暂时无法搜索官方驱动更新。", WindowsUpdateErrorMapper.ToUserMessage(WindowsUpdateFailureKind.Disabled));
    }

    /// <summary>
    /// Returns a fixed verdict for every file, with signer Contoso only when the verdict is valid.
    /// </summary>
    private sealed class FakeFileVerifier(bool valid) : IFileSignatureVerifier
    {
        public Task<SignatureVerificationResult> VerifyFileAsync(string filePath, CancellationToken cancellationToken) =>
            Task.FromResult(new SignatureVerificationResult { IsValid = valid, Signer = valid ? "Contoso" : string.Empty, Message = valid ? "签名有效。" : "签名无效。" });
    }

    /// <summary>
    /// Captured connected-devices output with a multi-line id list, a nested Matching Drivers block
    /// and a second device that has no compatible ids.
    /// </summary>
    private const string ConnectedDevicesOutput = """
        Microsoft PnP Utility

        Instance ID:                PCI\VEN_8086&DEV_A0EF\3&11583659&0&A0
        Device Description:         Intel(R) Serial IO UART
        Class Name:                 System
        Class GUID:                 {4d36e97d-e325-11ce-bfc1-08002be10318}
        Manufacturer Name:          Intel Corporation
        Status:                     Started
        Driver Name:                oem12.inf
        Hardware IDs:               PCI\VEN_8086&DEV_A0EF&REV_20
                                    PCI\VEN_8086&DEV_A0EF
        Compatible IDs:             PCI\VEN_8086&CC_0C0500
                                    PCI\CC_0C05
        Matching Drivers:
            Driver Name:            oem12.inf
            Provider Name:          Intel Corporation
            Driver Status:          Best Ranked / Installed

            Driver Name:            machine.inf
            Provider Name:          Microsoft

        Instance ID:                ACPI\PNP0C0A\1
        Device Description:         Microsoft ACPI-Compliant Control Method Battery
        Status:                     Started
        Driver Name:                battery.inf
        Hardware IDs:               ACPI\PNP0C0A

        """;

    /// <summary>
    /// Captured published-drivers output. The first entry has a Class GUID and the second has none.
    /// </summary>
    private const string PublishedDriversOutput = """
        Microsoft PnP Utility

        Published Name:     oem0.inf
        Original Name:      prnms003.inf
        Provider Name:      Microsoft
        Class Name:         Printers
        Class GUID:         {4d36e979-e325-11ce-bfc1-08002be10318}
        Driver Version:     06/21/2006 10.0.19041.1
        Signer Name:        Microsoft Windows

        Published Name:     oem1.inf
        Original Name:      contoso.inf
        Provider Name:      Contoso
        Class Name:         Net
        Driver Version:     01/02/2024 1.0.0.0
        Signer Name:        Contoso Ltd.
        """;
}
