using System.Linq;

namespace ScreenRecorder;

/// <summary>The region shown on a display: a free crop, or a preset view (fixed aspect
/// ratio) that can be zoomed around the pointer.</summary>
public sealed class ViewportController
{
    /// <summary>Minimum size of a region. Keeps the view from collapsing to nothing while
    /// zooming far in.</summary>
    private static readonly int MinimumSize = 64;

    /// <summary>Raised when the region changes.</summary>
    private System.Action? changed;

    /// <summary>
    /// Lock-free add: Delegate.Combine builds a new delegate, and CompareExchange publishes it only
    /// if no other thread replaced the list meanwhile; otherwise the loop retries with the value it
    /// found.
    /// </summary>
    public void AddChangedListener(System.Action listener)
    {
        for (var current = changed;;)
        {
            var expected = current;
            var combined = (System.Action?)System.Delegate.Combine(expected, listener);
            current = System.Threading.Interlocked.CompareExchange(ref changed, combined, expected);

            if (System.Object.ReferenceEquals(current, expected))
            {
                break;
            }
        }
    }

    /// <summary>
    /// Lock-free removal, retried like the add; removing a listener that was never added leaves the
    /// list as it is.
    /// </summary>
    public void RemoveChangedListener(System.Action listener)
    {
        for (var current = changed;;)
        {
            var expected = current;
            var remaining = (System.Action?)System.Delegate.Remove(expected, listener);
            current = System.Threading.Interlocked.CompareExchange(ref changed, remaining, expected);

            if (System.Object.ReferenceEquals(current, expected))
            {
                break;
            }
        }
    }

    private double aspectWidth;
    private double aspectHeight;

    private readonly System.Drawing.Rectangle area;

    /// <summary>
    /// Glide state: current values move towards the target values by a spring, one velocity per
    /// axis and per side.
    /// </summary>
    private double currentX;
    private double currentY;
    private double currentWidth;
    private double currentHeight;
    private double targetX;
    private double targetY;
    private double targetWidth;
    private double targetHeight;

    private double velocityX;
    private double velocityY;
    private double widthVelocity;
    private double heightVelocity;

    /// <summary>
    /// Pointer speed in pixels per second, smoothed; it leads the target ahead of a moving pointer.
    /// </summary>
    private double pointerSpeedX;
    private double pointerSpeedY;
    private System.Drawing.Point pointer;
    private System.Drawing.Point previousPointer;
    private System.Drawing.Point zoomAnchor;
    private bool hasPointer;

    // Set by a zoom step: the region centres on the zoom anchor until its size has settled.
    private bool zooming;

    public int GetCurrentWidth()
    {
        return this.GetBounds().Width;
    }

    public int GetCurrentHeight()
    {
        return this.GetBounds().Height;
    }

    public int GetCurrentX()
    {
        return this.GetBounds().X;
    }

    public int GetCurrentY()
    {
        return this.GetBounds().Y;
    }

    /// <summary>
    /// Whole-pixel region reported to callers; the double fields below hold the sub-pixel glide
    /// state behind it.
    /// </summary>
    private System.Drawing.Rectangle bounds;

    public System.Drawing.Rectangle GetBounds()
    {
        return this.bounds;
    }

    private void SetBounds(System.Drawing.Rectangle value)
    {
        bounds = value;
    }

    /// <summary>Whether a preset view is active (fixed aspect ratio).</summary>
    public bool HasAspectRatio()
    {
        return aspectWidth > 0 && aspectHeight > 0;
    }
    /// <summary>Whether an oversized region is only shrunk once it exceeds the area on both sides.</summary>
    private bool fitInside;
    public bool IsFitInside()
    {
        return fitInside;
    }
    public void SetFitInside(bool value)
    {
        fitInside = value;
    }

