/*
 * Nested helper classes that capture state for callbacks raised by the control socket, the Org
 * Link sockets, the voice transports and timed retries. Most of them bundle the window with values
 * taken when the event arrived and expose one method that applies the result: status text, a new
 * view, audio start or stop, a reconnect or leaving a network. Close handlers first confirm that
 * the window still holds the same socket or transport, then clear that field, then choose between
 * a status message, a retry, a route refresh or leaving. The Org Link handlers also compare a
 * captured connect generation, and sometimes a guild id, with the window's current values, so
 * callbacks from a replaced connection do nothing. The connect and retry contexts do blocking work
 * such as sleeping or sending on a socket, then hand the result back through PostToUi.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Effects;

namespace CynoVik.Client
{
    internal sealed partial class CynoVikWpfWindow : Window
    {
        /// <summary>
        /// Holds a UDP voice transport so it can be disposed from a parameterless callback; an
        /// exception from Dispose is written to CrashLog instead of propagating.
        /// </summary>
        private sealed class UdpVoiceDisposer
        {
            public UdpVoiceTransport udpVoice;

            public void DisposeTransport()
            {
                try { udpVoice.Dispose(); } catch (Exception ex) { CrashLog.Write(ex); }
            }
        }

        /// <summary>
        /// Shared state for one parsed control-socket message: the decoded dictionary, its type
        /// string and the window. The other control contexts reach the window and the message type
        /// through this object instead of copying them.
        /// </summary>
        private sealed class ControlMessageContext
        {
            public Dictionary<string, object> message;
            public string type;
            public CynoVikWpfWindow ui;

            public void RenderAdminState()
            {
                // The whole message is handed over unchanged, and QueueAdminStateRender decides
                // when it is drawn.
                ui.QueueAdminStateRender(message);
            }
        }

        /// <summary>
        /// Reports an exception raised while handling a control message by putting its Message text
        /// in the network status, in the danger color.
        /// </summary>
        private sealed class ControlMessageErrorContext
        {
            public ControlMessageContext context;
            public Exception ex;

            public void ShowError()
            {
                context.ui.SetNetworkStatus(ex.Message, context.ui.danger);
            }
        }

        /// <summary>
        /// Applies a GuildView received on the control socket. The captured type tells a first
        /// "joined" apart from later view updates, and a join also settles the pending join-retry
        /// state.
        /// </summary>
        private sealed class ControlViewContext
        {
            public ControlMessageContext context;
            public GuildView nextView;

            public void ApplyView()
            {
                // Backend reconnect state is cleared before the view is applied. A view reaching
                // this point means the control connection produced a usable answer, so earlier
                // reconnect bookkeeping no longer applies.
                context.ui.ClearBackendReconnectState(true);
                // The returned flag says whether the user's own assignment was restricted. For
                // message types other than "joined" it is the only thing that triggers a status
                // update below.
                bool ownRestricted = context.ui.ApplyNetworkViewFromServer(nextView, context.type);
                if (context.type == "joined")
                {
                    context.ui.ClearControlJoinRetryState("joined");
                    // ControlCloseContext and ControlSocketClosedContext read this flag to tell a
                    // socket that closed before the join completed from one that closed after.
                    context.ui.controlJoinAccepted = true;
                    // If the socket endpoint is not config.BackendUrl, the join happened on a
                    // dedicated shard, so the transient shard-routing state is cleared.
                    if (!context.ui.SameEndpoint(context.ui.controlSocketEndpoint, context.ui.config.BackendUrl)) context.ui.ClearShardRouteTransientState("joined dedicated shard");
                }
                // Status choice: "joined" with the operation open gives
                // StatusConnectedWaitingAssignment, and "joined" while closed gives
                // StatusAdminSetupClosed. Any other type with ownRestricted true gives
                // StatusAssignmentsUpdated, and otherwise the status is left alone. currentView is
                // read after ApplyNetworkViewFromServer has run.
                if (context.type == "joined" || ownRestricted) context.ui.SetNetworkStatusL(context.type == "joined" ? (context.ui.currentView.OperationOpen ? "StatusConnectedWaitingAssignment" : "StatusAdminSetupClosed") : "StatusAssignmentsUpdated", context.ui.accent);
                // Audio is brought up on any view with the operation open, not only on a join.
                if (context.ui.currentView.OperationOpen) context.ui.EnsureAudioReady();
                // After joining over the central shared route while a shard bypass is active, a
                // probe is queued to check whether the dedicated shard has recovered.
                if (context.type == "joined" && context.ui.CurrentShardBypassActive()) context.ui.QueueShardRecoveryProbe("central shared route joined");
                // A launch link kept until a primary network joined (join:org-link) runs now.
                if (context.type == "joined") context.ui.ProcessPendingLaunchIntent();
            }
        }

        /// <summary>
        /// Reports an exception raised while applying a control view, in the danger color.
        /// </summary>
        private sealed class ControlViewErrorContext
        {
            public ControlViewContext viewContext;
            public ControlMessageContext context;
            public Exception ex;

            public void ShowError()
            {
                context.ui.SetNetworkStatus(ex.Message, context.ui.danger);
            }
        }

        /// <summary>
        /// This context and the five that follow each carry one message dictionary from the control
        /// socket and pass it to the matching Render method on the window. The dictionary is
        /// forwarded as received, so each Render method must cope with whatever fields the server
        /// sent.
        /// </summary>
        private sealed class ApiKeyListContext
        {
            public ControlMessageContext context;
            public Dictionary<string, object> keyMessage;

            public void Render()
            {
                context.ui.RenderApiKeyList(keyMessage);
            }
        }

        private sealed class ApiKeyCreatedContext
        {
            public ControlMessageContext context;
            public Dictionary<string, object> createdMessage;

            public void Render()
            {
                context.ui.RenderApiKeyCreated(createdMessage);
            }
        }

        private sealed class ServiceKeyListContext
        {
            public ControlMessageContext context;
            public Dictionary<string, object> keyMessage;

            public void Render()
            {
                context.ui.RenderServiceKeyList(keyMessage);
            }
        }

        private sealed class ServiceKeyCreatedContext
        {
            public ControlMessageContext context;
            public Dictionary<string, object> createdMessage;

            public void Render()
            {
                context.ui.RenderServiceKeyCreated(createdMessage);
            }
        }

        private sealed class UriLinkListContext
        {
            public ControlMessageContext context;
            public Dictionary<string, object> uriMessage;

            public void Render()
            {
                context.ui.RenderUriLinkList(uriMessage);
            }
        }

        private sealed class UriLinkCreatedContext
        {
            public ControlMessageContext context;
            public Dictionary<string, object> createdUriMessage;

            public void Render()
            {
                context.ui.RenderUriLinkCreated(createdUriMessage);
            }
        }

        /// <summary>
        /// Builds the ACARS broadcast confirmation text. For example, routed 1 gives "ACARS
        /// broadcast sent to 1 operator.", while 0 or 3 gives the plural "operators.".
        /// </summary>
        private sealed class AcarsRoutedContext
        {
            public ControlMessageContext context;
            public int routed;

            public void ShowStatus()
            {
                context.ui.SetAcarsStatus("ACARS broadcast sent to " + routed + (routed == 1 ? " operator." : " operators."), context.ui.accent);
            }
        }

        /// <summary>
        /// Forwards an incoming ACARS message to the window's alert display.
        /// </summary>
        private sealed class AcarsAlertContext
        {
            public ControlMessageContext context;
            public Dictionary<string, object> acarsMessage;

            public void ShowAlert()
            {
                context.ui.ShowAcarsAlert(acarsMessage);
            }
        }

        /// <summary>
        /// A server warning is shown twice, in the network status and in the ACARS status, both in
        /// the warn color.
        /// </summary>
        private sealed class WarningContext
        {
            public ControlMessageContext context;
            public string warningMessage;

            public void ShowWarning()
            {
                context.ui.SetNetworkStatus(warningMessage, context.ui.warn);
                context.ui.SetAcarsStatus(warningMessage, context.ui.warn);
            }
        }

        /// <summary>
        /// Applies a receive start or stop for one net and sender on the primary network.
        /// </summary>
        private sealed class ReceiveStateContext
        {
            public ControlMessageContext context;
            public int netId;
            public string senderId;
            public string senderName;
            public bool active;

            public void Apply()
            {
                // The receive cue is considered only when a transmission starts, while the overlay
                // is updated for both start and stop so it can clear the sender afterwards.
                if (active) context.ui.MaybePlayReceiveCue(netId, senderId);
                context.ui.TrackReceiveOverlay(netId, senderId, senderName, active);
            }
        }

        /// <summary>
        /// Handles a server close or error message on the control socket. If the join was never
        /// accepted, it can become a shard route refresh or a join retry, and otherwise the window
        /// leaves the network and shows the reason.
        /// </summary>
        private sealed class ControlCloseContext
        {
            public ControlMessageContext context;
            public string reason;

            public void HandleClose()
            {
                // Only a close that arrives before the join was accepted, with an endpoint
                // recorded, counts as a failed join attempt. Any other close skips this block and
                // leaves the network.
                if (!context.ui.controlJoinAccepted && context.ui.controlSocketEndpoint.Length > 0)
                {
                    // The endpoint is copied before controlSocketEndpoint is cleared, because the
                    // comparisons and calls below still need it.
                    string expectedEndpoint = context.ui.controlSocketEndpoint;
                    context.ui.pendingCloseStatus = "";
                    // The close is marked intentional and any queued close status is dropped
                    // before the socket is taken down, so the retry or route refresh below is what
                    // reports this failure.
                    context.ui.intentionalSocketClose = true;
                    context.ui.StopAudio(true, true);
                    StarWebSocket failedSocket = context.ui.socket;
                    // The socket field is cleared before disposal, so ControlSocketClosedContext
                    // fails its ReferenceEquals check for this socket and does nothing.
                    context.ui.socket = null;
                    context.ui.controlSocketEndpoint = "";
                    if (failedSocket != null) context.ui.DisposeSocketAsync(failedSocket, "Failed Control Socket Cleanup");
                    // A failed endpoint other than the configured backend means a dedicated shard
                    // join failed, so the route is looked up again instead of retrying the same
                    // endpoint.
                    if (!context.ui.SameEndpoint(expectedEndpoint, context.ui.config.BackendUrl))
                    {
                        CrashLog.Info("Dedicated shard join ended before ready. Type=" + context.type + " Guild=" + context.ui.currentGuildId + " Endpoint=" + expectedEndpoint + " Reason=" + reason);
                        context.ui.SetNetworkStatus("Dedicated shard join did not complete; checking route...", context.ui.warn);
                        context.ui.RefreshRouteAfterShardFailure(context.ui.currentGuildId, expectedEndpoint, reason);
                        return;
                    }
                    // On the backend endpoint a retry is scheduled if TryScheduleControlJoinRetry
                    // accepts it. If it declines, control falls through and the window leaves the
                    // network.
                    if (context.ui.TryScheduleControlJoinRetry(context.ui.currentGuildId, expectedEndpoint, context.type + ": " + reason))
                    {
                        context.ui.SetNetworkStatus("CynoVik join did not complete; retrying...", context.ui.warn);
                        return;
                    }
                }
                // The reason is kept in pendingCloseStatus and shown after LeaveNetwork, whose
                // "Disconnected." would cover it; the socket is detached by then, so no
                // socket-closed handler shows it.
                context.ui.pendingCloseStatus = reason;
                // A message of type "error" is shown in the danger color, and every other close
                // type is shown in warn.
                context.ui.pendingCloseColor = context.type == "error" ? context.ui.danger : context.ui.warn;
                context.ui.LeaveNetwork();
                context.ui.SetNetworkStatus(context.ui.pendingCloseStatus, context.ui.pendingCloseColor);
            }
        }

        /// <summary>
        /// Snapshot taken when an Org Link message arrives: the message type, the socket it came on
        /// and the window's connect generation at that moment. The Org Link contexts below compare
        /// these with the window's current values to drop stale work.
        /// </summary>
        private sealed class OrgLinkMessageContext
        {
            public string type;
            public CynoVikWpfWindow window;
            public StarWebSocket sourceSocket;
            public int generation;
        }

        private sealed class OrgLinkMessageErrorContext
        {
            public OrgLinkMessageContext context;
            public Exception ex;

            /// <summary>
            /// The status label may not exist, so the error is shown only when orgLinkStatusText is
            /// set, and otherwise it is silently dropped.
            /// </summary>
            public void ShowError()
            {
                if (context.window.orgLinkStatusText != null)
                {
                    context.window.orgLinkStatusText.Text = "Org Link message failed: " + ex.Message;
                    context.window.orgLinkStatusText.Foreground = ToBrush(context.window.danger);
                }
            }
        }

        private sealed class OrgLinkViewContext
        {
            public OrgLinkMessageContext context;
            public GuildView nextView;

            public void ApplyView()
            {
                // Each Org Link handler applies the same guards. For example, a message captured
                // at generation 4 that runs after a reconnect has raised orgLinkConnectGeneration
                // to 5 is ignored, as is one from a socket the window no longer holds.
                if (context.window.closing || context.generation != context.window.orgLinkConnectGeneration) return;
                if (!ReferenceEquals(context.window.orgLinkSocket, context.sourceSocket)) return;
                context.window.ApplyOrgLinkViewFromServer(nextView, context.type);

                if (context.type == "joined")
                {
                    // Voice is started only in response to a join, not on later view updates.
                    context.window.StartOrgLinkVoiceIfNeeded("joined");
                }
            }
        }

        /// <summary>
        /// Shows an Org Link view failure in the status label, if that label exists.
        /// </summary>
        private sealed class OrgLinkViewErrorContext
        {
            public OrgLinkViewContext viewContext;
            public OrgLinkMessageContext context;
            public Exception ex;

            public void ShowError()
            {
                if (context.window.orgLinkStatusText != null)
                {
                    context.window.orgLinkStatusText.Text = "Org Link view failed: " + ex.Message;
                    context.window.orgLinkStatusText.Foreground = ToBrush(context.window.danger);
                }
            }
        }

        /// <summary>
        /// The Org Link counterpart of ReceiveStateContext. It carries the linked guild's id and
        /// passes it to the guild-keyed overloads of the cue and overlay methods.
        /// </summary>
        private sealed class OrgLinkReceiveStateContext
        {
            public OrgLinkMessageContext context;
            public int netId;
            public string senderId;
            public string senderName;
            public bool active;
            public string guildId;

            public void Apply()
            {
                if (context.window.closing || context.generation != context.window.orgLinkConnectGeneration) return;
                if (!ReferenceEquals(context.window.orgLinkSocket, context.sourceSocket)) return;
                if (active) context.window.MaybePlayReceiveCue(guildId, netId, senderId);
                context.window.TrackReceiveOverlay(guildId, netId, senderId, senderName, active);
            }
        }

        /// <summary>
        /// Shows an ACARS alert that arrived over Org Link, but only while the capturing socket and
        /// generation are still current.
        /// </summary>
        private sealed class OrgLinkAcarsContext
        {
            public OrgLinkMessageContext context;
            public Dictionary<string, object> acarsMessage;

            public void ShowAlert()
            {
                if (context.window.closing || context.generation != context.window.orgLinkConnectGeneration) return;
                if (!ReferenceEquals(context.window.orgLinkSocket, context.sourceSocket)) return;
                context.window.ShowAcarsAlert(acarsMessage);
            }
        }

        private sealed class OrgLinkCloseContext
        {
            public OrgLinkMessageContext context;
            public string reason;

            /// <summary>
            /// The reason goes in the status label, in danger for "error" and warn otherwise,
            /// before LeaveOrgLink runs.
            /// </summary>
            public void HandleClose()
            {
                if (context.window.closing || context.generation != context.window.orgLinkConnectGeneration) return;
                if (!ReferenceEquals(context.window.orgLinkSocket, context.sourceSocket)) return;
                if (context.window.orgLinkStatusText != null)
                {
                    context.window.orgLinkStatusText.Text = "Org Link: " + reason;
                    context.window.orgLinkStatusText.Foreground = ToBrush(context.type == "error" ? context.window.danger : context.window.warn);
                }
                context.window.LeaveOrgLink(reason);
            }
        }

        /// <summary>
        /// Opens Org Link voice with blocking calls. It tries UDP first when
        /// ShouldUseOrgLinkUdpVoiceTransport allows it and falls back to a WebSocket voice
        /// connection, publishing the ready transport through PostToUi.
        /// </summary>
        private sealed class OrgLinkVoiceConnectContext
        {
            public string guildId;
            public string displayName;
            public string sessionToken;
            public string endpoint;
            public CynoVikWpfWindow window;

            public void Connect()
            {
                StarWebSocket voiceSocket = null;
                UdpVoiceTransport udpVoice = null;
                // The generation is captured once at the start. Every later posted callback
                // compares it and guildId with the window's current values, so a connect outlived
                // by a newer one, or by a switch to another guild, disposes its result instead of
                // installing it.
                int generation = window.orgLinkConnectGeneration;
                try
                {
                    if (window.ShouldUseOrgLinkUdpVoiceTransport())
                    {
                        try
                        {
                            udpVoice = window.ConnectOrgLinkUdpVoiceTransport(guildId, displayName);
                            UdpVoiceTransport readyUdp = udpVoice;
                            // Ownership passes to readyUdp and the posted callback. Clearing the
                            // local first keeps the outer catch from disposing a transport the
                            // callback may already have installed.
                            udpVoice = null;
                            window.PostToUi(() =>
                            {
                                if (window.closing || generation != window.orgLinkConnectGeneration || guildId != window.orgLinkGuildId)
                                {
                                    window.DisposeUdpVoiceTransportAsync(readyUdp);
                                    return;
                                }
                                window.orgLinkUdpVoiceTransport = readyUdp;
                                // orgLinkVoiceReady is an int flag, and every write to it in this
                                // file goes through Interlocked.Exchange.
                                Interlocked.Exchange(ref window.orgLinkVoiceReady, 1);
                                if (window.orgLinkStatusText != null)
                                {
                                    window.orgLinkStatusText.Text = "Org Link UDP active: " + (window.activeOrgLink == null ? window.orgLinkGuildId : window.activeOrgLink.ToString());
                                    window.orgLinkStatusText.Foreground = ToBrush(window.accent);
                                }
                            });
                            CrashLog.Info("Org Link UDP voice ready. Guild=" + guildId + " Endpoint=" + window.ActiveOrgLinkUdpVoiceEndpoint());
                            // Returning here skips the WebSocket path, and the finally block still
                            // clears the in-flight flag.
                            return;
                        }
                        catch (Exception udpEx)
                        {
                            // A partly created transport is disposed, ignoring errors, and
                            // execution continues with WebSocket voice instead of failing the
                            // whole connect.
                            if (udpVoice != null) { try { udpVoice.Dispose(); } catch { } udpVoice = null; }
                            CrashLog.Info("Org Link UDP voice failed; falling back to WebSocket voice. Guild=" + guildId + " Reason=" + udpEx.Message);
                        }
                    }

                    voiceSocket = new StarWebSocket();
                    // The handlers below capture this local rather than voiceSocket, which is set
                    // to null once ownership moves, so each handler keeps referring to the socket
                    // it was attached to.
                    StarWebSocket callback = voiceSocket;
                    callback.BinaryReceived += packet =>
                    {
                        // Binary voice packets are forwarded only while this connect's generation
                        // and guild are still the window's current ones.
                        if (generation == window.orgLinkConnectGeneration && guildId == window.orgLinkGuildId) window.OnSocketBinaryForGuild(guildId, packet, callback);
                    };
                    callback.TextReceived += message => window.OnOrgLinkVoiceSocketText(callback, generation, guildId, message);
                    callback.Closed += closeReason => window.OnOrgLinkVoiceSocketClosed(callback, generation, closeReason);
                    window.ConnectStarSocket(callback, endpoint, sessionToken);
                    // The Opus handshake is sent before the join. The join JSON is built by hand,
                    // so guildId and displayName pass through EscapeJson, and the join marks the
                    // session as voice mode for Org Link.
                    callback.SendTextBlocking(OpusAudioPacket.HandshakeJson());
                    callback.SendTextBlocking("{\"type\":\"join\",\"guildId\":\"" + EscapeJson(guildId) + "\",\"displayName\":\"" + EscapeJson(displayName) + "\",\"mode\":\"voice\",\"orgLink\":true}");
                    StarWebSocket ready = callback;
                    // As with UDP, the local is cleared once the socket belongs to the posted
                    // callback, so the catch block only disposes a socket that was never handed
                    // over.
                    voiceSocket = null;
                    window.PostToUi(() =>
                    {
                        if (window.closing || generation != window.orgLinkConnectGeneration || guildId != window.orgLinkGuildId)
                        {
                            window.DisposeSocketAsync(ready, "Stale Org Link Voice Socket Cleanup");
                            return;
                        }
                        window.orgLinkVoiceSocket = ready;
                        if (generation != window.orgLinkConnectGeneration || guildId != window.orgLinkGuildId) return;
                        if (window.orgLinkStatusText != null)
                        {
                            window.orgLinkStatusText.Text = "Org Link voice connecting: " + (window.activeOrgLink == null ? window.orgLinkGuildId : window.activeOrgLink.ToString());
                            window.orgLinkStatusText.Foreground = ToBrush(window.accent);
                        }
                    });
                }
                catch (Exception ex)
                {
                    // Only resources still held locally are disposed here, because anything
                    // already handed to a posted callback has had its local set to null.
                    if (voiceSocket != null) window.DisposeSocketAsync(voiceSocket, "Failed Org Link Voice Socket Cleanup");
                    if (udpVoice != null) window.DisposeUdpVoiceTransportAsync(udpVoice);
                    CrashLog.Write(ex);
                    window.PostToUi(() =>
                    {
                        if (generation != window.orgLinkConnectGeneration || guildId != window.orgLinkGuildId) return;
                        if (window.orgLinkStatusText != null)
                        {
                            window.orgLinkStatusText.Text = "Org Link voice failed: " + ex.Message;
                            window.orgLinkStatusText.Foreground = ToBrush(window.warn);
                        }
                    });
                }
                finally
                {
                    // The in-flight flag is reset on every exit, including the early UDP return
                    // and failures, so a later StartOrgLinkVoiceIfNeeded can begin a new connect.
                    Interlocked.Exchange(ref window.orgLinkVoiceConnectInFlight, 0);
                }
            }
        }

        /// <summary>
        /// Snapshot for messages on the Org Link voice socket. Unlike the main Org Link context, it
        /// also records the guild id, which handlers compare with orgLinkGuildId.
        /// </summary>
        private sealed class OrgLinkVoiceMessageContext
        {
            public CynoVikWpfWindow window;
            public StarWebSocket sourceSocket;
            public int generation;
            public string guildId;
        }

        private sealed class OrgLinkVoiceMessageType
        {
            public string type;
        }

        private sealed class OrgLinkVoiceCloseNotice
        {
            public OrgLinkVoiceMessageType messageType;
            public OrgLinkVoiceMessageContext context;
            public string reason;

            public void ShowReason()
            {
                // The notice is shown only if the window is open, the generation and guild still
                // match, and the voice socket is still the one the message came on.
                if (context.window.closing || context.generation != context.window.orgLinkConnectGeneration || context.guildId != context.window.orgLinkGuildId) return;
                if (!ReferenceEquals(context.window.orgLinkVoiceSocket, context.sourceSocket)) return;
                if (context.window.orgLinkStatusText != null)
                {
                    context.window.orgLinkStatusText.Text = reason;
                    context.window.orgLinkStatusText.Foreground = ToBrush(messageType.type == "error" ? context.window.danger : context.window.warn);
                }
            }
        }

        private sealed class OrgLinkUdpClosedContext
        {
            public CynoVikWpfWindow window;
            public UdpVoiceTransport closedTransport;
            public string reason;

            /// <summary>
            /// Only the transport the window currently holds is handled. Its field and the ready
            /// flag are cleared before disposal, and a voice reconnect is started only for an
            /// unintended close while the Org Link control socket is still open.
            /// </summary>
            public void HandleClosed()
            {
                if (!ReferenceEquals(window.orgLinkUdpVoiceTransport, closedTransport)) return;
                window.orgLinkUdpVoiceTransport = null;
                Interlocked.Exchange(ref window.orgLinkVoiceReady, 0);
                try { closedTransport.Dispose(); } catch { }
                if (!window.intentionalOrgLinkVoiceSocketClose && window.orgLinkSocket != null && window.orgLinkSocket.IsOpen)
                {
                    if (window.orgLinkStatusText != null)
                    {
                        window.orgLinkStatusText.Text = "Org Link UDP closed. Reconnecting...";
                        window.orgLinkStatusText.Foreground = ToBrush(window.warn);
                    }
                    window.StartOrgLinkVoiceIfNeeded("org link udp closed: " + reason);
                }
            }
        }

        private sealed class OrgLinkClosedContext
        {
            public CynoVikWpfWindow window;
            public StarWebSocket closedSocket;
            public string reason;

            public void HandleClosed()
            {
                // Detaching the socket first means repeated or late close callbacks for it fail
                // the reference check.
                if (!ReferenceEquals(window.orgLinkSocket, closedSocket)) return;
                window.orgLinkSocket = null;
                if (!window.intentionalOrgLinkSocketClose)
                {
                    // The reason is matched case-insensitively as a substring, with null treated
                    // as empty. A dedicated-shard handoff with an active link is re-routed instead
                    // of ending the link.
                    if ((reason ?? "").IndexOf("dedicated-shard-handoff", StringComparison.OrdinalIgnoreCase) >= 0 && window.activeOrgLink != null)
                    {
                        // The link info given to QueueOrgLinkRouteReconnect comes from
                        // CloneOrgLinkInfo and is taken before the voice teardown.
                        OrgLinkInfo oldLink = CloneOrgLinkInfo(window.activeOrgLink);
                        StarWebSocket oldVoice = window.orgLinkVoiceSocket;
                        UdpVoiceTransport oldUdp = window.orgLinkUdpVoiceTransport;
                        // The voice fields are cleared before the asynchronous disposal, so the
                        // voice-closed handlers fail their ReferenceEquals checks for these
                        // sockets and do not start a voice reconnect during the handoff.
                        window.orgLinkVoiceSocket = null;
                        window.orgLinkUdpVoiceTransport = null;
                        Interlocked.Exchange(ref window.orgLinkVoiceReady, 0);
                        if (oldVoice != null) window.DisposeSocketAsync(oldVoice, "Org Link Voice Socket Route Handoff Cleanup");
                        if (oldUdp != null) window.DisposeUdpVoiceTransportAsync(oldUdp);
                        if (window.orgLinkStatusText != null)
                        {
                            window.orgLinkStatusText.Text = "Dedicated shard is active. Re-routing Org Link...";
                            window.orgLinkStatusText.Foreground = ToBrush(window.warn);
                        }
                        window.QueueOrgLinkRouteReconnect(oldLink, reason);
                    }
                    else
                    {
                        if (window.orgLinkStatusText != null)
                        {
                            window.orgLinkStatusText.Text = "Org Link closed: " + reason;
                            window.orgLinkStatusText.Foreground = ToBrush(window.warn);
                        }
                        // Any unintended close other than a handoff ends the Org Link with the
                        // reason shown.
                        window.LeaveOrgLink(reason);
                    }
                }
            }
        }

        private sealed class OrgLinkVoiceClosedContext
        {
            public CynoVikWpfWindow window;
            public StarWebSocket closedSocket;
            public int generation;
            public string reason;

            /// <summary>
            /// Stale generations and replaced sockets are ignored. Otherwise the socket and ready
            /// flag are cleared, and voice is reconnected only if the close was not intentional and
            /// the Org Link control socket is still open.
            /// </summary>
            public void HandleClosed()
            {
                if (generation != window.orgLinkConnectGeneration) return;
                if (!ReferenceEquals(window.orgLinkVoiceSocket, closedSocket)) return;
                window.orgLinkVoiceSocket = null;
                Interlocked.Exchange(ref window.orgLinkVoiceReady, 0);
                if (!window.intentionalOrgLinkVoiceSocketClose && window.orgLinkSocket != null && window.orgLinkSocket.IsOpen)
                {
                    if (window.orgLinkStatusText != null)
                    {
                        window.orgLinkStatusText.Text = "Org Link voice closed. Reconnecting...";
                        window.orgLinkStatusText.Foreground = ToBrush(window.warn);
                    }
                    window.StartOrgLinkVoiceIfNeeded("voice closed: " + reason);
                }
            }
        }

        /// <summary>
        /// Holds the message type that NetworkCloseNotice reads to pick the status color.
        /// </summary>
        private sealed class NetworkMessageType
        {
            public string type;
        }

        private sealed class NetworkCloseNotice
        {
            public NetworkMessageType messageType;
            public string reason;
            public CynoVikWpfWindow window;

            public void Apply()
            {
                // The reason is shown in danger for "error" and in warn otherwise, then audio is
                // stopped with the arguments true and false.
                window.SetNetworkStatus(reason, messageType.type == "error" ? window.danger : window.warn);
                window.StopAudio(true, false);
            }
        }

        /// <summary>
        /// Plays one chirp sound as a preview, on a player of its own that is disposed afterwards.
        /// </summary>
        private sealed class ChirpPreviewContext
        {
            public int outputDevice;
            public int previewVolume;
            public string previewPath;
            public bool previewOutbound;
            public CynoVikWpfWindow window;

            public void Play()
            {
                WaveOutPlayer previewPlayer = null;
                try
                {
                    previewPlayer = new WaveOutPlayer();
                    // previewOutbound chooses the transmit chirp or the receive click, and both
                    // play on both output channels.
                    previewPlayer.Start(outputDevice, 60);
                    if (previewOutbound) previewPlayer.PlayTransmitChirp(previewVolume, ChannelOutputMode.Both, previewPath);
                    else previewPlayer.PlayReceiveClick(previewVolume, ChannelOutputMode.Both, previewPath);
                    // The calling thread is blocked for 3.5 seconds so playback can finish before
                    // the player is disposed in finally.
                    Thread.Sleep(3500);
                }
                catch (Exception ex)
                {
                    CrashLog.Write(ex);
                    window.PostToUi(() => window.SetNetworkStatus("Chirp preview failed: " + ex.Message, window.warn));
                }
                finally
                {
                    if (previewPlayer != null) { try { previewPlayer.Dispose(); } catch { } }
                    // chirpPreviewActive is reset on success and on failure, so another preview
                    // can start.
                    Interlocked.Exchange(ref window.chirpPreviewActive, 0);
                }
            }
        }

        private sealed class AudioOverlayContext
        {
            public string resolvedGuildId;
            public CynoVikWpfWindow window;
            public int netId;
            public string senderId;

            /// <summary>
            /// Refreshes the receive overlay for a sender whose audio has arrived, using the guild
            /// id resolved for that audio.
            /// </summary>
            public void Touch()
            {
                window.TouchReceiveOverlayFromAudio(resolvedGuildId, netId, senderId);
            }
        }

        private sealed class ControlSocketClosedContext
        {
            public CynoVikWpfWindow window;
            public StarWebSocket closedSocket;
            public string reason;

            /// <summary>
            /// Only the socket the window currently holds is handled.
            /// </summary>
            public void HandleClosed()
            {
                if (!ReferenceEquals(window.socket, closedSocket)) return;
                // When no control endpoint was recorded, the active voice endpoint is used as the
                // endpoint that closed.
                string closedEndpoint = window.controlSocketEndpoint.Length > 0 ? window.controlSocketEndpoint : window.ActiveVoiceEndpoint();
                window.controlSocketEndpoint = "";
                window.StopAudio(true, true);
                window.socket = null;
                // A status queued by ControlCloseContext takes precedence and is shown once, then
                // cleared.
                if (window.pendingCloseStatus.Length > 0)
                {
                    window.SetNetworkStatus(window.pendingCloseStatus, window.pendingCloseColor);
                    window.pendingCloseStatus = "";
                }
                else if (!window.intentionalSocketClose)
                {
                    bool handoffClosed = reason.IndexOf("dedicated-shard-handoff", StringComparison.OrdinalIgnoreCase) >= 0;
                    // A handoff close while the shard bypass is active reconnects while staying on
                    // shared routing. A handoff without the bypass clears the transient shard
                    // state and re-routes.
                    if (handoffClosed && window.CurrentShardBypassActive())
                    {
                        window.SetNetworkStatus("Dedicated shard announced recovery. Staying on shared routing while it is verified...", window.warn);
                        window.ConnectNetworkSocket(true);
                        return;
                    }
                    if (handoffClosed) window.ClearShardRouteTransientState("central dedicated shard handoff");
                    // The plain "Socket closed." reason is replaced with a friendlier message,
                    // while any other reason is shown as given, in the muted color.
                    window.SetNetworkStatus(handoffClosed ? "Dedicated shard is active. Re-routing connection..." : reason == "Socket closed." ? "Network socket closed unexpectedly. Checking CynoVik route..." : reason, window.muted);
                    // A join retry is tried only for a pre-join close of the backend endpoint that
                    // was not a handoff. Every other case, or a declined retry, refreshes the
                    // route.
                    if (!window.controlJoinAccepted && !handoffClosed && window.SameEndpoint(closedEndpoint, window.config.BackendUrl) && window.TryScheduleControlJoinRetry(window.currentGuildId, closedEndpoint, "control socket closed before join: " + reason)) return;
                    window.RefreshRouteAfterControlClose(window.currentGuildId, closedEndpoint, reason);
                }
            }
        }

        private sealed class VoiceSocketClosedContext
        {
            public CynoVikWpfWindow window;
            public StarWebSocket closedSocket;
            public string reason;

            /// <summary>
            /// A voice WebSocket close stops audio with the arguments false and false, leaving the
            /// control socket alone. An unintended close queues audio recovery with the reason.
            /// </summary>
            public void HandleClosed()
            {
                if (!ReferenceEquals(window.voiceSocket, closedSocket)) return;
                window.voiceSocket = null;
                window.StopAudio(false, false);
                if (!window.intentionalVoiceSocketClose)
                {
                    window.SetNetworkStatus(reason == "Socket closed." ? "Voice link closed unexpectedly. Control panel is still connected." : "Voice link closed: " + reason, window.warn);
                    window.QueueAudioRecovery("voice socket closed: " + reason);
                }
            }
        }

        private sealed class UdpVoiceClosedContext
        {
            public CynoVikWpfWindow window;
            public UdpVoiceTransport closedTransport;
            public string reason;

            public void HandleClosed()
            {
                if (!ReferenceEquals(window.udpVoiceTransport, closedTransport)) return;
                // The time of the UDP failure is stored as UTC ticks with an atomic 64-bit
                // exchange before the transport is detached and disposed.
                Interlocked.Exchange(ref window.lastUdpVoiceFailureTicks, DateTime.UtcNow.Ticks);
                window.udpVoiceTransport = null;
                window.StopAudio(false, false);
                try { closedTransport.Dispose(); } catch { }
                if (!window.intentionalVoiceSocketClose)
                {
                    window.SetNetworkStatus(reason == "Socket closed." ? "UDP voice link closed unexpectedly. Control panel is still connected." : "UDP voice link closed: " + reason, window.warn);
                    window.QueueAudioRecovery("udp voice transport closed: " + reason);
                }
            }
        }

        /// <summary>
        /// Schedules one control join retry for a guild.
        /// </summary>
        private sealed class ControlJoinRetryContext
        {
            public CynoVikWpfWindow window;
            public string guildId;

            public void WaitAndReconnect()
            {
                // The delay blocks the calling thread for ControlJoinRetryDelayMs, and the
                // reconnect itself is posted through PostToUi.
                Thread.Sleep(CynoVikWpfWindow.ControlJoinRetryDelayMs);
                window.PostToUi(Reconnect);
            }

            public void Reconnect()
            {
                // The retry is dropped if the window is closing, the user has switched to another
                // guild, or a control socket is already open.
                if (window.closing || guildId != window.currentGuildId) return;
                if (window.socket != null && window.socket.IsOpen) return;
                window.ConnectNetworkSocket(true);
            }
        }

        /// <summary>
        /// Waits a fixed 1000 ms on the calling thread, then posts a dedicated shard route retry.
        /// The attempt number is passed on unchanged, so RetryDedicatedShardRoute does the
        /// counting.
        /// </summary>
        private sealed class ShardRouteRetryContext
        {
            public string normalized;
            public CynoVikWpfWindow window;
            public string guildId;
            public int attempt;

            public void WaitAndContinue()
            {
                Thread.Sleep(1000);
                window.PostToUi(Retry);
            }

            private void Retry()
            {
                window.RetryDedicatedShardRoute(guildId, normalized, attempt);
            }
        }
    }
}
