/*
 * Code-built item templates and sorted, null-filtered sources drive the page's statement and
 * history lists. The constructor installs the two statement-grid templates, creates its own view
 * model as binding context, and points ten list views at that view model's collections. Matched
 * and missing records are ordered with High-resolution records first, then by date, description
 * and reference. Both click handlers change the view model's FilterValue and then call
 * RefreshBoundRecordGrids, which re-reads every source the same way the constructor does.
 */
using CharitySync.ViewModels;
using CharitySync.Services;
using Microsoft.Extensions.DependencyInjection;

namespace CharitySync.Views;

public partial class BankAccountView : ContentPage
{
    /// <summary>
    /// Yields null unless BindingContext is a BankAccountViewModel_Core. The handlers dereference
    /// it directly, so they depend on the constructor's assignment.
    /// </summary>
    public BankAccountViewModel_Core? ViewModel => BindingContext as BankAccountViewModel_Core;
    public BankAccountView()
    {
        InitializeComponent();
        // The templates are in place before any ItemsSource is set, so the first rendered rows
        // already use them.
        MatchedStatementRecordsView.ItemTemplate = CreateMatchedStatementRecordTemplate();
        MissingStatementRecordsView.ItemTemplate = CreateMissingStatementRecordTemplate();
        // This must precede the source assignments below, because they read ViewModel, which is
        // null until BindingContext is set.
        BindingContext = new BankAccountViewModel_Core();
        FolderAuditRecordsView.ItemsSource = ViewModel.FolderAuditRecords_Source.Where(a => a is not null);
        JumpSpendHistoryView.ItemsSource = ViewModel.JumpSpendRecentEntries_Source.Where(a => a is not null);
        MarkReviewedHistoryView.ItemsSource = ViewModel.MarkReviewedProcessedRecent_Source.Where(a => a is not null);
        ReviewedTodayRecordsView.ItemsSource = ViewModel.DictionaryReviewedToday_Source.Values.Where(a => a is not null);
        FundAccountReviewedData_View.ItemsSource = ViewModel.DictionaryFundAccountReviewed_Source.Values.Where(a => a is not null);
        SummaryStatementRecordsView.ItemsSource = ViewModel.ReleaseReadyItems_Source.Where(a => a is not null);
        // OrderByDescending on a bool sorts true before false, so High-resolution records come
        // first. ToList fixes the sorted order, and the null filter then runs over that list.
        MatchedStatementRecordsView.ItemsSource = ViewModel.MatchedItems_Source.OrderByDescending(x => x.Resolution == BankStatementRecordResolution.High).ThenBy(x => x.Date).ThenBy(x => x.SummaryDescription).ThenBy(x => x.ShortReference).ToList().Where(a => a is not null);
        MissingStatementRecordsView.ItemsSource = ViewModel.MissingStatementRecords_Source.OrderByDescending(x => x.Resolution == BankStatementRecordResolution.High).ThenBy(x => x.Date).ThenBy(x => x.SummaryDescription).ThenBy(x => x.ShortReference).ToList().Where(a => a is not null);
        ReleaseReadyItemsView.ItemsSource = ViewModel.ReleaseReadyItems_Source.Where(a => a is not null);
        ReviewRecordsView.ItemsSource = ViewModel.SurfaceIssueRecords_Source.Where(a => a is not null);
    }
    public void StatementFilterButton_Clicked(object sender, EventArgs e)
    {
        // Cycles AllRecords to UnmatchedOnly, then UnmatchedMissingDetailsOnly, then back to
        // AllRecords. The match ignores case, and any other value, including null, resets to
        // AllRecords.
        if (string.Equals(ViewModel.FilterValue, "AllRecords", StringComparison.OrdinalIgnoreCase))
            ViewModel.FilterValue = "UnmatchedOnly";
        else if (string.Equals(ViewModel.FilterValue, "UnmatchedOnly", StringComparison.OrdinalIgnoreCase))
            ViewModel.FilterValue = "UnmatchedMissingDetailsOnly";
        else if (string.Equals(ViewModel.FilterValue, "UnmatchedMissingDetailsOnly", StringComparison.OrdinalIgnoreCase))
            ViewModel.FilterValue = "AllRecords";
        else
            ViewModel.FilterValue = "AllRecords";
        RefreshBoundRecordGrids();
    }
    public void StatementStatusFilterButton_Clicked(object sender, EventArgs e)
    {
        List<string> filterValueDataCollection = new List<string>();
        // Collects each distinct Status once, in the order GroupBy first meets it, from the
        // records fetched for a record carrying a fresh id from the view model.
        foreach (var m in new BankAccountManager().GetAllRecords_RetrieveAllRecords(new BankAccountRecord { RecordId = ViewModel.GetNewBankAccountRecordId() }).GroupBy(a => a.Status))
            filterValueDataCollection.Add(m.Key);
        // A null filter is looked up as an empty string. A value that is not in the list gives
        // IndexOf -1, so num is 0 and the first status is picked. With statuses [Open, Closed] and
        // the filter at Closed, num is 2, which equals the list's count, so the filter wraps to
        // Open.
        int num = filterValueDataCollection.IndexOf(ViewModel.FilterValue ?? "") + 1;
        // Wraps to the first status after the last one. If no records come back, the list is empty
        // and the filter stays as it was.
        ViewModel.FilterValue = num >= filterValueDataCollection.Count ? filterValueDataCollection.FirstOrDefault(ViewModel.FilterValue) : filterValueDataCollection[num];
        RefreshBoundRecordGrids();
    }
    /// <summary>
    /// Assigns fresh queries to every view so that a changed filter or sort shows up. Its bindings
    /// and sort keys must stay in step with the constructor.
    /// </summary>
    public void RefreshBoundRecordGrids()
    {
        FolderAuditRecordsView.ItemsSource = ViewModel.FolderAuditRecords_Source.Where(a => a is not null);
        JumpSpendHistoryView.ItemsSource = ViewModel.JumpSpendRecentEntries_Source.Where(a => a is not null);
        MarkReviewedHistoryView.ItemsSource = ViewModel.MarkReviewedProcessedRecent_Source.Where(a => a is not null);
        ReviewedTodayRecordsView.ItemsSource = ViewModel.DictionaryReviewedToday_Source.Values.Where(a => a is not null);
        FundAccountReviewedData_View.ItemsSource = ViewModel.DictionaryFundAccountReviewed_Source.Values.Where(a => a is not null);
        SummaryStatementRecordsView.ItemsSource = ViewModel.ReleaseReadyItems_Source.Where(a => a is not null);
        MatchedStatementRecordsView.ItemsSource = ViewModel.MatchedItems_Source.OrderByDescending(x => x.Resolution == BankStatementRecordResolution.High).ThenBy(x => x.Date).ThenBy(x => x.SummaryDescription).ThenBy(x => x.ShortReference).ToList().Where(a => a is not null);
        MissingStatementRecordsView.ItemsSource = ViewModel.MissingStatementRecords_Source.OrderByDescending(x => x.Resolution == BankStatementRecordResolution.High).ThenBy(x => x.Date).ThenBy(x => x.SummaryDescription).ThenBy(x => x.ShortReference).ToList().Where(a => a is not null);
        ReleaseReadyItemsView.ItemsSource = ViewModel.ReleaseReadyItems_Source.Where(a => a is not null);
        ReviewRecordsView.ItemsSource = ViewModel.SurfaceIssueRecords_Source.Where(a => a is not null);
    }
    /// <summary>
    /// Builds six equal star columns: date, description, reference, receipt, payment and status.
    /// The two-way DatePicker binding writes edited dates back to the record's Date.
    /// </summary>
    private static DataTemplate CreateMatchedStatementRecordTemplate()
    {
        return new DataTemplate(() =>
        {
            var grid = new Grid { ColumnSpacing = 8 };
            for (int i = 0; i < 6; i++)
                grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            var date = new DatePicker();
            date.SetBinding(DatePicker.DateProperty, nameof(StatementReviewRecord.Date), BindingMode.TwoWay);
            grid.Add(date, 0);
            grid.Add(CreateBoundLabel(nameof(StatementReviewRecord.SummaryDescription)), 1);
            grid.Add(CreateBoundLabel(nameof(StatementReviewRecord.ShortReference)), 2);
            grid.Add(CreateBoundLabel(nameof(StatementReviewRecord.ReceiptText)), 3);
            grid.Add(CreateBoundLabel(nameof(StatementReviewRecord.PaymentText)), 4);
            grid.Add(CreateBoundLabel(nameof(StatementReviewRecord.DisplayStatus)), 5);
            return grid;
        });
    }
    /// <summary>
    /// Builds five columns, with status second, and ends with a numeric Entry whose two-way binding
    /// writes typed text back to Amount.
    /// </summary>
    private static DataTemplate CreateMissingStatementRecordTemplate()
    {
        return new DataTemplate(() =>
        {
            var grid = new Grid { ColumnSpacing = 8 };
            for (int i = 0; i < 5; i++)
                grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            var date = new DatePicker();
            date.SetBinding(DatePicker.DateProperty, nameof(StatementReviewRecord.Date), BindingMode.TwoWay);
            grid.Add(date, 0);
            grid.Add(CreateBoundLabel(nameof(StatementReviewRecord.DisplayStatus)), 1);
            grid.Add(CreateBoundLabel(nameof(StatementReviewRecord.SummaryDescription)), 2);
            grid.Add(CreateBoundLabel(nameof(StatementReviewRecord.ShortReference)), 3);
            var amount = new Entry { Keyboard = Keyboard.Numeric };
            amount.SetBinding(Entry.TextProperty, nameof(StatementReviewRecord.Amount), BindingMode.TwoWay);
            grid.Add(amount, 4);
            return grid;
        });
    }
    /// <summary>
    /// The binding path is resolved against each row's item. It uses the default binding mode, so
    /// the label only displays the value.
    /// </summary>
    private static Label CreateBoundLabel(string path)
    {
        var label = new Label { VerticalOptions = LayoutOptions.Center };
        label.SetBinding(Label.TextProperty, path);
        return label;
    }
}
