/*
 * Holds a movable overlay region in normalized 0..1 frame coordinates (centre, size, shape, mirror
 * and border flags) plus two eased transitions, one for visibility and one for expanding to the
 * full frame. One lock guards all of it. Setters clamp or retarget under that lock, and GetStateAt
 * snapshots everything for a single Stopwatch timestamp. ComputeBounds turns such a snapshot into
 * a pixel rectangle and corner radius.
 */
using System;
using System.Drawing;
using static System.Diagnostics.Stopwatch;

namespace ScreenRecorder;

public sealed class FocusController {
	public const float MinSize = 0.1f, HalfThreshold = 0.5f, DefaultSize = 0.28f;
	public const double FullDuration = 0.3, ZoomDuration = 0.25;
	public const float RectAspectRatio = 1.3333334f;

	private readonly record struct Transition(float From, float To, long StartQpc, double Seconds) {
		public float Evaluate(long timestamp) {
			// Progress is elapsed Stopwatch ticks divided by the duration in ticks; a zero or
			// negative duration jumps straight to To.
			double normalized = Seconds <= 0 ? 1 : (timestamp - StartQpc) / (Seconds * Frequency);
			if (normalized >= 1) return To;
			if (normalized <= 0) return From;
			// Cubic ease-in-out: progress 0.25 gives 0.0625 and 0.75 gives 1 - 0.5³/2 = 0.9375.
			double eased = normalized < 0.5 ? 4 * normalized * normalized * normalized : 1 - Math.Pow(-2 * normalized + 2, 3) / 2;
			return (float)(From + (To - From) * eased);
		}

		/// <summary>
		/// Starts from the current value and scales the duration by the distance left. Reversing at
		/// 0.4 toward 1 with 0.25 s takes 0.15 s, and a zero distance gives zero seconds, which
		/// finishes at once.
		/// </summary>
		public Transition RetargetTo(float to, long timestamp, double seconds) => new Transition(Evaluate(timestamp), to, timestamp, seconds * Math.Abs(to - Evaluate(timestamp)));
		/// <summary>
		/// The exact comparison works because Evaluate returns To itself once progress reaches 1.
		/// </summary>
		public bool IsMoving(long timestamp) => Evaluate(timestamp) != To;
	}

	public readonly record struct FocusState(
		float CenterX,
		float CenterY,
		float Size,
		Verbosity Shape,
		bool Mirror,
		bool Border,
		float Visible,
		float Full
	);

	readonly object Lock = new();
	float CenterX = 0.78f;
	float CenterY = 0.84f;
	float Size = DefaultSize;
	Verbosity CurrentShape;
	bool MirrorEnabled = true;
	bool BorderEnabled = true;
	/// <summary>
	/// StartQpc 0 makes both transitions already finished, so the region starts visible and not
	/// full-frame.
	/// </summary>
	Transition VisibleAnimation = new(1, 1, 0, ZoomDuration);
	Transition FullAnimation = new(0, 0, 0, FullDuration);

	public FocusState GetStateAt(long timestamp) {
		lock (Lock) {
			return new FocusState(
				CenterX,
				CenterY,
				Size,
				CurrentShape,
				MirrorEnabled,
				BorderEnabled,
				VisibleAnimation.Evaluate(timestamp),
				FullAnimation.Evaluate(timestamp)
			);
		}
	}

	public FocusState GetState => GetStateAt(GetTimestamp());

	public bool IsAnimating {
		get {
			long timestamp = GetTimestamp();
			lock (Lock) return VisibleAnimation.IsMoving(timestamp) || FullAnimation.IsMoving(timestamp);
		}
	}

	public bool IsZoomed {
		// Reads the target rather than the current value, so this flips as soon as SetZoomed is
		// called.
		get { lock (Lock) return VisibleAnimation.To > HalfThreshold; }
	}

	public bool IsFullShown {
		get { lock (Lock) return FullAnimation.To > HalfThreshold; }
	}

	public void SetZoomed(bool value, bool animated = true) {
		long timestamp = GetTimestamp();
		// Without animation, From equals To, so Evaluate returns that value at any timestamp.
		lock (Lock) VisibleAnimation = animated ? VisibleAnimation.RetargetTo(value ? 1 : 0, timestamp, ZoomDuration) : new Transition(value ? 1 : 0, value ? 1 : 0, timestamp, ZoomDuration);
	}

