using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Aim
{
    /// <summary>Makes the windows and the tray icon once, and joins them: every change to a goal
    /// or a setting passes through here so that card, menu, lock, editor and tray agree.</summary>
    internal static class Ui
    {
        public static CardWindow Card;
        public static MenuWindow Menu;
        public static LockWindow Lock;
        public static EditorWindow Editor;
        public static System.Windows.Forms.NotifyIcon Tray;
        public static ImageSource WindowIcon;

        public static double Zoom
        {
            get { return Store.Data.Size == "small" ? 0.85 : Store.Data.Size == "large" ? 1.2 : 1; }
        }

        public static void Start(Application app)
        {
            Theme.Apply();
            // The icon art is missing: a plain disc stands in for it, in the tray and on the windows.
            System.Drawing.Bitmap art = new System.Drawing.Bitmap(32, 32);
            using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(art))
                g.FillEllipse(System.Drawing.Brushes.DodgerBlue, 2, 2, 28, 28);
            System.Drawing.Icon icon = System.Drawing.Icon.FromHandle(art.GetHicon());
            WindowIcon = Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            // Made before the card, whose first Refresh writes the tray's text.
            Tray = new System.Windows.Forms.NotifyIcon { Icon = icon, Text = "Aim", Visible = true };
            Tray.MouseClick += (s, e) =>
            {
                if (e.Button == System.Windows.Forms.MouseButtons.Left) Card.Nudge();
                else if (e.Button == System.Windows.Forms.MouseButtons.Right) ShowMenu(false);
            };
            app.Exit += (s, e) => Tray.Dispose();

            Card = new CardWindow();
            Menu = new MenuWindow();
            Lock = new LockWindow();
            Card.LocationChanged += (s, e) => { if (Lock.IsVisible) Lock.Follow(); };
            Card.Show();
            Lock.Sync(false);

            // At start, once the window thread runs, so that a newer version is announced on it.
            Action check = () => { if (Store.Data.CheckUpdates) Updater.Check(); };
            app.Startup += (s, e) => check();
            Every(TimeSpan.FromDays(1), check);
            Every(TimeSpan.FromSeconds(30), Remind);
            app.Run(Card);
        }

        static void Every(TimeSpan interval, Action tick)
        {
            DispatcherTimer timer = new DispatcherTimer { Interval = interval };
            timer.Tick += (s, e) => tick();
            timer.Start();
        }

        // The daily reminder, as a tray balloon.
        static void Remind()
        {
            foreach (Goal g in Store.Data.Goals)
            {
                if (!Logic.ReminderDue(g, DateTime.Now)) continue;
                Tray.ShowBalloonTip(10000, Logic.Title(g), T.Get("reminderBody"), System.Windows.Forms.ToolTipIcon.None);
                g.Reminded = Logic.Day(DateTime.Today);
                Store.Save();
            }
        }

        public static void GoalChanged(bool fromEditor = false, int direction = 0, int pop = -1)
        {
            foreach (Goal g in Store.Data.Goals) Logic.Record(g);
            Store.Save();
            Card.Refresh(direction, pop);
            if (Menu.IsVisible) Menu.Build();
            if (!fromEditor && Editor != null) Editor.Sync();
        }

        // Slides toward the goal's side in the list.
        public static void SetActive(Goal g)
        {
            SetActive(g, Math.Sign(Store.Data.Goals.IndexOf(g) - Store.Data.Goals.IndexOf(Store.Active)));
        }

        public static void SetActive(Goal g, int direction)
        {
            Store.Data.ActiveId = g.Id;
            Store.Save();
            Card.SwitchTo(direction);
            Follow();
        }

        // Menu and editor follow a change made elsewhere.
        static void Follow()
        {
            if (Menu.IsVisible) Menu.Build();
            if (Editor != null) Editor.Sync();
        }

        public static void OpenEditor(bool settings)
        {
            if (Editor == null)
            {
                Editor = new EditorWindow();
                Editor.Closed += (s, e) => Editor = null;
                Editor.Show();
            }
            Editor.Activate();
            Editor.ShowSettings(settings);
            if (!settings && Store.Data.Goals.Count == 0) Editor.StartNew();
        }

        public static void ShowMenu(bool besideCard)
        {
            Menu.Open(besideCard);
        }

        public static void ApplySettings()
        {
            PreviewLook();
            Card.Refresh();
            Lock.Sync(false);
            Store.Save();
        }

        // Live while a slider moves; the editor saves a moment later.
        public static void PreviewLook()
        {
            Theme.Apply();
            Card.ApplyZoom();
        }

        public static void RefreshAll()
        {
            Card.Refresh();
            Lock.Sync(false);
            if (Editor != null) Editor.Rebuild();
            if (Menu.IsVisible) Menu.Build();
        }

        public static void KeepOnTop()
        {
            if (!Store.Data.OnTop) return;
            Native.RaiseTopmost(Card);
            if (Lock.IsVisible) Native.RaiseTopmost(Lock);
        }

        // One door for game mode, both ways.
        public static void SetGameMode(bool on, bool announce)
        {
            Store.Data.GameMode = on;
            Store.Save();
            Card.ApplyGameMode();
            Lock.Sync(announce);
            Follow();
        }

        // The first time it is turned on, it says how to get back.
        public static void ToggleGameMode()
        {
            if (!Store.Data.GameMode && !Store.Data.GameModeSeen)
            {
                if (MessageBox.Show(Editor ?? (Window)Card, T.Get("gmBody") + "\n\n" + T.Get("gmHow"), T.Get("gmTitle"),
                    MessageBoxButton.OKCancel, MessageBoxImage.Information) != MessageBoxResult.OK) return;
                Store.Data.GameModeSeen = true;
            }
            SetGameMode(!Store.Data.GameMode, true);
        }

        // The card as a picture on the clipboard.
        public static void ShareImage()
        {
            FrameworkElement surface = Card.Surface;
            Rect area = new Rect(0, 0, surface.ActualWidth, surface.ActualHeight);
            DrawingVisual picture = new DrawingVisual();
            using (DrawingContext dc = picture.RenderOpen())
                dc.DrawRectangle(new VisualBrush(surface) { ViewboxUnits = BrushMappingMode.Absolute, Viewbox = area }, null, area);
            RenderTargetBitmap bitmap = new RenderTargetBitmap((int)Math.Ceiling(area.Width * 2), (int)Math.Ceiling(area.Height * 2), 192, 192, PixelFormats.Pbgra32);
            bitmap.Render(picture);
            Clipboard.SetImage(bitmap);
            Card.Hint(T.Get("shared"));
        }
    }
}
