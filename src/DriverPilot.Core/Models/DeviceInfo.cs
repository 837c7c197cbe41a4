namespace DriverPilot.Core.Models;

public sealed record DeviceInfo
{
    public string InstanceId { get; init; } = string.Empty;

    public string Name { get; init; } = string.Empty;

    public string ClassName { get; init; } = string.Empty;

    public string Manufacturer { get; init; } = string.Empty;

    public string Status { get; init; } = string.Empty;

    public int? ProblemCode { get; init; }

    public bool Present { get; init; }

    public IReadOnlyList<string> HardwareIds { get; init; } = [];

    public IReadOnlyList<string> CompatibleIds { get; init; } = [];
}
