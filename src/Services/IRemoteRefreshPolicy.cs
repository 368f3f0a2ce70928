namespace CharitySync.Services;

/// <summary>
/// Hides foreground pages from changed-table sync summaries until the user leaves them.
/// Awareness always remains visible through the global pending/status indicator.
/// </summary>
public interface IRemoteRefreshPolicy
{
    /// <summary>
    /// Decides per page and binding context whether changed tables should be shown or held back.
    /// </summary>
    RemoteRefreshDecision Evaluate(
        Page? page,
        object? bindingContext,
        IReadOnlySet<string> changedTables);
}
