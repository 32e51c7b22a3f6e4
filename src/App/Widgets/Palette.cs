/*
 * Holds 31 named UI colors in one mutable object and supplies two ready-made sets, DarkTheme and
 * LightTheme, built from packed 24-bit RGB integers through FromRgb. Each color lives in a private
 * field with its own Get/Set pair. The public constructor, the private copy constructor behind
 * Clone, Deconstruct, ToString, Equals and GetHashCode all walk those fields in the same
 * declaration order. Equality is by value over every color, and the hash mixes the same fields, so
 * a palette changed through a setter no longer matches a hash taken earlier. Blend is a separate
 * static helper that interpolates two colors channel by channel.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;

namespace App.Widgets
{
    /// <summary>
    /// Because the class is sealed, EqualityContract yields typeof(Palette) for every instance, and
    /// no subclass can add state that Equals or GetHashCode would ignore.
    /// </summary>
    public sealed class Palette : IEquatable<Palette>
    {
        /// <summary>
        /// Each of the 31 fields takes part in the constructor, the copy constructor, Deconstruct,
        /// PrintMembers, Equals and GetHashCode. A new field has to be added to all six, or copies,
        /// printouts and equality checks will silently ignore it.
        /// </summary>
        private Color background;

        private Color card;

        private Color cardBorder;

        private Color input;

        private Color inputBorder;

        private Color inputHover;

        private Color segmentSelected;

        private Color text;

        private Color textMuted;

        private Color textDisabled;

        private Color separator;

        private Color accent;

        private Color accentText;

        private Color toggleOff;

        private Color meter;

        private Color meterTrack;

        private Color record;

        private Color recordText;

        private Color recordKey;

        private Color pauseBack;

        private Color pauseBorder;

        private Color pausePill;

        private Color pausePillText;

        private Color pauseTimer;

        private Color pauseText;

        private Color pauseButton;

        private Color pauseButtonText;

        private Color pauseKey;

        private Color link;

        private Color menuBack;

        private Color menuHover;

        /// <summary>
        /// Arguments are purely positional, and every parameter has the same type Color. Swapping
        /// two parameters or two arguments still compiles but puts each color in the wrong slot, so
        /// DarkTheme, LightTheme and Deconstruct all rely on this exact order.
        /// </summary>
        public Palette(
                Color background,
                Color card,
                Color cardBorder,
                Color input,
                Color inputBorder,
                Color inputHover,
                Color segmentSelected,
                Color text,
                Color textMuted,
                Color textDisabled,
                Color separator,
                Color accent,
                Color accentText,
                Color toggleOff,
                Color meter,
                Color meterTrack,
                Color record,
                Color recordText,
                Color recordKey,
                Color pauseBack,
                Color pauseBorder,
                Color pausePill,
                Color pausePillText,
                Color pauseTimer,
                Color pauseText,
                Color pauseButton,
                Color pauseButtonText,
                Color pauseKey,
                Color link,
                Color menuBack,
                Color menuHover)
        {
            this.background = background;
            this.card = card;
            this.cardBorder = cardBorder;
            this.input = input;
            this.inputBorder = inputBorder;
            this.inputHover = inputHover;
            this.segmentSelected = segmentSelected;
            this.text = text;
            this.textMuted = textMuted;
            this.textDisabled = textDisabled;
            this.separator = separator;
            this.accent = accent;
            this.accentText = accentText;
            this.toggleOff = toggleOff;
            this.meter = meter;
            this.meterTrack = meterTrack;
            this.record = record;
            this.recordText = recordText;
            this.recordKey = recordKey;
            this.pauseBack = pauseBack;
            this.pauseBorder = pauseBorder;
            this.pausePill = pausePill;
            this.pausePillText = pausePillText;
            this.pauseTimer = pauseTimer;
            this.pauseText = pauseText;
            this.pauseButton = pauseButton;
            this.pauseButtonText = pauseButtonText;
            this.pauseKey = pauseKey;
            this.link = link;
            this.menuBack = menuBack;
            this.menuHover = menuHover;
        }

        /// <summary>
        /// Always returns typeof(Palette). It is hashed first in GetHashCode and compared first in
        /// Equals, so two palettes can only match when this type matches, which always holds for
        /// this sealed class.
        /// </summary>
        private Type EqualityContract
        {
            get { return typeof(Palette); }
        }

        /// <summary>
        /// Each getter returns its field unchanged. ToString and Deconstruct read through the
        /// getters, while Equals, GetHashCode and the copy constructor read the fields directly;
        /// both routes see the same values.
        /// </summary>
        public Color GetBackground()
        {
            return this.background;
        }

        /// <summary>
        /// Setters change the instance in place. This includes the shared static DarkTheme and
        /// LightTheme objects, so a change there is seen by every holder of that reference; call
        /// Clone first to change a private copy. A palette mutated while it is a key in a
        /// hash-based collection will get a new GetHashCode value, and lookups for it will fail.
        /// </summary>
        public void SetBackground(Color value)
        {
            this.background = value;
        }

        public Color GetCard()
        {
            return this.card;
        }

        public void SetCard(Color value)
        {
            this.card = value;
        }

        public Color GetCardBorder()
        {
            return this.cardBorder;
        }

        public void SetCardBorder(Color value)
        {
            this.cardBorder = value;
        }

        public Color GetInput()
        {
            return this.input;
        }

        public void SetInput(Color value)
        {
            this.input = value;
        }

        public Color GetInputBorder()
        {
            return this.inputBorder;
        }

        public void SetInputBorder(Color value)
        {
            this.inputBorder = value;
        }

        public Color GetInputHover()
        {
            return this.inputHover;
        }

        public void SetInputHover(Color value)
        {
            this.inputHover = value;
        }

        public Color GetSegmentSelected()
        {
            return this.segmentSelected;
        }

        public void SetSegmentSelected(Color value)
        {
            this.segmentSelected = value;
        }

        public Color GetText()
        {
            return this.text;
        }

        public void SetText(Color value)
        {
            this.text = value;
        }

        public Color GetTextMuted()
        {
            return this.textMuted;
        }

        public void SetTextMuted(Color value)
        {
            this.textMuted = value;
        }

        public Color GetTextDisabled()
        {
            return this.textDisabled;
        }

        public void SetTextDisabled(Color value)
        {
            this.textDisabled = value;
        }

        public Color GetSeparator()
        {
            return this.separator;
        }

        public void SetSeparator(Color value)
        {
            this.separator = value;
        }

        public Color GetAccent()
        {
            return this.accent;
        }

        public void SetAccent(Color value)
        {
            this.accent = value;
        }

        public Color GetAccentText()
        {
            return this.accentText;
        }

        public void SetAccentText(Color value)
        {
            this.accentText = value;
        }

        public Color GetToggleOff()
        {
            return this.toggleOff;
        }

        public void SetToggleOff(Color value)
        {
            this.toggleOff = value;
        }

        public Color GetMeter()
        {
            return this.meter;
        }

        public void SetMeter(Color value)
        {
            this.meter = value;
        }

        public Color GetMeterTrack()
        {
            return this.meterTrack;
        }

        public void SetMeterTrack(Color value)
        {
            this.meterTrack = value;
        }

        public Color GetRecord()
        {
            return this.record;
        }

        public void SetRecord(Color value)
        {
            this.record = value;
        }

        public Color GetRecordText()
        {
            return this.recordText;
        }

        public void SetRecordText(Color value)
        {
            this.recordText = value;
        }

        public Color GetRecordKey()
        {
            return this.recordKey;
        }

        public void SetRecordKey(Color value)
        {
            this.recordKey = value;
        }

        public Color GetPauseBack()
        {
            return this.pauseBack;
        }

        public void SetPauseBack(Color value)
        {
            this.pauseBack = value;
        }

        public Color GetPauseBorder()
        {
            return this.pauseBorder;
        }

        public void SetPauseBorder(Color value)
        {
            this.pauseBorder = value;
        }

        public Color GetPausePill()
        {
            return this.pausePill;
        }

        public void SetPausePill(Color value)
        {
            this.pausePill = value;
        }

        public Color GetPausePillText()
        {
            return this.pausePillText;
        }

        public void SetPausePillText(Color value)
        {
            this.pausePillText = value;
        }

        public Color GetPauseTimer()
        {
            return this.pauseTimer;
        }

        public void SetPauseTimer(Color value)
        {
            this.pauseTimer = value;
        }

        public Color GetPauseText()
        {
            return this.pauseText;
        }

        public void SetPauseText(Color value)
        {
            this.pauseText = value;
        }

        public Color GetPauseButton()
        {
            return this.pauseButton;
        }

        public void SetPauseButton(Color value)
        {
            this.pauseButton = value;
        }

        public Color GetPauseButtonText()
        {
            return this.pauseButtonText;
        }

        public void SetPauseButtonText(Color value)
        {
            this.pauseButtonText = value;
        }

        public Color GetPauseKey()
        {
            return this.pauseKey;
        }

        public void SetPauseKey(Color value)
        {
            this.pauseKey = value;
        }

        public Color GetLink()
        {
            return this.link;
        }

        public void SetLink(Color value)
        {
            this.link = value;
        }

        public Color GetMenuBack()
        {
            return this.menuBack;
        }

        public void SetMenuBack(Color value)
        {
            this.menuBack = value;
        }

        public Color GetMenuHover()
        {
            return this.menuHover;
        }

        public void SetMenuHover(Color value)
        {
            this.menuHover = value;
        }

        /// <summary>
        /// Unpacks a 0xRRGGBB integer into an opaque color with alpha fixed at 255. For example,
        /// 0x123456 gives R = 0x12 = 18, G = 0x34 = 52 and B = 0x56 = 86. The &amp; 255 masks
        /// discard any bits above the low 24, so the top byte of rgb never affects the result.
        /// </summary>
        private static Color FromRgb(int rgb)
        {
            return Color.FromArgb(
                    255,
                    (rgb >> 16) & 255,
                    (rgb >> 8) & 255,
                    rgb & 255);
        }

        /// <summary>
        /// Linear interpolation applied to each of A, R, G and B separately: from + (to - from) *
        /// amount, truncated toward zero by the int cast. An amount of 0 returns the channels of
        /// from, and 1 returns those of to. For R going from 10 to 15 at 0.5, the result is 12.5,
        /// which truncates to 12; for R going from 101 to 0 at 0.5, it is 50.5, which truncates to
        /// 50. Amounts outside 0 to 1 can push a channel below 0 or above 255, and Color.FromArgb
        /// throws ArgumentException for such values.
        /// </summary>
        public static Color Blend(Color from, Color to, double amount)
        {
            return Color.FromArgb(
                    (int)(from.A + ((to.A - from.A) * amount)),
                    (int)(from.R + ((to.R - from.R) * amount)),
                    (int)(from.G + ((to.G - from.G) * amount)),
                    (int)(from.B + ((to.B - from.B) * amount)));
        }

        /// <summary>
        /// Produces text of the form "Palette { Background = ..., Card = ..., ... MenuHover = ...
        /// }", where each value is that color's own ToString text.
        /// </summary>
        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            builder.Append("Palette");
            builder.Append(" { ");
            // PrintMembers always returns true here, so the space before the closing brace is
            // always added.
            if (this.PrintMembers(builder))
            {
                builder.Append(' ');
            }

            builder.Append('}');
            return builder.ToString();
        }

        /// <summary>
        /// Appends every color as "Name = value" pairs separated by ", ", in field declaration
        /// order. It writes no leading or trailing separator, since ToString supplies the
        /// surrounding braces and spaces.
        /// </summary>
        private bool PrintMembers(StringBuilder builder)
        {
            // Throws InsufficientExecutionStackException when too little stack remains, instead of
            // overflowing the stack during the long chain of appends.
            System.Runtime.CompilerServices
                .RuntimeHelpers
                .EnsureSufficientExecutionStack();

            builder.Append("Background = ");
            builder.Append(this.GetBackground().ToString());
            builder.Append(", Card = ");
            builder.Append(this.GetCard().ToString());
            builder.Append(", CardBorder = ");
            builder.Append(this.GetCardBorder().ToString());
            builder.Append(", Input = ");
            builder.Append(this.GetInput().ToString());
            builder.Append(", InputBorder = ");
            builder.Append(this.GetInputBorder().ToString());
            builder.Append(", InputHover = ");
            builder.Append(this.GetInputHover().ToString());
            builder.Append(", SegmentSelected = ");
            builder.Append(this.GetSegmentSelected().ToString());
            builder.Append(", Text = ");
            builder.Append(this.GetText().ToString());
            builder.Append(", TextMuted = ");
            builder.Append(this.GetTextMuted().ToString());
            builder.Append(", TextDisabled = ");
            builder.Append(this.GetTextDisabled().ToString());
            builder.Append(", Separator = ");
            builder.Append(this.GetSeparator().ToString());
            builder.Append(", Accent = ");
            builder.Append(this.GetAccent().ToString());
            builder.Append(", AccentText = ");
            builder.Append(this.GetAccentText().ToString());
            builder.Append(", ToggleOff = ");
            builder.Append(this.GetToggleOff().ToString());
            builder.Append(", Meter = ");
            builder.Append(this.GetMeter().ToString());
            builder.Append(", MeterTrack = ");
            builder.Append(this.GetMeterTrack().ToString());
            builder.Append(", Record = ");
            builder.Append(this.GetRecord().ToString());
            builder.Append(", RecordText = ");
            builder.Append(this.GetRecordText().ToString());
            builder.Append(", RecordKey = ");
            builder.Append(this.GetRecordKey().ToString());
            builder.Append(", PauseBack = ");
            builder.Append(this.GetPauseBack().ToString());
            builder.Append(", PauseBorder = ");
            builder.Append(this.GetPauseBorder().ToString());
            builder.Append(", PausePill = ");
            builder.Append(this.GetPausePill().ToString());
            builder.Append(", PausePillText = ");
            builder.Append(this.GetPausePillText().ToString());
            builder.Append(", PauseTimer = ");
            builder.Append(this.GetPauseTimer().ToString());
            builder.Append(", PauseText = ");
            builder.Append(this.GetPauseText().ToString());
            builder.Append(", PauseButton = ");
            builder.Append(this.GetPauseButton().ToString());
            builder.Append(", PauseButtonText = ");
            builder.Append(this.GetPauseButtonText().ToString());
            builder.Append(", PauseKey = ");
            builder.Append(this.GetPauseKey().ToString());
            builder.Append(", Link = ");
            builder.Append(this.GetLink().ToString());
            builder.Append(", MenuBack = ");
            builder.Append(this.GetMenuBack().ToString());
            builder.Append(", MenuHover = ");
            builder.Append(this.GetMenuHover().ToString());
            // The true result tells ToString that members were written, so it adds the space
            // before the closing brace.
            return true;
        }

        /// <summary>
        /// Defined as the exact negation of ==, so the two operators cannot disagree, including on
        /// null operands.
        /// </summary>
        public static bool operator !=(Palette left, Palette right)
        {
            return !(left == right);
        }

        /// <summary>
        /// If both operands are null, or both are the same reference, the result is true. A null
        /// left operand with a non-null right gives false without calling Equals, which avoids a
        /// null dereference. A non-null left operand defers to Equals(Palette), which handles a
        /// null right operand.
        /// </summary>
        public static bool operator ==(Palette left, Palette right)
        {
            return ReferenceEquals(left, right) || (!ReferenceEquals(left, null) && left.Equals(right));
        }

        /// <summary>
        /// Starts from the hash of EqualityContract. For each field in declaration order, it
        /// multiplies the running value by a fixed constant and adds that color's hash. Products
        /// that exceed int range wrap around in the default unchecked context, so large values
        /// never throw. Palettes that are equal under Equals always produce the same hash, because
        /// both methods use the same fields and the same EqualityComparer&lt;Color&gt;.Default.
        /// </summary>
        public override int GetHashCode()
        {
            return ((((((((((((((((((((((((((((((EqualityComparer<Type>.Default.GetHashCode(this.EqualityContract) * -1521134295
                + EqualityComparer<Color>.Default.GetHashCode(this.background)) * -1521134295
                + EqualityComparer<Color>.Default.GetHashCode(this.card)) * -1521134295
                + EqualityComparer<Color>.Default.GetHashCode(this.cardBorder)) * -1521134295
                + EqualityComparer<Color>.Default.GetHashCode(this.input)) * -1521134295
                + EqualityComparer<Color>.Default.GetHashCode(this.inputBorder)) * -1521134295
                + EqualityComparer<Color>.Default.GetHashCode(this.inputHover)) * -1521134295
                + EqualityComparer<Color>.Default.GetHashCode(this.segmentSelected)) * -1521134295
                + EqualityComparer<Color>.Default.GetHashCode(this.text)) * -1521134295
                + EqualityComparer<Color>.Default.GetHashCode(this.textMuted)) * -1521134295
                + EqualityComparer<Color>.Default.GetHashCode(this.textDisabled)) * -1521134295
                + EqualityComparer<Color>.Default.GetHashCode(this.separator)) * -1521134295
                + EqualityComparer<Color>.Default.GetHashCode(this.accent)) * -1521134295
                + EqualityComparer<Color>.Default.GetHashCode(this.accentText)) * -1521134295
                + EqualityComparer<Color>.Default.GetHashCode(this.toggleOff)) * -1521134295
                + EqualityComparer<Color>.Default.GetHashCode(this.meter)) * -1521134295
                + EqualityComparer<Color>.Default.GetHashCode(this.meterTrack)) * -1521134295
                + EqualityComparer<Color>.Default.GetHashCode(this.record)) * -1521134295
                + EqualityComparer<Color>.Default.GetHashCode(this.recordText)) * -1521134295
                + EqualityComparer<Color>.Default.GetHashCode(this.recordKey)) * -1521134295
                + EqualityComparer<Color>.Default.GetHashCode(this.pauseBack)) * -1521134295
                + EqualityComparer<Color>.Default.GetHashCode(this.pauseBorder)) * -1521134295
                + EqualityComparer<Color>.Default.GetHashCode(this.pausePill)) * -1521134295
                + EqualityComparer<Color>.Default.GetHashCode(this.pausePillText)) * -1521134295
                + EqualityComparer<Color>.Default.GetHashCode(this.pauseTimer)) * -1521134295
                + EqualityComparer<Color>.Default.GetHashCode(this.pauseText)) * -1521134295
                + EqualityComparer<Color>.Default.GetHashCode(this.pauseButton)) * -1521134295
                + EqualityComparer<Color>.Default.GetHashCode(this.pauseButtonText)) * -1521134295
                + EqualityComparer<Color>.Default.GetHashCode(this.pauseKey)) * -1521134295
                + EqualityComparer<Color>.Default.GetHashCode(this.link)) * -1521134295
                + EqualityComparer<Color>.Default.GetHashCode(this.menuBack)) * -1521134295
                + EqualityComparer<Color>.Default.GetHashCode(this.menuHover);
        }

        /// <summary>
        /// A non-Palette or null argument becomes null through the as-cast, and Equals(Palette)
        /// then returns false for it.
        /// </summary>
        public override bool Equals(object obj)
        {
            return this.Equals(obj as Palette);
        }

        /// <summary>
        /// Returns true at once for the same reference, and false for null. Otherwise it compares
        /// EqualityContract and then each color in declaration order, stopping at the first
        /// mismatch. Colors are compared with Color equality, which in System.Drawing also looks at
        /// whether a color is named. A named color such as Color.White therefore does not equal an
        /// ARGB-built color with the same channel values, such as those produced by FromRgb.
        /// </summary>
        public bool Equals(Palette other)
        {
            return ReferenceEquals(this, other)
                || (!ReferenceEquals(other, null)
                    && this.EqualityContract == other.EqualityContract
                    && EqualityComparer<Color>.Default.Equals(this.background, other.background)
                    && EqualityComparer<Color>.Default.Equals(this.card, other.card)
                    && EqualityComparer<Color>.Default.Equals(this.cardBorder, other.cardBorder)
                    && EqualityComparer<Color>.Default.Equals(this.input, other.input)
                    && EqualityComparer<Color>.Default.Equals(this.inputBorder, other.inputBorder)
                    && EqualityComparer<Color>.Default.Equals(this.inputHover, other.inputHover)
                    && EqualityComparer<Color>.Default.Equals(this.segmentSelected, other.segmentSelected)
                    && EqualityComparer<Color>.Default.Equals(this.text, other.text)
                    && EqualityComparer<Color>.Default.Equals(this.textMuted, other.textMuted)
                    && EqualityComparer<Color>.Default.Equals(this.textDisabled, other.textDisabled)
                    && EqualityComparer<Color>.Default.Equals(this.separator, other.separator)
                    && EqualityComparer<Color>.Default.Equals(this.accent, other.accent)
                    && EqualityComparer<Color>.Default.Equals(this.accentText, other.accentText)
                    && EqualityComparer<Color>.Default.Equals(this.toggleOff, other.toggleOff)
                    && EqualityComparer<Color>.Default.Equals(this.meter, other.meter)
                    && EqualityComparer<Color>.Default.Equals(this.meterTrack, other.meterTrack)
                    && EqualityComparer<Color>.Default.Equals(this.record, other.record)
                    && EqualityComparer<Color>.Default.Equals(this.recordText, other.recordText)
                    && EqualityComparer<Color>.Default.Equals(this.recordKey, other.recordKey)
                    && EqualityComparer<Color>.Default.Equals(this.pauseBack, other.pauseBack)
                    && EqualityComparer<Color>.Default.Equals(this.pauseBorder, other.pauseBorder)
                    && EqualityComparer<Color>.Default.Equals(this.pausePill, other.pausePill)
                    && EqualityComparer<Color>.Default.Equals(this.pausePillText, other.pausePillText)
                    && EqualityComparer<Color>.Default.Equals(this.pauseTimer, other.pauseTimer)
                    && EqualityComparer<Color>.Default.Equals(this.pauseText, other.pauseText)
                    && EqualityComparer<Color>.Default.Equals(this.pauseButton, other.pauseButton)
                    && EqualityComparer<Color>.Default.Equals(this.pauseButtonText, other.pauseButtonText)
                    && EqualityComparer<Color>.Default.Equals(this.pauseKey, other.pauseKey)
                    && EqualityComparer<Color>.Default.Equals(this.link, other.link)
                    && EqualityComparer<Color>.Default.Equals(this.menuBack, other.menuBack)
                    && EqualityComparer<Color>.Default.Equals(this.menuHover, other.menuHover));
        }

        /// <summary>
        /// Returns a new, independent palette. Color is a value type, so the copy constructor
        /// copies every color, and setters on the clone leave the original unchanged. The clone
        /// compares equal to its source until one of them is changed.
        /// </summary>
        public Palette Clone()
        {
            return new Palette(this);
        }

        /// <summary>
        /// Copies fields directly rather than through the getters. It is private, so the only way
        /// to reach it from outside is through Clone.
        /// </summary>
        private Palette(Palette original)
        {
            background = original.background;
            card = original.card;
            cardBorder = original.cardBorder;
            input = original.input;
            inputBorder = original.inputBorder;
            inputHover = original.inputHover;
            segmentSelected = original.segmentSelected;
            text = original.text;
            textMuted = original.textMuted;
            textDisabled = original.textDisabled;
            separator = original.separator;
            accent = original.accent;
            accentText = original.accentText;
            toggleOff = original.toggleOff;
            meter = original.meter;
            meterTrack = original.meterTrack;
            record = original.record;
            recordText = original.recordText;
            recordKey = original.recordKey;
            pauseBack = original.pauseBack;
            pauseBorder = original.pauseBorder;
            pausePill = original.pausePill;
            pausePillText = original.pausePillText;
            pauseTimer = original.pauseTimer;
            pauseText = original.pauseText;
            pauseButton = original.pauseButton;
            pauseButtonText = original.pauseButtonText;
            pauseKey = original.pauseKey;
            link = original.link;
            menuBack = original.menuBack;
            menuHover = original.menuHover;
        }

        /// <summary>
        /// The outputs follow the same order as the public constructor's parameters. Passing these
        /// 31 values back to the constructor in order builds a palette equal to this one.
        /// Positional deconstruction, as in var (background, card, ...) = palette, must list all 31
        /// targets in this order.
        /// </summary>
        public void Deconstruct(out Color background, out Color card, out Color cardBorder, out Color input, out Color inputBorder, out Color inputHover, out Color segmentSelected, out Color text, out Color textMuted, out Color textDisabled, out Color separator, out Color accent, out Color accentText, out Color toggleOff, out Color meter, out Color meterTrack, out Color record, out Color recordText, out Color recordKey, out Color pauseBack, out Color pauseBorder, out Color pausePill, out Color pausePillText, out Color pauseTimer, out Color pauseText, out Color pauseButton, out Color pauseButtonText, out Color pauseKey, out Color link, out Color menuBack, out Color menuHover)
        {
            background = this.GetBackground();
            card = this.GetCard();
            cardBorder = this.GetCardBorder();
            input = this.GetInput();
            inputBorder = this.GetInputBorder();
            inputHover = this.GetInputHover();
            segmentSelected = this.GetSegmentSelected();
            text = this.GetText();
            textMuted = this.GetTextMuted();
            textDisabled = this.GetTextDisabled();
            separator = this.GetSeparator();
            accent = this.GetAccent();
            accentText = this.GetAccentText();
            toggleOff = this.GetToggleOff();
            meter = this.GetMeter();
            meterTrack = this.GetMeterTrack();
            record = this.GetRecord();
            recordText = this.GetRecordText();
            recordKey = this.GetRecordKey();
            pauseBack = this.GetPauseBack();
            pauseBorder = this.GetPauseBorder();
            pausePill = this.GetPausePill();
            pausePillText = this.GetPausePillText();
            pauseTimer = this.GetPauseTimer();
            pauseText = this.GetPauseText();
            pauseButton = this.GetPauseButton();
            pauseButtonText = this.GetPauseButtonText();
            pauseKey = this.GetPauseKey();
            link = this.GetLink();
            menuBack = this.GetMenuBack();
            menuHover = this.GetMenuHover();
        }

        /// <summary>
        /// Shared, ready-made dark set, built with FromRgb, so every color here has alpha 255. Each
        /// argument fills the constructor parameter at the same position. Some positions repeat a
        /// value, such as cardBorder, separator and meterTrack, or input and menuBack; they start
        /// out equal but are independent values afterwards. The field is readonly, but that only
        /// fixes the reference, so setters can still change its colors for every user.
        /// </summary>
        public static readonly Palette DarkTheme = new Palette(
                FromRgb(1513758),
                FromRgb(2040361),
                FromRgb(2764343),
                FromRgb(2501171),
                FromRgb(3422532),
                FromRgb(2961980),
                FromRgb(3554377),
                FromRgb(15264493),
                FromRgb(10133674),
                FromRgb(6317423),
                FromRgb(2764343),
                FromRgb(5017087),
                FromRgb(924211),
                FromRgb(3817290),
                FromRgb(4052620),
                FromRgb(2764343),
                FromRgb(13187647),
                FromRgb(16777215),
                FromRgb(14507875),
                FromRgb(2827543),
                FromRgb(9202470),
                FromRgb(11569715),
                FromRgb(2235147),
                FromRgb(15913614),
                FromRgb(14929308),
                FromRgb(11109423),
                FromRgb(1775115),
                FromRgb(9268258),
                FromRgb(7316479),
                FromRgb(2501171),
                FromRgb(3422790));

        /// <summary>
        /// Shared, ready-made light set, built the same way, so every color has alpha 255 and
        /// arguments map to constructor parameters by position. The record, recordText and
        /// recordKey positions use the same values as in DarkTheme, so those three colors are
        /// identical in both sets. As with DarkTheme, setters called on this shared instance change
        /// it for every holder, so Clone it before changing any colors.
        /// </summary>
        public static readonly Palette LightTheme = new Palette(
                FromRgb(15922166),
                FromRgb(16777215),
                FromRgb(14804202),
                FromRgb(15856630),
                FromRgb(14014944),
                FromRgb(15264752),
                FromRgb(16777215),
                FromRgb(1843239),
                FromRgb(6581111),
                FromRgb(11120311),
                FromRgb(14804202),
                FromRgb(3832816),
                FromRgb(16777215),
                FromRgb(13094100),
                FromRgb(2274675),
                FromRgb(14935787),
                FromRgb(13187647),
                FromRgb(16777215),
                FromRgb(14507875),
                FromRgb(16774621),
                FromRgb(14858320),
                FromRgb(15778383),
                FromRgb(3812360),
                FromRgb(8017416),
                FromRgb(8019490),
                FromRgb(15778383),
                FromRgb(3023622),
                FromRgb(14264632),
                FromRgb(3042006),
                FromRgb(16777215),
                FromRgb(15593975));
    }
}
