using CharitySync.ViewModels;
using Microsoft.Maui.Controls;

namespace CharitySync.Views;

public partial class BankAccountView : ContentPage
{
    #region Data-binding accessor methods

    /// <summary>
    /// Returns the view model's SelectedPeriodClose with valid true, or default (null, false) when
    /// the view model is null, so a missing source differs from a null selection.
    /// </summary>
    private static (global::CharitySync.Data.Entities.FinancialPeriodCloseEntity value, bool valid) GetSelectedPeriodClose(global::CharitySync.ViewModels.BankAccountViewModel a)
    {
        var viewModel = a;
        if (viewModel is not null) return (viewModel.SelectedPeriodClose, true);
        return default;
    }

    /// <summary>
    /// A null view model makes this a no-op, and the value is dropped.
    /// </summary>
    private static void SetSelectedPeriodClose(global::CharitySync.ViewModels.BankAccountViewModel a, global::CharitySync.Data.Entities.FinancialPeriodCloseEntity value)
    {
        var viewModel = a;
        if (viewModel is not null) viewModel.SelectedPeriodClose = value;
    }

    /// <summary>
    /// Source getters return the object holding the bound member; here that is the view model
    /// itself.
    /// </summary>
    private static object GetSelectedPeriodCloseSource(global::CharitySync.ViewModels.BankAccountViewModel a)
    {
        return a;
    }

    /// <summary>
    /// Valid only when both the view model and its Access are non-null; otherwise the result is
    /// (false, false), so a false value alone does not mean editing is denied.
    /// </summary>
    private static (bool value, bool valid) GetCanEdit(global::CharitySync.ViewModels.BankAccountViewModel a)
    {
        var viewModel = a;
        if (viewModel is not null && viewModel.Access is not null) return (viewModel.Access.CanEdit, true);
        return default;
    }

    private static object GetCanEditSource(global::CharitySync.ViewModels.BankAccountViewModel a)
    {
        return a;
    }

    /// <summary>
    /// Second link of the Access.CanEdit path, beside the view model returned by GetCanEditSource.
    /// </summary>
    private static object GetCanEditAccessSource(global::CharitySync.ViewModels.BankAccountViewModel a)
    {
        return a.Access;
    }

    /// <summary>
    /// Same null pattern as GetSelectedPeriodClose: a null view model yields (null, false).
    /// </summary>
    private static (global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand value, bool valid) GetReopenAccountingPeriodCommand(global::CharitySync.ViewModels.BankAccountViewModel a)
    {
        var viewModel = a;
        if (viewModel is not null) return (viewModel.ReopenAccountingPeriodCommand, true);
        return default;
    }

    private static object GetReopenAccountingPeriodCommandSource(global::CharitySync.ViewModels.BankAccountViewModel a)
    {
        return a;
    }

    #endregion
}
