/*
 * Draws a mark from named geometry resources. A subclass supplies a key prefix and a list of piece
 * names, and the base class looks up <Key>.ViewBox for layout and each <Key>.<piece> for drawing.
 * MeasureOverride turns the view box's aspect ratio into a size, and OnRender scales every piece
 * uniformly and centres it. Resources are looked up again on every measure and render.
 */
using System.Windows;
using System.Windows.Media;

namespace Syrero.Setup.Brand
{
    /// <summary>
    /// A mark drawn from vector geometries kept as application resources
    /// (&lt;Key&gt;.ViewBox and &lt;Key&gt;.&lt;piece&gt;), every piece filled with
    /// one brush and scaled to fit while keeping its aspect ratio.
    /// </summary>
    public abstract class VectorArt : FrameworkElement
    {
        /// <summary>
        /// AffectsRender makes a new brush redraw the mark without a new measure.
        /// </summary>
        public static readonly DependencyProperty FillProperty =
            DependencyProperty.Register("Fill", typeof(Brush), typeof(VectorArt),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        public Brush Fill
        {
            get { return (Brush)GetValue(FillProperty); }
            set { SetValue(FillProperty, value); }
        }

        protected abstract string Key { get; }
        protected abstract string[] Pieces { get; }

        /// <summary>
        /// FindResource throws when the key is absent, so the view box resource must exist before
        /// layout.
        /// </summary>
        private Rect ViewBox
        {
            get { return (Rect)Application.Current.FindResource(Key + ".ViewBox"); }
        }

        /// <summary>
        /// If neither Width nor Height is set, the height is the available height, or the view box
        /// height when that is unbounded, and the width follows from the ratio. If only one is set,
        /// the other follows from it: a 100 by 50 view box with Width 40 gives 40 by 20.
        /// </summary>
        protected override Size MeasureOverride(Size available)
        {
            Rect vb = ViewBox;
            double ratio = vb.Width / vb.Height;
            double w = double.IsNaN(Width) ? double.PositiveInfinity : Width;
            double h = double.IsNaN(Height) ? double.PositiveInfinity : Height;
            if (double.IsInfinity(w) && double.IsInfinity(h))
            {
                h = double.IsInfinity(available.Height) ? vb.Height : available.Height;
                w = h * ratio;
            }
            else if (double.IsInfinity(w))
            {
                w = h * ratio;
            }
            else if (double.IsInfinity(h))
            {
                h = w / ratio;
            }
            return new Size(w, h);
        }

        protected override void OnRender(DrawingContext dc)
        {
            Rect vb = ViewBox;
            // A zero size gives a scale of zero and an empty view box can give NaN; the negated
            // test skips drawing in both cases.
            double scale = System.Math.Min(ActualWidth / vb.Width, ActualHeight / vb.Height);
            if (!(scale > 0))
            {
                return;
            }
            // These offsets centre the scaled box and move its origin to the element's corner: a
            // 200 by 100 element with a 0,0,100,100 view box gives scale 1, dx 50, dy 0.
            double dx = (ActualWidth - vb.Width * scale) / 2 - vb.X * scale;
            double dy = (ActualHeight - vb.Height * scale) / 2 - vb.Y * scale;
            dc.PushTransform(new MatrixTransform(scale, 0, 0, scale, dx, dy));
            foreach (string key in Pieces)
            {
                dc.DrawGeometry(Fill, null, (Geometry)Application.Current.FindResource(Key + "." + key));
            }
            dc.Pop();
        }
    }

    /// <summary>The owl: two feathers, the face, the brow and its two eyes.</summary>
    public sealed class OwlMark : VectorArt
    {
        protected override string Key { get { return "Owl"; } }
        protected override string[] Pieces
        {
            // The order of the names is the drawing order.
            get { return new[] { "FeatherLeft", "FeatherRight", "Face", "Brow", "EyeLeft", "EyeRight" }; }
        }
    }

    /// <summary>The wordmark: a single outline.</summary>
    public sealed class Wordmark : VectorArt
    {
        protected override string Key { get { return "Wordmark"; } }
        protected override string[] Pieces { get { return new[] { "Outline" }; } }
    }
}
