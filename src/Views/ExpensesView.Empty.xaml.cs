namespace CharitySync.Views;

public partial class ExpensesView : ContentPage
{
}