    /// <summary>Whether the pointer moves the view.</summary>
    private bool followEnabled = true;
    public bool IsFollowEnabled()
    {
        return followEnabled;
    }
    public void SetFollowEnabled(bool value)
    {
        followEnabled = value;
    }
    /// <summary>While frozen the pointer does not move the view.</summary>
    private bool frozen;
    public bool IsFrozen()
    {
        return frozen;
    }
    public void SetFrozen(bool value)
    {
        frozen = value;
    }
    /// <summary>Share of the region's size the pointer is kept away from its edges (0 to 0.4).</summary>
    private double edgeMargin = 0.05;
    public double GetEdgeMargin()
    {
        return this.edgeMargin;
    }
    public void SetEdgeMargin(double value)
    {
        edgeMargin = System.Math.Clamp(value, 0, 0.4);
    }
    /// <summary>Glide stiffness of the tracking (rad/s); 0 jumps straight to the target.</summary>
    private double springStiffness = 22;
    public double GetSpringStiffness()
    {
        return this.springStiffness;
    }
    public void SetSpringStiffness(double value)
    {
        springStiffness = System.Math.Max(0, value);
    }
    private bool IsTracking()
    {
        return this.IsFollowEnabled() && !this.IsFrozen();
    }
    /// <summary>Smallest region height zooming in allows, as a percentage of the smallest
    /// display's height.</summary>
    private int zoomPercent = 50;
    public int GetZoomPercent()
    {
        return this.zoomPercent;
    }
    public void SetZoomPercent(int value)
    {
        zoomPercent = System.Math.Clamp(value, 10, 100);
    }

    public ViewportController()
        : this(System.Windows.Forms.SystemInformation.VirtualScreen, System.Windows.Forms.Screen.AllScreens.Select(screen => screen.Bounds).ToArray())
    {
    }

    /// <summary>A view over a single rectangle.</summary>
    internal ViewportController(System.Drawing.Rectangle area)
        : this(area, [area])
    {
    }

    /// <param name="area">The union of all displays: where the region starts, and the limit it is kept in.</param>
    /// <param name="displays">The displays' bounds: zooming in stops relative to the smallest one.</param>
    internal ViewportController(System.Drawing.Rectangle area, System.Drawing.Rectangle[] displays)
    {
        this.area = area;
        // An empty display list falls back to the area itself, so the smallest-display lookup in
        // ZoomAt always has an element.
        this.displays = displays.Length > 0 ? displays : [area];

        // Starts at 600 x 400 centred, or the whole area on a side if the area is smaller. For
        // example, a 1920 x 1080 area gives x = 660, y = 340.
        var width = System.Math.Min(600, this.area.Width);
        var height = System.Math.Min(400, this.area.Height);
        var x = this.area.X + ((this.area.Width - width) / 2);
        var y = this.area.Y + ((this.area.Height - height) / 2);

        this.SetBounds(new System.Drawing.Rectangle(x, y, width, height));
        this.ResetState();
    }

    /// <summary>The displays' bounds; zooming in stops relative to the smallest one.</summary>
    private readonly System.Drawing.Rectangle[] displays;

    /// <summary>Points the glide towards the given pointer position.</summary>
    public void UpdatePointer(System.Drawing.Point position)
    {
        // On the first pointer after a reset the previous position is set to this one, so the
        // speed starts at zero and not at a jump from a stale point.
        if (!hasPointer)
        {
            previousPointer = position;
        }

        pointer = position;
        hasPointer = true;
    }

    /// <summary>Settles every value on the current bounds and forgets the pointer.</summary>
    public void ResetState()
    {
        this.currentX = this.targetX = this.GetBounds().X;
        this.currentY = this.targetY = this.GetBounds().Y;
        this.currentWidth = this.targetWidth = this.GetBounds().Width;
        this.currentHeight = this.targetHeight = this.GetBounds().Height;
        velocityX = velocityY = widthVelocity = heightVelocity = 0;
        pointerSpeedX = pointerSpeedY = 0;
        hasPointer = zooming = false;
    }

