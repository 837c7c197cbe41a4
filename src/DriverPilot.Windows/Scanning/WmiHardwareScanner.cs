/*
 * Builds a HardwareSnapshot from a series of WMI queries covering the processor, computer system,
 * operating system, BIOS, base board, video controllers, physical network adapters, disk drives
 * and all PnP entities. The queries are awaited one after another, so a failure in any of them
 * aborts the whole scan. Single-valued fields take the first row of their query and are formatted
 * by small helpers that join only non-blank parts, list fields keep distinct non-blank names
 * sorted case-insensitively, and device rows are mapped to DeviceInfo. Error handling matches the
 * driver inventory reader: cancellation is rethrown and other failures are wrapped in a
 * WmiScanException.
 */
using DriverPilot.Core.Abstractions;
using DriverPilot.Core.Models;
using DriverPilot.Windows.Wmi;

namespace DriverPilot.Windows.Scanning;

public sealed class WmiHardwareScanner : IHardwareScanner
{
    private readonly IWmiQueryRunner _queryRunner;

    public WmiHardwareScanner(IWmiQueryRunner queryRunner)
    {
        _queryRunner = queryRunner;
    }

    public async Task<HardwareSnapshot> ScanAsync(CancellationToken cancellationToken)
    {
        try
        {
            var processors = await _queryRunner.QueryAsync("SELECT Name FROM Win32_Processor", cancellationToken).ConfigureAwait(false);
            var computerSystems = await _queryRunner
                .QueryAsync("SELECT Model, TotalPhysicalMemory FROM Win32_ComputerSystem", cancellationToken)
                .ConfigureAwait(false);
            var operatingSystems = await _queryRunner
                .QueryAsync("SELECT Caption, Version, OSArchitecture FROM Win32_OperatingSystem", cancellationToken)
                .ConfigureAwait(false);
            var biosRows = await _queryRunner
                .QueryAsync("SELECT Manufacturer, SMBIOSBIOSVersion, ReleaseDate FROM Win32_BIOS", cancellationToken)
                .ConfigureAwait(false);
            var baseBoards = await _queryRunner
                .QueryAsync("SELECT Manufacturer, Product FROM Win32_BaseBoard", cancellationToken)
                .ConfigureAwait(false);
            var videoControllers = await _queryRunner
                .QueryAsync("SELECT Name FROM Win32_VideoController", cancellationToken)
                .ConfigureAwait(false);
            var networkAdapters = await _queryRunner
                .QueryAsync("SELECT Name, NetConnectionStatus FROM Win32_NetworkAdapter WHERE PhysicalAdapter=True", cancellationToken)
                .ConfigureAwait(false);
            var diskDrives = await _queryRunner
                .QueryAsync("SELECT Model FROM Win32_DiskDrive", cancellationToken)
                .ConfigureAwait(false);
            var devices = await _queryRunner
                .QueryAsync(
                    "SELECT DeviceID, Name, PNPClass, Manufacturer, Status, ConfigManagerErrorCode, Present, HardwareID, CompatibleID FROM Win32_PnPEntity",
                    cancellationToken)
                .ConfigureAwait(false);

            // Only the first row of each single-instance class is used; with no row, MemoryBytes
            // stays null and Cpu becomes an empty string.
            var computerSystem = computerSystems.FirstOrDefault();
            return new HardwareSnapshot
            {
                MachineName = Environment.MachineName,
                OperatingSystem = FormatOperatingSystem(operatingSystems.FirstOrDefault()),
                Cpu = processors.FirstOrDefault()?.GetString("Name") ?? string.Empty,
                MemoryBytes = computerSystem?.GetUInt64("TotalPhysicalMemory"),
                Bios = FormatBios(biosRows.FirstOrDefault()),
                Mainboard = FormatMainboard(baseBoards.FirstOrDefault()),
                Gpus = ReadNames(videoControllers, "Name"),
                NetworkAdapters = ReadNames(networkAdapters, "Name"),
                Disks = ReadNames(diskDrives, "Model"),
                Devices = ReadDevices(devices)
            };
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception) when (exception is not WmiScanException)
        {
            throw new WmiScanException("无法通过 WMI 读取硬件信息，请确认 Windows 管理服务可用。", exception);
        }
    }

    private static string FormatOperatingSystem(WmiObject? row)
    {
        if (row is null)
        {
            // Without a WMI row the runtime's own version string is reported, so the OS field is
            // not left empty.
            return Environment.OSVersion.VersionString;
        }

        return JoinNonEmpty(
            " ",
            row.GetString("Caption"),
            row.GetString("Version"),
            row.GetString("OSArchitecture"));
    }

    private static string FormatBios(WmiObject? row)
    {
        if (row is null)
        {
            return string.Empty;
        }

        // The BIOS date is formatted as yyyy-MM-dd, and a missing date adds no part at all.
        var releaseDate = row.GetDateTime("ReleaseDate");
        return JoinNonEmpty(
            " ",
            row.GetString("Manufacturer"),
            row.GetString("SMBIOSBIOSVersion"),
            releaseDate?.ToString("yyyy-MM-dd") ?? string.Empty);
    }

    private static string FormatMainboard(WmiObject? row)
    {
        if (row is null)
        {
            return string.Empty;
        }

        return JoinNonEmpty(" ", row.GetString("Manufacturer"), row.GetString("Product"));
    }

    /// <summary>
    /// Blank names are dropped and duplicates are merged ignoring case, keeping the first spelling
    /// seen; for example "Adapter", "adapter" and "" yield the single entry "Adapter".
    /// </summary>
    private static IReadOnlyList<string> ReadNames(IEnumerable<WmiObject> rows, string propertyName)
    {
        return rows
            .Select(row => row.GetString(propertyName))
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Devices whose instance ID is blank are left out, and the rest are sorted by display name,
    /// ignoring case.
    /// </summary>
    private static IReadOnlyList<DeviceInfo> ReadDevices(IEnumerable<WmiObject> rows)
    {
        return rows
            .Select(ReadDevice)
            .Where(device => !string.IsNullOrWhiteSpace(device.InstanceId))
            .OrderBy(device => device.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private static DeviceInfo ReadDevice(WmiObject row)
    {
        // A code of 0 becomes a null ProblemCode, so only nonzero codes mark a problem device; for
        // example 28 stays 28.
        var problemCode = row.GetInt32("ConfigManagerErrorCode");
        return new DeviceInfo
        {
            InstanceId = row.GetString("DeviceID"),
            Name = row.GetString("Name"),
            ClassName = row.GetString("PNPClass"),
            Manufacturer = row.GetString("Manufacturer"),
            Status = row.GetString("Status"),
            ProblemCode = problemCode == 0 ? null : problemCode,
            Present = row.GetBoolean("Present", true),
            HardwareIds = row.GetStringList("HardwareID"),
            CompatibleIds = row.GetStringList("CompatibleID")
        };
    }

    /// <summary>
    /// Skipping blank values avoids doubled or trailing separators; for example ("A", "", "B") with
    /// a space gives "A B", and if every value is blank the result is an empty string.
    /// </summary>
    private static string JoinNonEmpty(string separator, params string[] values)
    {
        return string.Join(separator, values.Where(value => !string.IsNullOrWhiteSpace(value)));
    }
}
