using System;
using System.Windows;

namespace Aim
{
    internal static class Program
    {
        [STAThread]
        static void Main()
        {
            // One taskbar identity for the card and its windows.
            Native.SetCurrentProcessExplicitAppUserModelID("Aim");
            Application app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
            Store.Load();
            Ui.Start(app);
        }
    }
}
