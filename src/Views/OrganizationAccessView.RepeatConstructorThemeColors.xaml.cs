/*
 * Constructs the organization access page: it loads the XAML, recolors named controls from
 * application theme resources with fixed fallback colors, and attaches a view model when the app
 * supplies a repository.
 */
using CharitySync.Services;
using CharitySync.ViewModels;
using Microsoft.Maui.Graphics;

namespace CharitySync.Views;

public partial class OrganizationAccessView : ContentPage
{
    public OrganizationAccessView()
    {
        // Must run first, because the named controls assigned below are created here.
        InitializeComponent();

        var secondaryText = GetColor("OnBackgroundSecondary", Color.FromArgb("#60707C"));
        var helpText = GetColor("OnBackgroundTertiary", Color.FromArgb("#44515C"));
        var panelBackground = GetColor("BackgroundSecondary", Colors.White);

        SearchBar.SecondaryTextColor = secondaryText;
        SelectedOrgPanel.BackgroundColor = panelBackground;
        SelectedOrgMembersHeadingLabel.TextColor = secondaryText;
        CopyPanel.BackgroundColor = panelBackground;
        SelectedNameLabel.TextColor = GetColor("OnBackground", Color.FromArgb("#17212B"));
        MemberAccessHelpLabel.TextColor = helpText;
        CopyRecipientsLabel.TextColor = GetColor("OnBackground", Color.FromArgb("#17212B"));
        RecipientPreviewLabel.TextColor = secondaryText;
        RecipientSearchPrompt.TextColor = helpText;
        ArchivedOrganizationsTitleLabel.TextColor = secondaryText;
        ArchivedOrganizationsDetailLabel.TextColor = helpText;

        // When the app does not implement IHasRepositoryAccess, no BindingContext is set.
        if (Application.Current is IHasRepositoryAccess access)
        {
            BindingContext = new OrganizationAccessViewModel(access.Repository);
        }
    }

    private Color GetColor(string resourceKey, Color fallback)
    {
        // A null Application.Current, a missing key or a value that is not a Color all fall
        // through to the fallback.
        if (Application.Current?.Resources.TryGetValue(resourceKey, out var value) == true && value is Color color)
        {
            return color;
        }

        return fallback;
    }
}
