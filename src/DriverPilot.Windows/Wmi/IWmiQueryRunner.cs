namespace DriverPilot.Windows.Wmi;

public interface IWmiQueryRunner
{
    /// <summary>
    /// Runs one WQL query and returns each result row as a WmiObject.
    /// </summary>
    Task<IReadOnlyList<WmiObject>> QueryAsync(string wql, CancellationToken cancellationToken);
}
