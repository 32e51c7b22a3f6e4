/*
 * Composites either the live camera picture or a camera-symbol placeholder onto a frame of 4-byte
 * pixels whose first byte is blue. Both public methods get the overlay rectangle and corner radius
 * from FocusController.ComputeBounds, visit only the frame pixels that rectangle can touch, and
 * shade each pixel by its signed distance to a rounded box, which gives every edge one pixel of
 * anti-aliasing. Frame pixel (x, y) sits at area point (x + 0.5 + originX, y + 0.5 + originY).
 */
namespace ScreenRecorder;

/// <summary>
/// Draws the camera picture onto a 32-bit frame as a rounded overlay, with optional mirroring,
/// border and drop shadow, or a camera symbol in its place.
/// </summary>
internal static class OverlayRenderer
{
    /// <summary>
    /// Blends the camera's latest picture into the frame at the overlay's bounds. The frame
    /// covers the area starting at (<paramref name="originX"/>, <paramref name="originY"/>).
    /// </summary>
    public static unsafe void RenderOverlay(byte* pixels, int width, int height, int stride,
        float originX, float originY, float areaWidth, float areaHeight, Camera? camera,
        FocusController.FocusState state)
    {
        // A missing camera or an overlay that is practically faded out draws nothing.
        if (camera == null || state.Visible <= 0.001f)
            return;

        var (bounds, cornerRadius) = FocusController.ComputeBounds(state, areaWidth, areaHeight);
        var opacity = state.Visible;
        var side = Math.Min(bounds.Width, bounds.Height);
        // framed falls from 1 to 0 as state.Full reaches 1, so the border and shadow fade out as
        // the overlay fills the area.
        var framed = 1f - state.Full;
        var decorated = state.Border && framed > 0.001f;
        // Example: a 400 px side gives a shadow blur of 24, a shadow offset of 8 and a border of
        // 4.8 × framed.
        var shadowBlur = decorated ? Math.Max(3f, side * 0.06f) : 0f;
        var shadowOffset = decorated ? side * 0.02f : 0f;
        var shadowOpacity = decorated ? 0.38f * framed * opacity : 0f;
        var borderWidth = decorated ? Math.Max(1.2f, side * 0.012f) * framed : 0f;
        // The scanned box is widened so the shadow, which is shifted down and blurred, is not
        // clipped, plus one pixel for the anti-aliased edge.
        var margin = shadowBlur + shadowOffset + 1f;

        // Turns area coordinates into frame pixel indices and clamps them to the frame, which can
        // leave the box empty.
        var left = Math.Max(0, (int)Math.Floor(bounds.Left - margin - originX));
        var top = Math.Max(0, (int)Math.Floor(bounds.Top - margin - originY));
        var right = Math.Min(width, (int)Math.Ceiling(bounds.Right + margin - originX));
        var bottom = Math.Min(height, (int)Math.Ceiling(bounds.Bottom + margin - originY));
        if (right <= left || bottom <= top)
            return;

        // Taking the larger ratio makes the picture cover the bounds and crop the overflow rather
        // than letterbox. Example: a 640x480 camera in 300x300 bounds gives scale 0.625, so a
        // centred 480x480 region of the picture is shown.
        var scale = Math.Max(bounds.Width / camera.Width, bounds.Height / camera.Height);
        var centerX = bounds.X + bounds.Width / 2f;
        var centerY = bounds.Y + bounds.Height / 2f;
        var halfWidth = bounds.Width / 2f;
        var halfHeight = bounds.Height / 2f;
        var radius = Math.Min(cornerRadius, Math.Min(halfWidth, halfHeight));
        float mirrorSign = state.Mirror ? -1 : 1;
        var sourceWidth = camera.Width;
        var sourceHeight = camera.Height;

        byte* source;
        // The source pointer is only valid inside this fixed block, so RenderRow must run before
        // it ends.
        fixed (byte* pinned = camera.Pixels)
        {
            source = pinned;
            // Only boxes over 120000 pixels go parallel. Each row writes only its own frame row,
            // so rows are independent.
            if ((long)(bottom - top) * (right - left) > 120000L)
            {
                Parallel.For(top, bottom, RenderRow);
            }
            else
            {
                for (var y = top; y < bottom; y++)
                    RenderRow(y);
            }
        }

        void RenderRow(int y)
        {
            var row = pixels + (long)y * stride;
            var py = y + 0.5f + originY;
            for (var x = left; x < right; x++)
            {
                var px = x + 0.5f + originX;
                var distance = RoundedBoxDistance(px - centerX, py - centerY, halfWidth, halfHeight, radius);
                var pixel = row + x * 4;
                // The shadow is drawn first so the picture blends over it. It is skipped deep
                // inside the overlay, where the picture covers it.
                if (shadowOpacity > 0f && distance > -1f)
                {
                    var shadowDistance = RoundedBoxDistance(px - centerX, py - centerY - shadowOffset, halfWidth, halfHeight, radius);
                    // The shadow stays at full strength up to a quarter blur inside the shifted
                    // box and fades to zero one blur width outside it.
                    var shadow = shadowOpacity * (1f - SmoothStep(-shadowBlur * 0.25f, shadowBlur, shadowDistance));
                    if (shadow > 0.002f)
                        Blend(pixel, 0f, 0f, 0f, shadow);
                }

                // Coverage is 1 at half a pixel or more inside the edge and 0 at half a pixel or
                // more outside, linear in between.
                var coverage = Math.Clamp(0.5f - distance, 0f, 1f);
                if (coverage <= 0f)
                    continue;

                // Maps the offset from the overlay centre back into camera pixels. A negative
                // mirrorSign flips it horizontally. The −0.5 moves to pixel-centre coordinates for
                // the bilinear sample.
                var sourceX = sourceWidth / 2f + mirrorSign * (px - centerX) / scale - 0.5f;
                var sourceY = sourceHeight / 2f + (py - centerY) / scale - 0.5f;
                Sample(source, sourceWidth, sourceHeight, sourceX, sourceY, out var blue, out var green, out var red);
                if (borderWidth > 0f)
                {
                    // edge is 0 deeper than borderWidth + 0.5 inside the outline and rises to 1
                    // near it. This lightens a ring about borderWidth wide toward white by up to
                    // 85%.
                    var edge = Math.Clamp(distance + borderWidth + 0.5f, 0f, 1f) * 0.85f;
                    blue += (255f - blue) * edge;
                    green += (255f - green) * edge;
                    red += (255f - red) * edge;
                }
                Blend(pixel, blue, green, red, coverage * opacity);
            }
        }
    }

