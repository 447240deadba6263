/*
 * Shows a pop-up menu whose rows are rebuilt from the active goal and the goal list each time it
 * opens, then places it near the cursor or beside the card window. Open cancels any pending close
 * and calls Build to replace every row. On a first show the window is measured off screen, then
 * clamped to the monitor's work area and animated in. Losing activation fades the root out and
 * starts a 90 ms timer that hides the window. Hiding stops that timer, so a later Open is not cut
 * short.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Data;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace Aim {
    class MenuWindow : Window {
        private readonly StackPanel rows = new StackPanel();
        /// <summary>
        /// One-shot delay: Tick stops the timer before hiding, and the interval matches the 90 ms
        /// fade started on deactivation.
        /// </summary>
        private readonly DispatcherTimer closing = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(90) };
        private readonly ScaleTransform scale = new ScaleTransform(1, 1);
        private readonly Grid root;

        public MenuWindow() {
            Title = "Aim Menu";
            Width = 328;
            SizeToContent = SizeToContent.Height;
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.Manual;
            FontSize = 13;

            var shell = Kit.Shell(this, 12, "MenuMaterial", out root);
            shell.Padding = new Thickness(6);
            shell.Child = rows;
            root.RenderTransform = scale;
            // Scaling from the top centre makes the spring grow the menu downward from its top
            // edge.
            root.RenderTransformOrigin = new Point(0.5, 0);
            // The extended style needs a window handle, which exists once SourceInitialized fires;
            // WS_EX_TOOLWINDOW keeps the window out of the taskbar and Alt+Tab.
            SourceInitialized += (s, e) => Native.AddExStyle(this, Native.WS_EX_TOOLWINDOW);
            closing.Tick += (s, e) => { closing.Stop(); Hide(); };
            Deactivated += (s, e) => {
                // Skips the event when already hidden or already fading, so a repeated
                // deactivation cannot restart the fade.
                if (!IsVisible || closing.IsEnabled) return;
                Motion.Fade(root, root.Opacity, 0, 90);
                closing.Start();
            };
            // Any hide, by Escape, a row action or the timer, cancels a pending close so it cannot
            // hide a window that was reopened meanwhile.
            IsVisibleChanged += (s, e) => { if (!IsVisible) closing.Stop(); };
            KeyDown += (s, e) => { if (e.Key == Key.Escape) Hide(); };
        }

        public void Build() {
            // The number shown in each stepper is text taken here, so it changes only when Build
            // runs again.
            rows.Children.Clear();
            var goal = Store.Active;

            if (goal != null && goal.Type == "counter") {
                string label = string.IsNullOrWhiteSpace(goal.Label) ? T.Get("counter") : goal.Label.Trim();
                string value = goal.Current.ToString();
                // Clamps at zero: a count of 0 stepped by -1 stays 0.
                Stepper(label, value, d => { goal.Current = Math.Max(0, goal.Current + d); });
                if (goal.HasSecond) {
                    string secondLabel = string.IsNullOrWhiteSpace(goal.SecondLabel) ? T.Get("secondCounter") : goal.SecondLabel.Trim();
                    string secondValue = goal.SecondCurrent.ToString();
                    Stepper(secondLabel, secondValue, d => { goal.SecondCurrent = Math.Max(0, goal.SecondCurrent + d); });
                }
                Separator();
            } else if (goal != null && goal.Type == "limit") {
                string label = string.IsNullOrWhiteSpace(goal.Label) ? T.Get("limit") : goal.Label.Trim();
                string value = goal.Current.ToString();
                Stepper(label, value, d => { goal.Current = Math.Max(0, goal.Current + d); });
                Separator();
            } else if (goal != null && goal.Type == "range") {
                string label = string.IsNullOrWhiteSpace(goal.Unit) ? T.Get("current") : goal.Unit.Trim();
                string value = Logic.Number(goal.Value);
                // Range values have no lower clamp; rounding to 2 places turns 1.1 + 0.1 into 1.2
                // instead of 1.2000000000000002.
                Stepper(label, value, d => { goal.Value = Math.Round(goal.Value + d * Logic.Step(goal), 2); });
                Separator();
            }

            // The goal switcher appears only with two or more goals, and the active one is ticked
            // by reference equality.
            if (Store.Data.Goals.Count > 1) {
                foreach (var target in Store.Data.Goals) {
                    Row(Logic.Title(target), target == goal, () => Ui.SetActive(target), Kit.TypeIcon(target.Type));
                }
                Separator();
            }

            Row(T.Get("goalsMenu"), false, () => { Hide(); Ui.OpenEditor(false); }, Kit.IconList);
            Row(T.Get("settingsMenu"), false, () => { Hide(); Ui.OpenEditor(true); }, "\uE713");
            if (goal != null) Row(T.Get("share"), false, () => { Hide(); Ui.ShareImage(); }, "\uE72D");
            Separator();
            Row(T.Get("gameMode"), Store.Data.GameMode, () => { Hide(); Ui.ToggleGameMode(); }, "\uE72E");
            Separator();
            // The menu hides first, then the card runs Leave and closes in its callback.
            Row(T.Get("quit"), false, () => { Hide(); Ui.Card.Leave(() => Ui.Card.Close()); }, "\uE7E8");
        }

        private void Separator() { rows.Children.Add(Kit.Sep(new Thickness(8, 4, 8, 4))); }
        private void Row(string text, bool check, Action action) => Row(text, check, action, null);
        private void Row(string text, bool check, Action action, string glyph) {
            var g = new Grid();
            if (glyph != null) {
                var icon = Kit.Glyph(glyph, 13);
                icon.HorizontalAlignment = HorizontalAlignment.Left;
                icon.VerticalAlignment = VerticalAlignment.Center;
                icon.Margin = new Thickness(21, 0, 0, 0);
                icon.Opacity = 0.85;
                g.Children.Add(icon);
            }
            if (check) {
                var tick = Kit.Tick(1.6);
                tick.HorizontalAlignment = HorizontalAlignment.Left;
                // The tick's stroke takes the Foreground of the nearest enclosing Button, so it
                // follows that button's text colour.
                tick.SetBinding(Shape.StrokeProperty, new Binding("Foreground") {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(Button), 1)
                });
                g.Children.Add(tick);
            }
            // A fixed 46 margin aligns the text of every row, whether or not it has a glyph at 21
            // or a tick.
            g.Children.Add(new TextBlock { Text = text, Margin = new Thickness(46, 0, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis });
            rows.Children.Add(Kit.Named(Kit.Btn("Row", g, action), text));
        }

        private void Stepper(string label, string value, Action<int> change) {
            var g = new Grid { Height = 32, Margin = new Thickness(54, 0, 8, 0) };
            g.ColumnDefinitions.Add(new ColumnDefinition());
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var left = Kit.Txt(label, 13, "Primary");
            left.VerticalAlignment = VerticalAlignment.Center;
            g.Children.Add(left);

            var count = Kit.Txt(value, 13, "Primary", FontWeights.SemiBold);
            count.Margin = new Thickness(8, 0, 12, 0);
            count.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(count, 1);
            g.Children.Add(count);

            var divider = new Border { Width = 1, Height = 12 };
            divider.SetResourceReference(Border.BackgroundProperty, "Track");
            var inner = new StackPanel { Orientation = Orientation.Horizontal };
            // Each button applies the change through the closure from Build, then reports it
            // through Ui.GoalChanged.
            inner.Children.Add(Kit.Named(Kit.Btn("Step", "−", () => { change(-1); Ui.GoalChanged(false, 0, -1); }), T.Get("minus")));
            inner.Children.Add(divider);
            inner.Children.Add(Kit.Named(Kit.Btn("Step", "+", () => { change(1); Ui.GoalChanged(false, 0, -1); }), T.Get("plus")));
            var pill = new Border { CornerRadius = new CornerRadius(6), Child = inner, VerticalAlignment = VerticalAlignment.Center };
            pill.SetResourceReference(Border.BackgroundProperty, "Track");
            Grid.SetColumn(pill, 2);
            g.Children.Add(pill);
            rows.Children.Add(g);
        }

        public void Open(bool besideCard) {
            closing.Stop();
            Build();
            // wasOpen decides whether opacity starts at 0 and whether the scale spring runs.
            bool wasOpen = this.IsVisible;
            // Showing at Left -10000 gives the window real ActualWidth and ActualHeight before
            // placement without a visible jump.
            if (!wasOpen) { Left = -10000; Show(); }
            this.UpdateLayout();

            var source = PresentationSource.FromVisual(this);
            // Cursor and work-area values are device pixels while Left and Top are DIPs; at 150%
            // scaling d is 1.5, so cursor x 1500 becomes 1000.
            double d = source != null ? source.CompositionTarget.TransformToDevice.M11 : 1;
            var p = System.Windows.Forms.Cursor.Position;
            var wa = System.Windows.Forms.Screen.FromPoint(p).WorkingArea;
            // The -24 and -16 offsets put the cursor just inside the menu's top-left corner.
            double x = p.X / d - 24, y = p.Y / d - 16;

            if (besideCard) {
                var card = Ui.Card;
                // Card edges and menu width are measured inward by 24 on each side.
                double cl = card.Left + 24, cr = card.Left + card.ActualWidth - 24;
                double w = this.ActualWidth - 48;
                y = card.Top;
                // Tries right of the card, then left, then falls back to below it. For example,
                // with card Left 100, width 300 and menu width 328: cr is 376 and w is 280, so the
                // menu fits on the right when 664 is at most the work area's right minus 8, and x
                // becomes 360.
                if (cr + 8 + w <= wa.Right / d - 8)       x = cr + 8 - 24;
                else if (cl - 8 - w >= wa.Left / d + 8)   x = cl - 8 - w - 24;
                else { x = card.Left; y = card.Top + card.ActualHeight - 32 + 8 - 16; }
            }
            // Clamping allows the window to overhang the work area by 16 on the left and right, 8
            // at the top and 24 at the bottom.
            Left = Math.Max(wa.Left / d - 16, Math.Min(x, wa.Right / d - ActualWidth + 16));
            Top = Math.Max(wa.Top / d - 8, Math.Min(y, wa.Bottom / d - ActualHeight + 24));

            // When the menu is already open, the fade starts from the current opacity, so a
            // fade-out in progress turns back.
            Motion.Fade(root, wasOpen ? root.Opacity : 0, 1, 120);
            if (!wasOpen) Motion.Spring("menu.scale", 0.95, 1, 0.25, 0.85,
                v => { scale.ScaleX = v; scale.ScaleY = v; });
            // The window must be active and in the foreground for a later click elsewhere to raise
            // Deactivated and close it.
            Activate();
            Native.SetForegroundWindow(Native.Handle(this));
        }
    }
}
