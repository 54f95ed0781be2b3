/*
 * Defines a fixed list of named color palettes and copies a chosen palette's brushes into a WPF
 * resource dictionary under fixed string keys. ThemeCatalog.Get resolves a palette by name and
 * falls back to the first entry. ThemeResourceApplicator.Apply then writes that palette's ten
 * brushes into the dictionary it is given, so later lookups by those keys return the new brushes.
 * The brushes are created once in a static list, and every caller shares them.
 */
using System.Windows;
using System.Windows.Media;

namespace ProjectManager.Services;

/// <summary>
/// Holds one palette: the name that Get matches, plus ten brushes. Apply writes each brush to a
/// resource key formed from the property name, usually by adding a "Brush" suffix.
/// </summary>
public sealed record ThemeDefinition(
    string Name,
    Brush WindowBackground,
    Brush SurfaceBackground,
    Brush AccentBrush,
    Brush AccentForeground,
    Brush SurfaceBorderBrush,
    Brush MutedForegroundBrush,
    Brush HeaderForegroundBrush,
    Brush ControlBackgroundBrush,
    Brush ControlBorderBrush,
    Brush SubtleSurfaceBackgroundBrush);

public static class ThemeCatalog
{
    /// <summary>
    /// Built once, on first use of the class. Get's fallback needs at least one entry here, and the
    /// order decides which theme is the default (index 0). If a color string were malformed,
    /// ConvertFromString would throw during static initialization, and the whole class would fail
    /// on first access. Three palettes share the framework's Brushes.White for the accent
    /// foreground; the other brushes are separate instances.
    /// </summary>
    public static IReadOnlyList<ThemeDefinition> Themes { get; } =
    [
        new(
            "Classic Blue",
            new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFF3F7FB")),
            new SolidColorBrush(Colors.White),
            new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF1F5A8A")),
            Brushes.White,
            new SolidColorBrush((Color)ColorConverter.ConvertFromString("#15000000")),
            new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF6B7280")),
            new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF1F2937")),
            new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFFBFDFF")),
            new SolidColorBrush((Color)ColorConverter.ConvertFromString("#22000000")),
            new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFF1F5F9"))),
        new(
            "Forest",
            new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFF2F8F2")),
            new SolidColorBrush(Colors.White),
            new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF2D6A4F")),
            Brushes.White,
            new SolidColorBrush((Color)ColorConverter.ConvertFromString("#15000000")),
            new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF5F6B66")),
            new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF183024")),
            new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFF8FCF8")),
            new SolidColorBrush((Color)ColorConverter.ConvertFromString("#22000000")),
            new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFEAF4EC"))),
        new(
            "Slate",
            new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFF4F5F7")),
            new SolidColorBrush(Colors.White),
            new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF344055")),
            Brushes.White,
            new SolidColorBrush((Color)ColorConverter.ConvertFromString("#15000000")),
            new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF667085")),
            new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF1D2939")),
            new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFF9FAFB")),
            new SolidColorBrush((Color)ColorConverter.ConvertFromString("#22000000")),
            new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFF1F5F9"))),
        new(
            "Dark",
            new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF0F172A")),
            new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF111827")),
            new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF38BDF8")),
            new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF082F49")),
            new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF334155")),
            new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF94A3B8")),
            new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFF8FAFC")),
            new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF1F2937")),
            new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF475569")),
            new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF0B1220")))
    ];

    /// <summary>
    /// Uses ordinal, case-sensitive equality. A null name, an unknown name, or a differently cased
    /// name such as "dark" returns Themes[0] instead of throwing, so callers always receive a
    /// usable palette.
    /// </summary>
    public static ThemeDefinition Get(string name) =>
        Themes.FirstOrDefault(theme => theme.Name == name) ?? Themes[0];
}

internal static class ThemeResourceApplicator
{
    /// <summary>
    /// Assigning by indexer replaces existing entries and adds any missing ones. Keys this method
    /// does not set stay untouched. Switching themes is just another call with a different palette,
    /// which overwrites the same ten entries. A null dictionary or palette throws at the first
    /// assignment.
    /// </summary>
    public static void Apply(ResourceDictionary resources, ThemeDefinition theme)
    {
        resources["WindowBackgroundBrush"] = theme.WindowBackground;
        resources["SurfaceBackgroundBrush"] = theme.SurfaceBackground;
        resources["AccentBrush"] = theme.AccentBrush;
        resources["AccentForegroundBrush"] = theme.AccentForeground;
        resources["SurfaceBorderBrush"] = theme.SurfaceBorderBrush;
        resources["MutedForegroundBrush"] = theme.MutedForegroundBrush;
        resources["HeaderForegroundBrush"] = theme.HeaderForegroundBrush;
        resources["ControlBackgroundBrush"] = theme.ControlBackgroundBrush;
        resources["ControlBorderBrush"] = theme.ControlBorderBrush;
        resources["SubtleSurfaceBackgroundBrush"] = theme.SubtleSurfaceBackgroundBrush;
    }
}
