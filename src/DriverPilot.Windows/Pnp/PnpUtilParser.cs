using DriverPilot.Models;

namespace DriverPilot.Windows.Pnp;

public static class PnpUtilParser
{
    public static IReadOnlyList<PnpDeviceDriverInfo> ParseConnectedDevices(string output)
    {
        return ParseBlocks(output, "Instance ID")
            .Select(block => new PnpDeviceDriverInfo
            {
                InstanceId = Value(block, "Instance ID"),
                DeviceDescription = Value(block, "Device Description"),
                ClassName = Value(block, "Class Name"),
                ClassGuid = Value(block, "Class GUID"),
                ManufacturerName = Value(block, "Manufacturer Name"),
                Status = Value(block, "Status"),
                DriverName = Value(block, "Driver Name"),
                HardwareIds = Values(block, "Hardware IDs"),
                CompatibleIds = Values(block, "Compatible IDs")
            })
            .ToArray();
    }

    public static IReadOnlyList<PnpPublishedDriverInfo> ParsePublishedDrivers(string output)
    {
        return ParseBlocks(output, "Published Name")
            .Select(block => new PnpPublishedDriverInfo
            {
                PublishedName = Value(block, "Published Name"),
                OriginalName = Value(block, "Original Name"),
                ProviderName = Value(block, "Provider Name"),
                ClassName = Value(block, "Class Name"),
                ClassGuid = Value(block, "Class GUID"),
                DriverVersion = Value(block, "Driver Version"),
                SignerName = Value(block, "Signer Name")
            })
            .ToArray();
    }

    // A block starts at its first label at the line start; indented lines continue the field above them
    // (Hardware IDs, Compatible IDs), while the indented fields under "Matching Drivers:" belong to no device field.
    private static List<Dictionary<string, List<string>>> ParseBlocks(string output, string firstLabel)
    {
        List<Dictionary<string, List<string>>> blocks = [];
        Dictionary<string, List<string>>? block = null;
        List<string>? field = null;

        foreach (var line in (output ?? string.Empty).Split('\n').Select(line => line.TrimEnd('\r')))
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                field = null;
                continue;
            }

            if (char.IsWhiteSpace(line[0]))
            {
                field?.Add(line.Trim());
                continue;
            }

            var separator = line.IndexOf(':', StringComparison.Ordinal);
            if (separator <= 0)
            {
                field = null;
                continue;
            }

            var label = line[..separator].Trim();
            var value = line[(separator + 1)..].Trim();
            if (string.Equals(label, firstLabel, StringComparison.OrdinalIgnoreCase))
            {
                block = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
                blocks.Add(block);
            }

            if (block is null || value.Length == 0)
            {
                field = null;
                continue;
            }

            field = [value];
            block[label] = field;
        }

        return blocks;
    }

    private static string Value(Dictionary<string, List<string>> block, string label)
    {
        return block.TryGetValue(label, out var values) ? values[0] : string.Empty;
    }

    private static IReadOnlyList<string> Values(Dictionary<string, List<string>> block, string label)
    {
        return block.TryGetValue(label, out var values) ? values : [];
    }
}
