/*
 * Owner-drawn WinForms widgets: inputs, buttons, a progress track, labelled rows and simple layout
 * containers, all derived from ThemedControl. Each reports its size through PreferredWidth and
 * PreferredHeight, in units turned into device pixels by ToPixels. The containers (LabeledRow,
 * ColumnPanel, SplitPanel, HorizontalStack) ask ThemedControl children for those sizes and fall
 * back to Width and Height for other controls. Colors are read from Theme() at paint time. Value
 * changes in the spinner, choice button and percentage row are announced through private event
 * fields that callers reach via Add/Remove methods, and each such change also calls Invalidate.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace App.Widgets;

/// <summary>Stepped numeric control showing the value with its suffix, and hover chevrons on either side; the left half steps down, the right half up.</summary>
internal sealed class NumericSpinner : ThemedControl {
    /// <summary>
    /// Written only by the Value setter, which clamps before storing.
    /// </summary>
    private int value;
    public int Minimum;
    public int Maximum = 100;
    public int Step = 1;
    public string Suffix = "";
    /// <summary>
    /// Raised only when a set really changes the stored value; callers attach and detach through
    /// AddValueChanged and RemoveValueChanged.
    /// </summary>
    private EventHandler? valueChanged;

    public NumericSpinner() {
        SetStyle(ControlStyles.Selectable, true);
        TabStop = true;
        Cursor = Cursors.Hand;
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int Value {
        get => value;
        set {
            // Clamp first, so a step past a bound lands on the bound: with Maximum 100 and Step 5,
            // 98 + 5 becomes 100. Math.Clamp throws ArgumentException if Minimum is greater than
            // Maximum.
            value = Math.Clamp(value, Minimum, Maximum);
            // At a bound a further step clamps back to the same number and returns here, so there
            // is no repaint and no event (at 100, Right gives 105, then 100, then nothing).
            if (value == this.value) return;
            this.value = value;
            Invalidate();
            valueChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public void AddValueChanged(EventHandler handler) => valueChanged += handler;

    public void RemoveValueChanged(EventHandler handler) => valueChanged -= handler;

    public override int PreferredHeight(int width) => ToPixels(32f);

    public override int PreferredWidth() => ToPixels(76f);

    /// <summary>
    /// Side under the pointer: -1 for the left half, 1 for the right half, 0 after the mouse
    /// leaves; painting uses it to pick which chevron gets the accent color.
    /// </summary>
    private int hot;

    protected override void OnMouseMove(MouseEventArgs e) {
        // The exact middle pixel counts as the right half: with Width 76, X 38 gives 1.
        int side = e.X < Width / 2 ? -1 : 1;
        // Repaint only when the pointer crosses the middle, not on every move.
        if (side != hot) { hot = side; Invalidate(); }
        base.OnMouseMove(e);
    }

    protected override void OnMouseLeave(EventArgs e) {
        // Reset so a later entry starts with neither side marked until the next mouse move.
        hot = 0;
        base.OnMouseLeave(e);
    }

    protected override void OnMouseClick(MouseEventArgs e) {
        // Same left/right split as hover: the left half steps down by Step, the right half steps
        // up.
        if (Enabled) Value = Value + (e.X < Width / 2 ? -1 : 1) * Step;
        base.OnMouseClick(e);
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e) {
        // WinForms raises MouseDoubleClick instead of MouseClick for the second of two quick
        // clicks, so stepping here as well makes each click count.
        if (Enabled) Value = Value + (e.X < Width / 2 ? -1 : 1) * Step;
        base.OnMouseDoubleClick(e);
    }

    protected override void OnKeyDown(KeyEventArgs e) {
        // Left/Down decrease and Right/Up increase, each through the clamping setter.
        if (e.KeyCode is Keys.Left or Keys.Down) Value -= Step;
        if (e.KeyCode is Keys.Right or Keys.Up) Value += Step;
        base.OnKeyDown(e);
    }

    /// <summary>
    /// Without this the arrow keys are taken as focus navigation and never reach OnKeyDown.
    /// </summary>
    protected override bool IsInputKey(Keys keyData) =>
        keyData is Keys.Left or Keys.Right or Keys.Up or Keys.Down || base.IsInputKey(keyData);

    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        RectangleF r = new(0, 0, Width, Height);
        Painter.FillRoundedRect(g, Theme().GetInput(), r, ToPixels(8f));
        Painter.DrawRoundedRect(g, Theme().GetInputBorder(), r, ToPixels(8f), Math.Max(1, ToPixels(1f)));

        Color numberColor = Enabled ? Theme().GetText() : Theme().GetTextDisabled();
        // The suffix is appended as is: Value 30 with Suffix "%" shows "30%".
        Painter.DrawText(g, Value + Suffix, CreateFont(13f, false, FontStyle.Regular), numberColor, ClientRectangle, TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);

        // Chevrons appear only while hovered and enabled; the one on the side in hot takes the
        // accent color.
        if (IsHovered && Enabled) {
            Color chevron = Theme().GetTextMuted();
            Painter.DrawText(g, "‹", CreateFont(14f, true, FontStyle.Regular), hot < 0 ? Theme().GetAccent() : chevron, new Rectangle(ToPixels(5f), 0, ToPixels(12f), Height), TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
            // The right chevron sits 17 px in from the right edge and is 12 px wide, leaving the
            // same 5 px inset as the left one.
            Painter.DrawText(g, "›", CreateFont(14f, true, FontStyle.Regular), hot > 0 ? Theme().GetAccent() : chevron, new Rectangle(Width - ToPixels(17f), 0, ToPixels(12f), Height), TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
        }
        DrawFocusRing(g, ClientRectangle, ToPixels(8f));
    }
}

/// <summary>Button showing the current choice; with items it gets a chevron and a click opens a popup menu to pick another one.</summary>
internal sealed class ChoiceButton : ThemedControl {
    /// <summary>
    /// Null makes the button a plain centered label: no chevron, no popup, no hover fill and no
    /// hand cursor.
    /// </summary>
    public string[]? Items;
    /// <summary>
    /// Passed to the popup as the current choice; it is not checked against Items' length.
    /// </summary>
    public int SelectedIndex;
    private EventHandler<int>? selectionChanged;

    public ChoiceButton(string text = "") {
        Text = text;
    }

    public void AddSelectionChanged(EventHandler<int> handler) => selectionChanged += handler;

    public void RemoveSelectionChanged(EventHandler<int> handler) => selectionChanged -= handler;

    public override int PreferredHeight(int width) => ToPixels(32f);

    /// <summary>
    /// Text width plus 40 px with items (12 px left padding and room for the chevron) or 24 px
    /// without, never under 64: a 50 px caption with items gives 90.
    /// </summary>
    public override int PreferredWidth() => Math.Max(ToPixels(64f), Painter.MeasureText(Text, CreateFont(13f, true, FontStyle.Regular), int.MaxValue, false).Width + ToPixels(Items != null ? 40 : 24));

    protected override void OnClick(EventArgs e) {
        // On a pick, store the index, show that item as Text, notify listeners, then relayout the
        // parent because the new text changes PreferredWidth.
        if (Items != null && Enabled) PopupMenu.ShowMenu(this, Items, SelectedIndex, index => {
            SelectedIndex = index;
            Text = Items[index];
            selectionChanged?.Invoke(this, index);
            Parent?.PerformLayout();
        }, 0);
        base.OnClick(e);
    }

    protected override void OnMouseEnter(EventArgs e) {
        if (Items != null) Cursor = Cursors.Hand;
        base.OnMouseEnter(e);
    }

    /// <summary>
    /// Text is painted directly, so any change needs a repaint.
    /// </summary>
    protected override void OnTextChanged(EventArgs e) {
        Invalidate();
        base.OnTextChanged(e);
    }

    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        RectangleF r = new(0, 0, Width, Height);
        // The hover fill appears only when the button can open a menu.
        Painter.FillRoundedRect(g, Items != null && IsHovered && Enabled ? Theme().GetInputHover() : Theme().GetInput(), r, ToPixels(8f));
        Painter.DrawRoundedRect(g, Theme().GetInputBorder(), r, ToPixels(8f), Math.Max(1, ToPixels(1f)));

        Color textColor = Enabled ? Theme().GetText() : Theme().GetTextDisabled();
        if (Items == null) {
            Painter.DrawText(g, Text, CreateFont(13f, true, FontStyle.Regular), textColor, ClientRectangle, TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
            return;
        }
        // The text starts 12 px in and its box stops 24 px before the right edge, which keeps it
        // clear of the chevron.
        Painter.DrawText(g, Text, CreateFont(13f, true, FontStyle.Regular), textColor, new Rectangle(ToPixels(12f), 0, Width - ToPixels(36f), Height), TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
        float chevron = ToPixels(14f);
        // A 14 px chevron square, 10 px from the right edge and vertically centered.
        Painter.DrawGlyph(g, FrameFormat.ChevronDown, new RectangleF(Width - ToPixels(10f) - chevron, (Height - chevron) / 2f, chevron, chevron), Theme().GetTextMuted());
    }
}

/// <summary>Push button in one of several color styles, with an optional leading glyph and a trailing subtitle pill.</summary>
internal sealed class ActionButton : ThemedControl {
    /// <summary>
    /// The default value means no icon; layout and painting test Icon != default.
    /// </summary>
    public FrameFormat Icon;
    public string? Subtitle;
    public bool IsBold;
    public bool IsHighlighted;
    /// <summary>
    /// Used only by the Pause style, scaled by 0.25: 1 blends the fill 25% toward the pause timer
    /// color.
    /// </summary>
    public float BlendAmount;
    public QualityLevel Style = QualityLevel.Normal;
    public float ButtonHeight = 44f;
    public float FontSize = 14f;

    public ActionButton(string text = "") {
        Text = text;
        SetStyle(ControlStyles.Selectable, true);
        TabStop = true;
        Cursor = Cursors.Hand;
    }

    public override int PreferredHeight(int width) => ToPixels(ButtonHeight);

    /// <summary>
    /// Text width plus 52 px with an icon or 32 px without; a subtitle pill adds nothing here.
    /// </summary>
    public override int PreferredWidth() => Painter.MeasureText(Text, CreateFont(FontSize, IsBold, FontStyle.Regular), int.MaxValue, false).Width + ToPixels(Icon != default ? 52 : 32);

    protected override void OnTextChanged(EventArgs e) {
        Invalidate();
        base.OnTextChanged(e);
    }

    protected override void OnKeyDown(KeyEventArgs e) {
        // Enter and Space run the same OnClick path as a mouse click.
        if (e.KeyCode is Keys.Enter or Keys.Space) OnClick(EventArgs.Empty);
        base.OnKeyDown(e);
    }

    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        RectangleF r = new(0, 0, Width, Height);
        Color fill, textColor, pillColor;
        // Color.Empty marks "no border"; only the default style assigns one.
        Color border = Color.Empty;
        switch (Style) {
            case QualityLevel.Record:
                fill = Theme().GetRecord();
                textColor = Theme().GetRecordText();
                pillColor = Theme().GetRecordKey();
                break;
            case QualityLevel.Pause:
                fill = Palette.Blend(Theme().GetPauseButton(), Theme().GetPauseTimer(), BlendAmount * 0.25);
                textColor = Theme().GetPauseButtonText();
                pillColor = Theme().GetPauseKey();
                break;
            case QualityLevel.Accent:
                fill = Theme().GetAccent();
                textColor = Theme().GetAccentText();
                pillColor = Palette.Blend(Theme().GetAccent(), Color.Black, 0.2);
                break;
            case QualityLevel.Flat:
                fill = EffectiveBackColor();
                textColor = Theme().GetTextMuted();
                pillColor = Theme().GetInput();
                break;
            default:
                // A highlighted Normal button is the accent blended 75% toward the input color, a
                // light tint with an accent border.
                fill = IsHighlighted ? Palette.Blend(Theme().GetAccent(), Theme().GetInput(), 0.75) : Theme().GetInput();
                textColor = Theme().GetText();
                pillColor = Theme().GetSegmentSelected();
                border = IsHighlighted ? Theme().GetAccent() : Theme().GetInputBorder();
                break;
        }

        // The states exclude each other: disabled beats pressed, and pressed beats hovered.
        if (!Enabled) {
            // Normal and Flat styles ignore their own fill when disabled and fade from the input
            // color; the coloured styles keep their hue and blend 55% toward the background.
            bool neutral = Style is QualityLevel.Normal or QualityLevel.Flat;
            fill = neutral ? Palette.Blend(Theme().GetInput(), EffectiveBackColor(), 0.5) : Palette.Blend(fill, EffectiveBackColor(), 0.55);
            textColor = Theme().GetTextDisabled();
            pillColor = Palette.Blend(pillColor, fill, 0.6);
            if (border != Color.Empty) border = Palette.Blend(border, EffectiveBackColor(), 0.6);
        } else if (IsPressed) {
            fill = Palette.Blend(fill, Color.Black, 0.12);
        } else if (IsHovered) {
            // Hover lightens slightly more in a dark theme: 6% toward white, against 4% in a light
            // one.
            fill = Palette.Blend(fill, Color.White, ThemeManager.IsDark() ? 0.06 : 0.04);
        }

        // Buttons at least 48 units tall get a 12 radius, others 10; the focus ring reuses it.
        float radius = ToPixels(ButtonHeight >= 48f ? 12 : 10);
        Painter.FillRoundedRect(g, fill, r, radius);
        if (border != Color.Empty) Painter.DrawRoundedRect(g, border, r, radius, Math.Max(1, ToPixels(1f)));

        Font font = CreateFont(FontSize, IsBold, FontStyle.Regular);
        int textWidth = Painter.MeasureText(Text, font, int.MaxValue, false).Width;
        int iconSize = Icon != default ? ToPixels(FontSize + 2f) : 0;
        int iconGap = Icon != default ? ToPixels(10f) : 0;
        Font subtitleFont = CreateFont(12f, true, FontStyle.Regular);
        // The pill is the subtitle text plus 12 px of padding, with a 10 px gap before it.
        int subtitleWidth = Subtitle != null ? Painter.MeasureText(Subtitle, subtitleFont, int.MaxValue, false).Width + ToPixels(12f) : 0;
        int subtitleGap = Subtitle != null ? ToPixels(10f) : 0;
        int contentWidth = iconSize + iconGap + textWidth + subtitleGap + subtitleWidth;
        // Content is centered as one block. At unit scale, FontSize 14 gives a 16 px icon; with a
        // 10 px gap and 80 px text, content is 106 px, so on a 200 px button x starts at 47 and
        // the text at 73.
        int x = (Width - contentWidth) / 2;

        if (Icon != default) {
            Painter.DrawGlyph(g, Icon, new RectangleF(x, (Height - iconSize) / 2f, iconSize, iconSize), textColor);
            x += iconSize + iconGap;
        }
        // The text box gets 2 px beyond the measured width, but x then advances by the measured
        // width only, so the slack does not move the pill.
        Painter.DrawText(g, Text, font, textColor, new Rectangle(x, 0, textWidth + ToPixels(2f), Height), TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
        x += textWidth + subtitleGap;
        if (Subtitle != null) {
            // A 22 px tall pill, vertically centered.
            RectangleF pill = new(x, (Height - ToPixels(22f)) / 2f, subtitleWidth, ToPixels(22f));
            Painter.FillRoundedRect(g, pillColor, pill, ToPixels(5f));
            Painter.DrawText(g, Subtitle, subtitleFont, textColor, Rectangle.Round(pill), TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
        }
        DrawFocusRing(g, ClientRectangle, radius);
    }
}

/// <summary>Thin rounded track with a fill; the fill only drops back gradually and uses the record color while active.</summary>
internal sealed class ProgressTrack : ThemedControl {
    /// <summary>
    /// Fill fraction in 0..1.
    /// </summary>
    private float value;
    /// <summary>
    /// Switches the fill from the meter color to the record color.
    /// </summary>
    private bool active;

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool IsActive {
        get => active;
        set {
            if (active == value) return;
            active = value;
            Invalidate();
        }
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public float Progress {
        get => value;
        set {
            float v = Math.Clamp(value, 0f, 1f);
            // Rises apply at once, but each set can lower the fill by at most 0.04: from 0.5,
            // setting 0.1 stores 0.46, so the fill only reaches 0.1 after repeated sets.
            float result = v >= this.value ? v : Math.Max(v, this.value - 0.04f);
            // Changes under 0.003 are dropped to avoid repaints for invisible moves.
            if (Math.Abs(result - this.value) < 0.003f) return;
            this.value = result;
            Invalidate();
        }
    }

    public override int PreferredHeight(int width) => ToPixels(4f);

    protected override void OnPaint(PaintEventArgs e) {
        float h = Height;
        Painter.FillRoundedRect(e.Graphics, Theme().GetMeterTrack(), new RectangleF(0, 0, Width, h), h / 2);
        // No fill at 0.002 or below or while disabled; otherwise the fill is at least h wide, so a
        // small value shows as a round dot.
        if (value > 0.002f && Enabled) {
            Painter.FillRoundedRect(e.Graphics, active ? Theme().GetRecord() : Theme().GetMeter(), new RectangleF(0, 0, Math.Max(h, Width * value), h), h / 2);
        }
    }
}

/// <summary>Label + right-aligned editor, or a right-aligned trailing text when there is no editor. A toggle editor flips when the row is clicked.</summary>
internal sealed class LabeledRow : ThemedControl {
    /// <summary>
    /// Added as a child and placed at the right by OnLayout.
    /// </summary>
    public readonly Control? Editor;
    public string? TrailingText;
    public bool Compact;
    public float RowHeight = 32;

    public LabeledRow(string text, Control? editor = null) {
        Text = text;
        Editor = editor;
        if (editor != null) Controls.Add(editor);
        if (editor is ToggleSwitch toggle) {
            Cursor = Cursors.Hand;
            // Clicks on the row's own area flip the toggle unless it is disabled or read-only;
            // clicks landing on the toggle go to the toggle, not to this handler.
            Click += (_, _) => { if (toggle.Enabled && !toggle.ReadOnly) toggle.Checked = !toggle.Checked; };
        }
    }

    private Font LabelFont => Compact ? CreateFont(12f, false, FontStyle.Regular) : CreateFont(14f, false, FontStyle.Regular);

    public override int PreferredHeight(int width) {
        int own = ToPixels(Compact ? 18f : RowHeight);
        // The row is as tall as the larger of its own height (18 compact, else RowHeight) and the
        // editor's.
        return Math.Max(own, Editor is ThemedControl control ? control.PreferredHeight(width) : Editor?.Height ?? 0);
    }

    protected override void OnTextChanged(EventArgs e) {
        Invalidate();
        base.OnTextChanged(e);
    }

    public void SetTrailingText(string? text) {
        TrailingText = text;
        Invalidate();
    }

    protected override void OnLayout(LayoutEventArgs levent) {
        // Without an editor there is nothing to place; label and trailing text are painted.
        if (Editor == null) return;
        int width = Editor is ThemedControl d ? d.PreferredWidth() : Editor.Width;
        int height = Editor is ThemedControl d2 ? d2.PreferredHeight(width) : Editor.Height;
        // Cap the editor so at least 120 px stay for the label: a 76 px editor in a 400 px row
        // keeps 76 and sits at x 324.
        width = Math.Min(width, Width - ToPixels(120f));
        Editor.SetBounds(Width - width, (Height - height) / 2, width, height);
    }

    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        // The label ends 12 px before the editor, or at the full width.
        int labelRight = Editor != null ? Editor.Left - ToPixels(12f) : Width;
        int captionWidth = 0;
        // Trailing text is drawn only when there is no editor.
        if (TrailingText != null && Editor == null) {
            Font captionFont = Compact ? CreateFont(12f, false, FontStyle.Regular) : CreateFont(13f, false, FontStyle.Regular);
            // The caption takes at most half the row and is cut with an ellipsis beyond that.
            captionWidth = Math.Min(Width / 2, Painter.MeasureText(TrailingText, captionFont, int.MaxValue, false).Width + ToPixels(2f));
            Painter.DrawText(g, TrailingText, captionFont, Enabled ? Theme().GetTextMuted() : Theme().GetTextDisabled(), new Rectangle(Width - captionWidth, 0, captionWidth, Height), TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.Right);
            labelRight = Width - captionWidth - ToPixels(12f);
        }
        // Compact rows use the muted color; disabled wins over both.
        Color bodyColor = !Enabled ? Theme().GetTextDisabled() : Compact ? Theme().GetTextMuted() : Theme().GetText();
        // Math.Max keeps the label box at least 1 px wide when the space left is zero or negative.
        Painter.DrawText(g, Text, LabelFont, bodyColor, new Rectangle(0, 0, Math.Max(1, labelRight), Height), TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
    }
}

/// <summary>Slider from 0 to 200 percent with the current percentage shown on the right.</summary>
internal sealed class PercentageRow : ThemedControl {
    /// <summary>
    /// 0..200 in steps of 5.
    /// </summary>
    public readonly Slider PercentControl = new() { Maximum = 200, Step = 5, ResetValue = 100 };

    public PercentageRow() {
        Controls.Add(PercentControl);
        // Repaint the percentage text whenever the slider moves.
        PercentControl.AddValueChanged(OnPercentChanged);
    }

    /// <summary>
    /// Measured on the widest label, "200%", so the text column keeps one width as the value
    /// changes.
    /// </summary>
    private int LabelWidth => Painter.MeasureText("200%", CreateFont(12f, false, FontStyle.Regular), int.MaxValue, false).Width + ToPixels(4f);

    public override int PreferredHeight(int width) => ToPixels(20f);

    protected override void OnLayout(LayoutEventArgs levent) {
        // The slider starts 8 px left of the edge and ends at -8 + Width - LabelWidth + 4, that is
        // 4 px before the text column.
        PercentControl.SetBounds(-ToPixels(8f), 0, Width - LabelWidth + ToPixels(4f), Height);
    }

    protected override void OnPaint(PaintEventArgs e) {
        Painter.DrawText(e.Graphics, $"{PercentControl.Value}%", CreateFont(12f, false, FontStyle.Regular), Enabled ? Theme().GetTextMuted() : Theme().GetTextDisabled(), new Rectangle(Width - LabelWidth, 0, LabelWidth, Height), TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.Right);
    }

    private void OnPercentChanged(object? sender, EventArgs e) {
        Invalidate();
    }
}

/// <summary>A pill-shaped label with centered text.</summary>
internal sealed class Chip : ThemedControl {
    public Chip(string text) {
        Text = text;
    }

    /// <summary>
    /// Text width plus 12 px padding on each side.
    /// </summary>
    public override int PreferredWidth() => Painter.MeasureText(Text, CreateFont(12f, true, FontStyle.Regular), int.MaxValue, false).Width + ToPixels(24f);

    public override int PreferredHeight(int width) => ToPixels(22f);

    protected override void OnPaint(PaintEventArgs e) {
        // A radius of half the height gives fully round ends.
        Painter.FillRoundedRect(e.Graphics, Theme().GetInput(), new RectangleF(0, 0, Width, Height), Height / 2f);
        Painter.DrawText(e.Graphics, Text, CreateFont(12f, true, FontStyle.Regular), Theme().GetText(), ClientRectangle, TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
    }
}

/// <summary>Transparent horizontal row of equal-width children.</summary>
internal sealed class ColumnPanel : ThemedControl {
    public float Spacing = 8f;

    /// <summary>
    /// The height of the tallest visible child, or 0 when none is visible.
    /// </summary>
    public override int PreferredHeight(int width) => Controls.Cast<Control>().Where(c => c.Visible).Select(c => c is ThemedControl t ? t.PreferredHeight(width) : c.Height).DefaultIfEmpty(0).Max();

    protected override void OnLayout(LayoutEventArgs levent) {
        var items = Controls.Cast<Control>().Where(c => c.Visible).ToList();
        if (items.Count == 0) return;
        int gap = ToPixels(Spacing);
        // Integer division can leave a remainder: Width 101, three children and an 8 px gap give
        // (101 - 16) / 3 = 28.
        int width = (Width - gap * (items.Count - 1)) / items.Count;
        // Children sit at 0, 36 and 72; the last takes what is left, 101 - 72 = 29, so the row
        // fills the whole width.
        for (int i = 0; i < items.Count; i++) items[i].SetBounds(i * (width + gap), 0, i == items.Count - 1 ? Width - i * (width + gap) : width, Height);
    }
}

/// <summary>
/// Places the first control on the left and the second on the right, splitting the width around
/// Gap.
/// </summary>
internal sealed class SplitPanel : ThemedControl {
    private readonly Control first;
    private readonly Control second;
    public float Gap = 12f;

    public SplitPanel(Control top, Control bottom) {
        first = top;
        second = bottom;
        Controls.Add(top);
        Controls.Add(bottom);
    }

    /// <summary>
    /// Each child is measured at half the width, ignoring the gap, and the taller one wins.
    /// </summary>
    public override int PreferredHeight(int width) => Math.Max(Measure(first, width / 2), Measure(second, width / 2));

    private static int Measure(Control c, int width) => c is ThemedControl d ? d.PreferredHeight(width) : c.Height;

    protected override void OnLayout(LayoutEventArgs levent) {
        int margin = ToPixels(Gap);
        // The second child takes the odd pixel: Width 301 with a 12 px gap gives 144 px at 0 and
        // 145 px at 156.
        int half = (Width - margin) / 2;
        first.SetBounds(0, 0, half, Height);
        second.SetBounds(half + margin, 0, Width - half - margin, Height);
    }
}

/// <summary>Visible children at their preferred sizes, right-aligned and vertically centered.</summary>
internal sealed class HorizontalStack : ThemedControl {
    public float Spacing = 10f;

    public HorizontalStack(params Control[] items) {
        foreach (Control item in items) Controls.Add(item);
    }

    private IEnumerable<Control> VisibleItems => Controls.Cast<Control>().Where(c => c.Visible);

    private static int MeasureWidth(Control c) => c is ThemedControl t ? t.PreferredWidth() : c.Width;

    /// <summary>
    /// A ThemedControl child is measured at its own preferred width, not at the stack's width.
    /// </summary>
    private static int MeasureHeight(Control c) => c is ThemedControl t ? t.PreferredHeight(t.PreferredWidth()) : c.Height;

    /// <summary>
    /// Sum of the children's widths plus one Spacing between each pair; 0 when none is visible.
    /// </summary>
    public override int PreferredWidth() => VisibleItems.Sum(MeasureWidth) + ToPixels(Spacing) * Math.Max(0, VisibleItems.Count() - 1);

    public override int PreferredHeight(int width) => VisibleItems.Select(MeasureHeight).DefaultIfEmpty(0).Max();

    protected override void OnLayout(LayoutEventArgs levent) {
        int right = Width;
        // Working backward from the right edge puts the last child flush right; children that do
        // not fit end up at negative x.
        foreach (Control item in VisibleItems.Reverse()) {
            int width = MeasureWidth(item);
            int height = MeasureHeight(item);
            right -= width;
            item.SetBounds(right, (Height - height) / 2, width, height);
            right -= ToPixels(Spacing);
        }
    }
}

/// <summary>Clickable line with a label on the left, a muted detail on the right and an optional divider below.</summary>
internal sealed class KeyValueLabel : ThemedControl {
    public string Detail = "";
    public bool ShowDivider = true;

    public KeyValueLabel(string text, string detail) {
        Text = text;
        Detail = detail;
        Cursor = Cursors.Hand;
    }

    public override int PreferredHeight(int width) => ToPixels(41f);

    protected override void OnTextChanged(EventArgs e) {
        Invalidate();
        base.OnTextChanged(e);
    }

    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        // The detail is measured first so the label gets whatever width is left.
        int detailWidth = Painter.MeasureText(Detail, CreateFont(13f, false, FontStyle.Regular), int.MaxValue, false).Width + ToPixels(2f);
        // The label stops 8 px before the detail, is cut with an ellipsis, and takes the link
        // color on hover.
        Painter.DrawText(g, Text, CreateFont(14f, false, FontStyle.Regular), IsHovered ? Theme().GetLink() : Theme().GetText(), new Rectangle(0, 0, Width - detailWidth - ToPixels(8f), Height), TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
        Painter.DrawText(g, Detail, CreateFont(13f, false, FontStyle.Regular), Theme().GetTextMuted(), new Rectangle(Width - detailWidth, 0, detailWidth, Height), TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.Right);
        if (ShowDivider) {
            using Pen pen = new(Theme().GetSeparator(), Math.Max(1, ToPixels(1f)));
            // The divider uses the bottom pixel row of the control.
            g.DrawLine(pen, 0, Height - 1, Width, Height - 1);
        }
    }
}

/// <summary>Borderless text box inside a rounded frame whose border turns to the accent while the box has focus.</summary>
internal sealed class TextInputRow : ThemedControl {
    public readonly TextBox InputBox;
    public float PreferredRowHeight = 40f;

    public TextInputRow(string placeholder = "", TextBox? box = null) {
        // A caller may pass an existing box; it is restyled borderless and becomes a child here.
        InputBox = box ?? new TextBox();
        InputBox.BorderStyle = BorderStyle.None;
        InputBox.PlaceholderText = placeholder;
        Controls.Add(InputBox);
        // A click on the frame around the box moves focus into it.
        Click += (_, _) => InputBox.Focus();
        // Repaint on focus changes so the border switches between accent and normal.
        InputBox.GotFocus += (_, _) => Invalidate();
        InputBox.LostFocus += (_, _) => Invalidate();
        ApplyColors();
    }

    /// <summary>
    /// The TextBox paints itself from its own BackColor and ForeColor, so a theme change must push
    /// the colors again.
    /// </summary>
    protected override void ApplyTheme() {
        ApplyColors();
    }

    private void ApplyColors() {
        InputBox.BackColor = Theme().GetInput();
        InputBox.ForeColor = Theme().GetText();
    }

    public override int PreferredHeight(int width) => ToPixels(PreferredRowHeight);

    public override int PreferredWidth() => ToPixels(110f);

    protected override void OnLayout(LayoutEventArgs levent) {
        // The font is set before reading PreferredHeight because that height depends on the font.
        InputBox.Font = CreateFont(14f, false, FontStyle.Regular);
        int boxHeight = InputBox.PreferredHeight;
        // 12 px inset on each side, vertically centered; Math.Max keeps the width at least 1 px.
        InputBox.SetBounds(ToPixels(12f), (Height - boxHeight) / 2, Math.Max(1, Width - ToPixels(24f)), boxHeight);
    }

    protected override void OnPaint(PaintEventArgs e) {
        RectangleF r = new(0, 0, Width, Height);
        Painter.FillRoundedRect(e.Graphics, Theme().GetInput(), r, ToPixels(8f));
        Painter.DrawRoundedRect(e.Graphics, InputBox.Focused ? Theme().GetAccent() : Theme().GetInputBorder(), r, ToPixels(8f), Math.Max(1, ToPixels(1f)));
    }
}
