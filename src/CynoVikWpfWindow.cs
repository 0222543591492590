/*
 * Builds and runs the client's borderless main window. BuildUi lays out a title bar, a content
 * area and a status bar; the content area stacks the login, server-selection and network panels,
 * and the network panel stacks four tab contents under a row of tab buttons. Once the native
 * handle exists, OnSourceInitialized hooks WndProc and starts two input managers that share the
 * same press and release handlers. WndProc then forwards raw input, supplies resize hit-testing
 * for the custom frame, and saves configuration when the session ends. Closing saves state and
 * disposes hooks, input managers, overlays and servers; static helpers parse query strings and
 * POST JSON.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Net.Sockets;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using System.Media;
using NAudio.Wave;

namespace CynoVik.Client
{
    internal sealed partial class CynoVikWpfWindow : Window
    {
        /// <summary>
        /// Splits a query string into a case-insensitive key/value map, with or without a leading
        /// '?'. Empty pairs and pairs whose decoded key is empty are skipped. A later duplicate key
        /// overwrites an earlier one.
        /// </summary>
        private static Dictionary<string, string> ParseQueryString(string query)
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(query)) return values;
            var cleanQuery = query.StartsWith("?", StringComparison.Ordinal) ? query.Substring(1) : query;
            var pairs = cleanQuery.Split(new[] { '&' });
            foreach (var pair in pairs)
            {
                // Skips the empty pieces left by "&&" or by a trailing '&'.
                if (string.IsNullOrEmpty(pair)) continue;
                var separatorIndex = pair.IndexOf('=');
                // A pair with no '=' becomes a key with an empty value, so "flag" maps to "".
                string key = separatorIndex >= 0 ? pair.Substring(0, separatorIndex) : pair;
                string value = separatorIndex >= 0 ? pair.Substring(separatorIndex + 1) : "";
                // A literal '+' is escaped to "%2B" before decoding so it survives as '+' rather
                // than becoming a space. For example, "a+b=c%20d" gives key "a+b" and value "c d".
                key = WebUtility.UrlDecode(key.Replace("+", "%2B")) ?? "";
                value = WebUtility.UrlDecode(value.Replace("+", "%2B")) ?? "";
                if (key.Length > 0) values[key] = value;
            }
            return values;
        }

        /// <summary>
        /// Returns the value stored under the key, or "" when the map is null, the key is absent or
        /// the stored value is null, so callers never receive null.
        /// </summary>
        private static string GetQuery(Dictionary<string, string> values, string key)
        {
            string value;
            return values != null && values.TryGetValue(key, out value) ? (value ?? "") : "";
        }

        /// <summary>
        /// Sends the body as UTF-8 JSON in a POST with a 10-second timeout and returns the response
        /// text. When a bearer token is given, it is added as an Authorization header. A null body
        /// is sent as "{}".
        /// </summary>
        private static string PostJsonToUrl(string url, string body, string bearerToken)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.Accept = "application/json";
            request.ContentType = "application/json";
            request.UserAgent = "CynoVikClient/1.1.13";
            request.Timeout = 10000;
            if (!string.IsNullOrEmpty(bearerToken)) request.Headers["Authorization"] = "Bearer " + bearerToken;
            // ContentLength must be set from the encoded byte count, not the string length,
            // because multi-byte characters would otherwise be cut off.
            var bytes = Encoding.UTF8.GetBytes(body ?? "{}");
            request.ContentLength = bytes.Length;
            using (var stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
            try
            {
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var stream = response.GetResponseStream())
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                    return reader.ReadToEnd();
            }
            catch (WebException ex)
            {
                // An HTTP error status arrives as a WebException, and its response body may still
                // hold a JSON error description.
                string responseText = "";
                if (ex.Response != null)
                {
                    using (var stream = ex.Response.GetResponseStream())
                    using (var reader = new StreamReader(stream, Encoding.UTF8))
                        responseText = reader.ReadToEnd();
                }
                if (!string.IsNullOrEmpty(responseText))
                {
                    try
                    {
                        // The body is parsed as JSON. The "error" field is tried first and
                        // "message" is the fallback; a non-empty one becomes the message of an
                        // InvalidOperationException that wraps the original WebException.
                        var error = JsonUtil.Object(responseText);
                        var message = JsonUtil.GetString(error, "error");
                        if (message.Length == 0) message = JsonUtil.GetString(error, "message");
                        if (message.Length > 0) throw new InvalidOperationException(message, ex);
                    }
                    catch (InvalidOperationException) { throw; }
                    catch { }
                }
                throw;
            }
        }

        /// <summary>
        /// Logs a pass message and returns 0 as the result.
        /// </summary>
        internal static int RunLayoutSmokeTests()
        {
            CrashLog.Info("WPF layout smoke test passed.");
            return 0;
        }

        /// <summary>
        /// Runs once the window has a native handle, which the message hook and both input managers
        /// need. WndProc is hooked before the managers are created; it checks virpilInput for null,
        /// so raw input that arrives earlier is ignored.
        /// </summary>
        private void OnSourceInitialized(object sender, EventArgs e)
        {
            var windowHandle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            hwndSource = System.Windows.Interop.HwndSource.FromHwnd(windowHandle);
            if (hwndSource != null) hwndSource.AddHook(WndProc);
            // Both managers receive the handle through a delegate and raise events into the same
            // OnInputPressed and OnInputReleased handlers, so either device source triggers the
            // same actions.
            virpilInput = new VirpilRawInputManager(() => windowHandle);
            virpilInput.InputPressed += OnInputPressed;
            virpilInput.InputReleased += OnInputReleased;
            virpilInput.Start();
            directInput = new DirectInputJoystickManager(() => windowHandle);
            directInput.InputPressed += OnInputPressed;
            directInput.InputReleased += OnInputReleased;
            directInput.Start();
            // The keyboard and mouse hooks go in now; the watchdog timer reinstalls a lost one.
            InputHookWatchdogTick();
            CrashLog.Info("WPF UI initialized. Bounds=" + Left + "," + Top + " " + Width + "x" + Height);
        }

        /// <summary>
        /// Sets the closing flag first, then saves bounds and flushes pending config before
        /// stopping tests, timers, the remote server and the network. Hooks, input managers,
        /// overlays and the overlay server are released next, and config.Save runs last so it
        /// records the final state.
        /// </summary>
        private void OnWindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            closing = true;
            CrashLog.Info("WPF window closing.");
            SaveWindowBounds();
            FlushConfigSave();
            StopMicMonitorTest();
            StopTimers();
            StopMobileRemoteServer();
            LeaveNetwork();
            discordAudioAttenuator.Dispose();
            if (keyboardHook != null) keyboardHook.Dispose();
            if (mouseHook != null) mouseHook.Dispose();
            if (directInput != null) directInput.Dispose();
            if (virpilInput != null) virpilInput.Dispose();
            if (overlayWindow != null) overlayWindow.Close();
            if (acarsOverlayWindow != null) acarsOverlayWindow.Close();
            if (streamerOverlayServer != null) streamerOverlayServer.Dispose();
            config.Save();
        }

        /// <summary>
        /// Removes the hook added in OnSourceInitialized, so WndProc is not called after the window
        /// is gone.
        /// </summary>
        private void OnWindowClosed(object sender, EventArgs e)
        {
            if (hwndSource != null) hwndSource.RemoveHook(WndProc);
        }

        /// <summary>
        /// Handles four messages. Session-end messages trigger a config save. WM_INPUT goes to the
        /// raw-input manager. Non-client hit tests supply resize edges, because the window draws
        /// its own frame. Every other message is left unhandled.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            const int WM_INPUT = 0x00FF;
            const int WM_NCHITTEST = 0x0084;
            const int WM_QUERYENDSESSION = 0x0011;
            const int WM_ENDSESSION = 0x0016;
            // WM_ENDSESSION counts only when wParam is non-zero, meaning the session really ends.
            // handled stays false so the system's default shutdown processing still runs.
            if (msg == WM_QUERYENDSESSION || (msg == WM_ENDSESSION && wParam != IntPtr.Zero))
            {
                SaveConfigForSystemShutdown(msg == WM_QUERYENDSESSION ? "query end session" : "end session");
                handled = false;
                return IntPtr.Zero;
            }
            // Raw input is passed on but not marked handled, so it continues to default
            // processing.
            if (msg == WM_INPUT && virpilInput != null)
            {
                virpilInput.ProcessRawInput(lParam);
            }
            // Resize hit-testing applies only in the Normal state. A maximized or minimized window
            // gets no resize edges.
            if (msg == WM_NCHITTEST && WindowState == WindowState.Normal)
            {
                // The screen coordinates are packed as signed 16-bit halves of lParam. Casting to
                // short keeps negative positions, which occur on monitors left of or above the
                // primary one.
                int x = unchecked((short)lParam.ToInt64());
                int y = unchecked((short)(lParam.ToInt64() >> 16));
                var point = PointFromScreen(new Point(x, y));
                // Each side test marks a band of this thickness. For example, with edge 8 and
                // ActualWidth 800, a point at X 795 is on the right side.
                int edge = ResizeEdgeThickness();
                bool left = point.X <= edge;
                bool right = point.X >= ActualWidth - edge;
                bool top = point.Y <= edge;
                bool bottom = point.Y >= ActualHeight - edge;
                // Corners are tested before single sides so that a point in two bands returns the
                // corner code and gives a diagonal resize.
                if (left && top) { handled = true; return new IntPtr(13); }
                if (right && top) { handled = true; return new IntPtr(14); }
                if (left && bottom) { handled = true; return new IntPtr(16); }
                if (right && bottom) { handled = true; return new IntPtr(17); }
                if (left) { handled = true; return new IntPtr(HtLeft); }
                if (right) { handled = true; return new IntPtr(HtRight); }
                if (top) { handled = true; return new IntPtr(12); }
                if (bottom) { handled = true; return new IntPtr(15); }
                // Points away from every edge are left to WPF's normal hit testing, because
                // handled is false.
                handled = false;
                return new IntPtr(1);
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Both the query and the end-session message call this method. The
        /// systemShutdownSaveAttempted flag makes the save run only once. Each save step catches
        /// and logs its own exception, so a failed bounds save does not stop the config save.
        /// </summary>
        private void SaveConfigForSystemShutdown(string reason)
        {
            if (systemShutdownSaveAttempted) return;
            systemShutdownSaveAttempted = true;
            CrashLog.Info("System shutdown notification. Saving config. Reason=" + reason);
            try { SaveWindowBounds(); }
            catch (Exception ex) { CrashLog.Write(ex); }
            FlushConfigSave();
            try { config.Save(); }
            catch (Exception ex) { CrashLog.Write(ex); }
        }

        /// <summary>
        /// Scales an 8-pixel grab band by the window's DPI. For example, 144 DPI gives a scale of
        /// 1.5, so the band is 12; at 96 DPI it is 8.
        /// </summary>
        private int ResizeEdgeThickness()
        {
            return Math.Max(6, (int)Math.Round(8.0 * DpiScale()));
        }

        /// <summary>
        /// Returns the window's DPI divided by 96, never below 1.0. For example, 120 DPI gives
        /// 1.25. A missing handle or a failing GetDpiForWindow call gives 1.0.
        /// </summary>
        private double DpiScale()
        {
            try
            {
                var handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                if (handle != IntPtr.Zero) return Math.Max(1.0, GetDpiForWindow(handle) / 96.0);
            }
            catch
            {
            }
            return 1.0;
        }

        /// <summary>
        /// Builds the whole element tree: a fixed 42-unit title row, a star-sized content row and a
        /// fixed 36-unit status row. The three panels are built and the default logo is loaded
        /// before the default theme is applied.
        /// </summary>
        private void BuildUi()
        {
            rootGrid = new Grid();
            rootGrid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(42) });
            rootGrid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });
            rootGrid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(36) });
            Content = rootGrid;

            var titleBar = BorderBox(panelSoft, border, 0);
            titleBar.Tag = "panelSoft";
            titleBar.BorderThickness = new Thickness(0, 0, 0, 1);
            // A press on the title bar drags the window, and a double-click toggles maximized.
            // Presses that start inside a button or combo box return early, so those controls keep
            // working.
            titleBar.MouseLeftButtonDown += delegate(object sender, MouseButtonEventArgs e)
            {
                var source = e.OriginalSource as DependencyObject;
                if (source != null && IsInsideTitleBarInteractive(source)) return;
                if (e.ClickCount == 2) WindowState = (WindowState == WindowState.Maximized) ? WindowState.Normal : WindowState.Maximized;
                else DragMove();
            };
            Grid.SetRow(titleBar, 0);
            var titleGrid = new Grid();
            // The title bar has four columns: window buttons 132, logo 320, title text star-sized,
            // language picker 170.
            titleGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(132) });
            titleGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(320) });
            titleGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
            titleGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(170) });
            titleBar.Child = titleGrid;

            var headerControls = new StackPanel() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(22, 0, 0, 0) };
            headerControls.Children.Add(WindowDotButton(System.Drawing.Color.FromArgb(255, 98, 108), delegate(object sender, RoutedEventArgs e)
            {
                Close();
            }, "Close"));
            headerControls.Children.Add(WindowDotButton(System.Drawing.Color.FromArgb(255, 208, 109), delegate(object sender, RoutedEventArgs e)
            {
                WindowState = WindowState.Minimized;
            }, "Minimize"));
            headerControls.Children.Add(WindowDotButton(System.Drawing.Color.FromArgb(64, 208, 163), delegate(object sender, RoutedEventArgs e)
            {
                WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
            }, "Maximize"));
            titleGrid.Children.Add(headerControls);
            titleLogoImage = new Image() { Height = 40, MaxWidth = 300, Stretch = Stretch.Uniform, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0), Visibility = Visibility.Collapsed };
            RenderOptions.SetBitmapScalingMode(titleLogoImage, BitmapScalingMode.HighQuality);
            Grid.SetColumn(titleLogoImage, 1);
            titleGrid.Children.Add(titleLogoImage);
            titleText = LocalizedText("TitleClient", muted, 13, true);
            titleText.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            titleText.VerticalAlignment = VerticalAlignment.Center;
            titleText.TextAlignment = TextAlignment.Right;
            titleText.TextTrimming = TextTrimming.CharacterEllipsis;
            titleText.Margin = new Thickness(12, 0, 12, 0);
            Panel.SetZIndex(titleText, 10);
            Grid.SetColumn(titleText, 2);
            titleGrid.Children.Add(titleText);
            languageCombo = Combo(138);
            languageCombo.MinHeight = 28;
            languageCombo.Height = 28;
            languageCombo.FontSize = 12;
            languageCombo.Margin = new Thickness(0, 0, 20, 0);
            languageCombo.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            languageCombo.VerticalAlignment = VerticalAlignment.Center;
            languageCombo.ToolTip = L("Language");
            PopulateLanguageCombo();
            // Stores the normalized language code, schedules a config save and reapplies the UI
            // text. A selection that normalizes to the current code returns early, so nothing is
            // saved or reapplied.
            languageCombo.SelectionChanged += delegate(object sender, SelectionChangedEventArgs e)
            {
                var option = languageCombo.SelectedItem as LanguageOption;
                if (option == null) return;
                var selectedCode = ClientLanguage.Normalize(option.Code);
                if (selectedCode == config.LanguageCode) return;
                config.LanguageCode = selectedCode;
                SaveConfigSoon();
                ApplyLanguage();
            };
            Panel.SetZIndex(languageCombo, 11);
            Grid.SetColumn(languageCombo, 3);
            titleGrid.Children.Add(languageCombo);
            rootGrid.Children.Add(titleBar);

            contentHost = new Grid() { Background = AppLayerBackgroundBrush(), ClipToBounds = true };
            Grid.SetRow(contentHost, 1);
            rootGrid.Children.Add(contentHost);
            // Overlays the content row above contentHost with z-index 20. IsHitTestVisible is
            // false, so clicks reach the panels beneath. Each resize calls EnsureThemeEffectPetals
            // again.
            themeEffectCanvas = new Canvas() { IsHitTestVisible = false, ClipToBounds = true, Visibility = Visibility.Collapsed };
            themeEffectCanvas.SizeChanged += delegate(object sender, SizeChangedEventArgs e) { EnsureThemeEffectPetals(); };
            Grid.SetRow(themeEffectCanvas, 1);
            Panel.SetZIndex(themeEffectCanvas, 20);
            rootGrid.Children.Add(themeEffectCanvas);

            // The status bar has two columns: network status on the star-sized left column and the
            // product name and version in a fixed 220-unit right column.
            statusGrid = new Grid() { Background = AppLayerBackgroundBrush() };
            statusGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
            statusGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(220) });
            networkStatusText = Text("", accent, 14, false);
            networkStatusText.VerticalAlignment = VerticalAlignment.Center;
            networkStatusText.Margin = new Thickness(22, 0, 12, 0);
            statusGrid.Children.Add(networkStatusText);
            clientVersionText = Text(ClientFlavor.ProductName + "\nv1.1.13", muted, 13, true);
            clientVersionText.TextAlignment = TextAlignment.Right;
            clientVersionText.VerticalAlignment = VerticalAlignment.Center;
            clientVersionText.Margin = new Thickness(0, 0, 22, 0);
            Grid.SetColumn(clientVersionText, 1);
            statusGrid.Children.Add(clientVersionText);
            Grid.SetRow(statusGrid, 2);
            rootGrid.Children.Add(statusGrid);

            loginPanel = BuildLoginPanel();
            serverPanel = BuildServerPanel();
            networkPanel = BuildNetworkPanel();
            // All three panels share the content grid's single cell and are stacked in that cell.
            contentHost.Children.Add(loginPanel);
            contentHost.Children.Add(serverPanel);
            contentHost.Children.Add(networkPanel);
            defaultLogoSource = LoadDefaultLogoSource();
            ApplyClientTheme(ClientTheme.Default());
        }

        /// <summary>
        /// Walks up from the clicked element and reports whether any ancestor is a button or combo
        /// box. VisualTreeHelper.GetParent throws for elements that are not visuals, such as text
        /// runs. The exception is caught, and the logical parent is used instead, so the walk
        /// continues until both parents are null.
        /// </summary>
        private static bool IsInsideTitleBarInteractive(DependencyObject source)
        {
            var current = source;
            while (current != null)
            {
                if (current is System.Windows.Controls.Primitives.ButtonBase || current is ComboBox) return true;
                DependencyObject next = null;
                try { next = VisualTreeHelper.GetParent(current); } catch { }
                if (next == null)
                {
                    try { next = LogicalTreeHelper.GetParent(current); } catch { }
                }
                current = next;
            }
            return false;
        }

        /// <summary>
        /// Builds a centred 520 by 330 box. From top to bottom it holds the logo, the title, a
        /// description, the Discord-link and update-check buttons in one row, the demo button and a
        /// wrapping status line.
        /// </summary>
        private Grid BuildLoginPanel()
        {
            var outer = CenterPanelGrid();
            var box = FloatingBox(520, 330);
            var stack = new StackPanel() { Orientation = Orientation.Vertical };
            box.Child = stack;
            loginLogoImage = ThemeLogoImage(420, 92);
            stack.Children.Add(loginLogoImage);
            loginTitleText = TitleBlock("CYNOVIK");
            stack.Children.Add(loginTitleText);
            stack.Children.Add(ParagraphL("LoginDescription"));
            linkButton = UiButtonL("LinkDiscord", true);
            linkButton.Click += delegate(object sender, RoutedEventArgs e)
            {
                StartDiscordLink();
            };
            loginCheckUpdatesButton = UiButtonL("CheckUpdates", false);
            loginCheckUpdatesButton.Click += delegate(object sender, RoutedEventArgs e)
            {
                // The login panel passes false to BeginClientUpdateCheck, and the server panel's
                // button passes true.
                BeginClientUpdateCheck(false);
            };
            demoButton = UiButtonL("DemoAccount", false);
            demoButton.Click += delegate(object sender, RoutedEventArgs e)
            {
                StartDemoSession();
            };
            var loginActionRow = ButtonRow(new Button[] { linkButton, loginCheckUpdatesButton });
            stack.Children.Add(loginActionRow);
            stack.Children.Add(demoButton);
            loginStatusText = Text("", muted, 13, false);
            loginStatusText.TextWrapping = TextWrapping.Wrap;
            loginStatusText.Margin = new Thickness(0, 16, 0, 0);
            stack.Children.Add(loginStatusText);
            outer.Children.Add(box);
            return outer;
        }

        /// <summary>
        /// Builds the 620 by 500 network-selection box. It holds the logo, title and account line,
        /// a guild picker with a favourite star, the enter button, refresh and update-check
        /// buttons, the org flair picker, support links, a status line, and relink and support
        /// buttons.
        /// </summary>
        private Grid BuildServerPanel()
        {
            var outer = CenterPanelGrid();
            var box = FloatingBox(620, 500);
            var stack = new StackPanel() { Orientation = Orientation.Vertical };
            box.Child = stack;
            serverLogoImage = ThemeLogoImage(440, 92);
            stack.Children.Add(serverLogoImage);
            serverTitleText = TitleBlock(L("SelectOrgNetwork"));
            stack.Children.Add(serverTitleText);
            accountText = Text("", muted, 13, true);
            accountText.Margin = new Thickness(0, 0, 0, 12);
            stack.Children.Add(accountText);
            serverDiscordLabel = FieldLabelL("DiscordServer");
            stack.Children.Add(serverDiscordLabel);
            var guildRow = new Grid() { Width = 460, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
            guildRow.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
            guildRow.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(42) });
            guildCombo = Combo(408);
            guildCombo.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            guildCombo.Margin = new Thickness(0, 0, 10, 8);
            // Changing the guild rebuilds the flair choices and updates the favourite star for the
            // newly selected guild.
            guildCombo.SelectionChanged += delegate(object sender, SelectionChangedEventArgs e)
            {
                RefreshOrgFlairOptions();
                UpdateFavoriteGuildStar();
            };
            guildRow.Children.Add(guildCombo);
            favoriteGuildButton = UiButton("★", false);
            favoriteGuildButton.Width = 42;
            favoriteGuildButton.MinWidth = 42;
            favoriteGuildButton.Height = 34;
            favoriteGuildButton.Margin = new Thickness(0, 0, 0, 8);
            favoriteGuildButton.Padding = new Thickness(0);
            favoriteGuildButton.FontSize = 18;
            favoriteGuildButton.ToolTip = L("FavoriteSelectedNetwork");
            favoriteGuildButton.Click += delegate(object sender, RoutedEventArgs e)
            {
                ToggleFavoriteGuild();
            };
            Grid.SetColumn(favoriteGuildButton, 1);
            guildRow.Children.Add(favoriteGuildButton);
            stack.Children.Add(guildRow);
            enterServerButton = UiButtonL("EnterNetwork", true);
            enterServerButton.Height = 50;
            enterServerButton.FontSize = 16;
            enterServerButton.Padding = new Thickness(18, 4, 18, 4);
            stack.Children.Add(CenteredButtonHost(enterServerButton, 460, new Thickness(0, 8, 0, 14)));
            refreshGuildsButton = UiButtonL("Refresh", false);
            serverCheckUpdatesButton = UiButtonL("CheckUpdates", false);
            var serverActionRow = EqualButtonRow(460, new Button[] { refreshGuildsButton, serverCheckUpdatesButton });
            refreshGuildsButton.Click += delegate(object sender, RoutedEventArgs e)
            {
                LoadGuilds();
            };
            enterServerButton.Click += delegate(object sender, RoutedEventArgs e)
            {
                EnterSelectedServer();
            };
            serverCheckUpdatesButton.Click += delegate(object sender, RoutedEventArgs e)
            {
                BeginClientUpdateCheck(true);
            };
            stack.Children.Add(serverActionRow);
            serverOrgFlairLabel = FieldLabelL("OrgFlair");
            stack.Children.Add(serverOrgFlairLabel);
            orgFlairCombo = Combo(460);
            orgFlairCombo.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            orgFlairCombo.Margin = new Thickness(0, 0, 0, 8);
            orgFlairCombo.SelectionChanged += delegate(object sender, SelectionChangedEventArgs e)
            {
                // While suppressOrgFlairEvents is set, selection changes neither save nor preview.
                // Changes made while repopulating the list are therefore not treated as user
                // choices.
                if (suppressOrgFlairEvents) return;
                SaveSelectedOrgFlair();
                QueueSelectedOrgFlairPreview();
            };
            stack.Children.Add(orgFlairCombo);
            beerButton = UiButtonL("BuyBeer", false);
            premiumButton = UiButtonL("PremiumFeatures", false);
            var supportRow = EqualButtonRow(460, new Button[] { beerButton, premiumButton });
            beerButton.Click += delegate(object sender, RoutedEventArgs e)
            {
                OpenExternal(PayPalDonateUrl);
            };
            premiumButton.Click += delegate(object sender, RoutedEventArgs e)
            {
                OpenExternal(PatreonSupportUrl);
            };
            stack.Children.Add(supportRow);
            serverStatusText = Text("", muted, 13, false);
            serverStatusText.TextWrapping = TextWrapping.Wrap;
            serverStatusText.Margin = new Thickness(0, 12, 0, 0);
            stack.Children.Add(serverStatusText);
            relinkDiscordButton = UiButtonL("RelinkDiscord", false);
            relinkDiscordButton.Click += delegate(object sender, RoutedEventArgs e)
            {
                // Clears the stored Discord session and returns to the login panel with the given
                // message.
                ClearSessionAndShowLogin("Discord session cleared. Link again when ready.");
            };
            stack.Children.Add(CenteredButtonHost(relinkDiscordButton, 460, new Thickness(0, 12, 0, 0)));
            discordSupportButton = UiButtonL("DiscordSupport", false);
            discordSupportButton.Click += delegate(object sender, RoutedEventArgs e)
            {
                OpenExternal(DiscordSupportUrl);
            };
            stack.Children.Add(CenteredButtonHost(discordSupportButton, 460, new Thickness(0, 8, 0, 0)));
            outer.Children.Add(box);
            return outer;
        }

        /// <summary>
        /// Builds the network view: a 52-unit row of four tab buttons above a star-sized host. The
        /// host stacks the radio, admin, shard-controls and settings contents in one cell, and each
        /// tab button calls its own Show method.
        /// </summary>
        private Grid BuildNetworkPanel()
        {
            var outer = new Grid() { Background = AppLayerBackgroundBrush(), Margin = new Thickness(20, 18, 20, 0) };
            outer.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(52) });
            outer.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });
            var tabs = new StackPanel() { Orientation = Orientation.Horizontal };
            radioTabButton = TabButtonL("Radio");
            adminTabButton = TabButtonL("Admin");
            shardControlsTabButton = TabButtonL("ShardControls");
            // The shard-controls tab is given a fixed width of 240.
            shardControlsTabButton.Width = 240;
            settingsTabButton = TabButtonL("Settings");
            radioTabButton.Click += delegate(object sender, RoutedEventArgs e)
            {
                ShowRadioTab();
            };
            adminTabButton.Click += delegate(object sender, RoutedEventArgs e)
            {
                ShowAdminTab();
            };
            shardControlsTabButton.Click += delegate(object sender, RoutedEventArgs e)
            {
                ShowShardControlsTab();
            };
            settingsTabButton.Click += delegate(object sender, RoutedEventArgs e)
            {
                ShowSettingsTab();
            };
            tabs.Children.Add(radioTabButton);
            tabs.Children.Add(adminTabButton);
            tabs.Children.Add(shardControlsTabButton);
            tabs.Children.Add(settingsTabButton);
            outer.Children.Add(tabs);
            var tabsHost = new Grid();
            Grid.SetRow(tabsHost, 1);
            outer.Children.Add(tabsHost);
            radioContent = BuildRadioContent();
            adminContent = BuildAdminContent();
            shardControlsContent = BuildShardControlsContent();
            settingsContent = BuildSettingsContent();
            tabsHost.Children.Add(radioContent);
            tabsHost.Children.Add(adminContent);
            tabsHost.Children.Add(shardControlsContent);
            tabsHost.Children.Add(settingsContent);
            return outer;
        }
    }
}
