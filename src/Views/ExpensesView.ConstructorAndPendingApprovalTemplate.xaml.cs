/*
 * Sets up the expenses page and the item template for its pending approval list. The constructor
 * puts the result of BuildExpensesSection into its host and attaches the injected view model.
 * OnAppearing then runs that view model's load command. Each pending item card binds its text to
 * the item, while its buttons bind to commands on the page's view model and pass the item along.
 */
using CharitySync.Services;
using CharitySync.ViewModels;

namespace CharitySync.Views;

public partial class ExpensesView : ContentPage
{
    /// <summary>
    /// Page is built with its view model injected; the code-built expense list and approval
    /// sections go into their host before the binding context is set.
    /// </summary>
    public ExpensesView(ExpensesViewModel viewModel)
    {
        InitializeComponent();

        ExpensesSectionHost.Content = BuildExpensesSection();
        BindingContext = viewModel;
    }

    /// <summary>
    /// The page loads its lists each time it is shown; organisation changes reload it through the
    /// view model's message.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // The cast throws InvalidCastException if BindingContext has been replaced by anything
        // other than an ExpensesViewModel; passing null calls the command without a parameter.
        await ((ExpensesViewModel)BindingContext).LoadCommand.ExecuteAsync(null);
    }

    /// <summary>
    /// Returns a factory-based DataTemplate, so a fresh set of labels and buttons is built for
    /// every pending item the list shows.
    /// </summary>
    private static DataTemplate CreatePendingApprovalItemTemplate()
    {
        return new DataTemplate(() =>
        {
            var operationLabel = new Label();
            operationLabel.SetBinding(Label.TextProperty, nameof(FinancialPostingPendingItem.Operation));

            var groupLabel = new Label();
            groupLabel.SetBinding(Label.TextProperty, nameof(FinancialPostingPendingItem.GroupId));

            var errorLabel = new Label();
            errorLabel.SetBinding(Label.TextProperty, nameof(FinancialPostingPendingItem.LastError));

            // The fixed text is shown only while the bound ServerAccepted value is true.
            var acceptedLabel = new Label { Text = "Accepted by server" };
            acceptedLabel.SetBinding(VisualElement.IsVisibleProperty, nameof(FinancialPostingPendingItem.ServerAccepted));

            var checkOutcomeButton = new Button { Text = "Check outcome" };
            // Check outcome and Retry share the CanRetry binding, so they always appear or hide
            // together; Review is governed separately by CanReviewAccepted.
            checkOutcomeButton.SetBinding(VisualElement.IsVisibleProperty, nameof(FinancialPostingPendingItem.CanRetry));
            // Inside the template the binding context is the pending item, so the command is found
            // by walking up to the nearest ancestor whose binding context is an ExpensesViewModel.
            checkOutcomeButton.SetBinding(Button.CommandProperty, new Binding(
                nameof(ExpensesViewModel.CheckSavedApprovalOutcomeCommand),
                source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestorBindingContext, typeof(ExpensesViewModel))));
            // The "." path passes the whole pending item, not one of its properties, as the
            // command parameter.
            checkOutcomeButton.SetBinding(Button.CommandParameterProperty, ".");

            var retryButton = new Button { Text = "Retry" };
            retryButton.SetBinding(VisualElement.IsVisibleProperty, nameof(FinancialPostingPendingItem.CanRetry));
            retryButton.SetBinding(Button.CommandProperty, new Binding(
                nameof(ExpensesViewModel.RetryPendingApprovalCommand),
                source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestorBindingContext, typeof(ExpensesViewModel))));
            retryButton.SetBinding(Button.CommandParameterProperty, ".");

            var reviewButton = new Button { Text = "Review" };
            reviewButton.SetBinding(VisualElement.IsVisibleProperty, nameof(FinancialPostingPendingItem.CanReviewAccepted));
            reviewButton.SetBinding(Button.CommandProperty, new Binding(
                nameof(ExpensesViewModel.ReviewAcceptedApprovalCommand),
                source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestorBindingContext, typeof(ExpensesViewModel))));
            reviewButton.SetBinding(Button.CommandParameterProperty, ".");

            return new VerticalStackLayout
            {
                Children =
                {
                    operationLabel,
                    groupLabel,
                    errorLabel,
                    acceptedLabel,
                    new HorizontalStackLayout
                    {
                        Children = { checkOutcomeButton, retryButton, reviewButton }
                    }
                }
            };
        });
    }
}