    /// <summary>
    /// Glides the values towards their targets (position <see cref="targetX"/>, size
    /// <see cref="targetWidth"/>; frame time independent).
    /// </summary>
    /// <returns>Whether the region moved or resized.</returns>
    public bool StepAnimation(double elapsedSeconds)
    {
        // A zero, negative, NaN or infinite time is ignored and nothing moves.
        if (elapsedSeconds <= 0 || !double.IsFinite(elapsedSeconds))
        {
            return false;
        }

        // Clamped, so a long pause doesn't end up in one big jump.
        var step = System.Math.Min(elapsedSeconds, 0.05);

        Spring(ref currentWidth, targetWidth, ref widthVelocity, step);
        Spring(ref currentHeight, targetHeight, ref heightVelocity, step);

        // The size is rounded and kept at least MinimumSize before the aspect fit and the area
        // limit are applied; the position axes then use this final size.
        var width = System.Math.Max(MinimumSize, (int)System.Math.Round(currentWidth));
        var height = System.Math.Max(MinimumSize, (int)System.Math.Round(currentHeight));

        if (this.HasAspectRatio())
        {
            this.FitAspect(ref width, ref height);
        }

        // The size as it fits in the area.
        var size = this.Constrain(new System.Drawing.Rectangle((int)System.Math.Round(currentX), (int)System.Math.Round(currentY), width, height)).Size;
        width = size.Width;
        height = size.Height;

        if (hasPointer)
        {
            // The pointer's speed, smoothed over about 50 ms. While a zoom step settles the
            // region centres on the zoom anchor; otherwise the target is pushed along so the
            // pointer, led a little by its speed, stays inside the margins.
            var smoothing = 1 - System.Math.Exp(-step / 0.05);
            // Each per-frame speed is capped at ±10000 px/s before smoothing, so a pointer warp
            // adds only a bounded push. At 60 fps (step about 0.0167 s) the smoothing is about
            // 0.28 per frame.
            pointerSpeedX += ((System.Math.Clamp((pointer.X - previousPointer.X) / step, -10000, 10000) - pointerSpeedX) * smoothing);
            pointerSpeedY += ((System.Math.Clamp((pointer.Y - previousPointer.Y) / step, -10000, 10000) - pointerSpeedY) * smoothing);
            // Updated every frame, so the next speed is measured over one step only.
            previousPointer = pointer;

            if (zooming)
            {
                targetX = zoomAnchor.X - (width / 2.0);
                targetY = zoomAnchor.Y - (height / 2.0);
            }
            else if (this.IsTracking())
            {
                var marginX = width * edgeMargin;
                var marginY = height * edgeMargin;
                var leadX = LeadTarget(pointer.X, pointerSpeedX, currentX, width, marginX);
                var leadY = LeadTarget(pointer.Y, pointerSpeedY, currentY, height, marginY);
                // The target moves only as much as keeps the led pointer within the margins;
                // otherwise it stays put, so small movements inside the region don't pan it.
                targetX = System.Math.Clamp(targetX, leadX - width + marginX, leadX - marginX);
                targetY = System.Math.Clamp(targetY, leadY - height + marginY, leadY - marginY);
            }
        }

        // The target is held in the area before the glide, so the spring never aims outside it.
        targetX = ClampAxis(targetX, width, area.Left, area.Width);
        targetY = ClampAxis(targetY, height, area.Top, area.Height);

        Spring(ref currentX, targetX, ref velocityX, step, springStiffness);
        Spring(ref currentY, targetY, ref velocityY, step, springStiffness);

        if (hasPointer && this.IsTracking() && !zooming)
        {
            // On top of the glide, the region never leaves the pointer behind.
            KeepPointerInside(ref currentX, pointer.X, width, area.Left, area.Width, edgeMargin);
            KeepPointerInside(ref currentY, pointer.Y, height, area.Top, area.Height, edgeMargin);
        }

        currentX = ClampAxis(currentX, width, area.Left, area.Width);
        currentY = ClampAxis(currentY, height, area.Top, area.Height);

        // Velocity pushing into an edge is dropped, so the region doesn't stick to the border and
        // bounce back after the clamp.
        if (((currentX <= area.Left) && velocityX < 0) || ((currentX + width >= area.Right) && velocityX > 0))
        {
            velocityX = 0;
        }

        if (((currentY <= area.Top) && velocityY < 0) || ((currentY + height >= area.Bottom) && velocityY > 0))
        {
            velocityY = 0;
        }

        // Zoom centring ends once both sides are within half a pixel of their targets; pointer
        // tracking then takes over.
        if (zooming && System.Math.Abs(currentWidth - targetWidth) < 0.5 && System.Math.Abs(currentHeight - targetHeight) < 0.5)
        {
            zooming = false;
        }

        var result = this.Constrain(new System.Drawing.Rectangle((int)System.Math.Round(currentX), (int)System.Math.Round(currentY), width, height));

        // Listeners are notified only when the whole-pixel bounds change.
        if (result == this.GetBounds())
        {
            return false;
        }

        this.SetBounds(result);
        this.changed?.Invoke();
        return true;
    }

    /// <summary>One axis of the region: inside its own area if that can hold it, the middle otherwise.</summary>
    private static double ClampAxis(double position, int size, int start, int length)
    {
        // A region larger than its axis is centred, so it overhangs equally on both sides.
        return size <= length
            ? System.Math.Clamp(position, start, start + length - size)
            : start + ((length - size) / 2.0);
    }

