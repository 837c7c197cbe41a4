namespace DriverPilot.Models;

public sealed record PnpDeviceDriverInfo
{
    public string InstanceId { get; init; } = string.Empty;

    public string DeviceDescription { get; init; } = string.Empty;

    public string ClassName { get; init; } = string.Empty;

    public string ClassGuid { get; init; } = string.Empty;

    public string ManufacturerName { get; init; } = string.Empty;

    public string Status { get; init; } = string.Empty;

    public string DriverName { get; init; } = string.Empty;

    public IReadOnlyList<string> HardwareIds { get; init; } = [];

    public IReadOnlyList<string> CompatibleIds { get; init; } = [];
}

public sealed record PnpPublishedDriverInfo
{
    public string PublishedName { get; init; } = string.Empty;

    public string OriginalName { get; init; } = string.Empty;

    public string ProviderName { get; init; } = string.Empty;

    public string ClassName { get; init; } = string.Empty;

    public string ClassGuid { get; init; } = string.Empty;

    public string DriverVersion { get; init; } = string.Empty;

    public string SignerName { get; init; } = string.Empty;
}
