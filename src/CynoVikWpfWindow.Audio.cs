/*
 * Runs the window's voice audio: it picks and connects a voice transport (UDP first, then
 * websocket) for the current guild or an Org Link guild, turns captured microphone frames into
 * Opus packets and sends them, and tears the pipeline down again. StopAudio bumps audioGeneration
 * under audioLifecycleLock, so code holding an older generation can tell through
 * IsAudioGenerationCurrent that it is stale. A watchdog tick logs counters, tries a UDP upgrade,
 * and queues audio or capture recovery when objects are missing, the transport is closed or
 * capture stalls. Recovery and disposal run on background threads, and counters shared with
 * capture callbacks are updated through Interlocked.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using NAudio.Wave;
using NAudio.CoreAudioApi;
using Concentus;
using Concentus.Enums;
using Concentus.Structs;

namespace CynoVik.Client
{
    internal sealed partial class CynoVikWpfWindow : Window
    {
        /// <summary>
        /// Returns a connected UDP transport for an Org Link guild, and the caller owns it from
        /// then on. It throws InvalidOperationException when the endpoint normalizes to empty. If
        /// Connect throws, the transport is disposed (any dispose error is swallowed) and the
        /// original exception is rethrown, so a failed attempt leaves nothing open.
        /// </summary>
        private UdpVoiceTransport ConnectOrgLinkUdpVoiceTransport(string guildId, string displayName)
        {
            string endpoint = ActiveOrgLinkUdpVoiceEndpoint();
            if (endpoint.Length == 0) throw new InvalidOperationException("No Org Link UDP voice endpoint is available.");
            CrashLog.Info("ConnectOrgLinkUdpVoiceTransport guild=" + guildId + " Endpoint=" + endpoint);
            // Cleared before the new transport exists, so a close of this transport is not counted
            // as intentional. StopAudio sets the flag to true before it tears transports down.
            intentionalOrgLinkVoiceSocketClose = false;
            UdpVoiceTransport udpTransport = new UdpVoiceTransport();
            // Handlers are attached before Connect so packets or a close raised during Connect are
            // handled. Received packets are tagged with this guild id, and Closed passes this
            // exact instance so the handler can tell which transport closed.
            udpTransport.BinaryReceived += delegate(byte[] packet) { OnSocketBinaryForGuild(guildId, packet, null); };
            udpTransport.Closed += delegate(string udpReason) { OnOrgLinkUdpVoiceTransportClosed(udpTransport, udpReason); };
            try
            {
                // The join carries at most one net id, taken from AssignedNetIdsForOrgLinkUdpJoin.
                udpTransport.Connect(endpoint, config.SessionToken, guildId, currentUserId, displayName, AssignedNetIdsForOrgLinkUdpJoin(), true);
                return udpTransport;
            }
            catch
            {
                try { udpTransport.Dispose(); } catch { }
                throw;
            }
        }

        private bool IsVoiceTransportOpenForGuild(string guildId)
        {
            // For Org Link, one open transport is not enough: orgLinkVoiceReady must also be
            // nonzero, even when UDP is open. CompareExchange with 0,0 is an atomic read that
            // never changes the value.
            if (IsOrgLinkGuild(guildId)) return ((orgLinkUdpVoiceTransport != null && orgLinkUdpVoiceTransport.IsOpen) || (orgLinkVoiceSocket != null && orgLinkVoiceSocket.IsOpen)) && Interlocked.CompareExchange(ref orgLinkVoiceReady, 0, 0) != 0;
            return IsVoiceTransportOpen();
        }

        private bool SendVoicePacket(byte[] packet)
        {
            // An empty activeNetGuildId means no net guild is recorded, so packets go to the
            // current guild.
            return SendVoicePacket(activeNetGuildId.Length == 0 ? currentGuildId : activeNetGuildId, packet);
        }

        /// <summary>
        /// Prefers UDP and falls back to the websocket. Each field is copied to a local first, so a
        /// concurrent StopAudio that nulls the field cannot swap the object between the IsOpen
        /// check and the send. For Org Link, when no route is usable, it asks for the Org Link
        /// voice connection to start and drops this packet by returning false.
        /// </summary>
        private bool SendVoicePacket(string guildId, byte[] packet)
        {
            if (IsOrgLinkGuild(guildId))
            {
                UdpVoiceTransport orgUdpTransport = orgLinkUdpVoiceTransport;
                if (orgUdpTransport != null && orgUdpTransport.IsOpen)
                {
                    return orgUdpTransport.SendAudioPacket(packet);
                }
                StarWebSocket orgVoice = orgLinkVoiceSocket;
                if (orgVoice == null || !orgVoice.IsOpen || Interlocked.CompareExchange(ref orgLinkVoiceReady, 0, 0) == 0)
                {
                    // Only starts the connection and does not wait for it. The caller counts a
                    // false result as "not sent".
                    StartOrgLinkVoiceIfNeeded("voice send requested");
                    return false;
                }
                return orgVoice != null && orgVoice.IsOpen && orgVoice.SendBinary(packet);
            }
            UdpVoiceTransport udpTransport = udpVoiceTransport;
            if (udpTransport != null && udpTransport.IsOpen)
            {
                return udpTransport.SendAudioPacket(packet);
            }
            StarWebSocket voice = voiceSocket;
            return voice != null && voice.IsOpen && voice.SendBinary(packet);
        }

        private bool ShouldUseUdpVoiceTransport()
        {
            // UDP is chosen only when the config enables it, the normalized endpoint is non-empty
            // and the user id is known, because the join passes that id.
            return config.UseUdpVoiceTransport && ActiveUdpVoiceEndpoint().Length > 0 && currentUserId.Length > 0;
        }

        private string ActiveUdpVoiceEndpoint()
        {
            return NormalizeBackendUrl(currentUdpVoiceEndpoint, false);
        }

        private bool ShouldUseOrgLinkUdpVoiceTransport()
        {
            return config.UseUdpVoiceTransport && ActiveOrgLinkUdpVoiceEndpoint().Length > 0 && currentUserId.Length > 0;
        }

        private string ActiveOrgLinkUdpVoiceEndpoint()
        {
            return NormalizeBackendUrl(orgLinkUdpVoiceEndpoint, false);
        }

        /// <summary>
        /// Collects the ids of nets in the current view that lie in 1..255 and are assigned,
        /// receivable or transmittable. Duplicates are dropped in first-seen order. Example: nets
        /// with ids 3 (assigned), 0, 3 (CanReceive) and 300 give [3]. Returns an empty list when
        /// there is no view or no net list.
        /// </summary>
        private List<int> AssignedNetIdsForUdpJoin()
        {
            List<int> ids = new List<int>();
            HashSet<int> seen = new HashSet<int>();
            GuildView view = currentView;
            if (view == null || view.Nets == null) return ids;
            foreach (NetInfo net in view.Nets)
            {
                if (net == null || net.Id <= 0 || net.Id > 255) continue;
                if (!net.Assigned && !net.CanReceive && !net.CanTransmit) continue;
                if (seen.Add(net.Id)) ids.Add(net.Id);
            }
            return ids;
        }

        /// <summary>
        /// Unlike the current-guild variant, this returns at most one id: the first net in range
        /// that is assigned, receivable, transmittable or flagged OrgLink. The break stops the loop
        /// after the first add.
        /// </summary>
        private List<int> AssignedNetIdsForOrgLinkUdpJoin()
        {
            List<int> ids = new List<int>();
            GuildView view = orgLinkView;
            if (view == null || view.Nets == null) return ids;
            foreach (NetInfo net in view.Nets)
            {
                if (net == null || net.Id <= 0 || net.Id > 255) continue;
                if (!net.Assigned && !net.CanReceive && !net.CanTransmit && !net.OrgLink) continue;
                ids.Add(net.Id);
                break;
            }
            return ids;
        }

        private bool IsAudioGenerationCurrent(int generation)
        {
            // False once the window is closing, or after StopAudio has moved audioGeneration past
            // the caller's value.
            lock (audioLifecycleLock) { return !closing && generation == audioGeneration; }
        }

        /// <summary>
        /// Stamps capture as just happened so the watchdog does not flag a stall straight away.
        /// Send and receive times go to 0, which AgeMs reports as -1, meaning never.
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
        /// Steps run in a set order. The status log is throttled to one every 30 s. The shard probe
        /// and the UDP upgrade run whatever the audio state is. The recovery checks after them need
        /// an open control socket and an open operation, and they are skipped while audio is
        /// starting, so a pipeline that is still being built is not torn down.
        /// </summary>
        private void AudioWatchdogTick()
        {
            if (closing) return;
            long now = DateTime.UtcNow.Ticks;
            long lastLog = Interlocked.Read(ref lastAudioWatchLogTicks);
            // lastLog is 0 on the first tick, so the first tick always logs. Example: if the last
            // log was 20 s ago, this tick stays silent.
            if (lastLog == 0L || new TimeSpan(now - lastLog).TotalSeconds >= 30.0)
            {
                Interlocked.Exchange(ref lastAudioWatchLogTicks, now);
                CrashLog.Info("Audio watchdog. Control=" + (socket != null && socket.IsOpen) +
                    " Voice=" + (voiceSocket != null && voiceSocket.IsOpen) +
                    " UdpVoice=" + (udpVoiceTransport != null && udpVoiceTransport.IsOpen) +
                    " Starting=" + audioStarting +
                    " Ready=" + (capture != null && output != null) +
                    " CaptureInput=" + CaptureInputAvailable() +
                    " ActiveNet=" + activeNetId +
                    " Captured=" + Interlocked.Read(ref capturedAudioFrames) +
                    " Sent=" + Interlocked.Read(ref sentAudioPackets) +
                    " Received=" + Interlocked.Read(ref receivedAudioPackets) +
                    " LastCaptureMs=" + AgeMs(Interlocked.Read(ref lastCaptureTicks), now) +
                    " LastSendMs=" + AgeMs(Interlocked.Read(ref lastSendTicks), now) +
                    " LastReceiveMs=" + AgeMs(Interlocked.Read(ref lastReceiveTicks), now));
            }
            QueueShardRecoveryProbe("audio-watchdog");
            MaybeUpgradeVoiceToUdp("audio-watchdog");
            if (socket == null || !socket.IsOpen || currentView == null || !currentView.OperationOpen) return;
            bool audioIsStarting;
            lock (audioLifecycleLock) { audioIsStarting = audioStarting; }
            if (audioIsStarting) return;

            // With capture or output missing, the whole pipeline is rebuilt instead of only
            // capture.
            if (capture == null || output == null)
            {
                QueueAudioRecovery("audio objects missing");
                return;
            }
            if (!IsVoiceTransportOpen())
            {
                QueueAudioRecovery("voice transport not open");
                return;
            }
            // Runs before the input check below: a capture that has no input cannot stall, so the
            // stall test only applies once input exists.
            MaybeRecoverReceiveOnlyCapture("audio-watchdog");
            if (!CaptureInputAvailable()) return;
            long capturedTicks = Interlocked.Read(ref lastCaptureTicks);
            int captureAgeMs = AgeMs(capturedTicks, now);
            // An active transmit uses the shorter 3 s limit. When idle, 15 s without a
            // captured frame counts as stalled.
            int maximumCaptureAgeMs = activeNetId > 0 ? 3000 : 15000;
            // capturedTicks of 0 means no frame was ever captured, and that is not treated as a
            // stall. Example: with a net active and the last frame 4200 ms ago, 4200 > 3000 queues
            // recovery. The same age while idle does not.
            if (capturedTicks > 0L && captureAgeMs > maximumCaptureAgeMs)
            {
                QueueCaptureRecovery("capture stalled for " + captureAgeMs + "ms activeNet=" + activeNetId);
            }
        }


        private bool CaptureInputAvailable()
        {
            WaveInCapture captureNow = capture;
            return captureNow != null && captureNow.IsInputAvailable;
        }

        /// <summary>
        /// Handles a capture object that exists but has no input (receive-only mode). When output,
        /// the control socket and the voice transport are all up, it checks at most once per 15 s
        /// whether the selected input device now exists, and queues capture recovery if it does.
        /// </summary>
        private void MaybeRecoverReceiveOnlyCapture(string reason)
        {
            if (closing || currentView == null || !currentView.OperationOpen) return;
            WaveInCapture captureNow = capture;
            if (captureNow == null || captureNow.IsInputAvailable) return;
            WaveOutPlayer playerNow = output;
            if (playerNow == null || socket == null || !socket.IsOpen || !IsVoiceTransportOpen()) return;
            long now = DateTime.UtcNow.Ticks;
            int sinceRecovery = AgeMs(Interlocked.Read(ref lastReceiveOnlyCaptureRecoveryTicks), now);
            // AgeMs gives -1 when no attempt was ever made, so the first probe always runs.
            if (sinceRecovery >= 0 && sinceRecovery < 15000) return;
            // The stamp is written before the device check, so a probe that finds no device still
            // counts toward the 15 s throttle.
            Interlocked.Exchange(ref lastReceiveOnlyCaptureRecoveryTicks, now);
            if (!SelectedInputDeviceAvailable()) return;
            CrashLog.Info("Receive-only capture has an active input device available; recovering capture. Reason=" + reason);
            QueueCaptureRecovery("receive-only capture input available: " + reason);
        }

        /// <summary>
        /// Opens the selected input device only to see that it exists, then disposes it at once.
        /// InvalidOperationException is taken to mean no active device and is logged as info. Any
        /// other exception is written to the crash log. Both give false.
        /// </summary>
        private bool SelectedInputDeviceAvailable()
        {
            try
            {
                MMDevice device = AudioDevices.InputDeviceByIndex(SelectedInputDevice());
                try { return device != null; }
                finally { if (device != null) device.Dispose(); }
            }
            catch (InvalidOperationException ex)
            {
                CrashLog.Info("Receive-only capture recovery skipped; no active input device. Reason=" + ex.Message);
                return false;
            }
            catch (Exception ex)
            {
                CrashLog.Write(ex);
                return false;
            }
        }

        /// <summary>
        /// Returns -1 for an unset timestamp (0 or less), 0 when the timestamp is now or in the
        /// future, and otherwise whole milliseconds clamped to int.MaxValue. Example: 25,000,000
        /// elapsed ticks / 10,000 ticks per ms = 2500 ms.
        /// </summary>
        private static int AgeMs(long ticks, long nowTicks)
        {
            if (ticks <= 0L) return -1;
            long elapsedTicks = nowTicks - ticks;
            if (elapsedTicks <= 0L) return 0;
            long elapsedMs = elapsedTicks / TimeSpan.TicksPerMillisecond;
            return elapsedMs > int.MaxValue ? int.MaxValue : (int)elapsedMs;
        }

        /// <summary>
        /// Moves a working websocket voice link onto UDP. It acts only when UDP is enabled and has
        /// an endpoint, the operation is open, guild and user are known, UDP is not already open,
        /// and both the voice websocket and the control socket are open. The move is a full
        /// StopAudio(true, false) followed by EnsureAudioReady, which keeps radio state.
        /// </summary>
        private void MaybeUpgradeVoiceToUdp(string reason)
        {
            if (closing || !config.UseUdpVoiceTransport) return;
            if (currentView == null || !currentView.OperationOpen || string.IsNullOrEmpty(currentGuildId) || string.IsNullOrEmpty(currentUserId)) return;
            if (ActiveUdpVoiceEndpoint().Length == 0) return;
            if (udpVoiceTransport != null && udpVoiceTransport.IsOpen) return;
            if (voiceSocket == null || !voiceSocket.IsOpen) return;
            if (socket == null || !socket.IsOpen) return;
            string voiceEndpoint = NormalizeBackendUrl(currentVoiceEndpoint, false);
            // Skips the upgrade when the voice endpoint is set and differs from config.BackendUrl
            // while the control socket is on config.BackendUrl.
            if (voiceEndpoint.Length > 0 && !SameEndpoint(voiceEndpoint, config.BackendUrl) && SameEndpoint(controlSocketEndpoint, config.BackendUrl)) return;
            // Never upgrades while a net is being transmitted on, because the restart would cut
            // the transmission.
            if (activeNetId > 0) return;
            bool audioIsStarting;
            lock (audioLifecycleLock) { audioIsStarting = audioStarting; }
            if (audioIsStarting) return;
            long now = DateTime.UtcNow.Ticks;
            int sinceLastAttempt = AgeMs(Interlocked.Read(ref lastUdpVoiceRetryTicks), now);
            if (sinceLastAttempt >= 0 && sinceLastAttempt < 30000) return;
            // Stamped before the attempt, so a failed upgrade still holds off the next try for 30
            // s.
            Interlocked.Exchange(ref lastUdpVoiceRetryTicks, now);
            CrashLog.Info("Retrying UDP voice upgrade. Reason=" + reason + " Endpoint=" + ActiveUdpVoiceEndpoint() + " LastFailureMs=" + AgeMs(Interlocked.Read(ref lastUdpVoiceFailureTicks), now));
            SetNetworkStatus("UDP voice route is available. Reconnecting audio transport...", warn);
            StopAudio(true, false);
            EnsureAudioReady();
        }

        /// <summary>
        /// audioRecoveryPending is a 0/1 gate. Exchange returns the old value, so only the first
        /// caller while a recovery is pending queues one, and later requests are dropped. A
        /// background thread waits 1 s and then posts the work to the UI thread.
        /// </summary>
        private void QueueAudioRecovery(string reason)
        {
            if (closing) return;
            if (Interlocked.Exchange(ref audioRecoveryPending, 1) != 0) return;
            CrashLog.Info("Audio recovery queued. Reason=" + reason);
            Thread recoveryThread = new Thread(delegate()
            {
                Thread.Sleep(1000);
                PostToUi(delegate()
                {
                    // The gate is cleared before the state check, so a request that finds the
                    // window closing or disconnected is dropped, not deferred, and a later request
                    // can queue again.
                    Interlocked.Exchange(ref audioRecoveryPending, 0);
                    if (closing || socket == null || !socket.IsOpen || currentView == null || !currentView.OperationOpen) return;
                    SetNetworkStatus("Recovering audio link...", warn);
                    StopAudio(true, false);
                    EnsureAudioReady();
                });
            });
            recoveryThread.IsBackground = true;
            recoveryThread.Name = "CynoVik WPF Audio Recovery";
            recoveryThread.Start();
        }

        /// <summary>
        /// Incrementing the generation makes any in-flight audio start stale, and both pending
        /// recovery flags are cleared. With clearRadioState, any PTT is ended and the net selection
        /// is reset. Fields are nulled before disposal, which runs on a background thread, so no
        /// other caller can pick up a dying object. Voice transports are closed only when
        /// closeVoiceSocket is true.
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
                CancelPendingPttRelease("stop-audio");
                int netId = activeNetId;
                // Order matters: the window is closed and ptt.state false is sent while
                // activeNetId and activeNetGuildId still hold their values. SendPttState picks the
                // guild from activeNetGuildId, which is cleared two lines below.
                if (netId > 0) { CloseLocalPttWindow(netId, "stop-audio"); SendPttState(netId, false); }
                activeNetId = -1;
                activeNetGuildId = "";
                mobileRemoteActiveNetId = -1;
                Interlocked.Exchange(ref mobileRemoteLastHoldTicks, 0L);
                activeInputs.Clear();
                UpdatePriorityAudioState();
            }
            ReceiveAudioMixer mixerToClose;
            WaveInCapture captureToClose;
            WaveOutPlayer outputToClose;
            StarWebSocket voiceToClose = null;
            StarWebSocket orgVoiceToClose = null;
            UdpVoiceTransport udpVoiceToClose = null;
            UdpVoiceTransport orgUdpVoiceToClose = null;
            mixerToClose = receiveMixer;
            captureToClose = capture;
            outputToClose = output;
            receiveMixer = null;
            capture = null;
            output = null;
            lock (receiveCueLock) { receiveCueByStream.Clear(); }
            if (clearRadioState)
            {
                receiveOverlayEntries.Clear();
                ClearOverlay();
            }
            // The encoder is reset and nulled under audioCodecLock. OnAudioCaptured checks for
            // null under the same lock, so a capture callback racing with this stop encodes
            // nothing.
            lock (audioCodecLock)
            {
                if (opusEncoder != null) opusEncoder.Reset();
                opusEncoder = null;
            }
            if (closeVoiceSocket)
            {
                // Both intentional-close flags are set before the transports are taken and
                // disposed, so their close events are seen as intentional.
                intentionalVoiceSocketClose = true;
                intentionalOrgLinkVoiceSocketClose = true;
                voiceToClose = voiceSocket;
                udpVoiceToClose = udpVoiceTransport;
                voiceSocket = null;
                udpVoiceTransport = null;
                orgVoiceToClose = orgLinkVoiceSocket;
                orgUdpVoiceToClose = orgLinkUdpVoiceTransport;
                orgLinkVoiceSocket = null;
                orgLinkUdpVoiceTransport = null;
                // Clearing the ready flag makes IsVoiceTransportOpenForGuild report Org Link as
                // closed at once.
                Interlocked.Exchange(ref orgLinkVoiceReady, 0);
                if (orgVoiceToClose != null) DisposeSocketAsync(orgVoiceToClose, "Org Link Voice Socket Cleanup");
                if (orgUdpVoiceToClose != null) DisposeUdpVoiceTransportAsync(orgUdpVoiceToClose);
            }
            DisposeAudioObjectsAsync(mixerToClose, captureToClose, outputToClose, voiceToClose, udpVoiceToClose);
            if (clearRadioState && pttText != null)
            {
                pttText.Text = L("PttIdle");
                pttText.Foreground = ToBrush(muted);
            }
        }

        /// <summary>
        /// Starts no thread when every argument is null. Each Dispose has its own try, so one
        /// failure does not skip the rest. The order is mixer, microphone, output, websocket, UDP.
        /// </summary>
        private void DisposeAudioObjectsAsync(ReceiveAudioMixer mixer, WaveInCapture input, WaveOutPlayer player, StarWebSocket voice, UdpVoiceTransport udpVoice)
        {
            if (mixer == null && input == null && player == null && voice == null && udpVoice == null) return;
            Thread cleanupThread = new Thread(delegate()
            {
                try
                {
                    if (mixer != null) mixer.Dispose();
                }
                catch (Exception ex)
                {
                    CrashLog.Info("Async mixer dispose exception: " + ex.Message);
                    CrashLog.Write(ex);
                }
                try
                {
                    if (input != null) input.Dispose();
                }
                catch (Exception ex)
                {
                    CrashLog.Info("Async microphone dispose exception: " + ex.Message);
                    CrashLog.Write(ex);
                }
                try
                {
                    if (player != null) player.Dispose();
                }
                catch (Exception ex)
                {
                    CrashLog.Info("Async output dispose exception: " + ex.Message);
                    CrashLog.Write(ex);
                }
                try
                {
                    if (voice != null) voice.Dispose();
                }
                catch (Exception ex)
                {
                    CrashLog.Info("Async voice websocket dispose exception: " + ex.Message);
                    CrashLog.Write(ex);
                }
                try
                {
                    if (udpVoice != null) udpVoice.Dispose();
                }
                catch (Exception ex)
                {
                    CrashLog.Info("Async UDP voice dispose exception: " + ex.Message);
                    CrashLog.Write(ex);
                }
            });
            cleanupThread.IsBackground = true;
            cleanupThread.Name = "CynoVik WPF Audio Cleanup";
            cleanupThread.Start();
        }

        /// <summary>
        /// Same background disposal as DisposeAudioObjectsAsync, for a single Org Link UDP
        /// transport.
        /// </summary>
        private void DisposeUdpVoiceTransportAsync(UdpVoiceTransport udpVoice)
        {
            if (udpVoice == null) return;
            Thread cleanupThread = new Thread(delegate()
            {
                try { udpVoice.Dispose(); }
                catch (Exception ex)
                {
                    CrashLog.Info("Async UDP voice dispose exception: " + ex.Message);
                    CrashLog.Write(ex);
                }
            });
            cleanupThread.IsBackground = true;
            cleanupThread.Name = "CynoVik UDP Voice Cleanup";
            cleanupThread.Start();
        }

        private void ToggleMicMonitorTest()
        {
            if (micMonitorActive) StopMicMonitorTest();
            else StartMicMonitorTest();
        }

        /// <summary>
        /// Stops any running test first. The new objects are published under micMonitorLock before
        /// they start, so the catch path's StopMicMonitorTest can find and dispose them. The output
        /// starts before the capture handler is attached, so the first captured frames already have
        /// a player.
        /// </summary>
        private void StartMicMonitorTest()
        {
            StopMicMonitorTest();
            int inputIndex = SelectedInputDevice();
            int outputIndex = SelectedOutputDevice();
            WaveOutPlayer localOutput = new WaveOutPlayer();
            WaveInCapture localCapture = new WaveInCapture();
            try
            {
                lock (micMonitorLock)
                {
                    micMonitorActive = true;
                    micMonitorOutput = localOutput;
                    micMonitorCapture = localCapture;
                }
                localOutput.Start(outputIndex, 60);
                localCapture.DataAvailable += OnMicMonitorCaptured;
                localCapture.Start(inputIndex);
                UpdateMicMonitorButton();
                SetNetworkStatusL("StatusMicTestActive", accent);
            }
            catch (Exception ex)
            {
                CrashLog.Write(ex);
                StopMicMonitorTest();
                SetNetworkStatus("Mic test error: " + ex.Message, danger);
            }
        }

        /// <summary>
        /// Fields are swapped under the lock, but Dispose runs outside it, so OnMicMonitorCaptured,
        /// which takes the lock only to read the output field, is never blocked by a slow dispose.
        /// </summary>
        private void StopMicMonitorTest()
        {
            WaveInCapture captureToClose;
            WaveOutPlayer outputToClose;
            lock (micMonitorLock)
            {
                micMonitorActive = false;
                captureToClose = micMonitorCapture;
                outputToClose = micMonitorOutput;
                micMonitorCapture = null;
                micMonitorOutput = null;
            }
            try { if (captureToClose != null) captureToClose.Dispose(); } catch (Exception ex) { CrashLog.Write(ex); }
            try { if (outputToClose != null) outputToClose.Dispose(); } catch (Exception ex) { CrashLog.Write(ex); }
            UpdateMicMonitorButton();
        }

        /// <summary>
        /// Frames that arrive after the test has stopped find a null output and are dropped.
        /// Otherwise they are played back locally with the configured mic gain applied.
        /// </summary>
        private void OnMicMonitorCaptured(byte[] pcm)
        {
            WaveOutPlayer outputNow;
            lock (micMonitorLock) { outputNow = micMonitorOutput; }
            if (outputNow == null) return;
            outputNow.PlayMonitor(PcmGain.Apply16(pcm, config.MicGainPercent), 100, ChannelOutputMode.Both);
        }

        private void UpdateMicMonitorButton()
        {
            if (micTestButton == null) return;
            micTestButton.Content = micMonitorActive ? L("StopMic") : L("TestMic");
            micTestButton.Background = ToBrush(micMonitorActive ? warn : accent);
        }

        private void SendPttState(int netId, bool active)
        {
            SendPttState(activeNetGuildId.Length == 0 ? currentGuildId : activeNetGuildId, netId, active);
        }

        /// <summary>
        /// Sends on the Org Link control socket and view, or on the current ones. It returns
        /// without sending when the socket is closed, the view is missing or netId is 0 or less.
        /// Example payload for net 7 keyed on: {"type":"ptt.state","netId":7,"active":true}. netId
        /// is an int, so the concatenated JSON needs no escaping. Exceptions are logged, not
        /// thrown.
        /// </summary>
        private void SendPttState(string guildId, int netId, bool active)
        {
            try
            {
                bool orgLink = IsOrgLinkGuild(guildId);
                StarWebSocket ws = orgLink ? orgLinkSocket : socket;
                GuildView view = orgLink ? orgLinkView : currentView;
                if (ws == null || !ws.IsOpen || view == null || netId <= 0) return;
                ws.SendText("{\"type\":\"ptt.state\",\"netId\":" + netId + ",\"active\":" + (active ? "true" : "false") + "}");
                CrashLog.Info("PTT state sent. Guild=" + guildId + " NetId=" + netId + " Active=" + active);
            }
            catch (Exception ex)
            {
                CrashLog.Write(ex);
            }
        }

        /// <summary>
        /// Snapshots the capture and send counters, the peak and the start time, so
        /// CloseLocalPttWindow can work out deltas for this press. For an Org Link net whose
        /// websocket is not open it only starts the connection and does not wait for it.
        /// </summary>
        private void StartLocalPttWindow(NetInfo net)
        {
            if (net == null) return;
            string netGuildId = GuildIdForNet(net);
            if (IsOrgLinkGuild(netGuildId) && (orgLinkVoiceSocket == null || !orgLinkVoiceSocket.IsOpen))
            {
                StartOrgLinkVoiceIfNeeded("ptt-start");
            }
            long now = DateTime.UtcNow.Ticks;
            int captureAgeAtStartMs = AgeMs(Interlocked.Read(ref lastCaptureTicks), now);
            activePttStartedTicks = now;
            activePttCapturedStart = Interlocked.Read(ref capturedAudioFrames);
            activePttSentStart = Interlocked.Read(ref sentAudioPackets);
            activePttNetStart = net.Id;
            activePttPeakStart = Interlocked.CompareExchange(ref capturePeakSample, 0, 0);
            bool captureInputReady = CaptureInputAvailable();
            CrashLog.Info("PTT local audio window opened. Guild=" + netGuildId + " NetId=" + net.Id + " NetName=" + net.Name +
                " VoiceOpen=" + IsVoiceTransportOpenForGuild(netGuildId) +
                " CaptureReady=" + captureInputReady +
                " OutputReady=" + (output != null) +
                " LastCaptureMs=" + captureAgeAtStartMs);
            PlayOutboundCue(net);
            if (!captureInputReady)
            {
                SetNetworkStatusL("StatusNoInputReceiveOnly", warn);
                MaybeRecoverReceiveOnlyCapture("ptt-start");
            }
            // Example: if the last frame came 3500 ms before the press, capture is thought stuck
            // and recovery is queued. A receive-only capture skips this test.
            if (captureInputReady && captureAgeAtStartMs > 3000)
            {
                QueueCaptureRecovery("PTT started with stale capture age " + captureAgeAtStartMs + "ms netId=" + net.Id);
            }
        }

        /// <summary>
        /// Does nothing unless a window is open (start ticks above 0). A press of at least 400 ms
        /// that captured no frames while input and transport were available queues capture
        /// recovery. Example: 1200 ms held with capturedDelta 0 triggers it, while 300 ms is not
        /// judged. The snapshot is then reset, so a second close is ignored.
        /// </summary>
        private void CloseLocalPttWindow(int netId, string reason)
        {
            long startedTicks = activePttStartedTicks;
            if (startedTicks <= 0L) return;
            long now = DateTime.UtcNow.Ticks;
            long captured = Interlocked.Read(ref capturedAudioFrames);
            long sent = Interlocked.Read(ref sentAudioPackets);
            long capturedDelta = captured - activePttCapturedStart;
            long sentDelta = sent - activePttSentStart;
            int durationMs = AgeMs(startedTicks, now);
            CrashLog.Info("PTT local audio window closed. NetId=" + netId + " StartedNetId=" + activePttNetStart + " Reason=" + reason + " DurationMs=" + durationMs + " CapturedDelta=" + capturedDelta + " SentDelta=" + sentDelta);
            if (durationMs >= 400 && capturedDelta == 0L && CaptureInputAvailable() && IsVoiceTransportOpen())
            {
                QueueCaptureRecovery("PTT closed with zero captured frames durationMs=" + durationMs + " netId=" + netId + " reason=" + reason);
            }
            activePttStartedTicks = 0L;
            activePttCapturedStart = 0L;
            activePttSentStart = 0L;
            activePttNetStart = -1;
            activePttPeakStart = 0;
        }

        /// <summary>
        /// Pushes the current guild's priority net and the clamped attenuation into the mixer. The
        /// local priority-transmit flag is true only while transmitting on that priority net, and a
        /// priority net of 0 or less never sets it. It does nothing without a mixer and only logs
        /// exceptions.
        /// </summary>
        private void UpdatePriorityAudioState()
        {
            try
            {
                ReceiveAudioMixer mixer = receiveMixer;
                if (mixer == null) return;
                int priorityNet = config.PriorityNetForGuild(currentGuildId);
                mixer.SetPriorityAttenuationPercent(ClientConfig.ClampPriorityAttenuation(config.PriorityAttenuationPercent));
                mixer.SetPriorityNet(priorityNet);
                mixer.SetLocalPriorityTransmitActive(priorityNet > 0 && activeNetId == priorityNet);
            }
            catch (Exception ex)
            {
                CrashLog.Write(ex);
            }
        }

        private void UpdateStaticAudioState()
        {
            try
            {
                ReceiveAudioMixer mixer = receiveMixer;
                if (mixer == null) return;
                // Does nothing until a mixer exists, so these settings have to be pushed again
                // once one is created.
                mixer.ConfigureStatic(config.RadioStaticEnabled, config.RadioStaticVolume, config.RadioStaticSound);
            }
            catch (Exception ex)
            {
                CrashLog.Write(ex);
            }
        }

        /// <summary>
        /// Runs for each captured frame. Frame count, capture time and peak are always updated,
        /// because the watchdog and the PTT checks read them even when nothing is sent. With no
        /// active net or no open route for the guild, the frame is dropped. Otherwise gain and then
        /// leveling are applied, the frame is encoded under the codec lock, and each resulting
        /// packet is sent.
        /// </summary>
        private void OnAudioCaptured(byte[] pcm)
        {
            long now = DateTime.UtcNow.Ticks;
            Interlocked.Increment(ref capturedAudioFrames);
            Interlocked.Exchange(ref lastCaptureTicks, now);
            int capturePeak = PeakSample(pcm);
            UpdateMax(ref capturePeakSample, capturePeak);
            int netId = activeNetId;
            string audioGuildId = activeNetGuildId.Length == 0 ? currentGuildId : activeNetGuildId;
            if (netId <= 0 || !IsVoiceTransportOpenForGuild(audioGuildId))
            {
                if (IsOrgLinkGuild(audioGuildId)) StartOrgLinkVoiceIfNeeded("audio captured without voice route");
                long skippedFrames = Interlocked.Increment(ref capturedFramesWithoutVoice);
                // Logs the 1st skipped frame and then every 500th, so a long idle stretch does not
                // flood the log.
                if (skippedFrames == 1L || skippedFrames % 500L == 0L)
                {
                    CrashLog.Info("Audio captured without active voice route. SkippedFrames=" + skippedFrames + " ActiveGuild=" + audioGuildId + " ActiveNet=" + netId);
                }
                // Resetting the encoder while nothing is sent means the next transmission starts
                // from fresh codec state.
                lock (audioCodecLock) { if (opusEncoder != null) opusEncoder.Reset(); }
                return;
            }
            byte[] voicePcm = PcmGain.Apply16(pcm, config.MicGainPercent);
            // When Apply16 hands back the same array, the gain left the samples unchanged, so the
            // peak already computed is reused.
            int manualPeak = voicePcm == pcm ? capturePeak : PeakSample(voicePcm);
            int autoLevel;
            int autoSourcePeak;
            int transmitPeak;
            byte[] transmitPcm = PcmGain.ApplyVoiceLeveling16(voicePcm, out autoLevel, out autoSourcePeak, out transmitPeak);
            List<byte[]> opusPackets;
            lock (audioCodecLock)
            {
                // A null encoder means StopAudio ran. The frame is dropped.
                if (opusEncoder == null) return;
                opusPackets = opusEncoder.EncodePackets(netId, transmitPcm);
            }
            foreach (byte[] packet in opusPackets)
            {
                try
                {
                    if (SendVoicePacket(audioGuildId, packet))
                    {
                        long sent = Interlocked.Increment(ref sentAudioPackets);
                        Interlocked.Exchange(ref lastSendTicks, DateTime.UtcNow.Ticks);
                        // Logs the 1st packet and every 500th, and also every 100th while
                        // auto-leveling has moved the level away from 100.
                        if (sent == 1L || sent % 500L == 0L || (autoLevel != 100 && sent % 100L == 0L))
                        {
                            CrashLog.Info("Audio packet sent. Sent=" + sent + " Guild=" + audioGuildId + " NetId=" + netId + " PacketBytes=" + packet.Length +
                                " CapturePeak=" + capturePeak + " MicGain=" + ClientConfig.ClampMicGain(config.MicGainPercent) +
                                " ManualPeak=" + manualPeak + " AutoLevel=" + autoLevel + " AutoSourcePeak=" + autoSourcePeak + " TransmitPeak=" + transmitPeak);
                        }
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Reads little-endian 16-bit samples and ignores a trailing odd byte. -32768 is mapped to
        /// 32767, which keeps the peak within 0..32767. Example: bytes 0x00,0x80 give -32768,
        /// reported as 32767; bytes 0x10,0x00 give 16. Null input or input shorter than 2 bytes
        /// gives 0.
        /// </summary>
        private static int PeakSample(byte[] pcm)
        {
            if (pcm == null || pcm.Length < 2) return 0;
            int peak = 0;
            int usableLength = pcm.Length - (pcm.Length % 2);
            for (int offset = 0; offset < usableLength; offset += 2)
            {
                short sample = (short)(pcm[offset] | (pcm[offset + 1] << 8));
                int value = sample == short.MinValue ? 32767 : Math.Abs((int)sample);
                if (value > peak) peak = value;
            }
            return peak;
        }

        /// <summary>
        /// A lock-free maximum. It reads the current value atomically and returns if the new value
        /// is not larger. Otherwise it tries to swap, and it loops when another thread changed the
        /// target in between, so the larger value is never lost.
        /// </summary>
        private static void UpdateMax(ref int target, int value)
        {
            for (;;)
            {
                int old = Interlocked.CompareExchange(ref target, 0, 0);
                if (value <= old) return;
                if (Interlocked.CompareExchange(ref target, value, old) == old) return;
            }
        }
    }
}
