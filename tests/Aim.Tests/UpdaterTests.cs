/*
 * Tests the update check against a local Python stub and the open-at-login switch. CheckAgainst
 * puts one installer file in a fresh temp folder and starts the stub on it. It passes the stub's
 * first output line to the updater through AIM_UPDATES, resets Data and Updater.Latest, runs Check
 * on a pool thread, and returns Latest.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Win32;
using Xunit;

namespace Aim.Tests
{
    public class UpdaterTests
    {
        // Runs the check against stubs/updates.py serving a folder that holds this installer;
        // with down, the server has stopped before the check. The check runs off the test's
        // thread, as from a thread without a window.
        static string CheckAgainst(string installer, bool down = false)
        {
            string folder = Path.Combine(Path.GetTempPath(), "aim-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, installer), "installer");
            Process server = Process.Start(new ProcessStartInfo("python3",
                "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "updates.py") + "\" \"" + folder + "\" 0")
            { UseShellExecute = false, RedirectStandardOutput = true });
            try
            {
                // ReadLine blocks until the stub prints its first line, so the check cannot start
                // before the server has reported it.
                Environment.SetEnvironmentVariable("AIM_UPDATES", server.StandardOutput.ReadLine());
                if (down)
                {
                    server.Kill();
                    server.WaitForExit();
                }
                Data.Load("{}");
                // Cleared so that a value left by an earlier test cannot pass as this check's
                // result.
                Updater.Latest = null;
                Task.Run(() => Updater.Check()).Wait();
                return Updater.Latest;
            }
            finally
            {
                // Runs even if the check throws; in the down case the server has already exited.
                if (!server.HasExited) server.Kill();
            }
        }

        [Fact]
        public void NewerVersionIsReady()
        {
            Assert.Equal("1.1", CheckAgainst("Aim-1.1.exe"));
        }

        [Fact]
        public void SameVersionIsNothing()
        {
            Assert.Null(CheckAgainst("Aim-1.0.0.0.exe"));
        }

        [Fact]
        public void ServerDownIsNothing()
        {
            Assert.Null(CheckAgainst("Aim-1.1.exe", true));
        }

        [Fact]
        public void OpenAtLoginSetsAndClearsTheRunValue()
        {
            AutoStart.Enabled = true;
            Assert.True(AutoStart.Enabled);
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                Assert.EndsWith("Aim.exe\"", (string)run.GetValue("Aim"));
            // Turned off again so the test does not leave auto-start set for the user.
            AutoStart.Enabled = false;
            Assert.False(AutoStart.Enabled);
        }
    }
}
