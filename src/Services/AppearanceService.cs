/*
 * Holds user appearance choices: the theme, font scale, corner radius, page layout, and separate
 * light and dark colour palettes. A new settings object takes its palettes from the
 * AppearanceService presets. Copy returns an independent copy that can be edited without changing
 * the source.
 */
using System.Text.Json;

namespace CharitySync.Services;

public sealed class AppearancePalette
{
    public string PageBackground { get; set; } = "#F3F2F7";
    public string Surface { get; set; } = "#FFFFFF";
    public string SurfaceSubtle { get; set; } = "#EAE6F4";
    public string TextPrimary { get; set; } = "#1C1B20";
    public string TextSecondary { get; set; } = "#514C5D";
    public string Accent { get; set; } = "#5B43C5";
    public string AccentText { get; set; } = "#FFFFFF";
    public string Border { get; set; } = "#AAA1BD";
    /// <summary>
    /// A shallow clone is enough because every property is an immutable string.
    /// </summary>
    public AppearancePalette Copy() => (AppearancePalette)MemberwiseClone();
}

public sealed class AppearanceSettings
{
    public AppThemePreference Theme { get; set; } = AppThemePreference.Dark;
    public double FontScale { get; set; } = 1;
    public double CornerRadius { get; set; } = 8;
    public AppPageLayoutPreference PageLayout { get; set; }
    public AppearancePalette Light { get; set; } = AppearanceService.LightPreset();
    public AppearancePalette Dark { get; set; } = AppearanceService.DarkPreset();
    /// <summary>
    /// Both palettes are copied as well, so editing a copy's colours leaves the original unchanged.
    /// </summary>
    public AppearanceSettings Copy() => new()
    {
        Theme = Theme,
        FontScale = FontScale,
        CornerRadius = CornerRadius,
        PageLayout = PageLayout,
        Light = Light.Copy(),
        Dark = Dark.Copy()
    };
}
