/*
 * Shows a list of tab names on the left and a timer string on the right, with an alternate colour
 * set while IsActive. SetTabs compares all four values with the current ones and repaints only if
 * any differ, so it can be called repeatedly with unchanged data. Painting measures and draws the
 * timer first, so the tabs know how much width remains, and tabs stop once no room is left.
 */
namespace App.Widgets;

internal sealed class TabStatusBar : ThemedControl
{
    public string[] Tabs = [];
    public int SelectedTab = -1;
    public string TimerText = "00:00:00";
    public bool IsActive;

    public void SetTabs(string[] tabs, int selectedTab, string timerText, bool isActive)
    {
        // SequenceEqual compares element by element, so a new array holding the same names counts
        // as unchanged.
        if (tabs.SequenceEqual(Tabs) && selectedTab == SelectedTab && timerText == TimerText && isActive == IsActive)
        {
            return;
        }

        Tabs = tabs;
        SelectedTab = selectedTab;
        TimerText = timerText;
        IsActive = isActive;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        // Only the active state fills the whole surface with the pause background.
        if (IsActive)
        {
            g.Clear(Theme().GetPauseBack());
        }

        using (var pen = new Pen(IsActive ? Theme().GetPauseBorder() : Theme().GetSeparator(), Math.Max(1, ToPixels(1))))
        {
            g.DrawLine(
                pen,
                0,
                0,
                Width,
                0
            );
        }

        var textColor = IsActive ? Theme().GetPauseText() : Theme().GetTextMuted();
        // The timer box is its measured text plus 2 pixels and ends 16 pixels from the right edge.
        var timerWidth = Painter.MeasureText(
            TimerText,
            CreateFont(13f, false, FontStyle.Regular),
            int.MaxValue,
            false
        ).Width + ToPixels(2);
        Painter.DrawText(
            g,
            TimerText,
            CreateFont(13f, false, FontStyle.Regular),
            textColor,
            new Rectangle(
                Width - ToPixels(16) - timerWidth,
                0,
                timerWidth,
                Height
            ),
            TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine
        );
        var left = ToPixels(16);
        // A tab is drawn only if it starts before limit, which keeps 12 pixels clear before the
        // timer. For example, Width 400 with a 60-pixel timer at unit scale gives limit 400 − 16 −
        // 60 − 12 = 312.
        var limit = Width - ToPixels(16) - timerWidth - ToPixels(12);
        for (var x = 0; x < Tabs.Length && left < limit; x += 1)
        {
            var selected = x == SelectedTab;
            var font = CreateFont(
                13f,
                selected,
                FontStyle.Regular
            );
            // The last tab that fits its start is narrowed to the space left and shortened with an
            // ellipsis. Tabs are spaced 14 pixels apart.
            var width = Math.Min(
                Painter.MeasureText(
                    Tabs[x],
                    font,
                    int.MaxValue,
                    false
                ).Width + ToPixels(2),
                limit - left
            );
            // SelectedTab -1 highlights no tab. The selected tab uses the pause timer colour while
            // active and the normal text colour otherwise.
            Painter.DrawText(
                g,
                Tabs[x],
                font,
                selected && IsActive
                    ? Theme().GetPauseTimer()
                    : selected
                        ? Theme().GetText()
                        : textColor,
                new Rectangle(
                    left,
                    0,
                    width,
                    Height
                ),
                TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis
            );
            left += width + ToPixels(14);
        }
    }
}
