/*
 * Keeps one in-memory appearance settings object, stored as JSON under a single preferences key.
 * It pushes the chosen palette into the application resource dictionary as colors, brushes,
 * blended colors, font sizes and a corner radius. Initialize loads the stored settings, falls back
 * to defaults on any error, subscribes to OS theme changes and applies the result. Save checks
 * both palettes for parseable colors and minimum contrast before clamping, storing and applying,
 * so invalid input throws before any state changes. Apply picks light or dark from the theme
 * preference, or from the OS theme when the preference is System; OnRequestedThemeChanged keeps
 * following the OS after that.
 */
using System.Text.Json;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;

namespace CharitySync.Services;

/// <summary>
/// Applies user appearance settings through platform preferences and MAUI
/// dynamic resources so every page uses the same theme.
/// </summary>
public sealed class AppearanceService : IAppearanceService
{
    private const string PreferenceKey = "appearance.settings.v1";
    private AppearanceSettings _settings = new();

    /// <summary>
    /// Exposes the result of Copy() rather than the field. Settings are persisted and applied only
    /// through Save or Reset.
    /// </summary>
    public AppearanceSettings Settings => _settings.Copy();

    /// <summary>
    /// The light preset is the default-constructed palette, so it matches the defaults
    /// AppearancePalette declares.
    /// </summary>
    public static AppearancePalette LightPreset() => new();

    public static AppearancePalette DarkPreset() => new()
    {
        PageBackground = "#12131A",
        Surface = "#1D1F29",
        SurfaceSubtle = "#29243D",
        TextPrimary = "#F7F5FF",
        TextSecondary = "#C9C3D8",
        Accent = "#B6A8FF",
        AccentText = "#171225",
        Border = "#514B68"
    };

    public void Initialize()
    {
        try
        {
            // A missing key yields an empty string, which maps to default settings without any
            // deserialization.
            var stored = Preferences.Default.Get(PreferenceKey, string.Empty);
            _settings = string.IsNullOrWhiteSpace(stored)
                ? new AppearanceSettings()
                : JsonSerializer.Deserialize<AppearanceSettings>(stored) ?? new AppearanceSettings();
            // The upgrade changes only the loaded object and is not written back, so the stored
            // JSON keeps the old palette until the next Save.
            UpgradeLegacyLightPreset(_settings);
        }
        catch
        {
            // Any failure, including malformed JSON, falls back to defaults for this session
            // without removing the stored value.
            _settings = new AppearanceSettings();
        }

        var application = global::Microsoft.Maui.Controls.Application.Current;
        if (application != null)
        {
            // Removing the handler before adding it keeps exactly one handler when Initialize is
            // called more than once.
            application.RequestedThemeChanged -= OnRequestedThemeChanged;
            application.RequestedThemeChanged += OnRequestedThemeChanged;
        }

        // Apply still runs when Application.Current is null, but it then returns at once and no
        // theme handler has been attached.
        Apply();
    }

    public void Save(AppearanceSettings settings)
    {
        // Validation throws ArgumentException before anything changes, so a rejected palette
        // leaves the current settings and the stored preferences untouched.
        Validate(settings.Light);
        Validate(settings.Dark);
        // Clamping writes back into the caller's object. For example, FontScale 2.0 becomes 1.3
        // and CornerRadius -4 becomes 0.
        settings.FontScale = Math.Clamp(settings.FontScale, 0.85, 1.3);
        settings.CornerRadius = Math.Clamp(settings.CornerRadius, 0, 20);
        _settings = settings.Copy();
        Preferences.Default.Set(PreferenceKey, JsonSerializer.Serialize(_settings));
        Apply();
    }

    public void Reset()
    {
        _settings = new AppearanceSettings();
        // Removing the key means the next Initialize also starts from defaults.
        Preferences.Default.Remove(PreferenceKey);
        Apply();
    }

