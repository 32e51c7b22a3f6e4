namespace Fenteria;

// How the recorder captures frames.
public enum CaptureBackend
{
    // Picks the capture path automatically.
    Auto,
    // Always GPU capture.
    Gpu,
    // Always legacy GDI capture.
    Gdi,
}
