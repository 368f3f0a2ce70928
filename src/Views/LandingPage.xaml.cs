/*
 * Builds a home screen that offers the same list of pages in two views: a rotating wheel of round
 * image buttons, or category sections of task cards with favorites and a most-used row. Both views
 * are rebuilt from the static task table, filtered by the shell's access check, when the page is
 * created, when it appears and when a selected-organization message arrives. The chosen view and
 * the favorite routes are stored in Preferences under keys that include the current member id.
 * Wheel geometry depends on measured size: OnWheelSizeChanged records the center and sets
 * `_wheelMeasured`, and only after that can the radius, positions and hub color be computed. Pan
 * and pointer gestures both change `_currentRotation` and then re-run the layout and hub-color
 * steps.
 */
using CharitySync.Services;
using CharitySync.Messages;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Devices;
using CommunityToolkit.Mvvm.Messaging;

namespace CharitySync.Views;

public partial class LandingPage : ContentPage
{
    /// <summary>
    /// Layout that holds the wheel buttons; its measured width and height give the rotation center.
    /// </summary>
    private readonly AbsoluteLayout _wheel;
    private readonly AbsoluteLayout _wheelContainer;
    private readonly Border _wheelBackground;
    /// <summary>
    /// Supplies the current member id, which scopes the preference keys and the most-used lookup.
    /// </summary>
    private readonly AuthService _auth;
    private readonly IPageUsageService _pageUsage;
    /// <summary>
    /// True when the card view is shown instead of the wheel; loaded from Preferences in the
    /// constructor.
    /// </summary>
    private bool _showTaskCards;
    /// <summary>
    /// Column count used for the last card build (1, 2 or 3), kept so that resizes only rebuild
    /// when a width breakpoint is crossed.
    /// </summary>
    private int _taskCardColumns;

    // Dynamic sizing based on device idiom
    private double _radius = 120.0 * 2.0;  // 240
    /// <summary>
    /// Wheel button containers in the same order as the wheel's children; the layout and hue steps
    /// use the index in this list to place each item.
    /// </summary>
    private readonly List<View> _items = new();
    /// <summary>
    /// Wheel center in device-independent units, set from the wheel's measured size and used as the
    /// origin for positions and pointer angles.
    /// </summary>
    private double _centerX;
    private double _centerY;
    // Default fallback size; will be overridden per-device in ConfigureScaleForDevice()
    private double _itemSize = 117; // diameter of each wheel button (phones use smaller)
    private double _imageSize = 102; // inner image diameter for glassy effect
    private double _cornerRadiusFrame = 58.5; // roundness of outer frame
    private double _cornerRadiusImage = 54; // roundness of inner image
    private double _buttonMargin = 7.5; // padding between frame and image
    /// <summary>
    /// Stays false until the wheel has a positive size; radius, layout and hue updates return early
    /// before then, because the center would still be zero.
    /// </summary>
    private bool _wheelMeasured;
    /// <summary>
    /// Wheel rotation in degrees, added to each item's base angle; positive values turn the wheel
    /// clockwise on screen because screen Y grows downward.
    /// </summary>
    private double _currentRotation = 0;
    private double _startAngle = 0;
    /// <summary>
    /// PanUpdated reports TotalX measured from the start of the gesture, so the previous total is
    /// kept to turn it into a per-event delta.
    /// </summary>
    private double _lastPanTotalX = 0;
    /// <summary>
    /// Pointer angle from the last move, in degrees from -180 to 180, used to find how far the
    /// pointer turned since then.
    /// </summary>
    private double _lastPointerAngle = 0;
    /// <summary>
    /// Set while a pointer drag is in progress so pan events do not rotate the wheel a second time
    /// for the same motion.
    /// </summary>
    private bool _pointerDragging;
    private double _hubSize = 200;

    /// <summary>
    /// One home entry. Route is the key for access checks, navigation, favorites and usage lookups,
    /// and Category picks the card section.
    /// </summary>
    private sealed record HomeTask(
        string Title,
        string Description,
        string Category,
        string Icon,
        string Route);

