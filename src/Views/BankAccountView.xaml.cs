/*
 * Code-behind for the bank account page, which wires a view model and its builder-made parts into
 * the XAML layout and handles page-level buttons. The constructor sets the binding context, then
 * fills the named content hosts and assigns item templates to the named lists. Collapse and expand
 * act only on section expanders whose enclosing view is visible. The help button builds a modal
 * page of guidance text each time, and each appearance of the page asks the view model to load its
 * data.
 */
using CharitySync.Views.Controls;
using CharitySync.ViewModels;

namespace CharitySync.Views;

public partial class BankAccountView : ContentPage
{
    /// <summary>
    /// A new array is built on every read, so the list always reflects the current named elements;
    /// adding a section to the XAML needs an entry here for the collapse and expand buttons to
    /// reach it.
    /// </summary>
    private IReadOnlyList<CollapsibleSectionView> SectionExpanders => new[]
    {
        AccountsSectionExpander, AdjustmentsSectionExpander, DepositsSectionExpander,
        ReviewSectionExpander, StatementsSectionExpander, ImportSectionExpander,
        ReconciliationSectionExpander, PeriodSectionExpander, PendingPostingsSectionExpander
    };

    public BankAccountView(BankAccountViewModel vm)
    {
        // Must run before anything below, because the named hosts and lists referenced next are
        // only created by this call.
        InitializeComponent();
        BindingContext = vm;
        // The sections and row templates the builder pieces make, placed in the page's hosts. The
        // account, period, history-bar, import, deposit and correction builders are not placed: the
        // XAML holds those sections whole, with their captions and row templates.
        OperationStatusHost.Content = CreateOperationStatusHost();
        // WorkspaceOptions is read once here, so a later replacement of that object on the view
        // model is not passed to the layout again.
        FinancialPostingHost.Content = CreateFinancialPostingLayout(vm.WorkspaceOptions);
        UnsavedChangesHost.Content = CreateUnsavedChangesBar();
        StatementReviewHost.Content = CreateStatementReviewSection();
        // Each list gets its template once; rows are then built from it as the bound items change.
        StatementCyclesList.ItemTemplate = CreateStatementCycleTemplate();
        StatementMatchesList.ItemTemplate = CreateStatementRowTemplate();
        ExceptionsList.ItemTemplate = CreateReconciliationExceptionTemplate();
        DepositBatchesList.ItemTemplate = CreateDepositBatchRowTemplate();
        AdjustmentHistoryList.ItemTemplate = CreateAdjustmentRowTemplate();
        ReadinessList.ItemTemplate = CreatePeriodAccountReadinessTemplate();
        PeriodClosesList.ItemTemplate = FinancialPeriodCloseItemTemplate;
    }

    /// <summary>
    /// Visibility is tested on the expander's parent, not the expander itself. A section inside a
    /// hidden layout is skipped, and a section whose parent is not a View, or is null, is skipped
    /// too. This keeps the buttons to the layout currently on screen.
    /// </summary>
    private IEnumerable<CollapsibleSectionView> VisibleSectionExpanders =>
        SectionExpanders.Where(section => section.Parent is View { IsVisible: true });
    private void OnCollapseAllSectionsClicked(object? sender, EventArgs e)
    { foreach (var section in VisibleSectionExpanders) section.IsExpanded = false; }
    private void OnExpandAllSectionsClicked(object? sender, EventArgs e)
    { foreach (var section in VisibleSectionExpanders) section.IsExpanded = true; }

