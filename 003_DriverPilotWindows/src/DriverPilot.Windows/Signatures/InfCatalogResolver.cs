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
            if (!key.StartsWith("CatalogFile", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var value = line[(assignmentIndex + 1)..].Trim().Trim('"');
            if (value.Length == 0)
            {
                continue;
            }

            var catalogPath = Path.IsPathRooted(value) ? value : Path.Combine(directory, value);
            catalogFiles.Add(Path.GetFullPath(catalogPath));
        }

        return catalogFiles.Order(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    private static string RemoveComment(string line)
    {
        var commentIndex = line.IndexOf(';', StringComparison.Ordinal);
        return commentIndex < 0 ? line : line[..commentIndex];
    }
}
