/*
 * Supplies the onboarding page with three fixed license previews and a data template that shows
 * each one as a styled panel. The template builds four labels bound by property name to whatever
 * item it is given. Their styles come from application resources through a lookup that tolerates
 * missing keys.
 */
using System.Threading;
using CharitySync.Services;

namespace CharitySync.Views;

public partial class AccountOnboardingView : ContentPage
{
    private readonly AppNavigationService _navigationService;
 
    private readonly AuthService _authService;
    private readonly UserLicenseService _userLicenseService;
    private readonly ConnectivityService _connectivityService;
    private readonly CancellationTokenSource _lifetimeCts = new();
 
    private bool _createButtonCooldownActive;
 
    private string? _confirmationCode;

    /// <summary>
    /// Values are positional against the record, so the first entry gets Title "AED", Status the
    /// certificate name, Validity the platform note and Assignment "Gratuit".
    /// </summary>
    public IReadOnlyList<AccountLicensePreview> LicensePreviews { get; } = new List<AccountLicensePreview>
    {
        new("AED", "Certificat de formation registré AED", "Pas valide sur les plateformes gouvernementales", "Gratuit"),
        new("National", "Formateur de formateurs national", "Pas valide sur les plateformes gouvernementales", "Zéro frais"),
        new("PSC-1", "Sauveteur secouriste du travail", "Reconnu au niveau d'une district belge (équivalence FR ou BE)", "Évaluation humaine")
    };

    /// <summary>
    /// The factory runs once per item, so each preview gets its own label instances, and the
    /// bindings resolve against that item as binding context.
    /// </summary>
    private static DataTemplate CreateLicensePreviewTemplate() => new(() =>
    {
        var titleLabel = new Label
        {
            FontAttributes = FontAttributes.Bold,
            LineBreakMode = LineBreakMode.CharacterWrap
        };
        // nameof keeps the binding paths in step with the record's property names when they are
        // renamed.
        titleLabel.SetBinding(Label.TextProperty, nameof(AccountLicensePreview.Title));

        var statusLabel = new Label();
        statusLabel.SetBinding(Label.TextProperty, nameof(AccountLicensePreview.Status));

        var assignmentLabel = new Label
        {
            Style = FindStyle("AppSecondaryTextStyle"),
            LineBreakMode = LineBreakMode.CharacterWrap
        };
        assignmentLabel.SetBinding(Label.TextProperty, nameof(AccountLicensePreview.Assignment));

        var validityLabel = new Label
        {
            Style = FindStyle("AppSecondaryTextStyle")
        };
        validityLabel.SetBinding(Label.TextProperty, nameof(AccountLicensePreview.Validity));

        return new Border
        {
            Style = FindStyle("AppPanelStyle"),
            Content = new VerticalStackLayout
            {
                Spacing = 5,
                Children = { titleLabel, statusLabel, assignmentLabel, validityLabel }
            }
        };
    });

    /// <summary>
    /// Yields null instead of throwing when there is no current application, the key is absent or
    /// the resource is not a Style.
    /// </summary>
    private static Style? FindStyle(string key) =>
        Application.Current?.Resources.TryGetValue(key, out var value) == true ? value as Style : null;
}

/// <summary>
/// The parameter order Title, Status, Validity, Assignment decides how the positional entries in
/// LicensePreviews are mapped.
/// </summary>
public sealed record AccountLicensePreview(string Title, string Status, string Validity, string Assignment);