    /// <summary>
    /// Migrates only the unedited legacy light palette. Explicitly changed
    /// or newly saved light palettes remain untouched and user-owned.
    /// </summary>
    private static void UpgradeLegacyLightPreset(AppearanceSettings settings)
    {
        var light = settings.Light;
        // All eight colors must match, ignoring case. A single edited color keeps the whole stored
        // light palette.
        var matchesLegacyLight =
            string.Equals(light.PageBackground, "#F7F7FB", StringComparison.OrdinalIgnoreCase) &&
            string.Equals(light.Surface, "#FFFFFF", StringComparison.OrdinalIgnoreCase) &&
            string.Equals(light.SurfaceSubtle, "#F0ECFF", StringComparison.OrdinalIgnoreCase) &&
            string.Equals(light.TextPrimary, "#1C1B20", StringComparison.OrdinalIgnoreCase) &&
            string.Equals(light.TextSecondary, "#5F5B6B", StringComparison.OrdinalIgnoreCase) &&
            string.Equals(light.Accent, "#5B43C5", StringComparison.OrdinalIgnoreCase) &&
            string.Equals(light.AccentText, "#FFFFFF", StringComparison.OrdinalIgnoreCase) &&
            string.Equals(light.Border, "#D0C8EA", StringComparison.OrdinalIgnoreCase);

        if (matchesLegacyLight)
        {
            settings.Light = LightPreset();
        }
    }

    private void OnRequestedThemeChanged(object? sender, global::Microsoft.Maui.Controls.AppThemeChangedEventArgs args)
    {
        // Only the System preference follows OS theme changes. A fixed Light or Dark choice
        // ignores the event.
        if (_settings.Theme == AppThemePreference.System)
        {
            ApplyPalette(args.RequestedTheme == Microsoft.Maui.ApplicationModel.AppTheme.Dark ? _settings.Dark : _settings.Light);
        }
    }

    private void Apply()
    {
        var application = global::Microsoft.Maui.Controls.Application.Current;
        if (application == null) return;

        // System maps to Unspecified, so the platform theme drives RequestedTheme instead of a
        // forced one.
        application.UserAppTheme = _settings.Theme switch
        {
            AppThemePreference.Light => Microsoft.Maui.ApplicationModel.AppTheme.Light,
            AppThemePreference.Dark => Microsoft.Maui.ApplicationModel.AppTheme.Dark,
            _ => Microsoft.Maui.ApplicationModel.AppTheme.Unspecified
        };

        // For example, Theme System with the OS in dark mode selects the Dark palette, while Theme
        // Light always selects Light.
        var isDark = _settings.Theme == AppThemePreference.Dark ||
                     (_settings.Theme == AppThemePreference.System &&
                      application.RequestedTheme == Microsoft.Maui.ApplicationModel.AppTheme.Dark);
        ApplyPalette(isDark ? _settings.Dark : _settings.Light);
    }

    private void ApplyPalette(AppearancePalette palette)
    {
        var resources = global::Microsoft.Maui.Controls.Application.Current?.Resources;
        if (resources == null) return;

        // Each SetColor call stores the color under its key and a SolidColorBrush under the key
        // plus "Brush", so either form can be bound.
        SetColor(resources, "ThemePageBackground", palette.PageBackground);
        SetColor(resources, "ThemeSurface", palette.Surface);
        SetColor(resources, "ThemeSurfaceSubtle", palette.SurfaceSubtle);
        SetColor(resources, "ThemeTextPrimary", palette.TextPrimary);
        SetColor(resources, "ThemeTextSecondary", palette.TextSecondary);
        SetColor(resources, "ThemeAccent", palette.Accent);
        SetColor(resources, "ThemeAccentText", palette.AccentText);
        SetColor(resources, "ThemeBorder", palette.Border);

        var surface = Parse(palette.Surface);
        var subtle = Parse(palette.SurfaceSubtle);
        var secondary = Parse(palette.TextSecondary);
        var accent = Parse(palette.Accent);
        var primary = Parse(palette.TextPrimary);

        // Blend weights the second color. ThemeInputSurface is 28% surface and 72% subtle per
        // channel, so red channels of 1.0 and 0.0 give 0.28.
        SetColor(resources, "ThemeInputSurface", Blend(surface, subtle, 0.72));
        SetColor(resources, "ThemeInteractiveSurface", Blend(subtle, accent, 0.12));
        SetColor(resources, "ThemeDisabledSurface", Blend(surface, secondary, 0.16));
        SetColor(resources, "ThemeDisabledText", Blend(secondary, surface, 0.18));
        SetColor(resources, "ThemeAccentHover", Blend(accent, primary, 0.14));

        // Keep existing scoped resource names in lockstep with the theme palette.
        resources["MembersContainerBackground"] = Parse(palette.PageBackground);
        resources["MembersCardBackground"] = Parse(palette.Surface);
        resources["MembersBorderStroke"] = Parse(palette.Border);
        resources["MembersTextColor"] = Parse(palette.TextPrimary);
        resources["MembersSecondaryTextColor"] = Parse(palette.TextSecondary);
        resources["MembersContainerBackgroundBrush"] = new SolidColorBrush(Parse(palette.PageBackground));
        resources["MembersCardBackgroundBrush"] = new SolidColorBrush(Parse(palette.Surface));
        resources["MembersBorderStrokeBrush"] = new SolidColorBrush(Parse(palette.Border));

        // The base sizes 14 and 12 scale with FontScale; at the 1.3 maximum they become 18.2 and
        // 15.6.
        resources["ThemeBodyFontSize"] = 14 * _settings.FontScale;
        resources["ThemeSmallFontSize"] = 12 * _settings.FontScale;
        // The radius is rounded to an int with Math.Round's default banker's rounding, so 12.5
        // becomes 12 and 13.5 becomes 14.
        resources["ThemeCornerRadius"] = (int)Math.Round(_settings.CornerRadius);
    }

