/*
 * Runs the goal editor window. A sidebar lists the goals, which can be reordered by dragging, with
 * an archive section that folds open and shut. The pane on the right shows the chosen goal's
 * fields, a summary of an archived goal, or a tabbed settings page. Almost every action writes
 * straight into Store.Data, then calls Ui.GoalChanged, Ui.ApplySettings or Store.Save and rebuilds
 * the affected area from scratch rather than patching controls in place. Rebuild is the central
 * refresh: it renews the localized text on the fixed footer buttons, repairs the selection, then
 * calls BuildList and either BuildSettings or BuildDetail. Slider and reminder edits go through
 * the saveLater timer, so a burst of changes ends in one save, and closing the window flushes any
 * save still pending.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;

namespace Aim
{
    // The window: goals on the left, the chosen goal's details on the right, and a settings view.
    internal class EditorWindow : Window
    {
        /// <summary>
        /// Sidebar content, cleared and refilled by BuildList. Goal rows always come first, in the
        /// same order as Store.Data.Goals, followed by the archive header and any archived rows.
        /// NewGoal relies on this order to find the newest row by index.
        /// </summary>
        private readonly StackPanel list = new StackPanel();
        /// <summary>
        /// Right-hand column host. BuildDetail, BuildArchived and BuildSettings each clear it and
        /// add a single new panel.
        /// </summary>
        private readonly Grid detail = new Grid();
        /// <summary>
        /// Shared by the opening spring and the closing spring. Both use the key "editor.scale", so
        /// a close that starts mid-open continues from the current value.
        /// </summary>
        private readonly ScaleTransform scale = new ScaleTransform(1, 1);
        private readonly Grid root;
        private readonly TextBlock heading;
        private Button add;
        /// <summary>
        /// Goal whose fields BuildDetail shows. It may be null when there are no goals. Rebuild
        /// resets it to Store.Active when the goal has left Store.Data.Goals.
        /// </summary>
        private Goal selected;
        /// <summary>
        /// Static counter that gives every Switch ever built its own spring key ("switch0",
        /// "switch1", ...). This keeps one knob's animation from taking over another's.
        /// </summary>
        private static int switches;
        private Button settingsRow;
        private Button updateRow;
        /// <summary>
        /// When true, the detail column shows the settings page instead of a goal, and the settings
        /// footer row is drawn highlighted.
        /// </summary>
        private bool settings;
        /// <summary>
        /// Holds one of "appearance", "goals", "widget" or "general". Kept across rebuilds so a
        /// language or accent change does not jump back to the first tab.
        /// </summary>
        private string settingsTab = "appearance";
        /// <summary>
        /// When non-null and still inside Store.Data.Archive, BuildDetail shows this archived
        /// goal's summary instead of the selected goal.
        /// </summary>
        private Goal archivedSel;
        /// <summary>
        /// Set when a goal row is pressed, even before any movement. It stays a candidate until the
        /// pointer travels far enough to count as a drag.
        /// </summary>
        private Goal dragGoal;
        /// <summary>
        /// dragging turns true only after the 6 unit threshold is passed. dragWired makes sure the
        /// list-level mouse handlers are attached once, even though BuildList runs many times.
        /// </summary>
        private bool showArchive, dragging, dragWired;
        /// <summary>
        /// Press position measured in list coordinates, the same space PreviewMouseMove reads from.
        /// </summary>
        private Point dragStart;
        /// <summary>
        /// Vertical scroll position of the settings page. BuildSettings restores it after each
        /// in-place rebuild; switching tabs resets it to 0.
        /// </summary>
        private double settingsOffset;
        /// <summary>
        /// Delays Close by 140 ms so the 130 ms fade started by Dismiss can finish. While it runs
        /// it also blocks repeated Dismiss calls.
        /// </summary>
        private readonly DispatcherTimer leaving = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(140) };
        /// <summary>
        /// Debounce for saves. Each Stop then Start pushes the save another 400 ms out, so dragging
        /// a slider saves once, after the user stops.
        /// </summary>
        private readonly DispatcherTimer saveLater = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };

        /// <summary>
        /// Builds the fixed frame once: the shell, a two-column layout, the sidebar with its footer
        /// buttons, and the close button. Rebuild fills in everything that depends on language or
        /// data.
        /// </summary>
        public EditorWindow()
        {
            Width = 760;
            Height = 548;
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            FontSize = 13;
            Icon = Ui.WindowIcon;

            // Kit.Shell returns the outer element and hands back the inner root through the out
            // parameter. The root is scaled about its centre so the open and close animations
            // shrink toward the middle.
            var shell = Kit.Shell(this, 16, "PanelMaterial", out root);
            root.RenderTransform = scale;
            root.RenderTransformOrigin = new Point(0.5, 0.5);

            var layout = new Grid();
            // The sidebar keeps a fixed 216 unit width; the second column takes all remaining
            // width for the detail pane.
            layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(216) });
            layout.ColumnDefinitions.Add(new ColumnDefinition());

            var side = new DockPanel();
            heading = Kit.Txt("", 11, "Secondary", FontWeights.SemiBold);
            heading.Margin = new Thickness(16, 16, 16, 8);
            DockPanel.SetDock(heading, Dock.Top);
            side.Children.Add(heading);
            var footer = new Border { Padding = new Thickness(8) };
            DockPanel.SetDock(footer, Dock.Bottom);
            side.Children.Add(footer);
            // The scroller is added last so the DockPanel gives it the space left between the
            // heading docked at the top and the footer docked at the bottom.
            side.Children.Add(new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = list,
                Padding = new Thickness(8, 0, 8, 0),
            });
            var sidebar = new Border { CornerRadius = new CornerRadius(15, 0, 0, 15), Child = side };
            sidebar.SetResourceReference(Border.BackgroundProperty, "Sidebar");
            layout.Children.Add(sidebar);

            Grid.SetColumn(detail, 1);
            layout.Children.Add(detail);

            var close = Kit.Btn("Plain", Kit.Glyph(Kit.IconClose, 10, "Secondary"), Dismiss);
            close.Width = 28; close.Height = 28;
            close.HorizontalAlignment = HorizontalAlignment.Right;
            close.VerticalAlignment = VerticalAlignment.Top;
            close.Margin = new Thickness(0, 8, 8, 0);
            // The close button sits in the detail column and is added after detail, so it draws
            // over the top right corner of whatever the detail pane shows.
            Grid.SetColumn(close, 1);
            layout.Children.Add(close);
            // The close button is kept in Tag so Rebuild can reach it to set its localized
            // accessible name.
            Tag = close;
            shell.Child = layout;

            // These three buttons start with no content. Rebuild gives them their localized faces,
            // so a language change only needs another Rebuild.
            add = Kit.Btn("Soft", null, NewGoal);
            Motion.Pressable(add);
            updateRow = Kit.Btn("Pill", null, Updater.Install);
            updateRow.Margin = new Thickness(0, 0, 0, 8);
            Motion.Pressable(updateRow);
            settingsRow = Kit.Btn("Nav", null, () => ShowSettings(true));
            settingsRow.Margin = new Thickness(0, 8, 0, 0);
            // Stack order from top to bottom is update, new goal, then settings.
            footer.Child = new StackPanel { Children = { updateRow, add, settingsRow } };

            // A left press that no child control handles drags the whole window.
            MouseLeftButtonDown += (s, e) => { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); };
            KeyDown += (s, e) => { if (e.Key == Key.Escape) Dismiss(); };
            // The opening animation waits for the first render. Root opacity is set to 0 below, so
            // nothing shows before the fade from 0 to 1 and the spring from 0.96 to 1 begin.
            ContentRendered += (s, e) =>
            {
                Motion.Fade(root, 0, 1, 180);
                Motion.Spring("editor.scale", 0.96, 1, 0.4, 0.8, v => { scale.ScaleX = v; scale.ScaleY = v; });
            };
            // Each tick handler stops its own timer first, so the timer acts once rather than
            // repeating.
            leaving.Tick += (s, e) => { leaving.Stop(); Close(); };
            saveLater.Tick += (s, e) => { saveLater.Stop(); Store.Save(); };
            // A running saveLater means a change has not been written yet, so closing saves at
            // once instead of losing it.
            Closed += (s, e) => { if (saveLater.IsEnabled) Store.Save(); };

            root.Opacity = 0;
            // The editor opens on the goal currently shown on the widget.
            selected = Store.Active;
            Rebuild();
        }

        /// <summary>
        /// Refreshes every localized string on the fixed controls, then rebuilds the list and the
        /// detail pane without animation. Sync, ShowSettings, the accent swatches, archive actions
        /// and list clicks all call it, so it must not depend on which caller triggered it.
        /// </summary>
        public void Rebuild()
        {
            Title = T.Get("goals");
            heading.Text = T.Get("goals").ToUpper(T.Culture);
            // Tag was set to the close button in the constructor, so this cast holds.
            AutomationProperties.SetName((Button)Tag, T.Get("close"));

            var plus = new StackPanel { Orientation = Orientation.Horizontal };
            plus.Children.Add(Kit.Glyph(Kit.IconAdd, 11));
            plus.Children.Add(new TextBlock { Text = T.Get("newGoal"), Margin = new Thickness(8, 0, 0, 0) });
            add.Content = plus;
            AutomationProperties.SetName(add, T.Get("newGoal"));

            // Check for updates sits above New goal.
            var arrow = new Grid { Width = 16, Height = 16, VerticalAlignment = VerticalAlignment.Center };
            arrow.Children.Add(new Ellipse { Stroke = Brushes.White, StrokeThickness = 1.4 });
            arrow.Children.Add(new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M8,11.5 L8,4.8 M5.2,7.4 L8,4.6 L10.8,7.4"),
                Stroke = Brushes.White, StrokeThickness = 1.4,
                StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
            });
            var updateFace = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                Children =
                {
                    arrow,
                    new TextBlock
                    {
                        Text = T.Get(Updater.Busy ? "updating" : "update"),
                        Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                    },
                },
            };
            updateRow.Content = updateFace;
            updateRow.IsEnabled = !Updater.Busy;
            // The update row shows only when Updater.Latest holds a release. It is disabled while
            // an install runs, and its text switches to the busy wording.
            updateRow.Visibility = Updater.Latest != null ? Visibility.Visible : Visibility.Collapsed;
            AutomationProperties.SetName(updateRow, T.Get("update"));

            var settingsFace = new StackPanel { Orientation = Orientation.Horizontal };
            settingsFace.Children.Add(Kit.Glyph("\uE713", 13));
            settingsFace.Children.Add(new TextBlock { Text = T.Get("settings"), Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
            settingsRow.Content = settingsFace;
            AutomationProperties.SetName(settingsRow, T.Get("settings"));
            // The settings row takes the accent fill while settings are open, the same treatment a
            // selected goal row gets.
            if (settings) { settingsRow.SetResourceReference(Control.BackgroundProperty, "Accent"); settingsRow.Foreground = Brushes.White; }
            else { settingsRow.Background = Brushes.Transparent; settingsRow.SetResourceReference(Control.ForegroundProperty, "Primary"); }

            // The selection can disappear through an import, a delete or an archive. A null
            // selection also fails Contains, so it falls back to Store.Active too.
            if (!Store.Data.Goals.Contains(selected)) selected = Store.Active;
            BuildList();
            if (settings) BuildSettings(false);
            else BuildDetail(false);
        }

        public void StartNew() { NewGoal(); }

        /// <summary>
        /// Saves first so the copied file holds the current in-memory state, then copies the data
        /// file to the chosen path and overwrites any file already there. The suggested name embeds
        /// Logic.Day of today.
        /// </summary>
        private void ExportData()
        {
            var dialog = new SaveFileDialog
            {
                FileName = "Aim-" + Logic.Day(DateTime.Today) + ".json",
                Filter = "Aim (*.json)|*.json", DefaultExt = ".json",
            };
            if (dialog.ShowDialog(this) != true) return;
            // Any failure in saving or copying is logged and shown as a hint that stays for 5
            // seconds; the export is simply skipped.
            try { Store.Save(); File.Copy(Store.DataPath, dialog.FileName, true); Ui.Card.Hint(T.Get("exported")); }
            catch (Exception error) { Store.Log(error); Ui.Card.Hint(T.Get("exportFailed"), 5); }
        }

        /// <summary>
        /// Replaces all data with a chosen JSON file. The current data is saved and copied aside
        /// before the swap. Any read, parse or validation failure lands in the catch block, so the
        /// existing data is left in place.
        /// </summary>
        private void ImportData()
        {
            var dialog = new OpenFileDialog { Filter = "Aim (*.json)|*.json" };
            if (dialog.ShowDialog(this) != true) return;
            try
            {
                var incoming = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue }
                    .Deserialize<AppData>(File.ReadAllText(dialog.FileName));
                // A null result or a missing Goals list is treated as a bad file. The throw sends
                // control to the catch block before anything is changed.
                if (incoming == null || incoming.Goals == null) throw new InvalidDataException();
                // Older or partial files may lack Archive. An empty list keeps BuildList and the
                // archive code from meeting null.
                if (incoming.Archive == null) incoming.Archive = new List<Goal>();
                Store.Save();                                  // keep the current data as a copy first
                // The ".before-import" copy is overwritten on each import, so only the state just
                // before the latest import is kept.
                File.Copy(Store.DataPath, Store.DataPath + ".before-import", true);
                // Welcomed is forced to true so imported data does not bring back the first-run
                // flow.
                incoming.Welcomed = true;
                Store.Data = incoming;
                // The old selected goal belongs to the replaced data, so selection restarts from
                // the new active goal before settings and all windows are refreshed.
                selected = Store.Active;
                Ui.ApplySettings();
                Ui.RefreshAll();
                Ui.Card.Hint(T.Get("imported"));
            }
            catch (Exception error) { Store.Log(error); Ui.Card.Hint(T.Get("importFailed"), 5); }
        }

        /// <summary>
        /// Starts the closing animation from the current opacity and scale, so closing in the
        /// middle of the opening animation has no jump. The leaving timer then closes the window. A
        /// second call while the timer runs does nothing.
        /// </summary>
        private void Dismiss()
        {
            if (leaving.IsEnabled) return;
            Motion.Fade(root, root.Opacity, 0, 130);
            Motion.Spring("editor.scale", scale.ScaleX, 0.97, 0.25, 1, v => { scale.ScaleX = v; scale.ScaleY = v; });
            leaving.Start();
        }

        /// <summary>
        /// A no-op when already in the requested mode. Otherwise it does a full Rebuild, so the
        /// settings row highlight and the goal row highlight swap, and then raises the detail pane.
        /// </summary>
        public void ShowSettings(bool show)
        {
            if (settings == show) return;
            settings = show;
            Rebuild();
            Motion.Rise(detail);
        }

        // One row: a label, and its control on the right.
        private static FrameworkElement Line(string name, FrameworkElement control, string note = null)
        {
            // Returns a DockPanel whose first child is the control docked right and whose second
            // child is the text stack. Advised depends on this order when it reaches Children[1].
            var line = new DockPanel { MinHeight = 44, Margin = new Thickness(12, 0, 12, 0) };
            control.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(control, Dock.Right);
            line.Children.Add(control);
            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 6, 12, 6) };
            text.Children.Add(Kit.Txt(name, 13, "Primary"));
            if (note != null)
            {
                var hint = Kit.Txt(note, 11, "Tertiary");
                hint.TextWrapping = TextWrapping.Wrap;
                hint.TextTrimming = TextTrimming.None;
                hint.Margin = new Thickness(0, 2, 0, 0);
                text.Children.Add(hint);
            }
            line.Children.Add(text);
            return line;
        }

        // A group of rows sharing one grey rounded border, with separators between.
        private static FrameworkElement Group(string title, params FrameworkElement[] lines)
        {
            // The title is optional; a null or empty title leaves only the card.
            var column = new StackPanel { Margin = new Thickness(0, 0, 0, 20) };
            if (!string.IsNullOrEmpty(title))
            {
                var heading = Kit.Txt(title, 12, "Secondary", FontWeights.Medium);
                heading.Margin = new Thickness(12, 0, 0, 6);
                column.Children.Add(heading);
            }
            var rows = new StackPanel();
            for (int index = 0; index < lines.Length; index++)
            {
                // Separators go only between rows. Three rows get two separators, and a single row
                // gets none.
                if (index > 0) rows.Children.Add(Kit.Sep(new Thickness(12, 0, 0, 0)));
                rows.Children.Add(lines[index]);
            }
            var card = new Border { CornerRadius = new CornerRadius(10), Child = rows };
            card.SetResourceReference(Border.BackgroundProperty, "FieldFill");
            column.Children.Add(card);
            return column;
        }

        // A row of options; takes a value and a callback.
        private FrameworkElement Options(string[][] options, string current, Action<string> set)
        {
            // Every segmented setting applies as soon as it is picked. The callback stores the
            // value first, then Ui.ApplySettings reads it.
            return Kit.Segmented(options, current, v => { set(v); Ui.ApplySettings(); });
        }

        // A slider for a quantity, with its current value beside it.
        // One-line explanation shown in color when the slider leaves its recommended range.
        private FrameworkElement Advised(string name, double min, double max, double value, Action<double> set, string note, double recommended, bool atMost, string why)
        {
            // The advice line sits under the row's label. It always shows the recommendation and
            // adds the reason only while the value is out of range.
            var advice = Kit.Txt("", 11, "Tertiary");
            advice.TextWrapping = TextWrapping.Wrap;
            advice.TextTrimming = TextTrimming.None;
            advice.Margin = new Thickness(0, 2, 0, 0);
            // The recommended fraction is shown as a whole percent, for example 0.7 becomes 70.
            string rule = string.Format(T.Get(atMost ? "recAtMost" : "recAtLeast"), Math.Round(recommended * 100));
            Action<double> judge = v =>
            {
                // A 0.004 margin keeps a value at the recommendation from counting as risky. With
                // atMost and a recommendation of 0.5, a value of 0.50 passes and 0.51 is above
                // 0.504, so it is flagged. With at-least and 0.6, a value of 0.59 is below 0.596
                // and is flagged.
                bool risky = atMost ? v > recommended + 0.004 : v < recommended - 0.004;
                advice.Text = risky ? rule + " " + why : rule;
                advice.SetResourceReference(TextBlock.ForegroundProperty, risky ? "Warning" : "Tertiary");
            };
            // Judged once at build time so the first render already shows the warning colour when
            // the stored value is out of range.
            judge(value);
            var line = (DockPanel)Line(name, Level(name, min, max, value, v => { set(v); judge(v); }), note);
            ((StackPanel)line.Children[1]).Children.Add(advice);
            return line;
        }

        /// <summary>
        /// Builds a slider with a percent readout. The initial value is clamped into [min, max], so
        /// a stored value outside the range still displays. Each change stores the value rounded to
        /// two decimals, refreshes the readout, previews the look, and restarts the debounced save
        /// instead of saving or applying settings at once.
        /// </summary>
        private FrameworkElement Level(string name, double min, double max, double value, Action<double> set)
        {
            var percent = Kit.Txt("", 12, "Secondary");
            percent.Width = 40;
            percent.TextAlignment = TextAlignment.Right;
            percent.VerticalAlignment = VerticalAlignment.Center;
            var slider = new Slider
            {
                Minimum = min, Maximum = max, Value = Math.Max(min, Math.Min(max, value)),
                Width = 150, SmallChange = 0.05, LargeChange = 0.1, IsMoveToPointEnabled = true,
                VerticalAlignment = VerticalAlignment.Center,
            };
            AutomationProperties.SetName(slider, name);
            // The readout is the slider value times 100, rounded; 0.456 shows as "46 %".
            Action show = () => { percent.Text = Math.Round(slider.Value * 100) + " %"; };
            show();
            slider.ValueChanged += (s, e) =>
            {
                set(Math.Round(slider.Value, 2));
                show();
                Ui.PreviewLook();
                saveLater.Stop(); saveLater.Start();
            };
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(slider); row.Children.Add(percent);
            return row;
        }

        // A checkbox style toggle with a sliding knob, for on/off settings.
        private Button Toggle(string name, bool on, Action<bool> set)
        {
            // The setter runs before Ui.ApplySettings, so the applied look reflects the new value;
            // Kit.Named supplies the accessible name.
            return Kit.Named(Switch(on, v => { set(v); Ui.ApplySettings(); }), name);
        }

        // One swatch per accent color; the one in use carries a ring.
        private FrameworkElement Swatches()
        {
            // Theme.Accents supplies a pair of hex colours per accent. Index 0 is used in the dark
            // theme and index 1 in the light theme, and a fully opaque alpha is prefixed before
            // parsing.
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            foreach (var entry in Theme.Accents)
            {
                string name = entry.Key;
                var color = (Color)ColorConverter.ConvertFromString("#FF" + entry.Value[Theme.Dark ? 0 : 1]);
                var swatch = new Grid { Width = 28, Height = 28 };
                swatch.Children.Add(new Ellipse { Width = 18, Height = 18, Fill = new SolidColorBrush(color) });
                // Only the accent stored in the data gets the outer ring; the ring is 26 units
                // wide around an 18 unit dot.
                if (name == Store.Data.Accent)
                    swatch.Children.Add(new Ellipse { Width = 26, Height = 26, StrokeThickness = 2, Stroke = new SolidColorBrush(color) });
                row.Children.Add(Kit.Named(Kit.Btn("Plain", swatch, () =>
                {
                    // After storing and applying the choice, Rebuild redraws the row, which is how
                    // the ring moves to the new swatch.
                    Store.Data.Accent = name;
                    Ui.ApplySettings();
                    Rebuild();
                }), T.Get(name)));
            }
            return row;
        }

        /// <summary>
        /// Rebuilds the whole settings page. It adds the title, the tab strip, and only the group
        /// for settingsTab, then restores the last scroll offset. Some controls, such as the corner
        /// picker, the data buttons and the version line, are created on every call and added only
        /// when their tab is the current one.
        /// </summary>
        private void BuildSettings(bool animate)
        {
            detail.Children.Clear();
            var panel = new DockPanel();
            var title = Kit.Txt(T.Get("settings"), 20, "Primary", FontWeights.SemiBold);
            title.Margin = new Thickness(24, 20, 48, 16);
            DockPanel.SetDock(title, Dock.Top);
            panel.Children.Add(title);

            var column = new StackPanel { Margin = new Thickness(24, 0, 16, 4) };
            var s = Store.Data;
            // Each option is a pair of visible label and stored value. Choosing a tab stores it,
            // resets the scroll to the top and rebuilds without animation.
            var tabs = Kit.Segmented(new[]
            {
                new[] { T.Get("appearance"), "appearance" }, new[] { T.Get("goals"), "goals" },
                new[] { T.Get("widget"), "widget" }, new[] { T.Get("general"), "general" },
            }, settingsTab, v => { settingsTab = v; settingsOffset = 0; BuildSettings(false); });
            tabs.HorizontalAlignment = HorizontalAlignment.Stretch;
            tabs.Margin = new Thickness(24, 0, 22, 14);
            DockPanel.SetDock(tabs, Dock.Top);
            panel.Children.Add(tabs);
            if (settingsTab == "appearance")
                column.Children.Add(Group(null,
                    Line(T.Get("theme"), Options(new[] { new[] { T.Get("auto"), "auto" }, new[] { T.Get("light"), "light" }, new[] { T.Get("dark"), "dark" } }, s.Theme, v => s.Theme = v)),
                    Line(T.Get("accent"), Swatches()),
                    Line(T.Get("size"), Options(new[] { new[] { T.Get("small"), "small" }, new[] { T.Get("medium"), "medium" }, new[] { T.Get("large"), "large" } }, s.Size, v => s.Size = v)),
                    Advised(T.Get("transparency"), 0, 0.8, s.Transparency, v => s.Transparency = v, T.Get("transparencyNote"), Theme.Dark ? 0.7 : 0.5, true, T.Get("recTransparencyWhy")),
                    Advised(T.Get("idleOpacity"), 0.3, 1, s.IdleOpacity, v => s.IdleOpacity = v, T.Get("idleOpacityNote"), 0.6, false, T.Get("recIdleWhy")),
                    Line(T.Get("shadow"), Toggle(T.Get("shadow"), s.Shadow, v => s.Shadow = v), T.Get("shadowNote")),
                    Line(T.Get("reduceMotion"), Toggle(T.Get("reduceMotion"), s.ReduceMotion, v => s.ReduceMotion = v), T.Get("reduceMotionNote"))));

            // The rotate choices store seconds as text ("0", "10", "30", "60"). The stored number
            // is turned back into text so the current choice can be matched and highlighted.
            if (settingsTab == "goals")
            column.Children.Add(Group(null,
                Line(T.Get("details"), Toggle(T.Get("details"), s.Details, v => s.Details = v), T.Get("detailsNote")),
                Line(T.Get("rotate"), Options(new[]
                    { new[] { T.Get("off"), "0" }, new[] { "10 s", "10" }, new[] { "30 s", "30" }, new[] { "1 min", "60" } },
                    s.Rotate.ToString(), v => s.Rotate = int.Parse(v)), T.Get("rotateNote")),
                Line(T.Get("celebrate"), Toggle(T.Get("celebrate"), s.Celebrate, v => s.Celebrate = v), T.Get("celebrateNote")),
                Line(T.Get("sound"), Toggle(T.Get("sound"), s.Sound, v => { s.Sound = v; if (v) Chime.Play(); }), T.Get("soundNote")),
                Line(T.Get("weekStart"), Options(new[] { new[] { T.Get("monday"), "mon" }, new[] { T.Get("sunday"), "sun" } }, s.WeekStart, v => s.WeekStart = v))));

            // Four corner buttons, drawn as the window they sit in.
            var corners = Kit.Segmented(new[] { new[] { "↖", "tl" }, new[] { "↗", "tr" }, new[] { "↙", "bl" }, new[] { "↘", "br" } },
                Ui.Card.Corner(), v => Ui.Card.MoveToCorner(v),
                value =>
                {
                    // Each option draws a small window outline with a pane in one corner. The
                    // option value's first letter picks top or bottom and its second letter picks
                    // left or right, so "br" puts the pane bottom right.
                    var frame = new Border
                    {
                        Width = 22, Height = 15, CornerRadius = new CornerRadius(3.5), BorderThickness = new Thickness(1.2),
                        Margin = new Thickness(6, 0, 6, 0),
                    };
                    frame.SetResourceReference(Border.BorderBrushProperty, "Secondary");
                    var pane = new Border
                    {
                        Width = 8, Height = 5, CornerRadius = new CornerRadius(1.5), Margin = new Thickness(1.5),
                        HorizontalAlignment = value[1] == 'l' ? HorizontalAlignment.Left : HorizontalAlignment.Right,
                        VerticalAlignment = value[0] == 't' ? VerticalAlignment.Top : VerticalAlignment.Bottom,
                    };
                    pane.SetResourceReference(Border.BackgroundProperty, "Primary");
                    frame.Child = pane;
                    return frame;
                });
            // The game mode switch calls Ui.ToggleGameMode, which flips the mode rather than
            // setting it. If the stored mode then differs from what the switch shows, a
            // background-priority Rebuild redraws the switch to match. The shortcut switch does
            // the same check after Ui.Card.ApplyHotkey, in case it leaves Hotkey at a different
            // value.
            if (settingsTab == "widget") column.Children.Add(Group(null,
                Line(T.Get("keepOnTop"), Toggle(T.Get("keepOnTop"), s.OnTop, v => s.OnTop = v), T.Get("keepOnTopNote")),
                Line(T.Get("gameModeShort"), Kit.Named(Switch(s.GameMode, v => { Ui.ToggleGameMode(); if (Store.Data.GameMode != v) Dispatcher.BeginInvoke((Action)Rebuild, DispatcherPriority.Background); }), T.Get("gameModeShort")), T.Get("gameModeNote")),
                Line(T.Get("position"), corners),
                Line(T.Get("lockPosition"), Toggle(T.Get("lockPosition"), s.LockPosition, v => s.LockPosition = v), T.Get("lockPositionNote")),
                Line(T.Get("shortcut"), Kit.Named(Switch(s.Hotkey, v => { s.Hotkey = v; Store.Save(); Ui.Card.ApplyHotkey(); if (s.Hotkey != v) Dispatcher.BeginInvoke((Action)Rebuild, DispatcherPriority.Background); }), T.Get("shortcut")), T.Get("shortcutNote"))));

            // Opens the file explorer with the data file selected. The path is quoted so spaces
            // inside it stay part of a single argument.
            var reveal = Kit.Btn("Soft", T.Get("showInExplorer"), () =>
                Process.Start("explorer.exe", "/select,\"" + Store.DataPath + "\""));
            reveal.Height = 28;
            Motion.Pressable(reveal);

            var versionLine = new StackPanel { Orientation = Orientation.Horizontal };
            versionLine.Children.Add(Kit.Txt("1.0", 13, "Secondary"));
            // An update button appears next to the version only when a newer release is known. It
            // is disabled with the busy wording during an install.
            if (Updater.Latest != null)
            {
                var update = Kit.Btn("Pill", T.Get(Updater.Busy ? "updating" : "updateNow"), Updater.Install);
                update.Height = 28;
                update.Padding = new Thickness(12, 0, 12, 0);
                update.Margin = new Thickness(10, 0, 0, 0);
                update.IsEnabled = !Updater.Busy;
                Motion.Pressable(update);
                versionLine.Children.Add(update);
            }

            // Back up whatever is there, then read the file back in.
            var exportBtn = Kit.Btn("Soft", T.Get("export"), ExportData);
            exportBtn.Height = 28; exportBtn.Margin = new Thickness(0, 0, 8, 0);
            Motion.Pressable(exportBtn);
            var importBtn = Kit.Btn("Soft", T.Get("import"), ImportData);
            importBtn.Height = 28;
            Motion.Pressable(importBtn);
            var backupButtons = new StackPanel { Orientation = Orientation.Horizontal, Children = { exportBtn, importBtn } };

            // A language change is saved at once and every window is refreshed, so the new strings
            // appear everywhere, including on this page.
            if (settingsTab == "general")
            column.Children.Add(Group(null,
                Line(T.Get("language"), Kit.Segmented(new[] { new[] { "English", "en" }, new[] { "Español", "es" } }, s.Language, v => { s.Language = v; Store.Save(); Ui.RefreshAll(); }), null),
                Line(T.Get("openAtLogin"), Kit.Named(Switch(AutoStart.Enabled, v => AutoStart.Enabled = v), T.Get("openAtLogin"))),
                Line(T.Get("dataFile"), reveal),
                Line(T.Get("backup"), backupButtons, T.Get("backupNote")),
                Line(T.Get("checkUpdates"), Kit.Named(Switch(s.CheckUpdates, v => { s.CheckUpdates = v; Store.Save(); if (v) Updater.Check(); }), T.Get("checkUpdates")), T.Get("checkUpdatesNote")),
                Line(T.Get("version"), versionLine)));

            // A small credit line at the foot of the General tab.
            var made = new StackPanel
            {
                Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 14, 0, 4),
            };
            // A credit line at the foot of the General tab.
            var madeText = Kit.Txt(T.Get("madeBy") + " ", 12, "Tertiary");
            madeText.VerticalAlignment = VerticalAlignment.Center;
            made.Children.Add(madeText);
            var madeLink = Kit.Btn("Plain", Kit.Txt("Example Studio", 12, "Accent", FontWeights.SemiBold), () =>
            {
                // Opens a web address through the shell. Any failure to launch is swallowed, so
                // the click then does nothing.
                try { Process.Start("https://studio.example"); } catch { }
            });
            madeLink.Cursor = Cursors.Hand;
            madeLink.MinHeight = 28;
            madeLink.VerticalContentAlignment = VerticalAlignment.Center;
            AutomationProperties.SetName(madeLink, "Example Studio");
            made.Children.Add(madeLink);
            // The credit is built on every call but shown only on the General tab, below its
            // group.
            if (settingsTab == "general") column.Children.Add(made);

            var scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = column,
                Margin = new Thickness(0, 0, 6, 16),
            };
            // The switch strips rebuild this view in place; put the page back where it was.
            scroll.ScrollToVerticalOffset(settingsOffset);
            // Every scroll updates the stored offset, so the next rebuild of this page reopens at
            // the same place.
            scroll.ScrollChanged += (sender, e) => settingsOffset = scroll.VerticalOffset;
            panel.Children.Add(scroll);
            detail.Children.Add(panel);
            if (animate) Motion.Rise(panel);
        }

        // Rebuild would destroy a text box mid typing, so skip it while one has focus.
        public void Sync()
        {
            if (!(Keyboard.FocusedElement is TextBox)) Rebuild();
        }

        /// <summary>
        /// Rebuilds the sidebar from the data. It adds one row per active goal, with the
        /// active-goal dot and the selection highlight, then the archive header and any archived
        /// rows. During a drag it is called on every index change to redraw the order live. The
        /// list-level drag handlers are attached on the first call only.
        /// </summary>
        private void BuildList()
        {
            list.Children.Clear();
            for (int i = 0; i < Store.Data.Goals.Count; i++)
            {
                var goal = Store.Data.Goals[i];
                var entry = new DockPanel();
                var glyph = Kit.Glyph(Kit.TypeIcon(goal.Type), 13);
                glyph.Margin = new Thickness(0, 0, 8, 0);
                entry.Children.Add(glyph);
                // Only the goal shown on the widget gets the dot. The dot is Primary when its row
                // also has the accent fill and Accent2 otherwise, so it stays visible on either
                // background.
                if (goal == Store.Active)
                {
                    var mark = new Ellipse { Width = 6, Height = 6, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
                    mark.SetResourceReference(Shape.FillProperty, goal == selected ? "Primary" : "Accent2");
                    DockPanel.SetDock(mark, Dock.Right);
                    entry.Children.Add(mark);
                }
                entry.Children.Add(new TextBlock { Text = Logic.Title(goal), TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center });
                // Picking a goal leaves both the settings page and any archived summary, then
                // rebuilds and raises the detail pane.
                var row = Kit.Btn("Nav", entry, () => { selected = goal; archivedSel = null; settings = false; Rebuild(); Motion.Rise(detail); });
                row.Margin = new Thickness(0, 0, 0, 2);
                AutomationProperties.SetName(row, Logic.Title(goal));
                // The accent highlight appears only when this goal's fields are actually showing,
                // not while settings or an archived item fill the pane.
                if (goal == selected && !settings && archivedSel == null)
                { row.SetResourceReference(Control.BackgroundProperty, "Accent"); row.Foreground = Brushes.White; }
                // Pressing a row may start a drag.
                row.PreviewMouseLeftButtonDown += (s, e) => { dragGoal = goal; dragStart = e.GetPosition(list); };
                // The row being dragged is redrawn slightly enlarged and faded. It gets the Track
                // background unless it already carries the selection accent.
                if (dragging && goal == dragGoal)
                {
                    row.RenderTransformOrigin = new Point(0.5, 0.5);
                    row.RenderTransform = new ScaleTransform(1.03, 1.03);
                    row.Opacity = 0.92;
                    if (goal != selected || settings || archivedSel != null) row.SetResourceReference(Control.BackgroundProperty, "Track");
                }
                list.Children.Add(row);
            }

            // Dragging is tracked through the list, so it keeps working once the pointer leaves a row.
            if (!dragWired)
            {
                // The list panel outlives every rebuild, so its handlers are wired only once and
                // read the current drag fields each time they run.
                dragWired = true;
                list.PreviewMouseMove += (s, e) =>
                {
                    if (dragGoal == null || e.LeftButton != MouseButtonState.Pressed) return;
                    Point at = e.GetPosition(list);
                    // A press becomes a drag only after more than 6 units of vertical travel. The
                    // list then captures the mouse, so moves keep arriving even past the list's
                    // edges, and BuildList applies the dragged styling.
                    if (!dragging && Math.Abs(at.Y - dragStart.Y) > 6) { dragging = true; list.CaptureMouse(); list.Cursor = Cursors.SizeNS; BuildList(); }
                    if (!dragging) return;
                    int count = Store.Data.Goals.Count;
                    int from = Store.Data.Goals.IndexOf(dragGoal);
                    // The target index assumes a row pitch of 34 units and is clamped into [0,
                    // count − 1]. A pointer at y = 80 maps to 2, and anything above the top maps
                    // to 0 and anything below the last goal row maps to count − 1.
                    int to = Math.Max(0, Math.Min(count - 1, (int)(at.Y / 34.0)));
                    // from is −1 if the goal was removed during the drag. An unchanged index skips
                    // the costly rebuild.
                    if (from < 0 || to == from) return;
                    // Remove then insert moves the goal. With 4 goals, dragging index 0 to 2 gives
                    // the order B, C, A, D.
                    Store.Data.Goals.RemoveAt(from);
                    Store.Data.Goals.Insert(to, dragGoal);
                    BuildList();
                };
                list.PreviewMouseLeftButtonUp += (s, e) =>
                {
                    // Without a drag this returns early and leaves the event unhandled, so the
                    // row's click still selects the goal. After a drag the event is marked handled
                    // to suppress that click, and Ui.GoalChanged persists the new order.
                    bool moved = dragging;
                    dragging = false; dragGoal = null;
                    if (!moved) return;
                    list.ReleaseMouseCapture(); list.Cursor = null; e.Handled = true;
                    Ui.GoalChanged(true);
                    BuildList();
                };
                list.LostMouseCapture += (s, e) =>
                {
                    // This handles capture taken away by something else. ReleaseMouseCapture in
                    // the button-up handler also raises this event, but dragging is already false
                    // by then, so that case returns early. Capture lost elsewhere ends the drag
                    // and keeps the reordered list in memory, but does not call Ui.GoalChanged.
                    if (!dragging || e.OriginalSource != list || Mouse.Captured == list) return;
                    dragging = false; dragGoal = null; list.Cursor = null;
                    BuildList();
                };
            }

            // The archive header appears only when the archive has entries and shows their count.
            // Clicking it flips showArchive and redraws just the list.
            if (Store.Data.Archive.Count > 0)
            {
                var toggle = new DockPanel();
                var arrow = Kit.Glyph(showArchive ? "\uE70D" : Kit.IconNext, 9, "Tertiary");
                arrow.Margin = new Thickness(0, 0, 8, 0);
                arrow.VerticalAlignment = VerticalAlignment.Center;
                toggle.Children.Add(arrow);
                var name = Kit.Txt(T.Get("archived") + "  " + Store.Data.Archive.Count, 12, "Tertiary", FontWeights.Medium);
                name.VerticalAlignment = VerticalAlignment.Center;
                toggle.Children.Add(name);
                var row = Kit.Btn("Nav", toggle, () => { showArchive = !showArchive; BuildList(); });
                row.Margin = new Thickness(0, 10, 0, 2);
                AutomationProperties.SetName(row, T.Get("archived"));
                list.Children.Add(row);

                if (showArchive) foreach (var goal in Store.Data.Archive)
                {
                    // Archived rows are dimmed to 0.6 except the one whose summary is showing.
                    var entry = new DockPanel { Opacity = goal == archivedSel && !settings ? 1 : 0.6 };
                    var glyph = Kit.Glyph(Kit.TypeIcon(goal.Type), 13);
                    glyph.Margin = new Thickness(0, 0, 8, 0);
                    entry.Children.Add(glyph);
                    entry.Children.Add(new TextBlock { Text = Logic.Title(goal), TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center });
                    // Choosing an archived goal leaves selected untouched, so clearing archivedSel
                    // later returns to the same active goal.
                    var archived = Kit.Btn("Nav", entry, () => { archivedSel = goal; settings = false; Rebuild(); Motion.Rise(detail); });
                    archived.Margin = new Thickness(0, 0, 0, 2);
                    AutomationProperties.SetName(archived, Logic.Title(goal));
                    if (goal == archivedSel && !settings)
                    { archived.SetResourceReference(Control.BackgroundProperty, "Accent"); archived.Foreground = Brushes.White; }
                    list.Children.Add(archived);
                }
            }
        }

        /// <summary>
        /// Appends a blank goal with a fresh id and selects it. It becomes the widget's active goal
        /// only when it is the sole goal. If settings were open, a full Rebuild switches the pane
        /// back; otherwise only the list and detail are rebuilt.
        /// </summary>
        private void NewGoal()
        {
            var goal = new Goal { Id = Store.NewId() };
            archivedSel = null;
            Store.Data.Goals.Add(goal);
            if (Store.Data.Goals.Count == 1) Store.Data.ActiveId = goal.Id;
            selected = goal;
            Ui.GoalChanged(true);
            if (settings) { settings = false; Rebuild(); Motion.Rise(detail); }
            else { BuildList(); BuildDetail(true); }
            // The new goal is last in Store.Data.Goals, and goal rows come first in the list, so
            // index Count − 1 is its row, which gets the pop animation.
            if (list.Children.Count > 0) Motion.Pop((FrameworkElement)list.Children[Store.Data.Goals.Count - 1]);
        }

        // A text box in the house style.
        private TextBox Field(string text)
        {
            // A null value becomes an empty string, so callers can pass optional goal fields
            // directly.
            return new TextBox { Text = text ?? "", Style = (Style)Application.Current.Resources["Field"] };
        }

        // A caption over a control, with optional help underneath.
        private static FrameworkElement Labeled(string label, FrameworkElement control, string hint = null)
        {
            // Bottom margin of 16 spaces consecutive labelled fields; the help text only exists
            // when a hint is given.
            var column = new StackPanel { Margin = new Thickness(0, 0, 0, 16) };
            var caption = Kit.Txt(label, 12, "Secondary", FontWeights.Medium);
            caption.Margin = new Thickness(0, 0, 0, 4);
            column.Children.Add(caption);
            column.Children.Add(control);
            if (hint != null)
            {
                var help = Kit.Txt(hint, 11, "Tertiary");
                help.Margin = new Thickness(0, 4, 0, 0);
                help.TextWrapping = TextWrapping.Wrap;
                column.Children.Add(help);
            }
            return column;
        }

        // Two narrow fields side by side.
        private static Grid Pair(FrameworkElement nearField, FrameworkElement farField)
        {
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition());
            // A fixed 16 unit gap column sits between two equal star columns, so both fields get
            // half of the remaining width.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            Grid.SetColumn(farField, 2);
            row.Children.Add(nearField);
            row.Children.Add(farField);
            return row;
        }

        // A whole number box that stays put while half typed, and saves the good parts.
        private TextBox Number(int value, int min, Action<int> set)
        {
            // On each keystroke the text is parsed. Only a whole number at or above min is written
            // to the goal. Anything else, such as "", "-3" or "0" when min is 1, leaves the goal
            // value as it was and sets Tag to "error" for the style to show.
            var box = Field(value.ToString());
            box.TextChanged += (s, e) =>
            {
                int parsed;
                bool ok = int.TryParse(box.Text.Trim(), out parsed) && parsed >= min;
                box.Tag = ok ? null : "error";
                if (ok) { set(parsed); Ui.GoalChanged(true); }
            };
            return box;
        }

        // Same, for amounts that may carry a decimal part.
        private TextBox Decimal(double value, Action<double> set)
        {
            // A comma is turned into a dot and the text parsed with the invariant culture, so
            // "2,5" and "2.5" both give 2.5. Text with both separators, such as "1,234.5", becomes
            // "1.234.5" and is rejected. Invalid text keeps the last good value and marks the box
            // through Tag.
            var box = Field(Logic.Number(value));
            box.TextChanged += (s, e) =>
            {
                double parsed;
                bool ok = double.TryParse(box.Text.Trim().Replace(',', '.'),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out parsed);
                box.Tag = ok ? null : "error";
                if (ok) { set(parsed); Ui.GoalChanged(true); }
            };
            return box;
        }

        /// <summary>
        /// Builds seven type tiles. The first four go in the top grid and the rest in the bottom
        /// grid. The negative right and bottom margins cancel the 8 unit margin after the last
        /// tile, so the tiles line up with the fields' edges.
        /// </summary>
        private FrameworkElement TypeTiles(Goal g)
        {
            // Seven types: four on the top row, three below.
            var top = new UniformGrid { Columns = 4, Margin = new Thickness(0, 0, -8, 0) };
            var bottom = new UniformGrid { Columns = 3, Margin = new Thickness(0, 0, -8, 0) };
            var strip = new StackPanel { Margin = new Thickness(0, 0, 0, -8), Children = { top, bottom } };
            foreach (var type in new[] { "counter", "checklist", "habit", "timer", "countdown", "limit", "range" })
            {
                // Icon beside the name, icon first, so every type reads the same.
                var face = new StackPanel { Orientation = Orientation.Horizontal };
                face.Children.Add(Kit.Glyph(Kit.TypeIcon(type), 13));
                face.Children.Add(new TextBlock { Text = T.Get(type), Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
                var tile = Kit.Btn("Nav", face, () =>
                {
                    // Changing type keeps all other goal fields. A countdown without a start date
                    // gets today as its start, and any type other than timer stops a running
                    // timer. List and detail are then rebuilt so the icon and the type's fields
                    // update.
                    g.Type = type;
                    if (type == "countdown" && g.Start == null) g.Start = Logic.Day(DateTime.Today);
                    if (type != "timer") Logic.StopTimer(g);
                    Ui.GoalChanged(true);
                    BuildList(); BuildDetail(true);
                });
                tile.Margin = new Thickness(0, 0, 8, 8);
                AutomationProperties.SetName(tile, T.Get(type));
                // The current type's tile takes the accent fill; the other tiles use the field
                // fill.
                if (type == g.Type)
                {
                    tile.SetResourceReference(Control.BackgroundProperty, "Accent");
                    tile.Foreground = Brushes.White;
                }
                else
                {
                    tile.SetResourceReference(Control.BackgroundProperty, "FieldFill");
                }
                Motion.Pressable(tile);
                (top.Children.Count < 4 ? top : bottom).Children.Add(tile);
            }
            return strip;
        }

        /// <summary>
        /// A text box that writes to the goal and reports a change on every keystroke. It does not
        /// rebuild the detail, so the focused box survives typing.
        /// </summary>
        private TextBox Words(string value, Action<string> set)
        {
            var box = Field(value);
            box.TextChanged += (s, e) => { set(box.Text); Ui.GoalChanged(true); };
            return box;
        }

        // A macOS style switch for on/off settings; changed fires with the new state.
        private Button Switch(bool on, Action<bool> changed)
        {
            // The knob travels 16 units: a 40 unit track minus a 20 unit knob minus 2 units of
            // margin on each side.
            var slide = new TranslateTransform(on ? 16 : 0, 0);
            var knob = new Ellipse
            {
                Width = 20, Height = 20, Fill = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(2), RenderTransform = slide,
            };
            var track = new Border { Width = 40, Height = 24, CornerRadius = new CornerRadius(12), Child = knob };
            track.SetResourceReference(Border.BackgroundProperty, on ? "Accent2" : "Track");
            // The switch keeps its own state in this closure and never reads the model back. A
            // caller whose setting can end up differing has to rebuild to resync it, as the game
            // mode and shortcut switches do.
            bool state = on;
            string key = "switch" + (switches++);
            var button = Kit.Btn("Plain", track, null);
            button.Height = 28;
            // A click flips the state, recolours the track, springs the knob between 0 and 16, and
            // only then reports the new state.
            button.Click += (s, e) =>
            {
                state = !state;
                track.SetResourceReference(Border.BackgroundProperty, state ? "Accent2" : "Track");
                Motion.Spring(key, state ? 0 : 16, state ? 16 : 0, 0.3, 0.7, v => slide.X = v);
                changed(state);
            };
            return button;
        }

        /// <summary>
        /// Fills the detail column for the selected goal. An archived summary takes precedence if
        /// one is chosen and still archived. A null selection shows the empty message. Otherwise it
        /// adds the shared fields, the fields for the goal's type, then the date, the reminder, the
        /// progress card when the goal has a metric, and the actions.
        /// </summary>
        private void BuildDetail(bool animate)
        {
            if (archivedSel != null && Store.Data.Archive.Contains(archivedSel))
            { BuildArchived(archivedSel, animate); return; }
            // A chosen archived goal that is no longer in the archive, because it was restored or
            // deleted, is dropped here so the normal detail shows.
            archivedSel = null;
            detail.Children.Clear();
            var g = selected;
            if (g == null)
            {
                var empty = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center, MaxWidth = 280 };
                var heading = Kit.Txt(T.Get("emptyTitle"), 20, "Primary", FontWeights.SemiBold);
                heading.HorizontalAlignment = HorizontalAlignment.Center;
                empty.Children.Add(heading);
                var hint = Kit.Txt(T.Get("emptyBody"), 13, "Secondary");
                hint.TextWrapping = TextWrapping.Wrap; hint.TextAlignment = TextAlignment.Center;
                hint.Margin = new Thickness(0, 8, 0, 0);
                empty.Children.Add(hint);
                detail.Children.Add(empty);
                return;
            }

            var panel = new DockPanel();
            var fields = new StackPanel { Margin = new Thickness(24, 0, 16, 4) };

            var name = Kit.Txt(Logic.Title(g), 20, "Primary", FontWeights.SemiBold);
            name.Margin = new Thickness(24, 20, 48, 16);
            DockPanel.SetDock(name, Dock.Top);
            panel.Children.Add(name);

            // A goal with no title yet is most likely new, so its title box gets focus once the
            // panel is on screen.
            bool firstFocus = string.IsNullOrEmpty(g.Title);
            // Title edits update the header and redraw only the list, not the detail, so the box
            // being typed in is not replaced.
            var titleBox = Words(g.Title, v => { g.Title = v; name.Text = Logic.Title(g); BuildList(); });
            fields.Children.Add(Labeled(T.Get("title"), titleBox));
            fields.Children.Add(Labeled(T.Get("type"), TypeTiles(g)));

            if (g.Type == "counter")
            {
                fields.Children.Add(Pair(Labeled(T.Get("current"), Number(g.Current, 0, v => g.Current = v)),
                    Labeled(T.Get("target"), Number(g.Target, 1, v => g.Target = v))));
                fields.Children.Add(Labeled(T.Get("label"), Words(g.Label, v => g.Label = v), T.Get("labelHint")));
                // The second counter's fields are always built and only hidden. Turning the switch
                // on reveals them with their current values and fades them in.
                var second = new StackPanel { Visibility = g.HasSecond ? Visibility.Visible : Visibility.Collapsed };
                second.Children.Add(Pair(Labeled(T.Get("current"), Number(g.SecondCurrent, 0, v => g.SecondCurrent = v)),
                    Labeled(T.Get("target"), Number(g.SecondTarget, 1, v => g.SecondTarget = v))));
                second.Children.Add(Labeled(T.Get("label"), Words(g.SecondLabel, v => g.SecondLabel = v)));
                var pairToggle = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
                var switchButton = Kit.Named(Switch(g.HasSecond, on =>
                {
                    g.HasSecond = on;
                    second.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
                    if (on) Motion.Fade(second, 0, 1, 200);
                    Ui.GoalChanged(true);
                }), T.Get("secondCounter"));
                DockPanel.SetDock(switchButton, Dock.Right);
                pairToggle.Children.Add(switchButton);
                var pairLabel = Kit.Txt(T.Get("secondCounter"), 13, "Primary");
                pairLabel.VerticalAlignment = VerticalAlignment.Center;
                pairToggle.Children.Add(pairLabel);
                fields.Children.Add(pairToggle);
                fields.Children.Add(second);
            }
            else if (g.Type == "checklist")
            {
                var items = new StackPanel();
                BuildItems(items, g, -1);
                fields.Children.Add(Labeled(T.Get("tasks"), items));
            }
            else if (g.Type == "timer")
            {
                // Hours are shown as total seconds divided by 3600. A typed value is clamped at 0
                // and stored as seconds, so 1.5 becomes 5400. If the timer is running, its start
                // time is reset to the current UTC time in round-trip format.
                fields.Children.Add(Pair(Labeled(T.Get("hoursLogged"), Decimal(Logic.TotalSeconds(g) / 3600.0, v =>
                {
                    g.Seconds = Math.Max(0, v) * 3600;
                    if (g.RunningSince != null) g.RunningSince = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
                })),
                    Labeled(T.Get("targetHours"), Number(g.Target, 1, v => g.Target = v))));
                fields.Children.Add(Labeled(T.Get("label"), Words(g.Label, v => g.Label = v)));
            }
            else if (g.Type == "limit")
            {
                fields.Children.Add(Pair(Labeled(T.Get("current"), Number(g.Current, 0, v => g.Current = v)),
                    Labeled(T.Get("theLimit"), Number(g.Target, 1, v => g.Target = v))));
                fields.Children.Add(Labeled(T.Get("label"), Words(g.Label, v => g.Label = v), T.Get("limitHint")));
            }
            else if (g.Type == "range")
            {
                // A range goal edits its start, target and current values as decimals; its unit is
                // free text.
                fields.Children.Add(Pair(Labeled(T.Get("startValue"), Decimal(g.From, v => g.From = v)),
                    Labeled(T.Get("target"), Decimal(g.To, v => g.To = v))));
                fields.Children.Add(Pair(Labeled(T.Get("current"), Decimal(g.Value, v => g.Value = v)),
                    Labeled(T.Get("unit"), Words(g.Unit, v => g.Unit = v))));
                var note = Kit.Txt(T.Get("rangeHint"), 11, "Tertiary");
                note.Margin = new Thickness(0, -8, 0, 16); note.TextWrapping = TextWrapping.Wrap;
                fields.Children.Add(note);
            }
            else if (g.Type == "habit")
            {
                fields.Children.Add(Labeled(T.Get("label"), Words(g.Label, v => g.Label = v), T.Get("habitHint")));
            }
            // Habits get no date.
            if (g.Type != "habit")
                fields.Children.Add(Labeled(T.Get(g.Type == "countdown" ? "theDate" : "deadline"), DateButton(g)));
            // The reminder row is added for every type, habits included.
            fields.Children.Add(ReminderRow(g));
            // The progress card appears only for goals where Logic.Metric gives a value.
            if (Logic.Metric(g).HasValue)
                fields.Children.Add(Labeled(T.Get("progress"), Progress(g)));
            fields.Children.Add(Kit.Sep(new Thickness(0, 4, 0, 12)));
            fields.Children.Add(Actions(g));

            var scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = fields,
                Margin = new Thickness(0, 0, 6, 16),
            };
            panel.Children.Add(scroll);
            detail.Children.Add(panel);
            if (animate) Motion.Rise(panel);
            // Focus is posted at Input priority so it runs after the new panel has been added,
            // when the text box can take focus.
            if (firstFocus) Dispatcher.BeginInvoke((Action)(() => titleBox.Focus()), DispatcherPriority.Input);
        }

        // One reminder time for this goal, behind a switch.
        private FrameworkElement ReminderRow(Goal g)
        {
            // The time row is built even when no reminder is set. Its clock starts at "20:00" in
            // that case, which becomes the reminder time if the switch is turned on.
            var column = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
            var time = new DockPanel
            {
                Margin = new Thickness(0, 10, 0, 0),
                Visibility = g.Remind != null ? Visibility.Visible : Visibility.Collapsed,
            };
            var clock = Kit.Txt(g.Remind ?? "20:00", 15, "Primary", FontWeights.SemiBold);
            clock.Width = 52; clock.TextAlignment = TextAlignment.Center; clock.VerticalAlignment = VerticalAlignment.Center;
            // Minus and plus buttons next to the value; each press moves it half an hour and re-arms the alert.
            Action<int> shift = minutes =>
            {
                // ParseExact needs two-digit hours and minutes, which is the form the shift below
                // writes.
                var current = TimeSpan.ParseExact(g.Remind ?? "20:00", "hh\\:mm", CultureInfo.InvariantCulture);
                // Adding 1440 and taking the modulus again wraps negative totals into the day. For
                // example, 00:15 minus 30 is −15, which becomes 1425, or 23:45, and 23:45 plus 30
                // wraps to 00:15.
                int total = (((int)current.TotalMinutes + minutes) % 1440 + 1440) % 1440;
                g.Remind = (total / 60).ToString("00") + ":" + (total % 60).ToString("00");
                // Clearing Reminded lets the reminder fire again at the new time; the save goes
                // through the debounce timer.
                g.Reminded = null;
                clock.Text = g.Remind; saveLater.Stop(); saveLater.Start();
            };
            Func<string, int, Button> step = (sign, minutes) =>
            {
                var mark = Kit.Txt(sign, 16, "Primary", FontWeights.Medium);
                mark.HorizontalAlignment = HorizontalAlignment.Center;
                mark.VerticalAlignment = VerticalAlignment.Center;
                mark.Margin = new Thickness(0, -2, 0, 0);
                var shape = new Border
                {
                    Width = 30, Height = 30, CornerRadius = new CornerRadius(15),
                    Child = mark,
                };
                shape.SetResourceReference(Border.BackgroundProperty, "Track");
                var button = Kit.Btn("Plain", shape, () => shift(minutes));
                Motion.Pressable(button);
                return button;
            };
            // The minus button uses the typographic minus sign; each button moves the time by 30
            // minutes.
            var earlier = step("−", -30);
            var later = step("+", 30);
            AutomationProperties.SetName(earlier, T.Get("earlier"));
            AutomationProperties.SetName(later, T.Get("later"));
            var pair = new StackPanel { Orientation = Orientation.Horizontal, Children = { earlier, clock, later } };
            DockPanel.SetDock(pair, Dock.Right);
            time.Children.Add(pair);
            var note = Kit.Txt(T.Get("reminderNote"), 11, "Tertiary");
            note.TextWrapping = TextWrapping.Wrap; note.TextTrimming = TextTrimming.None;
            note.VerticalAlignment = VerticalAlignment.Center;
            note.Margin = new Thickness(0, 0, 16, 0);
            time.Children.Add(note);

            var line = new DockPanel();
            var toggle = Kit.Named(Switch(g.Remind != null, on =>
            {
                // Turning the reminder on takes the time the clock shows, and turning it off
                // stores null. Either way Reminded is cleared and the data is saved at once.
                g.Remind = on ? clock.Text : null;
                g.Reminded = null;
                time.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
                if (on) Motion.Fade(time, 0, 1, 200);
                Store.Save();
            }), T.Get("reminder"));
            DockPanel.SetDock(toggle, Dock.Right);
            line.Children.Add(toggle);
            var name = Kit.Txt(T.Get("reminder"), 13, "Primary");
            name.VerticalAlignment = VerticalAlignment.Center;
            line.Children.Add(name);
            column.Children.Add(line);
            column.Children.Add(time);
            return column;
        }

        /// <summary>
        /// Shows a read-only summary of an archived goal with Restore and Delete. Restore moves the
        /// goal to the end of the active list and selects it. Delete removes it from the archive
        /// for good, with no confirmation, and saves.
        /// </summary>
        private void BuildArchived(Goal g, bool animate)
        {
            detail.Children.Clear();
            var panel = new DockPanel();
            var name = Kit.Txt(Logic.Title(g), 20, "Primary", FontWeights.SemiBold);
            name.Margin = new Thickness(24, 20, 48, 16);
            DockPanel.SetDock(name, Dock.Top);
            panel.Children.Add(name);

            var body = new StackPanel { Margin = new Thickness(24, 0, 22, 4) };
            var kind = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 16) };
            kind.Children.Add(Kit.Glyph(Kit.TypeIcon(g.Type), 13, "Secondary"));
            var kindLabel = Kit.Txt(T.Get(g.Type) + " · " + T.Get("archived"), 13, "Secondary");
            kindLabel.Margin = new Thickness(8, 0, 0, 0);
            kind.Children.Add(kindLabel);
            body.Children.Add(kind);
            if (Logic.Metric(g).HasValue)
                body.Children.Add(Labeled(T.Get("progress"), Progress(g)));
            var note = Kit.Txt(T.Get("archivedNote"), 12, "Tertiary");
            note.TextWrapping = TextWrapping.Wrap; note.TextTrimming = TextTrimming.None;
            note.Margin = new Thickness(0, 0, 0, 16);
            body.Children.Add(note);

            var actions = new DockPanel { LastChildFill = false, Height = 32 };
            var back = Kit.Btn("Pill", T.Get("restore"), () =>
            {
                Store.Data.Archive.Remove(g);
                Store.Data.Goals.Add(g);
                archivedSel = null; selected = g;
                Ui.GoalChanged(true); Rebuild(); Motion.Rise(detail);
            });
            Motion.Pressable(back);
            actions.Children.Add(back);
            var purge = Kit.Btn("Plain", Kit.Txt(T.Get("delete"), 13, "Danger"), () =>
            {
                Store.Data.Archive.Remove(g); archivedSel = null; Store.Save();
                Rebuild(); Motion.Rise(detail);
            });
            purge.Height = 28;
            AutomationProperties.SetName(purge, T.Get("delete"));
            DockPanel.SetDock(purge, Dock.Right);
            actions.Children.Add(purge);
            body.Children.Add(actions);
            panel.Children.Add(body);
            detail.Children.Add(panel);
            if (animate) Motion.Rise(panel);
        }

        /// <summary>
        /// Builds the progress card from a 30 point series. With fewer than 2 points it shows only
        /// a message. Otherwise it draws the chart and three figures: the change over the last 8
        /// points, the pace per day, and, for goals with a target, the day that pace would reach
        /// it.
        /// </summary>
        private FrameworkElement Progress(Goal g)
        {
            var column = new StackPanel();
            var series = Logic.Series(g, 30);
            var card = new Border { CornerRadius = new CornerRadius(10), Padding = new Thickness(12) };
            card.SetResourceReference(Border.BackgroundProperty, "FieldFill");
            if (series.Count < 2)
            {
                var empty = Kit.Txt(T.Get("progressEmpty"), 12, "Tertiary");
                empty.TextWrapping = TextWrapping.Wrap; empty.TextTrimming = TextTrimming.None;
                card.Child = empty;
                return card;
            }
            var caption = Kit.Txt(T.Get("last30"), 11, "Tertiary");
            caption.Margin = new Thickness(0, 0, 0, 8);
            column.Children.Add(caption);
            column.Children.Add(new Chart { Values = series, Height = 88 });

            // The plain reading of the 30 day history: what was gained last week, at what pace,
            // and if that pace holds, when the goal lands.
            var recent = Logic.Series(g, 8);
            // The week's change is the last of 8 values minus the first. A positive change gets a
            // "+", and a negative one keeps its own sign.
            double weekly = recent[recent.Count - 1] - recent[0];
            double? daily = Logic.DailyPace(g);
            var stats = new UniformGrid { Rows = 1, Margin = new Thickness(0, 12, 0, 0) };
            stats.Children.Add(Stat(T.Get("thisWeek"), (weekly > 0 ? "+" : "") + Logic.Number(weekly)));
            stats.Children.Add(Stat(T.Get("perDay"), Logic.Number(daily ?? 0)));
            // Only counter and timer goals (Target) and range goals (To) have a target; the other
            // types show no landing date.
            double? goal = g.Type == "counter" ? g.Target : g.Type == "timer" ? (double?)g.Target : g.Type == "range" ? (double?)g.To : null;
            if (goal != null)
            {
                double remaining = goal.Value - recent[recent.Count - 1];
                // A date is given only when the pace is non-zero and points the same way as the
                // remaining gap. Target 100, latest 70, pace 4 per day gives 30 / 4 = 7.5, rounded
                // up to 8 days from today. A range falling from 65 toward 60 at −0.5 per day gives
                // −5 / −0.5 = 10 days.
                bool headed = daily.HasValue && daily.Value != 0 && Math.Sign(daily.Value) == Math.Sign(remaining);
                // A goal at its target, or with a completion fraction of at least 1, counts as
                // reached. A pace of zero or in the wrong direction gives the "never" text.
                string landing = remaining == 0 || Logic.Fraction(g) >= 1 ? T.Get("reached")
                    : headed ? DateTime.Today.AddDays(Math.Ceiling(remaining / daily.Value)).ToString("d MMM yyyy", T.Culture)
                    : T.Get("never");
                stats.Children.Add(Stat(T.Get("atThisPace"), landing));
            }
            column.Children.Add(stats);
            card.Child = column;
            return card;
        }

        private static FrameworkElement Stat(string name, string value)
        {
            var column = new StackPanel();
            column.Children.Add(Kit.Txt(name, 11, "Tertiary"));
            var number = Kit.Txt(value, 15, "Primary", FontWeights.SemiBold);
            number.Margin = new Thickness(0, 2, 0, 0);
            column.Children.Add(number);
            return column;
        }

        // A date button backed by an in-house month calendar popup.
        private FrameworkElement DateButton(Goal g)
        {
            // The label shows the parsed deadline, or the no-deadline text when Deadline is
            // missing or unreadable. show is passed to Month so a pick updates it.
            var text = new TextBlock { Margin = new Thickness(8, 0, 0, 0) };
            Action show = () => { DateTime found; text.Text = Logic.ParseDate(g.Deadline, out found) ? found.ToString("d MMMM yyyy", T.Culture) : T.Get("noDeadline"); };
            show();
            var face = new StackPanel { Orientation = Orientation.Horizontal };
            face.Children.Add(Kit.Glyph(Kit.IconCalendar, 13));
            face.Children.Add(text);
            var open = Kit.Btn("Soft", face, null);
            open.HorizontalAlignment = HorizontalAlignment.Left;
            AutomationProperties.SetName(open, T.Get("deadline"));
            var popup = new Popup
            {
                PlacementTarget = open, Placement = PlacementMode.Bottom,
                StaysOpen = false, AllowsTransparency = true,
                // The shadow needs room to fade, so the calendar carries a margin
                // and is pulled back by it to line up with the button.
                HorizontalOffset = -16,
            };
            // Each opening builds a fresh month view for the deadline's month, or the current
            // month when there is none. Because StaysOpen is false, a click outside closes the
            // popup.
            open.Click += (s, e) =>
            {
                DateTime found;
                var start = Logic.ParseDate(g.Deadline, out found) ? found : DateTime.Today;
                popup.Child = Month(g, new DateTime(start.Year, start.Month, 1), popup, show, true);
                popup.IsOpen = true;
            };
            return open;
        }

        // One month: a bar with arrows, the weekday row, then the days.
        // Turning the month slides the days in from the direction of the change.
        // Sunday weeks start a day earlier by moving the last weekday to the front.
        private FrameworkElement Month(Goal g, DateTime month, Popup popup, Action show, bool animate, int slide = 0)
        {
            // The weekday string is read as seven characters starting on Monday. For a Sunday
            // start, the last character moves to the front: characters 6 onward, then characters 0
            // to 5.
            bool sunday = Store.Data.WeekStart == "sun";
            string days = T.Get("weekdays");
            if (sunday) days = days.Substring(6) + days.Substring(0, 6);
            DateTime found; bool has = Logic.ParseDate(g.Deadline, out found);
            // Picking stores the day, or null when clearing, reports the change, refreshes the
            // button label and closes the popup.
            Action<string> pick = value => { g.Deadline = value; Ui.GoalChanged(true); show(); popup.IsOpen = false; };
            // Turning replaces the popup's content with a new month view. The sign of the step
            // becomes the slide direction, so the next month's days come in from the right.
            Action<int> turn = months => popup.Child = Month(g, month.AddMonths(months), popup, show, false, months);

            var panel = new StackPanel { Width = 224 };

            // Arrows turn the month either way.
            var bar = new DockPanel { Margin = new Thickness(4, 0, 0, 4) };
            var forward = Kit.Named(Kit.Btn("Day", Kit.Glyph(Kit.IconNext, 10), () => turn(1)), T.Get("nextMonth"));
            var back = Kit.Named(Kit.Btn("Day", Kit.Glyph(Kit.IconPrev, 10), () => turn(-1)), T.Get("prevMonth"));
            DockPanel.SetDock(forward, Dock.Right); DockPanel.SetDock(back, Dock.Right);
            bar.Children.Add(forward); bar.Children.Add(back);
            var name = month.ToString("MMMM yyyy", T.Culture);
            // The first letter of the month name is upper-cased, since some cultures write month
            // names in lower case.
            var heading = Kit.Txt(char.ToUpper(name[0], T.Culture) + name.Substring(1), 13, "Primary", FontWeights.SemiBold);
            heading.VerticalAlignment = VerticalAlignment.Center;
            bar.Children.Add(heading);
            panel.Children.Add(bar);

            var weekdays = new UniformGrid { Columns = 7 };
            foreach (char day in days)
            {
                var label = Kit.Txt(day.ToString(), 11, "Tertiary", FontWeights.Medium);
                label.HorizontalAlignment = HorizontalAlignment.Center;
                label.Margin = new Thickness(0, 0, 0, 4);
                weekdays.Children.Add(label);
            }
            panel.Children.Add(weekdays);

            var grid = new UniformGrid { Columns = 7 };
            if (slide != 0)
            {
                var move = new TranslateTransform();
                grid.RenderTransform = move;
                Motion.Fade(grid, 0, 1, 160);
                // Days start offset by 22 units times the direction and spring back to 0 while
                // fading in.
                Motion.Spring("calendar.turn", slide * 22, 0, 0.3, 0.85, v => move.X = v);
            }
            // DayOfWeek counts Sunday as 0. For a Monday start, the blank count is (dow + 6) mod
            // 7, so a month starting on Wednesday (3) gets 2 blanks and one starting on Sunday
            // gets 6. For a Sunday start it is simply dow.
            for (int blank = 0; blank < (((int)month.DayOfWeek) + (sunday ? 0 : 6)) % 7; blank++)
                grid.Children.Add(new Border());
            for (int number = 1; number <= DateTime.DaysInMonth(month.Year, month.Month); number++)
            {
                var day = new DateTime(month.Year, month.Month, number);
                var cell = Kit.Btn("Day", number.ToString(), () => pick(Logic.Day(day)));
                // The chosen deadline gets the accent fill. Today gets accent text only when it is
                // not also the chosen day.
                if (has && day == found.Date)
                { cell.SetResourceReference(Control.BackgroundProperty, "Accent"); cell.Foreground = Brushes.White; cell.FontWeight = FontWeights.SemiBold; }
                else if (day == DateTime.Today)
                { cell.SetResourceReference(Control.ForegroundProperty, "Accent"); cell.FontWeight = FontWeights.Bold; }
                grid.Children.Add(cell);
            }
            panel.Children.Add(grid);

            var footer = new DockPanel { Margin = new Thickness(4, 8, 4, 0), LastChildFill = false };
            var today = Kit.Btn("Plain", Kit.Txt(T.Get("today"), 13, "Accent"), () => pick(Logic.Day(DateTime.Today)));
            today.Height = 28;
            AutomationProperties.SetName(today, T.Get("today"));
            footer.Children.Add(today);
            // Clear appears only when a deadline exists; it picks null.
            if (has)
            {
                var clear = Kit.Btn("Plain", Kit.Txt(T.Get("clear"), 13, "Secondary"), () => pick(null));
                clear.Height = 28;
                AutomationProperties.SetName(clear, T.Get("clear"));
                DockPanel.SetDock(clear, Dock.Right);
                footer.Children.Add(clear);
            }
            panel.Children.Add(footer);

            // The side and bottom margins leave room for the drop shadow to fade, and the popup's
            // −16 horizontal offset pulls the card back into line with the button.
            var card = new Grid { Margin = new Thickness(16, 4, 16, 28) };
            var shadow = new Border
            {
                CornerRadius = new CornerRadius(12),
                Effect = new DropShadowEffect
                {
                    BlurRadius = 20, ShadowDepth = 6, Direction = 270,
                    Opacity = 0.35, Color = Colors.Black,
                },
            };
            shadow.SetResourceReference(Border.BackgroundProperty, "MenuMaterial");
            var outline = new Border
            {
                CornerRadius = new CornerRadius(12), BorderThickness = new Thickness(1),
                Padding = new Thickness(10), Child = panel,
            };
            outline.SetResourceReference(Border.BorderBrushProperty, "Edge");
            card.Children.Add(shadow);
            card.Children.Add(outline);

            // The popup is never placed in the window's tree, so the font family is set on the
            // card directly.
            TextElement.SetFontFamily(card, Kit.Font);
            if (animate)
            {
                // Grows from the button it opens from, so it reads as opening rather than popping.
                var grow = Motion.Scalable(card);
                card.RenderTransformOrigin = new Point(0.2, 0);
                Motion.Fade(card, 0, 1, 120);
                Motion.Spring("calendar.scale", 0.95, 1, 0.25, 0.85, v => { grow.ScaleX = v; grow.ScaleY = v; });
            }
            return card;
        }

        /// <summary>
        /// Rebuilds all checklist rows from g.Items and focuses the row at index focus when it is 0
        /// or more. Ticking, removing, pressing Enter and adding all rebuild the rows. Plain typing
        /// only updates the item's text, so the focused box stays in place.
        /// </summary>
        private void BuildItems(StackPanel host, Goal g, int focus)
        {
            host.Children.Clear();
            // Each row: a tick box, the text, and a remove button on its right.
            for (int i = 0; i < g.Items.Count; i++)
            {
                // The loop index is copied so each row's remove and Enter handlers keep their own
                // position.
                int index = i;
                var item = g.Items[i];
                var row = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
                var remove = Kit.Named(Kit.Btn("Plain", Kit.Glyph(Kit.IconClose, 9, "Secondary"), () =>
                    { g.Items.RemoveAt(index); Ui.GoalChanged(true); BuildItems(host, g, -1); }), T.Get("remove"));
                remove.Width = 28; remove.Height = 28;
                DockPanel.SetDock(remove, Dock.Right);
                row.Children.Add(remove);
                // The tick box stands in for the word "done".
                var box = Kit.Check(item.Done, 18);
                // Ticking flips Done and redraws every row with no focus.
                var done = Kit.Btn("Plain", box, () => { item.Done = !item.Done; Ui.GoalChanged(true); BuildItems(host, g, -1); });
                done.Width = 28; done.Height = 28; done.Margin = new Thickness(0, 0, 4, 0);
                AutomationProperties.SetName(done, T.Get("tasksDone") + ": " + item.Text);
                row.Children.Add(done);

                var text = Words(item.Text, v => item.Text = v);
                text.KeyDown += (s, e) =>
                {
                    if (e.Key != Key.Return) return;
                    // Enter opens a new row right below this one.
                    g.Items.Insert(index + 1, new ChecklistItem());
                    // Enter inserts an empty item just after this one and focuses it. Pressing
                    // Enter on item 2 of 4 puts the new item at index 3.
                    BuildItems(host, g, index + 1);
                };
                row.Children.Add(text);
                host.Children.Add(row);
                // Posted at Input priority so the focus lands after the rebuilt row is in the
                // tree.
                if (i == focus) Dispatcher.BeginInvoke((Action)(() => text.Focus()), DispatcherPriority.Input);
            }
            var plus = new StackPanel { Orientation = Orientation.Horizontal };
            plus.Children.Add(Kit.Glyph(Kit.IconAdd, 11));
            plus.Children.Add(new TextBlock { Text = T.Get("addTask"), Margin = new Thickness(8, 0, 0, 0) });
            // Adding appends an empty item and focuses it, so typing can begin at once.
            var add = Kit.Btn("Soft", plus, () => { g.Items.Add(new ChecklistItem()); BuildItems(host, g, g.Items.Count - 1); });
            add.HorizontalAlignment = HorizontalAlignment.Left;
            AutomationProperties.SetName(add, T.Get("addTask"));
            Motion.Pressable(add);
            host.Children.Add(add);
        }

        /// <summary>
        /// Builds the footer of the goal detail. On the left is either the "showing" mark for the
        /// widget's goal or a button that makes this goal active. On the right is the archive and
        /// delete pair, where delete needs a second, confirming click.
        /// </summary>
        private FrameworkElement Actions(Goal g)
        {
            var row = new DockPanel { LastChildFill = false, Height = 32 };

            if (g == Store.Active)
            {
                var mark = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                mark.Children.Add(Kit.Glyph(Kit.IconCheck, 11, "Accent2"));
                var markLabel = Kit.Txt(T.Get("showing"), 13, "Secondary");
                markLabel.Margin = new Thickness(8, 0, 0, 0);
                mark.Children.Add(markLabel);
                row.Children.Add(mark);
            }
            else
            {
                // Making the goal active redraws the list to move the dot and the detail to swap
                // the button for the mark.
                var show = Kit.Btn("Pill", T.Get("showOnWidget"), () => { Ui.SetActive(g, 0); BuildList(); BuildDetail(false); });
                Motion.Pressable(show);
                row.Children.Add(show);
            }

            var right = new StackPanel { Orientation = Orientation.Horizontal };
            DockPanel.SetDock(right, Dock.Right);

            // Archive and delete share this slot; delete asks first.
            Action ask = null;
            // ask draws the initial archive and delete pair. It was declared first so the Cancel
            // button inside it can call ask again to restore the pair.
            ask = () =>
            {
                right.Children.Clear();
                var archive = Kit.Btn("Plain", Kit.Txt(T.Get("archive"), 13, "Secondary"), () =>
                {
                    // Archiving puts the goal at the front of the archive, clears the active id if
                    // this goal was active, falls back to Store.Active, and opens the archive
                    // section so the goal is visible there.
                    Store.Data.Goals.Remove(g);
                    Store.Data.Archive.Insert(0, g);
                    if (Store.Data.ActiveId == g.Id) Store.Data.ActiveId = null;
                    selected = Store.Active;
                    showArchive = true;
                    Ui.GoalChanged(true);
                    Rebuild(); Motion.Rise(detail);
                });
                archive.Height = 28; archive.Margin = new Thickness(0, 0, 18, 0);
                AutomationProperties.SetName(archive, T.Get("archive"));
                right.Children.Add(archive);
                var trash = Kit.Btn("Plain", Kit.Txt(T.Get("delete"), 13, "Danger"), null);
                trash.Height = 28;
                AutomationProperties.SetName(trash, T.Get("delete"));
                trash.Click += (s, e) =>
                {
                    // The first click on Delete swaps the pair for a question with Cancel and a
                    // danger-coloured Delete, and fades them in.
                    right.Children.Clear();
                    var sure = Kit.Txt(T.Get("confirmDelete"), 13, "Secondary");
                    sure.VerticalAlignment = VerticalAlignment.Center; sure.Margin = new Thickness(0, 0, 12, 0);
                    right.Children.Add(sure);
                    var no = Kit.Btn("Soft", T.Get("cancel"), ask);
                    no.Margin = new Thickness(0, 0, 8, 0);
                    right.Children.Add(no);
                    var yes = Kit.Btn("Pill", T.Get("delete"), () =>
                    {
                        // The confirmed delete removes the goal from the active list only, clears
                        // the active id if it pointed here, and lets the selection fall back to
                        // Store.Active.
                        Store.Data.Goals.Remove(g);
                        if (Store.Data.ActiveId == g.Id) Store.Data.ActiveId = null;
                        selected = Store.Active;
                        Ui.GoalChanged(true);
                        BuildList(); BuildDetail(true);
                    });
                    yes.SetResourceReference(Control.BackgroundProperty, "Danger");
                    right.Children.Add(yes);
                    Motion.Fade(right, 0, 1, 160);
                };
                right.Children.Add(trash);
            };
            // Draws the initial pair once when the footer is built.
            ask();
            row.Children.Add(right);
            return row;
        }
    }
}
