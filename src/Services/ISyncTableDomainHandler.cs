namespace CharitySync.Services;

/// <summary>
/// Allows future tables to declare their scope without editing the shared validator.
/// </summary>
public interface ISyncTableDomainHandler
{
    /// <summary>
    /// Scope kind applied to the tables this handler claims.
    /// </summary>
    SyncScopeKind ScopeKind { get; }

    bool Handles(string tableName);
}
