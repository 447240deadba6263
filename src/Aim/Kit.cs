/*
 * Builds the shared pieces of the app's borderless WPF windows: a font family loaded from embedded
 * Inter files, text and icon blocks, small shapes, buttons, a segmented picker and the window
 * shell. Builders take brush names as resource keys and bind them with SetResourceReference, so
 * colors follow whatever the application resources define under those keys. Shell stacks each
 * window's layers in order: a ShadowLayer painted only outside the card, the material face, then
 * the edge stroke, all inside a FreeGrid that lets the shadow spill past its slot. Chart and Rings
 * draw themselves in OnRender from public values, looking up Accent, Primary, Track and Accent2
 * each time they render.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using Path = System.Windows.Shapes.Path;

namespace Aim
{
    // ============================================================ Kit
    // Shared builders for fonts, glyphs and controls.

    static class Kit
    {
        public const string IconAdd = "\uE710", IconClose = "\uE711", IconCheck = "\uE73E",
            IconFlag = "\uE7C1", IconList = "\uE8FD", IconCalendar = "\uE787",
            IconPrev = "\uE76B", IconNext = "\uE76C";

        /// <summary>
        /// The seven type names; TypeIcon gives each of them except "counter" its own glyph.
        /// </summary>
        public static readonly string[] Types = { "counter", "checklist", "habit", "countdown", "timer", "limit", "range" };

        // Per-type identity glyph.
        public static string TypeIcon(string type)
        {
            if (type == "checklist") return IconList;
            if (type == "habit") return IconCalendar;
            if (type == "countdown") return "\uE823";
            if (type == "timer") return "\uE916";
            if (type == "limit") return "\uE7BA";
            if (type == "range") return "\uE8AB";
            // "counter" and any unrecognised type, null included, fall through to the flag glyph.
            return IconFlag;
        }

        /// <summary>
        /// WPF uses the first family in the comma list that can supply the glyph, so the second
        /// name serves systems without the first.
        /// </summary>
        static readonly FontFamily Icons = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets");

        // Inter, self-hosted: copied from the assembly to AppData and loaded from there. Falls back
        // to Segoe UI Variable Display when the copy cannot be written or resolved.
        public static readonly FontFamily Font = LoadFont();

        // A copy is rewritten whenever its length differs from the embedded font, so an updated
        // build reloads.
        static FontFamily LoadFont()
        {
            try
            {
                // The fonts go under LocalApplicationData in Aim\fonts; CreateDirectory does
                // nothing when the folder already exists.
                string dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Aim", "fonts");
                Directory.CreateDirectory(dir);
                string[] weights = { "Regular", "Medium", "SemiBold", "Bold" };
                for (int i = 0; i < weights.Length; i++)
                {
                    string weight = weights[i];
                    string file = "Inter-" + weight + ".otf";
                    string path = System.IO.Path.Combine(dir, file);
                    // The manifest resource is looked up by the bare file name, so each font must
                    // be embedded under exactly that logical name.
                    Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(file);
                    try
                    {
                        // One missing weight abandons Inter entirely, even if earlier weights were
                        // already copied; the finally block then has no stream to dispose.
                        if (s == null) return new FontFamily("Segoe UI Variable Display, Segoe UI");
                        // Only the byte length is compared, so an existing file of the same length
                        // is kept as it is.
                        if (File.Exists(path) && new FileInfo(path).Length == s.Length) continue;
                        using (FileStream f = File.Create(path)) s.CopyTo(f);
                    }
                    finally
                    {
                        if (s != null) s.Dispose();
                    }
                }
                // The trailing separator makes the URI name a folder, and "./#Inter" picks the
                // Inter family from the font files in it, with the Segoe names as fallbacks.
                return new FontFamily(new Uri(dir + System.IO.Path.DirectorySeparatorChar), "./#Inter, Segoe UI Variable Display, Segoe UI");
            }
            catch
            {
                // Any failure creating the folder, reading a resource or writing a file lands
                // here.
                return new FontFamily("Segoe UI Variable Display, Segoe UI");
            }
        }

        public static TextBlock Txt(string text, double size, string brush)
        {
            return Txt(text, size, brush, FontWeights.Normal);
        }

        public static TextBlock Txt(string text, double size, string brush, FontWeight weight)
        {
            TextBlock t = new TextBlock
            {
                Text = text,
                FontSize = size,
                FontWeight = weight,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            // A null brush sets no Foreground, so the text inherits its color from the parent.
            if (brush != null) t.SetResourceReference(TextBlock.ForegroundProperty, brush);
            // Tabular numerals give every digit the same width, so changing numbers do not shift
            // neighbouring text.
            Typography.SetNumeralAlignment(t, FontNumeralAlignment.Tabular);
            return t;
        }

        public static TextBlock Glyph(string code, double size)
        {
            return Glyph(code, size, null);
        }

        public static TextBlock Glyph(string code, double size, string brush)
        {
            TextBlock t = new TextBlock
            {
                Text = code,
                FontFamily = Icons,
                FontSize = size,
                VerticalAlignment = VerticalAlignment.Center
            };
            // A null brush leaves Foreground to be inherited, as in Txt.
            if (brush != null) t.SetResourceReference(TextBlock.ForegroundProperty, brush);
            return t;
        }

        public static Border Sep(Thickness margin)
        {
            Border b = new Border { Height = 1, Margin = margin };
            // A one-pixel rule painted in the Track brush.
            b.SetResourceReference(Border.BackgroundProperty, "Track");
            return b;
        }

        // Status dot in the given brush.
        public static Ellipse Dot(string brush)
        {
            // The right margin of 6 keeps the dot clear of whatever follows it in a row.
            Ellipse e = new Ellipse { Width = 6, Height = 6, Margin = new Thickness(0, 1, 6, 0), VerticalAlignment = VerticalAlignment.Center };
            e.SetResourceReference(Shape.FillProperty, brush);
            return e;
        }

        // Check mark drawn as a Path.
        public static Path Tick(double thickness)
        {
            // The points span x 1 to 11 and y 1.5 to 9, inside the 12 by 10.5 box set below.
            return new Path
            {
                Data = Geometry.Parse("M 1,5.5 L 4.5,9 L 11,1.5"),
                StrokeThickness = thickness,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                Width = 12,
                Height = 10.5,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
        }

        /// <summary>
        /// A done check is a filled Accent circle with a white tick; an open one is an empty ring
        /// stroked in Secondary.
        /// </summary>
        public static Grid Check(bool done, double size)
        {
            Grid g = new Grid { Width = size, Height = size, VerticalAlignment = VerticalAlignment.Center };
            Ellipse e = new Ellipse();
            if (done) e.SetResourceReference(Shape.FillProperty, "Accent");
            else
            {
                e.StrokeThickness = 1.5;
                e.SetResourceReference(Shape.StrokeProperty, "Secondary");
            }
            g.Children.Add(e);
            if (done)
            {
                Path p = Tick(1.8);
                p.Stroke = Brushes.White;
                // The tick is scaled about its box centre (6, 5.25) by size/22: at size 22 it
                // keeps its drawn size, at size 16 it shrinks to about 0.73.
                p.RenderTransform = new ScaleTransform(size / 22, size / 22, 6, 5.25);
                g.Children.Add(p);
            }
            return g;
        }

        public static Button Btn(string style, object content, Action click)
        {
            // The style is looked up by key in the application's resources, so style must name a
            // Style defined there.
            Button b = new Button { Content = content, Style = (Style)Application.Current.Resources[style] };
            // With a null action the button gets no Click handler.
            if (click != null) b.Click += (s, e) => click();
            return b;
        }

        // Accessible name for an icon-only button.
        public static Button Named(Button b, string name)
        {
            // Returning the button lets the call wrap a Btn call inline.
            AutomationProperties.SetName(b, name);
            return b;
        }

        // Segmented control: cells on a track, with a thumb sliding between them.
        // Options are {label, value}. Segmented returns the Border ready to drop into a sheet row.
        static int segmenteds;

        public static Border Segmented(string[][] options, string current, Action<string> pick)
        {
            return Segmented(options, current, pick, null);
        }

        /// <summary>
        /// Each option row is {label, value}; a current value matching no row leaves the thumb
        /// hidden and every button at normal weight until a cell is clicked.
        /// </summary>
        public static Border Segmented(string[][] options, string current, Action<string> pick, Func<string, object> face)
        {
            TranslateTransform slide = new TranslateTransform();
            Border thumb = new Border
            {
                CornerRadius = new CornerRadius(5),
                HorizontalAlignment = HorizontalAlignment.Left,
                RenderTransform = slide,
                Visibility = Visibility.Hidden
            };
            thumb.SetResourceReference(Border.BackgroundProperty, "SegOn");
            UniformGrid cells = new UniformGrid { Rows = 1 };
            List<Button> buttons = new List<Button>();
            // The selected value lives in this closure, so every control keeps its own selection.
            string selected = current;
            // The static counter gives each control its own animation key ("segmented0",
            // "segmented1", ...), so springs on different controls never stop one another.
            string key = "segmented" + segmenteds++;

            // Measured even when hidden, so the animation has a real distance to spring.
            Action<bool> place = delegate(bool animate)
            {
                int at = Array.FindIndex(options, o => o[1] == selected);
                // The thumb is one cell wide: cells 240 wide with 3 options gives 80, and the
                // third option (index 2) puts the thumb at X = 160.
                double cell = cells.ActualWidth / options.Length;
                thumb.Width = cell;
                thumb.Visibility = at < 0 ? Visibility.Hidden : Visibility.Visible;
                for (int i = 0; i < buttons.Count; i++) buttons[i].FontWeight = i == at ? FontWeights.SemiBold : FontWeights.Normal;
                if (at < 0) return;
                if (animate) Motion.Spring(key, slide.X, at * cell, 0.3, 0.8, v => slide.X = v, null);
                else
                {
                    // Any running spring on this key is stopped first, so it cannot carry on
                    // moving the thumb after the snap.
                    Motion.Stop(key);
                    slide.X = at * cell;
                }
            };

            foreach (string[] o in options)
            {
                string value = o[1];
                // face(value) replaces the text label while options[0] stays the automation name.
                Button b = Btn("Seg", face == null ? o[0] : face(value), () =>
                {
                    // Clicking the option already selected neither moves the thumb nor calls pick.
                    if (selected == value) return;
                    selected = value;
                    place(true);
                    pick(value);
                });
                if (face != null) AutomationProperties.SetName(b, o[0]);
                buttons.Add(b);
                cells.Children.Add(b);
            }
            // ActualWidth is zero until layout, so the first placement happens on the first
            // SizeChanged, and resizing snaps the thumb without animating.
            cells.SizeChanged += (s, e) => place(false);
            Border track = new Border
            {
                CornerRadius = new CornerRadius(7),
                Padding = new Thickness(2),
                Child = new Grid { Children = { thumb, cells } },
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            track.SetResourceReference(Border.BackgroundProperty, "Track");
            return track;
        }

        /// <summary>
        /// Makes the window borderless, transparent, fixed in size and topmost, fills it with the
        /// layered card, and returns the edge border while handing back the root grid through root.
        /// </summary>
        public static Border Shell(Window w, double radius, string material, out Grid root)
        {
            w.WindowStyle = WindowStyle.None;
            w.AllowsTransparency = true;
            w.Background = Brushes.Transparent;
            w.ResizeMode = ResizeMode.NoResize;
            w.Topmost = true;
            // Explicit, or text inherits from the Border AllowsTransparency wraps the window in.
            w.FontFamily = Font;
            w.UseLayoutRounding = true;
            TextOptions.SetTextFormattingMode(w, TextFormattingMode.Ideal);
            // The margin leaves room for the shadow around the card.
            root = new FreeGrid { Margin = new Thickness(24, 16, 24, 32) };
            ShadowLayer shadow = new ShadowLayer { Radius = radius, IsHitTestVisible = false };
            // The material sits above the shadow, the border stroke above both.
            Border face = new Border { CornerRadius = new CornerRadius(radius) };
            face.SetResourceReference(Border.BackgroundProperty, material);
            root.Children.Add(shadow);
            root.Children.Add(face);
            Border border = new Border { CornerRadius = new CornerRadius(radius), BorderThickness = new Thickness(1) };
            border.SetResourceReference(Border.BorderBrushProperty, "Edge");
            // The edge stroke goes in last, so it draws above both the shadow and the face.
            root.Children.Add(border);
            w.Content = root;
            return border;
        }
    }

    // A Grid that does not clip its children to its layout slot, so the shadow can spill beyond it.
    class FreeGrid : Grid
    {
        /// <summary>
        /// Returning null turns off the layout clip, so children may draw outside the grid's slot.
        /// </summary>
        protected override Geometry GetLayoutClip(Size layoutSlotSize) { return null; }
    }

    // ============================================================ ShadowLayer
    // The card's drop shadow, drawn as stacked rounded rings rather than an effect.

    class ShadowLayer : FrameworkElement
    {
        const int Blur = 22;
        const double Fall = 6;
        const double Strength = 0.30;
        public double Radius;

        protected override void OnRender(DrawingContext dc)
        {
            double w = RenderSize.Width, h = RenderSize.Height;
            // A card under two pixels wide or high is not shadowed at all.
            if (w < 2 || h < 2) return;
            RectangleGeometry clip = new RectangleGeometry(new Rect(0.5, 0.5, w - 1, h - 1), Radius, Radius);
            // The outer rectangle covers the furthest ring with 2 spare on each side; excluding
            // the card's rounded rectangle from it leaves only the area around the card.
            RectangleGeometry outside = new RectangleGeometry(new Rect(-Blur - 2, -Blur - 2, w + 2 * Blur + 4, h + 2 * Blur + Fall + 4));
            // The shadow is painted only outside the card.
            dc.PushClip(new CombinedGeometry(GeometryCombineMode.Exclude, outside, clip));
            // Rings go from the outermost (i = 22) inward, and each is shifted down by Fall * i /
            // Blur, so larger rings drop further.
            for (int i = Blur; i >= 0; i--)
            {
                // Cumulative darkness p at ring i; each ring adds just the step from the ring outside it.
                double p = Strength * Math.Pow(1.0 - i / (double)(Blur + 1), 2.2);
                double pIn = Strength * Math.Pow(1.0 - (i + 1) / (double)(Blur + 1), 2.2);
                // Laying alpha o over the pIn already painted gives 1 - (1 - pIn)(1 - o) = p; at i
                // = 0, p = 0.30 and pIn is about 0.272, so o is about 0.038, alpha 10.
                double o = (p - pIn) / (1.0 - pIn);
                SolidColorBrush ring = new SolidColorBrush(Color.FromArgb((byte)Math.Round(255 * o), 0, 0, 0));
                // A frozen brush cannot be changed and needs no change tracking during rendering.
                ring.Freeze();
                dc.DrawRoundedRectangle(ring, null, new Rect(-i, -i + Fall * i / Blur, w + 2 * i, h + 2 * i), Radius + i, Radius + i);
            }
            // Pops the clip pushed above.
            dc.Pop();
        }
    }

    // ============================================================ Chart
    // Completion sparkline: a line over a fading accent fill, with a mark on the last point.

    class Chart : FrameworkElement
    {
        public List<double> Values = new List<double>();

        protected override void OnRender(DrawingContext dc)
        {
            // A line needs at least two points, and nothing is drawn before the element has a
            // width.
            if (Values.Count < 2 || ActualWidth <= 0) return;
            double min = Values.Min(), max = Values.Max();
            // A flat series is widened by one each way to avoid dividing by zero: values all at 5
            // give min 4 and max 6, so the line runs at mid-height.
            if (max - min < 1e-9) { max += 1; min -= 1; }
            // 5px inset on every side.
            double w = ActualWidth - 10, h = ActualHeight - 10;
            List<Point> pts = new List<Point>();
            for (int i = 0; i < Values.Count; i++)
                pts.Add(new Point(5 + w * i / (Values.Count - 1), 5 + h * (1 - (Values[i] - min) / (max - min))));
            // FindResource throws when the key is missing, and the cast needs Accent to be a
            // SolidColorBrush.
            SolidColorBrush accent = (SolidColorBrush)FindResource("Accent");
            StreamGeometry fill = new StreamGeometry();
            using (StreamGeometryContext g = fill.Open())
            {
                // The fill is a closed figure starting at the bottom edge beneath the first point,
                // running along the points, and back down to the bottom beneath the last.
                g.BeginFigure(new Point(pts[0].X, ActualHeight), true, true);
                foreach (Point p in pts) g.LineTo(p, true, false);
                g.LineTo(new Point(pts[pts.Count - 1].X, ActualHeight), true, false);
            }
            Color hi = accent.Color;
            Color lo = accent.Color;
            hi.A = 70;
            lo.A = 0;
            // A 90-degree gradient runs top to bottom, from alpha 70 at the top to fully
            // transparent at the bottom.
            dc.DrawGeometry(new LinearGradientBrush(hi, lo, 90), null, fill);
            StreamGeometry curve = new StreamGeometry();
            using (StreamGeometryContext g = curve.Open())
            {
                g.BeginFigure(pts[0], false, false);
                g.PolyLineTo(pts.Skip(1).ToList(), true, true);
            }
            dc.DrawGeometry(null, new Pen(accent, 2d) { LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }, curve);
            Point last = pts[pts.Count - 1];
            // The last value is marked with a radius-4 Accent dot outlined in Primary.
            dc.DrawEllipse(accent, new Pen((Brush)FindResource("Primary"), 1.5), last, 4, 4);
        }
    }

    // ============================================================ Rings
    // Progress rings: one outer ring, optionally with an inner one in Accent2, over a track.

    class Rings : FrameworkElement
    {
        public bool HasInner;
        private double outer, inner;

        public double Outer
        {
            get { return outer; }
            set
            {
                outer = value;
                // Setting Outer or Inner redraws the rings; changing HasInner or OuterBrush by
                // itself does not.
                InvalidateVisual();
            }
        }

        public double Inner
        {
            get { return inner; }
            set
            {
                inner = value;
                InvalidateVisual();
            }
        }

        public string OuterBrush = "Accent";

        protected override Size MeasureOverride(Size available)
        {
            // Always asks for 72 by 72, matching the fixed centre (36, 36) used in Draw.
            return new Size(72, 72);
        }

        protected override void OnRender(DrawingContext dc)
        {
            if (HasInner)
            {
                // The outer ring spans radii 28 to 36 and the inner 18 to 26, leaving a 2-pixel
                // gap; a lone ring at 31 with width 10 spans 26 to 36, still reaching the edge.
                Draw(dc, 32, 8, outer, OuterBrush);
                Draw(dc, 22, 8, inner, "Accent2");
            }
            else
            {
                Draw(dc, 31, 10, outer, OuterBrush);
            }
        }

        private void Draw(DrawingContext dc, double r, double width, double fraction, string brush)
        {
            Point centre = new Point(36, 36);
            dc.DrawEllipse(null, new Pen((Brush)FindResource("Track"), width), centre, r, r);
            // Out-of-range fractions are clamped to 0 through 1.
            fraction = Math.Max(0, Math.Min(1, fraction));
            // Below 0.002 only the track is drawn, so no lone round cap appears for a near-empty
            // ring.
            if (fraction < 0.002) return;
            Pen p = new Pen((Brush)FindResource(brush), width) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
            // A full ring is drawn as a circle: an arc cannot close on itself.
            if (fraction > 0.998)
            {
                dc.DrawEllipse(null, p, centre, r, r);
                return;
            }
            // The angle runs clockwise from twelve o'clock: 0.25 gives pi/2 and ends the arc at
            // (36 + r, 36), three o'clock.
            double a = fraction * 2 * Math.PI;
            StreamGeometry g = new StreamGeometry();
            using (StreamGeometryContext c = g.Open())
            {
                c.BeginFigure(new Point(36, 36 - r), false, false);
                // The large-arc flag must be set once the fraction passes one half, or the arc
                // would take the short way to its end point.
                c.ArcTo(new Point(36 + r * Math.Sin(a), 36 - r * Math.Cos(a)), new Size(r, r), 0, fraction > 0.5, SweepDirection.Clockwise, true, false);
            }
            dc.DrawGeometry(null, p, g);
        }
    }
}