    /// <summary>
    /// Order matters: it sets the wheel order and, through first appearance, the order of the
    /// category sections. Each route occurs once, which the route-keyed dictionary in
    /// BuildMostUsedCards needs.
    /// </summary>
    private static readonly HomeTask[] _homeTasks =
    [
        new("People", "Find and maintain people and household information.", "People & communication", "person.png", "MemberView"),
        new("Messaging", "Send group and organization communications.", "People & communication", "message.png", "MessagingView"),
        new("Income", "Record donations and other incoming funds.", "Finance", "income.png", "IncomeView"),
        new("Budget", "Plan and monitor the organization budget.", "Finance", "budget.png", "BudgetView"),
        new("Expenses", "Record and review organization spending.", "Finance", "expense.png", "ExpensesView"),
        new("Account information", "Manage bank accounts and statements.", "Finance", "bank_info.png", "BankAccountView"),
        new("Financial reports", "Review financial activity and summaries.", "Finance", "reports.png", "FinancialReportsView"),
        new("Attendance", "Take attendance for meetings and programs.", "Meetings & programs", "attendance.png", "AttendanceView"),
        new("Check-in", "Use today's QR code to attest that you are present.", "Meetings & programs", "attendance.png", "SelfCheckInView"),
        new("Minutes", "Write and review meeting minutes.", "Meetings & programs", "minutes.png", "MinutesPage"),
        new("Training", "Manage training sessions and attendance.", "Meetings & programs", "training.png", "TrainingView"),
        new("Events", "Manage the organization calendar.", "Operations", "event.png", "EventsCalendarView"),
        new("Bylaws", "Review organization bylaws.", "Operations", "bylaws.png", "BylawsPage"),
        new("Maintenance", "Track facility and maintenance work.", "Operations", "maintenance.png", "MaintenanceView"),
        new("Data administration", "Inspect data, diagnostics, and synchronization.", "Administration", "admin.png", "AdminDataExplorerView"),
        new("Organization administration", "Manage roles, access, groups, and reference data.", "Administration", "organization.png", "OrganizationAccessView"),
        new("Activity & restore", "Review changes, backups, and restoration activity.", "Administration", "reports.png", "ChangeHistoryView"),
        new("My profile", "Review and update your CharitySync profile.", "Account", "person.png", "UserDetailsView"),
        new("Appearance", "Choose the theme, sizing, and page layout.", "Account", "appearance_matched.png", "AppearanceView"),
        new("Privacy & data", "Manage privacy choices and your account data.", "Account", "admin.png", "PrivacyView"),
        new("About & updates", "Review the installed version and available updates.", "Account", "admin.png", "AboutUpdatesView")
    ];

    public LandingPage(AuthService auth, IPageUsageService pageUsage)
    {
        _auth = auth;
        _pageUsage = pageUsage;
        // Must run before the FindByName calls, which can only find elements that the XAML has
        // already created.
        InitializeComponent();

        _wheel = this.FindByName<AbsoluteLayout>("Wheel")!;
        _wheelContainer = this.FindByName<AbsoluteLayout>("WheelContainer")!;
        _wheelBackground = this.FindByName<Border>("WheelBackground")!;
        // Adjust sizes for devices with small resolution (phones / tablets).
        ConfigureScaleForDevice();
        
        // Configure wheel background as Hub (wider)
        AbsoluteLayout.SetLayoutBounds(_wheelBackground, new Rect(0.5, 0.5, _hubSize, _hubSize));
        // Position is proportional, so (0.5, 0.5) centers the hub, while width and height stay
        // absolute units.
        AbsoluteLayout.SetLayoutFlags(_wheelBackground, AbsoluteLayoutFlags.PositionProportional);
        // Half the size as corner radius turns the rounded rectangle into a circle; nothing
        // changes if the XAML gives another shape.
        if (_wheelBackground.StrokeShape is RoundRectangle hubShape)
            hubShape.CornerRadius = (float)(_hubSize / 2); // circular hub

        // Hooked before the items are created so the first measured size lays them out;
        // CreateWheelItems itself can only place items once a size is known.
        _wheel.SizeChanged += OnWheelSizeChanged;

        CreateWheelItems();

        // Gesture: pan to rotate
        var pan = new PanGestureRecognizer();
        pan.PanUpdated += OnPanUpdated;
        _wheel.GestureRecognizers.Add(pan);

        var pointer = new PointerGestureRecognizer();
        pointer.PointerPressed += OnWheelPointerPressed;
        pointer.PointerMoved += OnWheelPointerMoved;
        pointer.PointerReleased += OnWheelPointerReleased;
        _wheel.GestureRecognizers.Add(pointer);

        // Resizes only trigger a rebuild when the column breakpoint changes, not on every width
        // change.
        TaskCardsContainer.SizeChanged += (_, _) => RebuildTaskCardsIfColumnCountChanged();
        _showTaskCards = Preferences.Default.Get(LayoutPreferenceKey, defaultValue: true);
        ApplyLayoutMode();
        // WeakReferenceMessenger keeps only a weak reference to the page; the refresh is
        // dispatched because the message may arrive off the UI thread.
        WeakReferenceMessenger.Default.Register<SelectedOrganizationChangedMessage>(this, (_, _) =>
            Dispatcher.Dispatch(RefreshHomeForAccess));
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Rebuilds both views on every appearance so that access changes made elsewhere are
        // reflected, then restores the saved view choice.
        RefreshHomeForAccess();
        ApplyLayoutMode();
    }

