namespace ScreenRecorder;

/// <summary>The activated licence key, kept in the config folder.</summary>
internal static class SettingsReader
{
    internal static string LicenseKeyPath => Path.Combine(AppPaths.UserConfigDirectory, "license-key.txt");

    /// <summary>The key of the last activation, or null when none is stored.</summary>
    public static string? GetLicenseKey() => File.Exists(LicenseKeyPath) ? File.ReadAllText(LicenseKeyPath).Trim() : null;
}
