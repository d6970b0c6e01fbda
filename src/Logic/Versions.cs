using System;

namespace Syrero.Setup.Logic
{
    /// <summary>Compares two version strings such as "v1.1.1" or "1.1.2-beta". A leading "v" is
    /// ignored, up to four numeric parts are compared numerically, and a version with a
    /// pre-release suffix ranks below the same version without one.</summary>
    public static class Versions
    {
        public static int Compare(string a, string b)
        {
            string pa, pb;
            int[] x = Parse(a, out pa);
            int[] y = Parse(b, out pb);
            for (int i = 0; i < 4; i++)
            {
                if (x[i] != y[i])
                {
                    // Missing parts count as zero, so "1.2" equals "1.2.0".
                    return x[i] < y[i] ? -1 : 1;
                }
            }
            if (pa.Length == 0 && pb.Length == 0)
            {
                return 0;
            }
            // A release ranks above any pre-release of the same number: 1.1.2 > 1.1.2-beta.
            if (pa.Length == 0)
            {
                return 1;
            }
            if (pb.Length == 0)
            {
                return -1;
            }
            return ComparePre(pa, pb);
        }

        private static int[] Parse(string v, out string pre)
        {
            pre = "";
            // Only the text after the first dash is the pre-release part; non-numeric parts parse
            // as zero and parts beyond four are ignored.
            string s = (v ?? "").Trim().TrimStart('v', 'V');
            int dash = s.IndexOf('-');
            if (dash >= 0)
            {
                pre = s.Substring(dash + 1);
                s = s.Substring(0, dash);
            }
            int[] parts = new int[4];
            string[] bits = s.Split('.');
            for (int i = 0; i < bits.Length && i < 4; i++)
            {
                int n;
                parts[i] = int.TryParse(bits[i], out n) ? n : 0;
            }
            return parts;
        }

        /// <summary>Ranks one pre-release against another, segment by segment:
        /// a numeric segment is lower than a text one (so alpha.1 is lower than alpha.beta),
        /// text segments compare ordinally, and a prefix of equal segments is lower than the
        /// longer string that continues it.</summary>
        private static int ComparePre(string a, string b)
        {
            string[] x = a.Split('.');
            string[] y = b.Split('.');
            for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
            {
                if (i >= x.Length)
                {
                    return -1;
                }
                if (i >= y.Length)
                {
                    return 1;
                }
                int nx, ny;
                bool bx = int.TryParse(x[i], out nx);
                bool by = int.TryParse(y[i], out ny);
                // Both numeric: compare as numbers, so 2 < 10. One numeric: it ranks lower. Both
                // text: ordinal, case-sensitive comparison.
                int c = bx && by ? nx.CompareTo(ny) : bx ? -1 : by ? 1 : string.CompareOrdinal(x[i], y[i]);
                if (c != 0)
                {
                    return c < 0 ? -1 : 1;
                }
            }
            return 0;
        }
    }
}
