using System.Drawing;

namespace ScreenRecorder;

/// <summary>
/// The frame's aspect presets and the output quality presets. Aspect 1 to 4 are the buttons 9:16, 4:5, 1:1 and 16:9;
/// the others (free first) are in the "⋯" menu. Quality 2 (1080) is the default.
/// </summary>
internal static class AspectPresets
{
    public static readonly CropSettings[] Ratios =
    {
        new(0, 0),
        new(9, 16),
        new(4, 5),
        new(1, 1),
        new(16, 9),
        new(3, 4),
        new(4, 3),
        new(21, 9),
    };

    public static readonly QualityOption[] Qualities =
    {
        new(2160, "2160p (4K)"),
        new(1440, "1440p (2K)"),
        new(1080, "1080p (Full HD)"),
        new(720, "720p (HD)"),
        new(0, ""),
    };

    /// <summary>
    /// Video size for a frame: the short side from the quality, the other side from the aspect (a free frame keeps the
    /// region's own shape); quality 0 keeps the region's size. Both sides are even, as the encoder needs. For example
    /// 9:16 at 1080 gives 1080 x 1920.
    /// </summary>
    public static (int, int) ComputeOutputSize(CropSettings aspect, QualityOption quality, Size region)
    {
        if (quality.GetShortSide() <= 0)
            return (Even(region.Width), Even(region.Height));
        double ratio = !aspect.IsFree() ? aspect.GetWidth() / aspect.GetHeight() : region.Width > 0 && region.Height > 0 ? (double)region.Width / region.Height : 9.0 / 16.0;
        int shortSide = quality.GetShortSide();
        return ratio >= 1 ? (Even(shortSide * ratio), shortSide) : (shortSide, Even(shortSide / ratio));
    }

    private static int Even(double value) => System.Math.Max(2, (int)System.Math.Round(value / 2) * 2);
}
