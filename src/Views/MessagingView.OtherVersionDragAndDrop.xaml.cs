using CharitySync.Data.Entities;
using CharitySync.Services;
using CharitySync.ViewModels;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Controls.Shapes;
using System.ComponentModel;

namespace CharitySync.Views;

/// <summary>
/// Messaging view for creating and sending email campaigns.
/// </summary>
public partial class MessagingView : ContentPage
{
    #region Fields

    private readonly DistinctEmailAddressesEntity? _distinctEmailAddressesEntity;

    private readonly MessagingViewModel _viewModel;

    private DropTargetReceiver? _dropReceiver;

    #endregion Fields

    #region Constructors

    /// <summary>
    /// Initializes a new instance of the <see cref="MessagingView"/> class.
    /// </summary>
    /// <param name="viewModel">The view model for messaging operations.</param>
    /// <param name="searchService">The search service for database queries.</param>
    /// <param name="logger">The logger instance for recording messaging view events and diagnostics.</param>
    public MessagingView(
      MessagingViewModel viewModel,
      ISearchService searchService,
      ILogger<MessagingView> logger)
    {
        _viewModel = viewModel;
        BindingContext = _viewModel;

        InitializeComponent();

        var provider = new SearchSuggestionsProvider(searchService);
        AddressBookSearchBar.SetSuggestionsProvider(provider);

        SetupDragAndDrop();
    }

    #endregion Constructors

    /// <summary>
    /// Sets up drag and drop support for moving contacts between lists.
    /// </summary>
    private void SetupDragAndDrop()
    {
        if (_viewModel == null)
        {
            return;
        }

        _dropReceiver = new DropTargetReceiver(AddressBookSearchBar);

#if WINDOWS
        _dropReceiver.OnDragIn = () =>
        {
        };

        _dropReceiver.OnDragOut = () =>
        {
        };

        _dropReceiver.AttachToContentAsync();
#endif
    }

    /// <summary>
    /// Builds the UI components for a single contact in the collection view.
    /// </summary>
    private object LoadDataTemplate()
    {
        #region Dynamic
        #region Is Selected CheckBox

        var isSelectedCheckBox = new CheckBox
        {
            VerticalOptions = LayoutOptions.Center
        };

        Grid.SetColumn( isSelectedCheckBox, 0 );

        isSelectedCheckBox.SetBinding(
            CheckBox.IsCheckedProperty,
            new Binding(
                nameof( DistinctEmailAddressesEntity.IsSelected ),
                BindingMode.TwoWay ) );

        // Use MultiBinding for enabled state
        isSelectedCheckBox.SetBinding(
            IsEnabledProperty,
            new MultiBinding
            {
                Converter = ( IMultiValueConverter )Resources[ "BooleanAndMultiConverter" ],

                Bindings =
                {
                    new Binding( nameof( DistinctEmailAddressesEntity.IsNotificationEligible ) ),

                    new Binding(
                        "Access.CanEdit",
                        source: new RelativeBindingSource(
                            RelativeBindingSourceMode.FindAncestorBindingContext,
                            typeof( MessagingViewModel ) ) )
                }
            } );

        #endregion Is Selected CheckBox
        #region Contact Information

        // Display Name
        var displayNameLabel = new Label
        {
            FontAttributes = FontAttributes.Bold
        };

        displayNameLabel.SetBinding(
            Label.TextProperty,
            new Binding( nameof( DistinctEmailAddressesEntity.DisplayName ) ) );

        displayNameLabel.SetDynamicResource( Label.TextColorProperty, "ThemeTextPrimary" );

        // Email Address
        var emailAddressLabel = new Label
        {
            LineBreakMode = LineBreakMode.TailTruncation
        };

        emailAddressLabel.SetBinding(
            Label.TextProperty,
            new Binding( nameof( DistinctEmailAddressesEntity.EmailAddress ) ) );

        emailAddressLabel.SetDynamicResource( Label.TextColorProperty, "ThemeTextPrimary" );

        var contactInformationStack = new VerticalStackLayout
        {
            Spacing = 1,

            Children =
            {
                displayNameLabel,
                emailAddressLabel
            }
        };

        Grid.SetColumn( contactInformationStack, 1 );

        #endregion Contact Information
        #region Notification Status Label

        var notificationStatusLabel = new Label
        {
            VerticalOptions = LayoutOptions.Center,
            HorizontalTextAlignment = TextAlignment.End
        };

        Grid.SetColumn( notificationStatusLabel, 2 );

        notificationStatusLabel.SetBinding(
            Label.TextProperty,
            new Binding( nameof( DistinctEmailAddressesEntity.NotificationStatus ) ) );

        notificationStatusLabel.SetDynamicResource( Label.TextColorProperty, "ThemeTextSecondary" );

        #endregion Notification Status Label
        #region Grid

        return new Grid
        {
            ColumnSpacing = 8,
            ColumnDefinitions =
            {
                new ColumnDefinition( GridLength.Auto ),
                new ColumnDefinition( GridLength.Star ),
                new ColumnDefinition( GridLength.Auto )
            },
            Padding = new Thickness( 0, 5 ),

            Children =
            {
                isSelectedCheckBox,
                contactInformationStack,
                notificationStatusLabel
            }
        };

        #endregion Grid
        #endregion Dynamic
    }
}
