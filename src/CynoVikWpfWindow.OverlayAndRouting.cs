/*
 * Runs the radio window's receive overlay, cue-sound preview, Discord attenuation trigger,
 * connection-close routing, backend reconnect backoff, guild-view JSON parsing and shard bypass
 * and retry bookkeeping. Audio threads report activity through the throttled touch methods, which
 * post to the UI thread, where entries are upserted into receiveOverlayEntries under a
 * "guild.net.sender" key and RefreshOverlayState prunes, sorts and pushes them to the overlay
 * window, then updates attenuation. receiveOverlayAudioTouchTicks is guarded by a lock and the
 * attenuation timestamps use Interlocked because they are written off the UI thread. Socket-close
 * callbacks are marshalled to the UI thread and decide between reconnecting, shard bypass or
 * giving up. ScheduleBackendReconnect arms a single pending reconnect that AttemptBackendReconnect
 * later consumes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO.Compression;
using System.Linq;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Forms = System.Windows.Forms;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using SharpDX.DirectInput;

namespace CynoVik.Client
{
    sealed partial class CynoVikWpfWindow : Window {
        /// <summary>
        /// Plays the chosen inbound or outbound cue. The live output player is used when one
        /// exists; otherwise a one-off background thread plays the cue on the selected device.
        /// </summary>
        void PreviewChirpSound(bool outbound)
        {
            string path = outbound ? ChirpSoundLibrary.ResolveOutboundPath(config.OutboundRadioCueSound) : ChirpSoundLibrary.ResolveInboundPath(config.InboundRadioCueSound);
            int previewVolume = outbound ? config.OutboundRadioCueVolume : config.RadioCueVolume;
            // A zero or negative configured cue volume falls back to 70, so the preview still
            // produces sound when cues are muted.
            if (previewVolume <= 0)
            {
                previewVolume = 70;
            }

            // Copying the field to a local means the null check and the play call see the same
            // player, even if output is replaced in between.
            WaveOutPlayer activeOutput = output;
            if (activeOutput != null)
            {
                if (outbound)
                {
                    activeOutput.PlayTransmitChirp(previewVolume, ChannelOutputMode.Both, path);
                }
                else
                {
                    activeOutput.PlayReceiveClick(previewVolume, ChannelOutputMode.Both, path);
                }
                return;
            }

            // Interlocked.Exchange sets the flag and returns its previous value. A result of 1
            // means a preview thread is already running, so this call plays nothing.
            if (System.Threading.Interlocked.Exchange(ref chirpPreviewActive, 1) == 1)
            {
                return;
            }

            // All inputs are captured into the context object before the thread starts, so the
            // thread does not read config or the selection later.
            ThreadStart previewWork = new ChirpPreviewContext { outputDevice = SelectedOutputDevice(), previewVolume = previewVolume, previewPath = path, previewOutbound = outbound, window = this }.Play;

            Thread previewThread = new Thread(previewWork)
            {
                IsBackground = true,
                Name = "CynoVik Chirp Preview"
            };
            previewThread.Start();
        }

        /// <summary>
        /// Takes the 20 ASCII bytes after the first byte, trims whitespace and strips leading
        /// zeros. For example, "00000000000000012345" gives "12345". An all-zero field keeps its
        /// padded form rather than becoming empty. GetString throws for packets shorter than 21
        /// bytes.
        /// </summary>
        string SenderIdFromPacket(byte[] packet)
        {
            string padded = System.Text.Encoding.ASCII.GetString(packet, 1, 20).Trim();
            string unpadded = padded.TrimStart('0');
            return unpadded.Length == 0 ? padded : unpadded;
        }

        /// <summary>
        /// Convenience overload that attributes the transmission to currentGuildId.
        /// </summary>
        void TrackReceiveOverlay(int netId, string senderId, string senderName, bool active)
        {
            TrackReceiveOverlay(currentGuildId, netId, senderId, senderName, active);
        }

        /// <summary>
        /// Handles explicit start and stop signals for a sender on a net. Net 255 is the global
        /// alert and is accepted even when no matching NetInfo exists. Other unknown nets are
        /// ignored.
        /// </summary>
        void TrackReceiveOverlay(string guildId, int netId, string senderId, string senderName, bool active)
        {
            if (!config.OverlayEnabled || overlayWindow == null) return;
            string resolvedGuildId = string.IsNullOrEmpty(guildId) ? currentGuildId : guildId;
            NetInfo net = FindNetByIdForGuild(resolvedGuildId, netId);
            bool globalAlert = netId == 255;
            if (net == null && !globalAlert) return;
            // Same key format as the audio-touch dictionary and UpsertReceiveOverlayEntry, for
            // example "g1.3.12345". ClearReceiveOverlayForGuild depends on the "guild." prefix.
            string key = resolvedGuildId + "." + netId + "." + senderId;
            // A stop signal does not remove the entry. It moves the expiry to 1.8 s from now, so
            // the name lingers briefly. A stop for a sender that has no entry adds nothing.
            if (!active)
            {
                ReceiveOverlayEntry clearEntry;
                if (receiveOverlayEntries.TryGetValue(key, out clearEntry))
                {
                    DateTime seenAt = DateTime.UtcNow;
                    clearEntry.LastSeen = seenAt;
                    clearEntry.ExpiresAt = seenAt.AddMilliseconds(1800);
                    if (!overlayClearTimer.IsEnabled) overlayClearTimer.Start();
                }
                RefreshOverlayState();
                return;
            }

            // A start signal creates or refreshes the entry and gives it the full active lifetime,
            // ReceiveOverlayActiveTtlMs.
            ReceiveOverlayEntry entry = UpsertReceiveOverlayEntry(resolvedGuildId, netId, senderId, senderName, net, globalAlert);
            DateTime activeSeenAt = DateTime.UtcNow;
            entry.LastSeen = activeSeenAt;
            entry.ExpiresAt = activeSeenAt.AddMilliseconds(ReceiveOverlayActiveTtlMs);
            if (!overlayClearTimer.IsEnabled) overlayClearTimer.Start();

            RefreshOverlayState();
        }

        /// <summary>
        /// Convenience overload for the current guild.
        /// </summary>
        void TouchReceiveOverlayFromAudioThrottled(int netId, string senderId)
        {
            TouchReceiveOverlayFromAudioThrottled(currentGuildId, netId, senderId);
        }

        /// <summary>
        /// Callable from audio threads. Each guild/net/sender key posts to the UI thread at most
        /// once per 250 ms. For example, packets at 0, 100 and 260 ms produce posts at 0 and 260
        /// ms. Net ids of zero or below and empty sender ids are dropped before the lock is taken.
        /// </summary>
        void TouchReceiveOverlayFromAudioThrottled(string guildId, int netId, string senderId)
        {
            if (!config.OverlayEnabled || overlayWindow == null) return;
            if (netId <= 0 || string.IsNullOrEmpty(senderId)) return;
            string resolvedGuildId = string.IsNullOrEmpty(guildId) ? currentGuildId : guildId;
            string key = resolvedGuildId + "." + netId + "." + senderId;
            long nowTicks = DateTime.UtcNow.Ticks;
            bool shouldPost = false;
            lock (receiveOverlayAudioTouchLock)
            {
                long lastTicks;
                // A missing key counts as due. The unchecked subtraction keeps the tick difference
                // from throwing in a checked build.
                if (!receiveOverlayAudioTouchTicks.TryGetValue(key, out lastTicks) || unchecked(nowTicks - lastTicks) >= TimeSpan.FromMilliseconds(250).Ticks)
                {
                    receiveOverlayAudioTouchTicks[key] = nowTicks;
                    shouldPost = true;
                }
            }

            // The post happens outside the lock, so the lock is held only for the dictionary read
            // and write.
            if (!shouldPost) return;
            PostToUi(delegate
            {
                TouchReceiveOverlayFromAudio(resolvedGuildId, netId, senderId);
            });
        }

        /// <summary>
        /// Convenience overload for the current guild.
        /// </summary>
        void TouchReceiveOverlayFromAudio(int netId, string senderId)
        {
            TouchReceiveOverlayFromAudio(currentGuildId, netId, senderId);
        }

        /// <summary>
        /// Keepalive driven by received audio, run on the UI thread. It passes an empty name so an
        /// existing name is kept. The 1.4 s expiry is refreshed about every 250 ms while audio
        /// flows, so the line disappears roughly 1.4 s after audio stops.
        /// </summary>
        void TouchReceiveOverlayFromAudio(string guildId, int netId, string senderId)
        {
            if (!config.OverlayEnabled || overlayWindow == null) return;
            if (netId <= 0 || string.IsNullOrEmpty(senderId)) return;
            string resolvedGuildId = string.IsNullOrEmpty(guildId) ? currentGuildId : guildId;
            NetInfo net = FindNetByIdForGuild(resolvedGuildId, netId);
            bool globalAlert = netId == 255;
            if (net == null && !globalAlert) return;

            ReceiveOverlayEntry entry = UpsertReceiveOverlayEntry(resolvedGuildId, netId, senderId, "", net, globalAlert);
            DateTime seenAt = DateTime.UtcNow;
            entry.LastSeen = seenAt;
            entry.ExpiresAt = seenAt.AddMilliseconds(1400);
            if (!overlayClearTimer.IsEnabled) overlayClearTimer.Start();
            RefreshOverlayState();
        }

        ReceiveOverlayEntry UpsertReceiveOverlayEntry(int netId, string senderId, string senderName, NetInfo net, bool globalAlert)
        {
            return UpsertReceiveOverlayEntry(currentGuildId, netId, senderId, senderName, net, globalAlert);
        }

        /// <summary>
        /// Returns the entry for the guild/net/sender key, creating it if absent. Guild, net,
        /// sender and channel are overwritten on every call. The name changes only when a non-empty
        /// name is supplied or none is stored yet, so an audio touch with "" never erases a name
        /// set by TrackReceiveOverlay.
        /// </summary>
        ReceiveOverlayEntry UpsertReceiveOverlayEntry(string guildId, int netId, string senderId, string senderName, NetInfo net, bool globalAlert)
        {
            string resolvedGuildId = string.IsNullOrEmpty(guildId) ? currentGuildId : guildId;
            string key = resolvedGuildId + "." + netId + "." + senderId;
            ReceiveOverlayEntry entry;
            if (!receiveOverlayEntries.TryGetValue(key, out entry))
            {
                entry = new ReceiveOverlayEntry();
                receiveOverlayEntries[key] = entry;
            }

            entry.GuildId = resolvedGuildId;
            entry.NetId = netId;
            entry.SenderId = senderId;
            if (!string.IsNullOrEmpty(senderName) || string.IsNullOrEmpty(entry.Name))
            {
                // With no name supplied, the name is "Command" when there is no NetInfo, otherwise
                // the member name looked up in the net.
                entry.Name = string.IsNullOrEmpty(senderName) ? (net == null ? "Command" : FindMemberName(net, senderId)) : senderName;
            }
            // Net 255 is labelled as the global alert, an entry without NetInfo as Command, and
            // any other entry with its net name.
            entry.Channel = globalAlert ? L("GlobalAlert") : (net == null ? L("Command") : net.Name);
            return entry;
        }

        /// <summary>
        /// Lock-free receive hook for Discord attenuation. Every call records the receive time, but
        /// a UI update is posted at most once per 250 ms.
        /// </summary>
        void TouchDiscordAttenuationReceive()
        {
            long now = DateTime.UtcNow.Ticks;
            Interlocked.Exchange(ref lastDiscordAttenuationReceiveTicks, now);
            long lastPostTicks = Interlocked.Read(ref lastDiscordAttenuationPostTicks);
            if (unchecked(now - lastPostTicks) < TimeSpan.FromMilliseconds(250).Ticks) return;
            // CompareExchange lets only one of several concurrent callers claim the post slot.
            // Callers that lose the race return without posting.
            if (Interlocked.CompareExchange(ref lastDiscordAttenuationPostTicks, now, lastPostTicks) != lastPostTicks) return;
            PostToUi(delegate
            {
                UpdateDiscordAttenuationState();
            });
        }

        /// <summary>
        /// Attenuation applies while transmitting (activeNetId above zero) or within 1.4 s of the
        /// last receive. For example, a receive 1000 ms ago attenuates, while one 1500 ms ago does
        /// not unless transmitting. Failures in the attenuator are logged, and the timer handling
        /// below still runs.
        /// </summary>
        void UpdateDiscordAttenuationState()
        {
            bool shouldAttenuate = false;
            try
            {
                long nowTicks = DateTime.UtcNow.Ticks;
                long lastReceiveTicks = Interlocked.Read(ref lastDiscordAttenuationReceiveTicks);
                shouldAttenuate = activeNetId > 0 || unchecked(nowTicks - lastReceiveTicks) <= TimeSpan.FromMilliseconds(1400).Ticks;
                discordAudioAttenuator.Update(shouldAttenuate, config.DiscordAttenuationEnabled, ClientConfig.ClampDiscordAttenuation(config.DiscordAttenuationPercent));
            }
            catch (Exception ex)
            {
                CrashLog.Write(ex);
            }

            if (discordAttenuationTimer == null) return;
            // The timer keeps running only while attenuation is both needed and enabled, and is
            // stopped in every other case.
            if (shouldAttenuate && config.DiscordAttenuationEnabled)
            {
                if (!discordAttenuationTimer.IsEnabled) discordAttenuationTimer.Start();
            }
            else
            {
                discordAttenuationTimer.Stop();
            }
        }

        /// <summary>
        /// Rebuilds the overlay from scratch. It drops expired entries, works out the transmit
        /// line, sorts the receive lines, pushes everything to the overlay window, publishes the
        /// mobile snapshot and re-evaluates attenuation. A disabled overlay is cleared and stops
        /// its timer instead.
        /// </summary>
        void RefreshOverlayState()
        {
            if (overlayWindow == null) return;

            if (!config.OverlayEnabled)
            {
                overlayClearTimer.Stop();
                overlayWindow.ClearStatus();
                UpdateDiscordAttenuationState();
                return;
            }

            DateTime now = DateTime.UtcNow;
            // Cutoff for entries that have no explicit expiry: anything last seen before now minus
            // the active TTL is stale.
            DateTime receiveFreshUntil = now.AddMilliseconds(-ReceiveOverlayActiveTtlMs);
            List<string> expiredKeys = new List<string>();
            // Null entries are dropped, entries with an expiry are dropped once it has passed, and
            // entries with ExpiresAt at MinValue fall back to the LastSeen cutoff. Keys are
            // collected here and removed after the loop, not during enumeration.
            foreach (KeyValuePair<string, ReceiveOverlayEntry> pair in receiveOverlayEntries)
            {
                ReceiveOverlayEntry entry = pair.Value;
                if (entry == null) expiredKeys.Add(pair.Key);
                else if (entry.ExpiresAt > DateTime.MinValue && entry.ExpiresAt <= now) expiredKeys.Add(pair.Key);
                else if (entry.ExpiresAt <= DateTime.MinValue && entry.LastSeen < receiveFreshUntil) expiredKeys.Add(pair.Key);
            }
            foreach (string key in expiredKeys) receiveOverlayEntries.Remove(key);

            string transmitChannel = "";
            System.Drawing.Color transmitLineColor = DefaultTransmitOverlayColor();
            // The transmit line is shown only when the active net resolves. A global-alert net
            // uses the danger color; any other net uses its per-net transmit color.
            if (activeNetId > 0)
            {
                NetInfo txNet = FindNetByIdForGuild(activeNetGuildId, activeNetId);
                if (txNet != null)
                {
                    transmitChannel = txNet.IsGlobalAlert ? L("GlobalAlert") : txNet.Name;
                    transmitLineColor = txNet.IsGlobalAlert ? danger : OverlayTransmitColorForNet(GuildIdForNet(txNet), txNet.Id);
                }
            }

            List<ReceiveOverlayEntry> entries = new List<ReceiveOverlayEntry>();
            foreach (KeyValuePair<string, ReceiveOverlayEntry> pair in receiveOverlayEntries)
            {
                if (pair.Value != null) entries.Add(pair.Value);
            }
            // Orders lines by net id, then channel, then name, case-insensitively, so the same set
            // of entries always renders in the same order.
            entries.Sort(delegate(ReceiveOverlayEntry left, ReceiveOverlayEntry right)
            {
                int result = left.NetId.CompareTo(right.NetId);
                if (result != 0) return result;
                result = string.Compare(left.Channel, right.Channel, StringComparison.OrdinalIgnoreCase);
                if (result != 0) return result;
                return string.Compare(left.Name, right.Name, StringComparison.OrdinalIgnoreCase);
            });

            List<OverlayStatusLine> lines = new List<OverlayStatusLine>();
            foreach (ReceiveOverlayEntry entry in entries)
            {
                string name = string.IsNullOrEmpty(entry.Name) ? L("Unknown") : entry.Name;
                // Each line reads "name / channel". Net 255 lines use the danger color; others use
                // the receive color for their guild and net.
                lines.Add(new OverlayStatusLine(name + " / " + entry.Channel, entry.NetId == 255 ? danger : OverlayReceiveColorForNet(entry.GuildId, entry.NetId)));
            }

            overlayWindow.SetStatus(transmitChannel, transmitLineColor, lines);
            PublishMobileRemoteSnapshot();
            UpdateDiscordAttenuationState();
            // The clear timer stops when there is neither a transmit channel nor any receive line,
            // and keeps running while anything is shown.
            if (transmitChannel.Length == 0 && lines.Count == 0) overlayClearTimer.Stop();
            else if (!overlayClearTimer.IsEnabled) overlayClearTimer.Start();
        }

        /// <summary>
        /// Shows a text alert from a JSON message. The text is cleaned first, and nothing is shown
        /// if the cleaned text is empty. A missing sender becomes "CynoVik", and the requested
        /// duration is passed through ClientConfig.ClampAcarsDuration.
        /// </summary>
        void ShowAcarsAlert(Dictionary<string, object> message)
        {
            if (!config.OverlayEnabled || acarsOverlayWindow == null) return;
            string text = CleanAcarsMessage(JsonUtil.GetString(message, "text"));
            if (text.Length == 0) return;
            string sender = JsonUtil.GetString(message, "senderName");
            int requestedDuration = JsonUtil.GetInt(message, "durationMs");
            ConfigureOverlayWindow();
            acarsOverlayWindow.ShowAcarsAlert(
                text,
                sender.Length == 0 ? "CynoVik" : sender,
                ClientConfig.ClampAcarsDuration(requestedDuration));
        }

        /// <summary>
        /// Resets every overlay structure, the overlay windows and the mobile snapshot. Setting the
        /// last receive ticks to 0 makes the receive age enormous, so attenuation continues only if
        /// a net is still being transmitted on.
        /// </summary>
        void ClearOverlay()
        {
            if (overlayClearTimer != null) overlayClearTimer.Stop();
            receiveOverlayEntries.Clear();
            lock (receiveOverlayAudioTouchLock)
            {
                receiveOverlayAudioTouchTicks.Clear();
            }
            if (overlayWindow != null) overlayWindow.ClearStatus();
            if (acarsOverlayWindow != null) acarsOverlayWindow.ClearAcarsAlert();
            PublishMobileRemoteSnapshot();
            Interlocked.Exchange(ref lastDiscordAttenuationReceiveTicks, 0L);
            UpdateDiscordAttenuationState();
        }

        /// <summary>
        /// Removes receive entries and throttle stamps for one guild. The trailing dot in the
        /// prefix keeps guild "g1" from also matching keys of guild "g10". An empty guild id
        /// removes nothing.
        /// </summary>
        void ClearReceiveOverlayForGuild(string guildId)
        {
            if (string.IsNullOrEmpty(guildId)) return;
            string guildPrefix = guildId + ".";
            List<string> keysToRemove = new List<string>();
            foreach (KeyValuePair<string, ReceiveOverlayEntry> pair in receiveOverlayEntries)
            {
                ReceiveOverlayEntry entry = pair.Value;
                // An entry matches either by its stored GuildId or by its key prefix, so it is
                // caught even if the two ever differ.
                if ((entry != null && string.Equals(entry.GuildId, guildId, StringComparison.Ordinal)) || pair.Key.StartsWith(guildPrefix, StringComparison.Ordinal))
                {
                    keysToRemove.Add(pair.Key);
                }
            }
            foreach (string key in keysToRemove) receiveOverlayEntries.Remove(key);

            // The key list is reused for the throttle dictionary, which must be changed under its
            // lock because audio threads write to it.
            lock (receiveOverlayAudioTouchLock)
            {
                keysToRemove.Clear();
                foreach (KeyValuePair<string, long> pair in receiveOverlayAudioTouchTicks)
                {
                    if (pair.Key.StartsWith(guildPrefix, StringComparison.Ordinal)) keysToRemove.Add(pair.Key);
                }
                foreach (string key in keysToRemove) receiveOverlayAudioTouchTicks.Remove(key);
            }
        }

        /// <summary>
        /// The close callback is marshalled to the UI thread. It is ignored during shutdown or when
        /// it belongs to a socket that has already been replaced. The checks run in order:
        /// duplicate session, permanent rejection, misrouted control plane, then a normal backoff
        /// reconnect.
        /// </summary>
        void OnSocketClosed(StarWebSocket closedSocket, string reason)
        {
            PostToUi(delegate
            {
                if (closing || closedSocket != socket) return;
                if (IsDuplicateSessionCloseReason(reason))
                {
                    ScheduleReconnectAfterDuplicateSession(reason);
                    return;
                }
                if (IsPermanentBackendRejection(reason))
                {
                    // A permanent rejection stops any pending reconnect and resets the attempt
                    // counter instead of retrying.
                    ClearBackendReconnectState(true);
                    SetNetworkStatus(L("BackendUnavailable") + " " + GuildAccessDeniedMessage(reason), danger);
                    return;
                }
                // When the misrouted-close handler reports it has handled the close, the generic
                // reconnect below is skipped.
                if (HandleMisroutedControlPlaneCloseIfNeeded(reason)) return;
                SetUdpVoiceReady(false);
                ScheduleBackendReconnect(reason);
            });
        }

        /// <summary>
        /// Decides what a voice-shard close means, in this order: duplicate session, permanent
        /// rejection (which also closes the control socket), active bypass (log only), failure
        /// after activity (close the control socket), shard join-handshake failure, and finally log
        /// only.
        /// </summary>
        void OnVoiceSocketClosed(StarWebSocket closedSocket, string reason)
        {
            PostToUi(delegate
            {
                if (closing || closedSocket != voiceSocket) return;
                if (IsDuplicateSessionCloseReason(reason))
                {
                    ScheduleReconnectAfterDuplicateSession(reason);
                    return;
                }
                if (IsPermanentBackendRejection(reason))
                {
                    ClearBackendReconnectState(true);
                    SetNetworkStatus(L("BackendUnavailable") + " " + GuildAccessDeniedMessage(reason), danger);
                    CloseControlSocketForShardFailure("voice shard rejected join: " + reason);
                    return;
                }
                if (CurrentShardBypassActive())
                {
                    CrashLog.Info("Voice shard websocket closed while direct bypass is active. Reason=" + reason);
                    return;
                }
                // Once the voice socket has confirmed activity or sent binary audio, the close is
                // treated as a shard failure and the control socket is closed.
                if (voiceSocket.HasConfirmedActivity || voiceSocket.SentBinaryFrame)
                {
                    CloseControlSocketForShardFailure("voice shard websocket closed after activity: " + reason);
                    return;
                }
                // Prefers the endpoint this voice attempt targeted and falls back to the endpoint
                // currently selected.
                string failedEndpoint = activeVoiceAttemptEndpoint.Length > 0 ? activeVoiceAttemptEndpoint : ActiveVoiceEndpoint();
                bool joinHandshakeFailure = LooksLikeShardJoinHandshakeFailure(reason);
                // A bypass is used only when the failed endpoint is a separate shard rather than
                // the main backend and the handshake failure reason mentions "unavailable".
                // Otherwise the main backend would be bypassed in favor of itself.
                if (failedEndpoint.Length > 0
                    && !SameEndpoint(failedEndpoint, config.BackendUrl)
                    && joinHandshakeFailure
                    && ContainsIgnoreCase(reason, "unavailable"))
                {
                    MarkShardBypass(activeVoiceAttemptGuildId, failedEndpoint, "voice shard join handshake failed: " + reason);
                    ClearControlJoinRetryState("voice shard join failed");
                    StopVoiceSession();
                    // With the control socket still open, the nets are simply rejoined so they
                    // route through the main backend. Otherwise a full reconnect is started.
                    if (socket != null && socket.IsOpen)
                    {
                        SetNetworkStatus(L("Connected"), success);
                        PostSignalingJoinAllAssignedNets("shard-bypass-retry");
                        return;
                    }
                    ConnectNetworkSocket(true);
                    return;
                }
                // Any other handshake failure stops the voice session and escalates by closing the
                // control socket.
                if (joinHandshakeFailure)
                {
                    ClearControlJoinRetryState("voice shard join handshake failed");
                    StopVoiceSession();
                    CloseControlSocketForShardFailure("voice shard join handshake failed: " + reason);
                    return;
                }
                CrashLog.Info("Voice shard websocket closed without confirmed activity. Reason=" + reason);
            });
        }

        /// <summary>
        /// A direct UDP link close only clears the ready flag and the status line. It does not
        /// trigger a reconnect.
        /// </summary>
        void OnUdpVoiceTransportClosed(UdpVoiceTransport closedTransport, string reason)
        {
            PostToUi(delegate
            {
                if (closing || closedTransport != udpVoiceTransport) return;
                udpVoiceReady = false;
                if (socket != null && socket.IsOpen) SetNetworkStatus(L("Connected"), success);
                else SetNetworkStatus(L("Idle"), warn);
                CrashLog.Info("Direct UDP PTT link closed. " + reason);
            });
        }
        /// <summary>
        /// Arms the single pending reconnect. It does nothing during shutdown, when one is already
        /// pending, or when no guild or view is shown in a visible network panel. The guild is
        /// recorded so AttemptBackendReconnect can discard the attempt if the user switches guilds.
        /// </summary>
        void ScheduleBackendReconnect(string reason)
        {
            if (closing || backendReconnectTimer == null) return;
            if (backendReconnectScheduled) return;
            if (networkPanel.Visibility != Visibility.Visible || string.IsNullOrEmpty(currentGuildId) || currentView == null) return;

            int delayMs = NextBackendReconnectDelayMs();
            backendReconnectGuildId = currentGuildId;
            backendReconnectScheduled = true;
            backendReconnectTimer.Stop();
            backendReconnectTimer.Interval = TimeSpan.FromMilliseconds(delayMs);
            backendReconnectTimer.Start();
            CrashLog.Info("Backend reconnect scheduled. Guild=" + backendReconnectGuildId + " DelayMs=" + delayMs + " Reason=" + reason);
            SetNetworkStatus("Backend unavailable. Auto-reconnect scheduled in about " + FormatReconnectDelay(delayMs) + ".", warn);
        }

        /// <summary>
        /// Delay for the next automatic backend reconnect. The first try picks a random value from
        /// BackendReconnectFirstMinMs up to 9000 ms. After that the base doubles from 8000 ms and
        /// the shift is capped at 3, so 8000, 16000, 32000, 64000, and then the base is clipped to
        /// BackendReconnectMaxMs. Jitter is up to half the base, but never less than
        /// 1000 ms, and the sum is clipped again to BackendReconnectMaxMs.
        /// </summary>
        int NextBackendReconnectDelayMs()
        {
            int attempts = Math.Max(0, backendReconnectAttemptCount);
            // Random.Next treats 9001 as exclusive, so the first delay can reach exactly 9000 ms.
            // BackendReconnectFirstMinMs must not exceed 9001, or Next throws.
            if (attempts <= 0) return backendReconnectRandom.Next(BackendReconnectFirstMinMs, 9001);

            // For example, attempt count 2 gives a shift of 1 and a base of 16000 ms. Jitter then
            // falls in [0, 8000), so the result is 16000 to 23999 ms before the final clip.
            int capped = Math.Min(BackendReconnectMaxMs, 8000 * (1 << Math.Min(attempts - 1, 3)));
            int jitter = backendReconnectRandom.Next(0, Math.Max(1000, capped / 2));
            return Math.Min(BackendReconnectMaxMs, capped + jitter);
        }

        /// <summary>
        /// Rounds up to whole seconds with a minimum of 1, and shows anything of 60 s or more as "1
        /// minute". For example, 8001 ms gives "9 seconds" and 64000 ms gives "1 minute".
        /// </summary>
        static string FormatReconnectDelay(int delayMs)
        {
            int seconds = Math.Max(1, (int)Math.Ceiling(delayMs / 1000.0));
            return seconds < 60 ? seconds + " seconds" : "1 minute";
        }

        /// <summary>
        /// Consumes the pending reconnect. The flag and guild are cleared before any check, so a
        /// stale schedule is never retried. The attempt counter rises only when a connection is
        /// actually started, and that counter drives the next delay.
        /// </summary>
        void AttemptBackendReconnect()
        {
            if (backendReconnectTimer != null) backendReconnectTimer.Stop();
            if (!backendReconnectScheduled || closing) return;

            string scheduledGuildId = backendReconnectGuildId;
            backendReconnectScheduled = false;
            backendReconnectGuildId = "";
            if (string.IsNullOrEmpty(scheduledGuildId) || scheduledGuildId != currentGuildId) return;
            if (networkPanel.Visibility != Visibility.Visible || currentView == null) return;
            if (socket != null && socket.IsOpen) return;

            backendReconnectAttemptCount++;
            SetNetworkStatus("Attempting automatic backend reconnect... attempt " + backendReconnectAttemptCount + ".", warn);
            ConnectNetworkSocket(true);
        }

        /// <summary>
        /// Passing true also resets the backoff, so the next schedule uses the short random
        /// first-try window again.
        /// </summary>
        void ClearBackendReconnectState(bool resetAttempted)
        {
            if (backendReconnectTimer != null) backendReconnectTimer.Stop();
            backendReconnectScheduled = false;
            backendReconnectGuildId = "";
            if (resetAttempted) backendReconnectAttemptCount = 0;
        }

        /// <summary>
        /// Builds a GuildView from a JSON object. The shard section is optional. Nets with a
        /// non-object body, an id of zero or below, or an already seen id are skipped, so the first
        /// net with a given id wins.
        /// </summary>
        GuildView ParseGuildView(Dictionary<string, object> viewObj)
        {
            GuildView view = new GuildView();
            view.GuildId = JsonUtil.GetString(viewObj, "guildId");
            view.GuildName = JsonUtil.GetString(viewObj, "guildName");
            view.VoiceEndpoint = JsonUtil.GetString(viewObj, "voiceEndpoint");
            view.UdpVoiceEndpoint = JsonUtil.GetString(viewObj, "udpVoiceEndpoint");
            Dictionary<string, object> shardObj = JsonUtil.AsObject(JsonUtil.GetValue(viewObj, "shard"));
            if (shardObj != null)
            {
                view.ShardPresent = true;
                view.ShardName = JsonUtil.GetString(shardObj, "name");
                // Without an explicit "active" flag, a shard counts as active whenever it
                // publishes a non-empty publicUrl.
                view.ShardActive = shardObj.ContainsKey("active") ? JsonUtil.GetBool(shardObj, "active") : JsonUtil.GetString(shardObj, "publicUrl").Length > 0;
                view.ShardHostingMode = NormalizeShardHostingMode(JsonUtil.GetString(shardObj, "hostingMode"));
                view.ShardCapabilities = ParseShardCapabilities(JsonUtil.AsObject(JsonUtil.GetValue(shardObj, "capabilities")));
                // An active shard's publicUrl fills in the voice endpoint only when the view did
                // not supply one.
                if (view.VoiceEndpoint.Length == 0 && view.ShardActive) view.VoiceEndpoint = JsonUtil.GetString(shardObj, "publicUrl");
                ParseShardFeatures(view, JsonUtil.AsObject(JsonUtil.GetValue(shardObj, "features")));
            }
            view.OperationOpen = JsonUtil.GetBool(viewObj, "operationOpen");
            view.IsAdmin = JsonUtil.GetBool(viewObj, "isAdmin");
            view.IsFullAdmin = JsonUtil.GetBool(viewObj, "isFullAdmin");
            view.CanCustomizeTheme = JsonUtil.GetBool(viewObj, "canCustomizeTheme");
            ParseRoleOptions(view, JsonUtil.GetArray(viewObj, "roleOptions"));
            HashSet<int> seenNetIds = new HashSet<int>();
            foreach (object netItem in JsonUtil.GetArray(viewObj, "nets"))
            {
                Dictionary<string, object> netObj = JsonUtil.AsObject(netItem);
                if (netObj == null) continue;
                int id = JsonUtil.GetInt(netObj, "id");
                if (id <= 0 || !seenNetIds.Add(id)) continue;
                NetInfo net = new NetInfo();
                net.Id = id;
                net.Uid = JsonUtil.GetString(netObj, "uid");
                net.Name = JsonUtil.GetString(netObj, "name");
                net.Assigned = JsonUtil.GetBool(netObj, "assigned");
                net.CanTransmit = JsonUtil.GetBool(netObj, "canTransmit");
                net.CanReceive = JsonUtil.GetBool(netObj, "canReceive");
                net.RelayTargetNetIds = JsonUtil.IntList(JsonUtil.GetArray(netObj, "relayTargetNetIds"));
                net.IsPublicNet = JsonUtil.GetBool(netObj, "isPublicNet");
                net.IsGlobalAlert = JsonUtil.GetBool(netObj, "isGlobalAlert");
                net.ShardOnly = JsonUtil.GetBool(netObj, "shardOnly");
                net.OrgLink = JsonUtil.GetBool(netObj, "orgLink");
                net.ReadOnlyAssignment = JsonUtil.GetBool(netObj, "readOnlyAssignment");
                net.OwnerGuildId = view.GuildId;
                net.OwnerGuildName = view.GuildName;
                // Parsing has a side effect: each accepted net's uid is registered in config under
                // its guild and id.
                config.RegisterNetUid(view.GuildId, net.Id, net.Uid);
                HashSet<string> seenMemberIds = new HashSet<string>();
                foreach (object memberItem in JsonUtil.GetArray(netObj, "members"))
                {
                    Dictionary<string, object> memObj = JsonUtil.AsObject(memberItem);
                    if (memObj == null) continue;
                    string uid = JsonUtil.GetString(memObj, "userId");
                    string name = JsonUtil.GetString(memObj, "name");
                    // Members are de-duplicated by userId, or by name when userId is empty.
                    // Entries with neither are skipped.
                    string memberKey = uid.Length > 0 ? uid : name;
                    if (memberKey.Length <= 0 || !seenMemberIds.Add(memberKey)) continue;
                    ChannelMember member = new ChannelMember();
                    member.UserId = uid;
                    member.Name = name;
                    member.OrgLink = JsonUtil.GetBool(memObj, "orgLink");
                    member.ReadOnlyAssignment = JsonUtil.GetBool(memObj, "readOnlyAssignment");
                    net.Members.Add(member);
                }
                view.Nets.Add(net);
            }
            return view;
        }

        /// <summary>
        /// Adds role options in input order. Entries without an id and repeated ids are skipped,
        /// and a missing name is shown as the id.
        /// </summary>
        static void ParseRoleOptions(GuildView view, object[] roleItems)
        {
            if (view == null) return;
            HashSet<string> seen = new HashSet<string>();
            foreach (object roleItem in roleItems)
            {
                Dictionary<string, object> roleObj = JsonUtil.AsObject(roleItem);
                if (roleObj == null) continue;
                string id = JsonUtil.GetString(roleObj, "id");
                string name = JsonUtil.GetString(roleObj, "name");
                if (id.Length == 0 || !seen.Add(id)) continue;
                view.RoleOptions.Add(new GuildRoleInfo { Id = id, Name = name.Length == 0 ? id : name });
            }
        }

        /// <summary>
        /// Fills the shard feature flags. ACARS defaults to enabled when the key is absent. The
        /// public-net and org-link role lists are cleared first, so parsing into an existing view
        /// does not accumulate stale ids.
        /// </summary>
        static void ParseShardFeatures(GuildView view, Dictionary<string, object> featuresObj)
        {
            if (view == null || featuresObj == null) return;
            view.ShardFeatures.GlobalPttEnabled = JsonUtil.GetBool(featuresObj, "globalPttEnabled");
            view.ShardFeatures.AcarsEnabled = !featuresObj.ContainsKey("acarsEnabled") || JsonUtil.GetBool(featuresObj, "acarsEnabled");
            int maxNets = JsonUtil.GetInt(featuresObj, "maxNets");
            // A missing or non-positive maxNets falls back to 10.
            view.ShardFeatures.MaxNets = maxNets > 0 ? maxNets : 10;

            Dictionary<string, object> publicNetObj = JsonUtil.AsObject(JsonUtil.GetValue(featuresObj, "publicNet"));
            view.ShardFeatures.PublicNetEnabled = publicNetObj != null && JsonUtil.GetBool(publicNetObj, "enabled");
            // A missing publicNet object or an empty name both fall back to "Public Net".
            view.ShardFeatures.PublicNetName = publicNetObj == null ? "Public Net" : (JsonUtil.GetString(publicNetObj, "name").Length == 0 ? "Public Net" : JsonUtil.GetString(publicNetObj, "name"));
            view.ShardFeatures.PublicNetRoleIds.Clear();
            if (publicNetObj != null)
            {
                foreach (object roleItem in JsonUtil.GetArray(publicNetObj, "roleIds"))
                {
                    string roleId = Convert.ToString(roleItem);
                    if (!string.IsNullOrEmpty(roleId)) view.ShardFeatures.PublicNetRoleIds.Add(roleId);
                }
            }

            Dictionary<string, object> orgLinkObj = JsonUtil.AsObject(JsonUtil.GetValue(featuresObj, "orgLink"));
            view.ShardFeatures.OrgLinkEnabled = orgLinkObj != null && JsonUtil.GetBool(orgLinkObj, "enabled");
            view.ShardFeatures.OrgLinkNetUid = orgLinkObj == null ? "" : JsonUtil.GetString(orgLinkObj, "netUid");
            view.ShardFeatures.OrgLinkRoleIds.Clear();
            if (orgLinkObj != null)
            {
                foreach (object roleItem in JsonUtil.GetArray(orgLinkObj, "roleIds"))
                {
                    string roleId = Convert.ToString(roleItem);
                    if (!string.IsNullOrEmpty(roleId)) view.ShardFeatures.OrgLinkRoleIds.Add(roleId);
                }
            }
        }

        /// <summary>
        /// Each capability is true unless its key is present and false. A missing capabilities
        /// object returns the default-constructed instance unchanged.
        /// </summary>
        static ShardCapabilitiesInfo ParseShardCapabilities(Dictionary<string, object> capabilitiesObj)
        {
            ShardCapabilitiesInfo capabilities = new ShardCapabilitiesInfo();
            if (capabilitiesObj == null) return capabilities;
            capabilities.OwnerApiKeys = !capabilitiesObj.ContainsKey("ownerApiKeys") || JsonUtil.GetBool(capabilitiesObj, "ownerApiKeys");
            capabilities.ServiceListeners = !capabilitiesObj.ContainsKey("serviceListeners") || JsonUtil.GetBool(capabilitiesObj, "serviceListeners");
            capabilities.UriLinks = !capabilitiesObj.ContainsKey("uriLinks") || JsonUtil.GetBool(capabilitiesObj, "uriLinks");
            capabilities.Webhooks = !capabilitiesObj.ContainsKey("webhooks") || JsonUtil.GetBool(capabilitiesObj, "webhooks");
            capabilities.AdminControls = !capabilitiesObj.ContainsKey("adminControls") || JsonUtil.GetBool(capabilitiesObj, "adminControls");
            capabilities.FeatureControls = !capabilitiesObj.ContainsKey("featureControls") || JsonUtil.GetBool(capabilitiesObj, "featureControls");
            return capabilities;
        }

        /// <summary>
        /// Only "central_hosted", in any letter case, keeps that value. Anything else, including
        /// empty, becomes "self_hosted".
        /// </summary>
        static string NormalizeShardHostingMode(string value)
        {
            return string.Equals(value, "central_hosted", StringComparison.OrdinalIgnoreCase) ? "central_hosted" : "self_hosted";
        }

        /// <summary>
        /// Returns the main backend when a bypass is active for the current guild or no voice
        /// endpoint is known, and otherwise the normalized shard voice endpoint.
        /// </summary>
        string ActiveVoiceEndpoint()
        {
            string voiceTarget = NormalizeBackendUrl(currentVoiceEndpoint, false);
            if (ShardBypassActiveForGuild(currentGuildId)) return config.BackendUrl;
            if (voiceTarget.Length > 0 && ShouldBypassShard(currentGuildId, voiceTarget)) return config.BackendUrl;
            return voiceTarget.Length > 0 ? voiceTarget : config.BackendUrl;
        }

        string NormalizeVoiceEndpoint(GuildView view)
        {
            if (view == null) return "";
            return NormalizeBackendUrl(view.VoiceEndpoint, false);
        }

        string NormalizeUdpVoiceEndpoint(GuildView view)
        {
            if (view == null) return "";
            return NormalizeBackendUrl(view.UdpVoiceEndpoint, false);
        }

        /// <summary>
        /// Both sides are normalized before a case-insensitive comparison, so formatting
        /// differences that NormalizeBackendUrl removes do not count as different endpoints.
        /// </summary>
        bool SameEndpoint(string left, string right)
        {
            return string.Equals(NormalizeBackendUrl(left, false), NormalizeBackendUrl(right, false), StringComparison.OrdinalIgnoreCase);
        }

        bool CurrentShardBypassActive()
        {
            string voiceTarget = NormalizeBackendUrl(currentVoiceEndpoint, false);
            return ShardBypassActiveForGuild(currentGuildId) || (voiceTarget.Length > 0 && ShouldBypassShard(currentGuildId, voiceTarget));
        }

        /// <summary>
        /// An empty endpoint counts as a match once a bypass is active for the guild.
        /// </summary>
        bool ShouldBypassShard(string guildId, string endpoint)
        {
            if (!ShardBypassActiveForGuild(guildId)) return false;
            return string.IsNullOrEmpty(endpoint) || SameEndpoint(endpoint, shardBypassEndpoint);
        }

        /// <summary>
        /// A bypass applies only before its expiry time and only to the non-empty guild id it was
        /// set for.
        /// </summary>
        bool ShardBypassActiveForGuild(string guildId)
        {
            return DateTime.UtcNow < shardBypassUntilUtc && !string.IsNullOrEmpty(guildId) && guildId == shardBypassGuildId;
        }

        /// <summary>
        /// Routes the guild's voice away from the shard for 300000 ms (five minutes). It also
        /// clears the shard retry state and zeroes the last recovery-probe time.
        /// </summary>
        void MarkShardBypass(string guildId, string endpoint, string reason)
        {
            shardBypassGuildId = guildId;
            shardBypassEndpoint = NormalizeBackendUrl(endpoint, false);
            shardBypassUntilUtc = DateTime.UtcNow.AddMilliseconds(300000);
            shardRetryGuildId = "";
            shardRetryEndpoint = "";
            shardRetryUntilUtc = DateTime.MinValue;
            shardRetryAttempts = 0;
            Interlocked.Exchange(ref lastShardRecoveryProbeTicks, 0L);
            CrashLog.Info("Shard route bypass enabled. Guild=" + guildId + " Endpoint=" + shardBypassEndpoint + " UntilUtc=" + shardBypassUntilUtc.ToString("O") + " Reason=" + reason);
        }

        /// <summary>
        /// Drops any bypass and shard retry state, and logs only when something was actually set.
        /// </summary>
        void ClearShardRouteTransientState(string reason)
        {
            bool hadBypass = shardBypassUntilUtc > DateTime.UtcNow || shardBypassGuildId.Length > 0 || shardBypassEndpoint.Length > 0;
            bool hadRetry = shardRetryAttempts > 0 || shardRetryGuildId.Length > 0 || shardRetryEndpoint.Length > 0;
            shardBypassGuildId = "";
            shardBypassEndpoint = "";
            shardBypassUntilUtc = DateTime.MinValue;
            shardRetryGuildId = "";
            shardRetryEndpoint = "";
            shardRetryUntilUtc = DateTime.MinValue;
            shardRetryAttempts = 0;
            if (hadBypass || hadRetry) CrashLog.Info("Shard route transient state cleared. Reason=" + reason);
        }

        /// <summary>
        /// Resets the control join retry window, and logs only when a retry was in progress.
        /// </summary>
        void ClearControlJoinRetryState(string reason)
        {
            bool hadRetry = controlJoinRetryAttempts > 0 || controlJoinRetryGuildId.Length > 0 || controlJoinRetryEndpoint.Length > 0;
            controlJoinRetryGuildId = "";
            controlJoinRetryEndpoint = "";
            controlJoinRetryUntilUtc = DateTime.MinValue;
            controlJoinRetryAttempts = 0;
            if (hadRetry) CrashLog.Info("Control join retry state cleared. Reason=" + reason);
        }

        /// <summary>
        /// Counts join retries inside a 30 s window per guild and endpoint. The window starts at
        /// the first attempt and is not extended by later ones. For example, three calls within 30
        /// s return 1, 2 and 3, and a call 31 s after the first returns 1 again.
        /// </summary>
        int RecordControlJoinRetryAttempt(string guildId, string endpoint)
        {
            string normalizedEndpoint = NormalizeBackendUrl(endpoint, false);
            DateTime now = DateTime.UtcNow;
            // A change of guild, a different endpoint after normalization, or an expired window
            // starts a fresh window with the count reset.
            if (guildId != controlJoinRetryGuildId || !SameEndpoint(normalizedEndpoint, controlJoinRetryEndpoint) || now >= controlJoinRetryUntilUtc)
            {
                controlJoinRetryGuildId = guildId;
                controlJoinRetryEndpoint = normalizedEndpoint;
                controlJoinRetryUntilUtc = now.AddMilliseconds(30000);
                controlJoinRetryAttempts = 0;
            }

            controlJoinRetryAttempts++;
            return controlJoinRetryAttempts;
        }
    }
}
