using System.Reflection;
using Microsoft.Win32;

namespace Aim
{
    /// <summary>"Open at login": the Run value "Aim" under HKCU, holding the quoted path of the exe.</summary>
    internal static class AutoStart
    {
        const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";

        public static bool Enabled
        {
            get
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Run))
                    return key != null && key.GetValue("Aim") != null;
            }
            set
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Run))
                {
                    if (value) key.SetValue("Aim", "\"" + Assembly.GetExecutingAssembly().Location + "\"");
                    else key.DeleteValue("Aim", false);
                }
            }
        }
    }
}
