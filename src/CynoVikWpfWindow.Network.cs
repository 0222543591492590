using System;
using System.Threading;
using System.Windows;

namespace CynoVik.Client
{
    // The network: voice transports and audio start, close-reason rules, shard routing, resync
    // and recovery probes. The control connect itself is ConnectNetworkSocket/ConnectControlSocket.
    internal sealed partial class CynoVikWpfWindow : Window
    {
        private void ConnectStarSocket(StarWebSocket socket, string endpoint, string sessionToken)
        {
            socket.Connect(endpoint, sessionToken);
        }

        private bool IsVoiceTransportOpen()
        {
            return (udpVoiceTransport != null && udpVoiceTransport.IsOpen) || (voiceSocket != null && voiceSocket.IsOpen);
        }

        private string GuildIdForNet(NetInfo net)
        {
            return net != null && !string.IsNullOrEmpty(net.OwnerGuildId) ? net.OwnerGuildId : currentGuildId;
        }

        private static bool ContainsIgnoreCase(string value, string part)
        {
            return (value ?? "").IndexOf(part ?? "", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Starts voice for the joined guild: nothing while the control socket is down or a start
        /// runs, and a partial set (a transport without devices, say) is torn down and started
        /// again. The endpoint and guild of the attempt are kept for the voice close handler.
        /// </summary>
        private void EnsureAudioReady()
        {
            if (closing || socket == null || !socket.IsOpen || currentView == null) return;
            int inputDevice = SelectedInputDevice();
            int outputDevice = SelectedOutputDevice();
            string guildId = currentGuildId;
            string displayName = ClientConfig.CleanDisplayName(config.DisplayName, "Operator");
            bool partial;
            int generation;
            lock (audioLifecycleLock)
            {
                if (audioStarting || (output != null && capture != null)) return;
                partial = output != null || capture != null || receiveMixer != null || voiceSocket != null || udpVoiceTransport != null;
            }
            if (partial) StopAudio(true, false);
            lock (audioLifecycleLock)
            {
                audioStarting = true;
                generation = ++audioGeneration;
            }
            activeVoiceAttemptEndpoint = ActiveVoiceEndpoint();
            activeVoiceAttemptGuildId = guildId;
            intentionalVoiceSocketClose = false;
            CrashLog.Info("EnsureAudioReady. Generation=" + generation + " Input=" + inputDevice + " Output=" + outputDevice + " VoiceEndpoint=" + activeVoiceAttemptEndpoint + " Udp=" + ShouldUseUdpVoiceTransport());
            SetNetworkStatusL("StatusStartingAudioDevices", warn);
            QueueAudioWorker(generation, guildId, displayName, inputDevice, outputDevice);
        }

        /// <summary>
        /// Runs on a pool thread: UDP voice when the view offers it (WebSocket voice when that
        /// fails), then the player, the mixer and the microphone. A microphone that cannot open
        /// leaves receive-only mode. Everything is installed on the UI thread only if no stop or
        /// newer start came meanwhile; otherwise it is disposed here.
        /// </summary>
        private void StartAudioWorker(int generation, string guildId, string displayName, int inputDevice, int outputDevice)
        {
            StarWebSocket createdVoice = null;
            UdpVoiceTransport createdUdp = null;
            WaveOutPlayer createdOutput = null;
            ReceiveAudioMixer createdMixer = null;
            WaveInCapture createdCapture = null;
            try
            {
                if (!IsAudioGenerationCurrent(generation)) return;
                if (ShouldUseUdpVoiceTransport())
                {
                    try { createdUdp = ConnectUdpVoiceTransport(guildId, displayName); }
                    catch (Exception udpEx)
                    {
                        Interlocked.Exchange(ref lastUdpVoiceFailureTicks, DateTime.UtcNow.Ticks);
                        CrashLog.Info("UDP voice failed; falling back to WebSocket voice. Guild=" + guildId + " Reason=" + udpEx.Message);
                    }
                }
                if (createdUdp == null) createdVoice = ConnectVoiceSocket(activeVoiceAttemptEndpoint, guildId, displayName);
                if (!IsAudioGenerationCurrent(generation)) return;
                createdOutput = new WaveOutPlayer();
                createdOutput.Start(outputDevice);
                createdMixer = new ReceiveAudioMixer(createdOutput);
                createdMixer.Start();
                createdCapture = new WaveInCapture();
                createdCapture.DataAvailable += OnAudioCaptured;
                try { createdCapture.Start(inputDevice); }
                catch (Exception captureEx) { CrashLog.Info("No microphone input; receive-only. Error=" + captureEx.Message); }
                bool receiveOnly = !createdCapture.IsInputAvailable;
                bool installed = false;
                UiInvoke(delegate
                {
                    if (!IsAudioGenerationCurrent(generation)) return;
                    ResetAudioLiveness();
                    voiceSocket = createdVoice;
                    udpVoiceTransport = createdUdp;
                    output = createdOutput;
                    receiveMixer = createdMixer;
                    capture = createdCapture;
                    lock (audioCodecLock) opusEncoder = new OpusAudioEncoder();
                    lock (audioLifecycleLock) audioStarting = false;
                    SetUdpVoiceReady(createdUdp != null);
                    UpdatePriorityAudioState();
                    UpdateStaticAudioState();
                    SetNetworkStatusL(receiveOnly ? "StatusWasapiReceiveOnly" : "StatusWasapiReady", receiveOnly ? warn : accent);
                    installed = true;
                });
                if (!installed) return;
                CrashLog.Info("Audio start worker ready. Generation=" + generation + " Transport=" + (createdUdp != null ? "udp" : "websocket") + " Capture={" + createdCapture.Diagnostics + "} Output={" + createdOutput.Diagnostics + "}");
                createdVoice = null;
                createdUdp = null;
                createdOutput = null;
                createdMixer = null;
                createdCapture = null;
            }
            catch (Exception ex)
            {
                CrashLog.Write(ex);
                lock (audioLifecycleLock) { if (generation == audioGeneration) audioStarting = false; }
                PostToUi(delegate
                {
                    if (generation != audioGeneration) return;
                    StopAudio(true, false);
                    SetNetworkStatus("Audio failed: " + ex.Message, danger);
                });
            }
            finally
            {
                DisposeAudioObjectsAsync(createdMixer, createdCapture, createdOutput, createdVoice, createdUdp);
            }
        }

        /// <summary>
        /// The voice WebSocket joins the guild in voice mode after the Opus codec handshake; the
        /// server relays the nets this user is assigned to.
        /// </summary>
        private StarWebSocket ConnectVoiceSocket(string endpoint, string guildId, string displayName)
        {
            StarWebSocket created = new StarWebSocket();
            created.TextReceived += OnVoiceSocketText;
            created.BinaryReceived += OnSocketBinary;
            created.Closed += delegate(string reason) { OnVoiceSocketClosed(created, reason); };
            try
            {
                ConnectStarSocket(created, endpoint, config.SessionToken);
                created.SendTextBlocking(OpusAudioPacket.HandshakeJson());
                created.SendTextBlocking("{\"type\":\"join\",\"guildId\":\"" + EscapeJson(guildId) + "\",\"displayName\":\"" + EscapeJson(displayName) + "\",\"mode\":\"voice\"}");
                return created;
            }
            catch
            {
                created.Dispose();
                throw;
            }
        }

        private UdpVoiceTransport ConnectUdpVoiceTransport(string guildId, string displayName)
        {
            UdpVoiceTransport created = new UdpVoiceTransport();
            created.BinaryReceived += delegate(byte[] packet) { OnSocketBinaryForGuild(guildId, packet, null); };
            created.Closed += delegate(string reason) { OnUdpVoiceTransportClosed(created, reason); };
            try
            {
                created.Connect(ActiveUdpVoiceEndpoint(), config.SessionToken, guildId, currentUserId, displayName, AssignedNetIdsForUdpJoin(), false);
                return created;
            }
            catch
            {
                created.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Drops the voice transports and devices but keeps the radio state (active net, held
        /// inputs), so voice can be joined again on another route.
        /// </summary>
        private void StopVoiceSession()
        {
            StopAudio(true, false);
        }

        /// <summary>
        /// A UDP link marked not ready is closed at once, so no audio goes out on a stale route.
        /// </summary>
        private void SetUdpVoiceReady(bool ready)
        {
            udpVoiceReady = ready;
            if (ready) return;
            UdpVoiceTransport stale = udpVoiceTransport;
            udpVoiceTransport = null;
            DisposeUdpVoiceTransportAsync(stale);
        }

        /// <summary>
        /// Joins voice again on the current route; the voice join covers every net assigned to
        /// this user.
        /// </summary>
        private void PostSignalingJoinAllAssignedNets(string reason)
        {
            CrashLog.Info("Voice join for all assigned nets. Guild=" + currentGuildId + " Nets=" + string.Join(",", AssignedNetIdsForUdpJoin()) + " Reason=" + reason);
            EnsureAudioReady();
        }

        private static bool IsDuplicateSessionCloseReason(string reason)
        {
            return ContainsIgnoreCase(reason, "duplicate session") || ContainsIgnoreCase(reason, "session replaced") || ContainsIgnoreCase(reason, "another session");
        }

        private static bool IsPermanentBackendRejection(string reason)
        {
            return ContainsIgnoreCase(reason, "not a member") || ContainsIgnoreCase(reason, "unknown guild") || ContainsIgnoreCase(reason, "access denied") || ContainsIgnoreCase(reason, "forbidden");
        }

        private static bool LooksLikeShardJoinHandshakeFailure(string reason)
        {
            return ContainsIgnoreCase(reason, "handshake") || ContainsIgnoreCase(reason, "join");
        }

        private static string GuildAccessDeniedMessage(string reason)
        {
            return "This network refused the join: " + reason + " Choose another Discord server or ask its admins for access.";
        }

        /// <summary>
        /// The server closed this socket because the same account joined again elsewhere. The
        /// client reconnects after the usual backoff, so two clients do not keep displacing each
        /// other in a tight loop.
        /// </summary>
        private void ScheduleReconnectAfterDuplicateSession(string reason)
        {
            CrashLog.Info("Control socket closed for a duplicate session. Reason=" + reason);
            SetUdpVoiceReady(false);
            StopAudio(true, true);
            ScheduleBackendReconnect("duplicate session: " + reason);
            if (backendReconnectScheduled) SetNetworkStatus("This account joined from another session. Reconnecting in about " + FormatReconnectDelay((int)backendReconnectTimer.Interval.TotalMilliseconds) + "...", warn);
        }

        /// <summary>
        /// A dedicated-shard handoff, a close of a control socket on a dedicated shard, or one
        /// whose join was never accepted is a routing matter: the route is re-resolved at once
        /// (ControlSocketClosedContext) instead of waiting out the backend backoff. Returns
        /// whether it handled the close.
        /// </summary>
        private bool HandleMisroutedControlPlaneCloseIfNeeded(string reason)
        {
            bool dedicated = controlSocketEndpoint.Length > 0 && !SameEndpoint(controlSocketEndpoint, config.BackendUrl);
            if (controlJoinAccepted && !dedicated && !ContainsIgnoreCase(reason, "dedicated-shard-handoff")) return false;
            new ControlSocketClosedContext { window = this, closedSocket = socket, reason = reason ?? "" }.HandleClosed();
            return true;
        }

        /// <summary>
        /// The voice link to a shard failed: the control socket goes too, and the whole link is
        /// rebuilt. A dedicated shard is retried twice in its 20 s window before the client falls
        /// back to the shared route; the central backend goes through the reconnect backoff.
        /// </summary>
        private void CloseControlSocketForShardFailure(string reason)
        {
            string guildId = currentGuildId;
            string endpoint = ActiveVoiceEndpoint();
            CrashLog.Info("Closing control socket for shard failure. Guild=" + guildId + " Endpoint=" + endpoint + " Reason=" + reason);
            intentionalSocketClose = true;
            StopAudio(true, true);
            StarWebSocket old = socket;
            socket = null;
            controlSocketEndpoint = "";
            controlJoinAccepted = false;
            if (old != null) DisposeSocketAsync(old, "Shard Failure Control Socket Cleanup");
            if (SameEndpoint(endpoint, config.BackendUrl))
            {
                ScheduleBackendReconnect(reason);
                return;
            }
            int attempt = RecordShardRetryAttempt(guildId, endpoint);
            if (attempt > 2)
            {
                FallbackToSharedRouteAfterShardFailure(guildId, endpoint, reason);
                return;
            }
            SetNetworkStatus("Dedicated shard link failed. Retrying...", warn);
            ScheduleShardRouteRetry(guildId, endpoint, attempt, reason);
        }

        /// <summary>
        /// While the shard bypass holds the client on the shared route, at most every 30 s the
        /// central view is read again and its dedicated shard is health-probed.
        /// </summary>
        private void QueueShardRecoveryProbe(string reason)
        {
            if (closing || socket == null || !socket.IsOpen) return;
            if (!CurrentShardBypassActive() || !SameEndpoint(controlSocketEndpoint, config.BackendUrl)) return;
            long now = DateTime.UtcNow.Ticks;
            int sinceLast = AgeMs(Interlocked.Read(ref lastShardRecoveryProbeTicks), now);
            if (sinceLast >= 0 && sinceLast < 30000) return;
            if (Interlocked.CompareExchange(ref shardRecoveryProbeActive, 1, 0) != 0) return;
            Interlocked.Exchange(ref lastShardRecoveryProbeTicks, now);
            string guildId = currentGuildId;
            string centralUrl = config.BackendUrl;
            string sessionToken = config.SessionToken;
            string failedEndpoint = shardBypassEndpoint;
            GuildView previous = currentView;
            new Thread(delegate() { RunShardRecoveryProbe(guildId, centralUrl, sessionToken, previous, failedEndpoint, reason); }) { IsBackground = true, Name = "CynoVik WPF Shard Recovery Probe" }.Start();
        }

        /// <summary>
        /// Two health checks ShardRecoveryStableProbeDelayMs apart: a shard counts as recovered
        /// only when both answer.
        /// </summary>
        private bool ProbeShardHealthStable(string endpoint, out string reason)
        {
            for (int probe = 0; probe < 2; probe++)
            {
                if (probe > 0) Thread.Sleep(ShardRecoveryStableProbeDelayMs);
                try { new CynoVikApi(endpoint, null).Health(); }
                catch (Exception ex)
                {
                    reason = ex.Message;
                    return false;
                }
            }
            reason = "healthy";
            return true;
        }

        /// <summary>
        /// A resynced view that names a dedicated shard while the control socket sits on the
        /// central backend: under the bypass the recovery probe decides, otherwise the client
        /// moves to the shard.
        /// </summary>
        private void ReconnectToRecoveredShardIfNeeded(GuildView view, string reason)
        {
            string endpoint = NormalizeVoiceEndpoint(view);
            if (endpoint.Length == 0 || SameEndpoint(endpoint, config.BackendUrl)) return;
            if (socket == null || !socket.IsOpen || !SameEndpoint(controlSocketEndpoint, config.BackendUrl)) return;
            if (CurrentShardBypassActive())
            {
                QueueShardRecoveryProbe(reason);
                return;
            }
            CrashLog.Info("Dedicated shard route found. Endpoint=" + endpoint + " Reason=" + reason);
            SetNetworkStatus("Dedicated shard is available. Re-routing connection...", warn);
            ConnectNetworkSocket(true);
        }

        /// <summary>
        /// Every two minutes, and on request, the guild's view is read again over HTTP, one
        /// resync at a time.
        /// </summary>
        private void QueueServerResync(string reason)
        {
            if (closing || currentView == null || networkPanel.Visibility != Visibility.Visible || string.IsNullOrEmpty(currentGuildId)) return;
            if (Interlocked.Exchange(ref serverResyncActive, 1) == 1) return;
            string guildId = currentGuildId;
            string backendUrl = config.BackendUrl;
            string sessionToken = config.SessionToken;
            GuildView previous = currentView;
            new Thread(delegate() { RunServerResync(guildId, backendUrl, sessionToken, previous, reason); }) { IsBackground = true, Name = "CynoVik WPF Server Resync" }.Start();
        }
    }
}
