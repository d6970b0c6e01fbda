using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Syrero.Setup.Brand
{
    // The install's progress: a gold stroke over a hair line that eases toward the
    // reported value. Deliberately a ProgressBar, so it keeps what a bar reports to
    // assistive technology, and only draws itself.
    public sealed class PenLine : ProgressBar
    {
        const int Steps = 60;

        double shown;
        long lastTicks;
        bool hooked;
        readonly Stopwatch clock = Stopwatch.StartNew();

        public PenLine()
        {
            Minimum = 0; Maximum = 1; Value = 0; Focusable = false; IsTabStop = false;
            Height = 14;
            var template = new ControlTemplate(typeof(PenLine));
            // A template of its own keeps the theme's from drawing over the face.
            template.VisualTree = new FrameworkElementFactory(typeof(Border));
            Template = template;
            ValueChanged += (s, e) => Hook();
            Loaded += (s, e) => Hook();
            Unloaded += (s, e) => { if (hooked) { CompositionTarget.Rendering -= Tick; hooked = false; } };
        }

        public void ShowAt(double value)
        {
            // Sets the value without easing, for a jump such as a restart.
            Value = value;
            shown = value;
            InvalidateVisual();
        }

        void Hook()
        {
            // With motion reduced the line jumps straight to the value and never hooks the clock.
            if (Motion.Reduced) { shown = Value; InvalidateVisual(); return; }
            // A value that moves backward is shown at once rather than eased down.
            if (Value < shown) { shown = Value; InvalidateVisual(); }
            if (!hooked && IsLoaded)
            {
                // The first tick measures from here, not from when the clock was created.
                lastTicks = clock.ElapsedTicks;
                CompositionTarget.Rendering += Tick;
                hooked = true;
            }
        }

        void Tick(object sender, EventArgs e)
        {
            long now = clock.ElapsedTicks;
            double dt = (now - lastTicks) / (double)Stopwatch.Frequency;
            lastTicks = now;
            double target = Value;
            // Within 0.0004 of the target the easing is treated as done and snaps to it.
            if (Math.Abs(target - shown) < 0.0004)
            {
                if (shown != target) { shown = target; InvalidateVisual(); }
                return;
            }
            // Time-based, so the speed is the same at any frame rate. The cap keeps one
            // late frame from jumping.
            shown += (target - shown) * (1 - Math.Exp(-Math.Min(dt, 0.1) * 5.5));
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            double w = ActualWidth, h = ActualHeight;
            if (w <= 0) return;
            double mid = Math.Round(h / 2);

            // The track: a hair line, so the stroke has somewhere to go before it starts.
            dc.DrawRectangle((Brush)Application.Current.FindResource("Brush.Hair"), null, new Rect(0, mid - 0.5, w, 1));

            if (IsIndeterminate) return;

            // Clamped to 0..1, so an eased value that overshoots never draws past the track or
            // backwards.
            double end = Math.Max(0, Math.Min(1, shown)) * w;
            // Under one and a half pixels the stroke would be a speck, so only the hair line
            // shows.
            if (end < 1.5) return;

            double half = 2.6;
            var g = new StreamGeometry();
            using (var c = g.Open())
            {
                c.BeginFigure(new Point(0, mid), true, true);
                for (int i = 1; i <= Steps; i++)
                {
                    double t = i / (double)Steps;
                    // The half-width is zero at both ends and 2.6 at the middle; the 0.72 power
                    // fattens the shoulders so the stroke tapers only near its tips.
                    double cap = half * Math.Pow(Math.Sin(Math.PI * t), 0.72);
                    c.LineTo(new Point(t * end, mid - cap), true, false);
                }
                // The lower edge walks back from Steps minus one to one, so the upper edge's last
                // point is not repeated and the figure closes at the start.
                for (int i = Steps - 1; i >= 1; i--)
                {
                    double t = i / (double)Steps;
                    double cap = half * Math.Pow(Math.Sin(Math.PI * t), 0.72);
                    c.LineTo(new Point(t * end, mid + cap), true, false);
                }
            }
            g.Freeze();
            dc.DrawGeometry((Brush)Application.Current.FindResource("Brush.Gold"), null, g);
        }
    }
}
