/*
 * A reusable view with a bindable collection of items and a bindable command. When a button wired
 * to OnSectionClicked is clicked, it reads that button's SectionNavigationItem and passes only the
 * item's Key to the command.
 */
using System.Windows.Input;

namespace CharitySync.Views.Controls;

/// <summary>
/// Only Key reaches the command; Title and IconSource are not read in this class.
/// </summary>
public sealed record SectionNavigationItem(string Title, string Key, ImageSource? IconSource = null);

public partial class SectionNavigationView : ContentView
{
    public static readonly BindableProperty ItemsSourceProperty =
        BindableProperty.Create(
            nameof(ItemsSource),
            typeof(System.Collections.IEnumerable),
            typeof(SectionNavigationView));

    public static readonly BindableProperty SelectCommandProperty =
        BindableProperty.Create(
            nameof(SelectCommand),
            typeof(ICommand),
            typeof(SectionNavigationView));

    public SectionNavigationView()
    {
        InitializeComponent();
    }

    public System.Collections.IEnumerable? ItemsSource
    {
        get => (System.Collections.IEnumerable?)GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    public ICommand? SelectCommand
    {
        get => (ICommand?)GetValue(SelectCommandProperty);
        set => SetValue(SelectCommandProperty, value);
    }

    private void OnSectionClicked(object? sender, EventArgs e)
    {
        // The click does nothing if the sender is not a Button, its parameter is not an item, no
        // command is set, or CanExecute returns false.
        if (sender is Button button &&
            button.CommandParameter is SectionNavigationItem item &&
            SelectCommand?.CanExecute(item.Key) == true)
        {
            SelectCommand.Execute(item.Key);
        }
    }
}
