/*
 * Reads an INF file as plain text to find its catalog files and the package files it copies. Both
 * methods cut each line at its first semicolon, track the current [section] header and split key =
 * value lines at the first '='. Their results are full paths under the INF's own directory.
 */
namespace DriverPilot.Windows.Signatures;

public sealed class InfCatalogResolver
{
    public IReadOnlyList<string> ResolveCatalogFiles(string infPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(infPath);

        var directory = Path.GetDirectoryName(Path.GetFullPath(infPath)) ?? string.Empty;
        var catalogFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var inVersionSection = false;

        foreach (var rawLine in File.ReadLines(infPath))
        {
            var line = RemoveComment(rawLine).Trim();
            if (line.Length == 0)
            {
                continue;
            }

            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                // Any other header ends the [Version] run, and a later [Version] header turns it
                // back on.
                inVersionSection = string.Equals(line, "[Version]", StringComparison.OrdinalIgnoreCase);
                continue;
            }

            if (!inVersionSection)
            {
                continue;
            }

            var assignmentIndex = line.IndexOf('=', StringComparison.Ordinal);
            if (assignmentIndex <= 0)
            {
                continue;
            }

            var key = line[..assignmentIndex].Trim();
            // The prefix match also accepts decorated keys, so both CatalogFile = a.cat and
            // CatalogFile.NTamd64 = b.cat are collected.
            if (!key.StartsWith("CatalogFile", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var value = line[(assignmentIndex + 1)..].Trim().Trim('"');
            if (value.Length == 0)
            {
                continue;
            }

            // Only the file name of the value is kept, so the catalog is always looked for beside
            // the INF. Duplicates collapse case-insensitively, and the sorted order decides which
            // catalog the verifier tries first.
            var catalogPath = Path.Combine(directory, Path.GetFileName(value));
            catalogFiles.Add(Path.GetFullPath(catalogPath));
        }

        return catalogFiles.Order(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    // The files that [SourceDisksFiles] sections copy from the package, under the paths of their [SourceDisksNames] disks.
    public IReadOnlyList<string> ResolvePackageFiles(string infPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(infPath);

        var directory = Path.GetDirectoryName(Path.GetFullPath(infPath)) ?? string.Empty;
        var diskPaths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        List<(string Decoration, string Disk, string Subdirectory, string Name)> files = [];
        var section = string.Empty;

        foreach (var rawLine in File.ReadLines(infPath))
        {
            var line = RemoveComment(rawLine).Trim();
            var assignmentIndex = line.IndexOf('=', StringComparison.Ordinal);
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                section = line[1..^1].Trim();
            }
            else if (assignmentIndex > 0)
            {
                var key = line[..assignmentIndex].Trim().Trim('"');
                // Example: in [SourceDisksNames.amd64], 1 = "Disk",,,\x64 gives fields[3] = \x64,
                // stored under .amd64=1. In [SourceDisksFiles.amd64], a.sys = 1,sub records
                // decoration .amd64, disk 1 and subdirectory sub.
                var fields = line[(assignmentIndex + 1)..].Split(',').Select(field => field.Trim().Trim('"')).ToArray();
                if (section.StartsWith(SourceDisksNames, StringComparison.OrdinalIgnoreCase))
                {
                    diskPaths[section[SourceDisksNames.Length..] + "=" + key] = fields.ElementAtOrDefault(3) ?? string.Empty;
                }
                else if (section.StartsWith(SourceDisksFiles, StringComparison.OrdinalIgnoreCase))
                {
                    files.Add((section[SourceDisksFiles.Length..], fields[0], fields.ElementAtOrDefault(1) ?? string.Empty, key));
                }
            }
        }

        // Paths that do not exist on disk are dropped, and duplicates are removed
        // case-insensitively.
        return files
            .Select(file => Path.Combine(
                directory,
                ToLocalPath(diskPaths.GetValueOrDefault(file.Decoration + "=" + file.Disk) ?? diskPaths.GetValueOrDefault("=" + file.Disk) ?? string.Empty),
                ToLocalPath(file.Subdirectory),
                file.Name))
            .Where(File.Exists)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private const string SourceDisksNames = "SourceDisksNames";
    private const string SourceDisksFiles = "SourceDisksFiles";

    /// <summary>
    /// Leading separators are trimmed because Path.Combine drops every earlier segment when a later
    /// one is rooted, which would lose the INF directory.
    /// </summary>
    private static string ToLocalPath(string pathInInf) => pathInInf.Replace('\\', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar);

    private static string RemoveComment(string line)
    {
        var commentIndex = line.IndexOf(';', StringComparison.Ordinal);
        return commentIndex < 0 ? line : line[..commentIndex];
    }
}
