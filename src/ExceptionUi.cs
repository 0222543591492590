using System;
using System.Windows;

namespace CynoVik.Client
{
    // Logs an exception and tells the user in a message box; runs on the UI thread.
    internal static class ExceptionUi
    {
        public static void Show(Exception ex, string message)
        {
            CrashLog.Write(ex);
            MessageBox.Show(message + (ex == null ? "" : Environment.NewLine + Environment.NewLine + ex.Message), ClientFlavor.WindowTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        public static void ShowControlParseFailed(Exception ex)
        {
            Show(ex, "A message from the CynoVik server could not be read.");
        }

        public static void ShowServerViewParseFailed(Exception ex, string type)
        {
            Show(ex, "The network view from the CynoVik server (" + type + ") could not be read.");
        }
    }
}