    internal void RefreshHomeForAccess()
    {
        CreateWheelItems();
        BuildTaskCards();
    }

    /// <summary>
    /// Scopes preferences per member; with no signed-in member all state is shared under
    /// "anonymous".
    /// </summary>
    private string UserPreferenceSuffix =>
        _auth.GetCurrentMemberId() ?? "anonymous";

    private string LayoutPreferenceKey =>
        $"home.useTaskCards.{UserPreferenceSuffix}";

    private string FavoritesPreferenceKey =>
        $"home.favorites.{UserPreferenceSuffix}";

    private void OnWheelModeClicked(object sender, EventArgs e) =>
        SetLayoutMode(showTaskCards: false);

    private void OnTaskModeClicked(object sender, EventArgs e) =>
        SetLayoutMode(showTaskCards: true);

    private void SetLayoutMode(bool showTaskCards)
    {
        _showTaskCards = showTaskCards;
        // Saved under the member-scoped key, so each member keeps their own view choice.
        Preferences.Default.Set(LayoutPreferenceKey, showTaskCards);
        ApplyLayoutMode();
        // Cards are rebuilt on switch because they may have been built while hidden, at a width
        // that no longer matches.
        if (showTaskCards)
            BuildTaskCards();
    }

    private void ApplyLayoutMode()
    {
        WheelContainer.IsVisible = !_showTaskCards;
        TaskCardsContainer.IsVisible = _showTaskCards;
        ApplyLayoutChoiceStyle(WheelModeButton, !_showTaskCards);
        ApplyLayoutChoiceStyle(TaskModeButton, _showTaskCards);
    }

    /// <summary>
    /// Dynamic resources keep the button colors in step when the theme's resource values change;
    /// the selected button gets accent colors and no border.
    /// </summary>
    private static void ApplyLayoutChoiceStyle(Button button, bool selected)
    {
        button.Opacity = 1;
        button.BorderWidth = selected ? 0 : 1;
        button.SetDynamicResource(Button.BackgroundColorProperty, selected ? "ThemeAccent" : "ThemeSurfaceSubtle");
        button.SetDynamicResource(Button.TextColorProperty, selected ? "ThemeAccentText" : "ThemeTextPrimary");
        button.SetDynamicResource(Button.BorderColorProperty, selected ? "ThemeAccent" : "ThemeBorder");
    }

    private void RebuildTaskCardsIfColumnCountChanged()
    {
        // Skipped while the cards are hidden or before the container has a measured width, since
        // no useful column count can be computed yet.
        if (!_showTaskCards || TaskCardsContainer.Width <= 0)
            return;

        // Same breakpoints as BuildTaskCards: for example 900 wide gives 2 columns and 1200 gives
        // 3.
        int columns = TaskCardsContainer.Width < 700 ? 1 : TaskCardsContainer.Width < 1100 ? 2 : 3;
        if (columns != _taskCardColumns)
            BuildTaskCards();
    }

