using System;
using System.IO;
using Aim;
using Xunit;

// Store reads AIM_DATA and Updater AIM_UPDATES: one process-wide setting, so one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Aim.Tests
{
    static class Data
    {
        // Writes a data file (single quotes stand for double ones), points Store at it and loads it.
        public static AppData Load(string json)
        {
            string file = Path.Combine(Path.GetTempPath(), "aim-" + Guid.NewGuid().ToString("N"), "data.json");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, json.Replace('\'', '"'));
            Environment.SetEnvironmentVariable("AIM_DATA", file);
            Store.Data = null;
            Store.Load();
            return Store.Data;
        }

        public static Goal Goal(string fields)
        {
            return Load("{'Goals':[{" + fields + "}]}").Goals[0];
        }

        // The day key this many days from today.
        public static string Day(int offset)
        {
            return Logic.Day(DateTime.Today.AddDays(offset));
        }
    }
}
