/*
 * Defines immutable plan-pricing records and a data template that shows one of them as a styled
 * panel. Each panel's labels bind by property name to an AccountPlanPreview. FindStyle supplies
 * each style, checking the page's resources first, then the application's.
 */
using CharitySync.Services;

namespace CharitySync.Views;

public partial class AccountOnboardingView : ContentPage
{
    /// <summary>
    /// Displays the full pricing definition for each support level.
    /// </summary>
    private sealed class AccountPlanPreview(SupportLevel level, string planName, string basePrice,
        string bundlePrice, string capacity, string messagingAllowance)
    {
        public SupportLevel Level { get; } = level;

        public string PlanName { get; } = planName;

        /// <summary>
        /// The title joins the level's name and the plan name around " : ", so "Gold" and
        /// "Community" give "Gold : Community".
        /// </summary>
        public string Title { get; } = $"{level.GetName()} : {planName}";

        public Color Colour { get; } = level.GetColour();

        public string BasePrice { get; } = basePrice;

        public string BundlePrice { get; } = bundlePrice;

        public string Capacity { get; } = capacity;

        public string MessagingAllowance { get; } = messagingAllowance;
    }

    /// <summary>
    /// Builds the panel shown for each plan preview.
    /// </summary>
    private DataTemplate CreatePlanPreviewTemplate() => new(() =>
    {
        // The order of the Children.Add calls sets the top-to-bottom order: title, capacity, base
        // price, bundle price, then messaging allowance.
        var layout = new VerticalStackLayout { Spacing = 6 };

        var title = new Label { FontAttributes = FontAttributes.Bold, FontSize = 20 };
        // nameof ties each binding path to an AccountPlanPreview property name, and the path is
        // resolved against the panel's BindingContext.
        title.SetBinding(Label.TextProperty, nameof(AccountPlanPreview.Title));
        layout.Children.Add(title);

        // If FindStyle finds no Style, this sets Style to null and the label keeps its default
        // look.
        var capacity = new Label { Style = FindStyle("AppSecondaryTextStyle") };
        capacity.SetBinding(Label.TextProperty, nameof(AccountPlanPreview.Capacity));
        layout.Children.Add(capacity);

        var basePrice = new Label { FontAttributes = FontAttributes.Bold };
        basePrice.SetBinding(Label.TextProperty, nameof(AccountPlanPreview.BasePrice));
        layout.Children.Add(basePrice);

        var bundlePrice = new Label();
        bundlePrice.SetBinding(Label.TextProperty, nameof(AccountPlanPreview.BundlePrice));
        layout.Children.Add(bundlePrice);

        var messagingAllowance = new Label { Style = FindStyle("AppSecondaryTextStyle") };
        messagingAllowance.SetBinding(Label.TextProperty, nameof(AccountPlanPreview.MessagingAllowance));
        layout.Children.Add(messagingAllowance);

        return new Border
        {
            Style = FindStyle("AppPanelStyle"),
            Content = layout
        };
    });

    private Style? FindStyle(string key)
    {
        // A key found in the page's own resources wins over one in the application's resources.
        if (Resources.TryGetValue(key, out var local))
        {
            return local as Style;
        }

        // This returns null when there is no current Application, when the key is absent, or when
        // the stored value is not a Style.
        return Application.Current?.Resources.TryGetValue(key, out var shared) == true ? shared as Style : null;
    }
}
