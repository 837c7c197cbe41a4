using System.Globalization;

namespace DriverPilot.Windows.Wmi;

public sealed class WmiObject
{
    private readonly IReadOnlyDictionary<string, object?> _properties;

    public WmiObject(IReadOnlyDictionary<string, object?> properties)
    {
        // The copy is case-insensitive, so "deviceid" finds "DeviceID". Source keys that differ
        // only by case throw here.
        _properties = new Dictionary<string, object?>(properties, StringComparer.OrdinalIgnoreCase);
    }

    public string GetString(string name)
    {
        // A missing property and a null value both give an empty string.
        return Convert.ToString(GetValue(name), CultureInfo.InvariantCulture)?.Trim() ?? string.Empty;
    }

    public bool GetBoolean(string name, bool defaultValue)
    {
        // Only a real bool counts. A string such as "true" falls back to the default.
        return GetValue(name) is bool value ? value : defaultValue;
    }

    public int? GetInt32(string name)
    {
        var value = GetValue(name);
        // Convert throws on an unconvertible value, e.g. FormatException for "not a number".
        return value is null ? null : Convert.ToInt32(value, CultureInfo.InvariantCulture);
    }

    public ulong? GetUInt64(string name)
    {
        var value = GetValue(name);
        return value is null ? null : Convert.ToUInt64(value, CultureInfo.InvariantCulture);
    }

    public DateTime? GetDateTime(string name)
    {
        // CIM datetime: yyyyMMddHHmmss.ffffff followed by the UTC offset in minutes, e.g. 20230115000000.000000+480.
        var text = GetString(name);
        // The offset is dropped. 20230115000000.000000+480 gives 2023-01-15 00:00 with Kind
        // Unspecified.
        return text.Length >= 14 &&
               DateTime.TryParseExact(text[..14], "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var value)
            ? value
            : null;
    }

    public IReadOnlyList<string> GetStringList(string name)
    {
        // Blank entries are removed, and a single string becomes a one-item list.
        return GetValue(name) switch
        {
            string[] values => values.Where(value => !string.IsNullOrWhiteSpace(value)).ToArray(),
            string value when !string.IsNullOrWhiteSpace(value) => [value],
            _ => []
        };
    }

    private object? GetValue(string name)
    {
        return _properties.TryGetValue(name, out var value) ? value : null;
    }
}
