/*
 * Shows the bank accounts as a card list that is rebuilt from the database each time the page
 * appears, with a search and filter header above it. LoadData reads all accounts and counts the
 * staging lines whose BankAccount text equals each account's name. It then replaces everything in
 * ContentStack with the header and a card holding either an empty-state label or a CollectionView.
 * Tapping a row or the add button opens BankAccountEditView only when App.CurrentUser is an admin.
 * The two private converters turn each row's IsActive flag into a status word and a color.
 */
using CharitySync.Data;
using CharitySync.Services;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Views;

public partial class BankAccountView : ContentPage
{
    public BankAccountView()
    {
        InitializeComponent();
        // Hiding the add button happens once the page has loaded, not in the constructor;
        // App.CurrentUser is dereferenced there without a null check.
        Loaded += OnLoaded;
    }

    private void OnLoaded(object? sender, EventArgs e)
    {
        if (!App.CurrentUser.IsAdmin)
        {
            AddButton.IsVisible = false;
        }
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Runs on every appearance, so returning from the edit page reloads the list; because
        // LoadData is async void, OnAppearing returns before the data arrives.
        LoadData();
    }

    private async void LoadData()
    {
        using var db = new CharitySyncDbContext();
        // False sorts before true, so ordering descending on the flag puts active accounts first,
        // then sorts each group alphabetically by name.
        var raw = await db.BankAccounts.OrderByDescending(a => a.IsActive).ThenBy(a => a.Name).ToListAsync();

        var items = new List<BankAccountListItem>();
        foreach (var a in raw)
        {
            // Runs one count query per account, one after another on the same context; staging
            // lines are tied to an account by its name string, so an account with 3 matching lines
            // shows 3.
            var txCount = await db.StagingDataLines.CountAsync(l => l.BankAccount == a.Name);
            items.Add(new BankAccountListItem { Account = a, TxCount = txCount });
        }

        // Clearing first means repeated appearances rebuild the page instead of stacking duplicate
        // headers and cards.
        ContentStack.Children.Clear();

        // The form factory builds a WinUI panel with a status combo and an apply button that calls
        // the supplied onSearch callback; OnSearch returns a filter whose activeFilter value is 0.
        var filter = new CharitySync.Views.Controls.SearchFilterBarView
        {
            FilterFormFactory = (onSearch) =>
            {
                var root = new Microsoft.UI.Xaml.Controls.StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Vertical };

                var activeCombo = new Microsoft.UI.Xaml.Controls.ComboBox
                {
                    ItemsSource = new[] { "Alle", "Nur aktive", "Nur inaktive" },
                    SelectedIndex = 0
                };
                root.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock { Text = "Status", FontWeight = new Windows.UI.Text.FontWeight { Weight = 600 } });
                root.Children.Add(activeCombo);

                var btn = new Microsoft.UI.Xaml.Controls.Button
                {
                    Content = "Übernehmen",
                    Padding = new Microsoft.UI.Xaml.Thickness(16, 8, 16, 8),
                    HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch
                };
                btn.Click += (_, _) => onSearch();
                root.Children.Add(btn);

                return root;
            },
            OnSearch = () =>
            {
                var filter = new CharitySync.Views.Controls.SearchFilterBarView.AppliedFilter();
                filter.Values["activeFilter"] = 0;
                return filter;
            },
            SearchPlaceholder = "Bankkonto suchen...",
            PageTitle = "Bankkonten"
        };

        // Only the view returned by BuildFallbackView is placed on the page.
        ContentStack.Children.Add(filter.BuildFallbackView());

        var border = new Border
        {
            Style = (Style)Application.Current.Resources[ "Card"],
            Padding = new Thickness(0),
            Margin = new Thickness(0, 12, 0, 0)
        };

        // With no accounts, the card shows a centered message colored for the current app theme
        // instead of an empty list.
        if (items.Count == 0)
        {
            border.Content = new Label { Text = "Keine Bankkonten vorhanden.", TextColor = Application.Current.RequestedTheme == AppTheme.Dark ? Color.FromArgb("#94A3B8") : Color.FromArgb("#64748B"), FontSize = 14, HorizontalTextAlignment = TextAlignment.Center, Margin = new Thickness(16, 32, 16, 32) };
        }
        else
        {
            var list = new CollectionView
            {
                SelectionMode = SelectionMode.Single,
                ItemTemplate = new DataTemplate(() =>
                {
                    // Three columns: the name fills the remaining width, the transaction count
                    // gets 100 units right-aligned, and the status word gets 80 units.
                    var grid = new Grid { Padding = new Thickness(16, 12), ColumnDefinitions = new ColumnDefinitionCollection
                    {
                        new ColumnDefinition { Width = GridLength.Star },
                        new ColumnDefinition { Width = new GridLength(100) },
                        new ColumnDefinition { Width = new GridLength(80) }
                    }};

                    var nameLabel = new Label { FontSize = 14, FontAttributes = FontAttributes.Bold, TextColor = Application.Current.RequestedTheme == AppTheme.Dark ? Color.FromArgb("#F1F5F9") : Color.FromArgb("#0F172A") };
                    // Items are BankAccountListItem, so account fields are reached through the
                    // Account path while TxCount binds directly.
                    nameLabel.SetBinding(Label.TextProperty, "Account.Name");
                    grid.Children.Add(nameLabel);

                    var txLabel = new Label { FontSize = 14, HorizontalTextAlignment = TextAlignment.End, TextColor = Application.Current.RequestedTheme == AppTheme.Dark ? Color.FromArgb("#94A3B8") : Color.FromArgb("#64748B") };
                    txLabel.SetBinding(Label.TextProperty, "TxCount");
                    Grid.SetColumn(txLabel, 1);
                    grid.Children.Add(txLabel);

                    var statusLabel = new Label { FontSize = 12, FontAttributes = FontAttributes.Bold, HorizontalTextAlignment = TextAlignment.Center };
                    // Both bindings read the same IsActive flag; through the converters it shows
                    // AKTIV in green or INAKTIV in red.
                    statusLabel.SetBinding(Label.TextProperty, "Account.IsActive", converter: new BoolToActiveConverter());
                    statusLabel.SetBinding(Label.TextColorProperty, "Account.IsActive", converter: new BoolToColorConverter());
                    Grid.SetColumn(statusLabel, 2);
                    grid.Children.Add(statusLabel);

                    return grid;
                })
            };

            // Non-admins can still select a row, but nothing opens; admins get the edit page for
            // the selected account.
            list.SelectionChanged += async (_, e) =>
            {
                if (e.CurrentSelection.Count > 0 && e.CurrentSelection[0] is BankAccountListItem item)
                {
                    if (App.CurrentUser.IsAdmin)
                    {
                        var editView = new BankAccountEditView(item.Account);
                        await Navigation.PushAsync(editView);
                    }
                }
            };

            list.ItemsSource = items;
            border.Content = list;
        }

        ContentStack.Children.Add(border);
    }

    private async void OnAddClicked(object? sender, EventArgs e)
    {
        // Guards here as well as hiding the button in OnLoaded, then opens BankAccountEditView
        // without an account.
        if (!App.CurrentUser.IsAdmin) return;
        var editView = new BankAccountEditView();
        await Navigation.PushAsync(editView);
    }

    /// <summary>
    /// Anything other than a boxed true, including null, maps to INAKTIV; ConvertBack returns null,
    /// so the binding only flows from source to label.
    /// </summary>
    private class BoolToActiveConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
            => value is true ? "AKTIV" : "INAKTIV";
        public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
            => null;
    }

    /// <summary>
    /// Follows the same rule as the text converter: true gives green, while false or null gives
    /// red.
    /// </summary>
    private class BoolToColorConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
            => value is true ? Color.FromArgb("#16A34A") : Color.FromArgb("#DC2626");
        public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
            => null;
    }
}
