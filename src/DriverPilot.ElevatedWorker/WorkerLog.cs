using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using DriverPilot.Core.Models;

namespace DriverPilot.ElevatedWorker;

public sealed class WorkerLog
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly string _logPath;

    public WorkerLog(string logPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(logPath);
        _logPath = logPath;
    }

    public async Task WriteAsync(string step, string message, DriverInstallResult? result = null)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(_logPath));
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var entry = new WorkerLogEntry(DateTimeOffset.Now, step, message, result);
        await File.AppendAllTextAsync(_logPath, JsonSerializer.Serialize(entry, JsonOptions) + Environment.NewLine).ConfigureAwait(false);
    }

    private sealed record WorkerLogEntry(DateTimeOffset Time, string Step, string Message, DriverInstallResult? Result);
}