    /// <summary>
    /// The pointer position led ahead by its speed, faded in as the pointer moves past the
    /// region's middle in the direction of travel, and capped at the given lead.
    /// </summary>
    private static double LeadTarget(int pointerPosition, double speed, double position, int size, double maxLead)
    {
        // Fade is 0 until the pointer has passed the middle in its direction of travel, and
        // reaches 1 after a further 22% of the size. The lead is 0.12 s of speed, capped at 30% of
        // the size or the margin, whichever is smaller.
        var fade = System.Math.Clamp(((pointerPosition - position) - (size / 2.0)) * System.Math.Sign(speed) / (size * 0.22), 0, 1);
        var cap = System.Math.Min(size * 0.3, maxLead);
        return pointerPosition + (System.Math.Clamp(speed * 0.12, -cap, cap) * fade);
    }

    /// <summary>
    /// Holds the region so the pointer stays a small inset away from its edges, as long as
    /// the region is smaller than the area.
    /// </summary>
    private static void KeepPointerInside(ref double position, int pointerPosition, int size, int start, int length, double margin)
    {
        if (size < length)
        {
            // The inset is the smallest of 24 px, 8% of the size and the margin share. For
            // example, width 600 with margin 0.05 gives min(24, 48, 30) = 24.
            var inset = System.Math.Min(System.Math.Min(24d, size * 0.08), size * margin);
            var minimum = System.Math.Clamp(pointerPosition + inset - size, start, start + length - size);
            var maximum = System.Math.Clamp(pointerPosition - inset, start, start + length - size);
            position = System.Math.Clamp(position, minimum, maximum);
        }
    }

    /// <summary>
    /// One axis of a critically damped glide towards its target (stiffness in rad/s),
    /// solved so it doesn't depend on the frame rate, and snapping once it settles.
    /// </summary>
    private static void Spring(ref double value, double target, ref double velocity, double step, double stiffness = 22)
    {
        // Stiffness zero or below jumps straight to the target.
        if (stiffness <= 0)
        {
            value = target;
            velocity = 0;
            return;
        }

        var offset = value - target;
        // Exact critically damped solution x(t) = (x0 + (v0 + w·x0)·t)·e^(−w·t), so the result
        // doesn't depend on how the time is split into frames.
        var momentum = velocity + (stiffness * offset);
        var decay = System.Math.Exp(-stiffness * step);
        value = target + ((offset + (momentum * step)) * decay);
        velocity = (velocity - (stiffness * momentum * step)) * decay;

        // Snaps within 0.01 px and 0.1 px/s, so the values settle exactly rather than approaching
        // without end.
        if (System.Math.Abs(value - target) < 0.01 && System.Math.Abs(velocity) < 0.1)
        {
            value = target;
            velocity = 0;
        }
    }

    /// <summary>
    /// Uses the whole area, zoomed all the way out, with the preset's aspect ratio kept; centred.
    /// </summary>
    public void ResetToAspect()
    {
        int width;
        int height;

        if (this.HasAspectRatio())
        {
            // Fills the area's width first, then the height if the ratio makes it too tall. For
            // example, 16:9 in 1920 x 1200 gives 1920 x 1080.
            var ratio = aspectWidth / aspectHeight;
            width = area.Width;
            height = (int)System.Math.Round(width / ratio);

            if (height > area.Height)
            {
                height = area.Height;
                width = (int)System.Math.Round(height * ratio);
            }

            this.FitAspect(ref width, ref height);
        }
        else
        {
            width = area.Width;
            height = area.Height;
        }

        var x = area.X + ((area.Width - width) / 2);
        var y = area.Y + ((area.Height - height) / 2);
        this.SetBounds(this.Constrain(new System.Drawing.Rectangle(x, y, width, height)));
        this.ResetState();
        this.changed?.Invoke();
    }

