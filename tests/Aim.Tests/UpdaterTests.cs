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
        // Starts stubs/updates.py over a folder holding these installers; returns its address.
        static Process Serve(string installer, out string address)
        {
            string folder = Path.Combine(Path.GetTempPath(), "aim-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, installer), "installer");
            Process server = Process.Start(new ProcessStartInfo("python3",
                "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "updates.py") + "\" \"" + folder + "\" 0")
            { UseShellExecute = false, RedirectStandardOutput = true });
            address = server.StandardOutput.ReadLine();
            Environment.SetEnvironmentVariable("AIM_UPDATES", address);
            return server;
        }

        // Off the test's thread, as from a thread without a window.
        static string Check()
        {
            Data.Load("{}");
            Updater.Latest = null;
            Task.Run(() => Updater.Check()).Wait();
            return Updater.Latest;
        }

        [Fact]
        public void NewerVersionIsReady()
        {
            string address;
            using (Process server = Serve("Aim-1.1.exe", out address))
            {
                Assert.Equal("1.1", Check());
                server.Kill();
            }
        }

        [Fact]
        public void SameVersionOrNoServerIsNothing()
        {
            string address;
            using (Process server = Serve("Aim-1.0.exe", out address))
            {
                Assert.Null(Check());
                server.Kill();
                server.WaitForExit();
            }
            Assert.Null(Check());
        }

        [Fact]
        public void OpenAtLoginSetsAndClearsTheRunValue()
        {
            AutoStart.Enabled = true;
            Assert.True(AutoStart.Enabled);
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                Assert.EndsWith("Aim.exe\"", (string)run.GetValue("Aim"));
            AutoStart.Enabled = false;
            Assert.False(AutoStart.Enabled);
        }
    }
}
