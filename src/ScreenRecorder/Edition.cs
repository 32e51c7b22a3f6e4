namespace ScreenRecorder;

/// <summary>Free or Pro, as the stored licence says.</summary>
internal static class Edition
{
    public static bool IsPro() => new LicenseManager().IsPro();
}