    /// <summary>
    /// Zooms the view around the pointer by wheel clicks: each click changes both sides by
    /// the given percentage, so the aspect ratio is kept. The region then glides there.
    /// </summary>
    /// <param name="position">Where the pointer is.</param>
    /// <param name="clicks">Wheel clicks (negative zooms in).</param>
    /// <param name="percentPerClick">Size change per click, in percent.</param>
    public void ZoomAt(System.Drawing.Point position, int clicks, double percentPerClick)
    {
        if (clicks == 0)
        {
            return;
        }

        // For example, 2 clicks at 10% give 1.2, and −3 clicks give 0.7. A factor of zero or
        // below, from a large zoom-in, becomes 0.5 so the size stays positive.
        var factor = 1 + ((clicks * percentPerClick) / 100);

        if (factor <= 0)
        {
            factor = 0.5;
        }

        // Scales the target size, not the current one, so quick wheel clicks add up before the
        // glide catches up.
        int width = System.Math.Max(MinimumSize, (int)System.Math.Round(targetWidth * factor));
        int height = System.Math.Max(MinimumSize, (int)System.Math.Round(targetHeight * factor));

        if (this.HasAspectRatio())
        {
            this.FitAspect(ref width, ref height);
        }

        if (width < MinimumSize)
        {
            width = MinimumSize;
        }

        if (height < MinimumSize)
        {
            height = MinimumSize;
        }

        // Never smaller than the zoom percentage of the smallest display's height.
        var minimumHeight = displays.Min(display => display.Height) * zoomPercent / 100d;

        if (height < minimumHeight)
        {
            var scale = minimumHeight / height;
            width = (int)System.Math.Ceiling(width * scale);
            height = (int)System.Math.Ceiling(height * scale);

            if (this.HasAspectRatio())
            {
                this.FitAspect(ref width, ref height);
            }
        }

        // Never larger than the area: in fit mode until one side fits, otherwise both.
        var fit = this.IsFitInside()
            ? System.Math.Max(area.Width / (double)width, area.Height / (double)height)
            : System.Math.Min(area.Width / (double)width, area.Height / (double)height);

        if (fit < 1)
        {
            width = System.Math.Max(MinimumSize, (int)System.Math.Round(width * fit));
            height = System.Math.Max(MinimumSize, (int)System.Math.Round(height * fit));

            if (this.HasAspectRatio())
            {
                this.FitAspect(ref width, ref height);
            }
        }

        // Only the size is taken as the target; the position comes from the zoom anchor while
        // StepAnimation is zooming.
        var result = this.Constrain(new System.Drawing.Rectangle(position.X - (width / 2), position.Y - (height / 2), width, height));
        targetWidth = result.Width;
        targetHeight = result.Height;

        this.UpdatePointer(position);
        zoomAnchor = position;
        zooming = true;
    }

    /// <summary>
    /// Fits (or frees, with both values zero) the view to a preset aspect ratio, kept
    /// centred where it is.
    /// </summary>
    public void SetAspectRatio(double width, double height)
    {
        aspectWidth = width;
        aspectHeight = height;

        // Both values zero (or any non-positive value) frees the crop; the bounds stay as they
        // are.
        if (!this.HasAspectRatio())
        {
            this.ResetState();
            this.changed?.Invoke();
            return;
        }

        var newWidth = this.GetBounds().Width;
        var newHeight = this.GetBounds().Height;
        this.FitAspect(ref newWidth, ref newHeight);

        var centerX = this.GetBounds().X + (this.GetBounds().Width / 2);
        var centerY = this.GetBounds().Y + (this.GetBounds().Height / 2);
        var x = centerX - (newWidth / 2);
        var y = centerY - (newHeight / 2);
        this.SetBounds(this.Constrain(new System.Drawing.Rectangle(x, y, newWidth, newHeight)));
        this.ResetState();
        this.changed?.Invoke();
    }

    /// <summary>The aspect ratio of the view's preset (both zero when freely resizing).</summary>
    public (double Width, double Height) GetAspectRatio()
    {
        return (aspectWidth, aspectHeight);
    }

    /// <summary>Moves the viewport to the given top-left, held in the area.</summary>
    public void MoveTo(System.Drawing.Point topLeft)
    {
        var result = this.Constrain(new System.Drawing.Rectangle(topLeft, this.GetBounds().Size));

        if (result == this.GetBounds())
        {
            return;
        }

        this.SetBounds(result);
        this.ResetState();
        this.changed?.Invoke();
    }

    /// <summary>Moves the viewport so the given point is in its middle.</summary>
    public void MoveCenterTo(System.Drawing.Point center)
    {
        this.MoveTo(new System.Drawing.Point(center.X - (this.GetBounds().Width / 2), center.Y - (this.GetBounds().Height / 2)));
    }

