/*
 * Main either runs the layout smoke tests and exits with their result, or starts the WPF
 * application with the main window. Before the window runs, unhandled exceptions from any thread
 * and from the UI dispatcher are sent to the crash log. The window constructor loads the config
 * first, because the log switch, the API client and the saved bounds all read it. It then builds
 * the UI, timers and mobile remote server, and leaves login, overlays, account loading and the
 * launch link to the Loaded event.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;

namespace CynoVik.Client
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            // The smoke tests return before any handler or Application exists, and their result
            // becomes the exit code.
            if (Array.IndexOf(args, "--layout-smoke-test") >= 0) return CynoVikWpfWindow.RunLayoutSmokeTests();
            AppDomain.CurrentDomain.UnhandledException += (s, e) => CrashLog.Write(e.ExceptionObject as Exception);
            Application app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
            // Marking the exception handled keeps the application running after a UI-thread
            // failure instead of ending it.
            app.DispatcherUnhandledException += (s, e) => { CrashLog.Write(e.Exception); e.Handled = true; };
            // Array.Find gives null when no argument starts with the cynovik: scheme, and the
            // window receives that null.
            string launchUri = Array.Find(args, a => a.StartsWith("cynovik:", StringComparison.OrdinalIgnoreCase));
            return app.Run(new CynoVikWpfWindow(launchUri));
        }
    }

    internal sealed partial class CynoVikWpfWindow : Window
    {
        /// <summary>
        /// The window draws its own chrome: no system frame, resizing through the hit-test edges
        /// in WndProc. A saved session is restored once the window is shown, and a cynovik: launch
        /// link from the command line is resolved after that.
        /// </summary>
        public CynoVikWpfWindow(string launchUri)
        {
            config = ClientConfig.Load();
            CrashLog.RuntimeLogsEnabled = config.GenerateRuntimeLogs;
            api = new CynoVikApi(config.BackendUrl, config.SessionToken);
            ApplyBackend(false);
            Title = ClientFlavor.WindowTitle;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.CanResize;
            MinWidth = 900;
            MinHeight = 640;
            ApplySavedWindowBounds();
            BuildUi();
            CreateTimers();
            StartMobileRemoteServer();
            SourceInitialized += OnSourceInitialized;
            Closing += OnWindowClosing;
            Closed += OnWindowClosed;
            SizeChanged += OnWindowSizeChanged;
            LocationChanged += OnWindowMoved;
            Loaded += delegate
            {
                ShowLogin();
                EnsureOverlayWindows();
                ApplyStreamerOverlayServer();
                // An empty saved token skips the silent account load, so only the login view
                // shows.
                if (config.SessionToken.Length > 0) TryLoadAccount(true);
                QueueLaunchUri(launchUri);
            };
        }

        [DllImport("user32.dll")]
        private static extern uint GetDpiForWindow(IntPtr hwnd);
    }
}