    private void BuildTaskCards()
    {
        // Before the container is measured its Width is not positive, so the page width is used to
        // choose the starting column count.
        double width = TaskCardsContainer.Width > 0 ? TaskCardsContainer.Width : this.Width;
        _taskCardColumns = width < 700 ? 1 : width < 1100 ? 2 : 3;
        var favoriteRoutes = ReadRouteSet(FavoritesPreferenceKey);
        // Filtered once here and passed to BuildMostUsedCards, so both card areas show the same
        // permitted pages.
        var available = _homeTasks
            .Where(task => HasAccessForRoute(task.Route))
            .ToArray();

        TaskCategorySections.Children.Clear();
        // Categories come from the full table, not the filtered list, so sections keep the table's
        // order even when some categories end up empty and are skipped.
        foreach (var category in _homeTasks.Select(task => task.Category).Distinct(StringComparer.Ordinal))
        {
            // Descending on a bool puts favorites (true) first; within each group titles sort
            // alphabetically without regard to case.
            var pages = available
                .Where(task => string.Equals(task.Category, category, StringComparison.Ordinal))
                .OrderByDescending(task => favoriteRoutes.Contains(task.Route))
                .ThenBy(task => task.Title, StringComparer.CurrentCultureIgnoreCase)
                .ToArray();
            if (pages.Length == 0)
                continue;

            var section = new VerticalStackLayout { Spacing = 8 };
            var heading = new Label
            {
                Text = category,
                FontSize = 18,
                FontAttributes = FontAttributes.Bold
            };
            heading.SetDynamicResource(Label.TextColorProperty, "ThemeTextPrimary");
            section.Children.Add(heading);

            var grid = new Grid { ColumnSpacing = 12, RowSpacing = 12 };
            for (int i = 0; i < _taskCardColumns; i++)
                grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));

            for (int i = 0; i < pages.Length; i++)
            {
                var task = pages[i];
                // Fills rows left to right: with 2 columns the sixth card (i = 5) goes to column
                // 1, row 2.
                grid.Add(CreateTaskCard(task, favoriteRoutes.Contains(task.Route)), i % _taskCardColumns, i / _taskCardColumns);
            }

