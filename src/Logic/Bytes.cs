using System;
using System.Globalization;

namespace Syrero.Setup.Logic
{
    /// <summary>Sizes as the pages show them: binary units labelled as Windows labels them, with
    /// a Romanian decimal comma.</summary>
    public static class Bytes
    {
        private static readonly string[] Units = { "B", "KB", "MB", "GB" };
        private static readonly NumberFormatInfo Comma = new NumberFormatInfo { NumberDecimalSeparator = "," };

        /// <summary>One decimal below 10 of a unit, whole numbers from 10 up.</summary>
        public static string Format(long bytes)
        {
            return Text(bytes, false);
        }

        /// <summary>As Format, rounded up, so that the program never asks for less than it
        /// needs.</summary>
        public static string Ask(long bytes)
        {
            return Text(bytes, true);
        }

        public static string Of(long done, long total)
        {
            return Format(done) + " din " + Format(total);
        }

        private static string Text(long bytes, bool up)
        {
            double v = bytes;
            int unit = 0;
            while (v >= 1024 && unit < Units.Length - 1)
            {
                v /= 1024;
                unit++;
            }
            // The small allowance keeps a value that is whole but for rounding from going up.
            double tenths = up ? Math.Ceiling(v * 10 - 1e-9) / 10 : Math.Round(v, 1, MidpointRounding.AwayFromZero);
            string n = tenths < 10
                ? tenths.ToString("0.#", Comma)
                : (up ? Math.Ceiling(v - 1e-9) : Math.Round(v, MidpointRounding.AwayFromZero)).ToString("0", Comma);
            return n + " " + Units[unit];
        }
    }
}
