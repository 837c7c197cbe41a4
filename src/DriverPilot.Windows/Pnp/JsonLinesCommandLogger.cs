/*
 * Defines two ICommandLogger implementations: a do-nothing singleton, and one that appends each
 * PnpCommandResult as a single JSON line to a file, creating the file's directory on demand.
 */
using System.Text.Json;

namespace DriverPilot.Windows.Pnp;

public sealed class NullCommandLogger : ICommandLogger
{
    /// <summary>
    /// Shared instance; the private constructor keeps this the only one, since the logger has no
    /// state.
    /// </summary>
    public static NullCommandLogger Instance { get; } = new();

    private NullCommandLogger()
    {
    }

    public Task LogAsync(PnpCommandResult result, CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }
}

public sealed class JsonLinesCommandLogger : ICommandLogger
{
    private readonly string _logPath;

    public JsonLinesCommandLogger(string logPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(logPath);
        _logPath = logPath;
    }

    public async Task LogAsync(PnpCommandResult result, CancellationToken cancellationToken)
    {
        var directory = Path.GetDirectoryName(_logPath);
        // A bare file name gives no directory part, so the file is written relative to the current
        // directory and nothing is created.
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // The default serializer options write no indentation, so each result takes exactly one
        // line, which keeps the file one record per line.
        var json = JsonSerializer.Serialize(result) + Environment.NewLine;
        await File.AppendAllTextAsync(_logPath, json, cancellationToken).ConfigureAwait(false);
    }
}
