namespace DriverPilot.Core.Models;

public sealed record HardwareSnapshot
{
    public string MachineName { get; init; } = string.Empty;

    public string OperatingSystem { get; init; } = string.Empty;

    public string Cpu { get; init; } = string.Empty;

    public ulong? MemoryBytes { get; init; }

    public string Bios { get; init; } = string.Empty;

    public string Mainboard { get; init; } = string.Empty;

    public IReadOnlyList<string> Gpus { get; init; } = [];

    public IReadOnlyList<string> NetworkAdapters { get; init; } = [];

    public IReadOnlyList<string> Disks { get; init; } = [];

    public IReadOnlyList<DeviceInfo> Devices { get; init; } = [];
}
