/*
 * Holds five window settings of caller-chosen types as a read-only value with structural equality,
 * so two instances built from equal values compare equal and hash alike. The constructor fixes the
 * values, and getters are the only way to read them. Equals, GetHashCode and ToString walk the
 * fields in the same order: top-most, taskbar, border style, start position, back color. Each
 * field is compared with EqualityComparer<T>.Default, so the field type's own Equals decides, and
 * two null fields count as equal.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace ScreenRecorder
{
	internal sealed class FormSettings<T0, T1, T2, T3, T4>
	{
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private readonly T0 topMost;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private readonly T1 showInTaskbar;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private readonly T2 formBorderStyle;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private readonly T3 startPosition;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private readonly T4 backColor;

        public T0 GetTopMost()
		{
			return topMost;
		}

        public T1 GetShowInTaskbar()
		{
			return showInTaskbar;
		}

        public T2 GetFormBorderStyle()
		{
			return formBorderStyle;
		}

        public T3 GetStartPosition()
		{
			return startPosition;
		}

        public T4 GetBackColor()
		{
			return backColor;
		}

        [DebuggerHidden]
        public FormSettings(T0 topMost, T1 showInTaskbar, T2 formBorderStyle, T3 startPosition, T4 backColor)
		{
			this.topMost = topMost;
			this.showInTaskbar = showInTaskbar;
			this.formBorderStyle = formBorderStyle;
			this.startPosition = startPosition;
			this.backColor = backColor;
		}

        [DebuggerHidden]
        public override bool Equals(object? obj)
		{
			// Same instance short-circuits to true without comparing any field.
			if (this == obj)
			{
				return true;
			}
			// The as-cast gives null for null input or any other type, including a FormSettings
			// with different type arguments, so those cases end in false.
			FormSettings<T0, T1, T2, T3, T4>? other = obj as FormSettings<T0, T1, T2, T3, T4>;
			if (other != null && EqualityComparer<T0>.Default.Equals(topMost, other.topMost) && EqualityComparer<T1>.Default.Equals(showInTaskbar, other.showInTaskbar) && EqualityComparer<T2>.Default.Equals(formBorderStyle, other.formBorderStyle) && EqualityComparer<T3>.Default.Equals(startPosition, other.startPosition))
			{
				return EqualityComparer<T4>.Default.Equals(backColor, other.backColor);
			}
			return false;
		}

        [DebuggerHidden]
        public override int GetHashCode()
		{
			// Starts from a fixed seed times the multiplier, then for each field multiplies the
			// running value and adds that field's hash, so field order matters; a null field
			// contributes 0.
			return ((((unchecked(-1579911140 * -1521134295) + EqualityComparer<T0>.Default.GetHashCode(topMost)) * -1521134295 + EqualityComparer<T1>.Default.GetHashCode(showInTaskbar)) * -1521134295 + EqualityComparer<T2>.Default.GetHashCode(formBorderStyle)) * -1521134295 + EqualityComparer<T3>.Default.GetHashCode(startPosition)) * -1521134295 + EqualityComparer<T4>.Default.GetHashCode(backColor);
		}

        [DebuggerHidden]
        public override string ToString()
		{
			// Doubled braces are escapes for literal braces; with bool first field the output
			// begins '{ TopMost = True, ...'.
			string format = "{{ TopMost = {0}, ShowInTaskbar = {1}, FormBorderStyle = {2}, StartPosition = {3}, BackColor = {4} }}";
			object?[] values = new object?[5];
			// A null field leaves a null entry, which string.Format renders as empty text.
			values[0] = topMost?.ToString();
			values[1] = showInTaskbar?.ToString();
			values[2] = formBorderStyle?.ToString();
			values[3] = startPosition?.ToString();
			values[4] = backColor?.ToString();
			return string.Format((IFormatProvider?)null, format, values);
		}
	}
}
