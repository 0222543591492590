/*
 * Drives the client's path from sign-in to a live guild network: it creates and stops the
 * dispatcher timers, switches between the login, server-select and network panels and their tabs,
 * starts Discord link and demo sign-in, loads the guild directory, resolves cynovik launch links,
 * keeps the favorite guild and org flair choice, and finally opens the control socket for the
 * chosen guild. Network work runs on background threads that copy config values into locals first
 * and hand results back through UiInvoke. Counters such as guildLoadGeneration,
 * enterServerGeneration, themeLoadGeneration and networkConnectGeneration give each request a
 * number so later code can tell which one is newest. A resolved launch link is kept in
 * pendingLaunchIntent until guildCombo holds guilds, and only then is it applied, usually from the
 * end of LoadGuilds.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Interop;
using Microsoft.Win32;
using NAudio.Wave;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;
using Media = System.Windows.Media;
using DColor = System.Drawing.Color;

namespace CynoVik.Client {
    sealed partial class CynoVikWpfWindow : Window {
#region Timers, shutdown, panels, and tab state

        /// <summary>
        /// DispatcherTimer ticks run on the dispatcher thread, so each handler here may touch UI
        /// state directly. Five timers start at once: audio watchdog, server resync, input hook
        /// watchdog, input poll and mobile remote watchdog. All the others stay stopped until other
        /// code starts them.
        /// </summary>
        void CreateTimers() {
            linkTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            linkTimer.Tick += delegate { PollDiscordLink(); };
            overlayClearTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            overlayClearTimer.Tick += delegate { RefreshOverlayState(); };
            audioWatchdogTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            audioWatchdogTimer.Tick += delegate { AudioWatchdogTick(); };
            audioWatchdogTimer.Start();
            configSaveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
            configSaveTimer.Tick += delegate { FlushConfigSave(); };
            channelRenderTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
            // The tick stops the timer before rendering, so one start gives at most one render, 50
            // ms later.
            channelRenderTimer.Tick += delegate { channelRenderTimer.Stop(); RenderChannelsNow(); };
            adminStateRenderTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(90) };
            // latestAdminStateMessage is read when the timer fires, not when it was queued, so the
            // newest message is the one rendered.
            adminStateRenderTimer.Tick += delegate { adminStateRenderTimer.Stop(); RenderAdminState(latestAdminStateMessage); };
            serverResyncTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(2) };
            serverResyncTimer.Tick += delegate { QueueServerResync("periodic"); };
            serverResyncTimer.Start();
            // No interval is given, so whoever starts this timer is expected to set one; until
            // then it has the DispatcherTimer default of zero.
            backendReconnectTimer = new DispatcherTimer();
            backendReconnectTimer.Tick += delegate { AttemptBackendReconnect(); };
            inputHookWatchdogTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(15000) };
            inputHookWatchdogTimer.Tick += delegate { InputHookWatchdogTick(); };
            inputHookWatchdogTimer.Start();
            inputStatePollTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
            inputStatePollTimer.Tick += delegate { InputStatePollTick(); };
            inputStatePollTimer.Start();
            // Same as the reconnect timer: no interval is set here, so the delay comes from
            // whoever starts it.
            pttReleaseDelayTimer = new DispatcherTimer();
            pttReleaseDelayTimer.Tick += delegate { CompletePendingPttRelease(); };
            discordAttenuationTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            discordAttenuationTimer.Tick += delegate { UpdateDiscordAttenuationState(); };
            mobileRemoteWatchdogTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            mobileRemoteWatchdogTimer.Tick += delegate { MobileRemoteWatchdogTick(); };
            mobileRemoteWatchdogTimer.Start();
            mobileRemoteSnapshotTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(75) };
            // The pending flag is cleared before the broadcast, so a snapshot request made during
            // the broadcast can queue a fresh one.
            mobileRemoteSnapshotTimer.Tick += delegate { mobileRemoteSnapshotTimer.Stop(); mobileRemoteSnapshotPending = false; BroadcastMobileRemoteSnapshotNow(); };
            apiKeySecretHideTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
            // The status text repeats the 30-second interval set just above; if the interval
            // changes, the text must change with it.
            apiKeySecretHideTimer.Tick += delegate { HideApiKeySecret("API key hidden after 30 seconds."); };
        }

        /// <summary>
        /// Each timer is null-checked, so this can run before CreateTimers or after a partial
        /// setup. themeEffectTimer is stopped here too, although CreateTimers does not create it.
        /// </summary>
        void StopTimers() {
            if (linkTimer != null) linkTimer.Stop();
            if (overlayClearTimer != null) overlayClearTimer.Stop();
            if (audioWatchdogTimer != null) audioWatchdogTimer.Stop();
            if (configSaveTimer != null) configSaveTimer.Stop();
            if (channelRenderTimer != null) channelRenderTimer.Stop();
            if (adminStateRenderTimer != null) adminStateRenderTimer.Stop();
            if (serverResyncTimer != null) serverResyncTimer.Stop();
            if (backendReconnectTimer != null) backendReconnectTimer.Stop();
            if (inputHookWatchdogTimer != null) inputHookWatchdogTimer.Stop();
            if (inputStatePollTimer != null) inputStatePollTimer.Stop();
            if (discordAttenuationTimer != null) discordAttenuationTimer.Stop();
            if (mobileRemoteWatchdogTimer != null) mobileRemoteWatchdogTimer.Stop();
            if (mobileRemoteSnapshotTimer != null) mobileRemoteSnapshotTimer.Stop();
            if (apiKeySecretHideTimer != null) apiKeySecretHideTimer.Stop();
            if (themeEffectTimer != null) themeEffectTimer.Stop();
        }

        /// <summary>
        /// Unlike the other panel switches, this one also calls LeaveNetwork, so going back to
        /// login ends any joined network.
        /// </summary>
        void ShowLogin() {
            loginPanel.Visibility = Visibility.Visible;
            serverPanel.Visibility = Visibility.Collapsed;
            networkPanel.Visibility = Visibility.Collapsed;
            UpdateThemeEffectVisibility();
            LeaveNetwork();
        }

        /// <summary>
        /// The network session is left as it is; only the visible panel and theme effect visibility
        /// change.
        /// </summary>
        void ShowServerSelect() {
            loginPanel.Visibility = Visibility.Collapsed;
            serverPanel.Visibility = Visibility.Visible;
            networkPanel.Visibility = Visibility.Collapsed;
            UpdateThemeEffectVisibility();
        }

        /// <summary>
        /// Every entry into the network panel resets the view to the radio tab.
        /// </summary>
        void ShowNetwork() {
            loginPanel.Visibility = Visibility.Collapsed;
            serverPanel.Visibility = Visibility.Collapsed;
            networkPanel.Visibility = Visibility.Visible;
            UpdateThemeEffectVisibility();
            ShowRadioTab();
        }

        /// <summary>
        /// The activeTab strings set here and in the sibling methods must match the ones
        /// RefreshTabButtonsForTheme compares against.
        /// </summary>
        void ShowRadioTab() {
            activeTab = "radio";
            radioContent.Visibility = Visibility.Visible;
            adminContent.Visibility = Visibility.Collapsed;
            if (shardControlsContent != null) shardControlsContent.Visibility = Visibility.Collapsed;
            settingsContent.Visibility = Visibility.Collapsed;
            SetTabButtonState(radioTabButton, true);
            SetTabButtonState(adminTabButton, false);
            SetTabButtonState(shardControlsTabButton, false);
            SetTabButtonState(settingsTabButton, false);
        }

        /// <summary>
        /// Does nothing while the admin tab button is hidden, so a call for a user without admin
        /// access leaves the current tab in place.
        /// </summary>
        void ShowAdminTab() {
            if (adminTabButton.Visibility != Visibility.Visible) return;
            activeTab = "admin";
            radioContent.Visibility = Visibility.Collapsed;
            adminContent.Visibility = Visibility.Visible;
            if (shardControlsContent != null) shardControlsContent.Visibility = Visibility.Collapsed;
            settingsContent.Visibility = Visibility.Collapsed;
            SetTabButtonState(radioTabButton, false);
            SetTabButtonState(adminTabButton, true);
            SetTabButtonState(shardControlsTabButton, false);
            SetTabButtonState(settingsTabButton, false);
            // Once the tab is visible, it queues a debounced render of the latest admin state
            // instead of rendering at once.
            QueueAdminStateRender(latestAdminStateMessage);
        }

        void ShowShardControlsTab() {
            // shardControlsTabButton may be null; in that case, or while it is hidden, the tab
            // cannot open.
            if (shardControlsTabButton == null || shardControlsTabButton.Visibility != Visibility.Visible) return;
            activeTab = "shard-controls";
            radioContent.Visibility = Visibility.Collapsed;
            adminContent.Visibility = Visibility.Collapsed;
            shardControlsContent.Visibility = Visibility.Visible;
            settingsContent.Visibility = Visibility.Collapsed;
            SetTabButtonState(radioTabButton, false);
            SetTabButtonState(adminTabButton, false);
            SetTabButtonState(shardControlsTabButton, true);
            SetTabButtonState(settingsTabButton, false);
            UpdateAdvancedApiPanel();
            UpdateShardFeatureAdminPanel(false);
            // When no section has been chosen yet, the "api" section opens first.
            SelectShardControlsSection(string.IsNullOrEmpty(activeShardControlsSection) ? "api" : activeShardControlsSection);
        }

        void ShowSettingsTab() {
            activeTab = "settings";
            radioContent.Visibility = Visibility.Collapsed;
            adminContent.Visibility = Visibility.Collapsed;
            if (shardControlsContent != null) shardControlsContent.Visibility = Visibility.Collapsed;
            settingsContent.Visibility = Visibility.Visible;
            SetTabButtonState(radioTabButton, false);
            SetTabButtonState(adminTabButton, false);
            SetTabButtonState(shardControlsTabButton, false);
            SetTabButtonState(settingsTabButton, true);
        }

        /// <summary>
        /// A null button is skipped, which lets callers pass shardControlsTabButton even when it
        /// was never created. The Tag carries "primary" or "secondary" next to the colors set
        /// below.
        /// </summary>
        void SetTabButtonState(Button button, bool active) {
            if (button == null) return;
            button.Tag = active ? "primary" : "secondary";
            button.Background = active ? ToBrush(accent) : ButtonSecondaryBrush();
            button.Foreground = active ? ToBrush(ContrastText(accent)) : ToBrush(text);
            button.BorderBrush = ToBrush(active ? accent : border);
        }

        /// <summary>
        /// The brushes are built from the theme colors at the time they are set, so they must be
        /// rebuilt after a theme change; each button is active only when activeTab equals its key.
        /// </summary>
        void RefreshTabButtonsForTheme() {
            SetTabButtonState(radioTabButton, activeTab == "radio");
            SetTabButtonState(adminTabButton, activeTab == "admin");
            SetTabButtonState(shardControlsTabButton, activeTab == "shard-controls");
            SetTabButtonState(settingsTabButton, activeTab == "settings");
        }
#endregion

#region Discord login, guild selection, and org flair

        /// <summary>
        /// If ApplyBackend throws, its message is shown and no worker starts. Otherwise the link,
        /// demo and update buttons stay disabled while the request runs on a background thread.
        /// </summary>
        void StartDiscordLink() {
            try { ApplyBackend(true); }
            catch (Exception error) { SetLoginStatus(error.Message, danger); return; }
            SetButtonsEnabled(false, linkButton, demoButton, loginCheckUpdatesButton);
            SetLoginStatus("Preparing Discord authorization...", warn);
            // Backend URL and session token are copied before the thread starts, so the worker
            // uses the values as they were when the link was requested.
            string backendUrl = config.BackendUrl;
            string sessionToken = config.SessionToken;
            Thread worker = new Thread(new DesktopLinkRequest { backendUrl = backendUrl, sessionToken = sessionToken, window = this }.Run) { IsBackground = true, Name = "CynoVik WPF Discord Link" };
            worker.Start();
        }

        /// <summary>
        /// Same flow as StartDiscordLink, but the worker is a DemoSessionRequest.
        /// </summary>
        void StartDemoSession() {
            try { ApplyBackend(true); }
            catch (Exception error) { SetLoginStatus(error.Message, danger); return; }
            SetButtonsEnabled(false, linkButton, demoButton, loginCheckUpdatesButton);
            SetLoginStatus("Preparing demonstration account...", warn);
            string backendUrl = config.BackendUrl;
            string sessionToken = config.SessionToken;
            Thread worker = new Thread(new DemoSessionRequest { backendUrl = backendUrl, sessionToken = sessionToken, window = this }.Run) { IsBackground = true, Name = "CynoVik WPF Demo Session" };
            worker.Start();
        }

        void PollDiscordLink() {
            // Polling happens only while a link id is set; without one, each linkTimer tick does
            // nothing.
            if (string.IsNullOrEmpty(linkId)) return;
            // Interlocked guard so the 2-second linkTimer never runs two polls at once; the poll
            // clears the flag when its answer reaches the UI thread.
            if (Interlocked.Exchange(ref linkPollActive, 1) == 1) return;
            string pollLinkId = linkId;
            string backendUrl = config.BackendUrl;
            string sessionToken = config.SessionToken;
            Thread worker = new Thread(new DesktopLinkPoll { pollLinkId = pollLinkId, backendUrl = backendUrl, sessionToken = sessionToken, window = this }.Run) { IsBackground = true, Name = "CynoVik WPF Discord Link Poll" };
            worker.Start();
        }

        /// <summary>
        /// Disables the link and demo buttons but, unlike StartDiscordLink, leaves the update
        /// button enabled.
        /// </summary>
        void TryLoadAccount(bool fromSavedSession) {
            SetLoginStatus(fromSavedSession ? "Restoring Discord session..." : "Checking Discord account...", warn);
            SetButtonsEnabled(false, linkButton, demoButton);
            LoadAccount(config.BackendUrl, config.SessionToken, fromSavedSession);
        }

        /// <summary>
        /// A StatusCode of 401 or 403 decides the result by itself. Text matching on the message
        /// applies only to exceptions that are not CynoVikApiException. A null error yields
        /// false.
        /// </summary>
        static bool IsSavedSessionAuthFailure(Exception error) {
            CynoVikApiException apiError = error as CynoVikApiException;
            if (apiError != null) return (apiError.StatusCode.HasValue && apiError.StatusCode.Value == HttpStatusCode.Unauthorized) || (apiError.StatusCode.HasValue && apiError.StatusCode.Value == HttpStatusCode.Forbidden);
            string message = error == null ? "" : (error.Message ?? "");
            // Example: "Your session has expired" matches because "session" and "expired" both
            // appear, in any order and any case; "Certificate expired" does not.
            return message.IndexOf("not logged in", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("login required", StringComparison.OrdinalIgnoreCase) >= 0
                || (message.IndexOf("session", StringComparison.OrdinalIgnoreCase) >= 0 && message.IndexOf("expired", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Each call takes a new guildLoadGeneration. Only the success path compares against it, so
        /// an older request that finishes late cannot replace a newer guild list.
        /// </summary>
        void LoadGuilds() {
            int generation = guildLoadGeneration = guildLoadGeneration + 1;
            SetButtonsEnabled(false, refreshGuildsButton, enterServerButton);
            SetServerStatus("Refreshing available org networks...", warn);
            string backendUrl = config.BackendUrl;
            string sessionToken = config.SessionToken;
            Thread worker = new Thread(delegate() {
                try {
                    GuildListResult directory = new CynoVikApi(backendUrl, sessionToken).GetGuildDirectory();
                    // Both lists are copied into arrays on the worker, and those arrays are what
                    // the UI thread stores.
                    GuildInfo[] guilds = directory.Guilds.ToArray();
                    OrgThemeInfo[] themes = directory.AvailableThemes.ToArray();
                    UiInvoke(delegate() {
                        if (generation != guildLoadGeneration) return;
                        allGuilds = guilds;
                        availableOrgThemes = themes;
                        guildCombo.ItemsSource = allGuilds;
                        RefreshOrgFlairOptions();
                        // With no guilds the enter button stays disabled, so EnterSelectedServer
                        // cannot run on an empty list.
                        if (allGuilds.Length == 0) {
                            SetServerStatus("No mutual active CynoVik Discord automation found.", warn);
                            enterServerButton.IsEnabled = false;
                        } else {
                            SelectFavoriteGuildOrFirst();
                            SetServerStatus(allGuilds.Length + " networks found.", accent);
                            enterServerButton.IsEnabled = true;
                        }
                        refreshGuildsButton.IsEnabled = true;
                        // The launch link's guild is selected after the default, so it stays selected.
                        ProcessPendingLaunchIntent();
                    });
                } catch (Exception error) {
                    // An auth failure shows the expiry message, drops any pending launch link,
                    // hides the admin and shard tabs, and returns to login. Any other error shows
                    // its own message.
                    bool authFailure = IsSavedSessionAuthFailure(error);
                    UiInvoke(delegate() { SetServerStatus(authFailure ? "Saved Discord session expired. Join with Discord again." : error.Message, danger); });
                    if (authFailure) {
                        UiInvoke(delegate() {
                            pendingLaunchIntent = null;
                            pendingDiscordLaunchUri = "";
                            SetShardControlsTabVisible(false);
                            SetAdminTabVisible(false);
                            ClearSessionAndShowLogin("Saved Discord session expired. Join with Discord again.");
                        });
                    }
                    // Runs for every failure. A null guild list becomes an empty array, and the
                    // enter button stays enabled only if guilds from an earlier load remain.
                    UiInvoke(delegate() {
                        refreshGuildsButton.IsEnabled = true;
                        if (allGuilds == null) allGuilds = new GuildInfo[0];
                        enterServerButton.IsEnabled = allGuilds.Length > 0;
                    });
                }
            }) { IsBackground = true, Name = "CynoVik WPF Guild Refresh" };
            worker.Start();
        }
        /// <summary>
        /// Blank input is ignored, and surrounding whitespace is trimmed before resolving.
        /// </summary>
        void QueueLaunchUri(string rawUri) {
            if (string.IsNullOrWhiteSpace(rawUri)) return;
            ResolveLaunchUriAsync(rawUri.Trim());
        }

        void ResolveLaunchUriAsync(string rawUri) {
            // While a resolve is running, a second link is dropped without being queued. The flag
            // is cleared in the worker's finally block whether the resolve succeeds or fails.
            if (launchIntentInFlight) return;
            launchIntentInFlight = true;
            SetLoginStatus("Resolving CynoVik launch link...", warn);
            SetServerStatus("Resolving CynoVik launch link...", warn);
            Thread worker = new Thread(delegate() {
                try {
                    // Runs on the worker thread. Any exception, including the validation errors
                    // thrown by ResolveLaunchUri, becomes a danger status on both the login and
                    // server panels.
                    UriLaunchIntent intent = ResolveLaunchUri(rawUri);
                    UiInvoke(delegate() {
                        pendingLaunchIntent = intent;
                        SetServerStatus("Launch link received: " + DescribeLaunchTarget(intent) + ".", accent);
                        // Without a saved token the intent stays pending and runs from LoadGuilds
                        // after login.
                        if (string.IsNullOrEmpty(config.SessionToken)) {
                            ShowLogin();
                            SetLoginStatus("Link Discord to continue this CynoVik launch link.", warn);
                        }
                        else if (allGuilds != null && allGuilds.Length > 0) ProcessPendingLaunchIntent();
                        else LoadGuilds();
                    });
                } catch (Exception error) {
                    UiInvoke(delegate() { SetServerStatus(error.Message, danger); SetLoginStatus(error.Message, danger); });
                } finally {
                    launchIntentInFlight = false;
                }
            }) { IsBackground = true, Name = "CynoVik WPF URI Resolve" };
            worker.Start();
        }

        /// <summary>
        /// Accepts only absolute URIs with the cynovik scheme (any case) whose query has non-empty
        /// shard, id and token values, with the shard using http or https. It then posts id and
        /// token to the shard's resolve endpoint and builds the intent from the JSON reply.
        /// </summary>
        static UriLaunchIntent ResolveLaunchUri(string rawUri) {
            Uri uri;
            if (!Uri.TryCreate(rawUri, UriKind.Absolute, out uri) || !String.Equals(uri.Scheme, "cynovik", StringComparison.OrdinalIgnoreCase)) {
                throw new InvalidOperationException("Invalid CynoVik launch URI.");
            }
            string query = uri.Query;
            Dictionary<string, string> parsed = ParseQueryString(query);
            string shardUrl = GetQuery(parsed, "shard");
            string id = GetQuery(parsed, "id");
            string token = GetQuery(parsed, "token");
            if (String.IsNullOrEmpty(shardUrl) || String.IsNullOrEmpty(id) || String.IsNullOrEmpty(token)) throw new InvalidOperationException("Launch URI is missing shard, id, or token.");
            if (!shardUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !shardUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) {
                throw new InvalidOperationException("Launch shard URL must be HTTP or HTTPS.");
            }
            string payload = JsonUtil.Stringify(new Dictionary<string, object> { { "id", id }, { "token", token } });
            // Trailing slashes are removed first, so a shard value "X/" and "X" both post to
            // "X/api/v1/uri-links/resolve".
            string response = PostJsonToUrl(shardUrl.TrimEnd('/') + "/api/v1/uri-links/resolve", payload, "");
            Dictionary<string, object> value = JsonUtil.Object(response);
            // If the reply has a "target" object, fields are read from it; otherwise the whole
            // reply is used.
            Dictionary<string, object> target = JsonUtil.AsObject(JsonUtil.GetValue(value, "target")) ?? value;
            UriLaunchIntent intent = new UriLaunchIntent();
            intent.Action = JsonUtil.GetString(target, "action");
            // Action, guildId and guildName fall back to top-level fields when target lacks them;
            // shardUrl falls back to the shard from the query string.
            if (intent.Action == "") intent.Action = JsonUtil.GetString(value, "action");
            intent.GuildId = JsonUtil.GetString(target, "guildId");
            if (intent.GuildId == "") intent.GuildId = JsonUtil.GetString(value, "guildId");
            intent.GuildName = JsonUtil.GetString(target, "guildName");
            if (intent.GuildName == "") intent.GuildName = JsonUtil.GetString(value, "guildName");
            intent.ShardUrl = JsonUtil.GetString(target, "shardUrl");
            if (intent.ShardUrl == "") intent.ShardUrl = shardUrl;
            // A link counts as an org link either when the target sets orgLink or when the action
            // is "join:org-link".
            intent.OrgLink = JsonUtil.GetBool(target, "orgLink") || String.Equals(intent.Action, "join:org-link", StringComparison.OrdinalIgnoreCase);
            intent.OrgLinkNetUid = JsonUtil.GetString(target, "orgLinkNetUid");
            intent.OrgLinkNetName = JsonUtil.GetString(target, "orgLinkNetName");
            if (intent.OrgLinkNetName == "") intent.OrgLinkNetName = "Org Link";
            // The guild id is checked only after all fallbacks; a reply with no guild id at any
            // level throws.
            if (intent.GuildId == "") throw new InvalidOperationException("Launch link did not return a guild.");
            return intent;
        }

        /// <summary>
        /// Needs guildCombo to hold guilds; otherwise the intent stays pending. SelectGuildById
        /// changes the combo selection as a side effect, even in the branches below that return
        /// early.
        /// </summary>
        void ProcessPendingLaunchIntent() {
            UriLaunchIntent intent = pendingLaunchIntent;
            if (intent == null || guildCombo == null || guildCombo.Items.Count == 0) return;
            GuildInfo guild = SelectGuildById(intent.GuildId);
            // If the account cannot see the guild, the intent stays pending, so a later guild load
            // tries it again.
            if (guild == null) {
                SetServerStatus("Launch link points to " + (String.IsNullOrEmpty(intent.GuildName) ? intent.GuildId : intent.GuildName) + ", but this Discord account cannot see that CynoVik org.", warn);
                return;
            }
            // "select:guild" only selects the guild and consumes the intent without joining.
            if (String.Equals(intent.Action, "select:guild", StringComparison.OrdinalIgnoreCase)) {
                pendingLaunchIntent = null;
                SetServerStatus("Launch link selected " + guild.Name + ".", accent);
                return;
            }
            if (String.Equals(intent.Action, "join:org-link", StringComparison.OrdinalIgnoreCase)) {
                // An org link needs a joined primary network. Until then the intent stays pending,
                // and the guild is still selected.
                if (currentView == null || String.IsNullOrEmpty(currentGuildId)) {
                    SetServerStatus("Join your primary CynoVik network first, then use the Org Link launch again.", warn);
                    return;
                }
                pendingLaunchIntent = null;
                OrgLinkInfo link = new OrgLinkInfo();
                link.GuildId = intent.GuildId;
                link.GuildName = String.IsNullOrEmpty(intent.GuildName) ? guild.Name : intent.GuildName;
                // The control endpoint is the guild's voice endpoint, or the configured backend
                // when the guild names none; voice uses the same endpoint.
                link.ControlEndpoint = String.IsNullOrEmpty(guild.VoiceEndpoint) ? config.BackendUrl : guild.VoiceEndpoint;
                link.VoiceEndpoint = link.ControlEndpoint;
                link.UdpVoiceEndpoint = guild.UdpVoiceEndpoint;
                link.ShardName = guild.ShardName;
                link.ShardHostingMode = guild.ShardHostingMode;
                link.ShardCapabilities = guild.ShardCapabilities ?? new ShardCapabilitiesInfo();
                // The guild's own endpoints and shard details are used (the backend when it names
                // no endpoint), never a host the link names.
                link.ShardActive = true;
                link.NetUid = intent.OrgLinkNetUid;
                link.NetName = intent.OrgLinkNetName;
                JoinOrgLink(link, "launch link");
                return;
            }
            // Any action other than the two named above consumes the intent and enters the
            // selected guild normally.
            pendingLaunchIntent = null;
            EnterSelectedServer();
        }

        /// <summary>
        /// Uses an exact, case-sensitive id match and selects the first matching combo item. If
        /// nothing matches it returns null and leaves the selection unchanged.
        /// </summary>
        GuildInfo SelectGuildById(string guildId) {
            if (guildCombo == null || String.IsNullOrEmpty(guildId)) return null;
            for (int i = 0; i < guildCombo.Items.Count; i++) {
                GuildInfo item = guildCombo.Items[i] as GuildInfo;
                if (item != null && String.Equals(item.Id, guildId, StringComparison.Ordinal)) { guildCombo.SelectedIndex = i; return item; }
            }
            return null;
        }

        /// <summary>
        /// Selects the saved favorite if it is in the list, and the first guild otherwise,
        /// including when the favorite is no longer available.
        /// </summary>
        void SelectFavoriteGuildOrFirst() {
            if (guildCombo == null || guildCombo.Items.Count == 0) return;
            string favoriteId = config == null ? "" : config.FavoriteGuild();
            if (favoriteId.Length > 0) {
                for (int i = 0; i < guildCombo.Items.Count; i++) {
                    GuildInfo item = guildCombo.Items[i] as GuildInfo;
                    if (item != null && String.Equals(item.Id, favoriteId, StringComparison.Ordinal)) { guildCombo.SelectedIndex = i; return; }
                }
            }
            guildCombo.SelectedIndex = 0;
        }

        void ToggleFavoriteGuild() {
            GuildInfo guild = guildCombo == null ? null : guildCombo.SelectedItem as GuildInfo;
            if (guild == null) { SetServerStatus("Select a Discord server before favoriting it.", warn); return; }
            // Only one favorite is stored: toggling the current favorite clears it, and choosing
            // another guild replaces it.
            if (config.IsFavoriteGuild(guild.Id)) { config.SetFavoriteGuild(""); SetServerStatus("Favorite network cleared.", muted); }
            else { config.SetFavoriteGuild(guild.Id); SetServerStatus(guild.Name + " is now your favorite network.", accent); }
            SaveConfigSoon();
            UpdateFavoriteGuildStar();
        }

        /// <summary>
        /// The star glyph never changes; favorite state shows only through colors and tooltip.
        /// </summary>
        void UpdateFavoriteGuildStar() {
            if (favoriteGuildButton == null) return;
            GuildInfo guild = guildCombo == null ? null : guildCombo.SelectedItem as GuildInfo;
            bool favorite = guild != null && config != null && config.IsFavoriteGuild(guild.Id);
            favoriteGuildButton.Content = "★";
            favoriteGuildButton.Background = ButtonSecondaryBrush();
            favoriteGuildButton.Foreground = favorite ? ToBrush(warn) : ToBrush(muted);
            favoriteGuildButton.BorderBrush = favorite ? ToBrush(warn) : ToBrush(border);
            favoriteGuildButton.ToolTip = favorite ? "Favorite network selected" : "Favorite selected network";
        }

        /// <summary>
        /// Rebuilds the flair list for the selected guild with a built-in default entry at index 0,
        /// then restores the saved choice for that guild. The choice is matched case-insensitively,
        /// and index 0 is used when nothing matches.
        /// </summary>
        void RefreshOrgFlairOptions() {
            if (orgFlairCombo == null) return;
            GuildInfo guild = guildCombo == null ? null : guildCombo.SelectedItem as GuildInfo;
            List<OrgThemeInfo> choices = AvailableOrgThemesFor(guild);
            // suppressOrgFlairEvents stays raised while items are cleared, added and reselected,
            // and is lowered before the preview step.
            suppressOrgFlairEvents = true;
            orgFlairCombo.Items.Clear();
            orgFlairCombo.Items.Add(new OrgThemeInfo { Id = "", Name = "CynoVik Default", IsDefault = true, Version = 1 });
            foreach (OrgThemeInfo choice in choices) orgFlairCombo.Items.Add(choice);
            string selectedId = guild == null ? "" : config.SelectedThemeForGuild(guild.Id);
            int selectedIndex = 0;
            for (int i = 0; i < orgFlairCombo.Items.Count; i++) {
                OrgThemeInfo choice = orgFlairCombo.Items[i] as OrgThemeInfo;
                if (choice != null && String.Equals(choice.Id, selectedId, StringComparison.OrdinalIgnoreCase)) selectedIndex = i;
            }
            if (orgFlairCombo.Items.Count > 0) orgFlairCombo.SelectedIndex = selectedIndex;
            suppressOrgFlairEvents = false;
            // If the guild has no flairs, the default theme is applied and recorded straight away,
            // with a config save.
            if (choices.Count > 0) QueueSelectedOrgFlairPreview();
            else ApplyOrgFlairAndTrack(guild, null, ClientTheme.Default(), true);
        }

        /// <summary>
        /// Joins the global flair list and the guild's own list, skipping null or empty ids and
        /// duplicates compared case-insensitively. When ids repeat, the global entry wins. Example:
        /// global [A] plus guild [a, B] gives [A, B].
        /// </summary>
        List<OrgThemeInfo> AvailableOrgThemesFor(GuildInfo guild) {
            List<OrgThemeInfo> themes = new List<OrgThemeInfo>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (availableOrgThemes != null) {
                foreach (OrgThemeInfo theme in availableOrgThemes) {
                    if (theme == null || String.IsNullOrEmpty(theme.Id) || !seen.Add(theme.Id)) continue;
                    themes.Add(theme);
                }
            }
            if (guild != null && guild.Themes != null) {
                foreach (OrgThemeInfo theme in guild.Themes) {
                    if (theme == null || String.IsNullOrEmpty(theme.Id) || !seen.Add(theme.Id)) continue;
                    themes.Add(theme);
                }
            }
            return themes;
        }

        OrgThemeInfo SelectedOrgFlair() {
            return orgFlairCombo == null ? null : orgFlairCombo.SelectedItem as OrgThemeInfo;
        }

        void SaveSelectedOrgFlair() {
            GuildInfo guild = guildCombo == null ? null : guildCombo.SelectedItem as GuildInfo;
            OrgThemeInfo selected = SelectedOrgFlair();
            if (guild == null || selected == null) return;
            // Choosing the default entry is saved as an empty theme id for that guild.
            config.SetSelectedThemeForGuild(guild.Id, selected.IsDefault ? "" : selected.Id);
            SaveConfigSoon();
        }

        void QueueSelectedOrgFlairPreview() {
            OrgThemeInfo theme = SelectedOrgFlair();
            GuildInfo guild = guildCombo == null ? null : guildCombo.SelectedItem as GuildInfo;
            // The generation goes up before either branch, so every call takes a new number,
            // including one that falls back to the default theme.
            themeLoadGeneration++;
            if (theme == null || theme.IsDefault || String.IsNullOrEmpty(theme.Id)) {
                ApplyOrgFlairAndTrack(guild, theme, ClientTheme.Default(), true);
                return;
            }
            SetServerStatus("Loading " + theme.Name + " flair...", warn);
            LoadOrgFlair(guild, theme);
        }

        /// <summary>
        /// A null theme is treated as the default, and the applied flair is recorded in config
        /// before any save.
        /// </summary>
        void ApplyOrgFlairAndTrack(GuildInfo guild, OrgThemeInfo theme, ClientTheme clientTheme, bool saveConfig) {
            ApplyClientTheme(clientTheme ?? ClientTheme.Default());
            TrackActiveOrgFlair(guild, theme);
            if (saveConfig) SaveConfigSoon();
        }

        void TrackActiveOrgFlair(GuildInfo guild, OrgThemeInfo theme) {
            string guildId = guild == null ? "" : guild.Id;
            // A null, default or id-less theme is recorded with an empty id under the name
            // "CynoVik Default".
            if (theme == null || theme.IsDefault || String.IsNullOrEmpty(theme.Id)) {
                config.SetActiveOrgFlair(guildId, "", "CynoVik Default");
                return;
            }
            config.SetActiveOrgFlair(guildId, theme.Id, theme.Name);
        }

        /// <summary>
        /// Builds the guild view synchronously from directory data, sets up the tabs, renders
        /// channels and shows the network panel before the control socket connects. The buttons are
        /// re-enabled straight away rather than when the connection finishes.
        /// </summary>
        void EnterSelectedServer() {
            GuildInfo guild = guildCombo.SelectedItem as GuildInfo;
            if (guild == null) { SetServerStatus("Select a Discord server first.", warn); return; }
            int generation = enterServerGeneration = enterServerGeneration + 1;
            string guildId = guild.Id;
            string guildName = guild.Name;
            SetButtonsEnabled(false, enterServerButton, refreshGuildsButton);
            SetServerStatus("Joining " + guildName + "...", warn);
            currentGuildId = guildId;
            currentView = BootstrapGuildView(guild);
            currentVoiceEndpoint = NormalizeVoiceEndpoint(currentView);
            currentUdpVoiceEndpoint = NormalizeUdpVoiceEndpoint(currentView);
            ConfigureAdminTab();
            ConfigureShardControlsTab();
            RenderChannels();
            ShowNetwork();
            SetButtonsEnabled(true, enterServerButton, refreshGuildsButton);
            // A newer EnterSelectedServer call made during the steps above would have raised the
            // counter; in that case this call does not start the socket.
            if (generation != enterServerGeneration) return;
            ConnectNetworkSocket(false);
        }

        /// <summary>
        /// Fills in defaults for missing fields, such as "self_hosted" hosting mode and empty
        /// endpoints. A shard counts as present if it is active, centrally hosted, or has a shard
        /// name or voice endpoint. The operation always starts closed.
        /// </summary>
        GuildView BootstrapGuildView(GuildInfo guild) {
            if (guild == null) return null;
            return new GuildView {
                GuildId = guild.Id,
                GuildName = guild.Name,
                VoiceEndpoint = guild.VoiceEndpoint ?? "",
                UdpVoiceEndpoint = guild.UdpVoiceEndpoint ?? "",
                ShardName = guild.ShardName ?? "",
                ShardHostingMode = guild.ShardHostingMode ?? "self_hosted",
                ShardCapabilities = guild.ShardCapabilities ?? new ShardCapabilitiesInfo(),
                ShardActive = guild.ShardActive,
                ShardPresent = guild.ShardActive || String.Equals(guild.ShardHostingMode, "central_hosted", StringComparison.OrdinalIgnoreCase) || !String.IsNullOrEmpty(guild.ShardName) || !String.IsNullOrEmpty(guild.VoiceEndpoint),
                OperationOpen = false
            };
        }

        void ConnectNetworkSocket(bool automaticReconnect) {
            CrashLog.Info("ConnectNetworkSocket guild=" + currentGuildId);
            // A manual connect clears reconnect, shard-route and join-retry state; an automatic
            // reconnect keeps that state.
            if (!automaticReconnect) ClearBackendReconnectState(true);
            if (!automaticReconnect) ClearShardRouteTransientState("manual connect");
            if (!automaticReconnect) ClearControlJoinRetryState("manual connect");
            string guildId = currentGuildId;
            string activeEndpoint = ActiveVoiceEndpoint();
            // Example: if the active endpoint is a shard S that differs from the configured
            // backend B, a manual connect goes through B, while an automatic reconnect goes
            // straight to S.
            bool manualShardBootstrap = !automaticReconnect && !SameEndpoint(activeEndpoint, config.BackendUrl);
            string backendUrl = manualShardBootstrap ? config.BackendUrl : activeEndpoint;
            bool shardBypass = CurrentShardBypassActive();
            ResetNetworkTransportForConnect();
            // These flags are reset so the new connection starts with no close marked intentional,
            // no join accepted and no pending close status.
            intentionalSocketClose = false;
            intentionalVoiceSocketClose = false;
            controlJoinAccepted = false;
            pendingCloseStatus = "";
            string sessionToken = config.SessionToken;
            // "Operator" is passed to CleanDisplayName as the fallback name.
            string displayName = ClientConfig.CleanDisplayName(config.DisplayName, "Operator");
            // The join message is built by hand, with guild id and name passed through EscapeJson.
            // The shardBypass field appears only when bypass is active, e.g.
            // {"type":"join","guildId":"…","displayName":"Operator","mode":"control"}.
            string joinJson = "{\"type\":\"join\",\"guildId\":\"" + EscapeJson(guildId) + "\",\"displayName\":\"" + EscapeJson(displayName) + "\",\"mode\":\"control\"" + (shardBypass ? ",\"shardBypass\":true" : "") + "}";
            // Each connect takes a new generation. A socket that connects after a newer connect has
            // started is disposed instead of being installed.
            int generation = networkConnectGeneration = networkConnectGeneration + 1;
            SetNetworkStatusL("StatusConnectingNetwork", warn);
            // The control socket is a StarWebSocket: ConnectControlSocket connects it on a worker,
            // and its server messages and close go to OnSocketText and OnSocketClosed.
            ConnectControlSocket(generation, guildId, backendUrl, sessionToken, joinJson, shardBypass, manualShardBootstrap, activeEndpoint);
        }
#endregion
    }
}
