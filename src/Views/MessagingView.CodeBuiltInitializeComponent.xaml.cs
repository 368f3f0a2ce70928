/*
 * Builds the messaging page in code and binds each control to view-model paths. The channel switch
 * sets IsEmailChannel, and paired IsTextChannel/IsEmailChannel bindings show either the phone or
 * the email sections. Access.CanEdit enables or disables each input. Static helpers build the
 * section labels, the error labels and the triggers that mark the chosen channel.
 */
using CharitySync.Services;
using CharitySync.ViewModels;
using CharitySync.Views.Controls;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;

namespace CharitySync.Views;

public partial class MessagingView : ContentPage
{
    private MessagingView MessagingPage;
    private Picker FromPhoneNumbers;
    private Picker Groups;

    [MemberNotNull(nameof(MessagingPage), nameof(FromPhoneNumbers), nameof(Groups))]
    private void InitializeComponent()
    {
        MessagingPage = this;
        StyleId = "MessagingPage";
        NavigationPage.SetHasBackButton(this, false);
        Title = "Messaging";
        SetDynamicResource(VisualElement.BackgroundColorProperty, "ThemePageBackground");
        Resources.Add("BooleanAndMultiConverter", new BooleanAndMultiConverter());

        var nonEmptyStringConverter = FindConverter("NonEmptyStringConverter");

        var sendToolbarItem = new ToolbarItem { Priority = 0, Order = ToolbarItemOrder.Primary };
        sendToolbarItem.SetBinding(MenuItem.TextProperty, "SendActionText");
        sendToolbarItem.SetBinding(MenuItem.CommandProperty, "SendMessageCommand");
        sendToolbarItem.SetBinding(MenuItem.IsEnabledProperty, "Access.CanEdit");
        ToolbarItems.Add(sendToolbarItem);

        var layoutGrid = new Grid { Padding = new Thickness(10) };
        var scrollView = new ScrollView();

        var cardBorder = new Border
        {
            StrokeThickness = 1,
            Padding = new Thickness(12),
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(8) }
        };
        cardBorder.SetDynamicResource(Border.StrokeProperty, "ThemeBorderBrush");
        cardBorder.SetDynamicResource(VisualElement.BackgroundProperty, "ThemePageBackgroundBrush");

        var contentStack = new VerticalStackLayout { Spacing = 10 };

        var headerLabel = new Label { Text = "Messaging", FontSize = 24, FontAttributes = FontAttributes.Bold };
        headerLabel.SetDynamicResource(Label.TextColorProperty, "ThemeTextPrimary");
        contentStack.Children.Add(headerLabel);

        // Delivery method
        var deliveryStack = new VerticalStackLayout { Spacing = 5, Margin = new Thickness(0, 4, 0, 8) };
        deliveryStack.Children.Add(CreateSectionLabel("Delivery method"));

