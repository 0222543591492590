using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CynoVik.Client
{
    // The mobile remote: the companion server a phone pairs with, the snapshots it
    // is sent, its PTT and admin commands, and the Settings section that pairs it.
    internal sealed partial class CynoVikWpfWindow : Window
    {
        private TextBox mobileRemotePortBox, mobileRemoteTokenBox;
        private TextBlock mobileRemoteStatusText, mobileRemoteLinkText, mobileRemoteHiddenText;
        private StackPanel mobileRemotePairingPanel;
        private Image mobileRemoteQrImage;
        private string mobileRemoteStartError = "";

        /// <summary>
        /// Starts the server on the saved port and token when the APK link is enabled (making a
        /// token first if there is none), after stopping any server already running.
        /// </summary>
        private void StartMobileRemoteServer()
        {
            StopMobileRemoteServer();
            mobileRemoteStartError = "";
            if (config.MobileRemoteControlEnabled)
            {
                if (config.MobileRemoteControlToken.Length == 0)
                {
                    config.MobileRemoteControlToken = NewPairingToken();
                    SaveConfigSoon();
                }
                MobileRemoteServer server = new MobileRemoteServer(config.MobileRemoteControlPort, config.MobileRemoteControlToken);
                // The phone repeats ptt.start while held: each one is stamped here, on the
                // connection's thread, for the watchdog.
                server.PttStartReceived += delegate(int netId) { Interlocked.Exchange(ref mobileRemoteLastHoldTicks, DateTime.UtcNow.Ticks); PostToUi(StartMobileRemotePttAction(netId)); };
                server.PttStopReceived += delegate(int netId) { PostToUi(StopMobileRemotePttAction(netId)); };
                server.AdminCommandReceived += delegate(Dictionary<string, object> message, string adminType) { PostToUi(MobileRemoteAdminAction(message, adminType)); };
                server.ClientsChanged += delegate { PostToUi(delegate { BroadcastMobileRemoteSnapshotNow(); UpdateMobileRemoteSettingsUi(false); }); };
                try
                {
                    server.Start();
                    mobileRemoteServer = server;
                    CrashLog.Info("Mobile remote listening. Port=" + config.MobileRemoteControlPort);
                }
                catch (SocketException ex)
                {
                    CrashLog.Write(ex);
                    server.Dispose();
                    mobileRemoteStartError = ex.Message;
                }
            }
            UpdateMobileRemoteSettingsUi();
        }

        /// <summary>
        /// Sends at most one snapshot per snapshot-timer interval; requests made meanwhile are
        /// covered by the pending one.
        /// </summary>
        private void PublishMobileRemoteSnapshot()
        {
            if (mobileRemoteServer == null || mobileRemoteServer.ClientCount == 0) return;
            if (mobileRemoteSnapshotTimer == null) { BroadcastMobileRemoteSnapshotNow(); return; }
            if (mobileRemoteSnapshotPending) return;
            mobileRemoteSnapshotPending = true;
            mobileRemoteSnapshotTimer.Start();
        }

        private void BroadcastMobileRemoteSnapshotNow()
        {
            MobileRemoteServer server = mobileRemoteServer;
            if (server == null || server.ClientCount == 0) return;
            server.Broadcast(BuildMobileRemoteSnapshotJson());
        }

        /// <summary>
        /// Releases a phone's PTT once the phone went silent or disconnected, or the server
        /// stopped.
        /// </summary>
        private void MobileRemoteWatchdogTick()
        {
            int netId = mobileRemoteActiveNetId;
            if (netId <= 0) return;
            MobileRemoteServer server = mobileRemoteServer;
            if (server == null || server.HoldExpired(Interlocked.Read(ref mobileRemoteLastHoldTicks))) StopMobileRemotePtt(netId, "watchdog");
        }

        private void StopMobileRemoteServer()
        {
            MobileRemoteServer server = mobileRemoteServer;
            mobileRemoteServer = null;
            if (server != null) server.Dispose();
        }

        /// <summary>
        /// The assigned nets, as the radio console shows them.
        /// </summary>
        private void AddMobileSnapshotChannel(List<Dictionary<string, object>> channels, NetInfo net)
        {
            if (net == null || !net.Assigned) return;
            string guildId = GuildIdForNet(net) ?? "";
            List<Dictionary<string, object>> members = new List<Dictionary<string, object>>();
            foreach (ChannelMember member in net.Members)
            {
                if (member != null) members.Add(new Dictionary<string, object> { { "userId", member.UserId ?? "" }, { "name", member.Name ?? "" } });
            }
            channels.Add(new Dictionary<string, object>
            {
                { "netId", net.Id },
                { "guildId", guildId },
                { "name", net.IsGlobalAlert ? L("GlobalAlert") : net.Name ?? "" },
                { "canTransmit", net.CanTransmit },
                { "canReceive", net.CanReceive },
                { "globalAlert", net.IsGlobalAlert },
                { "orgLink", net.OrgLink },
                { "transmitting", activeNetId == net.Id && activeNetGuildId == guildId },
                { "color", ColorRgbHex(net.IsGlobalAlert ? danger : OverlayTransmitColorForNet(guildId, net.Id)) },
                { "members", members }
            });
        }

        /// <summary>
        /// A repeat on the net the phone already holds only keeps the hold fresh.
        /// </summary>
        private void StartMobileRemotePtt(int netId)
        {
            if (mobileRemoteActiveNetId == netId) return;
            NetInfo net = FindNetById(netId);
            if (net == null || !net.Assigned || !net.CanTransmit) return;
            mobileRemoteActiveNetId = net.Id;
            CrashLog.Info("Mobile remote PTT. Net=" + net.Id);
            if (activeNetId == net.Id && activeNetGuildId == GuildIdForNet(net)) CancelPendingPttRelease("mobile-remote");
            else SwitchActiveTransmitNet(net, "mobile-remote");
            PublishMobileRemoteSnapshot();
        }

        /// <summary>
        /// As when an input is released: a key still held keeps transmitting on its net.
        /// </summary>
        private void StopMobileRemotePtt(int netId, string reason)
        {
            if (mobileRemoteActiveNetId != netId) return;
            mobileRemoteActiveNetId = -1;
            Interlocked.Exchange(ref mobileRemoteLastHoldTicks, 0L);
            CrashLog.Info("Mobile remote PTT released. Net=" + netId + " Reason=" + reason);
            NetInfo net = FindNetForActiveInputs();
            string netGuildId = net == null ? "" : GuildIdForNet(net);
            if (activeNetId != (net == null ? -1 : net.Id) || activeNetGuildId != netGuildId) SwitchActiveTransmitNet(net, net == null ? reason : "input-switch");
            PublishMobileRemoteSnapshot();
        }

        /// <summary>
        /// The phone sends the control socket's own admin requests, as far as the admin snapshot
        /// allows them; they go to the backend unchanged, and its admin.state brings the result.
        /// </summary>
        private void HandleMobileRemoteAdminCommand(Dictionary<string, object> message, string adminType)
        {
            if (currentView == null || !currentView.IsAdmin || socket == null || !socket.IsOpen) return;
            bool acarsAllowed = CurrentDedicatedShardReady() && currentView.ShardFeatures != null && currentView.ShardFeatures.AcarsEnabled;
            bool allowed = adminType == "admin.assign" || adminType == "admin.unassign" || adminType == "admin.disconnect" || (adminType == "admin.acars.send" && acarsAllowed);
            CrashLog.Info("Mobile remote admin command. Type=" + adminType + " Allowed=" + allowed);
            if (allowed) socket.SendText(JsonUtil.Stringify(message));
        }

        /// <summary>
        /// The Settings tab's Mobile Remote section: the APK link switch, streamer mode, the LAN
        /// port and pairing token (applied together), and the pairing link and QR the phone scans.
        /// </summary>
        private StackPanel BuildMobileRemoteSettingsSection()
        {
            StackPanel stack = new StackPanel();
            stack.Children.Add(SectionTitleL("MobileRemote"));
            CheckBox enable = CheckL("EnableApkLink", config.MobileRemoteControlEnabled);
            enable.ToolTip = L("EnableApkLinkTooltip");
            enable.Click += delegate { config.MobileRemoteControlEnabled = enable.IsChecked == true; SaveConfigSoon(); StartMobileRemoteServer(); };
            stack.Children.Add(enable);
            CheckBox streamer = CheckL("StreamerMode", config.StreamerModeEnabled);
            streamer.ToolTip = L("StreamerModeTooltip");
            streamer.Click += delegate { config.StreamerModeEnabled = streamer.IsChecked == true; SaveConfigSoon(); UpdateMobileRemoteSettingsUi(); PublishMobileRemoteSnapshot(); };
            stack.Children.Add(streamer);
            stack.Children.Add(FieldLabelL("LanControlPort"));
            mobileRemotePortBox = TextField("", 120);
            stack.Children.Add(mobileRemotePortBox);
            mobileRemoteStatusText = Paragraph("");
            stack.Children.Add(mobileRemoteStatusText);
            mobileRemoteHiddenText = ParagraphL("PairingTokenHidden");
            stack.Children.Add(mobileRemoteHiddenText);

            mobileRemotePairingPanel = new StackPanel();
            mobileRemotePairingPanel.Children.Add(FieldLabelL("PairingToken"));
            mobileRemoteTokenBox = TextField("", 360);
            mobileRemotePairingPanel.Children.Add(mobileRemoteTokenBox);
            Button apply = UiButtonL("ApplyLink", true);
            apply.Click += delegate { ApplyMobileRemoteLink(); };
            Button newToken = UiButtonL("NewToken", false);
            newToken.Click += delegate { config.MobileRemoteControlToken = NewPairingToken(); SaveConfigSoon(); StartMobileRemoteServer(); };
            mobileRemotePairingPanel.Children.Add(ButtonRow(apply, newToken));
            mobileRemoteLinkText = Paragraph("");
            mobileRemotePairingPanel.Children.Add(mobileRemoteLinkText);
            mobileRemoteQrImage = new Image { Width = 196, Height = 196, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 8) };
            RenderOptions.SetBitmapScalingMode(mobileRemoteQrImage, BitmapScalingMode.NearestNeighbor);
            mobileRemotePairingPanel.Children.Add(mobileRemoteQrImage);
            mobileRemotePairingPanel.Children.Add(ParagraphL("MobileQrHint"));
            stack.Children.Add(mobileRemotePairingPanel);
            UpdateMobileRemoteSettingsUi();
            return stack;
        }

        private void ApplyMobileRemoteLink()
        {
            int port;
            if (int.TryParse(mobileRemotePortBox.Text.Trim(), out port)) config.MobileRemoteControlPort = Math.Max(1024, Math.Min(65535, port));
            config.MobileRemoteControlToken = ClientConfig.CleanPairingToken(mobileRemoteTokenBox.Text);
            SaveConfigSoon();
            StartMobileRemoteServer();
        }

        /// <summary>
        /// Streamer mode hides the token, the link with the LAN address and the QR. A phone
        /// connecting or leaving refreshes the status without refilling the boxes being edited.
        /// </summary>
        private void UpdateMobileRemoteSettingsUi(bool fillBoxes = true)
        {
            if (mobileRemotePairingPanel == null) return;
            MobileRemoteServer server = mobileRemoteServer;
            if (fillBoxes)
            {
                mobileRemotePortBox.Text = config.MobileRemoteControlPort.ToString();
                mobileRemoteTokenBox.Text = config.MobileRemoteControlToken;
            }
            mobileRemoteHiddenText.Visibility = config.StreamerModeEnabled ? Visibility.Visible : Visibility.Collapsed;
            mobileRemotePairingPanel.Visibility = config.StreamerModeEnabled ? Visibility.Collapsed : Visibility.Visible;
            string link = "ws://" + MobileRemoteLanAddress() + ":" + config.MobileRemoteControlPort + "/?token=" + config.MobileRemoteControlToken;
            mobileRemoteLinkText.Text = server == null ? "" : link;
            mobileRemoteQrImage.Source = null;
            string status = server != null ? "Listening on port " + config.MobileRemoteControlPort + ". Paired devices: " + server.ClientCount
                : (mobileRemoteStartError.Length > 0 ? "Could not listen on port " + config.MobileRemoteControlPort + ": " + mobileRemoteStartError : "The APK companion link is off.");
            try
            {
                if (server != null) mobileRemoteQrImage.Source = QrImageSource(SimpleQrCode.EncodeText(link));
            }
            catch (InvalidOperationException ex)
            {
                status += " " + ex.Message;
            }
            mobileRemoteStatusText.Text = status;
        }

        /// <summary>
        /// The first IPv4 address of this PC that a phone on the LAN can reach.
        /// </summary>
        private static string MobileRemoteLanAddress()
        {
            try
            {
                foreach (IPAddress address in Dns.GetHostAddresses(Dns.GetHostName()))
                {
                    if (address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(address)) return address.ToString();
                }
            }
            catch (SocketException)
            {
            }
            return "127.0.0.1";
        }

        /// <summary>
        /// 24 URL-safe characters from 18 random bytes.
        /// </summary>
        private static string NewPairingToken()
        {
            byte[] bytes = new byte[18];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
            return Convert.ToBase64String(bytes).Replace('+', '-').Replace('/', '_');
        }

        /// <summary>
        /// Black modules on white with the standard four-module quiet zone, one pixel each; the
        /// image scales it up without smoothing.
        /// </summary>
        private static ImageSource QrImageSource(bool[,] modules)
        {
            const int quiet = 4;
            int count = modules.GetLength(0);
            int size = count + 2 * quiet;
            byte[] pixels = new byte[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    bool dark = y >= quiet && x >= quiet && y < quiet + count && x < quiet + count && modules[y - quiet, x - quiet];
                    pixels[y * size + x] = dark ? (byte)0 : (byte)255;
                }
            }
            BitmapSource bitmap = BitmapSource.Create(size, size, 96, 96, PixelFormats.Gray8, null, pixels, size);
            bitmap.Freeze();
            return bitmap;
        }
    }
}
