using System;
using System.Threading;
using System.Windows.Forms;

namespace CynoVik.Client
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            // UI-thread exceptions are logged instead of showing the default WinForms error
            // dialog.
            Application.ThreadException += delegate(object sender, ThreadExceptionEventArgs e) { CrashLog.Write(e.Exception); };
            Application.Run(new CynoVikForm());
        }
    }
}