            section.Children.Add(grid);
            TaskCategorySections.Children.Add(section);
        }

        // The most-used row reuses the column count and favorites chosen above, so it must run
        // after them.
        BuildMostUsedCards(available, favoriteRoutes);
    }

    private Border CreateTaskCard(HomeTask task, bool isFavorite)
    {
        var icon = new Microsoft.Maui.Controls.Image
        {
            Source = task.Icon,
            WidthRequest = 42,
            HeightRequest = 42,
            Aspect = Aspect.AspectFit
        };
        var title = new Label { Text = task.Title, FontSize = 17, FontAttributes = FontAttributes.Bold };
        title.SetDynamicResource(Label.TextColorProperty, "ThemeTextPrimary");
        var description = new Label { Text = task.Description, FontSize = 12 };
        description.SetDynamicResource(Label.TextColorProperty, "ThemeTextSecondary");
        description.LineBreakMode = LineBreakMode.WordWrap;
        var category = new Label { Text = task.Category.ToUpperInvariant(), FontSize = 10, FontAttributes = FontAttributes.Bold };
        category.SetDynamicResource(Label.TextColorProperty, "ThemeAccent");
        var favoriteButton = new Button
        {
            Text = isFavorite ? "★" : "☆",
            FontSize = 20,
            Padding = 4,
            BackgroundColor = Colors.Transparent,
            CommandParameter = task.Route
        };
        SemanticProperties.SetDescription(favoriteButton, isFavorite
            ? $"Remove {task.Title} from favorites"
            : $"Add {task.Title} to favorites");
        // Pressing the star rebuilds all cards through OnFavoriteClicked, which gives fresh
        // buttons with the new state and description.
        favoriteButton.Clicked += OnFavoriteClicked;

        var textStack = new VerticalStackLayout { Spacing = 3 };
        textStack.Children.Add(category);
        textStack.Children.Add(title);
        textStack.Children.Add(description);

        var grid = new Grid();
        // Fixed 52-unit icon column, a star column for the text, and an auto column sized to the
        // favorite button.
        grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(52)));
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        grid.ColumnSpacing = 8;
        grid.Add(icon, 0, 0);
        grid.Add(textStack, 1, 0);
        grid.Add(favoriteButton, 2, 0);

        var border = new Border
        {
            Content = grid,
            Padding = 14,
            MinimumHeightRequest = 112
        };
        border.StrokeShape = new RoundRectangle { CornerRadius = 10 };
        border.SetDynamicResource(VisualElement.BackgroundColorProperty, "ThemeSurface");
        border.SetDynamicResource(Border.StrokeProperty, "ThemeBorderBrush");
        SemanticProperties.SetDescription(border, $"Open {task.Title}. {task.Description}");
        var tap = new TapGestureRecognizer();
        // Tapping anywhere on the card opens the page; errors are handled inside
        // NavigateToTaskAsync.
        tap.Tapped += async (_, _) => await NavigateToTaskAsync(task);
        border.GestureRecognizers.Add(tap);
        return border;
    }

    private void OnFavoriteClicked(object sender, EventArgs e)
    {
        if (sender is not Button { CommandParameter: string route })
            return;

        var favorites = ReadRouteSet(FavoritesPreferenceKey);
        // HashSet.Add returns false when the route is already present, so one press adds a route
        // and the next removes it, giving a toggle.
        if (!favorites.Add(route))
            favorites.Remove(route);
        // Stored as one pipe-separated string; ReadRoutes splits it back using the same separator.
        Preferences.Default.Set(FavoritesPreferenceKey, string.Join('|', favorites));
        BuildTaskCards();
    }

    private void BuildMostUsedCards(
        IReadOnlyCollection<HomeTask> available,
        IReadOnlySet<string> favoriteRoutes)
    {
        MostUsedCardsGrid.Children.Clear();
        MostUsedCardsGrid.RowDefinitions.Clear();
        MostUsedCardsGrid.ColumnDefinitions.Clear();

        // The grid is cleared and rebuilt each time so earlier rows and columns do not pile up
        // across rebuilds.
        int columns = Math.Min(_taskCardColumns, 3);
        for (int i = 0; i < columns; i++)
            MostUsedCardsGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));

        // Case-insensitive lookup, matching how favorites are read, so stored usage routes that
        // differ only in case still match.
        var byRoute = available.ToDictionary(task => task.Route, StringComparer.OrdinalIgnoreCase);
        string? memberId = _auth.GetCurrentMemberId();
        // Without a member id no usage is looked up and the section is hidden; otherwise at most
        // three routes are requested.
        var mostUsedRoutes = string.IsNullOrWhiteSpace(memberId)
            ? Array.Empty<string>()
            : _pageUsage.GetMostUsedRoutes(memberId, 3);
        // Routes the member can no longer access, or that are not in the table, are dropped, so
        // fewer than three cards may be shown.
        var mostUsed = mostUsedRoutes
            .Where(byRoute.ContainsKey)
            .Select(route => byRoute[route])
            .ToArray();

        for (int i = 0; i < mostUsed.Length; i++)
        {
            MostUsedCardsGrid.Add(
                CreateTaskCard(mostUsed[i], favoriteRoutes.Contains(mostUsed[i].Route)),
                i % columns,
                i / columns);
        }

        // The section is shown only when at least one card was added.
        MostUsedSection.IsVisible = mostUsed.Length > 0;
    }

    private async Task NavigateToTaskAsync(HomeTask task)
    {
        // Navigation exceptions are caught here so an async tap handler does not let them escape.
        try
        {
            await NavigateToRouteAsync(task.Route);
        }
        catch (Exception)
        {
        }
    }

    private static Task NavigateToRouteAsync(string route)
    {
        // Only "PrivacyView" is navigated as a relative route that is pushed onto the stack; every
        // other route gets the "///" prefix, which makes Shell navigate to an absolute route and
        // replaces the current stack.
        bool isRegistered = string.Equals(route, "PrivacyView", StringComparison.Ordinal);
        return Shell.Current.GoToAsync(isRegistered ? route : $"///{route}");
    }

    private static HashSet<string> ReadRouteSet(string key)
    {
        // Case-insensitive, so "memberview" and "MemberView" count as one favorite.
        return new HashSet<string>(ReadRoutes(key), StringComparer.OrdinalIgnoreCase);
    }

    private static IEnumerable<string> ReadRoutes(string key)
    {
        // An unset key yields the empty default, which splits to no routes; empty and padded
        // segments are removed or trimmed.
        return Preferences.Default.Get(key, string.Empty)
            .Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    private void ConfigureScaleForDevice()
    {
        // Optimize scale based on typical phone resolution (e.g., 1080p).
        // Button diameter `_itemSize` must be > `_imageSize` (inner image).
        if (DeviceInfo.Idiom == DeviceIdiom.Phone)
        {
            // Phones tend to have small screens; keep a relatively smaller wheel.
            _itemSize = 58.5; // diameter per button
            // The phone branch returns before `_radius` is assigned; on every device
            // UpdateWheelRadius later replaces it with a value computed from the measured size.
            _imageSize = 51; // inner image (smaller)
            _cornerRadiusFrame = _itemSize / 2; // circular
            _cornerRadiusImage = _imageSize / 2;
            // Margin on each side keeps the inner image centered within the frame.
            _buttonMargin = 3.75; // ((itemSize - width)/2) = ((58.5 - 51)/2) = 3.75
            _hubSize = 150; // Smaller mid-circle for phones
            return;
        }

        _itemSize = 117; // original desktop/tablet size
        _imageSize = 102;
        _cornerRadiusFrame = 58.5;
        _cornerRadiusImage = 54;
        _buttonMargin = 7.5; // ((117 - 102)/2) = 7.5
        _hubSize = 200;
        _radius = 240;
    }

    private void OnWheelSizeChanged(object? sender, EventArgs e)
    {
        // Uses current measured wheel bounds for new positions.
        if (_wheel.Width <= 0 || _wheel.Height <= 0) return;
        // The center is half the measured size, for example (400, 300) for an 800 by 600 wheel.
        _wheelMeasured = true;
        _centerX = _wheel.Width / 2;
        _centerY = _wheel.Height / 2;
        UpdateWheelRadius();
        LayoutItems();
        UpdateWheelBackgroundHue();
    }

    private static bool AppImageExists(string fileName)
    {
        try
        {
            // Opens the packaged file only to see whether it exists; any failure counts as
            // missing. The result only affects the button's AutomationId.
            using var stream = FileSystem.OpenAppPackageFileAsync(fileName).GetAwaiter().GetResult();
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static string ToTooltip(string fileName, int index)
    {
        try
        {
            var name = System.IO.Path.GetFileNameWithoutExtension(fileName).Replace('_', ' ');
            name = System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(name);
            return string.IsNullOrWhiteSpace(name) ? $"Item {index + 1}" : name;
        }
        catch { return $"Item {index + 1}"; }
    }

    private static bool HasAccessForRoute(string route)
    {
        var appShell = Shell.Current as AppShell;
        // False when the current shell is not an AppShell, so no pages are offered until that
        // shell is active.
        return appShell?.CanAccessRoute(route) == true;
    }

    private void CreateWheelItems()
    {
        // Both the view children and `_items` are cleared together so the list stays matched to
        // what is on screen.
        _wheel.Children.Clear();
        _items.Clear();
        var available = _homeTasks.Where(task => HasAccessForRoute(task.Route)).ToArray();
        int n = available.Length;
        for (int i = 0; i < n; i++)
        {
            var task = available[i];
            string file = task.Icon;
            bool exists = AppImageExists(file);
            var src = ImageSource.FromFile(file);
            var tooltip = task.Title;
            var route = task.Route;
            // Hues spread evenly around the color circle by position: with 4 items they are 0,
            // 0.25, 0.5 and 0.75.
            var huePaint = Color.FromHsla((double)i / n, 0.55, 0.35, 1.0);

            var container = new Grid
            {
                WidthRequest = _itemSize,
                HeightRequest = _itemSize,
            };

            // Highlight frame (colored border/background)
            var frame = new Border
            {
                BackgroundColor = huePaint,
                StrokeThickness = 0,
                StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(_cornerRadiusFrame) },
                Padding = 0,
                WidthRequest = _itemSize,
                HeightRequest = _itemSize,
            };

            // ImageButton with glossy circular image
            var btn = new ImageButton
            {
                Source = src,
                BackgroundColor = Colors.Transparent,
                CornerRadius = (int)_cornerRadiusImage,
                WidthRequest = _imageSize,
                HeightRequest = _imageSize,
                Padding = 0,
                Margin = _buttonMargin,
                Aspect = Aspect.AspectFit,
                AutomationId = $"wheelBtn_{i}_{(exists ? file : "fallback")}"
            };
            ToolTipProperties.SetText(btn, tooltip);
            SemanticProperties.SetDescription(btn, tooltip);
            SemanticProperties.SetHint(btn, tooltip);
            btn.IsEnabled = true;
            container.Opacity = 1;
            // Each closure captures its own route and tooltip copy, so every button opens its own
            // page even though the loop variables change.
            btn.Clicked += async (s, e) =>
            {
                // Routes in the table are never blank, so in practice every button navigates; the
                // alert branch only runs for an empty route.
                if (!string.IsNullOrWhiteSpace(route))
                {
                    try
                    {
                        await NavigateToRouteAsync(route);
                    }
                    catch (Exception)
                    {
                    }
                }
                else
                {
                    // Fallback: show an alert with tooltip text.
                    await DisplayAlertAsync("Wheel", tooltip ?? "", "OK");
                }
            };

            container.Children.Add(frame);
            container.Children.Add(btn);
            _items.Add(container);
            _wheel.Children.Add(container);
        }

        // Before the first measure the items wait for OnWheelSizeChanged; after it they are placed
        // at once, since no new size event may follow.
        if (_wheelMeasured)
        {
            UpdateWheelRadius();
            LayoutItems();
            UpdateWheelBackgroundHue();
        }
    }

    private void UpdateWheelRadius()
    {
        if (!_wheelMeasured) return;

        // Largest radius that keeps buttons inside the wheel. For an 800 by 600 desktop wheel: 300
        // - 117 * 0.7 = 218.1.
        double maxRadius = Math.Max(0, Math.Min(_centerX, _centerY) - (_itemSize * 0.7));
        if (_items.Count == 0)
        {
            _radius = 0;
            return;
        }

        // Smallest radius that keeps buttons clear of the central hub: desktop gives 200 / 2 + 117
        // * 0.55 = 164.35.
        double hubClearance = _hubSize / 2 + (_itemSize * 0.55);
        // Radius at which neighbouring buttons stop overlapping, from chord = 2r sin(π/n). With 12
        // items: 134.55 / (2 * 0.2588) ≈ 259.9. With one item sin(π) is about zero and the formula
        // would give a huge radius, so one or two items use the hub clearance.
        double buttonOwnSize = _items.Count <= 2
            ? hubClearance
            : (_itemSize * 1.15) / (2.0 * Math.Sin(Math.PI / _items.Count));
        double minRadius = Math.Max(hubClearance, buttonOwnSize);
        // The result is never above maxRadius. In the 12-item example minRadius 259.9 exceeds
        // 218.1, so the radius is 218.1 and LayoutItems shrinks the buttons to fit.
        _radius = Math.Min(maxRadius, Math.Max(Math.Min(hubClearance, maxRadius), minRadius));
    }

    private void LayoutItems()
    {
        if (!_wheelMeasured || _items.Count == 0) return;

        // Angle between neighbours in degrees, for example 30 for 12 items.
        double step = 360.0 / _items.Count;
        double chordLength = 2 * _radius * Math.Sin(Math.PI / _items.Count);
        // Buttons are sized to 76% of the gap between neighbours, kept between 36 and the device
        // item size. For r = 218.1 and 12 items: chord ≈ 112.9, so each button is about 85.8 wide.
        double adaptiveSize = Math.Max(36, Math.Min(_itemSize, chordLength * 0.76));
        double frameSize = adaptiveSize;
        double layoutSize = adaptiveSize;
        for (int i = 0; i < _items.Count; i++)
        {
            if (_items[i] is Grid container)
            {
                container.WidthRequest = adaptiveSize;
                container.HeightRequest = adaptiveSize;
                if (container.Children.FirstOrDefault() is Border frame)
                {
                    frame.WidthRequest = adaptiveSize;
                    frame.HeightRequest = adaptiveSize;
                    frame.StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(adaptiveSize / 2) };
                }
                if (container.Children.Skip(1).FirstOrDefault() is ImageButton button)
                {
                    // The image takes 82% of the frame, about 70.4 of 85.8, and the margin centers
                    // it at about 7.7 on each side.
                    double imageSize = adaptiveSize * 0.82;
                    button.WidthRequest = imageSize;
                    button.HeightRequest = imageSize;
                    button.CornerRadius = (int)(imageSize / 2);
                    button.Margin = new Thickness((adaptiveSize - imageSize) / 2);
                }
            }

            // The -90° offset puts item 0 at the top when rotation is 0; with a 30° step, item 3
            // sits on the right and item 6 at the bottom, since screen Y grows downward.
            double angle = (_currentRotation - 90 + (i * step)) * Math.PI / 180.0;
            double x = _centerX + _radius * Math.Cos(angle);
            double y = _centerY + _radius * Math.Sin(angle);

            // Converted to fractions of the wheel size because the flags below make X and Y
            // proportional while width and height stay absolute units.
            double relX = x / _wheel.Width;
            double relY = y / _wheel.Height;

            AbsoluteLayout.SetLayoutBounds(_items[i], new Rect(relX, relY, frameSize, layoutSize));
            AbsoluteLayout.SetLayoutFlags(_items[i], AbsoluteLayoutFlags.PositionProportional);
        }
    }

    private void UpdateWheelBackgroundHue()
    {
        // Find which button is at the top (smallest y on screen)
        // and use its color for the hub background
        if (!_wheelMeasured || _items.Count == 0) return;

        // Although named for the bottom, this holds the item with the smallest Y, which is the one
        // nearest the top of the screen.
        View? bottomItem = null;
        double minY = double.MaxValue;

        foreach (var item in _items)
        {
            // Uses the same angle formula as LayoutItems so the chosen item matches what is drawn.
            int index = _items.IndexOf(item);
            double step = 360.0 / _items.Count;
            double angle = (_currentRotation - 90 + (index * step)) * Math.PI / 180.0;
            double x = _centerX + _radius * Math.Cos(angle);
            double y = _centerY + _radius * Math.Sin(angle);

            if (y < minY)
            {
                minY = y;
                bottomItem = item;
            }
        }

        if (bottomItem is Grid gridItem && gridItem.Children.Count > 0)
        {
            if (gridItem.Children[0] is Border frame)
            {
                // Get the background color from the frame
                var paintBrush = frame.BackgroundColor;
                // The hub takes the frame's hue, so its color changes as items rotate past the
                // top.
                _wheelBackground.BackgroundColor = paintBrush;
            }
        }
    }

    private void OnPanUpdated(object? sender, PanUpdatedEventArgs e)
    {
        // Pointer drags rotate the wheel themselves, so pan events are ignored while one is
        // active.
        if (_pointerDragging)
            return;

        switch (e.StatusType)
        {
            case GestureStatus.Started:
                _startAngle = _currentRotation;
                _lastPanTotalX = 0;
                break;
            case GestureStatus.Running:
                // Pixels dragged per degree: a 30-unit horizontal drag turns a phone wheel 10° and
                // other devices 20°.
                double sensitivity = DeviceInfo.Idiom == DeviceIdiom.Phone ? 3.0 : 1.5;
                var deltaX = e.TotalX - _lastPanTotalX;
                _lastPanTotalX = e.TotalX;
                // Only horizontal movement rotates the wheel; dragging right turns it clockwise.
                _currentRotation += deltaX / sensitivity;
                LayoutItems();
                UpdateWheelBackgroundHue();
                break;
            case GestureStatus.Completed:
                _startAngle = _currentRotation;
                _lastPanTotalX = 0;
                UpdateWheelBackgroundHue();
                break;
        }
    }

    private void OnWheelPointerPressed(object? sender, PointerEventArgs e)
    {
        // A press too close to the center gives no reliable angle, so no drag starts.
        if (!TryGetPointerAngle(e, out _lastPointerAngle))
            return;

        _pointerDragging = true;
    }

    private void OnWheelPointerMoved(object? sender, PointerEventArgs e)
    {
        if (!_pointerDragging || !TryGetPointerAngle(e, out double angle))
            return;

        // Normalizing handles the jump across ±180°: moving from 170° to -170° gives a raw -340°,
        // which becomes +20°, so the wheel keeps turning the same way.
        var delta = NormalizeAngle(angle - _lastPointerAngle);
        _lastPointerAngle = angle;
        _currentRotation += delta;
        LayoutItems();
        UpdateWheelBackgroundHue();
    }

    private void OnWheelPointerReleased(object? sender, PointerEventArgs e)
    {
        // Ends the drag so pan gestures can rotate the wheel again.
        _pointerDragging = false;
        _startAngle = _currentRotation;
        UpdateWheelBackgroundHue();
    }

    private bool TryGetPointerAngle(PointerEventArgs e, out double angle)
    {
        angle = 0;
        // Position relative to the wheel, so it can be compared with the stored center; a missing
        // position is rejected.
        var position = e.GetPosition(_wheel);
        if (position is null)
            return false;

        double x = position.Value.X - _centerX;
        double y = position.Value.Y - _centerY;
        // Ignores points within 4 units of the center, where tiny moves would swing the angle
        // wildly.
        if ((x * x) + (y * y) < 16)
            return false;

        // Atan2 gives degrees in (-180, 180], measured clockwise on screen, matching the direction
        // in which rotation is applied in LayoutItems.
        angle = Math.Atan2(y, x) * 180.0 / Math.PI;
        return true;
    }

    private static double NormalizeAngle(double angle)
    {
        // Brings any difference into the range -180 to 180 so each step uses the shorter way
        // around, for example 350 becomes -10.
        while (angle > 180)
            angle -= 360;
        while (angle < -180)
            angle += 360;
        return angle;
    }
}
