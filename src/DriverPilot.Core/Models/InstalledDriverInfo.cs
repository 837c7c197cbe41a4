namespace DriverPilot.Core.Models;

public sealed record InstalledDriverInfo
{
    public string DeviceId { get; init; } = string.Empty;

    public string DeviceName { get; init; } = string.Empty;

    public string InfName { get; init; } = string.Empty;

    public string Provider { get; init; } = string.Empty;

    public string Version { get; init; } = string.Empty;

    public DateTime? DriverDate { get; init; }

    public bool IsSigned { get; init; }

    public bool SignatureValid { get; init; }

    public string Signer { get; init; } = string.Empty;
}
