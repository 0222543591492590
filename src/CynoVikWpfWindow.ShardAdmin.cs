/*
 * Recovers a guild's control connection and renders the shard admin tools. When a dedicated shard
 * fails or closes, it counts retries and falls back to the shared central route. It also renders
 * the admin state: connected users, channel rosters, shard feature toggles, and owner API and
 * service listener keys. Retry helpers count attempts per guild and normalized endpoint, then
 * start background threads whose context objects wait and reconnect. Admin messages are stored and
 * applied to currentView before a deferred roster render. Key actions check capability flags and
 * an open socket, then send typed JSON requests over the control socket and render the replies as
 * rows.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Media;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Concentus;
using Concentus.Enums;
using Concentus.Structs;


namespace CynoVik.Client
{
    internal sealed partial class CynoVikWpfWindow : Window
    {
        /// <summary>
        /// Returns false without scheduling when the guild id is empty or no longer the current
        /// guild. Attempts are counted per guild and normalized endpoint by
        /// RecordControlJoinRetryAttempt. The first two attempts start a background retry thread
        /// and return true. From the third attempt on it only logs exhaustion and returns false,
        /// leaving the caller to choose another path.
        /// </summary>
        private bool TryScheduleControlJoinRetry(string guildId, string endpoint, string reason)
        {
            if (string.IsNullOrEmpty(guildId) || guildId != currentGuildId) return false;
            string normalized = NormalizeBackendUrl(endpoint, false);
            int attempt = RecordControlJoinRetryAttempt(guildId, normalized);
            // Attempts 1 and 2 pass this check; attempt 3 is the first that gives up.
            if (attempt > 2)
            {
                CrashLog.Info("Control join retry exhausted. Guild=" + guildId + " Endpoint=" + normalized + " Reason=" + reason);
                return false;
            }
            CrashLog.Info("Control join retry scheduled. Guild=" + guildId + " Endpoint=" + normalized + " Attempt=" + attempt + " Reason=" + reason);
            // The context object holds the window and the guild id captured now, so the thread
            // does not read currentGuildId later. IsBackground keeps the thread from holding the
            // process open on exit.
            new Thread(new ControlJoinRetryContext { window = this, guildId = guildId }.WaitAndReconnect) { IsBackground = true, Name = "CynoVik WPF Control Join Retry" }.Start();
            return true;
        }
        /// <summary>
        /// Counts shard route retries inside a 20-second window for one guild and endpoint. The
        /// count resets to zero when the guild changes, when SameEndpoint says the endpoint
        /// differs, or when the window has passed. It is then incremented. The window starts at the
        /// first attempt and later attempts do not extend it. Example: calls at 0 s and 5 s return
        /// 1 and 2, and a call at 21 s resets and returns 1.
        /// </summary>
        private int RecordShardRetryAttempt(string guildId, string endpoint)
        {
            string normalized = NormalizeBackendUrl(endpoint, false);
            DateTime now = DateTime.UtcNow;
            if (guildId != shardRetryGuildId || !SameEndpoint(normalized, shardRetryEndpoint) || now >= shardRetryUntilUtc)
            {
                shardRetryGuildId = guildId;
                shardRetryEndpoint = normalized;
                shardRetryUntilUtc = now.AddMilliseconds(20000);
                shardRetryAttempts = 0;
            }
            shardRetryAttempts++;
            return shardRetryAttempts;
        }
        private void ScheduleShardRouteRetry(string guildId, string endpoint, int attempt, string reason)
        {
            string normalized = NormalizeBackendUrl(endpoint, false);
            CrashLog.Info("Shard route retry scheduled. Guild=" + guildId + " Endpoint=" + normalized + " Attempt=" + attempt + " Reason=" + reason);
            // The thread gets the guild, normalized endpoint and attempt number as they are now,
            // so WaitAndContinue works from these captured values.
            new Thread(new ShardRouteRetryContext { window = this, guildId = guildId, normalized = normalized, attempt = attempt }.WaitAndContinue) { IsBackground = true, Name = "CynoVik WPF Shard Route Retry" }.Start();
        }
        /// <summary>
        /// A close for a guild that is no longer current only schedules a plain backend reconnect.
        /// A close on any endpoint other than the central backend URL means a dedicated shard
        /// dropped, so it takes the shared-route fallback. Otherwise the central route itself
        /// closed, and a route refresh runs on a background thread.
        /// </summary>
        private void RefreshRouteAfterControlClose(string guildId, string failedEndpoint, string reason)
        {
            if (string.IsNullOrEmpty(guildId) || guildId != currentGuildId)
            {
                ScheduleBackendReconnect("control socket closed: " + reason);
                return;
            }
            if (!SameEndpoint(failedEndpoint, config.BackendUrl))
            {
                FallbackToSharedRouteAfterShardFailure(guildId, failedEndpoint, "control socket closed: " + reason);
                return;
            }
            // The URL and token are read here on the calling thread, so the refresh uses the
            // values in force when the socket closed even if config changes meanwhile.
            string centralUrl = config.BackendUrl;
            string sessionToken = config.SessionToken;
            new Thread(delegate() { RunRouteRefreshAfterControlClose(centralUrl, sessionToken, guildId, failedEndpoint, reason); }) { IsBackground = true, Name = "CynoVik WPF Control Route Refresh" }.Start();
        }
        /// <summary>
        /// A failed connect for the current guild always goes to the fallback. The fallback itself
        /// handles the case where the failed endpoint was the central URL.
        /// </summary>
        private void RefreshRouteAfterShardFailure(string guildId, string failedEndpoint, string reason)
        {
            if (string.IsNullOrEmpty(guildId) || guildId != currentGuildId)
            {
                ScheduleBackendReconnect("control connect failed: " + reason);
                return;
            }
            FallbackToSharedRouteAfterShardFailure(guildId, failedEndpoint, "control connect failed: " + reason);
        }
        /// <summary>
        /// The current-guild check is repeated because this is also called directly from
        /// RefreshRouteAfterControlClose. When the failed endpoint is the central URL, there is no
        /// shared route left to fall back to, so only a backend reconnect is scheduled. Otherwise
        /// the shard is marked bypassed for this guild, the status line warns, and the network
        /// socket is reconnected at once.
        /// </summary>
        private void FallbackToSharedRouteAfterShardFailure(string guildId, string failedEndpoint, string reason)
        {
            if (string.IsNullOrEmpty(guildId) || guildId != currentGuildId)
            {
                ScheduleBackendReconnect("shard fallback skipped: " + reason);
                return;
            }
            if (SameEndpoint(failedEndpoint, config.BackendUrl))
            {
                ScheduleBackendReconnect("shared route unavailable: " + reason);
                return;
            }
            // The bypass is recorded before ConnectNetworkSocket runs.
            MarkShardBypass(guildId, failedEndpoint, reason);
            CrashLog.Info("Dedicated shard unavailable; connecting shared route immediately. Guild=" + guildId + " Endpoint=" + NormalizeBackendUrl(failedEndpoint, false) + " Reason=" + reason);
            SetNetworkStatus("Dedicated shard is unavailable. Using shared CynoVik routing while recovery is verified...", warn);
            ConnectNetworkSocket(true);
        }

        /// <summary>
        /// Applies features and role options, refreshes the feature panel and publishes the mobile
        /// snapshot on every message, even while the admin view is hidden. Only the roster render
        /// depends on visibility. During a drag the render is deferred. Without a timer it renders
        /// at once. With a timer, Stop followed by Start restarts the countdown, so a burst of
        /// messages waits one interval after the last one.
        /// </summary>
        private void QueueAdminStateRender(Dictionary<string, object> message)
        {
            if (message == null) return;
            // Stored before any early return, so it holds the newest message even when the render
            // below is skipped or deferred.
            latestAdminStateMessage = message;
            // Each part is applied only when its key is present, so a message without "features"
            // or "roleOptions" leaves the current values.
            if (message.ContainsKey("features")) ApplyShardFeaturesFromMessage(JsonUtil.AsObject(JsonUtil.GetValue(message, "features")));
            if (message.ContainsKey("roleOptions")) ApplyRoleOptionsFromMessage(JsonUtil.GetArray(message, "roleOptions"));
            UpdateShardFeatureAdminPanel(false);
            PublishMobileRemoteSnapshot();
            if (adminContent == null || adminContent.Visibility != System.Windows.Visibility.Visible) return;
            // RenderAdminState clears every list, which would pull the dragged items out from
            // under the drag. The pending flag records that a render is owed.
            if (adminDragInProgress)
            {
                adminRenderPendingAfterDrag = true;
                return;
            }
            if (adminStateRenderTimer == null)
            {
                RenderAdminState(message);
                return;
            }
            adminStateRenderTimer.Stop();
            adminStateRenderTimer.Start();
        }
        /// <summary>
        /// Runs only for admins. It rebuilds the user list and channel boxes from scratch and
        /// restores the previous selection by user id. Users are de-duplicated by userId and
        /// entries with an empty id are skipped. Channels are de-duplicated by id and ids of zero
        /// or less are skipped. A channel's list shows only users who also appear in the "users"
        /// array and are not optimistically unassigned from that channel.
        /// </summary>
        private void RenderAdminState(Dictionary<string, object> message)
        {
            if (message == null || currentView == null || !currentView.IsAdmin) return;
            // Pruning happens before ApplyAdminAssignmentOverrides reads the overrides for each
            // user below.
            PruneAdminAssignmentOverrides();
            // The selection is kept as an id because the rebuilt list holds new AdminUser objects,
            // so the old item reference would no longer match.
            string previouslySelected = "";
            var priorUser = connectedUsersList.SelectedItem as AdminUser;
            if (priorUser != null) previouslySelected = priorUser.UserId;

            adminUsersById.Clear();
            connectedUsersList.Items.Clear();
            channelAssignmentWrap.Children.Clear();
            adminChannelLists.Clear();

            foreach (object objValue in JsonUtil.GetArray(message, "users"))
            {
                var u = JsonUtil.AsObject(objValue);
                if (u == null) continue;
                string id = JsonUtil.GetString(u, "userId");
                // The first entry for a user id wins; later duplicates and empty ids are dropped.
                if (id.Length == 0 || adminUsersById.ContainsKey(id)) continue;
                AdminUser user = new AdminUser
                {
                    UserId = id,
                    Name = JsonUtil.GetString(u, "name"),
                    ConnectedAt = JsonUtil.GetString(u, "connectedAt"),
                    AssignedNetIds = JsonUtil.IntList(JsonUtil.GetArray(u, "assignedNetIds")),
                    OrgLink = JsonUtil.GetBool(u, "orgLink"),
                    ReadOnlyAssignment = JsonUtil.GetBool(u, "readOnlyAssignment")
                };
                // Overrides are applied before the user is stored, so later lookups through
                // adminUsersById see the overridden values.
                ApplyAdminAssignmentOverrides(user);
                adminUsersById[user.UserId] = user;
                connectedUsersList.Items.Add(user);
                if (user.UserId == previouslySelected) connectedUsersList.SelectedItem = user;
            }

            HashSet<int> renderedNetIds = new HashSet<int>();
            foreach (object objValue in JsonUtil.GetArray(message, "channels"))
            {
                var g = JsonUtil.AsObject(objValue);
                if (g == null) continue;
                int netId = JsonUtil.GetInt(g, "id");
                // HashSet.Add returns false for an id already seen. Two channels with id 7 give
                // one box, and an id of 0 or less gives none.
                if (netId <= 0 || !renderedNetIds.Add(netId)) continue;
                string groupName = JsonUtil.GetString(g, "name");
                Border box = BuildChannelRosterBox(netId, groupName);
                // The lookup relies on BuildChannelRosterBox having added a list for netId to
                // adminChannelLists.
                ListBox lb = adminChannelLists[netId];
                HashSet<string> seenUserIdsInBox = new HashSet<string>();
                foreach (object key in JsonUtil.GetArray(g, "userIds"))
                {
                    string uid = Convert.ToString(key);
                    if (string.IsNullOrEmpty(uid) || !seenUserIdsInBox.Add(uid)) continue;
                    // Users for whom IsOptimisticallyUnassigned returns true for this channel are
                    // left out, even though the message lists them.
                    if (IsOptimisticallyUnassigned(uid, netId)) continue;
                    AdminUser user;
                    // Ids missing from the "users" array are ignored rather than added as
                    // placeholders.
                    if (adminUsersById.TryGetValue(uid, out user)) lb.Items.Add(user);
                }
                channelAssignmentWrap.Children.Add(box);
            }

            // With an active shard, nets in the current view that the message did not mention get
            // empty roster boxes, except ShardOnly nets. The net combo is then filled from the
            // view. Example: message channels 1 and 2 with view nets 1, 2 and 3 add an empty box
            // for 3. Without a shard, the combo comes from the message's channels.
            if (currentView.ShardActive)
            {
                foreach (NetInfo net in currentView.Nets)
                {
                    if (net == null || net.Id <= 0 || net.ShardOnly || renderedNetIds.Contains(net.Id)) continue;
                    channelAssignmentWrap.Children.Add(BuildChannelRosterBox(net.Id, net.Name));
                    renderedNetIds.Add(net.Id);
                }
                UpdateNetManagementComboFromCurrentView();
            }
            else UpdateNetManagementCombo(JsonUtil.GetArray(message, "channels"));
            // Runs after every list exists, so overrides reach boxes added from the view as well.
            ApplyAdminAssignmentOverridesToRenderedLists();
            UpdateConnectedOperatorsCount();
            UpdateShardFeatureAdminPanel(false);
        }
        private void ApplyShardFeaturesFromMessage(Dictionary<string, object> featuresObj)
        {
            if (featuresObj == null || currentView == null) return;
            ParseShardFeatures(currentView, featuresObj);
        }
        /// <summary>
        /// Parses into a throwaway GuildView and copies only RoleOptions, so nothing else on
        /// currentView is changed by the parse.
        /// </summary>
        private void ApplyRoleOptionsFromMessage(object[] roleItems)
        {
            if (roleItems == null || currentView == null) return;
            GuildView tmp = new GuildView();
            ParseRoleOptions(tmp, roleItems);
            currentView.RoleOptions = tmp.RoleOptions;
        }
        /// <summary>
        /// The save button is enabled only for a full admin whose shard has both adminControls and
        /// featureControls enabled and is ready. Field values are overwritten only when forced, or
        /// when the panel has no keyboard focus and no unsaved edits, so typing is not clobbered by
        /// incoming state. The suppress flag stops the check box handlers from marking the editor
        /// dirty during these programmatic updates. The finally block clears the flag even if an
        /// update throws.
        /// </summary>
        private void UpdateShardFeatureAdminPanel(bool forceValues)
        {
            if (shardFeatureAdminPanel == null) return;
            bool active = currentView != null && currentView.IsFullAdmin && ShardCapabilityEnabled(currentView, "adminControls") && ShardCapabilityEnabled(currentView, "featureControls") && CurrentDedicatedShardReady();
            if (saveShardFeaturesButton != null) saveShardFeaturesButton.IsEnabled = active;
            if (!active || currentView == null) return;
            bool focused = shardFeatureAdminPanel.IsKeyboardFocusWithin;
            if (!forceValues && (focused || shardFeatureEditorDirty)) return;
            // A missing features object falls back to a fresh ShardFeaturesInfo and its defaults.
            ShardFeaturesInfo f = currentView.ShardFeatures ?? new ShardFeaturesInfo();
            suppressShardFeatureEditorEvents = true;
            try
            {
                if (adminPublicNetEnabledCheck != null) adminPublicNetEnabledCheck.IsChecked = f.PublicNetEnabled;
                if (adminGlobalPttEnabledCheck != null) adminGlobalPttEnabledCheck.IsChecked = f.GlobalPttEnabled;
                if (adminAcarsEnabledCheck != null) adminAcarsEnabledCheck.IsChecked = f.AcarsEnabled;
                // An empty or whitespace name shows as "Public Net".
                if (adminPublicNetNameBox != null) adminPublicNetNameBox.Text = string.IsNullOrWhiteSpace(f.PublicNetName) ? "Public Net" : f.PublicNetName;
                PopulateShardPublicNetRoleChecks(f.PublicNetRoleIds);
                // Cleared inside the suppressed block, so the editor counts as clean right after a
                // refresh.
                shardFeatureEditorDirty = false;
            }
            finally
            {
                suppressShardFeatureEditorEvents = false;
            }
        }
        /// <summary>
        /// Rebuilds the role check boxes, ticking those whose ids are in the selection; a null
        /// selection counts as empty. With no role options it shows a help line and no boxes. Each
        /// box is tagged with its role id and registered under that id in shardPublicNetRoleChecks.
        /// Options that are null or lack an id are skipped.
        /// </summary>
        private void PopulateShardPublicNetRoleChecks(List<string> selectedRoleIds)
        {
            if (shardPublicNetRoleStack == null || currentView == null) return;
            shardPublicNetRoleStack.Children.Clear();
            shardPublicNetRoleChecks.Clear();
            HashSet<string> selected = new HashSet<string>(selectedRoleIds ?? new List<string>());
            if (currentView.RoleOptions == null || currentView.RoleOptions.Count == 0)
            {
                TextBlock help = Text(L("PublicNetRoleHelp"), muted, 12, false);
                help.TextWrapping = TextWrapping.Wrap;
                help.Margin = new Thickness(0, 0, 0, 8);
                shardPublicNetRoleStack.Children.Add(help);
                return;
            }
            foreach (var role in currentView.RoleOptions)
            {
                if (role == null || string.IsNullOrEmpty(role.Id)) continue;
                // A role named "Pilots" with id "12" is labelled "Pilots  (12)".
                CheckBox cb = Check(role.Name + "  (" + role.Id + ")", selected.Contains(role.Id));
                cb.Margin = new Thickness(0, 2, 0, 4);
                cb.Tag = role.Id;
                // Both handlers go through MarkShardFeatureEditorDirty, which does nothing while
                // the suppress flag is set.
                cb.Checked += delegate { MarkShardFeatureEditorDirty(); };
                cb.Unchecked += delegate { MarkShardFeatureEditorDirty(); };
                shardPublicNetRoleChecks[role.Id] = cb;
                shardPublicNetRoleStack.Children.Add(cb);
            }
        }
        private void MarkShardFeatureEditorDirty()
        {
            if (suppressShardFeatureEditorEvents) return;
            shardFeatureEditorDirty = true;
        }
        /// <summary>
        /// Defaults to permissive. A null view, null capabilities or an unknown capability name all
        /// return true, and only the six known names read a flag. Example: "webhooks" with Webhooks
        /// false gives false, while "other" gives true.
        /// </summary>
        private static bool ShardCapabilityEnabled(GuildView view, string capability)
        {
            if (view == null || view.ShardCapabilities == null) return true;
            switch (capability)
            {
                case "ownerApiKeys": return view.ShardCapabilities.OwnerApiKeys;
                case "serviceListeners": return view.ShardCapabilities.ServiceListeners;
                case "uriLinks": return view.ShardCapabilities.UriLinks;
                case "webhooks": return view.ShardCapabilities.Webhooks;
                case "adminControls": return view.ShardCapabilities.AdminControls;
                case "featureControls": return view.ShardCapabilities.FeatureControls;
                default: return true;
            }
        }
        private static bool IsCentralHostedShard(GuildView view)
        {
            return view != null && string.Equals(view.ShardHostingMode, "central_hosted", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// A shard counts as ready when the view marks it active, when it is central hosted, or
        /// when the control socket is open on an endpoint other than the central backend.
        /// </summary>
        private bool CurrentDedicatedShardReady()
        {
            return currentView != null && (currentView.ShardActive || IsCentralHostedShard(currentView) || ControlSocketOnDedicatedShard());
        }
        private bool ControlSocketOnDedicatedShard()
        {
            // An empty controlSocketEndpoint counts as not dedicated, as does an endpoint that
            // SameEndpoint matches to the central URL.
            return socket != null && socket.IsOpen && !string.IsNullOrEmpty(controlSocketEndpoint) && !SameEndpoint(controlSocketEndpoint, config.BackendUrl);
        }
        /// <summary>
        /// Carries shard data from the previous view to the next view of the same guild, compared
        /// ordinally with null read as empty. Nothing is copied when the previous view held no
        /// shard evidence. If the next view has no shard, the whole shard block is copied, with
        /// voice endpoints only filling empty ones. Otherwise only gaps are filled, and
        /// central_hosted mode is kept once the previous view had it.
        /// </summary>
        private static void PreserveShardMetadata(GuildView previous, GuildView next)
        {
            if (previous == null || next == null) return;
            if (!string.Equals(previous.GuildId ?? "", next.GuildId ?? "", StringComparison.Ordinal)) return;
            bool previousKnown = previous.ShardPresent || previous.ShardActive || IsCentralHostedShard(previous) || !string.IsNullOrEmpty(previous.ShardName) || !string.IsNullOrEmpty(previous.VoiceEndpoint);
            if (!previousKnown) return;
            if (!next.ShardPresent)
            {
                next.ShardPresent = true;
                next.ShardActive = previous.ShardActive;
                next.ShardHostingMode = previous.ShardHostingMode;
                // Null sub-objects become fresh instances, so next never ends up with null
                // capabilities or features here.
                next.ShardCapabilities = previous.ShardCapabilities ?? new ShardCapabilitiesInfo();
                next.ShardName = previous.ShardName ?? "";
                next.ShardFeatures = previous.ShardFeatures ?? new ShardFeaturesInfo();
                if (string.IsNullOrEmpty(next.VoiceEndpoint)) next.VoiceEndpoint = previous.VoiceEndpoint ?? "";
                if (string.IsNullOrEmpty(next.UdpVoiceEndpoint)) next.UdpVoiceEndpoint = previous.UdpVoiceEndpoint ?? "";
                return;
            }
            if (!IsCentralHostedShard(next) && IsCentralHostedShard(previous))
            {
                next.ShardHostingMode = previous.ShardHostingMode;
            }
            if (next.ShardCapabilities == null && previous.ShardCapabilities != null)
            {
                next.ShardCapabilities = previous.ShardCapabilities;
            }
            if (string.IsNullOrEmpty(next.ShardName) && !string.IsNullOrEmpty(previous.ShardName))
            {
                next.ShardName = previous.ShardName;
            }
        }
        private bool CurrentShardCanUseOwnerApi()
        {
            return currentView != null && currentView.IsFullAdmin && CurrentDedicatedShardReady() && ShardCapabilityEnabled(currentView, "ownerApiKeys");
        }
        /// <summary>
        /// Service and link buttons also need their own capability on top of owner API access. When
        /// access is off, any shown key secret is hidden.
        /// </summary>
        private void UpdateAdvancedApiPanel()
        {
            bool active = CurrentShardCanUseOwnerApi();
            if (createApiKeyButton != null) createApiKeyButton.IsEnabled = active;
            if (createServiceKeyButton != null) createServiceKeyButton.IsEnabled = active && ShardCapabilityEnabled(currentView, "serviceListeners");
            if (createUriLinkButton != null) createUriLinkButton.IsEnabled = active && ShardCapabilityEnabled(currentView, "uriLinks");
            if (!active) HideApiKeySecret("");
        }
        /// <summary>
        /// Returns silently for non-admins or a shard that is not ready. A missing capability or
        /// closed socket is reported in the status line instead.
        /// </summary>
        private void RequestApiKeyList()
        {
            if (currentView == null || !currentView.IsFullAdmin || !CurrentDedicatedShardReady()) return;
            if (!ShardCapabilityEnabled(currentView, "ownerApiKeys"))
            {
                SetApiKeyStatus("Owner API access is not enabled for this shard.", warn);
                return;
            }
            if (socket == null || !socket.IsOpen)
            {
                SetApiKeyStatus("Shard control socket is not connected.", warn);
                return;
            }
            Dictionary<string, object> req = new Dictionary<string, object>
            {
                { "type", "admin.apiKeys.list" }
            };
            socket.SendText(JsonUtil.Stringify(req));
        }
        /// <summary>
        /// Checks run in order: capability, socket, non-empty trimmed name, then at least one
        /// scope. Expiry defaults to 365 days when the box is missing, not an integer, or zero or
        /// less. Example: "30" gives 30, while "abc" or "0" gives 365.
        /// </summary>
        private void CreateApiKeyFromPanel()
        {
            if (currentView == null || !currentView.IsFullAdmin || !CurrentDedicatedShardReady()) return;
            if (!ShardCapabilityEnabled(currentView, "ownerApiKeys"))
            {
                SetApiKeyStatus("Owner API access is not enabled for this shard.", warn);
                return;
            }
            if (socket == null || !socket.IsOpen)
            {
                SetApiKeyStatus("Shard control socket is not connected.", warn);
                return;
            }
            string name = (apiKeyNameBox != null ? apiKeyNameBox.Text : "") ?? "";
            name = name.Trim();
            if (name.Length == 0)
            {
                SetApiKeyStatus("Enter a name for the key.", warn);
                return;
            }
            string[] scopes = SelectedApiKeyScopes();
            if (scopes.Length == 0)
            {
                SetApiKeyStatus("Select at least one permission.", warn);
                return;
            }
            int days = 365;
            int parsedDays;
            if (apiKeyExpiryBox != null && int.TryParse((apiKeyExpiryBox.Text ?? "").Trim(), out parsedDays) && parsedDays > 0)
            {
                days = parsedDays;
            }
            Dictionary<string, object> req = new Dictionary<string, object>
            {
                { "type", "admin.apiKeys.create" },
                { "name", name },
                { "scopes", scopes },
                { "expiresDays", days }
            };
            // The previous secret is hidden before the request goes out, so an old key is not left
            // showing next to the new request.
            HideApiKeySecret("");
            socket.SendText(JsonUtil.Stringify(req));
            SetApiKeyStatus("Creating API key...", muted);
        }
        /// <summary>
        /// Checks only the key id, the capability and the socket, with no admin or readiness check.
        /// </summary>
        private void RevokeApiKey(string keyId)
        {
            if (string.IsNullOrEmpty(keyId)) return;
            if (!ShardCapabilityEnabled(currentView, "ownerApiKeys"))
            {
                SetApiKeyStatus("Owner API access is not enabled for this shard.", warn);
                return;
            }
            if (socket == null || !socket.IsOpen)
            {
                SetApiKeyStatus("Shard control socket is not connected.", warn);
                return;
            }
            Dictionary<string, object> req = new Dictionary<string, object>
            {
                { "type", "admin.apiKeys.revoke" },
                { "keyId", keyId }
            };
            socket.SendText(JsonUtil.Stringify(req));
            SetApiKeyStatus("Revoking API key...", muted);
        }
        /// <summary>
        /// A message without "entitled" counts as entitled. The active count skips revoked and
        /// expired keys: three keys with one revoked give "2 active keys." The placeholder appears
        /// only when the array is empty, so an array of only non-object items shows neither rows
        /// nor placeholder.
        /// </summary>
        private void RenderApiKeyList(Dictionary<string, object> message)
        {
            if (apiKeyListStack == null) return;
            apiKeyListStack.Children.Clear();
            object[] keys = JsonUtil.GetArray(message, "keys");
            bool entitled = !message.ContainsKey("entitled") || JsonUtil.GetBool(message, "entitled");
            int active = 0;
            foreach (object item in keys)
            {
                Dictionary<string, object> key = JsonUtil.AsObject(item);
                if (key == null) continue;
                // Revoked and expired keys are left out of the active count, as in the service
                // key count.
                if (!JsonUtil.GetBool(key, "revoked") && !JsonUtil.GetBool(key, "expired")) active++;
                apiKeyListStack.Children.Add(BuildApiKeyRow(key));
            }
            if (keys.Length == 0)
            {
                TextBlock none = LocalizedText("NoApiKeys", muted, 12, false);
                none.Margin = new Thickness(0, 4, 0, 0);
                apiKeyListStack.Children.Add(none);
            }
            if (!entitled) SetApiKeyStatus("This shard's subscription is inactive. Existing keys will not work until it is renewed.", warn);
            else SetApiKeyStatus(active + (active == 1 ? " active key." : " active keys."), muted);
        }
        /// <summary>
        /// API key rows pass no delete handler and no detail, so they show only a Revoke button.
        /// </summary>
        private Border BuildApiKeyRow(Dictionary<string, object> key)
        {
            return BuildKeyRow(key, RevokeApiKeyHandler, null, "");
        }
        /// <summary>
        /// One key or launch link: a Revoke button (and Delete when a handler is given), status,
        /// the permissions of a key or the action of a link (an entry with an action), an extra
        /// detail line when given, and the dates.
        /// </summary>
        private Border BuildKeyRow(Dictionary<string, object> key, Func<string, RoutedEventHandler> revokeHandler, Func<string, RoutedEventHandler> deleteHandler, string detail)
        {
            // The handler factories are called now with this key's id, so each button's click
            // handler is bound to its own key.
            string keyId = JsonUtil.GetString(key, "id");
            string name = JsonUtil.GetString(key, "name");
            bool revoked = JsonUtil.GetBool(key, "revoked");
            bool expired = JsonUtil.GetBool(key, "expired");
            List<string> scopes = StringListFromArray(JsonUtil.GetArray(key, "scopes"));

            // Revoked or expired rows get the plain border colour, and active rows get the accent.
            Border row = BorderBox(panelSoft, (revoked || expired) ? border : accent, 1);
            row.Margin = new Thickness(0, 0, 0, 8);

            StackPanel stack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Vertical, Margin = new Thickness(10, 8, 10, 8) };

            Grid titleRow = new Grid();
            // The title fills column 0, Revoke sits in column 1 and Delete in column 2.
            titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            TextBlock title = Text(name.Length == 0 ? "(unnamed key)" : name, text, 14, true);
            titleRow.Children.Add(title);
            // Only revoked keys lose the Revoke button; an expired key still has one.
            if (!revoked)
            {
                Button revoke = UiButtonL("Revoke", false);
                revoke.Margin = new Thickness(8, 0, 0, 0);
                revoke.Click += revokeHandler(keyId);
                Grid.SetColumn(revoke, 1);
                titleRow.Children.Add(revoke);
            }
            if (deleteHandler != null)
            {
                Button delete = UiButton("Delete", false);
                delete.Margin = new Thickness(8, 0, 0, 0);
                delete.Click += deleteHandler(keyId);
                Grid.SetColumn(delete, 2);
                titleRow.Children.Add(delete);
            }
            stack.Children.Add(titleRow);

            // Revoked takes precedence over expired when both flags are set.
            string status = revoked ? "REVOKED" : (expired ? "EXPIRED" : "ACTIVE");
            stack.Children.Add(Text("Status: " + status + "    id: " + keyId, muted, 12, false));
            string action = JsonUtil.GetString(key, "action");
            // A non-empty action makes the row show the action instead of permissions.
            if (action.Length == 0) stack.Children.Add(Text("Permissions: " + (scopes.Count == 0 ? "none" : string.Join(", ", scopes.ToArray())), muted, 12, false));
            else stack.Children.Add(Text("Action: " + action, muted, 12, false));
            if (detail.Length > 0) stack.Children.Add(Text(detail, muted, 12, false));
            // An empty lastUsedAt shows as "never".
            string lastUsed = JsonUtil.GetString(key, "lastUsedAt");
            stack.Children.Add(Text("Created: " + ShortDate(JsonUtil.GetString(key, "createdAt")) +
                "    Expires: " + ShortDate(JsonUtil.GetString(key, "expiresAt")) +
                "    Last used: " + (lastUsed.Length == 0 ? "never" : ShortDate(lastUsed)), muted, 11, false));

            row.Child = stack;
            return row;
        }
        /// <summary>
        /// The new key is shown once, then the list is re-rendered from the reply's "keys". The
        /// wrapper has no "entitled", so it counts as entitled. The final SetApiKeyStatus
        /// overwrites the count that RenderApiKeyList just wrote.
        /// </summary>
        private void RenderApiKeyCreated(Dictionary<string, object> message)
        {
            string keyValue = JsonUtil.GetString(message, "key");
            ShowApiKeySecret(keyValue);
            Dictionary<string, object> status = new Dictionary<string, object>
            {
                { "keys", JsonUtil.GetArray(message, "keys") }
            };
            RenderApiKeyList(status);
            SetApiKeyStatus("API key created. Copy it now — it will not be shown again.", accent);
            if (apiKeyNameBox != null) apiKeyNameBox.Text = "";
        }
        /// <summary>
        /// Follows the API key list path but gates on the serviceListeners capability.
        /// </summary>
        private void RequestServiceKeyList()
        {
            if (currentView == null || !currentView.IsFullAdmin || !CurrentDedicatedShardReady()) return;
            if (!ShardCapabilityEnabled(currentView, "serviceListeners"))
            {
                SetServiceKeyStatus("Service listener keys are not enabled for this shard.", warn);
                return;
            }
            if (socket == null || !socket.IsOpen)
            {
                SetServiceKeyStatus("Shard control socket is not connected.", warn);
                return;
            }
            Dictionary<string, object> req = new Dictionary<string, object>
            {
                { "type", "admin.serviceKeys.list" }
            };
            socket.SendText(JsonUtil.Stringify(req));
        }
        /// <summary>
        /// Same checks and 365-day expiry default as API key creation. It adds "ipAllow" from the
        /// comma-separated box, passing an empty string to ParseCsvList when the box is missing.
        /// </summary>
        private void CreateServiceKeyFromPanel()
        {
            if (currentView == null || !currentView.IsFullAdmin || !CurrentDedicatedShardReady()) return;
            if (!ShardCapabilityEnabled(currentView, "serviceListeners"))
            {
                SetServiceKeyStatus("Service listener keys are not enabled for this shard.", warn);
                return;
            }
            if (socket == null || !socket.IsOpen)
            {
                SetServiceKeyStatus("Shard control socket is not connected.", warn);
                return;
            }
            string name = (serviceKeyNameBox != null ? serviceKeyNameBox.Text : "") ?? "";
            name = name.Trim();
            if (name.Length == 0)
            {
                SetServiceKeyStatus("Enter a name for the service key.", warn);
                return;
            }
            string[] scopes = SelectedServiceKeyScopes();
            if (scopes.Length == 0)
            {
                SetServiceKeyStatus("Select at least one permission.", warn);
                return;
            }
            int days = 365;
            int parsedDays;
            if (serviceKeyExpiryBox != null && int.TryParse((serviceKeyExpiryBox.Text ?? "").Trim(), out parsedDays) && parsedDays > 0)
            {
                days = parsedDays;
            }
            Dictionary<string, object> req = new Dictionary<string, object>
            {
                { "type", "admin.serviceKeys.create" },
                { "name", name },
                { "scopes", scopes },
                { "expiresDays", days },
                { "ipAllow", ParseCsvList(serviceKeyIpAllowBox != null ? serviceKeyIpAllowBox.Text ?? "" : "").ToArray() }
            };
            // Hides the shared API key secret display as well before sending.
            HideApiKeySecret("");
            socket.SendText(JsonUtil.Stringify(req));
            SetServiceKeyStatus("Creating service key...", muted);
        }
        private void RevokeServiceKey(string keyId)
        {
            if (string.IsNullOrEmpty(keyId)) return;
            if (!ShardCapabilityEnabled(currentView, "serviceListeners"))
            {
                SetServiceKeyStatus("Service listener keys are not enabled for this shard.", warn);
                return;
            }
            if (socket == null || !socket.IsOpen)
            {
                SetServiceKeyStatus("Shard control socket is not connected.", warn);
                return;
            }
            Dictionary<string, object> req = new Dictionary<string, object>
            {
                { "type", "admin.serviceKeys.revoke" },
                { "keyId", keyId }
            };
            socket.SendText(JsonUtil.Stringify(req));
            SetServiceKeyStatus("Revoking service key...", muted);
        }
        /// <summary>
        /// Uses the same gates as revoke but sends a separate "delete" request type.
        /// </summary>
        private void DeleteServiceKey(string keyId)
        {
            if (string.IsNullOrEmpty(keyId)) return;
            if (!ShardCapabilityEnabled(currentView, "serviceListeners"))
            {
                SetServiceKeyStatus("Service listener keys are not enabled for this shard.", warn);
                return;
            }
            if (socket == null || !socket.IsOpen)
            {
                SetServiceKeyStatus("Shard control socket is not connected.", warn);
                return;
            }
            Dictionary<string, object> req = new Dictionary<string, object>
            {
                { "type", "admin.serviceKeys.delete" },
                { "keyId", keyId }
            };
            socket.SendText(JsonUtil.Stringify(req));
            SetServiceKeyStatus("Deleting service key...", muted);
        }
        /// <summary>
        /// Same counting, entitlement default and empty-array rule as RenderApiKeyList, with
        /// service key rows and status text.
        /// </summary>
        private void RenderServiceKeyList(Dictionary<string, object> message)
        {
            if (serviceKeyListStack == null) return;
            serviceKeyListStack.Children.Clear();
            object[] keys = JsonUtil.GetArray(message, "keys");
            bool entitled = !message.ContainsKey("entitled") || JsonUtil.GetBool(message, "entitled");
            int active = 0;
            foreach (object item in keys)
            {
                Dictionary<string, object> key = JsonUtil.AsObject(item);
                if (key == null) continue;
                if (!JsonUtil.GetBool(key, "revoked") && !JsonUtil.GetBool(key, "expired")) active++;
                serviceKeyListStack.Children.Add(BuildServiceKeyRow(key));
            }
            if (keys.Length == 0)
            {
                TextBlock none = Text("No service listener keys yet.", muted, 12, false);
                none.Margin = new Thickness(0, 4, 0, 0);
                serviceKeyListStack.Children.Add(none);
            }
            if (!entitled) SetServiceKeyStatus("This shard's subscription is inactive. Service keys will not work until it is renewed.", warn);
            else SetServiceKeyStatus(active + (active == 1 ? " active service key." : " active service keys."), muted);
        }
    }
}
