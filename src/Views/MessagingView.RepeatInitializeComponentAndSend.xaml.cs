/*
 * Builds the messaging page in code, binding its inputs to the view model and showing the text or
 * email sections by the chosen channel; most inputs are enabled only when Access.CanEdit is true.
 * Appearing loads data and disappearing stops SignalR.
 */
using System;
using CharitySync.Data.Entities;
using CharitySync.ViewModels;
using CommunityToolkit.Maui.Converters;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace CharitySync.Views;

public partial class MessagingView : ContentPage
{
    private void InitializeComponent()
    {
        var sendItem = new ToolbarItem();
        sendItem.SetBinding(MenuItem.TextProperty, nameof(MessagingViewModel.SendActionText));
        sendItem.SetBinding(MenuItem.CommandProperty, nameof(MessagingViewModel.SendMessageCommand));
        sendItem.SetBinding(MenuItem.IsEnabledProperty, "Access.CanEdit");
        ToolbarItems.Add(sendItem);

        var textRadio = new RadioButton { Content = "Text", GroupName = "Channel" };
        textRadio.SetBinding(RadioButton.IsCheckedProperty, nameof(MessagingViewModel.IsTextChannel), BindingMode.TwoWay);

        var emailRadio = new RadioButton { Content = "Email", GroupName = "Channel" };
        emailRadio.SetBinding(RadioButton.IsCheckedProperty, nameof(MessagingViewModel.IsEmailChannel), BindingMode.TwoWay);

        var channelRow = new HorizontalStackLayout { Spacing = 12 };
        channelRow.Children.Add(textRadio);
        channelRow.Children.Add(emailRadio);

        var readOnlyLabel = new Label { TextColor = Colors.OrangeRed };
        readOnlyLabel.SetBinding(VisualElement.IsVisibleProperty, "Access.IsReadOnly");
        readOnlyLabel.SetBinding(Label.TextProperty, "Access.ReadOnlyMessage");

        var fromPhonePicker = new Picker
        {
            Title = "From",
            ItemDisplayBinding = new Binding(nameof(GroupPhoneNumberEntity.GroupPhoneNumber))
        };
        fromPhonePicker.SetBinding(Picker.ItemsSourceProperty, nameof(MessagingViewModel.GroupPhoneNumbers));
        fromPhonePicker.SetBinding(Picker.SelectedItemProperty, nameof(MessagingViewModel.SelectedGroupPhoneNumber), BindingMode.TwoWay);
        fromPhonePicker.SetBinding(VisualElement.IsEnabledProperty, "Access.CanEdit");

        var phoneSection = new VerticalStackLayout { Spacing = 4 };
        phoneSection.SetBinding(VisualElement.IsVisibleProperty, nameof(MessagingViewModel.IsTextChannel));
        phoneSection.Children.Add(fromPhonePicker);
        phoneSection.Children.Add(CreateErrorLabel(nameof(MessagingViewModel.FromPhoneError)));

        var subjectEntry = new Entry { Placeholder = "Subject" };
        subjectEntry.SetBinding(Entry.TextProperty, nameof(MessagingViewModel.EmailSubject), BindingMode.TwoWay);
        subjectEntry.SetBinding(VisualElement.IsEnabledProperty, "Access.CanEdit");

        var subjectSection = new VerticalStackLayout { Spacing = 4 };
        subjectSection.SetBinding(VisualElement.IsVisibleProperty, nameof(MessagingViewModel.IsEmailChannel));
        subjectSection.Children.Add(subjectEntry);
        subjectSection.Children.Add(CreateErrorLabel(nameof(MessagingViewModel.EmailSubjectError)));

        Groups = new Picker
        {
            Title = "Group",
            ItemDisplayBinding = new Binding(nameof(GroupEntity.GroupName))
        };
        Groups.SetBinding(Picker.ItemsSourceProperty, nameof(MessagingViewModel.Groups));
        Groups.SetBinding(Picker.SelectedItemProperty, nameof(MessagingViewModel.SelectedGroup), BindingMode.TwoWay);
        Groups.SetBinding(VisualElement.IsEnabledProperty, "Access.CanEdit");

        var messageEditor = new Editor { AutoSize = EditorAutoSizeOption.TextChanges, HeightRequest = 160 };
        messageEditor.SetBinding(Editor.PlaceholderProperty, nameof(MessagingViewModel.MessagePlaceholder));
        messageEditor.SetBinding(Editor.TextProperty, nameof(MessagingViewModel.MessageText), BindingMode.TwoWay);
        messageEditor.SetBinding(VisualElement.IsEnabledProperty, "Access.CanEdit");

        var overrideCheckBox = new CheckBox();
        overrideCheckBox.SetBinding(CheckBox.IsCheckedProperty, nameof(MessagingViewModel.UseOrganizationOverride), BindingMode.TwoWay);
        overrideCheckBox.SetBinding(VisualElement.IsEnabledProperty, "Access.CanEdit");

        var overrideRow = new HorizontalStackLayout { Spacing = 6 };
        overrideRow.Children.Add(overrideCheckBox);
        overrideRow.Children.Add(new Label { Text = "Use organization override", VerticalOptions = LayoutOptions.Center });

        var phoneRecipients = new CollectionView();
        phoneRecipients.SetBinding(ItemsView.ItemsSourceProperty, nameof(MessagingViewModel.ToPhoneNumbers));
        phoneRecipients.SetBinding(VisualElement.IsVisibleProperty, nameof(MessagingViewModel.IsTextChannel));

        var emailRecipients = new CollectionView();
        emailRecipients.SetBinding(ItemsView.ItemsSourceProperty, nameof(MessagingViewModel.ToEmailAddresses));
        emailRecipients.SetBinding(VisualElement.IsVisibleProperty, nameof(MessagingViewModel.IsEmailChannel));

        var layout = new VerticalStackLayout { Padding = 16, Spacing = 10 };
        layout.Children.Add(channelRow);
        layout.Children.Add(readOnlyLabel);
        layout.Children.Add(phoneSection);
        layout.Children.Add(subjectSection);
        layout.Children.Add(Groups);
        layout.Children.Add(messageEditor);
        layout.Children.Add(CreateErrorLabel(nameof(MessagingViewModel.MessageError)));
        layout.Children.Add(overrideRow);
        layout.Children.Add(phoneRecipients);
        layout.Children.Add(emailRecipients);

        Content = new ScrollView { Content = layout };
    }

    private static Label CreateErrorLabel(string path)
    {
        var label = new Label { TextColor = Colors.Red, FontSize = 12 };
        label.SetBinding(Label.TextProperty, path);
        // Hides the label whenever the bound error is null or empty.
        label.SetBinding(VisualElement.IsVisibleProperty, new Binding(path, converter: new IsStringNotNullOrEmptyConverter()));
        return label;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        // Without a MessagingViewModel context, nothing loads.
        if (BindingContext is MessagingViewModel vm)
            await vm.LoadOnAppearingAsync();
    }

    protected override async void OnDisappearing()
    {
        base.OnDisappearing();
        if (BindingContext is MessagingViewModel vm)
            await vm.StopSignalRAsync();
    }

    private async void OnSendClicked(object sender, EventArgs e)
    {
        // Runs the toolbar's send command with a null parameter.
        if (BindingContext is MessagingViewModel vm)
            await vm.SendMessageCommand.ExecuteAsync(null);

    }
}
