using System.Collections.Generic;
using System.Linq;
using CharitySync.Services;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace CharitySync.Views;

public partial class AppearanceView : ContentPage
{
    /// <summary>
    /// Each palette colour option pairs a display name with a hex string; the hex value is what
    /// gets saved and compared.
    /// </summary>
    private sealed record ColorChoice(string Name, string Value)
    {
        /// <summary>
        /// The pickers list their items by ToString, so this makes them show the friendly name
        /// rather than the record's default text.
        /// </summary>
        public override string ToString() => Name;
    }

    /// <summary>
    /// This is the fixed set offered by every colour picker. Saved palette values are matched
    /// against these hex strings ignoring case, so "#ffffff" selects White.
    /// </summary>
    private static readonly IReadOnlyList<ColorChoice> ColorChoices =
    [
        new("White", "#FFFFFF"), new("Cloud white", "#F7F7FB"), new("Soft gray", "#ECECF2"),
        new("Soft lavender", "#F0ECFF"), new("Pale lavender", "#D0C8EA"), new("Lavender", "#B6A8FF"),
        new("Royal purple", "#5B43C5"), new("Deep lavender", "#29243D"), new("Muted purple", "#514B68"),
        new("Ocean blue", "#2457C5"), new("Teal", "#087E8B"), new("Forest green", "#216E39"),
        new("Warm orange", "#B45309"), new("Slate", "#5F5B6B"), new("Silver lavender", "#C9C3D8"),
        new("Charcoal", "#1D1F29"), new("Midnight", "#12131A"), new("Deep plum", "#171225"),
        new("Near black", "#1C1B20"), new("Snow", "#F7F5FF")
    ];

    private readonly IAppearanceService _appearance;
    private readonly IPageUsageService _pageUsage;
    private readonly AuthService _auth;
    /// <summary>
    /// Holds the settings being edited. Control values are copied into it on Apply, and
    /// OnResetClicked replaces it.
    /// </summary>
    private AppearanceSettings _draft;
    /// <summary>
    /// Set while LoadSettings fills the controls in code, so the change handlers do not treat those
    /// assignments as user edits.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Tells which palette the colour pickers are showing: 0 is Light, 1 is Dark. It changes only
    /// after the old palette has been captured, so edits go to the palette they were made on.
    /// </summary>
    private int _paletteIndex;

    public AppearanceView(IAppearanceService appearance, IPageUsageService pageUsage, AuthService auth)
    {
        InitializeComponent();
        _appearance = appearance;
        _pageUsage = pageUsage;
        _auth = auth;
        _draft = appearance.Settings;

        // The theme picker's index is cast straight to and from AppThemePreference, so the enum's
        // names must stay in value order starting at 0.
        ThemePicker.ItemsSource = System.Enum.GetNames<AppThemePreference>();
        PalettePicker.ItemsSource = new[] { "Light", "Dark" };
        StartupDestinationPicker.ItemsSource = new[] { "Dashboard", "Last used page" };
        PageLayoutPicker.ItemsSource = new[] { "Modern", "Classic" };
        LoadSettings();
    }

    private void LoadSettings()
    {
        _loading = true;
        ThemePicker.SelectedIndex = (int)_draft.Theme;
        // The editor opens on the Dark palette only when the theme is Dark; any other theme value
        // starts on Light.
        _paletteIndex = _draft.Theme == AppThemePreference.Dark ? 1 : 0;
        PalettePicker.SelectedIndex = _paletteIndex;
        FontScaleSlider.Value = _draft.FontScale;
        CornerRadiusSlider.Value = _draft.CornerRadius;
        PageLayoutPicker.SelectedIndex = (int)_draft.PageLayout;
        var userId = _auth.GetCurrentMemberId();
        // Index 0 (Dashboard) is chosen when no member is signed in or the member's stored
        // destination is anything other than LastUsedPage.
        StartupDestinationPicker.SelectedIndex = string.IsNullOrWhiteSpace(userId)
            || _pageUsage.GetStartupDestination(userId) != AppStartupDestination.LastUsedPage ? 0 : 1;
        LoadPalette();
        UpdateSizingLabels();
        _loading = false;
    }

    private AppearancePalette SelectedPalette => _paletteIndex == 1 ? _draft.Dark : _draft.Light;

    private void LoadPalette()
    {
        var palette = SelectedPalette;
        SelectColor(PageBackgroundPicker, palette.PageBackground);
        SelectColor(SurfacePicker, palette.Surface);
        SelectColor(SurfaceSubtlePicker, palette.SurfaceSubtle);
        SelectColor(TextPrimaryPicker, palette.TextPrimary);
        SelectColor(TextSecondaryPicker, palette.TextSecondary);
        SelectColor(AccentPicker, palette.Accent);
        SelectColor(AccentTextPicker, palette.AccentText);
        SelectColor(BorderPicker, palette.Border);
    }

