namespace App.Widgets;

/// <summary>
/// Starting sits between Idle and Running while a source opens.
/// </summary>
internal enum CaptureState { Idle, Starting, Running }
internal enum FrameFormat { Rgb24, Rgb32, Argb, Yuv420, Nv12, Yuy2, Mjpeg, H264, Raw, Depth16, Gray8, Bgr, Bayer, Other }
internal enum ExposureMode { Auto, Manual, Aperture, Shutter, Fixed, Custom }
internal enum QualityLevel { Low, Medium, High, Ultra, Native }