    /// <summary>Draws a dark rounded panel with a light edge and a camera symbol at the overlay's bounds.</summary>
    public static unsafe void DrawIcon(byte* pixels, int width, int height, int stride,
        float originX, float originY, float areaWidth, float areaHeight, FocusController.FocusState state)
    {
        if (state.Visible <= 0.001f)
            return;

        var (bounds, cornerRadius) = FocusController.ComputeBounds(state, areaWidth, areaHeight);
        var opacity = state.Visible;
        var side = Math.Min(bounds.Width, bounds.Height);
        var borderWidth = Math.Max(2f, side * 0.02f);
        var centerX = bounds.X + bounds.Width / 2f;
        var centerY = bounds.Y + bounds.Height / 2f;
        var halfWidth = bounds.Width / 2f;
        var halfHeight = bounds.Height / 2f;
        var radius = Math.Min(cornerRadius, Math.Min(halfWidth, halfHeight));
        var iconWidth = side * 0.3f;
        var iconHeight = side * 0.21f;
        var lensRadius = iconHeight * 0.32f;

        // Only one pixel of margin is needed, because the placeholder has no shadow.
        var left = Math.Max(0, (int)Math.Floor(bounds.Left - originX - 1f));
        var top = Math.Max(0, (int)Math.Floor(bounds.Top - originY - 1f));
        var right = Math.Min(width, (int)Math.Ceiling(bounds.Right - originX + 1f));
        var bottom = Math.Min(height, (int)Math.Ceiling(bounds.Bottom - originY + 1f));
        for (var y = top; y < bottom; y++)
        {
            var row = pixels + (long)y * stride;
            var py = y + 0.5f + originY;
            for (var x = left; x < right; x++)
            {
                var px = x + 0.5f + originX;
                var distance = RoundedBoxDistance(px - centerX, py - centerY, halfWidth, halfHeight, radius);
                var coverage = Math.Clamp(0.5f - distance, 0f, 1f);
                if (coverage <= 0f)
                    continue;

                var pixel = row + x * 4;
                Blend(pixel, 20f, 20f, 24f, coverage * 0.35f * opacity);
                // Same ring test as the live border, scaled by coverage so the ring does not spill
                // past the anti-aliased outline.
                var edge = Math.Clamp(borderWidth + 0.5f + distance, 0f, 1f) * coverage;
                if (edge > 0f)
                    Blend(pixel, 245f, 245f, 245f, edge * 0.9f * opacity);

                // The body box is centred 0.12 icon widths left of centre. The viewfinder box is
                // centred 0.52 icon widths right of centre, so it touches the body's right side.
                var body = Math.Clamp(0.5f - RoundedBoxDistance(px - centerX + iconWidth * 0.12f, py - centerY,
                    iconWidth / 2f, iconHeight / 2f, iconHeight * 0.18f), 0f, 1f);
                var viewfinder = Math.Clamp(0.5f - RoundedBoxDistance(px - centerX - iconWidth * 0.52f, py - centerY,
                    iconWidth * 0.16f, iconHeight * 0.28f, 1f), 0f, 1f);
                var icon = Math.Max(body, viewfinder);
                var lensX = px - centerX + iconWidth * 0.12f;
                var lensY = py - centerY;
                // The lens circle shares the body's centre. Multiplying by 1 − 0.85 × lens cuts a
                // mostly dark hole into the body.
                var lens = Math.Clamp(0.5f - (MathF.Sqrt(lensX * lensX + lensY * lensY) - lensRadius), 0f, 1f);
                icon *= 1f - lens * 0.85f;
                if (icon > 0f)
                    Blend(pixel, 245f, 245f, 245f, icon * 0.9f * opacity);
            }
        }
    }

