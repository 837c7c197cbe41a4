/*
 * Reads the installed driver list from the Win32_PnPSignedDriver WMI class through the injected
 * query runner and maps each row to an InstalledDriverInfo. Rows without a device ID are dropped
 * and the rest are sorted by device name, ignoring case. Cancellation passes through unchanged,
 * while any other failure, apart from a WmiScanException that is already one, is wrapped in a
 * WmiScanException.
 */
using DriverPilot.Core.Abstractions;
using DriverPilot.Core.Models;
using DriverPilot.Windows.Wmi;

namespace DriverPilot.Windows.Scanning;

public sealed class WmiDriverInventoryReader : IDriverInventoryReader
{
    private readonly IWmiQueryRunner _queryRunner;

    public WmiDriverInventoryReader(IWmiQueryRunner queryRunner)
    {
        _queryRunner = queryRunner;
    }

    public async Task<IReadOnlyList<InstalledDriverInfo>> ReadInstalledDriversAsync(CancellationToken cancellationToken)
    {
        try
        {
            var rows = await _queryRunner
                .QueryAsync(
                    "SELECT DeviceID, DeviceName, InfName, DriverProviderName, DriverVersion, DriverDate, IsSigned, Signer FROM Win32_PnPSignedDriver",
                    cancellationToken)
                .ConfigureAwait(false);

            // The filter runs after mapping, so it checks the mapped DeviceId; a row whose
            // DeviceID is blank or whitespace never reaches the result.
            return rows
                .Select(ReadDriver)
                .Where(driver => !string.IsNullOrWhiteSpace(driver.DeviceId))
                .OrderBy(driver => driver.DeviceName, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
        catch (OperationCanceledException)
        {
            // Rethrown before the general handler below so a cancelled scan surfaces as
            // cancellation rather than as a scan error.
            throw;
        }
        catch (Exception exception) when (exception is not WmiScanException)
        {
            // The exception filter lets a WmiScanException from the query runner pass through as
            // is, so it is never wrapped twice; the original exception stays as the inner
            // exception.
            throw new WmiScanException("无法通过 WMI 读取已安装驱动信息，请确认 Windows 管理服务可用。", exception);
        }
    }

    private static InstalledDriverInfo ReadDriver(WmiObject row)
    {
        // Read once and used for both signature fields.
        var isSigned = row.GetBoolean("IsSigned", false);
        return new InstalledDriverInfo
        {
            DeviceId = row.GetString("DeviceID"),
            DeviceName = row.GetString("DeviceName"),
            InfName = row.GetString("InfName"),
            Provider = row.GetString("DriverProviderName"),
            Version = row.GetString("DriverVersion"),
            DriverDate = row.GetDateTime("DriverDate"),
            IsSigned = isSigned,
            SignatureValid = isSigned,
            Signer = row.GetString("Signer")
        };
    }
}
