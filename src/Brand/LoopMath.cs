using System;
using System.Windows;

namespace Syrero.Setup.Brand
{
    /// <summary>
    /// The progress loop as pure functions: a stroke that swells in the
    /// middle and tapers at both ends, swept along a lemniscate around the
    /// centre of a 48-unit square.
    /// </summary>
    public static class LoopMath
    {
        /// <summary>
        /// A larger N makes arc-length lookup finer but costs more in the static constructor.
        /// </summary>
        public const int N = 480;     // samples per lap
        public const int M = 72;      // steps from tail to head
        public const double Period = 1.9;   // seconds per lap
        public const double Share = 0.5;  // share of the path the stroke covers
        public const double CentreX = 24.0;
        public const double CentreY = 24.0;
        public const double DotRadius = 2.5;

        private const double Tau = Math.PI * 2.0;

        private static readonly double[] Px;
        private static readonly double[] Py;
        private static readonly double[] L;
        public static readonly double Length;

        // One lap sampled at N + 1 points, with the arc length up to each.
        static LoopMath()
        {
            Px = new double[N + 1];
            Py = new double[N + 1];
            L = new double[N + 1];
            for (int i = 0; i <= N; i++)
            {
                double angle = i / (double)N * Tau;
                double sin = Math.Sin(angle);
                double cos = Math.Cos(angle);
                // The lemniscate of Bernoulli parameterised by angle: x ∝ cos/(1+sin²), y ∝
                // sin·cos/(1+sin²).
                double scale = 1.0 / (1.0 + sin * sin);
                Px[i] = CentreX + 18.6 * cos * scale;
                Py[i] = CentreY + 26.4 * sin * cos * scale;
                if (i > 0)
                {
                    // L is cumulative chord length, so L[N] approximates the length of one lap,
                    // and At can move at even speed rather than even angle.
                    L[i] = L[i - 1] + Hypot(Px[i] - Px[i - 1], Py[i] - Py[i - 1]);
                }
            }
            Length = L[N];
        }

        private static double Hypot(double x, double y)
        {
            return Math.Sqrt(x * x + y * y);
        }

        // The point at a length along the lap, wrapped into one lap: a binary
        // search finds the sample interval, and the point is interpolated in it.
        public static void At(double len, out double x, out double y)
        {
            // This modulo form keeps negative lengths inside the lap, e.g. -1 maps to Length-1.
            len = (len % Length + Length) % Length;
            int lo = 0;
            int hi = N;
            while (hi - lo > 1)
            {
                int mid = (lo + hi) >> 1;
                if (L[mid] < len)
                {
                    lo = mid;
                }
                else
                {
                    hi = mid;
                }
            }
            double span = L[hi] - L[lo];
            // Guards against division by zero when two adjacent samples coincide.
            double f = (len - L[lo]) / (span != 0.0 ? span : 1.0);
            x = Px[lo] + (Px[hi] - Px[lo]) * f;
            y = Py[lo] + (Py[hi] - Py[lo]) * f;
        }

        private static double Smooth(double x)
        {
            // Smoothstep, clamped to [0,1].
            x = x < 0.0 ? 0.0 : x > 1.0 ? 1.0 : x;
            return x * x * (3.0 - 2.0 * x);
        }

        // The stroke's outline for one head position: M + 1 points from the
        // tail, a share of the lap behind, up to the head, each pushed out on
        // both sides along the normal. The width tapers at both ends and is
        // thinner close to the centre. Returned as x, y pairs: the left edge
        // from tail to head, then the right edge back.
        public static double[] Frame(double head, double share, double w)
        {
            double tail = head - share * Length;
            var path = new double[M + 1, 2];
            for (int k = 0; k <= M; k++)
            {
                double s = tail + (head - tail) * k / (double)M;
                double x, y;
                At(s, out x, out y);
                path[k, 0] = x;
                path[k, 1] = y;
            }
            var left = new double[(M + 1) * 2];
            var right = new double[(M + 1) * 2];
            for (int k = 0; k <= M; k++)
            {
                double t = k / (double)M;
                // Central differences, clamped at the ends, give the tangent at each of the M+1
                // points.
                int a = Math.Max(0, k - 1);
                int b = Math.Min(M, k + 1);
                double nx = path[b, 0] - path[a, 0];       // tangent
                double ny = path[b, 1] - path[a, 1];
                double l = Hypot(nx, ny);
                if (l == 0.0)
                {
                    l = 1.0;
                }
                double r = Hypot(path[k, 0] - CentreX, path[k, 1] - CentreY);
                // sin(πt)^0.72 tapers the width to zero at tail and head. The Smooth term thins
                // the stroke to 30% near the centre crossing, within 7.5 units.
                double amp = w / 2.0 * Math.Pow(Math.Sin(Math.PI * t), 0.72) * (0.3 + 0.7 * Smooth(r / 7.5));
                left[k * 2] = path[k, 0] - ny / l * amp;
                left[k * 2 + 1] = path[k, 1] + nx / l * amp;
                right[k * 2] = path[k, 0] + ny / l * amp;
                right[k * 2 + 1] = path[k, 1] - nx / l * amp;
            }
            var output = new double[(M + 1) * 4];
            Array.Copy(left, 0, output, 0, left.Length);
            for (int k = 0; k <= M; k++)                  // the right edge, from head back to tail
            {
                output[left.Length + k * 2] = right[(M - k) * 2];
                output[left.Length + k * 2 + 1] = right[(M - k) * 2 + 1];
            }
            return output;
        }

        // Stroke width for a drawn size: 3.8, rising to 5.4 as the size
        // drops below 32 px
        public static double WidthFor(double pixels)
        {
            // For example, 22 px gives 3.8+1.0 = 4.8. Sizes of 16 px or below reach the 5.4 cap,
            // and 32 px or above stay at 3.8.
            double shrink = Math.Max(0, Math.Min(1.6, (32.0 - pixels) * 0.1));
            return 3.8 + shrink;
        }

        // The head's length along the path at a time: one lap per period
        public static double HeadAt(double seconds)
        {
            double p = seconds / Period;
            // The ±3.5% wobble at twice the lap rate is zero at whole laps, so the average speed
            // is still one lap per period.
            return (p + 0.035 * Math.Sin(p * Tau * 2)) * Length; // a slight ease twice a lap
        }

        // A still frame for reduced motion: nearly the whole lap, at 0.8 of
        // the width
        public static double[] Still(double widthBase)
        {
            // 0.999 rather than 1 keeps the tail from meeting the head.
            return Frame(Length * 0.999, 0.999, widthBase * 0.8);
        }

        // The frame with its head at a share of the lap
        public static double[] FrameAtProgress(double progress, double share, double width)
        {
            return Frame(progress * Length, share, width);
        }
    }

    /// <summary>
    /// Whether the user has turned off animations in Windows; read again
    /// each time it is asked.
    /// </summary>
    public static class Motion
    {
        public static bool Reduced
        {
            // Not cached, so a change made in Windows while the wizard is open is picked up.
            get { return !SystemParameters.ClientAreaAnimation; }
        }
    }
}