    private void CapturePalette(AppearancePalette palette)
    {
        palette.PageBackground = SelectedColor(PageBackgroundPicker);
        palette.Surface = SelectedColor(SurfacePicker);
        palette.SurfaceSubtle = SelectedColor(SurfaceSubtlePicker);
        palette.TextPrimary = SelectedColor(TextPrimaryPicker);
        palette.TextSecondary = SelectedColor(TextSecondaryPicker);
        palette.Accent = SelectedColor(AccentPicker);
        palette.AccentText = SelectedColor(AccentTextPicker);
        palette.Border = SelectedColor(BorderPicker);
    }

    /// <summary>
    /// The shared list is copied for each picker, so an extra entry stays local to that picker. For
    /// example, a saved "#ABCDEF" matches no choice, so "Saved custom color" with that value is
    /// appended as the last item and selected.
    /// </summary>
    private static void SelectColor(Picker picker, string value)
    {
        var choices = ColorChoices.ToList();
        var choice = choices.FirstOrDefault(choice => string.Equals(choice.Value, value, System.StringComparison.OrdinalIgnoreCase));
        if (choice is null)
        {
            choice = new ColorChoice("Saved custom color", value);
            choices.Add(choice);
        }

        picker.ItemsSource = choices;
        picker.SelectedItem = choice;
    }

    /// <summary>
    /// Throws ArgumentException when a picker has no selection; OnApplyClicked catches it and shows
    /// the message.
    /// </summary>
    private static string SelectedColor(Picker picker) =>
        (picker.SelectedItem as ColorChoice)?.Value ?? throw new System.ArgumentException("Choose a color for every appearance option.");

    private void OnPaletteChanged(object sender, System.EventArgs e)
    {
        if (_loading) return;
        // The outgoing palette is captured before _paletteIndex changes, because SelectedPalette
        // reads that index.
        CapturePalette(SelectedPalette);
        // A SelectedIndex of -1 (no selection) is clamped to 0, which is Light.
        _paletteIndex = System.Math.Max(0, PalettePicker.SelectedIndex);
        LoadPalette();
    }

    private void OnLightPresetClicked(object sender, System.EventArgs e)
    {
        // The preset replaces whichever palette the palette picker currently shows, so the Light
        // preset can also be loaded into the Dark slot.
        if (PalettePicker.SelectedIndex == 1)
            _draft.Dark = AppearanceService.LightPreset();
        else
            _draft.Light = AppearanceService.LightPreset();
        LoadPalette();
    }

    private void OnDarkPresetClicked(object sender, System.EventArgs e)
    {
        if (PalettePicker.SelectedIndex == 1)
            _draft.Dark = AppearanceService.DarkPreset();
        else
            _draft.Light = AppearanceService.DarkPreset();
        LoadPalette();
    }

    private void OnSizingChanged(object sender, ValueChangedEventArgs e)
    {
        if (!_loading) UpdateSizingLabels();
    }

    private void UpdateSizingLabels()
    {
        // P0 shows the scale as a whole percentage, so 1.1 reads as about 110%.
        FontScaleLabel.Text = $"{FontScaleSlider.Value:P0}";
        // Rounds to a whole number, so 12.6 displays as "13 px".
        CornerRadiusLabel.Text = $"{CornerRadiusSlider.Value:0} px";
    }

    private async void OnApplyClicked(object sender, System.EventArgs e)
    {
        try
        {
            // Capturing runs first, so a missing colour throws before Save. Palette fields
            // assigned before the empty picker keep their new values in _draft.
            CapturePalette(SelectedPalette);
            _draft.Theme = (AppThemePreference)System.Math.Max(0, ThemePicker.SelectedIndex);
            _draft.FontScale = FontScaleSlider.Value;
            _draft.CornerRadius = CornerRadiusSlider.Value;
            _draft.PageLayout = (AppPageLayoutPreference)System.Math.Max(0, PageLayoutPicker.SelectedIndex);
            _appearance.Save(_draft);
            var userId = _auth.GetCurrentMemberId();
            // The startup destination is stored per member, so it is saved only when a member is
            // signed in.
            if (!string.IsNullOrWhiteSpace(userId))
                _pageUsage.SetStartupDestination(userId,
                    StartupDestinationPicker.SelectedIndex == 1 ? AppStartupDestination.LastUsedPage : AppStartupDestination.Dashboard);
            StatusLabel.Text = "Appearance, layout, and startup preferences saved.";
        }
        catch (System.ArgumentException ex)
        {
            await DisplayAlertAsync("Check the colors", ex.Message, "OK");
        }
    }

    /// <summary>
    /// Restores the service defaults and resets a signed-in member's startup page to Dashboard. It
    /// then reloads _draft from the service and refreshes every control.
    /// </summary>
    private void OnResetClicked(object sender, System.EventArgs e)
    {
        _appearance.Reset();
        var userId = _auth.GetCurrentMemberId();
        if (!string.IsNullOrWhiteSpace(userId)) _pageUsage.SetStartupDestination(userId, AppStartupDestination.Dashboard);
        _draft = _appearance.Settings;
        LoadSettings();
        StatusLabel.Text = "Default appearance restored.";
    }
}
