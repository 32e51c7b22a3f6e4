/*
 * Lays out a key input and an activate button on one 40-pixel row. The button sits at the right
 * edge and is never narrower than 118 pixels; the input fills the rest, less an 8-pixel gap. The
 * input's text box strips whitespace from pasted text.
 */
using App.Widgets;

namespace App.Themes;

internal sealed class LicenseKeyPanel : ThemedControl
{
    public readonly TextInputRow KeyInput = new("FG2-XXXXXX-XXXXXX-…", new PasteFilterTextBox());
    public readonly ActionButton ActivateButton = new("")
    {
        ButtonHeight = 40f,
        FontSize = 14f
    };

    public LicenseKeyPanel()
    {
        Controls.Add(KeyInput);
        Controls.Add(ActivateButton);
    }

    public override int PreferredHeight(int width)
    {
        return ToPixels(40f);
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        var buttonWidth = Math.Max(ToPixels(118), ActivateButton.PreferredWidth());
        ActivateButton.SetBounds(
            Width - buttonWidth,
            0,
            buttonWidth,
            Height
        );
        KeyInput.SetBounds(
            0,
            0,
            Width - buttonWidth - ToPixels(8),
            Height
        );
    }
}
