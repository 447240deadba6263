using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace Aim
{
    /// <summary>Asks the update server whether there is a newer version, and installs it.
    /// The server answers GET latest with its newest version, and serves Aim-&lt;version&gt;.exe.</summary>
    internal static class Updater
    {
        /// <summary>The newer version the server named, or null.</summary>
        public static string Latest;

        /// <summary>True while an update downloads and starts.</summary>
        public static bool Busy;

        // AIM_UPDATES points runs and tests at another server, as AIM_DATA does for the data file.
        static string Server
        {
            get
            {
                string s = Environment.GetEnvironmentVariable("AIM_UPDATES");
                return (string.IsNullOrEmpty(s) ? "https://updates.example/" : s).TrimEnd('/') + "/";
            }
        }

        /// <summary>Asks off the window's thread; a newer version is then announced on it.
        /// A failure is logged and changes nothing.</summary>
        public static Task Check()
        {
            SynchronizationContext window = SynchronizationContext.Current;
            return Task.Run(() =>
            {
                try
                {
                    string newest;
                    using (WebClient web = new WebClient()) newest = web.DownloadString(Server + "latest").Trim();
                    if (new Version(newest) <= Assembly.GetExecutingAssembly().GetName().Version) return;
                    Latest = newest;
                    if (window != null) window.Post(state => Announce(), null);
                }
                catch (Exception error) { Store.Log(error); }
            });
        }

        static void Announce()
        {
            Ui.Card.Hint(T.Get("updateReady", Latest), 5);
            if (Ui.Editor != null) Ui.Editor.Rebuild();
        }

        /// <summary>Downloads the installer of Latest, starts it and quits; on failure the
        /// download page opens instead.</summary>
        public static void Install()
        {
            if (Latest == null || Busy) return;
            Busy = true;
            if (Ui.Editor != null) Ui.Editor.Rebuild();
            string installer = "Aim-" + Latest + ".exe", file = Path.Combine(Path.GetTempPath(), installer);
            WebClient web = new WebClient();
            web.DownloadFileCompleted += (s, e) =>
            {
                web.Dispose();
                try
                {
                    if (e.Error != null) throw e.Error;
                    Process.Start(file);
                    Ui.Card.Close();
                }
                catch (Exception error)
                {
                    Store.Log(error);
                    Busy = false;
                    try { Process.Start(Server); } catch { }
                    Ui.Card.Hint(T.Get("updateFailed"), 5);
                    if (Ui.Editor != null) Ui.Editor.Rebuild();
                }
            };
            web.DownloadFileAsync(new Uri(Server + installer), file);
        }
    }
}
