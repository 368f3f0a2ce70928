/*
 * Builds the rows of the member list's column editor and routes their input to the
 * MemberListViewModel found in the view's BindingContext. Each templated row is bound to one
 * MemberListColumnOption. Its switch sends visibility changes to SetMemberListColumnVisibility,
 * and its arrow buttons call MoveMemberListColumnAsync with an offset of -1 or +1. The handlers
 * recover the option from the sender's inherited BindingContext, so they depend on the template's
 * data context being that option.
 */
using CharitySync.ViewModels;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using System;

namespace CharitySync.Views;

public partial class MemberClassicContentView
{
    /// <summary>
    /// Builds one row of the column visibility editor: a switch, the column label and two move buttons.
    /// </summary>
    private DataTemplate CreateColumnOptionTemplate()
    {
        // The factory runs once per row, so each row gets its own controls and its own handler
        // subscriptions.
        return new DataTemplate(() =>
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection(
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto)),
                Padding = new Thickness(4, 3),
                ColumnSpacing = 8
            };

            var visibilitySwitch = new Switch();
            Grid.SetColumn(visibilitySwitch, 0);
            // Toggled also fires when this binding changes IsToggled, so the view model receives
            // those changes as well as user taps.
            visibilitySwitch.SetBinding(Switch.IsToggledProperty, new Binding("IsVisible", BindingMode.TwoWay));
            visibilitySwitch.Toggled += OnColumnVisibilityChanged;
            SemanticProperties.SetDescription(visibilitySwitch, "Show or hide this column");
            grid.Add(visibilitySwitch);

            var label = new Label
            {
                VerticalTextAlignment = TextAlignment.Center
            };
            Grid.SetColumn(label, 1);
            label.SetBinding(Label.TextProperty, new Binding("Label"));
            label.SetDynamicResource(Label.TextColorProperty, "ThemeTextPrimary");
            grid.Add(label);

            var moveUpButton = new Button
            {
                Text = "↑",
                Style = GetStaticStyle("AppSecondaryButtonStyle")
            };
            Grid.SetColumn(moveUpButton, 2);
            moveUpButton.Clicked += OnMoveColumnUpClicked;
            moveUpButton.SetBinding(Button.CommandParameterProperty, new Binding("."));
            SemanticProperties.SetDescription(moveUpButton, "Move column left");
            grid.Add(moveUpButton);

            var moveDownButton = new Button
            {
                Text = "↓",
                Style = GetStaticStyle("AppSecondaryButtonStyle")
            };
            Grid.SetColumn(moveDownButton, 3);
            moveDownButton.Clicked += OnMoveColumnDownClicked;
            moveDownButton.SetBinding(Button.CommandParameterProperty, new Binding("."));
            SemanticProperties.SetDescription(moveDownButton, "Move column right");
            grid.Add(moveDownButton);

            return grid;
        });
    }

    /// <summary>
    /// Looks up a style in the view's resources, then in the application's resources.
    /// </summary>
    private Style? GetStaticStyle(string key)
    {
        if (Resources.TryGetValue(key, out var localValue) && localValue is Style localStyle)
            return localStyle;

        // The null-conditional plus == true treats a missing Application.Current as not found
        // instead of throwing.
        if (Application.Current?.Resources.TryGetValue(key, out var appValue) == true && appValue is Style appStyle)
            return appStyle;

        return null;
    }

    /// <summary>
    /// Checks or unchecks a column in the visibility editor.
    /// </summary>
    private void OnColumnVisibilityChanged(object? sender, ToggledEventArgs e)
    {
        if (BindingContext is not MemberListViewModel viewModel)
            return;

        // The row's child controls inherit the row item as their BindingContext, so this pattern
        // match yields the option for the tapped row.
        if (sender is not Switch { BindingContext: MemberListColumnOption option })
            return;

        viewModel.SetMemberListColumnVisibility(option, e.Value);
    }

    /// <summary>
    /// Moves the bound column one position left in the configured visibility order.
    /// </summary>
    private void OnMoveColumnUpClicked(object? sender, EventArgs e)
    {
        if (BindingContext is not MemberListViewModel viewModel)
            return;

        if (sender is not Button { BindingContext: MemberListColumnOption option })
            return;

        // The returned task is discarded, so the handler returns before the move finishes.
        _ = viewModel.MoveMemberListColumnAsync(option, -1);
    }

    /// <summary>
    /// Moves the bound column one position right in the configured visibility order.
    /// </summary>
    private void OnMoveColumnDownClicked(object? sender, EventArgs e)
    {
        if (BindingContext is not MemberListViewModel viewModel)
            return;

        if (sender is not Button { BindingContext: MemberListColumnOption option })
            return;

        // The offset +1 moves the option one place later in the order, which the button's
        // description presents as moving right.
        _ = viewModel.MoveMemberListColumnAsync(option, 1);
    }
}
