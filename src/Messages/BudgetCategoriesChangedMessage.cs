namespace CharitySync.Messages;

/// <summary>
/// Tells open screens that the budget lines (expense categories) were added, changed or deleted.
/// </summary>
public sealed class BudgetCategoriesChangedMessage
{
}