	public void SetFull(bool value, bool animated = true) {
		long timestamp = GetTimestamp();
		lock (Lock) FullAnimation = animated ? FullAnimation.RetargetTo(value ? 1 : 0, timestamp, FullDuration) : new Transition(value ? 1 : 0, value ? 1 : 0, timestamp, FullDuration);
	}

	public Verbosity Shape {
		get { lock (Lock) return CurrentShape; }
		set { lock (Lock) CurrentShape = value; }
	}

	public bool Mirror {
		get { lock (Lock) return MirrorEnabled; }
		set { lock (Lock) MirrorEnabled = value; }
	}

	public bool Border {
		get { lock (Lock) return BorderEnabled; }
		set { lock (Lock) BorderEnabled = value; }
	}

	const float MaxVerticalFraction = 0.9f;

	public void SetTarget(float x, float y, float size, float aspectRatio) {
		lock (Lock) {
			float longEdge = CurrentShape == Verbosity.Circle ? 1 : RectAspectRatio;
			// aspectRatio converts a width fraction into a height fraction, and this caps the
			// height at 90% of the frame. For a rectangle at 16:9, 0.9/(1.333·1.778) ≈ 0.38.
			float sizeMax = MaxVerticalFraction / (longEdge * aspectRatio);
			Size = Math.Clamp(size, MinSize, Math.Max(MinSize, Math.Min(HalfThreshold, sizeMax)));
			(float marginX, float marginY) = Margin(Size, CurrentShape, aspectRatio);
			// Keeps the whole region inside the frame, using the half-extents from Margin.
			CenterX = Math.Clamp(x, marginX, 1 - marginX);
			CenterY = Math.Clamp(y, marginY, 1 - marginY);
		}
	}

	public (float X, float Y, float Size) CenterAndSize {
		get { lock (Lock) return (CenterX, CenterY, Size); }
	}

	public void ResetLayout(float aspectRatio) {
		SetTarget(0.78f, 0.84f, DefaultSize, aspectRatio);
	}

	/// <summary>
	/// Even indices go left and indices below 2 go to the top. The shape and size are read under
	/// the lock, but SetTarget locks again and re-clamps.
	/// </summary>
	public void MoveToCorner(int index, float aspectRatio) {
		float size;
		Verbosity shape;
		lock (Lock) {
			size = Size;
			shape = CurrentShape;
		}
		(float marginX, float marginY) = Margin(size, shape, aspectRatio);
		float inset = 0.04f;
		// Scaling by aspectRatio gives a vertical inset equal in pixels to the 0.04 horizontal
		// one.
		float nudge = 0.04f * aspectRatio;
		SetTarget(
			index % 2 == 0 ? inset + marginX : 1 - inset - marginX,
			index < 2 ? nudge + marginY : 1 - nudge - marginY,
			size,
			aspectRatio
		);
	}

	/// <summary>
	/// Returns half the region's width and height in normalized units.
	/// </summary>
	static (float X, float Y) Margin(float size, Verbosity shape, float aspectRatio) {
		float width = size;
		float height = size * (shape == Verbosity.Circle ? 1 : RectAspectRatio) * aspectRatio;
		return (width / 2, height / 2);
	}

	public static (RectangleF Rect, float Radius) ComputeBounds(FocusState state, float width, float height) {
		float diameter = state.Size * width;
		float h = state.Shape == Verbosity.Circle ? diameter : diameter * RectAspectRatio;
		RectangleF r = new(state.CenterX * width - diameter / 2, state.CenterY * height - h / 2, diameter, h);
		// Rectangles get corners at 14% of their shorter edge.
		float radius = state.Shape == Verbosity.Circle ? diameter / 2 : Math.Min(diameter, h) * 0.14f;
		float full = state.Full;
		if (full <= 0) return (r, radius);
		// Interpolates toward the whole frame by Full, and the radius shrinks to 0 at Full = 1.
		return (new RectangleF(
			r.X + (0 - r.X) * full,
			r.Y + (0 - r.Y) * full,
			r.Width + (width - r.Width) * full,
			r.Height + (height - r.Height) * full
		), radius * (1 - full));
	}
}
