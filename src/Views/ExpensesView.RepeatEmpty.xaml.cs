using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Graphics;
using CharitySync.Views.Controls;
using Expense = CharitySync.Data.Expense;

namespace CharitySync.Views;

public partial class ExpensesView : ContentPage
{
}
