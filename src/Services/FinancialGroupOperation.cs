namespace CharitySync.Services;

/// <summary>
/// Statement operations whose accepted records the server stamps with its own time and actor.
/// </summary>
public enum FinancialGroupOperation
{
    FinalizeStatement,
    ReopenStatement
}