    /// <summary>Aims the crop at a fixed rectangle (the size limits still hold).</summary>
    public void SetBoundsClamped(System.Drawing.Rectangle rect)
    {
        // A rectangle below MinimumSize on either side is ignored without raising a change.
        if (rect.Width < MinimumSize || rect.Height < MinimumSize)
        {
            return;
        }

        var width = rect.Width;
        var height = rect.Height;

        if (this.HasAspectRatio())
        {
            this.FitAspect(ref width, ref height);
        }

        this.SetBounds(this.Constrain(new System.Drawing.Rectangle(rect.X + ((rect.Width - width) / 2), rect.Y + ((rect.Height - height) / 2), width, height)));
        this.ResetState();
        this.changed?.Invoke();
    }

    /// <summary>Sets the crop's size, keeping its centre.</summary>
    public void SetSize(int width, int height)
    {
        var centerX = this.GetBounds().X + (this.GetBounds().Width / 2);
        var centerY = this.GetBounds().Y + (this.GetBounds().Height / 2);
        var x = centerX - (width / 2);
        var y = centerY - (height / 2);
        var result = this.Constrain(new System.Drawing.Rectangle(x, y, width, height));
        this.SetBounds(result);
        this.ResetState();
        this.changed?.Invoke();
    }

    /// <summary>Shrinks one side so the size matches the preset's aspect ratio.</summary>
    private void FitAspect(ref int width, ref int height)
    {
        // Callers only reach this with an active aspect ratio; the shorter side stays and the
        // other side shrinks, never below MinimumSize.
        var ratio = aspectWidth / aspectHeight;
        var current = width / (double)height;

        // Within 0.001 of the ratio the size stays, so rounding doesn't trim a pixel back and
        // forth on every frame.
        if (System.Math.Abs(current - ratio) < 0.001)
        {
            return;
        }

        if (current < ratio)
        {
            height = System.Math.Max(MinimumSize, (int)System.Math.Round(width / ratio));
            return;
        }

        width = System.Math.Max(MinimumSize, (int)System.Math.Round(height * ratio));
    }

    /// <summary>Shrinks the rect to fit and holds it in the area, keeping its aspect ratio.</summary>
    private System.Drawing.Rectangle Constrain(System.Drawing.Rectangle rect)
    {
        var left = area.X;
        var top = area.Y;
        var width = area.Width;
        var height = area.Height;

        if (this.IsFitInside())
        {
            // Fit-inside shrinks only when both sides overflow; with one side over, that axis is
            // centred and overhangs the area.
            if (rect.Width > width && rect.Height > height)
            {
                var scale = System.Math.Min(width / (double)rect.Width, height / (double)rect.Height);
                rect.Width = System.Math.Max(MinimumSize, (int)(rect.Width * scale));
                rect.Height = System.Math.Max(MinimumSize, (int)(rect.Height * scale));
            }

            var fittedWidth = rect.Width;
            var fittedHeight = rect.Height;

            if (this.HasAspectRatio())
            {
                this.FitAspect(ref fittedWidth, ref fittedHeight);
            }

            rect.Width = fittedWidth;
            rect.Height = fittedHeight;
            rect.X = rect.Width > width ? left + ((width - rect.Width) / 2) : System.Math.Clamp(rect.X, left, (left + width) - rect.Width);
            rect.Y = rect.Height > height ? top + ((height - rect.Height) / 2) : System.Math.Clamp(rect.Y, top, (top + height) - rect.Height);
            return rect;
        }

        // Otherwise it shrinks when either side overflows, with the same scale for both sides so
        // the ratio is kept.
        if (rect.Width > width || rect.Height > height)
        {
            var scale = System.Math.Min((double)width / (double)rect.Width, (double)height / (double)rect.Height);
            rect.Width = System.Math.Max(MinimumSize, (int)System.Math.Round(rect.Width * scale));
            rect.Height = System.Math.Max(MinimumSize, (int)System.Math.Round(rect.Height * scale));
        }

        if (rect.X < left)
        {
            rect.X = left;
        }

        if (rect.Y < top)
        {
            rect.Y = top;
        }

        // Checked after the left and top clamps, so the right and bottom edges win when both
        // apply.
        if (rect.Right > left + width)
        {
            rect.X = left + width - rect.Width;
        }

        if (rect.Bottom > top + height)
        {
            rect.Y = top + height - rect.Height;
        }

        return rect;
    }
}
