/*
 * Saves an InstallPlan as indented JSON and loads it back. Both methods share JsonOptions: web
 * defaults give camelCase names and case-insensitive reads, and enums are written as their names.
 * A file written by WriteAsync therefore reads back through ReadAsync.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using DriverPilot.Core.Models;

namespace DriverPilot.Core.Plans;

public static class InstallPlanJsonFile
{
    /// <summary>
    /// Internal so other code in the assembly can use the same settings. Removing the enum
    /// converter would make existing files that hold enum names unreadable.
    /// </summary>
    internal static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public static async Task WriteAsync(InstallPlan plan, string path, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        // GetFullPath resolves a relative path against the current directory, so a bare file name
        // still yields a parent folder. Folder creation is skipped only when no parent comes back,
        // as for a root path.
        var directory = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // File.Create overwrites any existing file at the path.
        await using var stream = File.Create(path);
        await JsonSerializer.SerializeAsync(stream, plan, JsonOptions, cancellationToken).ConfigureAwait(false);
    }

    public static async Task<InstallPlan> ReadAsync(string path, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        await using var stream = File.OpenRead(path);
        // A JSON literal null deserializes to null and becomes this InvalidOperationException.
        // Malformed JSON throws JsonException from the serializer instead.
        return await JsonSerializer.DeserializeAsync<InstallPlan>(stream, JsonOptions, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("安装计划文件为空或格式无效。");
    }
}
