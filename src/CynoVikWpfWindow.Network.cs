using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;

namespace CynoVik.Client
{
    // Network, radio console, push-to-talk and voice (issue 8). Members the window's start,
    // timers or LeaveNetwork reach do nothing while the area has nothing to act on; the rest
    // throw until the area is written.
    internal sealed partial class CynoVikWpfWindow : Window
    {
        private FrameworkElement BuildRadioContent()
        {
            return new Grid();
        }

        /// <summary>
        /// Restarts the short render timer, so several changes within 50 ms render once.
        /// </summary>
        private void RenderChannels()
        {
            if (channelRenderTimer == null) { RenderChannelsNow(); return; }
            channelRenderTimer.Stop();
            channelRenderTimer.Start();
        }

        private void RenderChannelsNow()
        {
            // The radio console has no channel cards yet (issue 8).
        }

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

        private void CancelPendingPttRelease(string reason)
        {
            if (pttReleaseDelayTimer != null) pttReleaseDelayTimer.Stop();
            if (pendingReleaseNetId > 0) CrashLog.Info("PTT release delay canceled. Net=" + pendingReleaseNetId + " Reason=" + reason);
            pendingReleaseNetId = -1;
            pendingReleaseGuildId = "";
        }

        private void QueueShardRecoveryProbe(string reason)
        {
            if (closing || socket == null || !socket.IsOpen) return;
            throw new NotImplementedException("shard recovery probe (issue 8)");
        }

        private void QueueServerResync(string reason)
        {
            if (closing || currentView == null || networkPanel.Visibility != Visibility.Visible) return;
            throw new NotImplementedException("server resync (issue 8)");
        }

        private void InputHookWatchdogTick()
        {
            if (keyboardHook == null && mouseHook == null) return;
            throw new NotImplementedException("input hooks (issue 8)");
        }

        private void InputStatePollTick()
        {
            if (activeInputs.Count == 0 && polledActiveInputs.Count == 0) return;
            throw new NotImplementedException("input polling (issue 8)");
        }

        private void CompletePendingPttRelease() { throw new NotImplementedException("push-to-talk (issue 8)"); }
        private void SwitchActiveTransmitNet(NetInfo net, string reason) { throw new NotImplementedException("push-to-talk (issue 8)"); }
        private void SwitchActiveTransmitNetImmediate(NetInfo net, string reason) { throw new NotImplementedException("push-to-talk (issue 8)"); }
        private string NormalizeInputToken(string token) { throw new NotImplementedException("push-to-talk (issue 8)"); }
        private bool IsBindingConfirmInput(string token) { throw new NotImplementedException("push-to-talk (issue 8)"); }
        private string HumanCombo(IEnumerable<string> inputs) { throw new NotImplementedException("push-to-talk (issue 8)"); }
        private void AddActiveInput(string token) { throw new NotImplementedException("push-to-talk (issue 8)"); }
        private void RemoveActiveInput(string token) { throw new NotImplementedException("push-to-talk (issue 8)"); }
        private NetInfo FindNetForActiveInputs() { throw new NotImplementedException("push-to-talk (issue 8)"); }
        private NetInfo FindNetById(int netId) { throw new NotImplementedException("radio (issue 8)"); }
        private NetInfo FindNetByIdForGuild(string guildId, int netId) { throw new NotImplementedException("radio (issue 8)"); }
        private string FindMemberName(NetInfo net, string senderId) { throw new NotImplementedException("radio (issue 8)"); }

        private void EnsureAudioReady() { throw new NotImplementedException("voice (issue 8)"); }
        private void StartAudioWorker(int generation, string guildId, string displayName, int inputDevice, int outputDevice) { throw new NotImplementedException("voice (issue 8)"); }
        private void StopVoiceSession() { throw new NotImplementedException("voice (issue 8)"); }
        private void SetUdpVoiceReady(bool ready) { throw new NotImplementedException("voice (issue 8)"); }
        private void PostSignalingJoinAllAssignedNets(string reason) { throw new NotImplementedException("voice (issue 8)"); }

        private static string SwitchAudioWebSocketBase(string backendUrl) { throw new NotImplementedException("control connection (issue 8)"); }
        private string ConnectSwitchPreferredSocket(string wsUrl, IPAddress[] addresses, string sessionToken, AddressFamily preferredFamily, Action<AddressFamily> onConnected) { throw new NotImplementedException("control connection (issue 8)"); }
        private bool SendFrame(string text) { throw new NotImplementedException("control connection (issue 8)"); }
        private bool NegotiateNetworkJoinAccepted(string displayName) { throw new NotImplementedException("control connection (issue 8)"); }
        private bool ReadNetworkFrames() { throw new NotImplementedException("control connection (issue 8)"); }
        private void CloseSocketLocked() { throw new NotImplementedException("control connection (issue 8)"); }
        private void WriteCompactStreamSettingsLocked() { throw new NotImplementedException("control connection (issue 8)"); }
        private void StartBackgroundUdpProbe() { throw new NotImplementedException("control connection (issue 8)"); }
        private string AttemptManualControlReroute(string backendUrl, string guildId, string sessionToken, out CynoVikApiException rerouteError) { throw new NotImplementedException("control connection (issue 8)"); }
        private void ClearShardRouteRetryState(string reason) { throw new NotImplementedException("shard routing (issue 8)"); }
        private bool IsDeletedControlReconnectError(Exception error) { throw new NotImplementedException("shard routing (issue 8)"); }
        private void ScheduleControlJoinRetry(string reason, string guildId, Exception error) { throw new NotImplementedException("shard routing (issue 8)"); }
        private string AdminFriendlyNetworkError(Exception error) { throw new NotImplementedException("shard routing (issue 8)"); }
        private bool LooksLikeShardRouteFailure(string message) { throw new NotImplementedException("shard routing (issue 8)"); }
        private bool LooksLikeShardJoinHandshakeFailure(string reason) { throw new NotImplementedException("shard routing (issue 8)"); }
        private bool IsDuplicateSessionCloseReason(string reason) { throw new NotImplementedException("shard routing (issue 8)"); }
        private void ScheduleReconnectAfterDuplicateSession(string reason) { throw new NotImplementedException("shard routing (issue 8)"); }
        private bool IsPermanentBackendRejection(string reason) { throw new NotImplementedException("shard routing (issue 8)"); }
        private string GuildAccessDeniedMessage(string reason) { throw new NotImplementedException("shard routing (issue 8)"); }
        private void HandleMisroutedControlPlaneCloseIfNeeded(string reason) { throw new NotImplementedException("shard routing (issue 8)"); }
        private void CloseControlSocketForShardFailure(string reason) { throw new NotImplementedException("shard routing (issue 8)"); }
        private bool ProbeShardHealthStable(string endpoint, out string reason) { throw new NotImplementedException("shard routing (issue 8)"); }
        private void ReconnectToRecoveredShardIfNeeded(GuildView view, string reason) { throw new NotImplementedException("shard routing (issue 8)"); }
    }
}
