using DriverPilot.Core.Models;

namespace DriverPilot.Core.Reports;

public sealed record DriverReportHistoryEntry
{
    public DateTime Timestamp { get; init; }

    public string JsonPath { get; init; } = string.Empty;

    public string HtmlPath { get; init; } = string.Empty;
}

public sealed class DriverReportHistoryStore
{
    private readonly DriverReportWriter _reportWriter = new();

    public DriverReportHistoryStore(string rootDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rootDirectory);
        RootDirectory = rootDirectory;
    }

    public string RootDirectory { get; }

    public async Task<DriverReportHistoryEntry> SaveAsync(DriverReport report, CancellationToken cancellationToken)
    {
        var timestamp = DateTime.Now;
        var baseName = Path.Combine(RootDirectory, $"driver-report-{timestamp:yyyyMMdd-HHmmss-fff}");
        var entry = new DriverReportHistoryEntry
        {
            Timestamp = timestamp,
            JsonPath = baseName + ".json",
            HtmlPath = baseName + ".html"
        };
        await _reportWriter.WriteJsonAsync(report, entry.JsonPath, cancellationToken).ConfigureAwait(false);
        await _reportWriter.WriteHtmlAsync(report, entry.HtmlPath, cancellationToken).ConfigureAwait(false);
        return entry;
    }
}
