/*
 * Runs the window's network-facing background work: loading the account, applying an org theme,
 * connecting the control and Org Link sockets, discovering Org Links, and recovering microphone
 * capture. Each operation does its blocking work on a thread-pool thread and hands the result back
 * through PostToUi. On the UI thread, a generation number captured at the start is compared with
 * the current counter, so a newer request makes an older result be dropped. A socket that finishes
 * connecting after it has been superseded is disposed asynchronously instead of being installed.
 * Input press and release handlers run on the UI thread and pick the transmitting net from the set
 * of held input tokens.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;

namespace CynoVik.Client
{
    internal sealed partial class CynoVikWpfWindow : Window
    {
        /// <summary>
        /// Looks up the signed-in user with the given URL and token. The api credentials are only
        /// overwritten after that lookup succeeds, so a failed attempt leaves the working session
        /// in place.
        /// </summary>
        private void LoadAccount(string backendUrl, string sessionToken, bool fromSavedSession)
        {
            // Each call takes a new number. If calls 1 and 2 overlap, call 1's result arrives
            // while the counter reads 2 and is discarded at the check below.
            int generation = Interlocked.Increment(ref accountLoadGeneration);
            ThreadPool.QueueUserWorkItem(delegate
            {
                Dictionary<string, object> me = null;
                Exception error = null;
                // The exception is captured rather than rethrown so the UI callback can report it;
                // nothing reaches the pool thread unhandled.
                try { me = new CynoVikApi(backendUrl, sessionToken).GetMe(); }
                catch (Exception ex) { error = ex; }
                PostToUi(delegate
                {
                    if (generation != accountLoadGeneration) return;
                    // Buttons are re-enabled before branching, so the error and success paths both
                    // leave them usable once the generation check passes.
                    SetButtonsEnabled(true, linkButton, demoButton);
                    if (error != null)
                    {
                        if (fromSavedSession)
                        {
                            // Only an authentication failure clears and saves the stored token.
                            // Other errors keep the saved login so a later start can retry it.
                            bool authFailure = IsSavedSessionAuthFailure(error);
                            if (authFailure)
                            {
                                config.SessionToken = "";
                                api.SessionToken = "";
                                config.Save();
                            }
                            ShowLogin();
                            SetLoginStatus(authFailure ? "Saved login could not be used. " + error.Message : "Saved login is still stored, but the server could not be reached yet. " + error.Message, warn);
                        }
                        else SetLoginStatus(error.Message, danger);
                        return;
                    }
                    // The credentials are committed only here, after GetMe has returned without
                    // error.
                    api.BackendUrl = backendUrl;
                    api.SessionToken = sessionToken;
                    Dictionary<string, object> user = JsonUtil.AsObject(JsonUtil.GetValue(me, "user"));
                    currentUserId = JsonUtil.GetString(user, "id");
                    string name = JsonUtil.GetString(user, "globalName");
                    // Falls back to the username when globalName is empty.
                    if (name.Length == 0) name = JsonUtil.GetString(user, "username");
                    // An existing display name is never replaced; the account name only fills a
                    // blank one, and Operator is the fallback.
                    if (config.DisplayName.Trim().Length == 0)
                    {
                        config.DisplayName = ClientConfig.CleanDisplayName(name, "Operator");
                        SyncDisplayNameBoxes(null);
                        SaveConfigSoon();
                    }
                    accountText.Text = ClientLanguage.Format(config.LanguageCode, "LinkedAs", name);
                    ShowServerSelect();
                    SetServerStatus("Choose a Discord server.", accent);
                    LoadGuilds();
                });
            });
        }

        /// <summary>
        /// Loads the org theme off the UI thread and applies it. A load failure still applies the
        /// default theme instead of leaving the old one.
        /// </summary>
        private void LoadOrgFlair(GuildInfo guild, OrgThemeInfo theme)
        {
            // Uses a counter separate from account loading, so theme requests only supersede other
            // theme requests.
            int generation = Interlocked.Increment(ref themeLoadGeneration);
            ThreadPool.QueueUserWorkItem(delegate
            {
                ClientTheme loaded = null;
                Exception error = null;
                try { loaded = OrgThemeManager.LoadTheme(theme); }
                catch (Exception ex)
                {
                    error = ex;
                    // The default theme is substituted on the worker thread, so the UI callback
                    // always has a theme to apply.
                    loaded = ClientTheme.Default();
                }
                PostToUi(delegate
                {
                    if (generation != themeLoadGeneration) return;
                    // The null-coalescing fallback also covers LoadTheme returning null without
                    // throwing.
                    ApplyClientTheme(loaded ?? ClientTheme.Default());
                    if (error != null)
                    {
                        // On failure the guild is tracked with no theme instead of the requested
                        // one, and the config save still follows in both branches.
                        TrackActiveOrgFlair(guild, null);
                        SaveConfigSoon();
                        SetServerStatus("Org flair unavailable; using default UI. " + error.Message, warn);
                        return;
                    }
                    TrackActiveOrgFlair(guild, theme);
                    SaveConfigSoon();
                    SetServerStatus(theme.Name + " flair ready.", accent);
                });
            });
        }

        /// <summary>
        /// The caller supplies the generation, which is compared with networkConnectGeneration
        /// rather than incremented here.
        /// </summary>
        private void ConnectControlSocket(int generation, string guildId, string backendUrl, string sessionToken, string joinJson, bool shardBypass, bool manualShardBootstrap, string activeEndpoint)
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                // Holds a socket that exists but has not been handed to the UI yet. It is cleared
                // once the connect succeeds, so the catch block disposes only sockets that failed
                // during setup or connect.
                StarWebSocket pendingSocket = null;
                try
                {
                    StarWebSocket callbackSocket = new StarWebSocket();
                    pendingSocket = callbackSocket;
                    callbackSocket.TextReceived += OnSocketText;
                    // The closure passes this specific socket to OnSocketClosed so the handler can
                    // tell which connection closed.
                    callbackSocket.Closed += delegate(string reason) { OnSocketClosed(callbackSocket, reason); };
                    CrashLog.Info("Control transport endpoint. Guild=" + guildId + " Url=" + backendUrl + " ShardBypass=" + shardBypass + " ManualShardBootstrap=" + manualShardBootstrap + " ActiveEndpoint=" + activeEndpoint);
                    ConnectStarSocket(callbackSocket, backendUrl, sessionToken);
                    StarWebSocket readySocket = callbackSocket;
                    pendingSocket = null;
                    PostToUi(delegate
                    {
                        // The result is stale if a newer connect started, the current guild
                        // changed, or the window is closing. The ready socket is then disposed and
                        // the current socket is left untouched.
                        if (generation != networkConnectGeneration || guildId != currentGuildId || closing)
                        {
                            DisposeSocketAsync(readySocket, "Stale CynoVik Control Socket Cleanup");
                            return;
                        }
                        socket = readySocket;
                        controlSocketEndpoint = backendUrl;
                        // The join message is sent only after the socket is installed as the
                        // current control socket.
                        socket.SendText(joinJson);
                        SetNetworkStatusL("StatusJoiningNetwork", warn);
                    });
                }
                catch (Exception ex)
                {
                    if (pendingSocket != null) DisposeSocketAsync(pendingSocket, "Failed CynoVik Control Socket Cleanup");
                    CrashLog.Write(ex);
                    PostToUi(delegate
                    {
                        if (generation != networkConnectGeneration) return;
                        SetNetworkStatus(ex.Message, danger);
                        // A failure on an endpoint other than the configured backend refreshes the
                        // shard route. A failure on the backend itself schedules a reconnect.
                        if (!SameEndpoint(backendUrl, config.BackendUrl)) RefreshRouteAfterShardFailure(guildId, backendUrl, ex.Message);
                        else ScheduleBackendReconnect("control connect failed: " + ex.Message);
                    });
                }
            });
        }

        /// <summary>
        /// Shares orgLinkConnectGeneration with ConnectOrgLinkSocket. A discovery refresh therefore
        /// invalidates a pending Org Link socket connect, and a socket connect invalidates a
        /// pending discovery.
        /// </summary>
        private void ConnectOrgLinks(string reason)
        {
            int generation = Interlocked.Increment(ref orgLinkConnectGeneration);
            ThreadPool.QueueUserWorkItem(delegate
            {
                OrgLinkListResult result = null;
                Exception error = null;
                try { result = api.GetOrgLinks(); }
                catch (Exception ex) { error = ex; }
                PostToUi(delegate
                {
                    if (closing || generation != orgLinkConnectGeneration) return;
                    if (error != null)
                    {
                        // On failure the list is emptied, so the combo box shows no links from an
                        // earlier discovery.
                        availableOrgLinks = new List<OrgLinkInfo>();
                        PopulateOrgLinkCombo();
                        if (orgLinkStatusText != null)
                        {
                            orgLinkStatusText.Text = "Org Link discovery failed: " + error.Message;
                            orgLinkStatusText.Foreground = ToBrush(warn);
                        }
                        UpdateOrgLinkPanel();
                        return;
                    }
                    // A null result is treated as an empty list.
                    availableOrgLinks = result == null ? new List<OrgLinkInfo>() : result.OrgLinks;
                    PopulateOrgLinkCombo();
                    UpdateOrgLinkPanel();
                    CrashLog.Info("Org Link discovery refreshed. Reason=" + reason + " Count=" + availableOrgLinks.Count);
                });
            });
        }

        private void ConnectOrgLinkSocket(OrgLinkInfo link)
        {
            string sessionToken = api.SessionToken;
            // Returns without any status message when there is no session token, link or control
            // endpoint.
            if (closing || link == null || string.IsNullOrEmpty(sessionToken) || link.ControlEndpoint == null || link.ControlEndpoint.Length == 0) return;
            int generation = Interlocked.Increment(ref orgLinkConnectGeneration);
            // The link's endpoint is cleaned against the configured backend URL, or an empty
            // string when config is null.
            string endpoint = CleanConduitServerUrl(link.ControlEndpoint, config == null ? "" : config.BackendUrl, "");
            string joinJson = BuildOrgLinkJoinJson(link);
            // The endpoint is recorded before the connect attempt, so it is set even if the
            // connection later fails.
            orgLinkControlEndpoint = endpoint;
            ThreadPool.QueueUserWorkItem(delegate
            {
                StarWebSocket callbackSocket = null;
                try
                {
                    callbackSocket = new StarWebSocket();
                    StarWebSocket capturedSocket = callbackSocket;
                    // The generation is bound into the text handler so each message can be tied to
                    // this connect attempt.
                    capturedSocket.TextReceived += delegate(string message) { OnOrgLinkSocketText(capturedSocket, generation, message); };
                    capturedSocket.Closed += delegate(string reason) { OnOrgLinkSocketClosed(capturedSocket, reason); };
                    ConnectStarSocket(capturedSocket, endpoint, sessionToken);
                    StarWebSocket readySocket = capturedSocket;
                    // Clearing this marks the handoff point: from here the catch block no longer
                    // owns the socket.
                    callbackSocket = null;
                    PostToUi(delegate
                    {
                        // Also rejects the socket when the active Org Link has changed to another
                        // guild or been cleared while connecting.
                        if (generation != orgLinkConnectGeneration || closing || activeOrgLink == null || activeOrgLink.GuildId != link.GuildId)
                        {
                            DisposeSocketAsync(readySocket, "Stale Org Link Control Socket Cleanup");
                            return;
                        }
                        orgLinkSocket = readySocket;
                        orgLinkSocket.SendText(joinJson);
                    });
                }
                catch (Exception ex)
                {
                    if (callbackSocket != null) DisposeSocketAsync(callbackSocket, "Failed Org Link Control Socket Cleanup");
                    CrashLog.Write(ex);
                    PostToUi(delegate
                    {
                        // Only the current attempt reports the failure and leaves the Org Link. A
                        // stale attempt's failure is only logged.
                        if (generation == orgLinkConnectGeneration)
                        {
                            if (orgLinkStatusText != null)
                            {
                                orgLinkStatusText.Text = "Org Link connection failed: " + ex.Message;
                                orgLinkStatusText.Foreground = ToBrush(danger);
                            }
                            LeaveOrgLink("connect failed");
                        }
                    });
                }
            });
        }

        /// <summary>
        /// May be raised from any thread; all work runs inside PostToUi.
        /// </summary>
        private void OnInputPressed(string token)
        {
            PostToUi(delegate
            {
                // Presses are ignored unless the network panel is visible.
                if (networkPanel.Visibility != Visibility.Visible || token == null || token.Length == 0) return;
                token = NormalizeInputToken(token);
                if (token.Length == 0) return;
                // While a key binding is being captured, presses build pendingInputCombo instead
                // of transmitting. The confirm input is skipped, and the view re-renders only when
                // Add reports a new token.
                if (waitingForKeyNetId > 0)
                {
                    if (IsBindingConfirmInput(token)) return;
                    if (pendingInputCombo.Add(token))
                    {
                        SetNetworkStatusL("StatusCapturedCombo", warn, HumanCombo(pendingInputCombo));
                        RenderChannels();
                    }
                    return;
                }
                // A token already held is ignored, so repeated press events do not trigger the net
                // switching again.
                if (activeInputs.Contains(token)) return;
                AddActiveInput(token);
                // The net is resolved from all held inputs together, so a combination maps to a
                // single net.
                NetInfo net = FindNetForActiveInputs();
                if (net == null || !net.Assigned || !net.CanTransmit) return;
                // Pressing the key of the net that is already active only cancels a pending
                // push-to-talk release; any other net triggers a switch.
                if (activeNetId == net.Id && activeNetGuildId == GuildIdForNet(net)) CancelPendingPttRelease("input-press");
                else SwitchActiveTransmitNet(net, "input-press");
            });
        }

        /// <summary>
        /// Releases are ignored during binding capture so they do not alter the combo being
        /// recorded.
        /// </summary>
        private void OnInputReleased(string token)
        {
            PostToUi(delegate
            {
                if (waitingForKeyNetId > 0) return;
                token = NormalizeInputToken(token);
                RemoveActiveInput(token);
                NetInfo net = FindNetForActiveInputs();
                // When no held keys match a net, the net held through the mobile remote stays
                // active. For example, with mobileRemoteActiveNetId 3, releasing the last key
                // keeps net 3 if FindNetById finds it.
                if (net == null && mobileRemoteActiveNetId > 0) net = FindNetById(mobileRemoteActiveNetId);
                int netId = net == null ? -1 : net.Id;
                string netGuildId = net == null ? "" : GuildIdForNet(net);
                // Switches only when the net id or its guild differs; a null net passes -1 and an
                // empty guild, which stops transmission.
                if (activeNetId != netId || activeNetGuildId != netGuildId)
                {
                    SwitchActiveTransmitNet(net, net == null ? "input-release" : "input-switch");
                }
            });
        }

        /// <summary>
        /// A lazy iterator: directInput is checked when enumeration starts, not when the method is
        /// called. Aliases that normalize to empty are dropped.
        /// </summary>
        private IEnumerable<string> NormalizedInputAliases(string token)
        {
            if (directInput == null) yield break;
            foreach (string alias in directInput.AliasesForToken(token))
            {
                string normalized = NormalizeInputToken(alias);
                if (normalized.Length > 0) yield return normalized;
            }
        }

        /// <summary>
        /// The arguments are captured at call time, so later field changes do not affect the queued
        /// StartAudioWorker call.
        /// </summary>
        private void QueueAudioWorker(int generation, string guildId, string displayName, int inputDevice, int outputDevice)
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                StartAudioWorker(generation, guildId, displayName, inputDevice, outputDevice);
            });
        }

        private void QueueCaptureRecovery(string reason)
        {
            // Only one recovery runs at a time. A second call made while the flag is 1 returns
            // immediately, and the finally block resets the flag even after an early return or an
            // exception.
            if (Interlocked.CompareExchange(ref captureRecoveryPending, 1, 0) != 0) return;
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    // Waits 150 ms before the state checks run.
                    Thread.Sleep(150);
                    // Gives up silently if the window is closing or the control socket or
                    // operation is no longer open.
                    if (closing || socket == null || !socket.IsOpen || currentView == null || !currentView.OperationOpen) return;
                    // A local copy keeps capture from changing between the null check and Recover.
                    WaveInCapture input = capture;
                    if (input == null || !IsVoiceTransportOpen())
                    {
                        // With no capture, or with the voice transport down, the full audio
                        // recovery path is used instead.
                        PostToUi(delegate { QueueAudioRecovery("capture recovery fallback: " + reason); });
                        return;
                    }
                    bool recovered = input.Recover(reason);
                    // The capture timestamp and the count of frames without voice restart after
                    // the attempt, whether or not it succeeded.
                    Interlocked.Exchange(ref lastCaptureTicks, DateTime.UtcNow.Ticks);
                    Interlocked.Exchange(ref capturedFramesWithoutVoice, 0L);
                    // The encoder is reset under audioCodecLock so it is not reset while another
                    // thread is using it.
                    lock (audioCodecLock)
                    {
                        if (opusEncoder != null) opusEncoder.Reset();
                    }
                    if (!recovered) PostToUi(delegate { QueueAudioRecovery("capture recovery failed: " + reason); });
                    else PostToUi(delegate { SetNetworkStatus("Microphone capture recovered. Voice link stayed connected.", accent); });
                }
                catch (Exception ex)
                {
                    CrashLog.Write(ex);
                    PostToUi(delegate { QueueAudioRecovery("capture recovery exception: " + reason); });
                }
                finally
                {
                    Interlocked.Exchange(ref captureRecoveryPending, 0);
                }
            });
        }
    }
}
