namespace ScreenRecorder;

/// <summary>One camera frame: 32bpp pixels, rows top-down with no padding, and its times.</summary>
public sealed class Camera
{
    public Camera(int width, int height)
    {
        Width = width;
        Height = height;
        Pixels = new byte[width * height * 4];
    }

    public byte[] Pixels { get; }
    public int Width { get; }
    public int Height { get; }
    public long Timestamp { get; set; }      // Stopwatch ticks, with the latency taken off
    public long SampleTime { get; set; }     // The camera's own time, 100 ns units
    public long ArrivedAt { get; set; }      // Stopwatch ticks when the frame was read
}
