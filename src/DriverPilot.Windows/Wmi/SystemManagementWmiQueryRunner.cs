using System.Management;

namespace DriverPilot.Windows.Wmi;

public sealed class SystemManagementWmiQueryRunner : IWmiQueryRunner
{
    public Task<IReadOnlyList<WmiObject>> QueryAsync(string wql, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(wql);

        // ManagementObjectSearcher blocks, so the query runs on the thread pool. The token can
        // stop it before it starts or between rows, not during Get.
        return Task.Run<IReadOnlyList<WmiObject>>(() =>
        {
            using var searcher = new ManagementObjectSearcher(wql);
            using var results = searcher.Get();
            List<WmiObject> rows = [];
            foreach (var result in results)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Each ManagementObject is disposed as soon as its properties have been copied
                // into plain values.
                using (result)
                {
                    rows.Add(new WmiObject(result.Properties
                        .Cast<PropertyData>()
                        .ToDictionary(property => property.Name, property => (object?)property.Value)));
                }
            }

            return rows;
        }, cancellationToken);
    }
}
