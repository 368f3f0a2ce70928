namespace CharitySync.Services;

/// <summary>The part of the data graph a committed server answer must cover.</summary>
public enum GraphImpactScope
{
    FinancialGroup
}

/// <summary>
/// Refuses to reflect a committed server answer locally unless it names what it committed.
/// </summary>
internal static class GraphExperienceGate
{
    /// <summary>
    /// A financial group answer names its group and each committed allocation: at least one id,
    /// none blank, and no more than the 100 records a group may hold besides its own id.
    /// </summary>
    internal static void AssertCommittedCoverage(IReadOnlyList<string> committedIds, GraphImpactScope scope)
    {
        if (committedIds.Count == 0 || committedIds.Any(string.IsNullOrWhiteSpace)
            || (scope == GraphImpactScope.FinancialGroup && committedIds.Count > 101))
            throw new InvalidOperationException("Firebase's answer does not cover the committed transaction. Nothing was replaced locally; the request remains saved.");
    }
}
