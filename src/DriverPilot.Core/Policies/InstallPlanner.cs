/*
 * Turns assessments into an install plan. It keeps only those that CanInstall accepts and copies
 * their device, current driver, candidate and match kind into items, in input order. The dryRun
 * flag is passed through unchanged.
 */
using DriverPilot.Core.Abstractions;
using DriverPilot.Core.Models;

namespace DriverPilot.Core.Policies;

public sealed class InstallPlanner : IInstallPlanner
{
    public InstallPlan CreatePlan(IEnumerable<DriverAssessment> assessments, bool dryRun)
    {
        var items = assessments
            .Where(CanInstall)
            .Select(assessment => new InstallPlanItem
            {
                Device = assessment.Device,
                CurrentDriver = assessment.CurrentDriver,
                Candidate = assessment.Candidate!,
                MatchKind = assessment.MatchKind
            })
            .ToArray();

        return new InstallPlan
        {
            DryRun = dryRun,
            Items = items
        };
    }

    /// <summary>
    /// Requires a trusted candidate, some kind of match, and a device that is Missing or Broken.
    /// UpdateAvailable, Risk and OK devices are left out, so a plan only fills gaps and repairs.
    /// </summary>
    private static bool CanInstall(DriverAssessment assessment)
    {
        if (assessment.Candidate is null)
        {
            return false;
        }

        if (assessment.Candidate.TrustStatus != DriverTrustStatus.Trusted)
        {
            return false;
        }

        if (assessment.MatchKind == DriverMatchKind.None)
        {
            return false;
        }

        return assessment.State is DriverState.Missing or DriverState.Broken;
    }
}
