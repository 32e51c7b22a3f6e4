/*
 * Puts a text input on the left and paints Value as a muted label on the right. The label's
 * measured width decides how much room the input gets, and PreferredWidth reserves 96 pixels for
 * the input plus a 6-pixel gap and the label. Value is a plain field, so changing it needs a new
 * layout and repaint to resize the input.
 */
using App.Widgets;

namespace App.Themes;

internal sealed class ValueRow : ThemedControl
{
    public readonly TextInputRow ValueInput = new("", null)
    {
        PreferredRowHeight = 32f
    };

    public string Value = "";

    public ValueRow()
    {
        Controls.Add(ValueInput);
    }

    /// <summary>
    /// Remeasured on every access with no width limit. The extra 6 pixels pad the label box.
    /// </summary>
    private int LabelWidth
    {
        get
        {
            return Painter.MeasureText(
                Value,
                CreateFont(13f, false, FontStyle.Regular),
                int.MaxValue,
                false
            ).Width + ToPixels(6);
        }
    }

    public override int PreferredHeight(int width)
    {
        return ToPixels(32);
    }

    public override int PreferredWidth()
    {
        return ToPixels(96) + ToPixels(6) + LabelWidth;
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        ValueInput.SetBounds(
            0,
            0,
            Width - LabelWidth - ToPixels(6),
            Height
        );
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Painter.DrawText(
            e.Graphics,
            Value,
            CreateFont(13f, false, FontStyle.Regular),
            Theme().GetTextMuted(),
            new Rectangle(
                Width - LabelWidth,
                0,
                LabelWidth,
                Height
            ),
            TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine
        );
    }
}
