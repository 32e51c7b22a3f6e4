using App.Widgets;

namespace ScreenRecorder;

/// <summary>An output quality preset: the short side of the video in pixels, or 0 for the frame's own size.</summary>
internal sealed class QualityOption
{
    private readonly int shortSide;
    private readonly string label;

    public QualityOption(int shortSide, string label)
    {
        this.shortSide = shortSide;
        this.label = label;
    }

    public int GetShortSide() => shortSide;

    public string GetLabel() => shortSide > 0 ? label : (Translations.CurrentLanguage == ScaleMode.English ? "As on screen" : "Как на экране");
}
