/*
 * Holds the app's persisted state as plain field classes and stores it as JSON through
 * JavaScriptSerializer. AppData is the root: it holds the settings plus the Goals and Archive
 * lists, and each Goal keeps a History of Entry records. Store keeps the one shared AppData in
 * Data. Load must run before Active or Save is used, and it fills in null lists and ids so later
 * code can rely on them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace Aim
{
    public class ChecklistItem
    {
        public string Text = "";
        public bool Done;
    }

    /// <summary>
    /// One class carries the fields for every goal kind, with Type defaulting to "counter". Fields
    /// are matched to JSON by name, so renaming one loses its saved value on the next load.
    /// </summary>
    public class Goal
    {
        public string Id;
        public string Type = "counter";
        public string Title = "";
        public int Current;
        public int Target = 10;
        public string Label = "";

        public bool HasSecond;
        public int SecondTarget = 10;
        public string SecondLabel = "";
        public int SecondCurrent;

        public string Start;
        public double Seconds;
        public string RunningSince;

        public List<ChecklistItem> Items = new List<ChecklistItem>();
        public List<string> Days = new List<string>();
        public string Deadline;

        public double From;
        public double To = 10;
        public double Value;
        public string Unit = "";
        public string Remind;
        public string Reminded;

        public List<Entry> History = new List<Entry>();
    }

    public class Entry
    {
        public string D;
        public double V;
    }

    public class AppData
    {
        public string Language = "en";
        public string Theme = "auto";
        public string Size = "medium";
        public string Accent = "blue";

        /// <summary>
        /// Nullable, so a missing saved position is told apart from a real 0.
        /// </summary>
        public double? Left;
        public double? Top;
        public bool GameMode;
        public bool GameModeSeen;
        public bool ReduceMotion;

        public double Transparency = 0.1;
        public bool Shadow = true;
        public bool OnTop = true;
        public double IdleOpacity = 1.0;
        public int Rotate;

        public bool Details = true;
        public bool Celebrate = true;
        public bool Sound;
        public bool LockPosition;
        public bool Hotkey;
        public string WeekStart = "mon";
        public bool CheckUpdates = true;

        public bool Welcomed;
        public string ActiveId;
        public List<Goal> Goals = new List<Goal>();

        public List<Goal> Archive = new List<Goal>();
    }

    /// <summary>Reads and writes %AppData%\Aim\data.json.</summary>
    internal static class Store
    {
        static string DataFile
        {
            get
            {
                // A non-empty AIM_DATA variable overrides the default path. The property is
                // re-evaluated on each access, so Log, Load and Save all follow it.
                string f = Environment.GetEnvironmentVariable("AIM_DATA");
                if (!string.IsNullOrEmpty(f)) return f;
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Aim", "data.json");
            }
        }

        public static AppData Data;

        public static Goal Active
        {
            get
            {
                // Falls back to the first goal when ActiveId is null or matches nothing, and
                // yields null when there are no goals.
                return Data.Goals.FirstOrDefault(g => g.Id == Data.ActiveId)
                       ?? Data.Goals.FirstOrDefault();
            }
        }

        public static string DataPath { get { return DataFile; } }

        public static string NewId()
        {
            // The "N" format gives 32 hex digits without hyphens, and only the first 8 are kept.
            return Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        /// <summary>Writes an exception to error.log beside the data file, for
        /// postmortems. Never throws — losing a log line is better than losing
        /// the app because of a logging failure.</summary>
        public static void Log(Exception ex)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(DataFile));
                string log = Path.Combine(Path.GetDirectoryName(DataFile), "error.log");
                File.AppendAllText(log, DateTime.Now.ToString("s") + "  " + ex + Environment.NewLine + Environment.NewLine);
            }
            catch { }
        }

        public static void Load()
        {
            var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            try
            {
                // A missing file leaves Data as it was; on first start that is null, and null is
                // replaced by defaults below.
                if (File.Exists(DataFile))
                    Data = ser.Deserialize<AppData>(File.ReadAllText(DataFile));
            }
            catch (Exception ex)
            {
                // Keep the unreadable file beside the one the next save writes.
                Log(ex);
                // Overwrites any earlier .broken copy, because the next Save will overwrite
                // data.json itself.
                try { File.Copy(DataFile, DataFile + ".broken", true); }
                catch (Exception copyError) { Log(copyError); }
            }

            if (Data == null) Data = new AppData();
            // Explicit nulls in the JSON override the field initializers, so the lists are
            // restored before any goal is used.
            if (Data.Goals == null) Data.Goals = new List<Goal>();
            foreach (Goal g in Data.Goals)
            {
                if (g.Id == null) g.Id = NewId();
                if (g.Items == null) g.Items = new List<ChecklistItem>();
                if (g.Days == null) g.Days = new List<string>();
                if (g.History == null) g.History = new List<Entry>();
                // Runs after the nulls are replaced, so Logic.Record receives non-null Items, Days
                // and History.
                Logic.Record(g);
            }
        }

        public static void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(DataFile));
                string tmp = DataFile + ".tmp";
                File.WriteAllText(tmp, new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(Data));
                // Writing the .tmp file first means a failed write leaves the previous data.json
                // intact. File.Replace swaps the new file in, and Move covers the first save, when
                // no file exists yet.
                if (File.Exists(DataFile)) File.Replace(tmp, DataFile, null);
                else File.Move(tmp, DataFile);
            }
            catch (Exception ex) { Log(ex); }
        }
    }
}