        var channelBorder = new Border
        {
            Padding = new Thickness(12, 5),
            HorizontalOptions = LayoutOptions.Start,
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(18) }
        };
        channelBorder.SetDynamicResource(Border.StrokeProperty, "ThemeBorderBrush");
        channelBorder.SetDynamicResource(VisualElement.BackgroundProperty, "ThemeSurfaceSubtle");

        var channelStack = new HorizontalStackLayout
        {
            Spacing = 8,
            HorizontalOptions = LayoutOptions.Start,
            VerticalOptions = LayoutOptions.Center
        };

        var textChannelLabel = new Label { Text = "Text", VerticalTextAlignment = TextAlignment.Center };
        textChannelLabel.SetDynamicResource(Label.TextColorProperty, "ThemeTextSecondary");
        textChannelLabel.Triggers.Add(CreateSelectedChannelTrigger("IsTextChannel"));
        channelStack.Children.Add(textChannelLabel);

        var channelSwitch = new Switch
        {
            WidthRequest = 80,
            MinimumWidthRequest = 80,
            MaximumWidthRequest = 80,
            HorizontalOptions = LayoutOptions.Start,
            AutomationId = "Messaging.ChannelToggle"
        };
        channelSwitch.SetBinding(Switch.IsToggledProperty, "IsEmailChannel", BindingMode.TwoWay);
        channelSwitch.SetDynamicResource(Switch.OnColorProperty, "ThemeAccent");
        SemanticProperties.SetDescription(channelSwitch, "Switch between text message and email delivery");
        channelStack.Children.Add(channelSwitch);

        var emailChannelLabel = new Label { Text = "Email", VerticalTextAlignment = TextAlignment.Center };
        emailChannelLabel.SetDynamicResource(Label.TextColorProperty, "ThemeTextSecondary");
        emailChannelLabel.Triggers.Add(CreateSelectedChannelTrigger("IsEmailChannel"));
        channelStack.Children.Add(emailChannelLabel);

        channelBorder.Content = channelStack;
        deliveryStack.Children.Add(channelBorder);
        contentStack.Children.Add(deliveryStack);

        // Read-only notice
        var readOnlyBorder = new Border { Padding = new Thickness(10, 7) };
        readOnlyBorder.SetDynamicResource(Border.StrokeProperty, "ThemeAccent");
        readOnlyBorder.SetDynamicResource(VisualElement.BackgroundProperty, "ThemeSurfaceSubtle");
        readOnlyBorder.SetBinding(VisualElement.IsVisibleProperty, "Access.IsReadOnly");
        var readOnlyLabel = new Label();
        readOnlyLabel.SetBinding(Label.TextProperty, "Access.ReadOnlyMessage");
        readOnlyLabel.SetDynamicResource(Label.TextColorProperty, "ThemeTextPrimary");
        readOnlyBorder.Content = readOnlyLabel;
        contentStack.Children.Add(readOnlyBorder);

        // From phone number (text channel)
        var fromPhoneStack = new VerticalStackLayout { Spacing = 6 };
        fromPhoneStack.SetBinding(VisualElement.IsVisibleProperty, "IsTextChannel");
        fromPhoneStack.Children.Add(CreateSectionLabel("From phone number"));

        FromPhoneNumbers = new Picker { StyleId = "FromPhoneNumbers", ItemDisplayBinding = new Binding("GroupPhoneNumber") };
        FromPhoneNumbers.SetDynamicResource(VisualElement.BackgroundColorProperty, "ThemeSurface");
        FromPhoneNumbers.SetBinding(Picker.ItemsSourceProperty, "GroupPhoneNumbers");
        FromPhoneNumbers.SetBinding(Picker.SelectedItemProperty, "SelectedGroupPhoneNumber", BindingMode.TwoWay);
        FromPhoneNumbers.SelectedIndexChanged += FromPhoneNumbers_SelectedIndexChanged;
        FromPhoneNumbers.SetBinding(VisualElement.IsEnabledProperty, "Access.CanEdit");
        FromPhoneNumbers.SetDynamicResource(Picker.TextColorProperty, "ThemeTextPrimary");
        fromPhoneStack.Children.Add(FromPhoneNumbers);

        fromPhoneStack.Children.Add(CreateErrorLabel("FromPhoneError", nonEmptyStringConverter));
        contentStack.Children.Add(fromPhoneStack);

        // Subject (email channel)
        var subjectStack = new VerticalStackLayout { Spacing = 6 };
        subjectStack.SetBinding(VisualElement.IsVisibleProperty, "IsEmailChannel");
        subjectStack.Children.Add(CreateSectionLabel("Subject"));

        var subjectEntry = new Entry
        {
            Placeholder = "Enter an email subject",
            MaxLength = 200,
            AutomationId = "Messaging.EmailSubject"
        };
        subjectEntry.SetBinding(Entry.TextProperty, "EmailSubject", BindingMode.TwoWay);
        subjectEntry.SetBinding(VisualElement.IsEnabledProperty, "Access.CanEdit");
        subjectEntry.SetDynamicResource(VisualElement.BackgroundColorProperty, "ThemeSurface");
        subjectEntry.SetDynamicResource(Entry.TextColorProperty, "ThemeTextPrimary");
        subjectStack.Children.Add(subjectEntry);

        subjectStack.Children.Add(CreateErrorLabel("EmailSubjectError", nonEmptyStringConverter));
        contentStack.Children.Add(subjectStack);

        // Group
        var groupLabel = CreateSectionLabel("Group");
        groupLabel.Margin = new Thickness(0, 6, 0, 0);
        contentStack.Children.Add(groupLabel);

        Groups = new Picker { StyleId = "Groups", ItemDisplayBinding = new Binding("GroupName") };
        Groups.SetDynamicResource(VisualElement.BackgroundColorProperty, "ThemeSurface");
        Groups.SetBinding(Picker.ItemsSourceProperty, "Groups");
        Groups.SetBinding(Picker.SelectedItemProperty, "SelectedGroup", BindingMode.TwoWay);
        Groups.SelectedIndexChanged += Groups_SelectedIndexChanged;
        Groups.SetBinding(VisualElement.IsEnabledProperty, "Access.CanEdit");
        Groups.SetDynamicResource(Picker.TextColorProperty, "ThemeTextPrimary");
        contentStack.Children.Add(Groups);

        // Message
        contentStack.Children.Add(CreateSectionLabel("Message"));

        var messageEditor = new Editor
        {
            IsSpellCheckEnabled = true,
            MinimumHeightRequest = 200,
            AutomationId = "Messaging.MessageBody"
        };
        messageEditor.SetBinding(Editor.PlaceholderProperty, "MessagePlaceholder");
        messageEditor.SetDynamicResource(VisualElement.BackgroundColorProperty, "ThemeSurface");
        messageEditor.SetBinding(Editor.TextProperty, "MessageText", BindingMode.TwoWay);
        messageEditor.SetBinding(VisualElement.IsEnabledProperty, "Access.CanEdit");
        messageEditor.SetDynamicResource(Editor.TextColorProperty, "ThemeTextPrimary");
        contentStack.Children.Add(messageEditor);

        contentStack.Children.Add(CreateErrorLabel("MessageError", nonEmptyStringConverter));

        // Recipients
        var recipientsLabel = CreateSectionLabel("Recipients");
        recipientsLabel.Margin = new Thickness(0, 6, 0, 0);
        contentStack.Children.Add(recipientsLabel);

        var overrideStack = new HorizontalStackLayout { Spacing = 8 };
        var organizationOverrideSwitch = new Switch { AutomationId = "Messaging.OrganizationOverride" };
        organizationOverrideSwitch.SetBinding(Switch.IsToggledProperty, "UseOrganizationOverride", BindingMode.TwoWay);
        organizationOverrideSwitch.SetBinding(VisualElement.IsEnabledProperty, "Access.CanEdit");
        organizationOverrideSwitch.Toggled += OrganizationOverride_Toggled;
        overrideStack.Children.Add(organizationOverrideSwitch);

        var overrideLabel = new Label
        {
            Text = "Select recipients from the entire organization",
            VerticalOptions = LayoutOptions.Center
        };
        overrideLabel.SetDynamicResource(Label.TextColorProperty, "ThemeTextPrimary");
        overrideStack.Children.Add(overrideLabel);
        contentStack.Children.Add(overrideStack);

        var phoneRecipients = new CollectionView
        {
            AutomationId = "Messaging.PhoneRecipients",
            MaximumHeightRequest = 300,
            SelectionMode = SelectionMode.None
        };
        phoneRecipients.SetBinding(ItemsView.ItemsSourceProperty, "ToPhoneNumbers");
        phoneRecipients.SetBinding(VisualElement.IsVisibleProperty, "IsTextChannel");
        var noPhoneRecipientsLabel = new Label { Text = "No eligible phone recipients were found." };
        noPhoneRecipientsLabel.SetDynamicResource(Label.TextColorProperty, "ThemeTextSecondary");
        phoneRecipients.EmptyView = noPhoneRecipientsLabel;
        phoneRecipients.ItemTemplate = CreatePhoneNumberItemTemplate();
        contentStack.Children.Add(phoneRecipients);

        var emailRecipients = new CollectionView
        {
            AutomationId = "Messaging.EmailRecipients",
            MaximumHeightRequest = 300,
            SelectionMode = SelectionMode.None
        };
        emailRecipients.SetBinding(ItemsView.ItemsSourceProperty, "ToEmailAddresses");
        emailRecipients.SetBinding(VisualElement.IsVisibleProperty, "IsEmailChannel");
        var noEmailRecipientsLabel = new Label
        {
            Text = "No eligible email recipients were found. Add an email address and enable notifications on the People page."
        };
        noEmailRecipientsLabel.SetDynamicResource(Label.TextColorProperty, "ThemeTextSecondary");
        emailRecipients.EmptyView = noEmailRecipientsLabel;
        emailRecipients.ItemTemplate = CreateRecipientTemplate();
        contentStack.Children.Add(emailRecipients);

        var emailPrivacyLabel = new Label
        {
            Text = "Emails are delivered individually so recipients cannot see one another's addresses.",
            FontSize = 12
        };
        emailPrivacyLabel.SetBinding(VisualElement.IsVisibleProperty, "IsEmailChannel");
        emailPrivacyLabel.SetDynamicResource(Label.TextColorProperty, "ThemeTextSecondary");
        contentStack.Children.Add(emailPrivacyLabel);

        contentStack.Children.Add(CreateErrorLabel("RecipientsError", nonEmptyStringConverter));

        var operationStatusView = new OperationStatusView();
        operationStatusView.SetBinding(BindableObject.BindingContextProperty, "OperationStatus");
        contentStack.Children.Add(operationStatusView);

        var busyIndicator = new ActivityIndicator();
        busyIndicator.SetBinding(ActivityIndicator.IsRunningProperty, "IsBusy");
        busyIndicator.SetBinding(VisualElement.IsVisibleProperty, "IsBusy");
        contentStack.Children.Add(busyIndicator);

        cardBorder.Content = contentStack;
        scrollView.Content = cardBorder;
        layoutGrid.Children.Add(scrollView);
        Content = layoutGrid;
    }

    private IValueConverter? FindConverter(string key)
    {
        object? value = null;
        // Page resources are searched first, then application resources; if neither has the key,
        // null is returned and the error labels bind visibility without a converter.
        if (!Resources.TryGetValue(key, out value))
        {
            Application.Current?.Resources.TryGetValue(key, out value);
        }

        return value as IValueConverter;
    }

    private static Label CreateSectionLabel(string text)
    {
        var label = new Label { Text = text, FontAttributes = FontAttributes.Bold };
        label.SetDynamicResource(Label.TextColorProperty, "ThemeTextPrimary");
        return label;
    }

    private static Label CreateErrorLabel(string path, IValueConverter? converter)
    {
        var label = new Label();
        label.SetBinding(Label.TextProperty, path);
        // One path drives both the text and the visibility, so visibility follows the error value
        // through the converter.
        label.SetBinding(VisualElement.IsVisibleProperty, path, converter: converter);
        label.SetDynamicResource(Label.TextColorProperty, "ThemeDanger");
        return label;
    }

    private static DataTrigger CreateSelectedChannelTrigger(string path)
    {
        // When the bound path is true, the label turns bold and uses the primary text color, which
        // marks the chosen channel beside the switch.
        var trigger = new DataTrigger(typeof(Label))
        {
            Binding = new Binding(path),
            Value = "True"
        };
        trigger.Setters.Add(new Setter { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold });
        trigger.Setters.Add(new Setter
        {
            Property = Label.TextColorProperty,
            Value = new Microsoft.Maui.Controls.Internals.DynamicResource("ThemeTextPrimary")
        });
        return trigger;
    }
}
