/*
 * Joins a chosen guild's backend session from the form and keeps its audio running. The flow is
 * fetch the guild view, open a control socket, then build a voice socket with capture and
 * playback. The counters enterServerGeneration, networkConnectGeneration and audioGeneration are
 * bumped whenever work is started or torn down. Background threads compare their captured number
 * before publishing, so superseded work drops its result and disposes what it built. Blocking
 * network and device work runs on named background threads, and UI changes go through PostToUi or
 * UiInvokeWait. A watchdog tick checks socket and capture liveness and queues at most one audio
 * recovery and one capture recovery at a time.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Management;
using System.Media;
using System.Net.WebSockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace CynoVik.Client
{
    internal sealed partial class CynoVikForm : Form
    {
        /// <summary>
        /// Loads the selected guild's view on a worker thread, then shows it and opens the control
        /// socket. With nothing selected it only sets a warning status.
        /// </summary>
        private void EnterSelectedServer()
        {
            GuildInfo selected = guildList.SelectedItem as GuildInfo;
            if (selected == null)
            {
                SetServerStatus("Select a Discord server first.", warn);
                return;
            }
            // Each call takes a new number. The worker's three posted callbacks act only while
            // this number is still the latest, so rapid clicks leave only the last load in effect.
            int generation = Interlocked.Increment(ref enterServerGeneration);
            string guildId = selected.Id;
            string guildName = selected.Name;
            // The backend address and token are copied here so the worker uses the values as they
            // were at the click.
            string backendUrl = config.BackendUrl;
            string sessionToken = config.SessionToken;
            // Both buttons stay disabled until the finally block of the current load re-enables
            // them. A superseded load leaves that to the newer one.
            if (enterServerButton != null) enterServerButton.Enabled = false;
            if (refreshGuildsButton != null) refreshGuildsButton.Enabled = false;
            SetServerStatus("Loading " + guildName + "...", warn);
            // Any existing network and audio are torn down before the new view is fetched.
            // Through the generation bump in LeaveNetwork, this also makes any in-flight control
            // connect see itself as stale.
            LeaveNetwork();

            // Fetching blocks on the network, so it runs on a background thread. Everything that
            // touches controls is marshalled back through PostToUi.
            Thread worker = new Thread(delegate()
            {
                try
                {
                    if (string.IsNullOrEmpty(guildId)) throw new InvalidOperationException("Choose a Discord server first.");
                    // The return value is unused. Any exception it raises reaches the catch below
                    // and becomes the status text, and no request is sent.
                    NormalizeBackendUrl(backendUrl, true);
                    CrashLog.Info("Entering Discord operation: " + guildId);
                    // The guild view is fetched here with the captured address, token and id. An
                    // HTTP or parsing failure takes the same catch path.
                    GuildView loadedView = new CynoVikApi(backendUrl, sessionToken).GetGuildView(guildId);
                    PostToUi(delegate()
                    {
                        if (IsDisposed || Disposing || closing) return;
                        // A newer call has incremented the counter, so this result belongs to a
                        // superseded load and is dropped instead of overwriting the newer view.
                        if (generation != enterServerGeneration) return;
                        GuildInfo currentSelection = guildList.SelectedItem as GuildInfo;
                        // The user may have picked another server while the fetch ran. The view is
                        // applied only if the list still shows the guild that was fetched; ids
                        // compare case-insensitively.
                        if (currentSelection == null || !string.Equals(currentSelection.Id, guildId, StringComparison.OrdinalIgnoreCase)) return;
                        // The id must be set before ConnectNetworkSocket, which reads
                        // currentGuildId to build its join message.
                        currentGuildId = guildId;
                        ApplyCurrentView(loadedView);
                        ShowNetwork();
                        // ConnectNetworkSocket calls LeaveNetwork itself and bumps the connect
                        // generation again, so the view is in place before any socket exists.
                        ConnectNetworkSocket();
                        SetServerStatus("Loaded " + guildName + ".", accent);
                    });
                }
                catch (Exception ex)
                {
                    CrashLog.Write(ex);
                    PostToUi(delegate()
                    {
                        // The error is shown only if this load is still the latest and the same
                        // guild is still selected. Otherwise the exception is only logged.
                        if (IsDisposed || Disposing) return;
                        if (generation != enterServerGeneration) return;
                        GuildInfo currentSelection = guildList.SelectedItem as GuildInfo;
                        if (currentSelection == null || !string.Equals(currentSelection.Id, guildId, StringComparison.OrdinalIgnoreCase)) return;
                        SetServerStatus(ex.Message, danger);
                    });
                }
                finally
                {
                    // This runs after both success and failure. It posts after the success or
                    // error callback, so the buttons come back once the result has been applied.
                    PostToUi(delegate()
                    {
                        if (!IsDisposed && !Disposing && generation == enterServerGeneration)
                        {
                            if (enterServerButton != null) enterServerButton.Enabled = true;
                            if (refreshGuildsButton != null) refreshGuildsButton.Enabled = true;
                        }
                    });
                }
            });
            worker.IsBackground = true;
            worker.Name = "CynoVik Enter Org";
            worker.Start();
        }

        /// <summary>
        /// Opens the control socket for currentGuildId on a worker thread. It publishes the socket
        /// into the field only if no newer connect or leave happened meanwhile, then sends the
        /// handshake and a join in control mode.
        /// </summary>
        private void ConnectNetworkSocket()
        {
            CrashLog.Info("ConnectNetworkSocket guild=" + currentGuildId);
            LeaveNetwork();
            // LeaveNetwork just set this flag to true for the old socket. It is cleared after that
            // call so the new socket starts with the flag false.
            intentionalSocketClose = false;
            pendingCloseStatus = "";
            string guildId = currentGuildId;
            string backendUrl = config.BackendUrl;
            string sessionToken = config.SessionToken;
            string displayName = ClientConfig.CleanDisplayName(config.DisplayName, "Operator");
            // The join message is assembled by hand, with EscapeJson applied to both user-supplied
            // values. The voice socket sends the same shape with mode "voice".
            string joinJson = "{\"type\":\"join\",\"guildId\":\"" + EscapeJson(guildId) + "\",\"displayName\":\"" + EscapeJson(displayName) + "\",\"mode\":\"control\"}";
            int generation = Interlocked.Increment(ref networkConnectGeneration);
            SetNetworkStatus("Connecting CynoVik network...", warn);
            Thread worker = new Thread(
                delegate()
                {
                    // The variable stays null until construction, so the catch disposes a socket
                    // only if one was created.
                    StarWebSocket createdSocket = null;
                    try
                    {
                        if (string.IsNullOrEmpty(guildId))
                            throw new InvalidOperationException("Choose a Discord server before opening the network.");

                        createdSocket = new StarWebSocket();
                        createdSocket.TextReceived += OnSocketText;
                        createdSocket.BinaryReceived += OnSocketBinary;
                        // The handler passes the exact instance to OnSocketClosed along with the
                        // message, so a close can be matched to the socket that raised it.
                        createdSocket.Closed += delegate(string closeMessage) { OnSocketClosed(createdSocket, closeMessage); };

                        // This connect blocks the worker thread, not the UI.
                        createdSocket.Connect(backendUrl, sessionToken);
                        // The socket is published before the join goes out, so the server's answer
                        // (joined, or an error and a close) always finds it in the socket field.
                        bool published = false;
                        UiInvokeWait(delegate()
                        {
                            if (IsDisposed || Disposing || closing) { createdSocket.Dispose(); return; }
                            // CompareExchange with 0 and 0 is an atomic read of the counter. A
                            // mismatch means LeaveNetwork or a newer connect ran, so the new
                            // socket is disposed instead of replacing the field.
                            if (Interlocked.CompareExchange(ref networkConnectGeneration, 0, 0) != generation)
                            {
                                createdSocket.Dispose();
                                SetNetworkStatus("Network connection was replaced by a new operation load.", warn);
                                return;
                            }
                            socket = createdSocket;
                            published = true;
                            SetConnectionState("ONLINE", accent);
                            SetNetworkStatus("Connected. Local assigned nets will load in a moment.", accent);
                        });
                        // When the socket was not published it has already been disposed inside
                        // the callback, so nothing is sent.
                        if (!published) return;
                        // The handshake goes out before the join, and both are blocking sends, so
                        // the server sees them in this order.
                        createdSocket.SendTextBlocking(PcmAudioPacket.HandshakeJson());
                        createdSocket.SendTextBlocking(joinJson);
                    }
                    catch (Exception ex)
                    {
                        CrashLog.Write(ex);
                        // The staleness check is read before disposal. A failed attempt that was
                        // already superseded is only logged and leaves the status text to the
                        // newer attempt.
                        bool currentAttempt = Interlocked.CompareExchange(ref networkConnectGeneration, 0, 0) == generation;
                        if (createdSocket != null) createdSocket.Dispose();
                        if (currentAttempt)
                        {
                            PostToUi(delegate()
                            {
                                if (!IsDisposed && !Disposing) SetNetworkStatus("Network failed: " + ex.Message, danger);
                            });
                        }
                    }
                });
            worker.IsBackground = true;
            worker.Name = "CynoVik Control Connect";
            worker.Start();
        }

        /// <summary>
        /// Syncs the admin tab with the current view's rights. IsAdmin shows the tab, and
        /// IsFullAdmin also shows the net management panel and gives its layout row 116 px;
        /// otherwise that row collapses to 0.
        /// </summary>
        private void ConfigureAdminTab()
        {
            bool hasAdminAccess = currentView != null && currentView.IsAdmin;
            bool hasAppAdmin = currentView != null && currentView.IsFullAdmin;
            // Whether the admin page was on screen is read before visibility changes. That decides
            // between falling back to the radio tab and re-showing the admin tab with the new
            // rights.
            bool wasAdminVisible = adminContent != null && adminContent.Visible;
            adminTabButton.Visible = hasAdminAccess;
            if (netManagementPanel != null) netManagementPanel.Visible = hasAppAdmin;
            if (adminRightLayout != null && adminRightLayout.RowStyles.Count > 0)
                adminRightLayout.RowStyles[0].Height = hasAppAdmin ? 116 : 0;
            if (!hasAdminAccess)
            {
                adminContent.Visible = false;
                // Only a user who was looking at the admin page when the rights were lost is moved
                // to the radio tab.
                if (wasAdminVisible) ShowRadioTab();
                return;
            }

            if (wasAdminVisible)
                ShowAdminTab();
        }

        /// <summary>
        /// Rebuilds the assigned-net cards from currentView. Layout is suspended while the cards
        /// are added, and a re-entrant call made during a render returns immediately.
        /// </summary>
        private void RenderChannels()
        {
            if (assignedChannelFlow == null || renderingChannels) return;
            renderingChannels = true;
            assignedChannelFlow.SuspendLayout();
            try
            {
                // Existing cards are removed before any check, so a null view leaves the flow
                // empty. The early return still runs the finally block and resumes layout.
                assignedChannelFlow.Controls.Clear();
                if (currentView == null)
                {
                    return;
                }
                bool found = false;
                HashSet<int> rendered = new HashSet<int>();
                foreach (NetInfo net in currentView.Nets)
                {
                    // Null entries, unassigned nets, ids of 0 or below and repeated ids are
                    // skipped, and the first occurrence of an id wins. For example, nets with ids
                    // 3, 3 and 0 give a single card for net 3.
                    if (net == null || !net.Assigned || net.Id <= 0 || !rendered.Add(net.Id)) continue;
                    found = true;
                    assignedChannelFlow.Controls.Add(BuildAssignedChannelCard(net));
                }

                // If no net qualified, a placeholder card is shown instead of an empty list.
                if (!found)
                {
                    assignedChannelFlow.Controls.Add(BuildNoAssignedChannelsCard());
                }
            }
            finally
            {
                assignedChannelFlow.ResumeLayout(true);
                renderingChannels = false;
            }
        }

        /// <summary>
        /// Builds one net's card from the per-guild settings in config: key combo, volume, output
        /// mode and inbound cue. The card also reflects whether this net is capturing a key or
        /// transmitting. A new card from RenderChannels is what updates the key and TX labels.
        /// </summary>
        private Control BuildAssignedChannelCard(NetInfo net)
        {
            bool waitingForThisKey = waitingForKeyNetId == net.Id;
            string keyCombo = config.KeyComboForNet(currentGuildId, net.Id);
            bool hasKeyCombo = keyCombo.Length > 0;
            int volume = config.VolumeForNet(currentGuildId, net.Id);
            string rosterText = BuildRosterText(net);
            ChannelOutputMode outputMode = config.OutputModeForNet(currentGuildId, net.Id);
            string selectedCue = config.InboundCueSoundForNet(currentGuildId, net.Id);

            Panel card = new Panel();
            EnableDoubleBuffer(card);
            // The card fills the flow less 28 px and is at least 560 px wide. A flow 700 px wide
            // gives 672, a 500 px flow gives 560, and 600 is used without a flow.
            card.Width = assignedChannelFlow == null ? 600 : Math.Max(560, assignedChannelFlow.ClientSize.Width - 28);
            card.Height = 190;
            card.Margin = new Padding(0, 0, 0, 12);
            card.Padding = new Padding(16, 12, 16, 12);
            card.BackColor = Color.FromArgb(14, 20, 28);
            // The border is drawn at width-1 and height-1 so its right and bottom edges fall
            // inside the panel.
            card.Paint += delegate(object sender, PaintEventArgs e)
            {
                Panel panel = sender as Panel;
                if (panel == null) return;
                Rectangle rect = new Rectangle(0, 0, panel.Width - 1, panel.Height - 1);
                using (Pen lineEdge = new Pen(Color.FromArgb(95, accent), 1f))
                {
                    e.Graphics.DrawRectangle(lineEdge, rect);
                }
            };

            // The net's name heads the card, with its roster below.
            card.Controls.Add(new Label { Name = "title_" + net.Id, Text = net.Name, ForeColor = text, BackColor = Color.Transparent, Font = new Font("Bahnschrift SemiBold", 13f, FontStyle.Bold), Left = 18, Top = 18, Width = 200, Height = 28, AutoEllipsis = true });
            // The roster label width subtracts 36, which is an 18 px inset on each side.
            card.Controls.Add(new Label { Name = "roster_" + net.Id, Text = rosterText, ForeColor = muted, BackColor = Color.Transparent, Font = new Font("Consolas", 9f, FontStyle.Bold), Left = 18, Top = 58, Width = card.Width - 36, Height = 22, AutoEllipsis = true });

            Label keyLabel = new Label();
            keyLabel.Name = "key_label_" + net.Id;
            // While keys are being captured for this net the label prompts for input. Otherwise it
            // shows the saved combo or "UNBOUND".
            keyLabel.Text = waitingForThisKey ? "PRESS INPUTS, THEN SAVE" : "KEY  " + (hasKeyCombo ? HumanCombo(keyCombo) : "UNBOUND");
            keyLabel.ForeColor = waitingForThisKey ? warn : muted;
            keyLabel.BackColor = Color.Transparent;
            keyLabel.Font = new Font("Consolas", 10f, FontStyle.Bold);
            keyLabel.Left = 18;
            keyLabel.Top = 86;
            keyLabel.Width = 220;
            keyLabel.Height = 22;
            keyLabel.TextAlign = ContentAlignment.MiddleLeft;
            card.Controls.Add(keyLabel);

            Label txLabel = new Label();
            txLabel.Name = "tx_" + net.Id;
            txLabel.Text = activeNetId == net.Id ? "TRANSMITTING" : "ASSIGNED";
            txLabel.ForeColor = activeNetId == net.Id ? accent : Color.FromArgb(116, 197, 255);
            txLabel.BackColor = Color.Transparent;
            txLabel.Font = new Font("Consolas", 9f, FontStyle.Bold);
            // The TX label sits 380 px from the right edge but never left of 230. On a 672 px card
            // it lands at 292.
            txLabel.Left = Math.Max(230, card.Width - 380);
            txLabel.Top = 24;
            txLabel.Width = 140;
            txLabel.Height = 20;
            txLabel.TextAlign = ContentAlignment.MiddleLeft;
            txLabel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            card.Controls.Add(txLabel);

            // The three output buttons sit at 18, 88 and 158 px. Each is 64 px wide, which leaves
            // a 6 px gap between them.
            AddOutputModeButton(card, net, ChannelOutputMode.Left, "LEFT", 18, 136, outputMode);
            AddOutputModeButton(card, net, ChannelOutputMode.Both, "BOTH", 88, 136, outputMode);
            AddOutputModeButton(card, net, ChannelOutputMode.Right, "RIGHT", 158, 136, outputMode);

            // During capture the button shows the combo pressed so far, or a prompt if none.
            // Otherwise it shows the saved combo or "Set key".
            string keyButtonText = waitingForThisKey
                ? (pendingInputCombo.Count == 0 ? "Press keys..." : HumanCombo(pendingInputCombo))
                : (hasKeyCombo ? HumanCombo(keyCombo) : "Set key");
            Button setKey = Button(keyButtonText, false, waitingForThisKey ? 188 : 180);
            setKey.Name = "key_button_" + net.Id;
            setKey.Tag = net;
            // The 58 px right offset leaves room for the 34 px save or clear button plus its 16 px
            // margin and an 8 px gap. On a 672 px card the key button spans 434 to 614 and the
            // small button starts at 622.
            setKey.Left = card.Width - setKey.Width - (waitingForThisKey || hasKeyCombo ? 58 : 16);
            setKey.Top = 18;
            setKey.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            setKey.Click += delegate(object sender, EventArgs e)
            {
                Button clicked = sender as Button;
                // The net comes from the button's Tag, and BeginSetKey receives null if the Tag is
                // not a NetInfo.
                BeginSetKey(clicked == null ? null : clicked.Tag as NetInfo);
            };
            card.Controls.Add(setKey);

            // At most one small button is added. Save appears while this net is capturing keys,
            // and clear appears only when a combo is saved.
            if (waitingForThisKey)
            {
                Button saveKey = Button("✓", true, 34);
                saveKey.Name = "key_save_" + net.Id;
                saveKey.Left = card.Width - saveKey.Width - 16;
                saveKey.Top = 18;
                saveKey.Anchor = AnchorStyles.Top | AnchorStyles.Right;
                saveKey.Click += delegate(object sender, EventArgs e)
                {
                    SavePendingKeyCombo();
                };
                card.Controls.Add(saveKey);
            }
            else if (hasKeyCombo)
            {
                Button clear = Button("X", false, 34);
                clear.Name = "key_clear_" + net.Id;
                clear.Left = card.Width - clear.Width - 16;
                clear.Top = 18;
                clear.Anchor = AnchorStyles.Top | AnchorStyles.Right;
                clear.Click += delegate(object sender, EventArgs e)
                {
                    // Clearing removes only the per-net combo for this guild. The status text
                    // tells the user the net still answers its CynoVik key.
                    config.SetKeyComboForNet(currentGuildId, net.Id, "");
                    RenderChannels();
                    SaveConfigSoon();
                    SetNetworkStatus(net.Name + " uses its CynoVik key only.", warn);
                };
                card.Controls.Add(clear);
            }

            Label inLabel = new Label();
            inLabel.Text = "IN CHIRP";
            inLabel.ForeColor = muted;
            inLabel.BackColor = Color.Transparent;
            inLabel.Font = new Font("Consolas", 9f, FontStyle.Bold);
            inLabel.Left = 236;
            inLabel.Top = 88;
            inLabel.Width = 78;
            inLabel.Height = 20;
            card.Controls.Add(inLabel);

            // The cue list shares the slider's width rule, at least 240 px and otherwise card
            // width less 342. On a 672 px card both are 330 px wide, starting at 318.
            ComboBox cueCombo = DeviceCombo(Math.Max(240, card.Width - 342));
            cueCombo.Left = 318;
            cueCombo.Top = 80;
            cueCombo.Height = 32;
            cueCombo.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            cueCombo.Tag = net;
            // The list is filled and the saved cue selected before the change handler is attached,
            // so the initial selection does not write to config.
            PopulateChirpCombo(cueCombo, ChirpSoundLibrary.InboundOptions(), selectedCue);
            cueCombo.SelectedIndexChanged += delegate(object sender, EventArgs e)
            {
                ComboBox clickedCombo = sender as ComboBox;
                NetInfo clickedNet = clickedCombo == null ? null : clickedCombo.Tag as NetInfo;
                ChirpSoundOption clickedCue = clickedCombo == null ? null : clickedCombo.SelectedItem as ChirpSoundOption;
                if (clickedNet == null || clickedCue == null) return;
                config.SetInboundCueSoundForNet(currentGuildId, clickedNet.Id, clickedCue.Id);
                SaveConfigSoon();
            };
            card.Controls.Add(cueCombo);

            Label volumeLabel = new Label();
            // The slider handler captures this label and keeps its text in step with the value.
            volumeLabel.Text = "VOL " + volume + "%";
            volumeLabel.ForeColor = text;
            volumeLabel.BackColor = Color.Transparent;
            volumeLabel.Font = new Font("Consolas", 9f, FontStyle.Bold);
            volumeLabel.Left = 236;
            volumeLabel.Top = 152;
            volumeLabel.Width = 78;
            volumeLabel.Height = 20;
            card.Controls.Add(volumeLabel);

            RadioVolumeSlider slider = new RadioVolumeSlider();
            slider.Minimum = 0;
            slider.Maximum = 100;
            // The stored volume is set before ValueChanged is hooked, so building the card does
            // not trigger a save.
            slider.Value = volume;
            slider.Left = 318;
            slider.Top = 144;
            slider.Width = Math.Max(240, card.Width - 342);
            slider.Height = 28;
            slider.BackColor = card.BackColor;
            slider.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            slider.Tag = net;
            // Every slider move persists the volume through the debounced SaveConfigSoon. Received
            // audio reads the net's volume from the config for each packet, so the change is live.
            slider.ValueChanged += delegate(object sender, EventArgs e)
            {
                RadioVolumeSlider clickedSlider = sender as RadioVolumeSlider;
                NetInfo clickedNet = clickedSlider == null ? null : clickedSlider.Tag as NetInfo;
                if (clickedNet == null) return;
                config.SetVolumeForNet(currentGuildId, clickedNet.Id, clickedSlider.Value);
                volumeLabel.Text = "VOL " + clickedSlider.Value + "%";
                SaveConfigSoon();
            };
            card.Controls.Add(slider);
            return card;
        }

        /// <summary>
        /// Adds one output-mode button to a card. The name "output_{netId}_{mode}" is what
        /// RefreshOutputModeButtons matches on. Labels longer than two characters get 64 px, so
        /// LEFT, BOTH and RIGHT are all 64 wide.
        /// </summary>
        private void AddOutputModeButton(Control parent, NetInfo net, ChannelOutputMode mode, string label, int left, int top, ChannelOutputMode currentMode)
        {
            bool selected = currentMode == mode;
            Button button = Button(label, selected, label.Length > 2 ? 64 : 46);
            button.Font = new Font("Bahnschrift SemiBold", 9.5f, FontStyle.Bold);
            button.Height = 34;
            button.Left = left;
            button.Top = top;
            button.Name = "output_" + net.Id + "_" + mode.ToString();
            button.Tag = net;
            button.Click += delegate(object sender, EventArgs e)
            {
                Button clicked = sender as Button;
                NetInfo clickedNet = clicked == null ? null : clicked.Tag as NetInfo;
                if (clickedNet == null) return;
                // For the net currently transmitting, the change goes through
                // ApplyActiveOutputMode. Any other net has its mode saved to config and only the
                // buttons on this card restyled. The status line is updated either way.
                if (activeNetId == clickedNet.Id) ApplyActiveOutputMode(mode);
                else
                {
                    config.SetOutputModeForNet(currentGuildId, clickedNet.Id, mode);
                    SaveConfigSoon();
                    RefreshOutputModeButtons(parent, clickedNet.Id);
                }
                SetNetworkStatus(clickedNet.Name + " audio output: " + HumanOutputMode(mode), accent);
            };
            parent.Controls.Add(button);
        }

        /// <summary>
        /// Restyles the output buttons of one net inside one parent using the saved mode.
        /// Non-positive ids or a null parent do nothing, and only SciFiButton children with a name
        /// are considered.
        /// </summary>
        private void RefreshOutputModeButtons(Control parent, int netId)
        {
            if (parent == null || netId <= 0) return;
            ChannelOutputMode selectedMode = config.OutputModeForNet(currentGuildId, netId);
            string selectedSuffix = "_" + selectedMode.ToString();
            foreach (Control control in parent.Controls)
            {
                SciFiButton button = control as SciFiButton;
                if (button == null || string.IsNullOrEmpty(button.Name)) continue;
                // The prefix ends with an underscore, so net 7 matches "output_7_Left" but not
                // "output_71_Left".
                if (!button.Name.StartsWith("output_" + netId + "_", StringComparison.OrdinalIgnoreCase)) continue;
                // The suffix comes from the saved mode, so with mode Left only the button ending
                // in "_Left" is highlighted and the others get panelStrong.
                bool selected = button.Name.EndsWith(selectedSuffix, StringComparison.OrdinalIgnoreCase);
                button.AccentFill = selected;
                button.BackColor = selected ? accent : panelStrong;
                button.Invalidate();
            }
        }

        /// <summary>
        /// Joins member names into a single roster line, removing duplicates by UserId or, when
        /// that is empty, by Name.
        /// </summary>
        private string BuildRosterText(NetInfo net)
        {
            if (net.Members.Count == 0) return "USERS  none assigned";
            List<string> names = new List<string>();
            HashSet<string> seen = new HashSet<string>();
            foreach (ChannelMember member in net.Members)
            {
                string id = !string.IsNullOrEmpty(member.UserId) ? member.UserId : member.Name;
                // Members with neither an id nor a name are skipped. A member with an id but no
                // name is still marked as seen but adds no text.
                if (string.IsNullOrEmpty(id) || !seen.Add(id)) continue;
                if (!string.IsNullOrEmpty(member.Name)) names.Add(member.Name);
            }

            // A list made only of nameless members also reads "none assigned". For example,
            // members A (id 1), A (id 1) and B (no id) give "USERS  A, B".
            return names.Count == 0 ? "USERS  none assigned" : "USERS  " + string.Join(", ", names.ToArray());
        }

        /// <summary>
        /// Builds the placeholder shown when no net qualifies. It uses the same width rule as the
        /// net cards so the two line up, with a grey border instead of the accent color.
        /// </summary>
        private Control BuildNoAssignedChannelsCard()
        {
            Panel card = new Panel();
            EnableDoubleBuffer(card);
            card.Width = assignedChannelFlow == null ? 600 : Math.Max(560, assignedChannelFlow.ClientSize.Width - 28);
            card.Height = 118;
            card.Margin = new Padding(0, 0, 0, 12);
            card.Padding = new Padding(18);
            card.BackColor = Color.FromArgb(17, 23, 31);
            card.Paint += delegate(object sender, PaintEventArgs e)
            {
                Panel panel = sender as Panel;
                if (panel == null) return;
                Rectangle rect = new Rectangle(0, 0, panel.Width - 1, panel.Height - 1);
                using (Pen border = new Pen(Color.FromArgb(95, 167, 176, 189), 1f))
                {
                    e.Graphics.DrawRectangle(border, rect);
                }
            };

            Label title = new Label();
            title.Text = "AWAITING ADMIN ASSIGNMENT";
            title.ForeColor = warn;
            title.Font = new Font("Bahnschrift SemiBold", 13f, FontStyle.Bold);
            title.Left = 18;
            title.Top = 18;
            title.Width = 520;
            title.Height = 28;
            card.Controls.Add(title);

            Label body = new Label();
            body.Text = "No active radio nets assigned.";
            body.ForeColor = muted;
            body.Font = new Font("Segoe UI", 10f, FontStyle.Regular);
            body.Left = 18;
            body.Top = 54;
            body.Width = 520;
            body.Height = 26;
            card.Controls.Add(body);
            return card;
        }

        /// <summary>
        /// Starts the voice socket and audio devices on a worker thread unless they are already
        /// running or starting. It needs an open control socket field. Device choices, guild and
        /// display name are read here on the calling thread and passed to the worker.
        /// </summary>
        private void EnsureAudioReady()
        {
            if (socket == null) return;

            int inputDevice = SelectedInputDevice();
            int outputDevice = SelectedOutputDevice();
            string guildId = currentGuildId;
            string displayName = ClientConfig.CleanDisplayName(config.DisplayName, "Operator");
            bool partialAudio;
            int generation;

            lock (audioLifecycleLock)
            {
                // It returns when a start is underway or when both output and capture exist. The
                // check and the flag read share audioLifecycleLock with the start worker.
                if (audioStarting || output != null && capture != null) return;
                // Any leftover part of a previous session counts as partial. StopAudio(true,
                // false) then disposes it and closes the voice socket, but keeps the active net
                // and PTT state.
                partialAudio = output != null || capture != null || receiveMixer != null || voiceSocket != null;
            }
            if (partialAudio) StopAudio(true, false);

            // The generation is bumped after StopAudio, which also bumps it, so this start holds
            // the newest number. Older workers then fail their currency checks.
            lock (audioLifecycleLock)
            {
                audioStarting = true;
                audioGeneration++;
                generation = audioGeneration;
            }
            CrashLog.Info("EnsureAudioReady. Generation=" + generation + " Input=" + inputDevice + " Output=" + outputDevice + " Backend=naudio-wasapi");
            SetNetworkStatus("Starting WASAPI audio devices...", warn);

            Thread startWorker = new Thread(delegate()
            {
                StartAudioWorker(generation, guildId, displayName, inputDevice, outputDevice);
            });
            startWorker.IsBackground = true;
            startWorker.Name = "CynoVik Audio Start";
            startWorker.Start();
        }

        /// <summary>
        /// Builds in order the voice socket, output player, receive mixer, encoder and capture.
        /// After each blocking step it returns if its generation is stale or the voice socket
        /// closed. On success it publishes them into the fields and nulls the locals. Whatever is
        /// still in a local reaches the finally block and is disposed.
        /// </summary>
        private void StartAudioWorker(int generation, string guildId, string displayName, int inputDevice, int outputDevice)
        {
            StarWebSocket createdVoice = null;
            WaveOutPlayer createdOutput = null;
            ReceiveAudioMixer createdMixer = null;
            WaveInCapture createdCapture = null;
            PcmAudioEncoder createdEncoder = null;
            try
            {
                CrashLog.Info("Audio start worker begin. Generation=" + generation);
                if (!IsAudioGenerationCurrent(generation)) return;

                createdVoice = ConnectVoiceSocket(guildId, displayName);
                if (!IsAudioGenerationCurrent(generation) || !createdVoice.IsOpen) return;

                createdOutput = new WaveOutPlayer();
                createdOutput.Start(outputDevice);
                if (!IsAudioGenerationCurrent(generation) || !createdVoice.IsOpen) return;

                createdMixer = new ReceiveAudioMixer(createdOutput, true);
                createdMixer.Start();

                createdEncoder = new PcmAudioEncoder();
                createdCapture = new WaveInCapture();
                // The capture callback is attached before Start so no captured buffer is missed.
                createdCapture.DataAvailable += OnAudioCaptured;
                createdCapture.Start(inputDevice);
                if (!IsAudioGenerationCurrent(generation) || !createdVoice.IsOpen) return;

                // Liveness is reset before the objects are published, so the watchdog measures
                // capture age from this moment and not from an earlier session.
                ResetAudioLiveness();
                voiceSocket = createdVoice;
                output = createdOutput;
                receiveMixer = createdMixer;
                capture = createdCapture;
                // The encoder is published under audioCodecLock, the same lock StopAudio takes
                // when it resets and drops it.
                lock (audioCodecLock) pcmEncoder = createdEncoder;
                lock (audioLifecycleLock) audioStarting = false;

                CrashLog.Info("Audio start worker ready. Generation=" + generation + " Capture={" + createdCapture.Diagnostics + "} Output={" + createdOutput.Diagnostics + "}");
                PostToUi(delegate()
                {
                    if (pttLabel != null)
                    {
                        pttLabel.Text = activeNetId < 0 ? "PTT IDLE" : "PTT ACTIVE";
                        pttLabel.ForeColor = activeNetId < 0 ? muted : warn;
                    }
                    SetNetworkStatus("WASAPI audio ready for mic input and overlapping radio playback.", accent);
                });

                // Ownership has passed to the fields, so clearing the locals keeps the finally
                // block from disposing live objects.
                createdVoice = null;
                createdOutput = null;
                createdMixer = null;
                createdCapture = null;
                createdEncoder = null;
            }
            catch (Exception ex)
            {
                CrashLog.Write(ex);
                lock (audioLifecycleLock) { if (generation == audioGeneration) audioStarting = false; }
                // Only a current start's failure stops audio; a newer start keeps its session.
                PostToUi(delegate() { if (!IsAudioGenerationCurrent(generation)) return; StopAudio(); SetNetworkStatus("Audio failed: " + ex.Message, danger); });
            }
            finally
            {
                // A start that gave up (its voice socket closed) clears the flag too, so the
                // watchdog can start audio again.
                lock (audioLifecycleLock) { if (generation == audioGeneration) audioStarting = false; }
                if (createdCapture != null || createdMixer != null || createdOutput != null || createdVoice != null)
                {
                    DisposeAudioObjectsAsync(createdMixer, createdCapture, createdOutput, createdVoice);
                }
            }
        }

        /// <summary>
        /// Returns false once the form is closing or after any StopAudio or EnsureAudioReady has
        /// bumped the generation past this number.
        /// </summary>
        private bool IsAudioGenerationCurrent(int generation)
        {
            lock (audioLifecycleLock) return !closing && generation == audioGeneration;
        }

        /// <summary>
        /// Capture time is set to now so a stall is counted from the start. Send and receive times
        /// are zero, which AgeMs reports as -1 for "never".
        /// </summary>
        private void ResetAudioLiveness()
        {
            long now = DateTime.UtcNow.Ticks;
            Interlocked.Exchange(ref lastCaptureTicks, now);
            Interlocked.Exchange(ref lastSendTicks, 0L);
            Interlocked.Exchange(ref lastReceiveTicks, 0L);
            Interlocked.Exchange(ref capturePeakSample, 0);
        }

        /// <summary>
        /// Logs a diagnostics line at most every 30 seconds, with the first tick always logging. It
        /// then checks audio health, but only while the control socket is open, the view's
        /// operation is open and no start is running.
        /// </summary>
        private void AudioWatchdogTick()
        {
            if (closing) return;
            long now = DateTime.UtcNow.Ticks;
            long lastLog = Interlocked.Read(ref lastAudioWatchLogTicks);
            if (lastLog == 0L || new TimeSpan(now - lastLog).TotalSeconds >= 30)
            {
                Interlocked.Exchange(ref lastAudioWatchLogTicks, now);
                WaveInCapture currentCapture = capture;
                WaveOutPlayer currentOutput = output;
                CrashLog.Info("Audio watchdog. Control=" + (socket != null && socket.IsOpen) + " Voice=" + (voiceSocket != null && voiceSocket.IsOpen) + " Starting=" + audioStarting + " Ready=" + (capture != null && output != null) + " Capture={" + (currentCapture == null ? "none" : currentCapture.Diagnostics) + "} Output={" + (currentOutput == null ? "none" : currentOutput.Diagnostics) + "} ActiveNet=" + activeNetId + " CaptureRecoveryPending=" + (Interlocked.CompareExchange(ref captureRecoveryPending, 0, 0) != 0) + " AudioRecoveryPending=" + (Interlocked.CompareExchange(ref audioRecoveryPending, 0, 0) != 0) + " Captured=" + Interlocked.Read(ref capturedAudioFrames) + " Sent=" + Interlocked.Read(ref sentAudioPackets) + " Received=" + Interlocked.Read(ref receivedAudioPackets) + " LastCaptureMs=" + AgeMs(Interlocked.Read(ref lastCaptureTicks), now) + " LastSendMs=" + AgeMs(Interlocked.Read(ref lastSendTicks), now) + " LastReceiveMs=" + AgeMs(Interlocked.Read(ref lastReceiveTicks), now));
            }

            if (socket == null || !socket.IsOpen || currentView == null || !currentView.OperationOpen) return;
            bool starting;
            lock (audioLifecycleLock) starting = audioStarting;
            if (starting) return;

            // Missing devices or a closed voice socket need a full restart, which
            // QueueAudioRecovery schedules through EnsureAudioReady.
            if (capture == null || output == null)
            {
                QueueAudioRecovery("audio objects missing");
                return;
            }
            if (voiceSocket == null || !voiceSocket.IsOpen)
            {
                QueueAudioRecovery("voice socket not open");
                return;
            }

            long capturedAt = Interlocked.Read(ref lastCaptureTicks);
            int captureAge = AgeMs(capturedAt, now);
            // While a net is transmitting, capture may be silent for at most 2500 ms, otherwise
            // 15000 ms. For example, active net 4 with the last capture 3000 ms ago queues a
            // capture restart.
            int captureAllowance = activeNetId > 0 ? 2500 : 15000;
            if (capturedAt > 0 && captureAge > captureAllowance)
            {
                QueueCaptureRecovery("capture stalled for " + captureAge + "ms activeNet=" + activeNetId);
            }
        }

        /// <summary>
        /// Converts a tick stamp to age in milliseconds against nowTicks. Zero or negative stamps
        /// mean unset and give -1, and stamps at or after now give 0. 25,000,000 ticks of age gives
        /// 2500, and very large ages clamp to int.MaxValue.
        /// </summary>
        private static int AgeMs(long ticks, long nowTicks)
        {
            if (ticks <= 0) return -1;
            long age = nowTicks - ticks;
            if (age <= 0) return 0;
            long ms = age / TimeSpan.TicksPerMillisecond;
            return ms > int.MaxValue ? int.MaxValue : (int)ms;
        }

        /// <summary>
        /// Schedules EnsureAudioReady on the UI thread. Exchange returns the previous flag, so a
        /// nonzero result means a recovery is already queued and this call does nothing.
        /// </summary>
        private void QueueAudioRecovery(string reason)
        {
            if (closing) return;
            if (Interlocked.Exchange(ref audioRecoveryPending, 1) != 0) return;
            CrashLog.Info("Audio recovery queued. Reason=" + reason);
            Thread worker = new Thread(delegate()
            {
                try
                {
                    if (!closing) PostToUi(delegate() { if (!closing) EnsureAudioReady(); });
                }
                finally
                {
                    // The flag clears as soon as the call is posted, not when the restart
                    // finishes. Repeats are then held off by EnsureAudioReady's own starting
                    // check.
                    Interlocked.Exchange(ref audioRecoveryPending, 0);
                }
            });
            worker.IsBackground = true;
            worker.Name = "CynoVik Audio Recovery";
            worker.Start();
        }

        /// <summary>
        /// Restarts only the capture device, with at most one such recovery pending. Through
        /// SafeMci.SendString it sends "close star_stream_0 wait", and "close all wait" only when
        /// that first command returns zero. Nonzero results are turned into text and logged.
        /// </summary>
        private void QueueCaptureRecovery(string reason)
        {
            if (closing) return;
            if (Interlocked.Exchange(ref captureRecoveryPending, 1) != 0) return;
            CrashLog.Info("Capture recovery queued. Reason=" + reason);
            Thread worker = new Thread(delegate()
            {
                try
                {
                    WaveInCapture originalCapture = capture;
                    if (closing || originalCapture == null) return;
                    IntPtr result = SafeMci.SendString("close star_stream_0 wait");
                    if (result != IntPtr.Zero)
                    {
                        StringBuilder buffer = new StringBuilder(256);
                        SafeMci.GetErrorString(result, buffer, (uint)buffer.Capacity);
                        CrashLog.Info("Capture recovery close result: " + buffer);
                    }
                    else
                    {
                        IntPtr retryResult = SafeMci.SendString("close all wait");
                        if (retryResult != IntPtr.Zero)
                        {
                            StringBuilder buffer = new StringBuilder(256);
                            SafeMci.GetErrorString(retryResult, buffer, (uint)buffer.Capacity);
                            CrashLog.Info("Capture recovery close-all result: " + buffer);
                        }
                        else CrashLog.Info("Capture recovery close result: ok");
                    }
                    if (closing) return;
                    // The restart runs on the UI thread and only if the capture field still holds
                    // the instance seen at the start. A full reset or stop in the meantime leaves
                    // the new objects alone.
                    MethodInvoker startMethod = delegate()
                    {
                        WaveInCapture currentCapture = capture;
                        if (closing || currentCapture == null || !ReferenceEquals(currentCapture, originalCapture)) return;
                        try
                        {
                            currentCapture.Stop();
                            currentCapture.Start(SelectedInputDevice());
                            CrashLog.Info("Capture recovery restarted. Capture={" + currentCapture.Diagnostics + "}");
                        }
                        catch (Exception ex)
                        {
                            CrashLog.Write(ex);
                            // If Stop or Start throws, the whole audio stack is rebuilt through
                            // EnsureAudioReady.
                            CrashLog.Info("Capture recovery restart failed. Falling back to full audio reset. Error=" + ex.Message);
                            EnsureAudioReady();
                        }
                    };
                    if (closing) return;
                    // The worker waits for the restart attempt, so the pending flag in finally
                    // clears only after it has run.
                    UiInvokeWait(startMethod);
                }
                catch (Exception ex)
                {
                    CrashLog.Write(ex);
                }
                finally
                {
                    Interlocked.Exchange(ref captureRecoveryPending, 0);
                }
            });
            worker.IsBackground = true;
            worker.Name = "CynoVik Capture Recovery";
            worker.Start();
        }

        /// <summary>
        /// Full stop: closes the voice socket and clears the PTT and overlay state.
        /// </summary>
        private void StopAudio()
        {
            StopAudio(true, true);
        }

        /// <summary>
        /// Same as the full stop, with a choice of whether to close the voice socket.
        /// </summary>
        private void StopAudio(bool closeVoiceSocket)
        {
            StopAudio(closeVoiceSocket, true);
        }

        /// <summary>
        /// Bumps the generation so in-flight start workers abandon their objects, and clears both
        /// recovery flags. The fields are nulled at once, so later checks see no audio while the
        /// old objects are disposed on a background thread.
        /// </summary>
        private void StopAudio(bool closeVoiceSocket, bool clearRadioState)
        {
            CrashLog.Info("StopAudio. CloseVoiceSocket=" + closeVoiceSocket + " ClearRadioState=" + clearRadioState);
            lock (audioLifecycleLock)
            {
                audioGeneration++;
                audioStarting = false;
            }
            Interlocked.Exchange(ref audioRecoveryPending, 0);
            Interlocked.Exchange(ref captureRecoveryPending, 0);

            if (clearRadioState)
            {
                // The active net's PTT is released with its local window closed and a false state
                // sent, so no transmission is left open. activeNetId then returns to -1.
                int releasedNetId = activeNetId;
                if (releasedNetId > 0)
                {
                    CloseLocalPttWindow(releasedNetId, "stop-audio");
                    SendPttState(releasedNetId, false);
                }
                activeNetId = -1;
                activeInputs.Clear();
            }

            ReceiveAudioMixer oldMixer = receiveMixer;
            WaveInCapture oldCapture = capture;
            WaveOutPlayer oldOutput = output;
            StarWebSocket oldVoiceSocket = null;

            receiveMixer = null;
            capture = null;
            output = null;
            // Per-stream receive cue state is cleared under receiveCueLock, whether or not radio
            // state is kept.
            lock (receiveCueLock) receiveCueByStream.Clear();
            if (clearRadioState)
            {
                receiveOverlayEntries.Clear();
                ClearOverlay();
            }
            lock (audioCodecLock)
            {
                if (pcmEncoder != null) pcmEncoder.Reset();
                pcmEncoder = null;
            }

            if (closeVoiceSocket)
            {
                // The flag is set before the voice socket is taken out of the field and disposed,
                // so its close can be told apart from an unexpected drop.
                intentionalVoiceSocketClose = true;
                oldVoiceSocket = voiceSocket;
                voiceSocket = null;
            }

            DisposeAudioObjectsAsync(oldMixer, oldCapture, oldOutput, oldVoiceSocket);

            if (clearRadioState && pttLabel != null)
            {
                pttLabel.Text = "PTT IDLE";
                pttLabel.ForeColor = muted;
            }
        }

        /// <summary>
        /// Disposes the given audio objects on a background thread in the order mixer, capture,
        /// player, socket. Each has its own try, so a failing Dispose does not skip the rest, and
        /// all-null input starts no thread.
        /// </summary>
        private void DisposeAudioObjectsAsync(ReceiveAudioMixer mixer, WaveInCapture input, WaveOutPlayer player, StarWebSocket voice)
        {
            if (mixer == null && input == null && player == null && voice == null) return;
            Thread cleanup = new Thread(delegate()
            {
                try { if (mixer != null) mixer.Dispose(); } catch { }
                try { if (input != null) input.Dispose(); } catch { }
                try { if (player != null) player.Dispose(); } catch { }
                try { if (voice != null) voice.Dispose(); } catch { }
            });
            cleanup.IsBackground = true;
            cleanup.Name = "CynoVik Audio Cleanup";
            cleanup.Start();
        }

        /// <summary>
        /// Opens a voice-mode socket with the same handshake-then-join order as the control socket,
        /// using the backend address and token from config at call time. On success the caller owns
        /// the returned socket.
        /// </summary>
        private StarWebSocket ConnectVoiceSocket(string guildId, string displayName)
        {
            if (string.IsNullOrEmpty(guildId)) throw new InvalidOperationException("Choose a Discord server before starting voice.");
            CrashLog.Info("ConnectVoiceSocket guild=" + guildId);
            // The flag is cleared before the new socket can raise any close event.
            intentionalVoiceSocketClose = false;

            StarWebSocket createdVoiceSocket = new StarWebSocket();
            createdVoiceSocket.TextReceived += OnVoiceSocketText;
            // Binary frames from both sockets go to the same OnSocketBinary handler, while text
            // frames have separate handlers.
            createdVoiceSocket.BinaryReceived += OnSocketBinary;
            createdVoiceSocket.Closed += delegate(string message) { OnVoiceSocketClosed(createdVoiceSocket, message); };
            try
            {
                createdVoiceSocket.Connect(config.BackendUrl, config.SessionToken);
                createdVoiceSocket.SendTextBlocking(PcmAudioPacket.HandshakeJson());
                createdVoiceSocket.SendTextBlocking("{\"type\":\"join\",\"guildId\":\"" + EscapeJson(guildId) + "\",\"displayName\":\"" + EscapeJson(displayName) + "\",\"mode\":\"voice\"}");
            }
            catch
            {
                // A socket that failed to connect or join is never handed back, so it goes here.
                createdVoiceSocket.Dispose();
                throw;
            }
            return createdVoiceSocket;
        }

        /// <summary>
        /// Stops audio and releases the control socket, leaving the UI offline with its user and
        /// assignment lists cleared. The generation bump comes first, so a connect still in flight
        /// will dispose its socket instead of publishing it.
        /// </summary>
        private void LeaveNetwork()
        {
            CrashLog.Info("LeaveNetwork.");
            Interlocked.Increment(ref networkConnectGeneration);
            StopAudio();
            // The intentional-close flag is set before the socket is released for disposal.
            intentionalSocketClose = true;
            StarWebSocket socketToDispose = socket;
            socket = null;
            DisposeSocketAsync(socketToDispose, "CynoVik Control Socket Cleanup");
            SetConnectionState("OFFLINE", muted);
            if (connectedUsersList != null) connectedUsersList.Items.Clear();
            if (channelAssignmentFlow != null) channelAssignmentFlow.Controls.Clear();
        }

        /// <summary>
        /// Disposes a socket on a named background thread, ignoring any exception. A null socket
        /// does nothing.
        /// </summary>
        private void DisposeSocketAsync(StarWebSocket socketToDispose, string name)
        {
            if (socketToDispose == null) return;
            Thread cleanup = new Thread(delegate() { try { socketToDispose.Dispose(); } catch { } });
            cleanup.IsBackground = true;
            cleanup.Name = name;
            cleanup.Start();
        }
    }
}
