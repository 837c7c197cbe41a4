// Stand-in for the Windows WMI service (not Microsoft's code): it answers the scanners' WQL,
// "SELECT columns FROM class" with an optional "WHERE Property=Value", from rows given per WMI class.
using System.Globalization;
using System.Text.RegularExpressions;
using DriverPilot.Windows.Wmi;

namespace DriverPilot.Stubs;

public sealed partial class StubWmiQueryRunner(
    IReadOnlyDictionary<string, IReadOnlyList<IReadOnlyDictionary<string, object?>>> rowsByClass) : IWmiQueryRunner
{
    public Task<IReadOnlyList<WmiObject>> QueryAsync(string wql, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var query = QueryPattern().Match(wql);
        if (!query.Success)
        {
            throw new ArgumentException($"Unsupported WQL: {wql}", nameof(wql));
        }

        var columns = query.Groups["columns"].Value.Split(',', StringSplitOptions.TrimEntries);
        // An unknown class gives no rows here, whereas WMI reports an invalid class error; SELECT
        // * yields empty objects.
        var rows = rowsByClass.FirstOrDefault(pair =>
            string.Equals(pair.Key, query.Groups["class"].Value, StringComparison.OrdinalIgnoreCase)).Value ?? [];
        IReadOnlyList<WmiObject> result = rows
            .Select(row => new Dictionary<string, object?>(row, StringComparer.OrdinalIgnoreCase))
            .Where(row => !query.Groups["property"].Success ||
                          string.Equals(
                              Convert.ToString(row.GetValueOrDefault(query.Groups["property"].Value), CultureInfo.InvariantCulture),
                              query.Groups["value"].Value.Trim('\''),
                              StringComparison.OrdinalIgnoreCase))
            .Select(row => new WmiObject(columns
                .Where(row.ContainsKey)
                .ToDictionary(column => column, column => row[column])))
            .ToArray();
        return Task.FromResult(result);
    }

    /// <summary>
    /// Only a single Property=Value condition is accepted, unlike WMI's full WQL.
    /// </summary>
    [GeneratedRegex(@"^\s*SELECT\s+(?<columns>.+?)\s+FROM\s+(?<class>\w+)(\s+WHERE\s+(?<property>\w+)\s*=\s*(?<value>\S+))?\s*$", RegexOptions.IgnoreCase)]
    private static partial Regex QueryPattern();
}
