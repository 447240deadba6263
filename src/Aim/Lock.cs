/*
 * Shows a small borderless lock dot over the card's mute button while game mode is on, and leaves
 * game mode only after the dot is held down for a full 0.6 seconds. Pressing starts a 15 ms timer
 * that turns elapsed time into a ring fraction, and HoldRing draws that fraction as a clockwise
 * arc. Letting go early springs the ring back with a shake; finishing calls Unlock, which fades
 * the dot out and hides the window 450 ms later. Sync is the entry point that shows, resets or
 * hides the window from the stored state, and Follow places it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Automation;

namespace Aim
{
    internal class HoldRing : FrameworkElement
    {
        double fraction;

        public double Fraction
        {
            get { return fraction; }
            // Redraws on every set, so each timer tick repaints the ring.
            set { fraction = value; InvalidateVisual(); }
        }

        protected override void OnRender(DrawingContext dc)
        {
            double f = Math.Max(0, Math.Min(1, fraction));
            // Below 1% nothing is drawn.
            if (f < 0.01) return;
            Pen p = new Pen(
                (Brush)FindResource("Accent"), 2.5
            ) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
            Point centre = new Point(ActualWidth / 2, ActualHeight / 2);
            // Near full, a whole circle is drawn, because an arc whose end point equals its start
            // point draws nothing.
            if (f > 0.995)
            {
                dc.DrawEllipse(null, p, centre, 17, 17);
                return;
            }
            // The arc starts at 12 o'clock; for f = 0.25, a = π/2 and the end point is (centre.X +
            // 17, centre.Y), which is 3 o'clock. The large-arc flag is set past half a turn.
            double a = f * 2 * Math.PI;
            StreamGeometry g = new StreamGeometry();
            using (StreamGeometryContext c = g.Open())
            {
                c.BeginFigure(new Point(centre.X, centre.Y - 17), false, false);
                c.ArcTo(
                    new Point(
                        centre.X + 17 * Math.Sin(a),
                        centre.Y - 17 * Math.Cos(a)
                    ), new Size(17, 17), 0, f > 0.5,
                    SweepDirection.Clockwise, true, false
                );
            }
            dc.DrawGeometry(null, p, g);
        }
    }

    internal class LockWindow : Window
    {
        const double HoldSeconds = 0.6;

        HoldRing ring;
        TranslateTransform shake;
        DispatcherTimer hold, leave;

        // The grid fills the window, so the whole hit area responds.
        Grid root;
        Border disc;
        TextBlock glyph;

        DateTime pressedAt;

        public LockWindow()
        {
            Title = "Aim Lock";
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            ShowActivated = false;
            UseLayoutRounding = true;
            SourceInitialized += (s, e) => Native.AddExStyle(this, 0x08000080);

            ring = new HoldRing { Width = 40, Height = 40 };

            disc = new Border { Width = 22, Height = 22, CornerRadius = new CornerRadius(11) };
            disc.SetResourceReference(Border.BackgroundProperty, "Track");

            glyph = Kit.Glyph("\uE72E", 11, "Secondary");
            glyph.HorizontalAlignment = HorizontalAlignment.Center;

            root = new Grid { Width = 40, Height = 40 };
            // A near-invisible fill rather than none, so the empty corners of the grid still take
            // hits.
            root.Background = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0));
            shake = new TranslateTransform();
            root.RenderTransform = shake;
            root.Children.Add(disc);
            root.Children.Add(glyph);
            root.Children.Add(ring);
            Content = root;

            root.MouseEnter += (s, e) => {
                // The hint is how a hold-to-unlock control announces itself.
                disc.SetResourceReference(Border.BackgroundProperty, "SegOn");
                Ui.Card.Hint(T.Get("holdToUnlock"), 0);
            };
            root.MouseLeave += (s, e) => {
                disc.SetResourceReference(Border.BackgroundProperty, "Track");
                // While a hold is running, the hint stays up.
                if (!hold.IsEnabled) Ui.Card.ClearHint();
            };

            root.MouseLeftButtonDown += (s, e) => {
                // Capture so that Release runs even when the pointer leaves
                // the dot before the button comes up.
                root.CaptureMouse();
                // Stops any spring-back still in progress, so it cannot overwrite the fraction
                // that the tick now sets.
                Motion.Stop("lock.ring");
                pressedAt = DateTime.UtcNow;
                hold.Start();
            };
            root.MouseLeftButtonUp += (s, e) => { Release(); };
            root.LostMouseCapture += (s, e) => { Release(); };

            hold = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(15) };
            hold.Tick += (s, e) => {
                // Elapsed time over 0.6 s: after 0.3 s the fraction is 0.5 and half the ring is
                // drawn.
                ring.Fraction = (DateTime.UtcNow - pressedAt).TotalSeconds / HoldSeconds;
                if (ring.Fraction >= 1) Unlock();
            };

            leave = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(450) };
            // Stops itself so it hides the window only once, after the 400 ms fade.
            leave.Tick += (s, e) => { leave.Stop(); Hide(); };
        }

        void Release()
        {
            // Mouse-up and lost capture can both arrive for one press, and ReleaseMouseCapture
            // below raises LostMouseCapture again; stopping hold first makes those repeat calls
            // return here.
            if (!hold.IsEnabled) return;
            hold.Stop();
            root.ReleaseMouseCapture();
            Motion.Spring("lock.ring", ring.Fraction, 0, 0.3, 1, v => { ring.Fraction = v; }, null);
            Motion.Spring("lock.shake", 6, 0, 0.35, 0.25, v => { shake.X = v; }, null);
            Ui.Card.Hint(T.Get("holdToUnlock"), 2.5);
        }

        void Unlock()
        {
            // Stopping hold before releasing capture makes the LostMouseCapture that follows skip
            // Release, so no shake plays after a successful hold.
            hold.Stop();
            root.ReleaseMouseCapture();
            glyph.Text = "\uE785";
            Motion.Pop(disc);
            Ui.Card.ClearHint();
            // One door for both directions, so key handler, layout and spoken
            // state can never drift apart on a path that started here.
            Ui.SetGameMode(false, true);
            // Only now, after the mode is changed, or the flash would show the
            // old state.
            Ui.Card.Pulse();
            Motion.Fade(root, 1, 0, 400);
            leave.Start();
        }

        /// <summary>Keeps the dot on the muted button and above the card.</summary>
        public void Follow()
        {
            // The dot is laid out at the card's design scale; a resized card
            // gets a dot of the same ratio.
            double z = Ui.Zoom;
            Window card = Ui.Card;
            root.LayoutTransform = new ScaleTransform(z, z);
            Width = 40 * z; Height = 40 * z;
            // Right-aligned to the mute button in the card's header.
            Left = card.Left + card.Width - 24 - 27 * z - Width / 2;
            // At zoom 1 the window is 40×40, so its centre sits 51 units left of the card's right
            // edge and 35 below its top.
            Top = card.Top + 16 + 19 * z - Height / 2;
        }

        public void Sync(bool announce)
        {
            // Clears any pending hide or running hold from before, so they cannot act on the new
            // state.
            leave.Stop();
            hold.Stop();
            Topmost = Store.Data.OnTop;

            if (!Store.Data.GameMode)
            {
                Hide();
                return;
            }

            glyph.Text = "\uE72E";
            ring.Fraction = 0;
            AutomationProperties.SetName(this, T.Get("unlock"));

            Follow();
            // Owning the window to the card keeps the dot above it.
            if (Owner == null) Owner = Ui.Card;
            if (!IsVisible) Show();
            Motion.Fade(root, 0, 1, 200);
            Motion.Pop(disc);

            if (announce)
                Ui.Card.Hint(T.Get("gmOn") + " · " + T.Get("holdToUnlock"), 5);
        }
    }
}
