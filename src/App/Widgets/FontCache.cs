using System.Runtime.CompilerServices;

namespace App.Widgets;

// Creates fonts sized in device-independent pixels (1/96 inch), so that form text keeps the same
// apparent size at any Windows display scale. Cached per size, style, DPI and weight.
public static class FontCache
{
    private static readonly Dictionary<(float size, FontStyle style, int dpi, bool semibold), Font> cache = new Dictionary<(float, FontStyle, int, bool), Font>();

    public static Font GetFont(float size, int dpi, FontStyle style = FontStyle.Regular, bool semibold = false)
    {
        (float, FontStyle, int, bool) key = (size, style, dpi, semibold);
        // The lock makes the lookup and insert atomic, so two threads never create two fonts for
        // the same key.
        lock (cache)
        {
            if (!cache.TryGetValue(key, out var value))
            {
                // The font is created in pixel units at size * dpi / 96. For example, size 12 at
                // 144 DPI gives an 18 px font. Cached fonts are shared, so callers must not
                // dispose them.
                value = new Font(semibold ? "Segoe UI Semibold" : "Segoe UI", size * dpi / 96f, style, GraphicsUnit.Pixel);
                cache[key] = value;
            }
            return value;
        }
    }
}
