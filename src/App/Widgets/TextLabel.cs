using System;
using System.Drawing;
using System.Windows.Forms;

namespace App.Widgets;

/// <summary>
/// Themed text label. The style picks font and color; one style is drawn
/// upper-case with hair spaces between letters, another acts as a link with
/// an underline, hover color, hand cursor and clicks.
/// </summary>
internal sealed class TextLabel : ThemedControl
{
    public ExposureMode Style;

    public bool Bold;

    /// <summary>
    /// Wraps the text over several lines instead of ending it with an ellipsis.
    /// </summary>
    public bool Wrap;

    public bool Centered;

    public Color? ColorOverride;

    /// <summary>
    /// Supplies the text color; takes precedence over <see cref="ColorOverride"/>.
    /// </summary>
    public Func<Color>? ColorProvider;

    public float FontSize = 13f;

    public TextLabel(string text = "")
    {
        Text = text;
    }

    private Font LabelFont
    {
        get
        {
            switch (Style)
            {
                case ExposureMode.Section:
                    // This style ignores FontSize and Bold and always uses 11pt bold.
                    return CreateFont(11f, true, FontStyle.Regular);
                case ExposureMode.Title:
                    return CreateFont(FontSize, true, FontStyle.Regular);
                case ExposureMode.Hint:
                    return CreateFont(12f, false, FontStyle.Regular);
                default:
                    // Only the Link style gets an underline. Bold applies just in this default
                    // branch.
                    return CreateFont(FontSize, Bold, Style == ExposureMode.Link ? FontStyle.Underline : FontStyle.Regular);
            }
        }
    }

    private string DisplayText
    {
        get
        {
            if (Style != ExposureMode.Section)
            {
                return Text;
            }
            // Upper-cases the text and puts a hair space (U+200A) between each pair of letters.
            // Measuring and drawing both use this string, so their sizes agree.
            return Spaced(Text.ToUpperInvariant());
        }
    }

    private static string Spaced(string text)
    {
        // Empty text gives an empty string. "ab" becomes "a", a hair space, then "b".
        return string.Join<char>("\u200A", text.ToCharArray());
    }

    private Color TextColor
    {
        get
        {
            // The order is provider, then override, then the disabled color, then the style color.
            // So a provider or override also colors a disabled label.
            Func<Color>? provider = ColorProvider;
            if (provider != null)
            {
                return provider();
            }
            if (ColorOverride.HasValue)
            {
                return ColorOverride.Value;
            }
            if (!Enabled)
            {
                return Theme().GetTextDisabled();
            }
            switch (Style)
            {
                case ExposureMode.Muted:
                case ExposureMode.Hint:
                case ExposureMode.Section:
                    return Theme().GetTextMuted();
                case ExposureMode.Link:
                    // Hovered Link labels use the main text color. IsHovered is kept by the base
                    // class, which repaints on enter and leave.
                    return IsHovered ? Theme().GetText() : Theme().GetTextMuted();
                default:
                    return Theme().GetText();
            }
        }
    }

    public override int PreferredHeight(int AvailableWidth)
    {
        // Clamps the width to 1 so an unlaid-out label with zero or negative width still measures.
        // The Section style adds 1 logical pixel of height.
        return Painter.MeasureText(DisplayText, LabelFont, Math.Max(1, AvailableWidth), Wrap).Height + ToPixels(Style == ExposureMode.Section ? 1 : 0);
    }

    /// <summary>
    /// Measured on one line with no width limit, plus 2 logical pixels of slack.
    /// </summary>
    public override int PreferredWidth() => Painter.MeasureText(DisplayText, LabelFont, int.MaxValue, false).Width + ToPixels(2f);

    protected override void OnTextChanged(EventArgs e)
    {
        Invalidate();
        // Asks the parent to lay out again, since a new text can change this label's preferred
        // height.
        Parent?.PerformLayout();
        base.OnTextChanged(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // Single-line mode is centred vertically and ends with an ellipsis. Wrapped mode starts at
        // the top.
        TextFormatFlags flags =
            (Wrap ? TextFormatFlags.WordBreak : TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter)
            | (Centered ? TextFormatFlags.HorizontalCenter : TextFormatFlags.Left);
        Painter.DrawText(e.Graphics, DisplayText, LabelFont, TextColor, ClientRectangle, flags);
    }

    protected override void OnClick(EventArgs e)
    {
        // Clicks reach subscribers only for the Link style.
        if (Style == ExposureMode.Link)
        {
            base.OnClick(e);
        }
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        if (Style == ExposureMode.Link)
        {
            // The cursor is never reset. If Style changes later, the hand cursor stays.
            Cursor = Cursors.Hand;
        }
        base.OnMouseEnter(e);
    }
}
