/*
 * Holds the expense page's receipt-status and currency option lists, and a nested edit-state class
 * with an empty constructor.
 */
using System.Collections.Generic;
using Microsoft.Maui.Controls;

namespace CharitySync.Views
{
    public partial class ExpensesView : ContentPage
    {
        public List<string> ReceiptStatusOptions { get; }
        public List<string> CurrencyOptions { get; }

        private sealed partial class ExpenseEditState
        {
            public ExpenseEditState()
            {
            }
        }
    }
}
