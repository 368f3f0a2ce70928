/*
 * Builds in code part of the bank account page: a row of workspace tabs, a read-only notice, and
 * panels for reviewing a saved posting outcome and an accepted posting recovery. Every control
 * binds to the page's BankAccountViewModel, whose flags decide which panels show and whose
 * commands the buttons run. A tab click sends the button's text as the workspace key. That sets
 * ActiveWorkspace, which bolds the matching tab through a trigger, and then runs
 * ShowWorkspaceCommand. The bindings resolve, and clicks act, only while BindingContext holds that
 * view model.
 */
using CharitySync.Services;
using CharitySync.ViewModels;

namespace CharitySync.Views;

/// <summary>
/// Bank accounts workflow page for managing banking account setup and reconciliation in the active organization.
/// </summary>
public partial class BankAccountView : ContentPage
{
    /// <summary>
    /// Routes banking workflows to their respective staff workspaces.
    /// </summary>
    private async void LaunchFinancialWorkspace_Clicked(object? sender, EventArgs e)
    {
        // Clicks that arrive before the view model is attached are ignored rather than failing.
        if (BindingContext is not BankAccountViewModel vm) return;
        // The button's visible text doubles as the workspace key, so a tab whose Text is null
        // sends nothing.
        if (sender is not Button { Text: { } workspaceKey })
        {
            return;
        }

        // Setting ActiveWorkspace first lets the tab triggers re-bold at once, before the
        // command's awaited work finishes.
        vm.ActiveWorkspace = workspaceKey;
        await vm.ShowWorkspaceCommand.ExecuteAsync(workspaceKey);
    }

