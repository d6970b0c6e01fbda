/*
 * Draws a square mark as a filled closed ribbon plus a centre dot. The shape comes from a point
 * list from LoopMath in a 48-unit design space, which is scaled to fit. Phase changes, Loaded and
 * IsVisibleChanged all go through Hook, which adds or removes a per-frame Rendering handler
 * according to ShouldRun, while Unloaded always detaches it. Each frame only invalidates, and
 * OnRender reads the stopwatch to choose the frame.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;

namespace Syrero.Setup.Brand
{
    // One mark, drawn sharp at any size. It runs on its own clock while it is loaded,
    // visible and has no Phase set, unless motion is reduced; a set Phase holds it at
    // that point.
    public sealed class LoopVisual : FrameworkElement
    {
        /// <summary>
        /// AffectsRender makes a new brush redraw the mark even when no clock is running.
        /// </summary>
        public static readonly DependencyProperty FillProperty = DependencyProperty.Register(
            "Fill", typeof(Brush), typeof(LoopVisual),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        // Progress along the stroke. NaN runs.
        public static readonly DependencyProperty PhaseProperty = DependencyProperty.Register(
            "Phase", typeof(double), typeof(LoopVisual),
            new FrameworkPropertyMetadata(double.NaN, FrameworkPropertyMetadataOptions.AffectsRender,
                (d, e) => ((LoopVisual)d).Hook()));

        public Brush Fill { get { return (Brush)GetValue(FillProperty); } set { SetValue(FillProperty, value); } }
        public double Phase { get { return (double)GetValue(PhaseProperty); } set { SetValue(PhaseProperty, value); } }

        /// <summary>
        /// Restarted whenever Hook starts the loop, so motion resumes from time zero.
        /// </summary>
        private readonly Stopwatch clock = new Stopwatch();
        /// <summary>
        /// Keeps Tick from being added twice to the static Rendering event.
        /// </summary>
        private bool hooked;

        public LoopVisual()
        {
            Loaded += (s, e) => Hook();
            // A mark keeps itself still when it leaves the tree.
            Unloaded += (s, e) => Unhook();
            IsVisibleChanged += (s, e) => Hook();
        }

        private bool ShouldRun { get { return IsLoaded && IsVisible && double.IsNaN(Phase) && !Motion.Reduced; } }

        private void Hook()
        {
            if (ShouldRun && !hooked)
            {
                clock.Restart();
                CompositionTarget.Rendering += Tick;
                hooked = true;
            }
            else if (!ShouldRun && hooked)
                Unhook();
        }

        // Idempotent, so every path can call it.
        private void Unhook()
        {
            if (!hooked) return;
            CompositionTarget.Rendering -= Tick;
            hooked = false;
        }

        private void Tick(object sender, EventArgs e) { InvalidateVisual(); }

        protected override Size MeasureOverride(Size available)
        {
            // Ignores the available size: Width wins, then Height, else 24; Height 30 with no
            // Width gives 30 by 30.
            double side = double.IsNaN(Width) ? (double.IsNaN(Height) ? 24.0 : Height) : Width;
            return new Size(side, side);
        }

        protected override void OnRender(DrawingContext dc)
        {
            // A 100 by 60 area gives side 60, centred by the offset of 20 on x below.
            double side = Math.Min(ActualWidth, ActualHeight);
            if (side <= 0 || Fill == null) return;
            double width = LoopMath.WidthFor(side);

            // A set Phase outranks reduced motion, which outranks the running clock.
            double[] pts =
                !double.IsNaN(Phase) ? LoopMath.FrameAtProgress(Phase, LoopMath.Share, width) :
                Motion.Reduced        ? LoopMath.Still(width) :
                                         LoopMath.Frame(LoopMath.HeadAt(clock.Elapsed.TotalSeconds), LoopMath.Share, width);

            var g = new StreamGeometry();
            using (StreamGeometryContext gc = g.Open())
            {
                gc.BeginFigure(new Point(pts[0], pts[1]), isFilled: true, isClosed: true);  // one closed ribbon
                // pts holds x,y pairs; pair 0 opened the figure, and an odd trailing value is
                // never read.
                for (int i = 1; i < pts.Length / 2; i++)
                    gc.LineTo(new Point(pts[i * 2], pts[i * 2 + 1]), isStroked: true, isSmoothJoin: false);
            }
            g.Freeze();

            // Maps the 48-unit design onto the side, so side 24 gives scale 0.5.
            double scale = side / 48.0;
            dc.PushTransform(new MatrixTransform(scale, 0, 0, scale,
                (ActualWidth - side) / 2, (ActualHeight - side) / 2));
            dc.DrawGeometry(Fill, null, g);
            // Drawn after the ribbon under the same transform, so the dot sits on top.
            dc.DrawEllipse(Fill, null, new Point(LoopMath.CentreX, LoopMath.CentreY), LoopMath.DotRadius, LoopMath.DotRadius);
            dc.Pop();
        }
    }
}
