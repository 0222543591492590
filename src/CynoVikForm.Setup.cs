using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace CynoVik.Client
{
    internal sealed partial class CynoVikForm : Form
    {
        /// <summary>
        /// Copied from the theme once in the constructor. Color is a struct, so these hold values,
        /// and being readonly they cannot be reassigned after construction.
        /// </summary>
        private readonly Color bg, panel, panelStrong, panelSoft, border, text, muted, accent, warn, danger;
        private readonly ClientConfig config;
        private readonly CynoVikApi api;
        private readonly ClientUpdater updater;
        private ClientUpdater.CheckResult pendingUpdate;
        private GuildView currentView;
        private string currentGuildId = "";
        /// <summary>
        /// Volatile so that a read on another thread sees the flag set by OnFormClosing without
        /// taking a lock.
        /// </summary>
        private volatile bool closing;

        private StarWebSocket socket, voiceSocket;
        private WaveInCapture capture;
        private WaveOutPlayer output;
        private ReceiveAudioMixer receiveMixer;
        private PcmAudioEncoder pcmEncoder;
        private OverlayForm overlayForm;
        private JoystickInputManager joystickInput;
        private GlobalKeyboardHook keyboardHook;
        private System.Windows.Forms.Timer linkTimer, overlayClearTimer, audioWatchdogTimer, configSaveTimer, adminStateRenderTimer, serverResyncTimer;

        private readonly object audioLifecycleLock = new object(), audioCodecLock = new object(), receiveCueLock = new object();
        private readonly Dictionary<string, AdminUser> adminUsersById = new Dictionary<string, AdminUser>();
        private readonly Dictionary<string, ReceiveOverlayEntry> receiveOverlayEntries = new Dictionary<string, ReceiveOverlayEntry>();
        private readonly Dictionary<string, DateTime> receiveCueByStream = new Dictionary<string, DateTime>();
        private readonly HashSet<string> activeInputs = new HashSet<string>(), pendingInputCombo = new HashSet<string>();
        private Dictionary<string, object> latestAdminStateMessage, currentIdentity;
        private string linkId = "", lastLoadedToken = "", pendingCloseStatus = "";
        /// <summary>
        /// A net id of 0 or below means no net. The checks test "&gt; 0", and clearing writes -1.
        /// </summary>
        private int activeNetId = -1, waitingForKeyNetId = -1, activePttNetStart = -1, activePttPeakStart, capturePeakSample;
        private int audioGeneration, enterServerGeneration, networkConnectGeneration, adminNetActionGeneration, accountLoadGeneration, guildLoadGeneration;
        private int linkPollActive, serverResyncActive, audioRecoveryPending, captureRecoveryPending;
        private long lastCaptureTicks, lastSendTicks, lastReceiveTicks, lastAudioWatchLogTicks, capturedAudioFrames, sentAudioPackets, receivedAudioPackets, capturedFramesWithoutVoice;
        private long activePttStartedTicks, activePttCapturedStart, activePttSentStart;
        private bool audioStarting, renderingChannels, syncingDisplayName, identityFinalized, intentionalSocketClose, intentionalVoiceSocketClose, installingClientUpdate;
        private DateTime lastOverlayRender;

        private Panel loginPanel, serverPanel, networkPanel, radioContent, adminContent, settingsContent, netManagementPanel;
        private Button linkButton, demoButton, loginCheckUpdatesButton, refreshGuildsButton, enterServerButton, serverCheckUpdatesButton;
        private Button radioTabButton, adminTabButton, settingsTabButton, leaveButton, kickButton, addNetButton, renameNetButton, removeNetButton;
        private TextBox backendUrlBox, displayNameBox, settingsDisplayNameBox, netNameBox;
        private Label loginStatusLabel, serverStatusLabel, networkStatusLabel, connectionStateLabel, pttLabel, chirpVolumeLabel, outboundChirpVolumeLabel, overlaySizeLabel;
        private ListBox guildList, connectedUsersList;
        private ComboBox inputCombo, outputCombo, netManagementCombo, outboundChirpSoundCombo, overlayPositionCombo, overlayDisplayCombo;
        private TrackBar chirpVolumeSlider, outboundChirpVolumeSlider, overlayScaleSlider;
        private CheckBox overlayEnabledCheck;
        private FlowLayoutPanel assignedChannelFlow, channelAssignmentFlow;
        private TableLayoutPanel adminRightLayout;

        /// <summary>
        /// Returns an HRESULT as an int; 0 means success.
        /// </summary>
        [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
        private static extern int SetWindowTheme(IntPtr hwnd, string subAppName, string subIdList);

        /// <summary>
        /// Timers come first, then the controls, devices and input sources. The saved session is
        /// tried only in OnShown, once the window is visible.
        /// </summary>
        public CynoVikForm()
        {
            ClientTheme theme = ClientTheme.Default();
            bg = theme.Background; panel = theme.Panel; panelStrong = theme.PanelStrong; panelSoft = theme.PanelSoft; border = theme.Border;
            text = theme.Text; muted = theme.Muted; accent = theme.Accent; warn = theme.Warn; danger = theme.Danger;
            // The api client takes the backend URL and session token as they were loaded at
            // startup.
            config = ClientConfig.Load();
            api = new CynoVikApi(config.BackendUrl, config.SessionToken);
            updater = new ClientUpdater(config);
            // Only the link poll, audio watchdog and periodic resync start at once. The other
            // three start on demand.
            linkTimer = NewTimer(2000, PollDiscordLink, true);
            overlayClearTimer = NewTimer(500, RefreshOverlayState, false);
            audioWatchdogTimer = NewTimer(5000, AudioWatchdogTick, true);
            // Stops itself on the first tick, so each start writes the config once.
            configSaveTimer = NewTimer(350, delegate { configSaveTimer.Stop(); config.Save(); }, false);
            // Also one-shot: a burst of admin state messages within 90 ms renders only the latest
            // stored message.
            adminStateRenderTimer = NewTimer(90, delegate { adminStateRenderTimer.Stop(); RenderAdminState(latestAdminStateMessage); }, false);
            // 120000 ms, so a periodic resync is queued every two minutes.
            serverResyncTimer = NewTimer(120000, delegate { QueueServerResync("periodic"); }, true);

            Text = ClientFlavor.WindowTitle;
            Icon = CreateIcon();
            MinimumSize = new Size(1040, 700);
            BackColor = bg;
            ForeColor = text;
            Font = new Font("Segoe UI", 9F);

            loginPanel = BuildLoginPanel();
            serverPanel = BuildServerPanel();
            networkPanel = BuildNetworkPanel();
            Controls.Add(networkPanel);
            Controls.Add(loginPanel);
            Controls.Add(serverPanel);
            // Keeps the floating login and server panels centered whenever the window size
            // changes.
            Resize += delegate { CenterInParent(this, loginPanel); CenterInParent(this, serverPanel); };

            overlayForm = new OverlayForm();
            LoadDevices();
            LoadOverlayDisplays();
            ApplyOverlaySettings();
            ApplySavedWindowBounds();
            // Centering again after the saved bounds are applied covers the case where the size
            // did not change and no Resize fired.
            CenterInParent(this, loginPanel);
            CenterInParent(this, serverPanel);

            joystickInput = new JoystickInputManager();
            joystickInput.InputPressed += OnInputPressed;
            joystickInput.InputReleased += OnInputReleased;
            joystickInput.Start();
            // A hook failure is logged and the form still opens. keyboardHook then stays null,
            // which OnFormClosing checks before disposing it.
            try
            {
                keyboardHook = new GlobalKeyboardHook();
                keyboardHook.KeyDown += OnGlobalKeyPressed;
                keyboardHook.KeyUp += OnGlobalKeyReleased;
            }
            catch (Exception ex)
            {
                CrashLog.Write(ex);
                CrashLog.Info("Global keyboard hook unavailable; keyboard PTT is off, joystick PTT still works.");
            }
            // The login screen shows first. OnShown may then move on from it with a saved token.
            ShowLogin();
        }

        /// <summary>
        /// Windows Forms timers tick on the UI thread, so tick handlers may touch controls
        /// directly. With start false, the timer stays stopped until Start is called.
        /// </summary>
        private static System.Windows.Forms.Timer NewTimer(int intervalMs, MethodInvoker tick, bool start)
        {
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
            timer.Interval = intervalMs;
            timer.Tick += delegate { tick(); };
            if (start) timer.Start();
            return timer;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // With no stored token, nothing is loaded and the login screen stays.
            if (config.SessionToken.Length > 0) TryLoadAccount(true);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // The flag is set first so that handlers running during teardown can tell the window
            // is closing. The config is saved again last, after the network and devices stop.
            closing = true;
            // Bounds are read while the window still has its final size, before panels and devices
            // are torn down.
            SaveWindowBounds();
            // Every timer is stopped first, so no tick runs resync, save or render work during
            // teardown.
            foreach (System.Windows.Forms.Timer timer in new[] { linkTimer, overlayClearTimer, audioWatchdogTimer, configSaveTimer, adminStateRenderTimer, serverResyncTimer }) timer.Stop();
            LeaveNetwork();
            joystickInput.Dispose();
            if (keyboardHook != null) keyboardHook.Dispose();
            overlayForm.Close();
            config.Save();
            base.OnFormClosing(e);
        }

        private Panel BuildLoginPanel()
        {
            Panel box = FloatingPanelBox(560, 480);
            FlowLayoutPanel stack = Stack();
            box.Controls.Add(new LogoPanel { Dock = DockStyle.Top });
            box.Controls.Add(stack);
            stack.BringToFront();
            stack.Controls.Add(Title("Operator Login"));
            stack.Controls.Add(FieldLabel("CynoVik server"));
            backendUrlBox = TextField(config.BackendUrl, 500);
            backendUrlBox.ReadOnly = true;
            stack.Controls.Add(backendUrlBox);
            stack.Controls.Add(FieldLabel("Radio display name"));
            displayNameBox = TextField(config.DisplayName, 500);
            // Caps what can be typed at 32 characters.
            displayNameBox.MaxLength = 32;
            displayNameBox.TextChanged += delegate { SaveDisplayNameFrom(displayNameBox); };
            stack.Controls.Add(displayNameBox);
            FlowLayoutPanel buttons = Row();
            linkButton = Button("Link Discord", true, 150);
            linkButton.Click += delegate { StartDiscordLink(); };
            demoButton = Button("Demo Account", false, 150);
            demoButton.Click += delegate { StartDemoSession(); };
            buttons.Controls.Add(linkButton);
            buttons.Controls.Add(demoButton);
            stack.Controls.Add(buttons);
            FlowLayoutPanel tools = Row();
            loginCheckUpdatesButton = Button("Check Updates", false, 150);
            loginCheckUpdatesButton.Click += delegate { BeginClientUpdateCheck(false); };
            Button testServer = Button("Test Server", false, 150);
            testServer.Click += delegate { TestServerConnection(); };
            tools.Controls.Add(loginCheckUpdatesButton);
            tools.Controls.Add(testServer);
            stack.Controls.Add(tools);
            loginStatusLabel = MutedLabel("Link your Discord account or use a demonstration account.");
            // Only the width is capped, at the 500 px of the fields above. A height of 0 sets no
            // height limit.
            loginStatusLabel.MaximumSize = new Size(500, 0);
            stack.Controls.Add(loginStatusLabel);
            return box;
        }

        private Panel BuildServerPanel()
        {
            Panel box = FloatingPanelBox(560, 440);
            FlowLayoutPanel stack = Stack();
            box.Controls.Add(stack);
            stack.Controls.Add(Title("Select Org Network"));
            guildList = new ListBox { Width = 500, Height = 230, BackColor = panelSoft, ForeColor = text, BorderStyle = BorderStyle.FixedSingle, Margin = new Padding(0, 0, 0, 12) };
            StyleListBox(guildList);
            // Double-click and the Enter Net button take the same path.
            guildList.DoubleClick += delegate { EnterSelectedServer(); };
            stack.Controls.Add(guildList);
            FlowLayoutPanel buttons = Row();
            enterServerButton = Button("Enter Net", true, 130);
            enterServerButton.Click += delegate { EnterSelectedServer(); };
            refreshGuildsButton = Button("Refresh", false, 110);
            refreshGuildsButton.Click += delegate { LoadGuilds(); };
            Button signOut = Button("Sign Out", false, 110);
            signOut.Click += delegate { ClearSessionAndShowLogin("Signed out."); };
            buttons.Controls.Add(enterServerButton);
            buttons.Controls.Add(refreshGuildsButton);
            buttons.Controls.Add(signOut);
            stack.Controls.Add(buttons);
            serverCheckUpdatesButton = Button("Check Updates", false, 150);
            serverCheckUpdatesButton.Click += delegate { BeginClientUpdateCheck(true); };
            stack.Controls.Add(serverCheckUpdatesButton);
            serverStatusLabel = MutedLabel("");
            serverStatusLabel.MaximumSize = new Size(500, 0);
            stack.Controls.Add(serverStatusLabel);
            return box;
        }

        private Panel BuildNetworkPanel()
        {
            Panel network = new Panel { Dock = DockStyle.Fill, BackColor = bg, Padding = new Padding(16) };
            FlowLayoutPanel tabs = Row();
            tabs.Height = 48;
            radioTabButton = Button("Radio", true, 120);
            radioTabButton.Click += delegate { ShowRadioTab(); };
            adminTabButton = Button("Admin", false, 120);
            adminTabButton.Click += delegate { ShowAdminTab(); };
            adminTabButton.Visible = false;
            settingsTabButton = Button("Settings", false, 120);
            settingsTabButton.Click += delegate { ShowSettingsTab(); };
            tabs.Controls.Add(radioTabButton);
            tabs.Controls.Add(adminTabButton);
            tabs.Controls.Add(settingsTabButton);
            networkStatusLabel = new Label { Dock = DockStyle.Bottom, Height = 30, ForeColor = muted, TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Consolas", 9, FontStyle.Bold) };
            // The admin content is built last: both it and the radio content set adminRightLayout,
            // and ConfigureAdminTab sizes the admin layout's net management row.
            Panel host = new Panel { Dock = DockStyle.Fill, BackColor = bg };
            radioContent = BuildRadioContent();
            settingsContent = BuildSettingsContent();
            adminContent = BuildAdminContent();
            host.Controls.Add(radioContent);
            host.Controls.Add(settingsContent);
            host.Controls.Add(adminContent);
            network.Controls.Add(tabs);
            network.Controls.Add(networkStatusLabel);
            network.Controls.Add(host);
            // Docking is laid out from the back of the z-order forward. Brought to the front, the
            // host fills only the space the other docked controls leave.
            host.BringToFront();
            return network;
        }

        private void SaveConfigSoon()
        {
            // Each change restarts the timer, so a burst of changes is written once, 350 ms after
            // the last one.
            configSaveTimer.Stop();
            configSaveTimer.Start();
        }

        /// <summary>
        /// Invoke blocks the calling thread until the UI thread has run the action, so a caller the
        /// UI thread is itself waiting on would never return. On the UI thread the action runs
        /// inline.
        /// </summary>
        private void UiInvokeWait(MethodInvoker action)
        {
            if (IsDisposed) return;
            if (InvokeRequired) Invoke(action);
            else action();
        }

        /// <summary>
        /// Keys the net whose combo the held inputs complete. A different net already keyed is
        /// released first, so only one net transmits at a time.
        /// </summary>
        private void StartPttForInputs()
        {
            NetInfo net = FindNetForActiveInputs();
            // A combo that still maps to the net already keyed changes nothing, so holding it
            // never resends the PTT state.
            if (net == null || net.Id == activeNetId) return;
            if (activeNetId > 0) StopPttForInputs(activeNetId, "switch");
            activeNetId = net.Id;
            pttLabel.Text = "PTT ACTIVE  " + net.Name;
            pttLabel.ForeColor = warn;
            StartLocalPttWindow(net);
            SendPttState(net.Id, true);
            RefreshTransmitIndicators();
            ShowTransmitOverlay(net);
        }

        private void StopPttForInputs()
        {
            if (activeNetId <= 0) return;
            NetInfo net = FindNetForActiveInputs();
            // Releasing an input that the keyed net's combo does not need leaves transmit on.
            if (net != null && net.Id == activeNetId) return;
            StopPttForInputs(activeNetId, "release");
            // Releasing part of a larger combo can leave a smaller bound combo held, which keys
            // its own net.
            if (net != null) StartPttForInputs();
        }

        private void StopPttForInputs(int netId, string reason)
        {
            CloseLocalPttWindow(netId, reason);
            SendPttState(netId, false);
            activeNetId = -1;
            pttLabel.Text = "PTT IDLE";
            pttLabel.ForeColor = muted;
            RefreshTransmitIndicators();
            RefreshOverlayState();
        }

        private void ApplyActiveOutputMode(ChannelOutputMode mode)
        {
            if (activeNetId <= 0) return;
            config.SetOutputModeForNet(currentGuildId, activeNetId, mode);
            SaveConfigSoon();
            // Received audio reads the mode from the config for each packet, so only the card's
            // buttons need repainting.
            Control[] buttons = assignedChannelFlow.Controls.Find("output_" + activeNetId + "_" + mode, true);
            if (buttons.Length > 0) RefreshOutputModeButtons(buttons[0].Parent, activeNetId);
        }

        private static string HumanOutputMode(ChannelOutputMode mode)
        {
            // Any mode other than Left, Right or Both reads as "radio".
            return mode == ChannelOutputMode.Left ? "left ear" : mode == ChannelOutputMode.Right ? "right ear" : mode == ChannelOutputMode.Both ? "both ears" : "radio";
        }

        private void ShowClientUpdatePrompt(ClientUpdater.CheckResult result)
        {
            // Read before the dialog opens, so the download and failure messages go to the screen
            // that was showing when the prompt appeared.
            bool fromServerSelection = serverPanel.Visible;
            if (MessageBox.Show(this, "CynoVik " + result.LatestVersion + " is available. Download it now? CynoVik closes to install it.", "CynoVik Update", MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes) return;
            // Stays true on success while the package is launched and the window closes. Only a
            // failed download clears it.
            installingClientUpdate = true;
            SetUpdateStatus(fromServerSelection, "Downloading CynoVik " + result.LatestVersion + "...", warn);
            Thread thread = new Thread(delegate()
            {
                try
                {
                    string packagePath = DownloadClientUpdatePackage(result.Manifest, result.LatestVersion);
                    // The download runs off the UI thread. Both outcomes are posted back because
                    // they touch controls.
                    PostToUi(delegate { LaunchDownloadedUpdateAndClose(packagePath, fromServerSelection); });
                }
                catch (Exception ex)
                {
                    PostToUi(delegate { installingClientUpdate = false; SetUpdateStatus(fromServerSelection, "Update download failed: " + ex.Message, danger); });
                }
            });
            // A background thread does not keep the process alive if the window closes
            // mid-download.
            thread.IsBackground = true;
            thread.Name = "CynoVik Update Download";
            thread.Start();
        }

        /// <summary>Reads the update manifest from the backend and compares it with this build.</summary>
        private sealed class ClientUpdater
        {
            public const string CurrentVersion = "0.5.59";
            private readonly ClientConfig config;

            public sealed class CheckResult
            {
                public bool UpdateAvailable;
                public string LatestVersion;
                public Dictionary<string, object> Manifest;
            }

            public ClientUpdater(ClientConfig config)
            {
                this.config = config;
            }

            /// <summary>Never throws: a failed check reports this build as the latest, with the reason.</summary>
            public CheckResult CheckForUpdate()
            {
                CheckResult result = new CheckResult { LatestVersion = CurrentVersion };
                try
                {
                    // A fresh client is built from the config's current URL and token, so each
                    // check uses whatever session the config holds at that moment.
                    result.Manifest = new CynoVikApi(config.BackendUrl, config.SessionToken).GetUpdateManifest();
                    string latest = JsonUtil.GetString(result.Manifest, "version");
                    // An empty version is handled as a failure by the catch below.
                    if (latest.Length == 0) throw new InvalidOperationException("The CynoVik update manifest did not include a version.");
                    result.LatestVersion = latest;
                    // Only a strictly higher manifest version counts. Equal or older versions
                    // leave UpdateAvailable false.
                    result.UpdateAvailable = CompareVersions(latest, CurrentVersion) > 0;
                }
                catch (Exception ex)
                {
                    CrashLog.Write(ex);
                    // UpdateAvailable stays false, and the reason goes in LatestVersion as "0.5.59
                    // (update check failed: " + the exception message + ")".
                    result.LatestVersion = CurrentVersion + " (update check failed: " + ex.Message + ")";
                }
                return result;
            }
        }
    }
}