    private static void SetColor(global::Microsoft.Maui.Controls.ResourceDictionary resources, string key, string value)
    {
        var color = Parse(value);
        resources[key] = color;
        resources[key + "Brush"] = new SolidColorBrush(color);
    }

    private static void SetColor(global::Microsoft.Maui.Controls.ResourceDictionary resources, string key, Color color)
    {
        resources[key] = color;
        resources[key + "Brush"] = new SolidColorBrush(color);
    }

    private static Color Blend(Color first, Color second, double secondWeight)
    {
        // The weight is clamped to 0..1, so a weight outside that range returns one input
        // unchanged. Alpha is blended the same way as the color channels.
        var weight = Math.Clamp(secondWeight, 0, 1);
        var remaining = 1 - weight;
        return new Color(
            (float)(first.Red * remaining + second.Red * weight),
            (float)(first.Green * remaining + second.Green * weight),
            (float)(first.Blue * remaining + second.Blue * weight),
            (float)(first.Alpha * remaining + second.Alpha * weight));
    }

    private static void Validate(AppearancePalette palette)
    {
        var pageBackground = Parse(palette.PageBackground);
        var surface = Parse(palette.Surface);
        // SurfaceSubtle and Border are parsed only to reject invalid text; they take no part in
        // the contrast checks.
        _ = Parse(palette.SurfaceSubtle);
        var textPrimary = Parse(palette.TextPrimary);
        var textSecondary = Parse(palette.TextSecondary);
        var accent = Parse(palette.Accent);
        var accentText = Parse(palette.AccentText);
        _ = Parse(palette.Border);

        // Primary and button text need 4.5:1 and secondary text needs 3.0:1. The first pair that
        // fails throws.
        RequireContrast(textPrimary, pageBackground, 4.5, "Primary text and page background");
        RequireContrast(textPrimary, surface, 4.5, "Primary text and panels");
        RequireContrast(textSecondary, pageBackground, 3.0, "Secondary text and page background");
        RequireContrast(accentText, accent, 4.5, "Button text and accent");
    }

    private static void RequireContrast(Color foreground, Color background, double minimum, string pair)
    {
        var lighter = Math.Max(Luminance(foreground), Luminance(background));
        var darker = Math.Min(Luminance(foreground), Luminance(background));
        // This is the WCAG contrast ratio; white against black gives (1 + 0.05) / (0 + 0.05) = 21.
        var ratio = (lighter + 0.05) / (darker + 0.05);
        if (ratio < minimum)
        {
            throw new ArgumentException(
                $"{pair} need more contrast (currently {ratio:0.0}:1; minimum {minimum:0.0}:1). Choose a lighter or darker color.");
        }
    }

    private static double Luminance(Color color)
    {
        // Channel turns sRGB components in 0..1 into linear values. For example, 0.5 becomes ((0.5
        // + 0.055) / 1.055)^2.4 ≈ 0.214, while values up to 0.04045 are just divided by 12.92.
        static double Channel(double value) => value <= 0.04045 ? value / 12.92 : Math.Pow((value + 0.055) / 1.055, 2.4);
        return 0.2126 * Channel(color.Red) + 0.7152 * Channel(color.Green) + 0.0722 * Channel(color.Blue);
    }

    private static Color Parse(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            throw new ArgumentException("Colors cannot be empty.");

        try
        {
            // Surrounding whitespace is trimmed first. Any parse failure is rethrown as
            // ArgumentException with the original exception attached as the inner exception.
            return Color.FromArgb(value.Trim());
        }
        catch (Exception ex)
        {
            throw new ArgumentException($"'{value}' is not a valid hex color. Use a value such as #5B43C5.", ex);
        }
    }
}
