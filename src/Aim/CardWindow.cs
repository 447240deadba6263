/*
 * Shows the active goal as a small floating card: the constructor builds a header, a clipped body
 * and a row of page dots, and Refresh rebuilds the body for the goal's type whenever data changes.
 * A dictionary of values last drawn for each goal lets every rebuild animate rings and numbers
 * from old to new, and celebrate only on the change to complete. Mouse handlers share press state
 * to tell a sideways swipe between goals from a window drag. Timers handle the day change,
 * auto-rotation and a per-second tick, and every move saves the position, clamped to the monitor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;

namespace Aim
{
    class CardWindow : Window
    {
        /// <summary>
        /// Arbitrary id passed to both RegisterHotKey and UnregisterHotKey, and matched against
        /// wParam in HotkeyHook to pick this card's hotkey out of the message stream.
        /// </summary>
        const int HotkeyId = 161;
        const int WmHotkey = 0x0312;
        /// <summary>
        /// Unscaled card width; the window is CardWidth * Ui.Zoom + 48 wide, so at zoom 1 it is
        /// 344, the same as the width set in the constructor.
        /// </summary>
        const double CardWidth = 296;

        /// <summary>
        /// Shared by Lift, Enter, Leave, Pulse and Nudge, which all animate it under the same
        /// "card.scale" key; X and Y are always set together.
        /// </summary>
        readonly ScaleTransform scale = new ScaleTransform(1, 1);
        readonly TranslateTransform shift = new TranslateTransform();
        /// <summary>
        /// Horizontal offset of the goal body, moved by swipe paging, SwitchTo and the slide-in in
        /// Refresh, all under the "card.body" key.
        /// </summary>
        readonly TranslateTransform bodyShift = new TranslateTransform();
        readonly Grid root;
        readonly TextBlock title, deadline;
        readonly StackPanel body, dots;
        /// <summary>
        /// Last value drawn for each goal, keyed by goal id plus ":n" (big number), ":0" (outer
        /// ring), ":1" (inner ring) or ":done" (1 or 0), so rebuilt bodies can animate from it.
        /// </summary>
        readonly Dictionary<string, double> shown = new Dictionary<string, double>();
        StackPanel content;
        Border sheen;
        TranslateTransform sheenMove;
        /// <summary>
        /// Window point where a possible swipe began; null when the press was outside the body,
        /// when there are fewer than two goals, or once the gesture became a drag.
        /// </summary>
        Point? pressAt;
        bool paging, pressOnButton;
        Canvas sparks;
        bool hotkeyOn;
        public FrameworkElement Surface { get { return root; } }
        DockPanel headerRow;
        TextBlock hint;
        readonly DispatcherTimer hintTimer = new DispatcherTimer();
        /// <summary>
        /// Until this moment KeepOnScreen ignores plain clamp requests, so size changes during a
        /// corner flight don't fight the fly animation.
        /// </summary>
        DateTime anchored;
        /// <summary>
        /// Scroll offset of each checklist by goal id, so rebuilding the body doesn't jump the list
        /// back to the top.
        /// </summary>
        readonly Dictionary<string, double> listOffsets = new Dictionary<string, double>();
        /// <summary>
        /// Set only by Timer for a running timer and cleared at the start of each Refresh; the
        /// one-second timer calls it, so only the body now shown ticks.
        /// </summary>
        Action everySecond;


        public void Sheen()
        {
            // Gradient offsets are relative to the card, so -1.4 to 1.4 sweeps the bright band
            // from fully off one side to fully off the other. The band stays at opacity 0 except
            // during a sweep.
            if (sheen == null || Store.Data.ReduceMotion) return;
            sheen.Opacity = 1;
            var travel = new DoubleAnimation(-1.4, 1.4, TimeSpan.FromMilliseconds(950)) {
                BeginTime = TimeSpan.FromMilliseconds(260), EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut } };
            travel.Completed += (s, e) => sheen.Opacity = 0;
            sheenMove.BeginAnimation(TranslateTransform.XProperty, travel);
        }

        /// <summary>
        /// Setup order matters: ApplyZoom runs before content exists, so its ApplyHalo call returns
        /// early and ApplyHalo is called again once the card has its child.
        /// </summary>
        public CardWindow()
        {
            Title = "Aim";
            Width = 344;
            // Only the height follows content; the width is fixed by ApplyZoom from the zoom
            // factor.
            SizeToContent = SizeToContent.Height;
            ShowInTaskbar = true;
            ShowActivated = false;
            Icon = Ui.WindowIcon;

            // Root opacity starts at 0 and is faded in by Enter when the window first renders.
            var card = Kit.Shell(this, 21, "Material", out root);
            root.RenderTransformOrigin = new Point(0.5, 0.5);
            root.RenderTransform = new TransformGroup { Children = { scale, shift } };
            root.Opacity = 0;
            card.Padding = new Thickness(16, 12, 16, 16);
            ApplyZoom();
            headerRow = new DockPanel();
            hint = Kit.Txt("", 11, "Primary", FontWeights.Medium);
            hint.Opacity = 0;
            hint.IsHitTestVisible = false;
            hintTimer.Tick += (s, e) => ClearHint();

            deadline = Kit.Txt("", 11, "Secondary", FontWeights.Medium);
            deadline.Margin = new Thickness(8, 0, 0, 0);
            DockPanel.SetDock(deadline, Dock.Right);
            title = Kit.Txt("", 11, "Secondary", FontWeights.SemiBold);
            headerRow.Children.Add(deadline);
            headerRow.Children.Add(title);

            body = new StackPanel { Margin = new Thickness(0, 12, 0, 0), RenderTransform = bodyShift };
            dots = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 8, 0, -8) };
            var clip = new Border {
                ClipToBounds = true, Margin = new Thickness(-16, 0, -16, 0), Padding = new Thickness(16, 0, 16, 0), Child = body };
            content = new StackPanel { Children = { new Grid { Children = { headerRow, hint } }, clip, dots } };
            card.Child = content;
            ApplyHalo();

            sheenMove = new TranslateTransform(-1.4, 0);
            sheen = new Border {
                CornerRadius = new CornerRadius(21), IsHitTestVisible = false, Opacity = 0,
                Background = new LinearGradientBrush(new GradientStopCollection {
                    new GradientStop(Color.FromArgb(0, 255, 255, 255), 0.3),
                    new GradientStop(Color.FromArgb(46, 255, 255, 255), 0.5),
                    new GradientStop(Color.FromArgb(0, 255, 255, 255), 0.7) }, new Point(0, 0), new Point(1, 0.6)) { RelativeTransform = sheenMove } };
            root.Children.Add(sheen);
            sparks = new Canvas { IsHitTestVisible = false };
            root.Children.Add(sparks);
            // Adds two extended window styles once the handle exists, then applies game-mode
            // click-through, which also needs the handle.
            SourceInitialized += (s, e) => { Native.AddExStyle(this, 0x08000000 | 0x00040000); ApplyGameMode(); };
            ContentRendered += (s, e) => Enter();
            SizeChanged += (s, e) => {
                // Deferred to Loaded priority so the clamp uses the finished layout's ActualHeight
                // rather than the size mid-change.
                if (e.HeightChanged && IsLoaded) Dispatcher.BeginInvoke(new Action(() => KeepOnScreen(null)), DispatcherPriority.Loaded);
            };
            // Click-through is lifted while the card is active and set again on deactivation only
            // when game mode is on.
            Activated += (s, e) => SetClickThrough(false);
            Deactivated += (s, e) => SetClickThrough(Store.Data.GameMode);

            PreviewMouseLeftButtonDown += (s, e) => {
                pressAt = null;
                paging = false;
                // Swipe paging is possible only with at least two goals and a press on the body;
                // other presses leave pressAt null so MouseLeftButtonDown drags the window at
                // once.
                if (!body.IsMouseOver || Store.Data.Goals.Count < 2) return;
                pressAt = e.GetPosition(this);
                // Buttons inside the card (pagination dots) press on their
                // own; a window drag on top of one would eat its click.
                pressOnButton = false;
                // Walks up from the clicked element to the body, using the logical parent for
                // non-visual nodes such as text elements, which have no visual parent.
                for (var n = e.OriginalSource as DependencyObject; n != null && n != body;
                    n = n is Visual ? VisualTreeHelper.GetParent(n) : LogicalTreeHelper.GetParent(n))
                    if (n is Button) { pressOnButton = true; break; }
            };
            // Bubbling handler: runs only when the preview handler did not arm a swipe.
            MouseLeftButtonDown += (s, e) => { if (pressAt == null) MoveWindow(); };
            PreviewMouseMove += (s, e) => {
                if (pressAt == null || e.LeftButton != MouseButtonState.Pressed) return;
                Vector d = e.GetPosition(this) - pressAt.Value;
                if (!paging) {
                    // An 8-unit dead zone in both axes: small jitters neither page nor drag.
                    if (Math.Abs(d.X) < 8 && Math.Abs(d.Y) < 8) return;
                    // The dominant axis decides once per press: mostly sideways starts paging and
                    // captures the mouse so moves outside the body still arrive; mostly vertical
                    // hands over to a window drag.
                    if (Math.Abs(d.X) > Math.Abs(d.Y)) {
                        paging = true;
                        Motion.Stop("card.body");
                        // Clears any running opacity animation so the direct Opacity writes below
                        // take effect.
                        body.BeginAnimation(UIElement.OpacityProperty, null);
                        body.CaptureMouse();
                    } else {
                        pressAt = null;
                        if (!pressOnButton) MoveWindow();
                        return;
                    }
                }
                bodyShift.X = Resist(d.X);
                // Body fades as it is pulled: at 80 units opacity is 0.5, and from 96 units on it
                // stays at the 0.4 floor.
                body.Opacity = 1 - Math.Min(0.6, Math.Abs(bodyShift.X) / 160);
            };
            PreviewMouseLeftButtonUp += (s, e) => {
                if (!paging) { pressAt = null; return; }
                e.Handled = true;
                EndPaging();
            };
            // Losing capture mid-swipe (for example to another window) still settles the body
            // through EndPaging.
            body.LostMouseCapture += (s, e) => { if (paging) EndPaging(); };
            MouseRightButtonUp += (s, e) => Ui.ShowMenu(true);

            // The calendar moves while the app sits open.
            var midnight = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            string today = Logic.Day(DateTime.Today);
            // Every 5 seconds this also calls Ui.KeepOnTop; the body is rebuilt only when the day
            // string changes, so habit and deadline texts roll over at midnight.
            midnight.Tick += (s, e) => { Ui.KeepOnTop(); if (today != Logic.Day(DateTime.Today)) { today = Logic.Day(DateTime.Today); Refresh(); } };
            midnight.Start();

            var idleWatch = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            int idle = 0;
            idleWatch.Tick += (s, e) => {
                if (everySecond != null) everySecond();
                int rotate = Store.Data.Rotate;
                // Any of these resets the idle count, so rotation needs Rotate seconds in a row
                // with no hover, swipe, open editor or open menu.
                if (rotate <= 0 || Store.Data.Goals.Count < 2 || IsMouseOver || paging || Ui.Editor != null || Ui.Menu.IsVisible) { idle = 0; return; }
                if (++idle < rotate) return;
                idle = 0;
                var goals = Store.Data.Goals;
                // Steps to the next goal and wraps from the last to the first, e.g. with three
                // goals index 2 goes to 0.
                Ui.SetActive(goals[(goals.IndexOf(Store.Active) + 1) % goals.Count], 1);
            };
            idleWatch.Start();

            // Hovering lifts the card slightly and makes it fully opaque; leaving drops it back to
            // the idle opacity.
            MouseEnter += (s, e) => { Lift(1.02); FadeWindow(1); };
            MouseLeave += (s, e) => { Lift(1); FadeWindow(Store.Data.IdleOpacity); };
            // Hook and hotkey need the window handle, which exists only after SourceInitialized.
            SourceInitialized += (s, e) => {
                HwndSource.FromHwnd(Native.Handle(this)).AddHook(HotkeyHook);
                ApplyHotkey();
            };
            Place();
            Refresh();
        }

        void MoveWindow()
        {
            // With position locked, presses still page but never move the window.
            if (Store.Data.LockPosition) return;
            Lift(1.04);
            // DragMove returns only after the button is released, so the position read next is the
            // final one.
            DragMove();
            Lift(IsMouseOver ? 1.02 : 1);
            Store.Data.Left = Left;
            Store.Data.Top = Top;
            Store.Save();
        }

        void Lift(double to)
        {
            Motion.Spring("card.scale", scale.ScaleX, to, 0.35, 0.7, v => { scale.ScaleX = v; scale.ScaleY = v; });
        }

        void FadeWindow(double to)
        {
            // Zero or less means fully opaque; otherwise the value is clamped to 0.3..1, e.g. an
            // idle opacity of 0.1 becomes 0.3. Brightening takes 140 ms, dimming 400 ms.
            to = Math.Max(0.3, Math.Min(1, to <= 0 ? 1 : to));
            BeginAnimation(OpacityProperty, new DoubleAnimation(to, TimeSpan.FromMilliseconds(to >= 1 ? 140 : 400)));
        }

        /// <summary>
        /// Fades and shrinks the card, then calls the callback after 180 ms, or on the next timer
        /// tick when motion is reduced.
        /// </summary>
        public void Leave(Action then)
        {
            Motion.Fade(root, root.Opacity, 0, 170);
            Motion.Spring("card.scale", scale.ScaleX, 0.92, 0.3, 1, v => { scale.ScaleX = v; scale.ScaleY = v; });
            var wait = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(Motion.Reduced ? 0 : 180) };
            wait.Tick += (s, e) => { wait.Stop(); then(); };
            wait.Start();
        }

        public void ApplyHotkey()
        {
            // Unregisters any earlier registration first so applying the setting twice does not
            // fail on a duplicate id.
            if (hotkeyOn) Native.UnregisterHotKey(Native.Handle(this), HotkeyId);
            hotkeyOn = false;
            if (!Store.Data.Hotkey) return;
            // CONTROL|ALT + A without auto-repeat (A is virtual-key 65).
            hotkeyOn = Native.RegisterHotKey(Native.Handle(this), HotkeyId, 0x0002 | 0x0001 | 0x4000, 65);
            // If registration fails, the setting is switched off and saved rather than left
            // claiming a hotkey that doesn't work.
            if (!hotkeyOn) { Store.Data.Hotkey = false; Store.Save(); }
        }

        IntPtr HotkeyHook(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (message != WmHotkey || wParam.ToInt32() != HotkeyId) return IntPtr.Zero;
            handled = true;
            // The hotkey toggles the card: hides it after the leave animation, or shows it with
            // the enter animation.
            if (IsVisible) Leave(() => { Hide(); Ui.Lock.Hide(); });
            else {
                Show();
                Enter();
                Ui.Lock.Sync(false);
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Corner codes are two letters: first 't' or 'b' for top or bottom, second 'l' or 'r' for
        /// left or right. Bottom corners sit 8 units below the bottom edge.
        /// </summary>
        public void MoveToCorner(string corner)
        {
            Rect area = SystemParameters.WorkArea;
            double left = corner[1] == 'l' ? area.Left : area.Right - Width;
            double top = corner[0] == 't' ? area.Top + 8 : area.Bottom - ActualHeight + 8;
            double fromLeft = Left, fromTop = Top;
            // Animates a 0..1 progress and interpolates from the starting position, while the
            // target is stored and saved at once.
            Motion.Spring("card.fly", 0, 1, 0.5, 0.8, t => { Left = fromLeft + (left - fromLeft) * t; Top = fromTop + (top - fromTop) * t; });
            Store.Data.Left = left;
            Store.Data.Top = top;
            Store.Save();
        }

        /// <summary>
        /// Returns the corner whose position is within 2 units of the saved one, or null. An
        /// unsaved position counts as the default top-right spot that Place uses, so it reports
        /// "tr".
        /// </summary>
        public string Corner()
        {
            Rect area = SystemParameters.WorkArea;
            foreach (var corner in new[] { "tl", "tr", "bl", "br" }) {
                double left = corner[1] == 'l' ? area.Left : area.Right - Width;
                double top = corner[0] == 't' ? area.Top + 8 : area.Bottom - ActualHeight + 8;
                if (Math.Abs((Store.Data.Left ?? area.Right - Width) - left) < 2 &&
                    Math.Abs((Store.Data.Top ?? area.Top + 8) - top) < 2) return corner;
            }
            return null;
        }

        /// <summary>
        /// Direction 1 slides the old body out to the left by 36 and, after 110 ms, Refresh slides
        /// the new one in from 28 on the right; -1 mirrors this.
        /// </summary>
        public void SwitchTo(int direction)
        {
            if (Motion.Reduced) { Refresh(direction); return; }
            Motion.Fade(body, body.Opacity, 0, 110);
            Motion.Spring("card.body", bodyShift.X, -direction * 36, 0.25, 1, v => bodyShift.X = v);
            var wait = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(110) };
            wait.Tick += (s, e) => { wait.Stop(); Refresh(direction); };
            wait.Start();
        }

        Goal Neighbor(int step)
        {
            // Index of the active goal plus step; out of range gives null, so paging stops at the
            // first and last goal instead of wrapping.
            int at = Store.Data.Goals.IndexOf(Store.Active) + step;
            return at >= 0 && at < Store.Data.Goals.Count ? Store.Data.Goals[at] : null;
        }

        /// <summary>
        /// Dragging left (dx &lt; 0) looks for the next goal and right for the previous; with none
        /// there the pull is damped to 30%, e.g. -100 shows as -30.
        /// </summary>
        double Resist(double dx)
        {
            return Neighbor(dx < 0 ? 1 : -1) != null ? dx : dx * 0.3;
        }

        void EndPaging()
        {
            paging = false;
            pressAt = null;
            double dx = bodyShift.X;
            body.ReleaseMouseCapture();
            // Only a release beyond 48 units with a neighbour there changes goal; otherwise the
            // body springs back to 0 at full opacity.
            Goal next = Math.Abs(dx) > 48 ? Neighbor(dx < 0 ? 1 : -1) : null;
            if (next != null) {
                Ui.SetActive(next);
                return;
            }
            body.Opacity = 1;
            Motion.Spring("card.body", dx, 0, 0.35, 0.75, v => bodyShift.X = v);
        }

        void Place()
        {
            var data = Store.Data;
            // A saved spot is used only if the card stays reachable: at most 24 units off the left
            // and 16 off the top of the virtual screen, and at least 64 units from its right and
            // bottom.
            bool saved = data.Left != null && data.Top != null && data.Left >= SystemParameters.VirtualScreenLeft - 24 &&
                data.Top >= SystemParameters.VirtualScreenTop - 16 && data.Left < SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth - 64 &&
                data.Top < SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight - 64;
            // Fallback is the top-right of the primary work area, 8 units down.
            Left = saved ? data.Left.Value : SystemParameters.WorkArea.Right - Width;
            Top = saved ? data.Top.Value : SystemParameters.WorkArea.Top + 8;
        }

        void Enter()
        {
            // Runs on first render and on each hotkey show: fades in, grows from 0.88 and rises 18
            // units into place.
            Motion.Fade(root, 0, 1, 220);
            Motion.Spring("card.scale", 0.88, 1, 0.55, 0.7, v => { scale.ScaleX = v; scale.ScaleY = v; });
            Motion.Spring("card.rise", 18, 0, 0.55, 0.75, v => shift.Y = v);
            Sheen();
            if (!IsMouseOver) FadeWindow(Store.Data.IdleOpacity);
        }

        void SetClickThrough(bool on)
        {
            int style = Native.GetWindowLong(Native.Handle(this), Native.GWL_EXSTYLE);
            // Adds or removes only the transparent extended style, keeping every other style bit
            // as read.
            Native.SetWindowLong(Native.Handle(this), Native.GWL_EXSTYLE, on ? style | Native.WS_EX_TRANSPARENT : style & ~Native.WS_EX_TRANSPARENT);
        }

        public void ApplyGameMode()
        {
            SetClickThrough(Store.Data.GameMode && !IsActive);
            // In game mode the header and hint leave 28 units free on the right.
            var right = new Thickness(0, 0, Store.Data.GameMode ? 28 : 0, 0);
            headerRow.Margin = right;
            hint.Margin = right;
        }

        /// <summary>
        /// Cross-fades the header out and the hint in (they share one grid cell). A positive
        /// duration starts hintTimer to clear it; zero or less keeps the hint until ClearHint.
        /// </summary>
        public void Hint(string text, double seconds = 2.5)
        {
            hint.Text = text;
            Motion.Fade(headerRow, headerRow.Opacity, 0, 120);
            Motion.Fade(hint, hint.Opacity, 1, 180);
            var up = new TranslateTransform();
            hint.RenderTransform = up;
            Motion.Spring("card.hint", 6, 0, 0.35, 0.8, v => up.Y = v);
            hintTimer.Stop();
            if (seconds > 0) { hintTimer.Interval = TimeSpan.FromSeconds(seconds); hintTimer.Start(); }
        }

        public void ClearHint()
        {
            hintTimer.Stop();
            Motion.Fade(hint, hint.Opacity, 0, 160);
            Motion.Fade(headerRow, headerRow.Opacity, 1, 220);
        }

        void ApplyHalo()
        {
            // Null when ApplyZoom calls this from the constructor before content is built.
            if (content == null) return;
            double t = Store.Data.Transparency;
            // A white glow appears only with transparency above 0.35 in a light theme; its opacity
            // is (t - 0.35) * 2.6 capped at 1, e.g. t = 0.5 gives 0.39.
            content.Effect = t > 0.35 && !Theme.Dark
                ? new DropShadowEffect { ShadowDepth = 0, BlurRadius = 4, Opacity = Math.Min(1, (t - 0.35) * 2.6), Color = Colors.White }
                : null;
        }

        Rect ScreenArea()
        {
            // Per-monitor scaling: screen pixels differ from window units.
            var source = PresentationSource.FromVisual(this);
            // Before the window has a presentation source, falls back to the primary work area
            // already in window units.
            if (source == null || source.CompositionTarget == null) return SystemParameters.WorkArea;
            var area = System.Windows.Forms.Screen.FromHandle(Native.Handle(this)).WorkingArea;
            Matrix m = source.CompositionTarget.TransformFromDevice;
            // Maps the monitor's working area corners from device pixels to window units, e.g. at
            // 150% scaling a 1920-pixel edge becomes 1280.
            return new Rect(m.Transform(new Point(area.Left, area.Top)), m.Transform(new Point(area.Right, area.Bottom)));
        }

        /// <summary>
        /// A corner argument flies there and holds off clamping for 1.2 s; null clamps the current
        /// position to the monitor the window is on.
        /// </summary>
        void KeepOnScreen(string corner)
        {
            if (!IsLoaded || !IsVisible) return;
            if (corner != null) {
                anchored = DateTime.Now.AddSeconds(1.2);
                MoveToCorner(corner);
                return;
            }
            if (DateTime.Now < anchored) return;
            Rect area = ScreenArea();
            double k = Ui.Zoom;
            // Scaling makes edges overshoot: clamp against the inflated
            // window, slid all the way off by its own overshoot.
            double left = Math.Max(area.Left - 24 * k + 8, Math.Min(Left, area.Right - Width + 24 * k - 8));
            double top = Math.Max(area.Top - 16 * k + 8, Math.Min(Top, area.Bottom - ActualHeight + 32 * k - 8));
            // Moves under one unit are skipped so layout noise doesn't save the position again.
            if (Math.Abs(left - Left) < 1 && Math.Abs(top - Top) < 1) return;
            double fromLeft = Left, fromTop = Top;
            Motion.Spring("card.fly", 0, 1, 0.45, 0.85, t => { Left = fromLeft + (left - fromLeft) * t; Top = fromTop + (top - fromTop) * t; });
            Store.Data.Left = left;
            Store.Data.Top = top;
            Store.Save();
        }

        public void ApplyZoom()
        {
            // Only when the width actually changes: the corner is read before resizing, because
            // Corner compares against the old width and height.
            if (IsLoaded && Math.Abs(Width - (CardWidth * Ui.Zoom + 48)) > 0.5) {
                string corner = IsLoaded ? Corner() : null;
                if (corner != null) anchored = DateTime.Now.AddSeconds(1.2);
                // Deferred to Loaded priority so the re-anchor or clamp runs after layout applies
                // the new size.
                Dispatcher.BeginInvoke(new Action(() => KeepOnScreen(corner)), DispatcherPriority.Loaded);
            }
            double k = Ui.Zoom;
            root.LayoutTransform = new ScaleTransform(k, k);
            Width = CardWidth * k + 48;
            ApplyHalo();
            Topmost = Store.Data.OnTop;
            if (IsLoaded && !IsMouseOver) FadeWindow(Store.Data.IdleOpacity);
            // Toggles the root's first child, placed there by Kit.Shell before the sheen and
            // sparks layers, with the Shadow setting.
            root.Children[0].Visibility = Store.Data.Shadow ? Visibility.Visible : Visibility.Collapsed;
        }

        public void Pulse()
        {
            Motion.Spring("card.scale", 1.05, 1, 0.4, 0.55, v => { scale.ScaleX = v; scale.ScaleY = v; });
        }

        public void Nudge()
        {
            // Restores the saved or default spot before the bounce.
            Place();
            Ui.KeepOnTop();
            Motion.Spring("card.scale", 1.08, 1, 0.45, 0.5, v => { scale.ScaleX = v; scale.ScaleY = v; });
        }

        /// <summary>
        /// Direction is as in SwitchTo; pop is an index passed on to checklist and habit bodies to
        /// animate the item just toggled, -1 for none.
        /// </summary>
        public void Refresh(int direction = 0, int pop = -1)
        {
            Goal active = Store.Active;
            // Cleared first so a timer body from the goal shown before stops ticking; Timer sets
            // it again when needed.
            everySecond = null;
            body.Children.Clear();
            dots.Children.Clear();
            if (active == null) {
                title.Text = "Aim";
                deadline.Text = "";
                body.Children.Add(Empty());
            } else {
                title.Text = Logic.Title(active);
                deadline.Text = active.Type == "countdown" ? "" : Logic.DeadlineText(active);
                body.Children.Add(Body(active, pop));
            }
            // Beyond seven the strip scrolls; the edge dots shrink so it
            // reads as continuing rather than as a window.
            var goals = Store.Data.Goals;
            if (goals.Count > 1) {
                // With more than seven goals a seven-dot window is centred on the active one when
                // possible: ten goals with the active at index 5 show 2..8, at index 8 they show
                // 3..9.
                int first = goals.Count <= 7 ? 0 : Math.Max(0, Math.Min(goals.IndexOf(active) - 3, goals.Count - 7));
                int last = Math.Min(goals.Count, first + 7) - 1;
                for (int i = first; i <= last; i++) {
                    double size = 6;
                    // Shrinks the two dots at each end that has hidden goals beyond it: the
                    // outermost to 3, the next to 4.5; in the 2..8 example dots 2, 3, 7 and 8
                    // shrink.
                    if (first > 0 && i - first < 2) size = i == first ? 3 : 4.5;
                    if (last < goals.Count - 1 && last - i < 2) size = i == last ? 3 : 4.5;
                    dots.Children.Add(PageDot(goals[i], active, size));
                }
            }
            dots.Visibility = dots.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            // Stops any swipe or spring still moving the body before resetting its offset.
            Motion.Stop("card.body");
            bodyShift.X = 0;
            if (direction != 0) {
                Motion.Fade(body, 0, 1, 200);
                Motion.Spring("card.body", direction * 28, 0, 0.4, 0.8, v => bodyShift.X = v);
            } else {
                body.BeginAnimation(UIElement.OpacityProperty, null);
                body.Opacity = 1;
            }
            if (Ui.Tray != null) {
                string summary = active == null ? "Aim" : Logic.Title(active) + " · " + Logic.Summary(active);
                // The tray text is cut to at most 63 characters.
                Ui.Tray.Text = summary.Substring(0, Math.Min(63, summary.Length));
            }
        }

        Button PageDot(Goal goal, Goal active, double size)
        {
            // A small dot inside a 16x24 button, so the hit area is larger than the dot drawn.
            var dot = new Ellipse { Width = size, Height = size };
            dot.SetResourceReference(Shape.FillProperty, goal == active ? "Primary" : "Track");
            var button = Kit.Named(Kit.Btn("Plain", dot, () => Ui.SetActive(goal)), Logic.Title(goal));
            button.Width = 16;
            button.Height = 24;
            button.ToolTip = Logic.Title(goal);
            return button;
        }

        UIElement Body(Goal g, int pop)
        {
            switch (g.Type) {
                case "checklist": return Checklist(g, pop);
                case "habit": return Habit(g, pop);
                case "countdown": return Countdown(g);
                case "timer": return Timer(g);
                case "limit": return Limit(g);
                case "range": return Range(g);
                // Any type not listed, including "counter", uses the counter body.
                default: return Counter(g);
            }
        }

        static string Pace(Goal g, double needed)
        {
            double? left = Logic.DailyPace(g);
            // Without a daily pace from Logic.DailyPace only the needed rate is shown; otherwise
            // both, with the second clamped at 0.
            if (left == null) return T.Get("pace", needed.ToString("0.#", T.Culture));
            return string.Format(T.Get("paceBoth"), needed.ToString("0.#", T.Culture), Math.Max(0, left.Value).ToString("0.#", T.Culture));
        }

        static TextBlock Footer(string text, string brush)
        {
            var t = Kit.Txt(text, 11, brush);
            t.Margin = new Thickness(0, 12, 0, 0);
            // Still added when details are hidden, just collapsed.
            if (!Store.Data.Details) t.Visibility = Visibility.Collapsed;
            return t;
        }

        UIElement Countdown(Goal g)
        {
            var stack = new StackPanel();
            StackPanel right;
            int? left = Logic.DaysLeft(g);
            // No usable date yet shows a dash with a prompt to pick one.
            if (left == null) {
                stack.Children.Add(Hero(g, "–", null, T.Get("pickDate"), out right));
                return stack;
            }
            // Past dates show the day count as a positive number with the "ago" caption.
            string sub = left == 0 ? T.Get("isToday") : left < 0 ? T.Get("daysAgo") : (left == 1 ? T.Get("dayToGo") : T.Get("daysToGo"));
            stack.Children.Add(Hero(g, Math.Abs(left.Value).ToString(), null, sub, out right));
            DateTime target;
            Logic.ParseDate(g.Deadline, out target);
            string day = target.ToString("dddd, d MMMM yyyy", T.Culture);
            // Capitalises only the first letter, since some cultures write day names in lower
            // case.
            stack.Children.Add(Footer(char.ToUpper(day[0], T.Culture) + day.Substring(1), "Tertiary"));
            return stack;
        }

        UIElement Timer(Goal g)
        {
            var stack = new StackPanel();
            StackPanel right;
            // The caption passes g.Target as the hours figure to the "ofHours" text.
            string caption = T.Get("ofHours", g.Target) + (string.IsNullOrWhiteSpace(g.Label) ? "" : " · " + g.Label.Trim());
            var hero = Hero(g, Logic.Clock(g), null, caption, out right, 32);
            stack.Children.Add(hero);
            bool running = g.RunningSince != null;
            if (running) {
                // Relies on Hero's layout: right's first child is the number row whose first child
                // is the big number, and the hero's first child is the host holding the rings.
                var number = (TextBlock)((StackPanel)right.Children[0]).Children[0];
                var rings = (Rings)((Grid)hero.Children[0]).Children[0];
                everySecond = () => {
                    // Once the timer crosses its target while the last drawn state was not done, a
                    // full Refresh lets Animate draw the tick and celebrate; the ":done" key was
                    // set by Hero just above.
                    if (Logic.Fraction(g) >= 1 && shown[g.Id + ":done"] < 1) { Refresh(); return; }
                    number.Text = Logic.Clock(g);
                    rings.Outer = Logic.Fraction(g);
                };
            }
            var toggle = Kit.Btn(running ? "Soft" : "Pill", T.Get(running ? "pauseTimer" : "startTimer"), () => {
                if (running) Logic.StopTimer(g);
                else g.RunningSince = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
                Ui.GoalChanged();
            });
            toggle.Margin = new Thickness(0, 12, 0, 0);
            Motion.Pressable(toggle);
            stack.Children.Add(toggle);
            return stack;
        }

        UIElement Limit(Goal g)
        {
            var stack = new StackPanel();
            StackPanel right;
            string label = string.IsNullOrWhiteSpace(g.Label) ? T.Get("used") : g.Label.Trim();
            stack.Children.Add(Hero(g, g.Current.ToString(), "/ " + g.Target, label, out right));
            // Each wheel event changes the count by one whatever its delta, and never below 0.
            right.MouseWheel += (s, e) => { g.Current = Math.Max(0, g.Current + Math.Sign(e.Delta)); Ui.GoalChanged(); };
            // Over the limit turns the footer red; Hero also turns the ring red in this case.
            bool over = g.Current > g.Target;
            stack.Children.Add(Footer(over ? T.Get("overBy", g.Current - g.Target) : T.Get("leftOf", g.Target - g.Current), over ? "Danger" : "Tertiary"));
            return stack;
        }

        UIElement Range(Goal g)
        {
            var stack = new StackPanel();
            StackPanel right;
            string unit = string.IsNullOrWhiteSpace(g.Unit) ? "" : " " + g.Unit.Trim();
            stack.Children.Add(Hero(g, Logic.Number(g.Value), "→ " + Logic.Number(g.To) + unit, T.Get("fromValue", Logic.Number(g.From) + unit), out right));
            // The wheel steps by Logic.Step, rounded to two decimals so repeated steps don't
            // accumulate floating-point drift.
            right.MouseWheel += (s, e) => { g.Value = Math.Round(g.Value + Math.Sign(e.Delta) * Logic.Step(g), 2); Ui.GoalChanged(); };
            double remaining = Math.Abs(g.To - g.Value);
            int? days = Logic.DaysLeft(g);
            bool reached = Logic.Fraction(g) >= 1;
            string footer = reached ? T.Get("reached")
                : days >= 1 ? T.Get("pace", Logic.Number(remaining / days.Value) + unit) : T.Get("toGo", Logic.Number(remaining) + unit);
            stack.Children.Add(Footer(footer, "Tertiary"));
            return stack;
        }

        Grid Hero(Goal g, string big, string of, string label, out StackPanel right, double size = 40)
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition());

            // The inner ring appears only for counters with a second target.
            var rings = new Rings { HasInner = g.Type == "counter" && g.HasSecond };
            if (g.Type == "limit" && g.Current > g.Target) rings.OuterBrush = "Danger";
            var host = new Grid { Width = 72, Height = 72 };
            host.Children.Add(rings);
            grid.Children.Add(host);
            Animate(g, rings, host);

            right = new StackPanel { Margin = new Thickness(16, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Background = Brushes.Transparent };
            Grid.SetColumn(right, 1);
            var numbers = new StackPanel { Orientation = Orientation.Horizontal };
            var number = Kit.Txt(big, size, "Primary", FontWeights.Bold);
            number.LineHeight = size + 4;
            number.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
            numbers.Children.Add(number);

            // Only text that parses as a number in the display culture counts up; other text is
            // shown as is and the shown dictionary is left alone.
            double valueNow;
            if (double.TryParse(big, NumberStyles.Float, T.Culture, out valueNow)) {
                string key = g.Id + ":n";
                bool first = !shown.ContainsKey(key);
                // A goal seen for the first time counts up from 0, but the bump only plays on
                // later changes.
                double was = first ? 0 : shown[key];
                shown[key] = valueNow;
                if (was != valueNow && !Motion.Reduced) {
                    // Whole values count in whole steps, others with one decimal; the exact text
                    // is restored when the spring ends.
                    string format = valueNow == Math.Floor(valueNow) ? "0" : "0.0";
                    number.Text = was.ToString(format, T.Culture);
                    Motion.Spring(key, was, valueNow, 0.45, 1, v => number.Text = v.ToString(format, T.Culture), () => number.Text = big);
                    if (!first) {
                        var bump = Motion.Scalable(number);
                        number.RenderTransformOrigin = new Point(0, 0.8);
                        Motion.Spring(key + ":bump", 1.1, 1, 0.35, 0.55, v => bump.ScaleX = bump.ScaleY = v);
                    }
                }
            }
            if (of != null) {
                var unit = Kit.Txt(of, 16, "Secondary", FontWeights.Medium);
                unit.Margin = new Thickness(4, 0, 0, 8);
                unit.VerticalAlignment = VerticalAlignment.Bottom;
                numbers.Children.Add(unit);
            }
            right.Children.Add(numbers);
            // Accent dot and caption under the number.
            var caption = new DockPanel { Children = { Kit.Dot("Accent"), Kit.Txt(label, 12, "Secondary") } };
            right.Children.Add(caption);
            grid.Children.Add(right);
            return grid;
        }

        /// <summary>
        /// Sound plays even when visual celebration is off or motion is reduced.
        /// </summary>
        void Celebrate(Grid host, Rings rings)
        {
            if (Store.Data.Sound) Chime.Play();
            if (Motion.Reduced || !Store.Data.Celebrate) return;
            var beat = Motion.Scalable(rings);
            Motion.Spring("celebrate.beat", 1.16, 1, 0.5, 0.4, v => beat.ScaleX = beat.ScaleY = v);

            // Host position in root coordinates, so the spark layer in the root canvas lines up
            // with the rings; this is why Animate defers the call until after layout.
            Point origin = host.TranslatePoint(new Point(0, 0), root);
            var layer = new Canvas { Width = 72, Height = 72 };
            Canvas.SetLeft(layer, origin.X);
            Canvas.SetTop(layer, origin.Y);
            // Only one burst at a time: a new celebration clears any layer still running.
            sparks.Children.Clear();
            sparks.Children.Add(layer);

            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            var ripple = new ScaleTransform(1, 1);
            var ring = new Ellipse { Width = 72, Height = 72, StrokeThickness = 3, RenderTransform = ripple, RenderTransformOrigin = new Point(0.5, 0.5) };
            ring.SetResourceReference(Shape.StrokeProperty, "Accent2");
            layer.Children.Add(ring);
            int travel = 650;
            // The ripple ring grows to 1.7 times its size while fading from 0.8 to 0 over 650 ms.
            var grow = new DoubleAnimation(1, 1.7, TimeSpan.FromMilliseconds(travel)) { EasingFunction = ease };
            ripple.BeginAnimation(ScaleTransform.ScaleXProperty, grow);
            ripple.BeginAnimation(ScaleTransform.ScaleYProperty, grow);
            ring.BeginAnimation(OpacityProperty, new DoubleAnimation(0.8, 0, TimeSpan.FromMilliseconds(travel)));

            var random = new Random();
            string[] colours = { "Accent", "Accent2", "Primary" };
            for (int i = 0; i < 14; i++) {
                // Fourteen sparks spread evenly about 25.7 degrees apart, each jittered by up to
                // 0.3 radians.
                double angle = i * 2 * Math.PI / 14 + random.NextDouble() * 0.3;
                double far = 42 + random.NextDouble() * 22;
                double size = 4 + random.NextDouble() * 3;
                var offset = new TranslateTransform();
                var dot = new Ellipse { Width = size, Height = size, RenderTransform = offset };
                dot.SetResourceReference(Shape.FillProperty, colours[i % 3]);
                Canvas.SetLeft(dot, 36 - size / 2);
                Canvas.SetTop(dot, 36 - size / 2);
                layer.Children.Add(dot);
                var fly = TimeSpan.FromMilliseconds(600 + random.Next(250));
                // Sine for X and minus cosine for Y put angle 0 straight up; each spark starts 30
                // units out and ends 42 to 64 units from the centre over 600 to 849 ms.
                offset.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(Math.Sin(angle) * 30, Math.Sin(angle) * far, fly) { EasingFunction = ease });
                offset.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(-Math.Cos(angle) * 30, -Math.Cos(angle) * far, fly) { EasingFunction = ease });
                // Sparks stay fully visible for 150 ms before fading.
                dot.BeginAnimation(OpacityProperty, new DoubleAnimation(1, 0, fly) { BeginTime = TimeSpan.FromMilliseconds(150) });
            }
            // The layer is removed after 1.2 s, once the longest spark animation has ended.
            var cleanup = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.2) };
            cleanup.Tick += (s, e) => { cleanup.Stop(); sparks.Children.Remove(layer); };
            cleanup.Start();
        }

        void Animate(Goal g, Rings rings, Grid host)
        {
            string key = g.Id + ":0";
            bool first = !shown.ContainsKey(key);
            double was = first ? 0 : shown[key];
            double now = Logic.Fraction(g);
            // Rings start at the last drawn fraction (0 for a new goal) and spring to the current
            // one, so a rebuild looks continuous.
            rings.Outer = was;
            Motion.Spring(key, was, now, 0.6, 0.85, v => rings.Outer = v);
            shown[key] = now;
            if (rings.HasInner) {
                string inner = g.Id + ":1";
                double was2 = shown.ContainsKey(inner) ? shown[inner] : 0;
                double now2 = Logic.Second(g);
                rings.Inner = was2;
                Motion.Spring(inner, was2, now2, 0.6, 0.85, v => rings.Inner = v);
                shown[inner] = now2;
            }

            // Complete means the goal type celebrates at all, the outer fraction has reached 1
            // and, with an inner ring, the second target too.
            bool done = Logic.Celebrates(g) && now >= 1 && (!rings.HasInner || Logic.Second(g) >= 1);
            string doneKey = g.Id + ":done";
            // A reward needs an earlier record below 1, so a goal first shown already complete
            // only gets the static tick, and a rebuild of a complete goal never repeats it.
            bool reward = done && shown.ContainsKey(doneKey) && shown[doneKey] < 1;
            shown[doneKey] = done ? 1 : 0;
            if (!done) return;
            var tick = Kit.Tick(2.2);
            tick.SetResourceReference(Shape.StrokeProperty, "Accent2");
            var box = new Viewbox { Width = 17, Height = 15, Child = tick };
            host.Children.Add(box);
            if (reward) {
                Motion.Pop(box);
                Motion.DrawTick(tick);
                // Deferred to Loaded priority so the host has been laid out before Celebrate reads
                // its position.
                Dispatcher.BeginInvoke(new Action(() => Celebrate(host, rings)), DispatcherPriority.Loaded);
            }
        }

        UIElement Counter(Goal g)
        {
            var stack = new StackPanel();
            string label = string.IsNullOrWhiteSpace(g.Label) ? T.Get("done") : g.Label.Trim();
            StackPanel right;
            stack.Children.Add(Hero(g, g.Current.ToString(), "/ " + g.Target, label, out right));
            right.MouseWheel += (s, e) => { g.Current = Math.Max(0, g.Current + Math.Sign(e.Delta)); Ui.GoalChanged(); };

            if (g.HasSecond) {
                stack.Children.Add(Kit.Sep(new Thickness(0, 12, 0, 0)));
                var row = new DockPanel { Margin = new Thickness(0, 8, 0, 0), Background = Brushes.Transparent };
                var amount = Kit.Txt(g.SecondCurrent + " / " + g.SecondTarget, 12, "Primary", FontWeights.SemiBold);
                amount.Margin = new Thickness(8, 0, 0, 0);
                DockPanel.SetDock(amount, Dock.Right);
                row.Children.Add(amount);
                row.Children.Add(Kit.Dot("Accent2"));
                row.Children.Add(Kit.Txt(g.SecondLabel ?? "", 12, "Secondary"));
                // The second row takes wheel input separately, again one step per event with a
                // floor of 0.
                row.MouseWheel += (s, e) => { g.SecondCurrent = Math.Max(0, g.SecondCurrent + Math.Sign(e.Delta)); Ui.GoalChanged(); };
                stack.Children.Add(row);
            }

            int left = Math.Max(0, g.Target - g.Current);
            int secondLeft = g.HasSecond ? Math.Max(0, g.SecondTarget - g.SecondCurrent) : 0;
            int? days = Logic.DaysLeft(g);
            // Both targets met shows "reached"; primary items left with at least one day shows the
            // pace, e.g. 10 left over 4 days gives 2.5; otherwise the remaining count of the
            // primary, or of the second once the primary is met.
            string footer = left == 0 && secondLeft == 0 ? T.Get("reached")
                : left > 0 && days >= 1 ? Pace(g, (double)left / days.Value) : T.Get("toGo", left > 0 ? left : secondLeft);
            var tail = Kit.Txt(footer, 11, "Tertiary");
            tail.Margin = new Thickness(0, g.HasSecond ? 4 : 12, 0, 0);
            // Unlike Footer, this line is left out entirely when details are hidden.
            if (Store.Data.Details) stack.Children.Add(tail);
            return stack;
        }

        UIElement Checklist(Goal g, int pop)
        {
            var stack = new StackPanel();
            var tasks = Logic.Tasks(g);
            StackPanel right;
            // The hero shows done tasks over all tasks, e.g. 2 / 5.
            stack.Children.Add(Hero(g, tasks.Count(i => i.Done).ToString(), "/ " + tasks.Count, T.Get("tasksDone"), out right));
            stack.Children.Add(Kit.Sep(new Thickness(0, 12, 0, 4)));
            if (tasks.Count == 0) {
                var empty = Kit.Txt(T.Get("noTasks"), 12, "Tertiary");
                empty.Margin = new Thickness(0, 4, 0, 0);
                empty.TextWrapping = TextWrapping.Wrap;
                stack.Children.Add(empty);
                return stack;
            }
            var items = new StackPanel();
            for (int i = 0; i < tasks.Count; i++) {
                ChecklistItem item = tasks[i];
                // Loop copies so each button's lambda keeps its own item and index.
                int index = i;
                var box = Kit.Check(item.Done, 18);
                var text = Kit.Txt(item.Text.Trim(), 13, item.Done ? "Tertiary" : "Primary");
                text.Margin = new Thickness(10, 0, 0, 0);
                text.VerticalAlignment = VerticalAlignment.Center;
                if (item.Done) text.TextDecorations = TextDecorations.Strikethrough;
                var row = new DockPanel { Children = { box, text } };
                var button = Kit.Btn("Plain", row, () => { item.Done = !item.Done; Ui.GoalChanged(pop: index); });
                button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
                button.MinHeight = 28;
                AutomationProperties.SetName(button, item.Text.Trim());
                // Only the item just checked pops and draws its tick; the box's second child is
                // taken to be the tick shape.
                if (index == pop && item.Done) { Motion.Pop(box); Motion.DrawTick((Shape)box.Children[1]); }
                items.Children.Add(button);
            }
            var scroll = new ScrollViewer { Content = items, MaxHeight = 168, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            double remembered;
            // Restores the last offset before the new list is shown; every scroll change records
            // it again by goal id.
            if (listOffsets.TryGetValue(g.Id, out remembered)) scroll.ScrollToVerticalOffset(remembered);
            scroll.ScrollChanged += (s, e) => listOffsets[g.Id] = scroll.VerticalOffset;
            stack.Children.Add(scroll);
            return stack;
        }

        UIElement Habit(Goal g, int pop)
        {
            var stack = new StackPanel();
            StackPanel right;
            string label = string.IsNullOrWhiteSpace(g.Label) ? T.Get("dayStreak") : T.Get("dayStreak") + " · " + g.Label.Trim();
            var hero = Hero(g, Logic.Streak(g).ToString(), null, label, out right);
            stack.Children.Add(hero);

            var week = new UniformGrid { Rows = 1, Columns = 7, Margin = new Thickness(0, 12, 0, 0) };
            string weekdays = T.Get("weekdays");
            // Seven cells from six days ago on the left to today on the right.
            for (int i = 6; i >= 0; i--) {
                DateTime day = DateTime.Today.AddDays(-i);
                bool done = g.Days.Contains(Logic.Day(day));

                var cell = new Grid { Width = 28, Height = 28 };
                var dot = new Ellipse();
                dot.SetResourceReference(Shape.FillProperty, done ? "Accent" : "Track");
                // Today gets an outline while not done, to mark where the week ends.
                if (i == 0 && !done) { dot.StrokeThickness = 1.5; dot.SetResourceReference(Shape.StrokeProperty, "Secondary"); }
                cell.Children.Add(dot);
                // The weekday letters string starts on Monday: (DayOfWeek + 6) % 7 maps Sunday 0
                // to 6 and Monday 1 to 0.
                var letter = Kit.Txt(weekdays[((int)day.DayOfWeek + 6) % 7].ToString(), 11, done ? null : "Secondary", FontWeights.SemiBold);
                if (done) letter.Foreground = Brushes.White;
                letter.HorizontalAlignment = HorizontalAlignment.Center;
                letter.VerticalAlignment = VerticalAlignment.Center;
                cell.Children.Add(letter);
                int ago = i;
                string key = Logic.Day(day);
                // pop counts days ago, so the cell just marked done pops; unmarking has no pop.
                if (done && pop == ago) Motion.Pop(cell);

                var button = Kit.Named(Kit.Btn("Plain", cell, () => {
                    // Remove returning false means the day wasn't recorded, so it is added: one
                    // click toggles the day.
                    if (!g.Days.Remove(key)) g.Days.Add(key);
                    Ui.GoalChanged(pop: ago);
                }), day.ToString("dddd d MMMM", T.Culture));
                button.ToolTip = day.ToString("dddd d MMMM", T.Culture);
                week.Children.Add(button);
            }
            stack.Children.Add(week);

            string today = Logic.Day(DateTime.Today);
            bool todayDone = g.Days.Contains(today);
            var mark = Kit.Btn(todayDone ? "Soft" : "Pill", todayDone ? T.Get("doneToday") + "  ✓" : T.Get("markToday"), () => {
                // Same toggle for today, with pop 0 pointing at the rightmost cell.
                if (!g.Days.Remove(today)) g.Days.Add(today);
                Ui.GoalChanged(pop: 0);
            });
            mark.Margin = new Thickness(0, 12, 0, 0);
            Motion.Pressable(mark);
            stack.Children.Add(mark);
            return stack;
        }

        /// <summary>
        /// Shown when there is no active goal: a title, a note and a button that opens the editor
        /// for a new goal.
        /// </summary>
        UIElement Empty()
        {
            var stack = new StackPanel();
            stack.Children.Add(Kit.Txt(T.Get("emptyTitle"), 17, "Primary", FontWeights.SemiBold));
            var note = Kit.Txt(T.Get("emptyBody"), 12, "Secondary");
            note.TextWrapping = TextWrapping.Wrap;
            note.Margin = new Thickness(0, 4, 0, 12);
            stack.Children.Add(note);
            var go = Kit.Btn("Pill", T.Get("createGoal"), () => Ui.OpenEditor(false));
            Motion.Pressable(go);
            stack.Children.Add(go);
            return stack;
        }
    }
}
