/*
 * Backs the bank account page. The constructor takes its view model from the app's service
 * provider when one is registered, and otherwise builds one directly. The page sets a shell
 * navigation-guard suppression flag while it is visible and clears it when leaving. Cycle rows
 * bind to statement-cycle properties, and tapping a row turns off editing on the other rows before
 * selecting it.
 */
using CharitySync.ViewModels;

namespace CharitySync.Views;

public partial class BankAccountView : ContentPage
{
    public BankAccountView()
    {
        InitializeComponent();
        BindingContext = App.Services?.GetService(typeof(BankAccountViewModel)) as BankAccountViewModel
            ?? new BankAccountViewModel(null!);
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Set on every appearance and cleared in OnDisappearing, so the flag holds only while this
        // page is shown.
        ShellHelper.SuppressNavigatingGuard = true;
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        ShellHelper.SuppressNavigatingGuard = false;
    }

    /// <summary>Row template for a statement cycle: selection label, editable balances and reconciliation status.</summary>
    private static DataTemplate CreateCycleRowTemplate() => new(() =>
    {
        var selection = new Label();
        selection.SetBinding(Label.TextProperty,
            new Binding(nameof(BankAccountViewModel.BankStatementCycle.SelectionLabel)));

        var opening = new Entry { Keyboard = Keyboard.Numeric };
        // Two-way, so a typed balance is written back to the cycle.
        opening.SetBinding(Entry.TextProperty,
            new Binding(nameof(BankAccountViewModel.BankStatementCycle.OpeningBalance), BindingMode.TwoWay));

        var total = new Entry { Keyboard = Keyboard.Numeric };
        total.SetBinding(Entry.TextProperty,
            new Binding(nameof(BankAccountViewModel.BankStatementCycle.StatementTotal), BindingMode.TwoWay));

        var status = new Label();
        status.SetBinding(Label.TextProperty,
            new Binding(nameof(BankAccountViewModel.BankStatementCycle.ReconciliationStatus)));

        var row = new HorizontalStackLayout { Children = { selection, opening, total, status } };
        return row;
    });

    /// <summary>Row tapped — commit any active inline edit on the previous row, then activate this one.</summary>
    private void CycleRow_Tapped(object? sender, TappedEventArgs e)
    {
        if (BindingContext is not BankAccountViewModel vm) return;
        // Taps are ignored unless the sender's binding context is a cycle.
        if (sender is not BindableObject { BindingContext: BankAccountViewModel.BankStatementCycle cycle }) return;

        // Only rows other than the tapped one are switched out of editing; the tapped row's own
        // IsEditing is left as it was.
        foreach (var row in vm.Cycles)
        {
            if (!ReferenceEquals(row, cycle) && row.IsEditing)
                row.IsEditing = false;
        }

        // The list is expanded on every tap, even when already open.
        vm.IsCyclesExpanded = true;
        vm.SelectedCycle = cycle;
    }
}
