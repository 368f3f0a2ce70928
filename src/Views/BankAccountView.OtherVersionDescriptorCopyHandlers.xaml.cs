/*
 * Builds the bank account page, whose constructor binds the view model and rebuilds the dynamic
 * attribute rows each time the view model's DynamicAttributes collection changes. Each row pairs
 * an autocomplete, two-way bound to the item's binding path, with a button that prompts the user
 * for a currency code or a new record. The constructor runs ApplyStatementCommand last, after the
 * handler is attached. The tap handlers copy field text to the clipboard, open a website field or
 * start an email, mostly through CopyHelper.
 */
using CharitySync.Controls;
using CharitySync.Helpers;
using CharitySync.ViewModels;
using Microsoft.Maui.Controls;

namespace CharitySync.Views;

public partial class BankAccountView : ContentPage
{
    public BankAccountView(BankAccountViewModel vm) : base()
    {
        InitializeComponent();
        BindingContext = vm;
        vm.DynamicAttributes.CollectionChanged += (s, e) => {
            DynamicAttributesContainer.Children.Clear();
            foreach (var item in vm.DynamicAttributes) {
                bool isCurrency = item.IsCurrencyField;
                // Currency rows get a narrow gray "..." button, and other rows get a wider yellow
                // "Create" button.
                var actionBtn = new Button {
                    Text = isCurrency ? "..." : "Create",
                    WidthRequest = isCurrency ? 50 : 65,
                    BackgroundColor = isCurrency ? Colors.Gray : Colors.LightGoldenrodYellow,
                    TextColor = Colors.Black,
                    Padding = new Thickness(2), CornerRadius = 3
                };
                actionBtn.SetDynamicResource(Button.FontFamilyProperty, "AppFont");
                Grid.SetColumn(actionBtn, 1);
                // The lambda captures this loop's item and isCurrency, so each button acts on its
                // own row.
                actionBtn.Clicked += async (bs, be) => {
                    // For currency, the prompt starts from the current code. For other rows, it
                    // asks for a value named by the item's label.
                    var input = await DisplayPromptAsync(
                        isCurrency ? "Select Currency" : "New Record",
                        isCurrency ? "" : $"Enter {item.Label}:",
                        initialValue: isCurrency ? vm.CurrencyCode : "");

                    // This test skips a cancelled prompt, which returns null, and blank input. For
                    // example, " usd " is stored as "USD". Text for other rows is trimmed and
                    // passed to the item's InternalCommand.
                    if (!string.IsNullOrWhiteSpace(input)) {
                        if (isCurrency) vm.CurrencyCode = input.Trim().ToUpper();
                        else item.InternalCommand.Execute(input.Trim());
                    }
                };

                // The autocomplete fills the star column, and the button sits in the auto-sized
                // column 1.
                var row = new Grid {
                    Children = { new CustomAutocomplete {
                        // Currency rows bind SelectedText and start from the view model's code.
                        // Other rows bind SelectedItem.
                        Placeholder = item.Label, Options = item.Options,
                        Text = isCurrency ? vm.CurrencyCode : null,
                        BackgroundColor = (Color)Application.Current.Resources[isCurrency ? "EntryBackgroundColor" : "EditorBackgroundColor"],
                        TextColor = (Color)Application.Current.Resources[isCurrency ? "EntryTextColor" : "EditorTextColor"]
                    }.Bind<CustomAutocomplete>(isCurrency ? "SelectedText" : "SelectedItem", item.Binding, mode: BindingMode.TwoWay), actionBtn },
                    ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }
                };
                DynamicAttributesContainer.Children.Add(new VerticalStackLayout {
                    Spacing = 2,
                    Children = {
                        new Label {
                            // Each row gets a small bold header showing its label in upper case.
                            Text = item.Label.ToUpper(), FontSize = 11, FontAttributes = FontAttributes.Bold,
                            TextColor = (Color)Application.Current.Resources["EditorPlaceholderTextColor"]
                        },
                        row
                    }
                });
            }
        };

        vm.ApplyStatementCommand.Execute(null);
    }

    // Copies bank account name to clipboard on descriptor tap
    private async void OnNameDescriptorTapped(object? sender, EventArgs e)
    {
        // The entry is looked up by its XAML name. When it is absent or empty, the handler returns
        // without copying and without showing the alert.
        var field = this.FindByName<Entry>("Name");
        if (field == null || string.IsNullOrEmpty(field.Text)) return;
        await Clipboard.Default.SetTextAsync(field.Text);
        await DisplayAlertAsync(null, "BANK ACCOUNT COPIED", "OK");
    }

    // Copies bank account alias to clipboard on descriptor tap
    private async void OnAliasDescriptorTapped(object? sender, EventArgs e)
    => await CopyHelper.CopyFieldAsync(this, "BankAccountAlias");

    // Copies bank account identification to clipboard on descriptor tap
    private async void OnIdentifierDescriptorTapped(object? sender, EventArgs e)
    => await CopyHelper.CopyFieldAsync(this, "BankAccountIdentification");

    // Copies bank account address to clipboard on descriptor tap
    private async void OnAddressDescriptorTapped(object? sender, EventArgs e)
    => await CopyHelper.CopyFieldAsync(this, "BankAccountAddress");

    // Opens bank account website address on descriptor tap
    private async void OnAddressWebsiteDescriptorTapped(object? sender, EventArgs e)
    => await CopyHelper.OpenWebsiteFieldAsync(this, "BankAccountAddressWebsite");

    // Opens bank account online portal URL on descriptor tap
    private async void OnWebsiteDescriptorTapped(object? sender, EventArgs e)
    => await CopyHelper.OpenWebsiteFieldAsync(this, "BankAccountWebsite");

    // Open email client addressed to the bank account's email address
    private async void OnEmailDescriptorTapped(object? sender, EventArgs e)
    {
        // As with the name handler, a missing or empty entry ends the tap silently.
        var field = this.FindByName<Entry>("EmailAddress");
        if (field == null || string.IsNullOrEmpty(field.Text)) return;
        // The raw entry text is put after "mailto:" to open the device's mail handler.
        await Launcher.OpenAsync($"mailto:{field.Text}");
    }

    // Copies bank account bank name to clipboard on descriptor tap
    private async void OnBankNameDescriptorTapped(object? sender, EventArgs e)
    => await CopyHelper.CopyFieldAsync(this, "BankAccountBankName");

    private sealed partial class dep
    {
    }
}