    /// <summary>
    /// Builds the workspace tabs, the read-only notice and the financial posting review sections
    /// (the saved requests themselves are listed, with their row actions, in the page's XAML).
    /// </summary>
    private View CreateFinancialPostingLayout(IReadOnlyList<string> workspaceKeys)
    {
        var tabs = new HorizontalStackLayout { Spacing = 8 };
        foreach (var workspaceKey in workspaceKeys)
        {
            var tab = new Button { Text = workspaceKey };
            tab.Clicked += LaunchFinancialWorkspace_Clicked;
            // The trigger's binding has no source of its own, so it reads ActiveWorkspace from the
            // binding context the button inherits from the page. The tab goes bold only while that
            // value equals this tab's key, e.g. "Reconcile" against "Reconcile".
            var activeTrigger = new DataTrigger(typeof(Button))
            {
                Binding = new Binding(nameof(BankAccountViewModel.ActiveWorkspace)),
                Value = workspaceKey
            };
            activeTrigger.Setters.Add(new Setter { Property = Button.FontAttributesProperty, Value = FontAttributes.Bold });
            tab.Triggers.Add(activeTrigger);
            tabs.Children.Add(tab);
        }

        var reconcileSection = new VerticalStackLayout { Spacing = 8 };
        reconcileSection.SetBinding(IsVisibleProperty, nameof(BankAccountViewModel.IsReconcileWorkspace));

        var readOnlyNotice = new Label();
        // These paths are plain strings rather than nameof, so renaming Access or its members
        // breaks them silently at run time.
        readOnlyNotice.SetBinding(IsVisibleProperty, "Access.IsReadOnly");
        readOnlyNotice.SetBinding(Label.TextProperty, "Access.ReadOnlyMessage");

        var savedOutcomeSection = new VerticalStackLayout { Spacing = 4 };
        // Each label below binds to a property of SavedPostingOutcomeReview, and the whole panel
        // hides when HasSavedPostingOutcomeReview is false.
        savedOutcomeSection.SetBinding(IsVisibleProperty, nameof(BankAccountViewModel.HasSavedPostingOutcomeReview));
        savedOutcomeSection.Children.Add(CreateBoundLabel("SavedPostingOutcomeReview.OrganizationId"));
        savedOutcomeSection.Children.Add(CreateBoundLabel("SavedPostingOutcomeReview.CommandId"));
        savedOutcomeSection.Children.Add(CreateBoundLabel("SavedPostingOutcomeReview.Outcome"));
        savedOutcomeSection.Children.Add(CreateBoundLabel("SavedPostingOutcomeReview.Guidance"));
        var dismissOutcomeButton = new Button { Text = "Dismiss" };
        dismissOutcomeButton.SetBinding(Button.CommandProperty, nameof(BankAccountViewModel.DismissSavedPostingOutcomeCommand));
        savedOutcomeSection.Children.Add(dismissOutcomeButton);

        var recoverySection = new VerticalStackLayout { Spacing = 4 };
        recoverySection.SetBinding(IsVisibleProperty, nameof(BankAccountViewModel.HasAcceptedPostingRecoveryReview));
        var postingIndicator = new ActivityIndicator();
        // Both running and visibility follow IsPostingFinancial, so the spinner shows only while a
        // posting is in progress.
        postingIndicator.SetBinding(ActivityIndicator.IsRunningProperty, nameof(BankAccountViewModel.IsPostingFinancial));
        postingIndicator.SetBinding(IsVisibleProperty, nameof(BankAccountViewModel.IsPostingFinancial));
        recoverySection.Children.Add(postingIndicator);
        recoverySection.Children.Add(CreateBoundLabel("AcceptedPostingRecoveryReview.OrganizationId"));
        recoverySection.Children.Add(CreateBoundLabel("AcceptedPostingRecoveryReview.Guidance"));
        // With a format, a QueuedVersionCount of 3 displays as "Queued versions: 3".
        recoverySection.Children.Add(CreateBoundLabel("AcceptedPostingRecoveryReview.QueuedVersionCount", "Queued versions: {0}"));
        recoverySection.Children.Add(CreateBoundLabel("AcceptedPostingRecoveryReview.ConflictCount", "Conflicts: {0}"));
        var differencesList = new CollectionView
        {
            AutomationId = "RecoveryDifferencesList",
            ItemTemplate = new DataTemplate(() => CreateBoundLabel(nameof(FinancialPostingRecoveryDifference.Description)))
        };
        differencesList.SetBinding(ItemsView.ItemsSourceProperty, "AcceptedPostingRecoveryReview.Differences");
        recoverySection.Children.Add(differencesList);
        var recoveryReasonEditor = new Editor { Placeholder = "Reason for accepting the recovery" };
        // Two-way binding pushes typed text back into AcceptedPostingRecoveryReason, where the
        // apply command can read it.
        recoveryReasonEditor.SetBinding(Editor.TextProperty, new Binding(nameof(BankAccountViewModel.AcceptedPostingRecoveryReason), BindingMode.TwoWay));
        recoverySection.Children.Add(recoveryReasonEditor);
        var applyRecoveryButton = new Button { Text = "Apply recovery" };
        applyRecoveryButton.SetBinding(Button.CommandProperty, nameof(BankAccountViewModel.ApplyAcceptedFinancialPostingRecoveryCommand));
        var cancelRecoveryButton = new Button { Text = "Cancel" };
        cancelRecoveryButton.SetBinding(Button.CommandProperty, nameof(BankAccountViewModel.CancelAcceptedPostingRecoveryCommand));
        recoverySection.Children.Add(new HorizontalStackLayout { Spacing = 8, Children = { applyRecoveryButton, cancelRecoveryButton } });

        // Children stack top to bottom in this order, so the tabs always sit above the notice and
        // the panels.
        return new VerticalStackLayout
        {
            Spacing = 12,
            Children = { tabs, readOnlyNotice, reconcileSection, savedOutcomeSection, recoverySection }
        };
    }

    private static Label CreateBoundLabel(string path, string? stringFormat = null)
    {
        var label = new Label();
        // With no format, the bound value is shown as its plain string form.
        label.SetBinding(Label.TextProperty, new Binding(path, stringFormat: stringFormat));
        return label;
    }
}
