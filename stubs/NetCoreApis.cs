// Stand-in for the .NET Core and .NET 5+ members that net48 and the Polyfill package do not supply:
// nint.Zero/Add/ToInt32, double.IsFinite, string.Create(provider, text), BigInteger.TryWriteBytes with its
// flags, Marshal.QueryInterface with `in Guid`, Application.SetHighDpiMode with HighDpiMode, and DateOnly.
using System.Globalization;
using System.Numerics;
using System.Runtime.InteropServices;

namespace System
{
    internal static class NetCoreApis
    {
        extension(nint)
        {
            public static nint Zero => IntPtr.Zero;

            public static nint Add(nint pointer, int offset) => pointer + offset;
        }

        extension(nint value)
        {
            public int ToInt32() => checked((int)value);
        }

        extension(double)
        {
            public static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
        }

        extension(string)
        {
            public static string Create(IFormatProvider provider, FormattableString text) => text.ToString(provider);
        }

        extension(BigInteger value)
        {
            public bool TryWriteBytes(Span<byte> destination, out int bytesWritten, bool isUnsigned = false, bool isBigEndian = false)
            {
                byte[] bytes = value.ToByteArray();
                int length = bytes.Length;
                // ToByteArray is little-endian two's complement; an unsigned value drops its sign byte.
                if (isUnsigned && length > 1 && bytes[length - 1] == 0) length--;
                bytesWritten = 0;
                if (length > destination.Length) return false;
                for (int i = 0; i < length; i++) destination[isBigEndian ? length - 1 - i : i] = bytes[i];
                bytesWritten = length;
                return true;
            }
        }

        extension(Marshal)
        {
            public static int QueryInterface(IntPtr unknown, in Guid iid, out IntPtr result)
            {
                Guid copy = iid;
                return Marshal.QueryInterface(unknown, ref copy, out result);
            }
        }

        extension(Windows.Forms.Application)
        {
            // Mono's Windows Forms has no per-monitor DPI mode to switch to, so the request is refused.
            public static bool SetHighDpiMode(Windows.Forms.HighDpiMode mode) => false;
        }
    }

    /// <summary>A calendar date, counted in days from 0001-01-01.</summary>
    internal readonly struct DateOnly
    {
        private readonly DateTime date;

        private DateOnly(DateTime value) => date = value.Date;

        public int DayNumber => (int)(date.Ticks / TimeSpan.TicksPerDay);

        public static DateOnly FromDateTime(DateTime value) => new(value);

        public static DateOnly Parse(string text, IFormatProvider provider) =>
            new(DateTime.Parse(text, provider, DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.NoCurrentDateDefault));

        public string ToString(string format, IFormatProvider provider) => date.ToString(format, provider);

        public override string ToString() => date.ToString("d", CultureInfo.CurrentCulture);
    }
}

namespace System.Windows.Forms
{
    internal enum HighDpiMode { SystemAware, PerMonitor, PerMonitorV2, DpiUnaware, DpiUnawareGdiScaled }
}

namespace System.Windows.Forms
{
    internal static class TextBoxCueBanner
    {
        extension(TextBox box)
        {
            // Mono's TextBox draws no cue banner (EM_SETCUEBANNER), so the hint is kept but not shown.
            public string PlaceholderText
            {
                get => box.AccessibleDescription;
                set => box.AccessibleDescription = value;
            }
        }
    }
}
