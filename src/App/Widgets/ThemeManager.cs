using System.Drawing.Drawing2D;
using Microsoft.Win32;

namespace App.Widgets;

// Chooses the app's colour theme: dark, light, or "system", which follows the Windows light/dark setting.
public static class ThemeManager
{
    /// <summary>
    /// Stores the theme choice: dark, light or system. ParsePreference and FormatPreference map it
    /// to and from the saved text.
    /// </summary>
    private static Orientation currentPreference = Orientation.Dark;

    // The palette controls read their colours from. ApplyPreference() switches it.
    private static Palette appliedTheme = Palette.DarkTheme;

    public static Palette AppliedTheme() => appliedTheme;

    public static Orientation Preference() => currentPreference;

    public static bool IsDark() => appliedTheme == Palette.DarkTheme;

    public static event Action? ThemeChanged;

    static ThemeManager()
    {
        // Only in "system" mode does a change to the Windows General preferences re-read the
        // registry and re-apply the theme. A fixed dark or light choice ignores these events.
        SystemEvents.UserPreferenceChanged += delegate(object? _, UserPreferenceChangedEventArgs e)
        {
            if (currentPreference == Orientation.System && e.Category == UserPreferenceCategory.General)
            {
                ApplyPreference(Orientation.System);
            }
        };
    }

    // Switches to the given theme and notifies the subscribers (open windows repaint themselves).
    public static void ApplyPreference(Orientation value)
    {
        currentPreference = value;
        // Anything other than light or system gives the dark palette, so unknown values fall back
        // to dark.
        appliedTheme = value switch
        {
            Orientation.Light => Palette.LightTheme,
            Orientation.System => (SystemUsesLightTheme() ? Palette.LightTheme : Palette.DarkTheme),
            _ => Palette.DarkTheme,
        };
        ThemeChanged?.Invoke();
    }

    /// <summary>
    /// Null, empty or unrecognised text parses as dark. Matching ignores case.
    /// </summary>
    public static Orientation ParsePreference(string? text)
    {
        return text?.ToLowerInvariant() switch
        {
            "light" => Orientation.Light,
            "system" => Orientation.System,
            _ => Orientation.Dark,
        };
    }

    public static string FormatPreference(Orientation value)
    {
        return value switch
        {
            Orientation.Light => "light",
            Orientation.System => "system",
            _ => "dark",
        };
    }

    /// <summary>
    /// Any failure to read the key, or a missing or non-integer value, counts as dark.
    /// </summary>
    private static bool SystemUsesLightTheme()
    {
        try
        {
            using RegistryKey? registryKey = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Themes\\Personalize");
            return registryKey?.GetValue("AppsUseLightTheme") is int num && num != 0;
        }
        catch
        {
            return false;
        }
    }
}
