/*
 * Renders the installer's screens away from any shown window, either to PNG files plus an overview
 * sheet or as a self-check written to a text file. Build turns a name from Names into a Screen
 * filled with fixed sample values, and Draw lays that screen out in a detached 760 by 460 Border
 * at a chosen DPI scale and captures it in a bitmap. Run saves those bitmaps under file names
 * derived from Options and, for "all", tiles the first-scale ones into one sheet with Sheet. Check
 * tests the typeface files, the owl and wordmark geometry against their view boxes, and runs Fit
 * on every screen at 100% and 150%, writing one ok or FAIL line per test. TraceRow is a separate
 * Grid that shows one install step as a row whose look follows its state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Syrero.Setup.Brand;
using Syrero.Setup.Logic;

namespace Syrero.Setup.Ui
{
    public static class Preview
    {
        /// <summary>
        /// The order here sets the two-digit number in each file name and the position on the
        /// overview sheet in Run, and Check walks the whole list; a name with no case in Build
        /// makes Build throw.
        /// </summary>
        public static readonly string[] Names = {
            "welcome", "folder", "folder-room", "folder-problem",
            "installing-verify", "installing-prepare", "installing-35", "installing-80", "installing-99", "installing-unknown",
            "update-installing-prepare", "update-installing-50",
            "done", "done-update",
            "error-room", "error-running", "error-blocked", "error-damaged", "error-folder", "error-other", "error-saved",
            "already-older", "already-same", "already-newer", "already-running"
        };

        // nothing on this machine is asked how much it is worth: the showcase is about how the screens look
        private static readonly PayloadInfo Sample = new PayloadInfo
        {
            Name = "Syrero Cowork", Version = "0.2.0",
            File = "Syrero Cowork-0.2.0-win-x64.exe", Bytes = 156828584, Sha256 = new string('a', 64),
            InstalledBytes = 573424977, Exe = "Syrero Cowork.exe", FolderName = "Syrero Cowork",
            RegistryKey = "sample", Built = ""
        };

        private const string SampleFolder = @"C:\Users\demo\AppData\Local\Programs\Syrero Cowork";
        /// <summary>
        /// One mebibyte, 1024 × 1024 bytes; every size in Build is a multiple of it, so 1000 * MB
        /// is 1,048,576,000 bytes.
        /// </summary>
        private const long MB = 1048576;

        /// <summary>
        /// Maps a name to a Screen built from the fixed Sample and hand-picked numbers, so each
        /// picture and each check comes out the same on every run; a name not listed falls through
        /// to the ArgumentException.
        /// </summary>
        public static Screen Build(string name)
        {
            var p = Sample;
            switch (name)
            {
                case "welcome":
                    return Screens.Welcome(SampleFolder);
                case "folder":
                    // 232 * (1024L * MB) is 232 GiB, far above the 1000 MB figure, while
                    // folder-room below passes 600 MB against the same 1000 MB.
                    return Screens.Folder(@"D:\Programe\Syrero Cowork", FolderProblem.None, 1000 * MB, 232 * (1024L * MB));
                case "folder-room":
                    return Screens.Folder(@"D:\Programe\Syrero Cowork", FolderProblem.None, 1000 * MB, 600 * MB);
                case "folder-problem":
                    return Screens.Folder(@"Programe\Syrero", FolderProblem.NotFullPath, 0, null);
                case "installing-verify":
                    return Screens.Installing(p, false, Phase.Preparing, 0, 60 * MB, p.Bytes);
                case "installing-prepare":
                    return Screens.Installing(p, false, Phase.Starting, 0, 0, p.InstalledBytes);
                case "installing-35":
                    // The byte count is cast from a double and truncates: 573,424,977 × 0.35 is
                    // 200,698,741.95, which becomes 200,698,741.
                    return Screens.Installing(p, false, Phase.Installing, 0.35, (long)(p.InstalledBytes * 0.35), p.InstalledBytes);
                case "installing-80":
                    return Screens.Installing(p, false, Phase.Installing, 0.80, (long)(p.InstalledBytes * 0.80), p.InstalledBytes);
                case "installing-99":
                    // A fraction of 0.985 while the byte count already equals the full total.
                    return Screens.Installing(p, false, Phase.Finishing, 0.985, p.InstalledBytes, p.InstalledBytes);
                case "installing-unknown":
                    // A fraction of -1 with both byte counts at zero.
                    return Screens.Installing(p, false, Phase.Installing, -1, 0, 0);
                case "update-installing-prepare":
                    return Screens.Installing(p, true, Phase.Starting, 0, 0, p.InstalledBytes);
                case "update-installing-50":
                    return Screens.Installing(p, true, Phase.Installing, 0.50, (long)(p.InstalledBytes * 0.5), p.InstalledBytes);
                case "done":
                    return Screens.Done(p, false, 41);
                case "done-update":
                    return Screens.Done(p, true, 38);
                case "error-room":
                    return Screens.Error(FailureKind.NoSpace, false, 1300 * MB, ReportState.None, "");
                case "error-running":
                    return Screens.Error(FailureKind.AppRunning, true, 0, ReportState.None, "");
                case "error-blocked":
                    return Screens.Error(FailureKind.Blocked, false, 0, ReportState.None, "");
                case "error-damaged":
                    return Screens.Error(FailureKind.Damaged, false, 0, ReportState.None, "");
                case "error-folder":
                    return Screens.Error(FailureKind.FolderNotWritable, false, 0, ReportState.None, "");
                case "error-other":
                    return Screens.Error(FailureKind.Other, false, 0, ReportState.None, "");
                case "error-saved":
                    // The only error case that passes ReportState.Saved and a report file name;
                    // every other error case passes ReportState.None and an empty string.
                    return Screens.Error(FailureKind.Other, false, 0, ReportState.Saved, Strings.ReportFileName);
                case "already-older":
                    // The already- cases pass a version below, equal to and above the sample's
                    // 0.2.0, and the last repeats 0.1.0 with the flag set to true.
                    return Screens.Already(p, "0.1.0", false);
                case "already-same":
                    return Screens.Already(p, "0.2.0", false);
                case "already-newer":
                    return Screens.Already(p, "0.3.0", false);
                case "already-running":
                    return Screens.Already(p, "0.1.0", true);
            }
            throw new ArgumentException("no screen is called " + name);
        }

        /// Draw one screen at a scale, for the tests: a real rendering pass, not an estimate of one.
        public static BitmapSource Draw(Screen s, double scale, double phase, out MainWindow window, out FrameworkElement host)
        {
            // Render fills the window's content for the screen; the window itself is not shown
            // here and is handed back to the caller so Fit can read its named elements.
            var w = new MainWindow { Fade = false };
            w.Render(s);
            // render the screen's content alone, really as big as the window is, so that a box that is
            // cut off in the installer shows up cut off here too and not off the side of the picture
            var content = w.Content;
            // The content must be detached first, because an element can have only one parent and
            // assigning it as the Border's child while the window still holds it would throw.
            w.Content = null;
            // 760 by 460 is the same area Fit measures against; layout rounding and pixel snapping
            // keep edges on whole pixels at fractional scales.
            var positioned = new Border
            {
                Width = 760, Height = 460,
                Background = (Brush)Application.Current.FindResource("Brush.Ground"),
                Child = (UIElement)content,
                UseLayoutRounding = true, SnapsToDevicePixels = true
            };
            // Detached from the window, the content inherits text settings from this Border, so
            // the font, size, colour and formatting mode are attached here for every text element
            // beneath it.
            TextElement.SetFontFamily(positioned, (FontFamily)Application.Current.FindResource("Font.Text"));
            TextElement.SetFontSize(positioned, 14);
            TextElement.SetForeground(positioned, (Brush)Application.Current.FindResource("Brush.Ink"));
            TextOptions.SetTextFormattingMode(positioned, TextFormattingMode.Ideal);
            // what the DPI-aware installer asks the system for at that scale
            VisualTreeHelper.SetRootDpi(positioned, new DpiScale(scale, scale));
            // The Border is not in any shown window, so measure, arrange and update are run by
            // hand to give every element its ActualWidth and position before anything reads them.
            positioned.Measure(new Size(760, 460));
            positioned.Arrange(new Rect(0, 0, 760, 460));
            positioned.UpdateLayout();
            // settle the owl at a moment of its own beat
            foreach (var l in Descendants<LoopVisual>(positioned)) l.Phase = phase;
            // A negative Progress puts the pen at 0; the second UpdateLayout takes in the new loop
            // phases and pen position before the capture.
            w.Pen.ShowAt(s.Progress < 0 ? 0 : s.Progress);
            positioned.UpdateLayout();

            // Pixel size follows the scale and DPI is 96 times it, so the 760 by 460 layout fills
            // the bitmap exactly: at 1.5 that is 1140 by 690 pixels at 144 DPI.
            int pw = (int)Math.Round(760 * scale), ph = (int)Math.Round(460 * scale);
            var bmp = new RenderTargetBitmap(pw, ph, 96 * scale, 96 * scale, PixelFormats.Pbgra32);
            bmp.Render(positioned);
            window = w; host = positioned;
            return bmp;
        }

        /// <summary>
        /// Walks the visual tree depth first, yielding each matching child before its own
        /// descendants; the root itself is never yielded, and the walk is lazy, happening only as
        /// the caller enumerates.
        /// </summary>
        public static IEnumerable<T> Descendants<T>(DependencyObject root) where T : DependencyObject
        {
            int n = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < n; i++)
            {
                var c = VisualTreeHelper.GetChild(root, i);
                if (c is T t) yield return t;
                foreach (var d in Descendants<T>(c)) yield return d;
            }
        }

        public static void Save(BitmapSource bmp, string file)
        {
            // GetFullPath lets a bare file name resolve to the current directory before its folder
            // is taken; CreateDirectory does nothing when the folder exists, and File.Create
            // replaces any existing file.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file)));
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(bmp));
            using (var fs = File.Create(file)) enc.Save(fs);
        }

        /// The showcase: every screen asked for at each of the scales asked for, as PNG's in RenderOut.
        public static int Run(Options o)
        {
            // The value "all" selects every entry of Names; any other value is taken as a single
            // screen name.
            var names = o.RenderWhat == "all" ? Names : new[] { o.RenderWhat };
            // Every name is built once before any drawing, so an unknown name throws
            // ArgumentException before a single file is written.
            foreach (var n in names) Build(n);
            var small = new List<BitmapSource>();
            for (int i = 0; i < names.Length; i++)
            {
                var s = Build(names[i]);
                foreach (var scale in o.RenderScales)
                {
                    MainWindow w; FrameworkElement host;
                    var bmp = Draw(s, scale, o.RenderPhase, out w, out host);
                    // The suffix is the scale as a whole percentage: 1.5 gives "@150" and 1.25
                    // gives "@125".
                    string at = "@" + Math.Round(scale * 100).ToString(CultureInfo.InvariantCulture);
                    string file = o.RenderWhat == "all"
                        ? Path.Combine(o.RenderOut, (i + 1).ToString("00", CultureInfo.InvariantCulture) + "-" + names[i] + at + ".png")
                        : o.RenderScales.Length > 1
                            ? Path.ChangeExtension(o.RenderOut, null) + at + ".png"
                            : o.RenderOut;
                    Save(bmp, file);
                    // The sheet takes the picture drawn at the first listed scale, added once per
                    // name in order, so pictures[i] lines up with names[i] in Sheet.
                    if (scale == o.RenderScales[0]) small.Add(bmp);
                }
            }
            // The sheet is numbered 00 so it sorts ahead of the numbered screens.
            if (o.RenderWhat == "all")
                Save(Sheet(names, small, o.RenderScales[0]), Path.Combine(o.RenderOut, "00-all-screens.png"));
            return 0;
        }

        /// <summary>
        /// Tiles the pictures three to a row, each under its number and name, on a near-black
        /// ground; every picture is drawn into a 380 by 230 cell, half of 760 by 460, whatever
        /// scale it was rendered at.
        /// </summary>
        private static BitmapSource Sheet(string[] names, List<BitmapSource> pictures, double scale)
        {
            const int cols = 3, cellW = 380, cellH = 230, gap = 18, label = 22;
            // Rows round up: 25 names give (25 + 2) / 3 = 9 rows, so the sheet is 18 + 3 × 398 =
            // 1212 wide and 18 + 9 × 270 = 2466 high.
            int rows = (names.Length + cols - 1) / cols;
            double W = gap + cols * (cellW + gap), H = gap + rows * (cellH + label + gap);

            var dv = new DrawingVisual();
            var face = new Typeface((FontFamily)Application.Current.FindResource("Font.Mono"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
            using (var dc = dv.RenderOpen())
            {
                dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(5, 5, 5)), null, new Rect(0, 0, W, H));
                for (int i = 0; i < names.Length; i++)
                {
                    // Cell i sits in column i % 3 and row i / 3; for i = 4 that gives x = 18 + 398
                    // = 416 and y = 18 + 270 = 288.
                    double x = gap + (i % cols) * (cellW + gap), y = gap + (i / cols) * (cellH + label + gap);
                    var ft = new FormattedText((i + 1).ToString("00", CultureInfo.InvariantCulture) + "  " + names[i],
                        CultureInfo.InvariantCulture, FlowDirection.LeftToRight, face, 12,
                        (Brush)Application.Current.FindResource("Brush.Muted"), 1.0);
                    dc.DrawText(ft, new Point(x, y));
                    dc.DrawImage(pictures[i], new Rect(x, y + label, cellW, cellH));
                    // The one-pixel frame is shifted by half a pixel and grown by one so that its
                    // stroke lands on whole pixels just outside the picture.
                    dc.DrawRectangle(null, new Pen((Brush)Application.Current.FindResource("Brush.Hair"), 1),
                        new Rect(x - 0.5, y + label - 0.5, cellW + 1, cellH + 1));
                }
            }
            var rt = new RenderTargetBitmap((int)W, (int)H, 96, 96, PixelFormats.Pbgra32);
            rt.Render(dv);
            return rt;
        }

        /// <summary>
        /// What a test checks: the typefaces, the owl and the wordmark against their own masters, and
        /// each screen's own words (inside the window, in their column, not cut off) at 100% and 150%.
        /// </summary>
        public static int Check(Options o)
        {
            var lines = new List<string>();
            int bad = 0;
            // Each test adds one line starting with ok or FAIL and counts a failure; that count
            // decides both the closing summary and the return value.
            Action<bool, string> ok = (good, what) => { lines.Add((good ? "ok   " : "FAIL ") + what); if (!good) bad++; };

            // the typefaces come out of the program's own package: an installer that quietly fell back to
            // some other typeface somebody had installed would draw fine on this machine and look wrong on
            // somebody who does not have that typeface
            const string Ro = "ăâîșțĂÂÎȘȚ„”–—…·";
            var faces = new[]
            {
                new { Key = "Font.Display", Weight = FontWeights.Light,  File = "outfit-300-normal.ttf" },
                new { Key = "Font.Display", Weight = FontWeights.Normal, File = "outfit-400-normal.ttf" },
                new { Key = "Font.Text",    Weight = FontWeights.Light,  File = "dmsans-300-normal.ttf" },
                new { Key = "Font.Text",    Weight = FontWeights.Normal, File = "dmsans-400-normal.ttf" },
                new { Key = "Font.Text",    Weight = FontWeights.Medium, File = "dmsans-500-normal.ttf" },
                new { Key = "Font.Mono",    Weight = FontWeights.Normal, File = "jetbrainsmono-400-normal.ttf" },
                new { Key = "Font.Mono",    Weight = FontWeights.Medium, File = "jetbrainsmono-500-normal.ttf" }
            };
            foreach (var f in faces)
            {
                var tf = new Typeface((FontFamily)Application.Current.FindResource(f.Key), FontStyles.Normal, f.Weight, FontStretches.Normal);
                GlyphTypeface gt;
                bool found = tf.TryGetGlyphTypeface(out gt);
                // A face counts as the program's own only when the file behind the resolved glyph
                // typeface ends with the expected file name, compared without regard to case.
                bool isOurs = found && gt.FontUri.ToString().EndsWith(f.File, StringComparison.OrdinalIgnoreCase);
                // Every character of Ro must map to a glyph in the face; when no face resolves,
                // both tests are false and the line reports no face.
                bool complete = found && Ro.All(c => gt.CharacterToGlyphMap.ContainsKey(c));
                ok(isOurs && complete, f.Key + " " + f.Weight + " is " + f.File + " from inside the program (" +
                                       (found ? gt.FontUri.ToString().Split('/').Last() : "no face") +
                                       ") and holds every letter of " + Ro);
            }

            // the six shapes of the owl, measured together against the master's own viewbox
            var owlMaster = (Rect)Application.Current.FindResource("Owl.ViewBox");
            var owlSet = Rect.Empty;
            foreach (var part in new[] { "FeatherLeft", "FeatherRight", "Face", "Brow", "EyeLeft", "EyeRight" })
                owlSet.Union(((Geometry)Application.Current.FindResource("Owl." + part)).Bounds);
            // Each edge may stray from the view box by less than 1.5 units; the wordmark below is
            // allowed anything under 14.
            ok(Math.Abs(owlSet.Left - owlMaster.Left) < 1.5 && Math.Abs(owlSet.Right - owlMaster.Right) < 1.5 &&
               Math.Abs(owlSet.Top - owlMaster.Top) < 1.5 && Math.Abs(owlSet.Bottom - owlMaster.Bottom) < 1.5,
                "the owl's six shapes fill the master's own box " + owlMaster +
                " (they span " + owlSet + ")");

            var wordMaster = (Rect)Application.Current.FindResource("Wordmark.ViewBox");
            var wordBounds = ((Geometry)Application.Current.FindResource("Wordmark.Outline")).Bounds;
            ok(Math.Abs(wordBounds.Left - wordMaster.Left) < 14 && Math.Abs(wordBounds.Right - wordMaster.Right) < 14 &&
               Math.Abs(wordBounds.Top - wordMaster.Top) < 14 && Math.Abs(wordBounds.Bottom - wordMaster.Bottom) < 14,
                "the outlined name fills the master's own box " + wordMaster +
                " (it spans " + wordBounds + ")");

            // the shapes fill by the non-zero rule, as an SVG does
            ok(Application.Current.FindResource("Owl.Face") is StreamGeometry sg && sg.FillRule == FillRule.Nonzero,
               "the shapes fill with the non-zero rule, as an SVG does");

            // every screen, with its own words and buttons, fits at 100% and at 150%, and stays inside
            foreach (var scale in new[] { 1.0, 1.5 })
                foreach (var name in Names)
                {
                    // Each of the 25 screens is drawn at both scales with the loop phase fixed at
                    // 0.35, giving 50 fit lines in the report.
                    MainWindow w; FrameworkElement host;
                    Draw(Build(name), scale, 0.35, out w, out host);
                    var problems = Fit(w, host);
                    ok(problems.Count == 0, "the words fit on " + name + " at " + Math.Round(scale * 100) + "%" +
                                        (problems.Count > 0 ? ": " + string.Join("; ", problems) : ""));
                }

            // The report joins the lines with CRLF and ends with ALL OK or the number that failed,
            // written to CheckFile as UTF-8 without a byte order mark.
            File.WriteAllText(o.CheckFile, string.Join("\r\n", lines) + "\r\n" + (bad == 0 ? "ALL OK" : bad + " FAILED") + "\r\n", new UTF8Encoding(false));
            // Returns 0 when every test passed and 1 otherwise.
            return bad == 0 ? 0 : 1;
        }

        /// Where the drawn screen's parts ended up: nothing leaves the window, the text stays in its
        /// column and clear of the buttons, and no caption is cut short.
        private static List<string> Fit(MainWindow w, FrameworkElement host)
        {
            var problems = new List<string>();

            // An element that is not visible or has no width gives Rect.Empty and is skipped; any
            // other element's box is mapped into the host's coordinates, the same 760 by 460 space
            // as the window.
            Func<FrameworkElement, Rect> box = e => e.Visibility == Visibility.Visible && e.ActualWidth > 0
                ? e.TransformToAncestor(host).TransformBounds(new Rect(0, 0, e.ActualWidth, e.ActualHeight))
                : Rect.Empty;
            // Stays at MaxValue when no footer element is visible, which turns off the overlap
            // test further down.
            double top = double.MaxValue;

            // nothing of the window can sit outside it
            foreach (var e in new FrameworkElement[] { w.LegalText, w.PrimaryButton, w.SecondaryButton, w.GhostButton })
            {
                var r = box(e);
                if (r.IsEmpty) continue;
                top = Math.Min(top, r.Top);
                // Only the left, right and bottom edges are tested here, while top keeps the
                // highest top among the legal text and the buttons.
                if (r.Left < 0 || r.Right > 760 || r.Bottom > 460)
                    problems.Add(e.Name + " leaves the window (" + Fmt(r) + ")");
            }

            // nothing of the text or the boxes leaves its column
            double bottom = 0;
            foreach (var e in new FrameworkElement[] { w.TitleText, w.LeadText, w.NoteText, w.FolderBlock, w.FolderEditor, w.InstallBlock, w.FactsText })
            {
                var r = box(e);
                if (r.IsEmpty) continue;
                bottom = Math.Max(bottom, r.Bottom);
                // The column spans 0 to 421 across, and the lowest bottom among these elements
                // feeds the overlap test, which needs a gap of more than 8 units: words ending at
                // 300 with buttons starting at 305 fail, since 300 > 297.
                if (r.Left < 0 || r.Right > 421 || r.Top < 0)
                    problems.Add(e.Name + " leaves the column (" + Fmt(r) + ")");
            }

            // and the text never runs into the buttons
            if (top != double.MaxValue && bottom > top - 8)
                problems.Add("the words end at " + Math.Round(bottom) + " and the buttons begin at " + Math.Round(top));

            // nothing in the window is cut short sideways either: a caption that has been trimmed to fit in
            // its box is not one that has found the room that text needs
            foreach (var t in Descendants<TextBlock>(host))
            {
                // Hidden, zero-width and empty TextBlocks are skipped.
                if (t.Visibility != Visibility.Visible || t.ActualWidth <= 0 || string.IsNullOrEmpty(t.Text)) continue;
                // A TextBlock that trims counts as cut when the width it asked for in layout
                // exceeds the width it was given by more than one unit.
                if (t.TextTrimming != TextTrimming.None && t.DesiredSize.Width > t.ActualWidth + 1)
                    problems.Add("«" + Trim(t.Text) + "» is cut");
                var r = t.TransformToAncestor(host).TransformBounds(new Rect(0, 0, t.ActualWidth, t.ActualHeight));
                // Text gets one unit of slack beyond the 760 by 460 window before it is reported.
                if (r.Right > 761 || r.Bottom > 461)
                    problems.Add("«" + Trim(t.Text) + "» leaves the window");
            }
            return problems;
        }

        /// <summary>
        /// Text longer than 28 characters is cut to its first 28 followed by three dots.
        /// </summary>
        private static string Trim(string s) { return s.Length <= 28 ? s : s.Substring(0, 28) + "..."; }
        /// <summary>
        /// Rounds each edge to a whole number, giving for example "12,40 to 430,88".
        /// </summary>
        private static string Fmt(Rect r) { return Math.Round(r.Left) + "," + Math.Round(r.Top) + " to " + Math.Round(r.Right) + "," + Math.Round(r.Bottom); }
    }

    /// A step of the install, as one row: a dot or the loop, a caption, and what is said about it.
    public sealed class TraceRow : Grid
    {
        /// <summary>
        /// The dot and the loop share column 0, and Set keeps exactly one of them visible.
        /// </summary>
        private readonly System.Windows.Shapes.Ellipse dot = new System.Windows.Shapes.Ellipse
        { Width = 8, Height = 8, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        private readonly LoopVisual loop = new LoopVisual
        { Width = 20, Height = 20, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
        /// <summary>
        /// The caption sits in the star column and trims with an ellipsis when the row is too
        /// narrow, which is the case Fit reports as cut.
        /// </summary>
        private readonly TextBlock name = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        private readonly TextBlock meta = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };

        /// <summary>
        /// A fixed 30-unit row of three columns: 26 units for the marker, the remaining width for
        /// the caption, and an automatic width for the meta text; index goes into the automation
        /// ids, such as StepName0 and StepMeta0.
        /// </summary>
        public TraceRow(int index)
        {
            Height = 30;
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26) });
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            loop.Fill = Res<Brush>("Brush.Gold");
            name.Style = Res<Style>("Text.Step");
            meta.Style = Res<Style>("Text.Meta");
            meta.Margin = new Thickness(12, 0, 0, 0);
            Grid.SetColumn(name, 1); Grid.SetColumn(meta, 2);
            Children.Add(dot); Children.Add(loop); Children.Add(name); Children.Add(meta);
            System.Windows.Automation.AutomationProperties.SetAutomationId(name, "StepName" + index);
            System.Windows.Automation.AutomationProperties.SetAutomationId(meta, "StepMeta" + index);
        }

        /// <summary>
        /// Looks the key up through the running application; FindResource throws when the key is
        /// missing.
        /// </summary>
        private static T Res<T>(string key) { return (T)Application.Current.FindResource(key); }

        public void Set(string text, string metaText, StepState state)
        {
            name.Text = text;
            meta.Text = metaText ?? "";
            // A null or empty meta text collapses the meta block, leaving the caption the whole
            // star column.
            meta.Visibility = string.IsNullOrEmpty(metaText) ? Visibility.Collapsed : Visibility.Visible;

            // Only Running shows the loop; every other state shows the dot.
            var running = state == StepState.Running;
            loop.Visibility = running ? Visibility.Visible : Visibility.Collapsed;
            dot.Visibility = running ? Visibility.Collapsed : Visibility.Visible;
            switch (state)
            {
                case StepState.Waiting:
                    dot.Fill = Brushes.Transparent;
                    dot.Stroke = Res<Brush>("Brush.Muted");
                    dot.StrokeThickness = 1.5;
                    name.Foreground = Res<Brush>("Brush.Muted");
                    break;
                case StepState.Running:
                    // The dot is hidden while running, so only the caption's colour changes.
                    name.Foreground = Res<Brush>("Brush.Ink");
                    break;
                case StepState.Done:
                    dot.Fill = Res<Brush>("Brush.Ok"); dot.Stroke = null; dot.StrokeThickness = 0;
                    name.Foreground = Res<Brush>("Brush.Ink2");
                    break;
                // Failed and any other value land here and get the danger fill.
                default:
                    dot.Fill = Res<Brush>("Brush.Danger"); dot.Stroke = null; dot.StrokeThickness = 0;
                    name.Foreground = Res<Brush>("Brush.Ink");
                    break;
            }
            // Screen readers get the caption, joined to the meta text by a comma when there is
            // one, and a help text naming the state, with the waiting text for any state not
            // listed.
            System.Windows.Automation.AutomationProperties.SetName(this, text + (string.IsNullOrEmpty(metaText) ? "" : ", " + metaText));
            System.Windows.Automation.AutomationProperties.SetHelpText(name,
                state == StepState.Done ? Strings.StepDone : state == StepState.Running ? Strings.StepRunning : state == StepState.Failed ? Strings.StepFailed : Strings.StepWaiting);
        }
    }
}