    /// <summary>Signed distance from a point to a rounded box centred on the origin.</summary>
    private static float RoundedBoxDistance(float x, float y, float halfWidth, float halfHeight, float radius)
    {
        // Negative inside, zero on the outline, positive outside. Example: half size 100x50,
        // radius 10, point (110, 0): dx = 20, dy = −40, giving 20 + 0 − 10 = 10.
        var dx = Math.Abs(x) - (halfWidth - radius);
        var dy = Math.Abs(y) - (halfHeight - radius);
        var outsideX = Math.Max(dx, 0f);
        var outsideY = Math.Max(dy, 0f);
        return MathF.Sqrt(outsideX * outsideX + outsideY * outsideY) + Math.Min(Math.Max(dx, dy), 0f) - radius;
    }

    private static float SmoothStep(float edge0, float edge1, float value)
    {
        // Hermite easing from 0 at edge0 to 1 at edge1. Here edge1 − edge0 is at least 3.75,
        // because shadowBlur is at least 3 whenever it is used.
        var t = Math.Clamp((value - edge0) / (edge1 - edge0), 0f, 1f);
        return t * t * (3f - 2f * t);
    }

    /// <summary>Bilinear sample of a 32-bit picture.</summary>
    private static unsafe void Sample(byte* source, int width, int height, float x, float y,
        out float blue, out float green, out float red)
    {
        // Clamping below width − 1 keeps x0 + 1 and y0 + 1 inside the picture, so all four
        // neighbours can be read.
        x = Math.Clamp(x, 0f, width - 1.001f);
        y = Math.Clamp(y, 0f, height - 1.001f);
        var x0 = (int)x;
        var y0 = (int)y;
        var fx = x - x0;
        var fy = y - y0;
        // Source rows are taken as tightly packed, width × 4 bytes each.
        var p00 = source + ((long)y0 * width + x0) * 4L;
        var p10 = p00 + 4;
        var p01 = p00 + width * 4;
        var p11 = p01 + 4;
        var w00 = (1f - fx) * (1f - fy);
        var w10 = fx * (1f - fy);
        var w01 = (1f - fx) * fy;
        var w11 = fx * fy;
        blue = p00[0] * w00 + p10[0] * w10 + p01[0] * w01 + p11[0] * w11;
        green = p00[1] * w00 + p10[1] * w10 + p01[1] * w01 + p11[1] * w11;
        red = p00[2] * w00 + p10[2] * w10 + p01[2] * w01 + p11[2] * w11;
    }

    private static unsafe void Blend(byte* pixel, float blue, float green, float red, float alpha)
    {
        var keep = 1f - alpha;
        // The + 0.5 rounds rather than truncates. The alpha byte moves toward opaque by the same
        // weight.
        pixel[0] = (byte)(blue * alpha + pixel[0] * keep + 0.5f);
        pixel[1] = (byte)(green * alpha + pixel[1] * keep + 0.5f);
        pixel[2] = (byte)(red * alpha + pixel[2] * keep + 0.5f);
        pixel[3] = (byte)(255f * alpha + pixel[3] * keep + 0.5f);
    }
}
