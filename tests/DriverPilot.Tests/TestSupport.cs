/*
 * Shared fixtures for the test project: locating the repository and the pnputil stub, temporary
 * folders, INF files, and factories for devices, installed drivers and candidates with
 * test-friendly defaults. Test parallelization is turned off for the assembly because
 * UseFreshPnpUtilState sets a process-wide environment variable that concurrent tests would
 * overwrite.
 */
using DriverPilot.Core.Models;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DriverPilot.Tests;

internal static class TestSupport
{
    /// <summary>
    /// Searches upward from the test output folder for DriverPilot.sln when the class is first
    /// used. It throws if the solution file is not found above that folder.
    /// </summary>
    public static string RepositoryRoot { get; } = FindRepositoryRoot();

    public static string PnpUtilStub => Path.Combine(RepositoryRoot, "stubs", "pnputil.exe");

    public static string CreateTempDirectory()
    {
        // A new GUID folder under the system temp path on each call, so tests never share files.
        // The folders are not deleted afterwards.
        var path = Path.Combine(Path.GetTempPath(), "driverpilot-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    // Points stubs/pnputil.exe at a fresh state folder; returns that folder.
    public static string UseFreshPnpUtilState()
    {
        var state = CreateTempDirectory();
        Environment.SetEnvironmentVariable("PNPUTIL_STUB_DIR", state);
        return state;
    }

    public static string WriteInf(string directory, string name, string catalogLine)
    {
        var path = Path.Combine(directory, name);
        // Writes a minimal [Version] section with CRLF line ends. catalogLine goes last and may
        // itself hold further lines or sections, as the signature test does.
        File.WriteAllText(path, $"[Version]\r\nClass=Net\r\nProvider=Contoso\r\nDriverVer=06/21/2024,1.2.3.4\r\n{catalogLine}\r\n");
        return path;
    }

    /// <summary>
    /// An empty id gives an empty list rather than a list holding "". The name equals the instance
    /// id, and the device is present.
    /// </summary>
    public static DeviceInfo Device(string instanceId, string hardwareId = "", string compatibleId = "", int? problemCode = null) => new()
    {
        InstanceId = instanceId,
        Name = instanceId,
        Present = true,
        ProblemCode = problemCode,
        HardwareIds = hardwareId.Length == 0 ? [] : [hardwareId],
        CompatibleIds = compatibleId.Length == 0 ? [] : [compatibleId]
    };

    public static InstalledDriverInfo Driver(string deviceId, bool isSigned = true, bool signatureValid = true) => new()
    {
        DeviceId = deviceId,
        Provider = "Contoso",
        Version = "1.0",
        IsSigned = isSigned,
        SignatureValid = signatureValid
    };

    /// <summary>
    /// UpdateId is a new GUID on each call, so two separate calls never produce equal records.
    /// Copies made with "with" keep the same id.
    /// </summary>
    public static DriverCandidate Candidate(
        string hardwareId = "",
        string compatibleId = "",
        DriverTrustStatus trust = DriverTrustStatus.Trusted) => new()
    {
        Source = CandidateSource.WindowsUpdate,
        UpdateId = Guid.NewGuid().ToString(),
        Title = "Candidate " + hardwareId + compatibleId,
        MatchedHardwareId = hardwareId,
        MatchedCompatibleId = compatibleId,
        TrustStatus = trust
    };

    private static string FindRepositoryRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (directory is not null && !File.Exists(Path.Combine(directory.FullName, "DriverPilot.sln")))
        {
            directory = directory.Parent;
        }

        return directory?.FullName ?? throw new InvalidOperationException("DriverPilot.sln not found above the test output.");
    }
}
