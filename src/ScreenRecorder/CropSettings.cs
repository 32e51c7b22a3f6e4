using App.Widgets;

namespace ScreenRecorder;

/// <summary>An aspect preset of the frame: width:height, or 0:0 for a free frame.</summary>
internal sealed class CropSettings
{
    private readonly double width;
    private readonly double height;

    public CropSettings(double width, double height)
    {
        this.width = width;
        this.height = height;
    }

    public double GetWidth() => width;

    public double GetHeight() => height;

    public bool IsFree() => width <= 0 || height <= 0;

    public string Describe() => IsFree() ? (Translations.CurrentLanguage == ScaleMode.English ? "Free" : "Свободное") : $"{width}:{height}";
}
