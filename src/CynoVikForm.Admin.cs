/*
 * Runs the admin and session side of the client form. It turns server JSON into a guild view and
 * admin rosters, and lets an admin drag users between net rosters. Roster edits change the lists
 * at once and are then sent over the control socket as admin.assign or admin.unassign messages, so
 * the lists move before the next server state message redraws them. Net add, rename and remove,
 * and server resyncs, run on worker threads. Each worker captures the guild, URL and token on the
 * UI thread, builds its own API object, and hands the reloaded view back through PostToUi, where a
 * generation counter or guild check drops stale results. The code also handles control and voice
 * socket closes, keeps the receive overlay current, and loads audio devices, overlay displays and
 * window bounds from config.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using NAudio.Wave;
using NAudio.CoreAudioApi;

namespace CynoVik.Client {
    internal sealed partial class CynoVikForm : Form {
        /// <summary>
        /// Rebuilds the overlay from the active transmit net and the receive entries seen in the
        /// last ten seconds. The render time is recorded even when the overlay is disabled, in
        /// which case the overlay is cleared and the timer stopped without touching the entries.
        /// </summary>
        private void RefreshOverlayState() {
            if (overlayForm == null) return;
            lastOverlayRender = DateTime.UtcNow;
            if (!config.OverlayEnabled) {
                overlayClearTimer.Stop();
                overlayForm.ClearStatus();
                return;
            }
            // Entries older than the cutoff are removed from the dictionary, not just hidden. For
            // example, an entry last seen 12 seconds ago is dropped, while one seen 8 seconds ago
            // stays.
            DateTime cutoff = DateTime.UtcNow.AddSeconds(-10);
            List<string> stale = new List<string>();
            // Stale keys are collected first because removing from a dictionary while enumerating
            // it throws.
            foreach (KeyValuePair<string, ReceiveOverlayEntry> pair in receiveOverlayEntries) if (pair.Value.LastSeen < cutoff) stale.Add(pair.Key);
            foreach (string key in stale) receiveOverlayEntries.Remove(key);
            string transmitChannel = "";
            // An id of zero or less means no transmit net. A net id missing from the current view
            // also leaves the transmit channel empty.
            if (activeNetId > 0) {
                NetInfo activeNet = FindNetById(activeNetId);
                if (activeNet != null) transmitChannel = activeNet.Name;
            }
            List<string> receiveLines = new List<string>();
            foreach (KeyValuePair<string, ReceiveOverlayEntry> pair in receiveOverlayEntries) {
                ReceiveOverlayEntry entry = pair.Value;
                // Each line reads "name / channel", with "Unknown" standing in for an empty name.
                string displayName = string.IsNullOrEmpty(entry.Name) ? "Unknown" : entry.Name;
                receiveLines.Add(displayName + " / " + entry.Channel);
            }
            overlayForm.SetStatus(transmitChannel, receiveLines);
            // The clear timer runs only while the overlay shows something. It is not restarted if
            // it is already running, so its interval is not reset on every refresh.
            if (transmitChannel.Length == 0 && receiveLines.Count == 0) overlayClearTimer.Stop();
            else if (!overlayClearTimer.Enabled) overlayClearTimer.Start();
        }

        /// <summary>
        /// Empties the receive entries so a later refresh cannot bring them back. The null checks
        /// let this run before the timer or overlay form exist.
        /// </summary>
        private void ClearOverlay() {
            if (overlayClearTimer != null) overlayClearTimer.Stop();
            receiveOverlayEntries.Clear();
            if (overlayForm != null) overlayForm.ClearStatus();
        }

        private void OnSocketClosed(StarWebSocket closedSocket, string reason) {
            // The handler's work is deferred through PostToUi. The socket comparison and flag
            // reads happen there, against the form's state at that moment.
            PostToUi(delegate() {
                // The flag is read once so that the log line and the check below use the same
                // value.
                bool intentionalClose = intentionalSocketClose;
                CrashLog.Info("Control socket closed. CurrentMatch=" + (closedSocket == socket) + " IntentionalClose=" + intentionalClose + " Guild=" + currentGuildId + " Message=" + reason);
                // Closures from an older socket are ignored. A reconnect that already replaced the
                // socket is not torn down by the old connection's close event. Deliberate closes
                // and closes while the form is closing are ignored as well.
                if (closedSocket != socket || IsDisposed || Disposing || closing || intentionalClose || pendingCloseStatus.StartsWith("Disconnected from operation", StringComparison.OrdinalIgnoreCase)) return;
                // The reference is cleared first so the rest of the client treats the network as
                // down before the lists and audio are reset.
                socket = null;
                // The null checks allow a close to arrive before the admin controls are built.
                if (connectedUsersList != null) connectedUsersList.Items.Clear();
                if (channelAssignmentFlow != null) channelAssignmentFlow.Controls.Clear();
                StopAudio();
                SetConnectionState("OFFLINE", muted);
                // Bumping the generation makes any admin net action still in flight drop its
                // result when it posts back. The buttons it disabled are re-enabled here instead.
                adminNetActionGeneration++;
                SetAdminNetButtonsEnabled(true);
                string status = "Operator network closed.";
                // The reason text is matched case-insensitively and the first match wins. An empty
                // reason keeps the generic message.
                if (reason.IndexOf("Application client shutdown", StringComparison.OrdinalIgnoreCase) >= 0) {
                    status = "Edit token changed. Please reconnect and join the game again.";
                } else if (reason.IndexOf("Operation was deleted", StringComparison.OrdinalIgnoreCase) >= 0) {
                    status = "This Discord operation is ended. Choose another host or start a new operation on Discord.";
                } else if (!string.IsNullOrEmpty(reason)) {
                    status = "Operator network closed: " + reason;
                }
                SetNetworkStatus(status, danger);
            });
        }

        /// <summary>
        /// Reacts to the voice socket closing. The outcome depends on whether the control socket is
        /// still open.
        /// </summary>
        private void OnVoiceSocketClosed(StarWebSocket closedSocket, string reason) {
            PostToUi(delegate() {
                bool intentional = intentionalVoiceSocketClose;
                CrashLog.Info("Voice socket closed. CurrentMatch=" + (closedSocket == voiceSocket) + " IntentionalClose=" + intentional + " Message=" + reason);
                if (closedSocket != voiceSocket || intentional) return;
                // With no open control socket, the operation is treated as over and the client
                // goes offline.
                if (socket == null || !socket.IsOpen) {
                    StopAudio();
                    SetConnectionState("OFFLINE", muted);
                    SetNetworkStatus("Operation ended. Choose another Discord server.", warn);
                } else {
                    // With the control socket still open, the state is not set to OFFLINE. Audio
                    // is rebuilt only when a guild view is loaded.
                    StopAudio(false);
                    if (currentView != null) {
                        EnsureAudioReady();
                        SetNetworkStatus("Voice reconnecting...", warn);
                    } else {
                        SetNetworkStatus("Voice connection closed: " + reason, warn);
                    }
                }
                // StopAudio released any keyed net, so the cards are drawn again.
                if (networkPanel != null && networkPanel.Visible) RenderChannels();
            });
        }

        /// <summary>
        /// Builds a GuildView from the server's view object. It skips non-object items, net ids of
        /// zero or less, and repeated net ids, keeping the first. Members within a net are
        /// deduplicated the same way, so the result has unique nets and unique members per net.
        /// </summary>
        private GuildView ParseGuildView(Dictionary<string, object> viewObj) {
            GuildView view = new GuildView();
            view.GuildId = JsonUtil.GetString(viewObj, "guildId");
            view.GuildName = JsonUtil.GetString(viewObj, "guildName");
            view.OperationOpen = JsonUtil.GetBool(viewObj, "operationOpen");
            view.IsAdmin = JsonUtil.GetBool(viewObj, "isAdmin");
            view.IsFullAdmin = JsonUtil.GetBool(viewObj, "isFullAdmin");
            HashSet<int> seenNetIds = new HashSet<int>();
            object[] items = JsonUtil.GetArray(viewObj, "nets");
            foreach (object item in items) {
                Dictionary<string, object> channel = JsonUtil.AsObject(item);
                if (channel == null) continue;
                int netId = JsonUtil.GetInt(channel, "id");
                // HashSet.Add returns false for an id already seen, so that net is skipped.
                if (netId <= 0 || !seenNetIds.Add(netId)) continue;
                NetInfo net = new NetInfo();
                net.Id = netId;
                net.Name = JsonUtil.GetString(channel, "name");
                net.Assigned = JsonUtil.GetBool(channel, "assigned");
                net.CanTransmit = JsonUtil.GetBool(channel, "canTransmit");
                net.CanReceive = JsonUtil.GetBool(channel, "canReceive");
                net.RelayTargetNetIds = JsonUtil.IntList(JsonUtil.GetArray(channel, "relayTargetNetIds"));
                HashSet<string> seenMemberIds = new HashSet<string>();
                object[] members = JsonUtil.GetArray(channel, "members");
                foreach (object memberObj in members) {
                    Dictionary<string, object> member = JsonUtil.AsObject(memberObj);
                    if (member == null) continue;
                    string userId = JsonUtil.GetString(member, "userId");
                    string name = JsonUtil.GetString(member, "name");
                    // Members are keyed by userId, or by name when the id is empty. For example, a
                    // member with id "A" and another with no id but the name "A" share the key
                    // "A", so the second is dropped. A member with neither is skipped.
                    string memberKey = userId.Length > 0 ? userId : name;
                    if (memberKey.Length == 0 || !seenMemberIds.Add(memberKey)) continue;
                    ChannelMember channelMember = new ChannelMember();
                    channelMember.UserId = userId;
                    channelMember.Name = name;
                    net.Members.Add(channelMember);
                }
                view.Nets.Add(net);
            }
            return view;
        }

        /// <summary>
        /// Always stores the newest message, even while the admin panel is hidden, so the latest
        /// state is kept. With no timer the render happens at once. Otherwise, stopping and
        /// starting the timer restarts its interval, so a burst of messages ends in one tick after
        /// the last one.
        /// </summary>
        private void QueueAdminStateRender(Dictionary<string, object> message) {
            if (message == null) return;
            latestAdminStateMessage = message;
            if (adminContent == null || !adminContent.Visible) return;
            if (adminStateRenderTimer == null) RenderAdminState(message);
            else {
                adminStateRenderTimer.Stop();
                adminStateRenderTimer.Start();
            }
        }

        /// <summary>
        /// Rebuilds the connected-user list and one roster box per channel from an admin state
        /// message. It returns without doing anything when there is no view or the view is not
        /// admin. The roster lists hold the same AdminUser objects as the connected list.
        /// Optimistic edits to AssignedNetIds are therefore seen through both.
        /// </summary>
        private void RenderAdminState(Dictionary<string, object> message) {
            if (message == null || currentView == null || !currentView.IsAdmin) return;
            string previousSelection = "";
            // The selection is remembered by userId because every AdminUser is recreated below, so
            // the old object is never found again.
            AdminUser selectedUser = connectedUsersList.SelectedItem as AdminUser;
            if (selectedUser != null) previousSelection = selectedUser.UserId;
            // BeginUpdate and SuspendLayout are paired with EndUpdate and ResumeLayout in the
            // finally block. An exception while parsing therefore still leaves the controls
            // drawable.
            connectedUsersList.BeginUpdate();
            channelAssignmentFlow.SuspendLayout();
            adminUsersById.Clear();
            connectedUsersList.Items.Clear();
            try {
                object[] users = JsonUtil.GetArray(message, "users");
                foreach (object userObj in users) {
                    Dictionary<string, object> user = JsonUtil.AsObject(userObj);
                    if (user == null) continue;
                    string userId = JsonUtil.GetString(user, "userId");
                    // Users with an empty id, or an id already added, are skipped, so
                    // adminUsersById holds one entry per id.
                    if (userId.Length == 0 || adminUsersById.ContainsKey(userId)) continue;
                    AdminUser item = new AdminUser();
                    item.UserId = userId;
                    item.Name = JsonUtil.GetString(user, "name");
                    item.ConnectedAt = JsonUtil.GetString(user, "connectedAt");
                    item.AssignedNetIds = JsonUtil.IntList(JsonUtil.GetArray(user, "assignedNetIds"));
                    adminUsersById[item.UserId] = item;
                    connectedUsersList.Items.Add(item);
                    if (item.UserId == previousSelection) connectedUsersList.SelectedItem = item;
                }
                channelAssignmentFlow.Controls.Clear();
                HashSet<int> seenChannelIds = new HashSet<int>();
                object[] channels = JsonUtil.GetArray(message, "channels");
                foreach (object channelObj in channels) {
                    Dictionary<string, object> channel = JsonUtil.AsObject(channelObj);
                    if (channel == null) continue;
                    int channelId = JsonUtil.GetInt(channel, "id");
                    if (channelId <= 0 || !seenChannelIds.Add(channelId)) continue;
                    string name = JsonUtil.GetString(channel, "name");
                    Panel box = BuildChannelRosterBox(channelId, name);
                    // BuildChannelRosterBox adds the header label first and the ListBox second,
                    // which is why the list is at index 1.
                    ListBox roster = box.Controls[1] as ListBox;
                    HashSet<string> seenRosterIds = new HashSet<string>();
                    object[] rosterUserIds = JsonUtil.GetArray(channel, "userIds");
                    foreach (object userIdObj in rosterUserIds) {
                        string userId = Convert.ToString(userIdObj);
                        if (string.IsNullOrEmpty(userId) || !seenRosterIds.Add(userId)) continue;
                        AdminUser user;
                        // Roster ids that are not in the users array are dropped, so a roster
                        // shows only currently connected users.
                        if (adminUsersById.TryGetValue(userId, out user)) roster.Items.Add(user);
                    }
                    channelAssignmentFlow.Controls.Add(box);
                }
                // The channels array is read again so the net combo matches the roster boxes just
                // built.
                UpdateNetManagementCombo(JsonUtil.GetArray(message, "channels"));
            } finally {
                connectedUsersList.EndUpdate();
                channelAssignmentFlow.ResumeLayout(true);
            }
        }

        /// <summary>
        /// Refills the net management combo with fresh NetInfo items that carry only Id and Name.
        /// The previous choice is kept by id, and the first item is selected when that id is gone.
        /// For example, if net 4 was selected and removed, the first remaining net becomes
        /// selected.
        /// </summary>
        private void UpdateNetManagementCombo(object[] channelItems) {
            if (netManagementCombo == null) return;
            int selectedId = SelectedManagedNetId();
            netManagementCombo.BeginUpdate();
            netManagementCombo.Items.Clear();
            HashSet<int> seenChannelIds = new HashSet<int>();
            foreach (object item in channelItems) {
                Dictionary<string, object> channel = JsonUtil.AsObject(item);
                if (channel == null) continue;
                int id = JsonUtil.GetInt(channel, "id");
                if (id <= 0 || !seenChannelIds.Add(id)) continue;
                NetInfo info = new NetInfo();
                info.Id = id;
                info.Name = JsonUtil.GetString(channel, "name");
                netManagementCombo.Items.Add(info);
                if (info.Id == selectedId) netManagementCombo.SelectedItem = info;
            }
            // SelectedIndex is still -1 only when no item matched the old id.
            if (netManagementCombo.SelectedIndex < 0 && netManagementCombo.Items.Count > 0) netManagementCombo.SelectedIndex = 0;
            netManagementCombo.EndUpdate();
        }

        /// <summary>
        /// Does the same refill as UpdateNetManagementCombo, but from the loaded guild view instead
        /// of a state message. It skips null nets, ids of zero or less, and duplicate ids.
        /// </summary>
        private void UpdateNetManagementComboFromCurrentView() {
            if (netManagementCombo == null || currentView == null) return;
            int selectedId = SelectedManagedNetId();
            netManagementCombo.BeginUpdate();
            netManagementCombo.Items.Clear();
            HashSet<int> seenChannelIds = new HashSet<int>();
            foreach (NetInfo source in currentView.Nets) {
                if (source == null || source.Id <= 0 || !seenChannelIds.Add(source.Id)) continue;
                NetInfo info = new NetInfo();
                info.Id = source.Id;
                info.Name = source.Name;
                netManagementCombo.Items.Add(info);
                if (info.Id == selectedId) netManagementCombo.SelectedItem = info;
            }
            if (netManagementCombo.SelectedIndex < 0 && netManagementCombo.Items.Count > 0) netManagementCombo.SelectedIndex = 0;
            netManagementCombo.EndUpdate();
        }

        /// <summary>
        /// Reloads the guild view on a background thread after an outside change, but only while
        /// the network panel shows a loaded view.
        /// </summary>
        private void QueueServerResync(string reason) {
            if (closing || string.IsNullOrEmpty(currentGuildId) || api == null) return;
            if (networkPanel == null || !networkPanel.Visible) return;
            if (currentView == null) return;
            // Interlocked.Exchange returns the old value. A result of 1 means a resync is already
            // running, so at most one runs at a time.
            if (Interlocked.Exchange(ref serverResyncActive, 1) == 1) return;
            string guildId = currentGuildId;
            string backendUrl = config.BackendUrl;
            string sessionToken = config.SessionToken;
            GuildView previous = currentView;
            // The thread uses only the captured guild, URL, token and previous view, plus its own
            // API object.
            Thread thread = new Thread(delegate() {
                try {
                    CynoVikApi viewApi = new CynoVikApi(backendUrl, sessionToken);
                    viewApi.SessionToken = sessionToken;
                    GuildView view = LoadGuildViewPreservingAssignments(guildId, previous, viewApi);
                    // The guild is checked again after the load and once more on the UI side,
                    // because the user may switch guilds while the request is pending. A stale
                    // view is then discarded.
                    if (closing || guildId != currentGuildId) return;
                    PostToUi(delegate() {
                        if (closing || guildId != currentGuildId || networkPanel == null || !networkPanel.Visible) return;
                        ApplyCurrentView(view);
                        SetNetworkStatus("CynoVik changed externally (" + reason + ") - resynced with server.", warn);
                    });
                } catch (Exception) {
                } finally {
                    // The flag is reset in finally, so a failed load still allows the next resync.
                    Interlocked.Exchange(ref serverResyncActive, 0);
                }
            });
            thread.IsBackground = true;
            thread.Name = "CynoVik Server Resync";
            thread.Start();
        }

        /// <summary>
        /// Does the same reload as a resync, but synchronously on the calling thread with the
        /// shared api object. Exceptions reach the caller.
        /// </summary>
        private void RefreshCurrentViewFromApiPreservingAssignments() {
            if (string.IsNullOrEmpty(currentGuildId) || api == null) return;
            currentView = LoadGuildViewPreservingAssignments(currentGuildId, currentView, api);
            ConfigureAdminTab();
            RenderChannels();
            UpdateNetManagementComboFromCurrentView();
        }

        /// <summary>
        /// Loads a fresh view and carries net state over from the previous view through
        /// KeepNetStateFrom. Exceptions from GetGuildView propagate; both worker callers catch
        /// them.
        /// </summary>
        private GuildView LoadGuildViewPreservingAssignments(string guildId, GuildView previous, CynoVikApi viewApi) {
            GuildView view = viewApi.GetGuildView(guildId);
            view.KeepNetStateFrom(previous);
            return view;
        }

        /// <summary>
        /// currentView is assigned first because UpdateNetManagementComboFromCurrentView reads it
        /// to refill the combo.
        /// </summary>
        private void ApplyCurrentView(GuildView view) {
            currentView = view;
            ConfigureAdminTab();
            RenderChannels();
            UpdateNetManagementComboFromCurrentView();
        }

        /// <summary>
        /// Runs an admin net change and a view reload on a worker thread. A failure in either step
        /// goes to the catch block and shows the exception message. afterSuccess runs only when
        /// both steps succeed and the generation still matches.
        /// </summary>
        private void RunAdminNetAction(string workingMessage, string doneMessage, Action<CynoVikApi> action, Action afterSuccess) {
            // For example, if this action gets generation 5 and the control socket closes
            // (generation 6) before it finishes, both posted callbacks return without touching the
            // view or buttons.
            int generation = ++adminNetActionGeneration;
            // The guild, URL, token and view are captured on the UI thread before the worker
            // starts. The worker then never reads form fields that may change meanwhile. A
            // separate CynoVikApi instance keeps the worker off the shared api object.
            string guildId = currentGuildId;
            string backendUrl = config.BackendUrl;
            string sessionToken = config.SessionToken;
            GuildView previous = currentView;
            // The buttons stay disabled until the matching callback or a socket close re-enables
            // them, so a second action cannot start meanwhile.
            SetAdminNetButtonsEnabled(false);
            SetNetworkStatus(workingMessage, warn);
            Thread thread = new Thread(delegate() {
                try {
                    CynoVikApi actionApi = new CynoVikApi(backendUrl, sessionToken);
                    actionApi.SessionToken = sessionToken;
                    action(actionApi);
                    GuildView view = LoadGuildViewPreservingAssignments(guildId, previous, actionApi);
                    PostToUi(delegate() {
                        // The generation check makes a result that arrives after a disconnect
                        // leave the reset UI alone.
                        if (generation != adminNetActionGeneration) return;
                        ApplyCurrentView(view);
                        if (afterSuccess != null) afterSuccess();
                        SetAdminNetButtonsEnabled(true);
                        SetNetworkStatus(doneMessage, accent);
                    });
                } catch (Exception e) {
                    PostToUi(delegate() {
                        if (generation != adminNetActionGeneration) return;
                        SetAdminNetButtonsEnabled(true);
                        SetNetworkStatus("Admin net action failed: " + e.Message, warn);
                    });
                }
            });
            thread.IsBackground = true;
            thread.Name = "CynoVik Admin Net Action";
            thread.Start();
        }

        private void SetAdminNetButtonsEnabled(bool enabled) {
            if (addNetButton != null) addNetButton.Enabled = enabled;
            if (renameNetButton != null) renameNetButton.Enabled = enabled;
            if (removeNetButton != null) removeNetButton.Enabled = enabled;
        }

        /// <summary>
        /// Returns 0 when nothing is selected. Real net ids are positive, so 0 means no selection.
        /// </summary>
        private int SelectedManagedNetId() {
            NetInfo info = netManagementCombo == null ? null : netManagementCombo.SelectedItem as NetInfo;
            return info == null ? 0 : info.Id;
        }

        /// <summary>
        /// Builds one roster box, sized to fit two per row. With a flow width of 900, the available
        /// width is 876 and the box is (876-20)/2 = 428 wide. With a flow width of 400, the 560
        /// floor gives 270. With no flow, 620 gives 300. The list is 218-58 = 160 high.
        /// </summary>
        private Panel BuildChannelRosterBox(int channelId, string name) {
            Panel box = new Panel();
            EnableDoubleBuffer(box);
            int availableWidth = channelAssignmentFlow == null ? 620 : Math.Max(560, channelAssignmentFlow.ClientSize.Width - 24);
            box.Width = Math.Max(260, (availableWidth - 20) / 2);
            box.Height = 218;
            box.Margin = new Padding(0, 0, 14, 14);
            box.Padding = new Padding(12);
            box.BackColor = Color.FromArgb(14, 20, 28);
            // The border and the top accent line are redrawn on every paint. The pens are disposed
            // after each paint.
            box.Paint += delegate(object sender, PaintEventArgs e) {
                Panel panel = sender as Panel;
                if (panel == null) return;
                using (Pen borderPen = new Pen(border, 1))
                using (Pen accentPen = new Pen(Color.FromArgb(120, 64, 208, 163), 2)) {
                    e.Graphics.DrawRectangle(borderPen, 0, 0, panel.Width - 1, panel.Height - 1);
                    e.Graphics.DrawLine(accentPen, 0, 0, panel.Width, 0);
                }
            };
            Label head = FieldLabel(channelId + " / " + name.ToUpperInvariant());
            head.ForeColor = text;
            head.Font = new Font("Bahnschrift SemiBold", 11F, FontStyle.Bold);
            head.Width = box.Width - 24;
            head.Height = 26;
            box.Controls.Add(head);
            ListBox list = new ListBox();
            EnableDoubleBuffer(list);
            // The Tag holds the channel id. The drag handlers and FindAdminChannelList read it,
            // and it marks the list as a roster rather than the connected-user list.
            list.Tag = channelId;
            list.Top = 42;
            list.Left = 12;
            list.Width = box.Width - 24;
            list.Height = box.Height - 58;
            list.BackColor = panelSoft;
            list.ForeColor = text;
            list.BorderStyle = BorderStyle.FixedSingle;
            list.AllowDrop = true;
            list.MouseDown += AdminUserListMouseDown;
            list.DragEnter += AdminListDragEnter;
            list.DragDrop += ChannelListDragDrop;
            list.DoubleClick += ChannelListDoubleClick;
            StyleListBox(list);
            box.Controls.Add(list);
            return box;
        }

        /// <summary>
        /// Starts a drag from whichever list was clicked. A list with a Tag is a roster: it drags
        /// an AdminChannelAssignment as a Move, carrying the source net id. A list without a Tag
        /// drags the bare AdminUser as a Copy.
        /// </summary>
        private void AdminUserListMouseDown(object sender, MouseEventArgs e) {
            ListBox list = sender as ListBox;
            if (list == null) return;
            if (e.Button != MouseButtons.Left) return;
            // The item under the cursor is selected before dragging so that it, rather than an
            // older selection, is dragged.
            int index = list.IndexFromPoint(e.Location);
            if (index >= 0) list.SelectedIndex = index;
            if (list.SelectedItem == null) return;
            AdminUser user = list.SelectedItem as AdminUser;
            if (user == null) return;
            if (list.Tag != null) {
                int fromChannelId = Convert.ToInt32(list.Tag);
                list.DoDragDrop(new AdminChannelAssignment { User = user, NetId = fromChannelId }, DragDropEffects.Move);
            } else list.DoDragDrop(user, DragDropEffects.Copy);
        }

        private void AdminListDragEnter(object sender, DragEventArgs e) {
            // A roster drag (only Move allowed) moves the user; an operator drag copies it.
            e.Effect = e.Data.GetDataPresent(typeof(AdminChannelAssignment)) ? DragDropEffects.Move : e.Data.GetDataPresent(typeof(AdminUser)) ? DragDropEffects.Copy : DragDropEffects.None;
        }

        /// <summary>
        /// The connected-user list accepts only roster drags. A drop there means removing the user
        /// from the source net.
        /// </summary>
        private void ConnectedUsersDragEnter(object sender, DragEventArgs e) {
            e.Effect = e.Data.GetDataPresent(typeof(AdminChannelAssignment)) ? DragDropEffects.Move : DragDropEffects.None;
        }

        private void ConnectedUsersDragDrop(object sender, DragEventArgs e) {
            AdminChannelAssignment assignment = e.Data.GetData(typeof(AdminChannelAssignment)) as AdminChannelAssignment;
            if (assignment == null || assignment.User == null) return;
            SendAdminUnassign(assignment.User, assignment.NetId);
        }

        /// <summary>
        /// Handles drops on a roster. A roster drag moves the user to this net, and a drag from the
        /// connected list adds the user.
        /// </summary>
        private void ChannelListDragDrop(object sender, DragEventArgs e) {
            AdminUser user = e.Data.GetData(typeof(AdminUser)) as AdminUser;
            AdminChannelAssignment assigned = e.Data.GetData(typeof(AdminChannelAssignment)) as AdminChannelAssignment;
            ListBox list = sender as ListBox;
            if (list == null) return;
            int netId = Convert.ToInt32(list.Tag);
            if (assigned != null && assigned.User != null) {
                // Dropping back onto the source roster does nothing.
                if (assigned.NetId == netId) return;
                // For example, a drag from net 3 to net 5 adds the user to roster 5 and removes
                // them from roster 3 locally. It then sends admin.assign for 5 and admin.unassign
                // for 3. The optimistic steps repeated inside the Send methods change nothing,
                // because the Contains and ListContainsUser checks find the user already placed.
                OptimisticMoveUser(assigned.User, assigned.NetId, netId);
                SendAdminAssign(assigned.User, netId);
                SendAdminUnassign(assigned.User, assigned.NetId);
                return;
            }
            if (user == null) return;
            SendAdminAssign(user, netId);
        }

        /// <summary>
        /// Double-clicking a roster entry removes that user from the roster's net.
        /// </summary>
        private void ChannelListDoubleClick(object sender, EventArgs e) {
            ListBox list = sender as ListBox;
            if (list == null || list.SelectedItem == null) return;
            AdminUser user = list.SelectedItem as AdminUser;
            int netId = Convert.ToInt32(list.Tag);
            if (user != null) SendAdminUnassign(user, netId);
        }

        /// <summary>
        /// The local change is made before the socket check, so the roster changes even with no
        /// connection and nothing is sent. The user id goes through EscapeJson, and the net id is
        /// written as a JSON number.
        /// </summary>
        private void SendAdminAssign(AdminUser user, int channelId) {
            if (user == null || channelId <= 0) return;
            OptimisticAssignUser(user, channelId);
            if (socket == null) return;
            socket.SendText("{\"type\":\"admin.assign\",\"userId\":\"" + EscapeJson(user.UserId) + "\",\"netId\":" + channelId + "}");
        }

        /// <summary>
        /// Mirrors SendAdminAssign: it removes locally first, then sends admin.unassign if a socket
        /// exists.
        /// </summary>
        private void SendAdminUnassign(AdminUser user, int channelId) {
            if (user == null || channelId <= 0) return;
            OptimisticUnassignUser(user, channelId);
            if (socket == null) return;
            socket.SendText("{\"type\":\"admin.unassign\",\"userId\":\"" + EscapeJson(user.UserId) + "\",\"netId\":" + channelId + "}");
        }

        /// <summary>
        /// Adds to the target before removing from the source, matching the order in which the
        /// messages are sent.
        /// </summary>
        private void OptimisticMoveUser(AdminUser user, int fromChannelId, int toChannelId) {
            if (user == null) return;
            OptimisticAssignUser(user, toChannelId);
            OptimisticUnassignUser(user, fromChannelId);
        }

        /// <summary>
        /// Both checks keep the net id list and the roster free of duplicates, so repeated calls
        /// are harmless.
        /// </summary>
        private void OptimisticAssignUser(AdminUser user, int channelId) {
            if (user == null || channelId <= 0) return;
            if (!user.AssignedNetIds.Contains(channelId)) user.AssignedNetIds.Add(channelId);
            ListBox roster = FindAdminChannelList(channelId);
            // A net with no roster box still gets its id recorded on the user.
            if (roster == null || ListContainsUser(roster, user.UserId)) return;
            roster.BeginUpdate();
            try {
                roster.Items.Add(user);
            } finally {
                roster.EndUpdate();
            }
        }

        /// <summary>
        /// Removes the net id from the user and every roster row with the same UserId.
        /// </summary>
        private void OptimisticUnassignUser(AdminUser user, int channelId) {
            if (user == null || channelId <= 0) return;
            user.AssignedNetIds.Remove(channelId);
            ListBox roster = FindAdminChannelList(channelId);
            if (roster == null) return;
            roster.BeginUpdate();
            try {
                // The loop runs backwards so RemoveAt does not shift rows that are still to be
                // checked.
                for (int i = roster.Items.Count - 1; i >= 0; i--) {
                    AdminUser item = roster.Items[i] as AdminUser;
                    if (item != null && item.UserId == user.UserId) roster.Items.RemoveAt(i);
                }
            } finally {
                roster.EndUpdate();
            }
        }

        /// <summary>
        /// Finds the roster ListBox whose Tag equals the channel id by scanning each box's
        /// children. It returns null before any boxes exist or when no box has that id.
        /// </summary>
        private ListBox FindAdminChannelList(int channelId) {
            if (channelAssignmentFlow == null) return null;
            foreach (Control box in channelAssignmentFlow.Controls) {
                foreach (Control child in box.Controls) {
                    ListBox list = child as ListBox;
                    if (list == null || list.Tag == null) continue;
                    if (Convert.ToInt32(list.Tag) == channelId) return list;
                }
            }
            return null;
        }

        /// <summary>
        /// Compares by UserId rather than by reference, because rows and dragged objects may be
        /// different AdminUser instances for the same user.
        /// </summary>
        private static bool ListContainsUser(ListBox list, string userId) {
            if (list == null || string.IsNullOrEmpty(userId)) return false;
            foreach (object item in list.Items) {
                AdminUser user = item as AdminUser;
                if (user != null && user.UserId == userId) return true;
            }
            return false;
        }

        /// <summary>
        /// Sends admin.disconnect for the selected connected user. No local list change is made
        /// here.
        /// </summary>
        private void DisconnectSelectedAdminUser() {
            AdminUser user = connectedUsersList.SelectedItem as AdminUser;
            if (user == null || socket == null) return;
            socket.SendText("{\"type\":\"admin.disconnect\",\"userId\":\"" + EscapeJson(user.UserId) + "\"}");
        }

        /// <summary>
        /// The trimmed name and the guild id are captured before the worker starts. The name box is
        /// cleared only after a successful add and reload.
        /// </summary>
        private void AddNetFromAdminPanel() {
            if (!HasFullAdminControls()) return;
            string name = (netNameBox.Text ?? "").Trim();
            if (name.Length == 0) {
                SetNetworkStatus("Enter a net name first.", warn);
                return;
            }
            string guildId = currentGuildId;
            RunAdminNetAction("Adding net...", "Net added. Updating operation layout...", delegate(CynoVikApi actionApi) {
                actionApi.AddNet(guildId, name);
            }, delegate() {
                netNameBox.Text = "";
            });
        }

        /// <summary>
        /// A missing net selection is reported before a missing name.
        /// </summary>
        private void RenameNetFromAdminPanel() {
            if (!HasFullAdminControls()) return;
            int netId = SelectedManagedNetId();
            string name = (netNameBox.Text ?? "").Trim();
            if (netId <= 0) {
                SetNetworkStatus("Select a net to rename.", warn);
                return;
            }
            if (name.Length == 0) {
                SetNetworkStatus("Enter the new net name first.", warn);
                return;
            }
            string guildId = currentGuildId;
            RunAdminNetAction("Renaming net...", "Net renamed. Updating connected clients...", delegate(CynoVikApi actionApi) {
                actionApi.RenameNet(guildId, netId, name);
            }, delegate() {
                netNameBox.Text = "";
            });
        }

        /// <summary>
        /// Asks for confirmation before removing. The net id is copied out of the combo item before
        /// the worker runs.
        /// </summary>
        private void RemoveNetFromAdminPanel() {
            if (!HasFullAdminControls()) return;
            NetInfo net = netManagementCombo.SelectedItem as NetInfo;
            if (net == null) {
                SetNetworkStatus("Select a net to remove.", warn);
                return;
            }
            DialogResult result = MessageBox.Show(this, "Remove " + net.Name + " from this operation?", "Remove Net", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (result != DialogResult.Yes) return;
            string guildId = currentGuildId;
            int netId = net.Id;
            RunAdminNetAction("Removing net...", "Net removed. Updating operation layout...", delegate(CynoVikApi actionApi) {
                actionApi.RemoveNet(guildId, netId);
            }, null);
        }

        /// <summary>
        /// Besides returning false, sets a status message so each caller can simply return.
        /// </summary>
        private bool HasFullAdminControls() {
            if (currentView != null && currentView.IsFullAdmin) return true;
            SetNetworkStatus("Full CynoVik admin access required.", warn);
            return false;
        }

        /// <summary>
        /// Refills both device combos and selects the saved ids before the change handlers are
        /// attached. Setting the initial selection therefore does not overwrite or save the config.
        /// </summary>
        private void LoadDevices() {
            inputCombo.Items.Clear();
            foreach (AudioDevice device in AudioDevices.Inputs()) inputCombo.Items.Add(device);
            outputCombo.Items.Clear();
            foreach (AudioDevice device in AudioDevices.Outputs()) outputCombo.Items.Add(device);
            SelectDevice(inputCombo, config.InputDeviceId);
            SelectDevice(outputCombo, config.OutputDeviceId);
            inputCombo.SelectedIndexChanged += delegate(object sender, EventArgs e) {
                if (inputCombo.SelectedItem is AudioDevice) {
                    config.InputDeviceId = ((AudioDevice)inputCombo.SelectedItem).Id;
                    SaveConfigSoon();
                }
            };
            outputCombo.SelectedIndexChanged += delegate(object sender, EventArgs e) {
                if (outputCombo.SelectedItem is AudioDevice) {
                    config.OutputDeviceId = ((AudioDevice)outputCombo.SelectedItem).Id;
                    SaveConfigSoon();
                }
            };
        }

        /// <summary>
        /// Chooses the overlay display in order: the saved device name, then the primary display,
        /// then the first entry. If the choice differs from the saved name, it is written back. For
        /// example, when the saved monitor is gone, the primary display is chosen and saved.
        /// </summary>
        private void LoadOverlayDisplays() {
            if (overlayDisplayCombo == null) return;
            overlayDisplayCombo.BeginUpdate();
            try {
                overlayDisplayCombo.Items.Clear();
                int selectedIndex = -1;
                List<DisplayInfo> displays = DisplayCatalog.GetDisplays();
                for (int i = 0; i < displays.Count; i++) {
                    OverlayScreenOption option = new OverlayScreenOption(displays[i]);
                    overlayDisplayCombo.Items.Add(option);
                    // If several displays share the saved name, the last one wins.
                    if (option.DeviceName == config.OverlayScreenDeviceName) selectedIndex = i;
                }
                overlayDisplayCombo.DropDownWidth = Math.Max(overlayDisplayCombo.Width, 820);
                if (selectedIndex < 0) {
                    for (int i = 0; i < overlayDisplayCombo.Items.Count; i++) {
                        OverlayScreenOption option = overlayDisplayCombo.Items[i] as OverlayScreenOption;
                        if (option != null && option.Display.Primary) { selectedIndex = i; break; }
                    }
                }
                if (selectedIndex < 0 && overlayDisplayCombo.Items.Count > 0) selectedIndex = 0;
                if (selectedIndex >= 0) overlayDisplayCombo.SelectedIndex = selectedIndex;
            } finally {
                overlayDisplayCombo.EndUpdate();
            }
            OverlayScreenOption selected = overlayDisplayCombo.SelectedItem as OverlayScreenOption;
            if (selected != null && config.OverlayScreenDeviceName != selected.DeviceName) {
                config.OverlayScreenDeviceName = selected.DeviceName;
                SaveConfigSoon();
            }
        }

        /// <summary>
        /// The list is reloaded first so that the settings and refresh use the new selection.
        /// </summary>
        private void RescanOverlayDisplays() {
            LoadOverlayDisplays();
            ApplyOverlaySettings();
            RefreshOverlayState();
            SetNetworkStatus("Display list refreshed.", accent);
        }

        /// <summary>
        /// Places the overlay on the chosen display's working area, or on the primary screen's
        /// working area when nothing is selected.
        /// </summary>
        private void ApplyOverlaySettings() {
            if (overlayForm == null) return;
            if (!config.OverlayEnabled) {
                overlayForm.ClearStatus();
                return;
            }
            OverlayScreenOption selected = overlayDisplayCombo == null ? null : overlayDisplayCombo.SelectedItem as OverlayScreenOption;
            Rectangle area = selected == null ? Screen.PrimaryScreen.WorkingArea : selected.WorkingArea;
            overlayForm.Configure(area, config.OverlayPosition, config.OverlayScalePercent);
        }

        /// <summary>
        /// Each returns 0 when no device is selected.
        /// </summary>
        private int SelectedInputDevice() { return inputCombo.SelectedItem is AudioDevice ? ((AudioDevice)inputCombo.SelectedItem).Id : 0; }
        private int SelectedOutputDevice() { return outputCombo.SelectedItem is AudioDevice ? ((AudioDevice)outputCombo.SelectedItem).Id : 0; }

        /// <summary>
        /// Selects the device with the given id, or the first entry when none matches, so a missing
        /// saved device still leaves a selection.
        /// </summary>
        private static void SelectDevice(ComboBox combo, int id) {
            for (int i = 0; i < combo.Items.Count; i++) {
                AudioDevice device = combo.Items[i] as AudioDevice;
                if (device == null) continue;
                if (device.Id == id) { combo.SelectedIndex = i; return; }
            }
            if (combo.Items.Count > 0) combo.SelectedIndex = 0;
        }

        /// <summary>
        /// Always uses the built-in URL. Strict normalization throws when it is empty, before
        /// config or api are changed. Config and api are updated together so later calls and new
        /// worker API objects use the same address.
        /// </summary>
        private void ApplyBackend(bool save) {
            string value = NormalizeBackendUrl(ClientConfig.BuiltInBackendUrl, true);
            config.BackendUrl = value;
            api.BackendUrl = value;
            if (save) config.Save();
        }

        private static string NormalizeBackendUrl(string value, bool strict) {
            string backendUrl = (value ?? "").Trim().TrimEnd('/');
            if (backendUrl.Length == 0) {
                if (strict) throw new InvalidOperationException("CynoVik service is not configured.");
                return "";
            }
            if (!backendUrl.StartsWith("http://") && !backendUrl.StartsWith("https://"))
                backendUrl = "https://" + backendUrl;
            return backendUrl;
        }

        /// <summary>
        /// Leaves the network while the guild id is still set. It then clears the token in both
        /// config and api so neither keeps the old session, and saves before showing the login
        /// view.
        /// </summary>
        private void ClearSessionAndShowLogin(string message) {
            LeaveNetwork();
            config.SessionToken = "";
            api.SessionToken = "";
            currentGuildId = "";
            currentView = null;
            config.Save();
            ShowLogin();
            SetLoginStatus(message, muted);
        }

        /// <summary>
        /// The size is always applied. The saved position is used only when it is not the
        /// int.MinValue marker and overlaps some screen's working area. Otherwise the default start
        /// position stays, so a window saved on a detached monitor does not open off-screen.
        /// </summary>
        private void ApplySavedWindowBounds() {
            Size = new Size(config.WindowWidth, config.WindowHeight);
            if (config.WindowLeft == int.MinValue || config.WindowTop == int.MinValue) return;
            Rectangle saved = new Rectangle(config.WindowLeft, config.WindowTop, config.WindowWidth, config.WindowHeight);
            foreach (Screen screen in Screen.AllScreens) {
                if (!screen.WorkingArea.IntersectsWith(saved)) continue;
                StartPosition = FormStartPosition.Manual;
                Bounds = saved;
                return;
            }
        }

        /// <summary>
        /// RestoreBounds is used when minimized or maximized so that the normal-state size is
        /// stored. Width and height are raised to the minimum size. Saving the config is left to
        /// the caller.
        /// </summary>
        private void SaveWindowBounds() {
            Rectangle bounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            config.WindowLeft = bounds.Left;
            config.WindowTop = bounds.Top;
            config.WindowWidth = Math.Max(MinimumSize.Width, bounds.Width);
            config.WindowHeight = Math.Max(MinimumSize.Height, bounds.Height);
        }
    }
}
