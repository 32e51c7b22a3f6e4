using System;

namespace App.Widgets;

/// <summary>
/// DPI helpers. UI layout is authored in logical pixels at a 96 DPI baseline
/// and scaled with <see cref="Scale"/> and <see cref="ScaleToPixels"/>.
/// </summary>
internal static class Dpi
{
    /// <summary>
    /// DPI the UI is scaled for.
    /// </summary>
    public static int BaseDpi = 96;

    /// <summary>
    /// Scale factor of <see cref="BaseDpi"/> relative to 96 DPI.
    /// </summary>
    public static float Scale => BaseDpi / 96f;

    /// <summary>
    /// Converts a logical pixel length into physical pixels at the current
    /// DPI, rounded to the nearest integer.
    /// </summary>
    /// <param name="Value">Logical pixels</param>
    /// <returns>Physical pixels</returns>
    public static int ScaleToPixels(float Value)
    {
        // Rounds to the nearest integer with midpoint-to-even. At 144 DPI the scale is 1.5, so a
        // value of 15 gives 22.5 and rounds to 22.
        return (int)Math.Round(Value * Scale);
    }
}