    /// <summary>
    /// Each click builds a fresh help page; nothing is cached between clicks. The page is pushed
    /// modally and stays over this page until its Close button pops it.
    /// </summary>
    private async void OnHelpClicked(object? sender, EventArgs e)
    {
        var content = new VerticalStackLayout { Padding = 20, Spacing = 14 };
        content.Children.Add(new Label { Text = "Account Information Guide", FontSize = 26, FontAttributes = FontAttributes.Bold });
        content.Children.Add(HelpSection("Recommended monthly workflow",
            "1. In Reconcile a month, choose the bank account and exact statement dates at the top.\n2. Review the automatically loaded records and balance.\n3. In Deposits, prepare any missing deposit; in History, add or edit only the selected bank statement.\n4. Optionally import bank records and verify suggested matches.\n5. Resolve this statement's difference and any conflicting links.\n6. Finalize this statement only after verifying the records.\n7. Close books is a separate, organization-wide workflow for every bank account."));
        content.Children.Add(HelpSection("Task-based views",
            "Reconcile a month is the default view. The account and statement selectors stay above the page. Deposits, History, Account settings, and Close books each have their own view. Switching views preserves drafts; save or clear drafts before changing the account/month. Collapse and Expand only affect the current layout."));
        content.Children.Add(HelpSection("Active account",
            "The active account controls bank statements, deposits, record review, and imports. Closing books and general-ledger exports apply to ALL organization accounts. Fund transfers are also organization-wide and explicitly labeled."));
        content.Children.Add(HelpSection("Deposits and statements",
            "Group income into the same deposit shown by the bank. Split-fund income remains together. Statement periods cannot overlap. Deleting a saved statement requires confirmation and is blocked for reconciled activity or closed periods."));
        content.Children.Add(HelpSection("Reconciliation and corrections",
            "Review statement records is read-only: it lists this cycle's saved receipts, payments, and account transfer/adjustment legs, including uncleared records. Included in balance shows only cleared amounts. Check balance shows the same balance breakdown without opening the record list. Neither action saves, clears, or reconciles records. Review every suggested statement match before applying it; finalize only when the difference is zero. Use audited corrections instead of rewriting saved financial history."));
        content.Children.Add(HelpSection("Reading the transaction list",
            "The compact list shows date, payee/description, reference, received, paid, and clearing status. A dash means no amount on that side. Select a row to see its full source notes, signed amount included in the balance, reconciliation link, and fund allocations. Accountant details opens the balance formula, audit history, and date-basis explanation. Display filters do not affect finalization; Excel exports include the complete statement and original source text. Narrow windows use stacked transaction cards."));
        content.Children.Add(HelpSection("Synchronization",
            "Saved changes are queued for synchronization. If another device's changes are missing, synchronize and reselect the active account, then reopen this page if needed."));

        var closeButton = new Button { Text = "Close" };
        // A dynamic resource keeps the style in step with theme changes while the modal is open.
        closeButton.SetDynamicResource(VisualElement.StyleProperty, "AppPrimaryButtonStyle");
        // PopModalAsync removes the top modal page, which is this help page while it is the only
        // modal pushed from here.
        closeButton.Clicked += async (_, _) => await Navigation.PopModalAsync();
        content.Children.Add(closeButton);

        var page = new ContentPage
        {
            Title = "Account Information Help",
            Content = new ScrollView { Content = content }
        };
        page.SetDynamicResource(VisualElement.StyleProperty, "AppPageStyle");
        await Navigation.PushModalAsync(page);
    }

    /// <summary>
    /// Stacks a bold title over a word-wrapped body. The body's color follows the theme's secondary
    /// text resource.
    /// </summary>
    private static View HelpSection(string title, string text)
    {
        var titleLabel = new Label { Text = title, FontSize = 18, FontAttributes = FontAttributes.Bold };
        var textLabel = new Label { Text = text, LineBreakMode = LineBreakMode.WordWrap };
        textLabel.SetDynamicResource(Label.TextColorProperty, "ThemeTextSecondary");
        var section = new VerticalStackLayout { Spacing = 5 };
        section.Children.Add(titleLabel);
        section.Children.Add(textLabel);
        return section;
    }

    /// <summary>
    /// Runs on every appearance, not only the first, so LoadAsync can be called many times over the
    /// page's life. If the binding context is not a BankAccountViewModel, nothing is loaded.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        if (BindingContext is BankAccountViewModel vm)
            await vm.LoadAsync();
    }
}
