/*
 * Routes the client's socket traffic: JSON control text from the main server socket, the Org Link
 * socket and the voice sockets, plus binary audio frames. Text is parsed on the socket thread, and
 * each UI action is posted with PostToUi through a small context object that holds the values
 * parsed from the message. Org Link handlers drop traffic from older sockets by checking the
 * closing flag, orgLinkConnectGeneration and which socket object sent it. Incoming views are
 * compared through a canonical signature string to decide what must be rebuilt. Audio packets go
 * to the receive mixer under a guild.net.sender stream key, with volume taken from per-net and
 * per-user settings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Threading;
using System.Timers;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Windows.Media;
using NAudio.CoreAudioApi;
using Concentus.Enums;
using Concentus.Structs;

namespace CynoVik.Client
{
    sealed partial class CynoVikWpfWindow : System.Windows.Window
    {
        /// <summary>
        /// Handles text from the main control socket by switching on the "type" field; a type that
        /// matches no branch is ignored. Everything before each PostToUi runs on the socket thread.
        /// </summary>
        private void OnSocketText(string textMessage)
        {
            Dictionary<string, object> message;
            string type;
            // If the text is not valid JSON, the parse error is shown to the user and nothing else
            // runs.
            try { message = JsonUtil.Object(textMessage); type = JsonUtil.GetString(message, "type"); }
            catch (Exception ex) { PostToUi(() => ExceptionUi.ShowControlParseFailed(ex)); return; }
            // Bundles the window, type and parsed message so the UI-thread callbacks get all three
            // in one object.
            ControlMessageContext context = new ControlMessageContext { ui = this, type = type, message = message };

            // Both types carry a full view under "view"; only "joined" is also read for the
            // current user.
            if (type == "joined" || type == "config")
            {
                GuildView nextView;
                // If the view fails to parse, the error and the message type are shown, and no
                // part of the view is applied.
                try { nextView = ParseGuildView(JsonUtil.AsObject(JsonUtil.GetValue(message, "view"))); }
                catch (Exception ex) { PostToUi(() => ExceptionUi.ShowServerViewParseFailed(ex, type)); return; }
                if (type == "joined")
                {
                    Dictionary<string, object> user = JsonUtil.AsObject(JsonUtil.GetValue(message, "user"));
                    string uid = JsonUtil.GetString(user, "id");
                    // An empty id leaves the previous currentUserId in place. The assignment
                    // happens before the view is posted, so ApplyView already sees the new id.
                    if (uid.Length > 0) currentUserId = uid;
                }
                // ApplyView runs later on the UI thread with the fully parsed view.
                PostToUi(new ControlViewContext { context = context, nextView = nextView }.ApplyView);
            }
            else if (type == "admin.state")
            {
                Dictionary<string, object> state = JsonUtil.AsObject(JsonUtil.GetValue(message, "state"));
                // Only the "state" sub-object goes to the admin renderer; the admin branches below
                // pass on the whole message.
                PostToUi(() => QueueAdminStateRender(state));
            }
            else if (type == "admin.apiKeys")
            {
                Dictionary<string, object> keyMessage = message;
                PostToUi(() => RenderApiKeyList(keyMessage));
            }
            else if (type == "admin.apiKeyCreated")
            {
                Dictionary<string, object> createdMessage = message;
                PostToUi(() => RenderApiKeyCreated(createdMessage));
            }
            else if (type == "admin.serviceKeys")
            {
                Dictionary<string, object> keyMessage = message;
                PostToUi(() => RenderServiceKeyList(keyMessage));
            }
            else if (type == "admin.serviceKeyCreated")
            {
                Dictionary<string, object> createdMessage = message;
                PostToUi(() => RenderServiceKeyCreated(createdMessage));
            }
            else if (type == "admin.uriLinks")
            {
                Dictionary<string, object> uriMessage = message;
                PostToUi(() => RenderUriLinkList(uriMessage));
            }
            else if (type == "admin.uriLinkCreated")
            {
                Dictionary<string, object> createdUriMessage = message;
                PostToUi(() => RenderUriLinkCreated(createdUriMessage));
            }
            else if (type == "admin.acars.sent")
            {
                int routed = JsonUtil.GetInt(message, "routed");
                // The number of recipients the server reports is shown as a status message.
                PostToUi(new AcarsRoutedContext { context = context, routed = routed }.ShowStatus);
            }
            else if (type == "acars.alert")
            {
                PostToUi(() => ShowAcarsAlert(message));
            }
            else if (type == "admin.error" || type == "warning")
            {
                // The text comes from "message" for both admin.error and warning.
                string warning = JsonUtil.GetString(message, "message");
                // An empty text is replaced with a fixed notice, so the warning is never blank.
                if (warning.Length == 0) warning = "CynoVik received a non-fatal shard warning.";
                PostToUi(new WarningContext { context = context, warningMessage = warning }.ShowWarning);
            }
            else if (type == "ptt.state")
            {
                // Each push-to-talk transition names the net, the sender and whether the carrier
                // is now on or off; Apply updates the receive indicators on the UI thread.
                int netId = JsonUtil.GetInt(message, "netId");
                string senderId = JsonUtil.GetString(message, "senderId");
                string senderName = JsonUtil.GetString(message, "name");
                bool active = JsonUtil.GetBool(message, "active");
                PostToUi(new ReceiveStateContext { context = context, netId = netId, senderId = senderId, senderName = senderName, active = active }.Apply);
            }
            else if (type == "disconnect" || type == "error")
            {
                // An error puts its text in "message" and a disconnect puts it in "reason". The
                // fallback text below is chosen by the same type.
                string reason = type == "error" ? JsonUtil.GetString(message, "message") : JsonUtil.GetString(message, "reason");
                if (reason.Length == 0) reason = type == "error" ? "Voice connection rejected by server." : "Disconnected from CynoVik.";
                PostToUi(new ControlCloseContext { context = context, reason = reason }.HandleClose);
            }
        }

        /// <summary>
        /// Org Link control socket handler. The generation and the socket are stamped by the
        /// connect code, so messages from a replaced or earlier connection can be told apart.
        /// </summary>
        private void OnOrgLinkSocketText(StarWebSocket sourceSocket, int generation, string textMessage)
        {
            // Drops the message while the window is closing, or when a newer Org Link connect has
            // bumped the generation.
            if (closing || generation != orgLinkConnectGeneration) return;
            // Even within one generation, only the socket currently stored in orgLinkSocket is
            // listened to.
            if (!ReferenceEquals(orgLinkSocket, sourceSocket)) return;
            Dictionary<string, object> message;
            string type;
            try
            {
                message = JsonUtil.Object(textMessage);
                type = JsonUtil.GetString(message, "type");
            }
            catch (Exception ex) { PostToUi(() => CrashLog.Write(ex)); return; }
            OrgLinkMessageContext context = new OrgLinkMessageContext { window = this, sourceSocket = sourceSocket, generation = generation, type = type };

            if (type == "joined" || type == "config")
            {
                GuildView nextView;
                try { nextView = ParseGuildView(JsonUtil.AsObject(JsonUtil.GetValue(message, "view"))); }
                catch (Exception ex) { PostToUi(() => CrashLog.Write(ex)); return; }
                // The user is read for both joined and config here, and it overwrites the same
                // currentUserId used by the main socket.
                Dictionary<string, object> user = JsonUtil.AsObject(JsonUtil.GetValue(message, "user"));
                string uid = JsonUtil.GetString(user, "id");
                if (uid.Length > 0) currentUserId = uid;
                PostToUi(new OrgLinkViewContext { context = context, nextView = nextView }.ApplyView);
            }
            else if (type == "ptt.state")
            {
                int netId = JsonUtil.GetInt(message, "netId");
                string senderId = JsonUtil.GetString(message, "senderId");
                string senderName = JsonUtil.GetString(message, "name");
                bool active = JsonUtil.GetBool(message, "active");
                // Captures the Org Link guild at parse time, so Apply tags the transmission with
                // the guild that was current when the message arrived.
                string guildId = orgLinkGuildId;
                PostToUi(new OrgLinkReceiveStateContext { context = context, netId = netId, senderId = senderId, senderName = senderName, active = active, guildId = guildId }.Apply);
            }
            else if (type == "acars.alert")
            {
                // The raw message goes to ShowAlert, which runs on the UI thread.
                PostToUi(new OrgLinkAcarsContext { context = context, acarsMessage = message }.ShowAlert);
            }
            else if (type == "disconnect" || type == "error")
            {
                string reason = type == "error" ? JsonUtil.GetString(message, "message") : JsonUtil.GetString(message, "reason");
                if (reason.Length == 0) reason = type == "error" ? "Org Link rejected by server." : "Org Link disconnected.";
                PostToUi(new OrgLinkCloseContext { context = context, reason = reason }.HandleClose);
            }
        }

        /// <summary>
        /// Stores a server view for the Org Link session after cutting it down to one net, then
        /// re-renders. Returns whether the view's signature differs from the stored one.
        /// </summary>
        private bool ApplyOrgLinkViewFromServer(GuildView nextView, string type)
        {
            if (nextView == null) return false;
            // The stored orgLinkView was restricted when it was applied, so both signatures
            // compare restricted views.
            string oldSignature = GuildViewSignature(orgLinkView);
            RestrictOrgLinkView(nextView);
            // After RestrictOrgLinkView, Nets holds either zero or one entry; it is stamped as
            // owned by the host guild and as not reassignable.
            foreach (NetInfo net in nextView.Nets)
            {
                if (net == null) continue;
                net.OwnerGuildId = nextView.GuildId;
                net.OwnerGuildName = nextView.GuildName;
                net.OrgLink = true;
                net.ReadOnlyAssignment = true;
            }
            orgLinkView = nextView;
            orgLinkGuildId = nextView.GuildId;
            orgLinkVoiceEndpoint = NormalizeVoiceEndpoint(nextView);
            orgLinkUdpVoiceEndpoint = NormalizeUdpVoiceEndpoint(nextView);
            // Keeps the session descriptor in step with the view. Net identity is copied only when
            // a net survived the restriction.
            if (activeOrgLink != null)
            {
                activeOrgLink.GuildId = nextView.GuildId;
                activeOrgLink.GuildName = nextView.GuildName;
                activeOrgLink.VoiceEndpoint = orgLinkVoiceEndpoint;
                activeOrgLink.UdpVoiceEndpoint = orgLinkUdpVoiceEndpoint;
                if (nextView.Nets.Count > 0)
                {
                    activeOrgLink.NetId = nextView.Nets[0].Id;
                    activeOrgLink.NetUid = nextView.Nets[0].Uid;
                    activeOrgLink.NetName = nextView.Nets[0].Name;
                }
            }
            string newSignature = GuildViewSignature(nextView);
            bool changed = !string.Equals(oldSignature, newSignature, StringComparison.Ordinal);
            // The logged endpoint falls back to the backend URL when empty, the same fallback
            // StartOrgLinkVoiceIfNeeded uses.
            CrashLog.Info("Org Link view received. Type=" + type + " Guild=" + orgLinkGuildId + " VoiceEndpoint=" + (orgLinkVoiceEndpoint.Length > 0 ? orgLinkVoiceEndpoint : config.BackendUrl) + " Changed=" + changed);
            RenderChannels();
            UpdateOrgLinkPanel();
            // Thin clients mirror the Org Link net too — its active transmitter,
            // carrier state and membership are exactly what a mobile pilot needs to see.
            PublishMobileRemoteSnapshot();
            return changed;
        }

        /// <summary>
        /// Picks the single net an Org Link guest may use, removes all others, and clears admin
        /// options. Selection order: match by Uid (case-insensitive), then by Id, then the first
        /// net flagged OrgLink, then the first Assigned net, then the first net of any kind.
        /// </summary>
        private void RestrictOrgLinkView(GuildView view)
        {
            if (view == null) return;
            // The active session's own net wins over what the server view names; a NetId of zero
            // or less counts as unset.
            int singleNetId = activeOrgLink != null && activeOrgLink.NetId > 0 ? activeOrgLink.NetId : 0;
            string singleNetUid = activeOrgLink == null ? "" : (activeOrgLink.NetUid ?? "");
            if (view.OrgLink != null)
            {
                // Falls back to the view's OrgLink hint for each part separately. For example, an
                // active session with NetId 0 and Uid "" plus a hint with NetId 7 gives
                // singleNetId 7.
                if (singleNetId <= 0 && view.OrgLink.NetId > 0) singleNetId = view.OrgLink.NetId;
                if (string.IsNullOrEmpty(singleNetUid)) singleNetUid = view.OrgLink.NetUid ?? "";
            }

            NetInfo selected = null;
            foreach (NetInfo net in view.Nets)
            {
                if (net == null) continue;
                // A Uid match is tried first and across all nets before any Id match is
                // considered.
                if (!string.IsNullOrEmpty(singleNetUid) && string.Equals(net.Uid ?? "", singleNetUid, StringComparison.OrdinalIgnoreCase))
                {
                    selected = net;
                    break;
                }
            }
            if (selected == null && singleNetId > 0)
            {
                foreach (NetInfo net in view.Nets)
                {
                    if (net != null && net.Id == singleNetId)
                    {
                        selected = net;
                        break;
                    }
                }
            }
            if (selected == null)
            {
                foreach (NetInfo net in view.Nets)
                {
                    if (net != null && net.OrgLink)
                    {
                        selected = net;
                        break;
                    }
                }
            }
            if (selected == null)
            {
                foreach (NetInfo net in view.Nets)
                {
                    if (net != null && net.Assigned)
                    {
                        selected = net;
                        break;
                    }
                }
            }
            // The last resort takes index 0 even if it is unassigned or null; a null here leaves
            // selected null, and the method returns with no nets.
            if (selected == null && view.Nets.Count > 0) selected = view.Nets[0];

            // Org Link is a one-Net guest session. Do not expose relay/admin
            // customization or internal channel/member detail from shards.
            view.IsAdmin = false;
            view.IsFullAdmin = false;
            // Empties the role options offered to the guest.
            view.RoleOptions.Clear();
            // Creates session info when the server sent none, so the fields below can always be
            // set.
            if (view.OrgLink == null) view.OrgLink = new OrgLinkSessionInfo();
            view.OrgLink.Active = true;
            view.OrgLink.HostGuildId = view.GuildId;
            view.OrgLink.Restricted = true;
            // The list is cleared only after selection; the chosen net is still held in selected
            // and is added back at the end.
            view.Nets.Clear();
            // With no usable net the view keeps an empty Nets list, but OrgLink is still marked
            // active and restricted.
            if (selected == null) return;
            selected.OwnerGuildId = view.GuildId;
            selected.OwnerGuildName = view.GuildName;
            selected.Assigned = true;
            // Transmit and receive are granted whatever flags the server sent for this net.
            selected.CanTransmit = true;
            selected.CanReceive = true;
            selected.OrgLink = true;
            selected.ReadOnlyAssignment = true;
            // Clears relay targets, so the selected net relays to no other nets in the guest view.
            selected.RelayTargetNetIds.Clear();
            view.OrgLink.NetId = selected.Id;
            view.OrgLink.NetUid = selected.Uid ?? "";
            // Missing Uid and Name are replaced with "" and "Org Link", so the session info never
            // holds null for them.
            view.OrgLink.NetName = selected.Name ?? "Org Link";
            view.Nets.Add(selected);
        }

        /// <summary>
        /// Starts a background connect for Org Link voice when the control socket is open, a guild
        /// is known, no UDP transport or voice websocket is already open, and audio output and the
        /// mixer exist. Any condition not met makes it return silently.
        /// </summary>
        private void StartOrgLinkVoiceIfNeeded(string reason)
        {
            if (closing || orgLinkSocket == null || !orgLinkSocket.IsOpen || string.IsNullOrEmpty(orgLinkGuildId)) return;
            if ((orgLinkUdpVoiceTransport != null && orgLinkUdpVoiceTransport.IsOpen) || (orgLinkVoiceSocket != null && orgLinkVoiceSocket.IsOpen)) return;
            if (output == null || receiveMixer == null) return;
            // Only one connect attempt can run at a time. The flag goes from 0 to 1 here, and the
            // connect resets it to 0 when it finishes.
            if (Interlocked.CompareExchange(ref orgLinkVoiceConnectInFlight, 1, 0) != 0) return;
            // Marks voice as not ready; OnOrgLinkVoiceSocketText sets it to 1 when voice.ready or
            // joined arrives.
            Interlocked.Exchange(ref orgLinkVoiceReady, 0);
            string guildId = orgLinkGuildId;
            // Guild, name, token and endpoint are copied into the worker's context here. The
            // connect thread then works with these values even if the fields change meanwhile.
            string displayName = ClientConfig.CleanDisplayName(config.DisplayName, "Operator");
            string sessionToken = config.SessionToken;
            string endpoint = orgLinkVoiceEndpoint.Length > 0 ? orgLinkVoiceEndpoint : config.BackendUrl;
            Thread worker = new Thread(new OrgLinkVoiceConnectContext { guildId = guildId, displayName = displayName, sessionToken = sessionToken, endpoint = endpoint, window = this }.Connect);
            // A background thread does not keep the process alive if the window closes during a
            // slow connect.
            worker.IsBackground = true;
            worker.Name = "CynoVik Org Link Voice Connect";
            worker.Start();
            CrashLog.Info("Org Link voice connect queued. Guild=" + guildId + " Endpoint=" + endpoint + " Reason=" + reason);
        }

        /// <summary>
        /// Text handler for the Org Link voice websocket. It also checks that the guild is still
        /// the one the connect was made for.
        /// </summary>
        private void OnOrgLinkVoiceSocketText(StarWebSocket sourceSocket, int generation, string guildId, string textMessage)
        {
            if (closing || generation != orgLinkConnectGeneration || guildId != orgLinkGuildId) return;
            if (!ReferenceEquals(orgLinkVoiceSocket, sourceSocket)) return;
            try
            {
                Dictionary<string, object> message = JsonUtil.Object(textMessage);
                string type = JsonUtil.GetString(message, "type");
                // Either type counts as the voice link being ready.
                if (type == "voice.ready" || type == "joined")
                {
                    Interlocked.Exchange(ref orgLinkVoiceReady, 1);
                    CrashLog.Info("Org Link voice ready. Guild=" + orgLinkGuildId + " Type=" + type);
                    PostToUi(delegate()
                    {
                        // The status label may not exist yet, so it is updated only when present.
                        if (orgLinkStatusText != null)
                        {
                            orgLinkStatusText.Text = "Org Link active: " + (activeOrgLink == null ? orgLinkGuildId : activeOrgLink.ToString());
                            orgLinkStatusText.Foreground = ToBrush(accent);
                        }
                    });
                    // Returns so the error branch below is not evaluated for a ready message.
                    return;
                }
                // A server error or disconnect clears readiness and tears down the Org Link
                // session on the UI thread.
                if (type == "error" || type == "disconnect")
                {
                    Interlocked.Exchange(ref orgLinkVoiceReady, 0);
                    string reason = type == "error" ? JsonUtil.GetString(message, "message") : JsonUtil.GetString(message, "reason");
                    if (reason.Length == 0) reason = "Org Link voice link closed by server.";
                    CrashLog.Info("Org Link voice message received. Type=" + type + " Reason=" + reason);
                    PostToUi(() =>
                    {
                        if (orgLinkStatusText != null)
                        {
                            orgLinkStatusText.Text = "Org Link inactive: " + reason;
                            orgLinkStatusText.Foreground = ToBrush(warn);
                        }
                        // LeaveOrgLink runs after the status text is set, inside the same UI
                        // callback.
                        LeaveOrgLink(reason);
                    });
                }
            }
            catch (Exception ex) { CrashLog.Write(ex); }
        }

        /// <summary>
        /// The checks run inside the posted callback, so they see the fields as they are when the
        /// UI thread gets to it. A transport that has already been replaced is ignored.
        /// </summary>
        private void OnOrgLinkUdpVoiceTransportClosed(UdpVoiceTransport closedTransport, string reason)
        {
            PostToUi(() =>
            {
                if (closing) return;
                if (!ReferenceEquals(orgLinkUdpVoiceTransport, closedTransport)) return;
                Interlocked.Exchange(ref orgLinkVoiceReady, 0);
                CrashLog.Info("Org Link voice link transport closed. Reason=" + reason);
                // If the control socket is still up, the voice link is reconnected. Otherwise the
                // panel shows the voice as inactive.
                if (orgLinkSocket != null && orgLinkSocket.IsOpen) StartOrgLinkVoiceIfNeeded("transport closed");
                else
                {
                    if (orgLinkStatusText != null)
                    {
                        orgLinkStatusText.Text = "Org Link voice inactive: " + reason;
                        orgLinkStatusText.Foreground = ToBrush(warn);
                    }
                    UpdateOrgLinkPanel();
                }
            });
        }

        /// <summary>
        /// Ignores closes from a socket that has since been replaced; otherwise
        /// OrgLinkClosedContext does the teardown.
        /// </summary>
        private void OnOrgLinkSocketClosed(StarWebSocket closedSocket, string reason)
        {
            PostToUi(() =>
            {
                if (closing) return;
                if (!ReferenceEquals(orgLinkSocket, closedSocket)) return;
                CrashLog.Info("Org Link websocket closed. Reason=" + reason);
                new OrgLinkClosedContext { window = this, closedSocket = closedSocket, reason = reason }.HandleClosed();
            });
        }

        /// <summary>
        /// Unlike the UDP close handler, this leaves the status text alone when the control socket
        /// is gone.
        /// </summary>
        private void OnOrgLinkVoiceSocketClosed(StarWebSocket closedSocket, int generation, string reason)
        {
            PostToUi(() =>
            {
                if (closing) return;
                if (generation != orgLinkConnectGeneration) return;
                if (!ReferenceEquals(orgLinkVoiceSocket, closedSocket)) return;
                Interlocked.Exchange(ref orgLinkVoiceReady, 0);
                CrashLog.Info("Org Link voice websocket closed. Reason=" + reason);
                if (orgLinkSocket != null && orgLinkSocket.IsOpen) StartOrgLinkVoiceIfNeeded("websocket closed");
            });
        }

        /// <summary>
        /// Applies a main-server view and rebuilds only the parts that changed. Returns true when
        /// the signature, the admin flags or the theme access changed, or when the view is for a
        /// join.
        /// </summary>
        private bool ApplyNetworkViewFromServer(GuildView nextView, string type)
        {
            if (nextView == null) return false;
            GuildView previousView = currentView;
            // Shard-plane metadata (shards list + endpoint-bearing assignment)
            // only rides on per-user views; the websocket broadcast view is the
            // same for every member. Carry it forward instead of wiping it on
            // each roster/net update, so other people's UDP endpoints survive.
            PreserveShardMetadata(previousView, nextView);
            // Both signatures are taken after PreserveShardMetadata, so whatever it carries into
            // nextView is part of the comparison.
            string oldSignature = GuildViewSignature(previousView);
            string newSignature = GuildViewSignature(nextView);
            bool isJoinedView = string.Equals(type, "joined", StringComparison.OrdinalIgnoreCase);
            bool changed = !string.Equals(oldSignature, newSignature, StringComparison.Ordinal);
            // A first view (no previous one) counts as an admin change and a theme-access change,
            // so tabs and theme are set up on the first view.
            bool adminChanged = previousView == null || previousView.IsAdmin != nextView.IsAdmin || previousView.IsFullAdmin != nextView.IsFullAdmin;
            bool customThemeAccessChanged = previousView == null || previousView.CanCustomizeTheme != nextView.CanCustomizeTheme;
            currentView = nextView;
            currentVoiceEndpoint = NormalizeVoiceEndpoint(nextView);
            // ResolveUdpVoiceEndpoint keeps the previous UDP endpoint when this view carries none.
            currentUdpVoiceEndpoint = ResolveUdpVoiceEndpoint(nextView, currentUdpVoiceEndpoint, type);
            CrashLog.Info("Network view received. Type=" + type + " Guild=" + currentView.GuildId + " VoiceEndpoint=" + (currentVoiceEndpoint.Length > 0 ? currentVoiceEndpoint : config.BackendUrl) + " UdpVoiceEndpoint=" + currentUdpVoiceEndpoint + " Changed=" + changed);
            if (adminChanged || changed) { ConfigureAdminTab(); ConfigureShardControlsTab(); }
            RefreshCustomThemeAccess();
            // The theme is reapplied on every joined view even when nothing else changed.
            bool mustReapplyTheme = isJoinedView || customThemeAccessChanged;
            if (mustReapplyTheme) ReapplyCurrentTheme(false);
            // Channels are rebuilt only when the signature changed or the theme was reapplied.
            if (mustReapplyTheme || changed) RenderChannels();
            UpdatePriorityAudioState();
            UpdateNetManagementComboFromCurrentView();
            UpdateShardFeatureAdminPanel(false);
            // Net assignments are pushed over UDP on every view, whether or not the signature
            // changed.
            SyncUdpVoiceAssignments();
            // Thin clients mirror the net too (active transmitter, carrier state)
            // and have no other channel for those view updates.
            PublishMobileRemoteSnapshot();
            MaybeUpgradeVoiceToUdp("network view " + type);
            // A join starts a fresh session, so the Org Link discovery state and list are reset
            // and the combo is rebuilt empty.
            if (isJoinedView)
            {
                orgLinkDiscoveryAttempted = false;
                availableOrgLinks = new List<OrgLinkInfo>();
                PopulateOrgLinkCombo();
                UpdateOrgLinkPanel();
            }
            // Example: a config view with the same signature, the same admin flags and the same
            // theme access returns false; a joined view always returns true.
            return changed || mustReapplyTheme || adminChanged || customThemeAccessChanged;
        }

        /// <summary>
        /// Sends the current assigned net ids over the UDP transport when it is open. Errors are
        /// logged, not thrown, so a failed send cannot break view handling.
        /// </summary>
        private void SyncUdpVoiceAssignments()
        {
            try
            {
                // Reads the field once, so the open check and the send use the same transport
                // object.
                UdpVoiceTransport transport = udpVoiceTransport;
                if (transport != null && transport.IsOpen) transport.SendNetSync(AssignedNetIdsForUdpJoin());
            }
            catch (Exception ex) { CrashLog.Write(ex); }
        }

        /// <summary>
        /// Chooses the UDP endpoint for a new view. A non-empty endpoint in the view wins; an empty
        /// one keeps the previous endpoint, in normalized form. For example, with previous "udp-a"
        /// and an empty view, the result is normalized "udp-a".
        /// </summary>
        private string ResolveUdpVoiceEndpoint(GuildView nextView, string previousEndpoint, string reason)
        {
            string normalized = NormalizeUdpVoiceEndpoint(nextView);
            string oldEndpoint = NormalizeBackendUrl(previousEndpoint, false);
            if (normalized.Length == 0 && oldEndpoint.Length > 0)
            {
                CrashLog.Info("Preserving UDP voice endpoint across view update. Guild=" + currentGuildId + " Previous=" + oldEndpoint + " Reason=" + reason);
                return oldEndpoint;
            }
            return normalized;
        }

        /// <summary>
        /// Builds a canonical text form of a view so that two views can be compared with a plain
        /// string compare. Nets, relay ids and members are sorted first, so an order change from
        /// the server does not count as a change.
        /// </summary>
        private static string GuildViewSignature(GuildView view)
        {
            // A null view gives "", and any real view's signature contains separators, so null
            // versus non-null always compares as changed.
            if (view == null) return "";
            StringBuilder sb = new StringBuilder();
            // Header: identity, endpoints, shard fields, three capability switches and the access
            // flags, with booleans written as 1 or 0.
            sb.Append(view.GuildId ?? "").Append('|').Append(view.GuildName ?? "").Append('|').Append(view.VoiceEndpoint ?? "").Append('|').Append(view.UdpVoiceEndpoint ?? "").Append('|').Append(view.ShardName ?? "").Append('|').Append(view.ShardHostingMode ?? "").Append('|').Append(ShardCapabilityEnabled(view, "ownerApiKeys") ? "1" : "0").Append('|').Append(ShardCapabilityEnabled(view, "serviceListeners") ? "1" : "0").Append('|').Append(ShardCapabilityEnabled(view, "uriLinks") ? "1" : "0").Append('|').Append(view.ShardActive ? "1" : "0").Append('|').Append(view.OperationOpen ? "1" : "0").Append('|').Append(view.IsAdmin ? "1" : "0").Append('|').Append(view.IsFullAdmin ? "1" : "0").Append('|').Append(view.CanCustomizeTheme ? "1" : "0");
            // Sorts a copy, so the view's own Nets order is left untouched; a null list counts as
            // empty.
            List<NetInfo> nets = new List<NetInfo>(view.Nets ?? new List<NetInfo>());
            nets.Sort(delegate(NetInfo left, NetInfo right)
            {
                // A null entry sorts as id 0 and is skipped when the text is written.
                return (left == null ? 0 : left.Id).CompareTo(right == null ? 0 : right.Id);
            });
            foreach (NetInfo net in nets)
            {
                if (net == null) continue;
                // One "N:" line per net with its name and flags, followed by its sorted relay ids,
                // each ending in a comma.
                sb.Append("\nN:").Append(net.Id).Append('|').Append(net.Name ?? "").Append('|').Append(net.Assigned ? "1" : "0").Append('|').Append(net.CanTransmit ? "1" : "0").Append('|').Append(net.CanReceive ? "1" : "0").Append('|').Append(net.IsPublicNet ? "1" : "0").Append('|').Append(net.IsGlobalAlert ? "1" : "0").Append('|').Append(net.ShardOnly ? "1" : "0").Append('|');
                List<int> relays = new List<int>(net.RelayTargetNetIds ?? new List<int>());
                relays.Sort();
                foreach (int relayId in relays) sb.Append(relayId).Append(',');
                List<ChannelMember> mems = new List<ChannelMember>(net.Members ?? new List<ChannelMember>());
                mems.Sort(delegate(ChannelMember left, ChannelMember right)
                {
                    // Members are ordered by "UserId|Name" with an ordinal compare; a null member
                    // sorts as "|" and is skipped below.
                    return string.Compare((left == null ? "" : left.UserId) + "|" + (left == null ? "" : left.Name), (right == null ? "" : right.UserId) + "|" + (right == null ? "" : right.Name), StringComparison.Ordinal);
                });
                foreach (ChannelMember mem in mems)
                {
                    if (mem == null) continue;
                    // Each member line repeats the net id, so equal members in different nets give
                    // different lines.
                    sb.Append("\nM:").Append(net.Id).Append('|').Append(mem.UserId ?? "").Append('|').Append(mem.Name ?? "");
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Handles text on the main voice socket. Only error and disconnect act; other text types
        /// are parsed and dropped.
        /// </summary>
        private void OnVoiceSocketText(string textMessage)
        {
            // Voice listener is intentionally minimal. Normal audio rides binary frames.
            try
            {
                Dictionary<string, object> message = JsonUtil.Object(textMessage);
                string type = JsonUtil.GetString(message, "type");
                if (type == "error" || type == "disconnect")
                {
                    string reason = type == "error" ? JsonUtil.GetString(message, "message") : JsonUtil.GetString(message, "reason");
                    if (reason.Length == 0) reason = "Voice link closed by server.";
                    CrashLog.Info("Voice socket control message received. Type=" + type + " Reason=" + reason);
                    // The close notice is applied on the UI thread with the message type and
                    // reason.
                    PostToUi(new NetworkCloseNotice { messageType = new NetworkMessageType { type = type }, reason = reason, window = this }.Apply);
                }
            }
            catch (Exception ex) { CrashLog.Write(ex); }
        }

        /// <summary>
        /// Main voice socket audio: it uses the current guild and acknowledges over the same
        /// voiceSocket.
        /// </summary>
        private void OnSocketBinary(byte[] packet)
        {
            OnSocketBinaryForGuild(currentGuildId, packet, voiceSocket);
        }

        /// <summary>
        /// Feeds one server audio frame into the mixer. Frames are dropped when the envelope check
        /// fails or when there is no output device or mixer yet. Both are read once into locals, so
        /// a concurrent teardown cannot null them mid-call.
        /// </summary>
        private void OnSocketBinaryForGuild(string guildId, byte[] packet, StarWebSocket ackSocket)
        {
            try
            {
                WaveOutPlayer localOutput = output;
                ReceiveAudioMixer localMixer = receiveMixer;
                if (!OpusAudioPacket.IsServerEnvelope(packet) || localOutput == null || localMixer == null) return;
                // The counter is shared across socket threads, so it is incremented atomically;
                // the first packet gives 1.
                long receivedSoFar = System.Threading.Interlocked.Increment(ref receivedAudioPackets);
                System.Threading.Interlocked.Exchange(ref lastReceiveTicks, DateTime.UtcNow.Ticks);
                // The first byte is the net id, so net ids here range from 0 to 255.
                int netId = packet[0];
                string senderId = SenderIdFromPacket(packet);
                string streamGuild = string.IsNullOrEmpty(guildId) ? currentGuildId : guildId;
                // Logs the 1st packet and every 500th after it, to keep logging light.
                if (receivedSoFar == 1 || receivedSoFar % 500L == 0L) CrashLog.Info("Audio packet received. Received=" + receivedSoFar + " Guild=" + streamGuild + " NetId=" + netId + " Sender=" + senderId + " PacketBytes=" + packet.Length);
                // The mixer stream key is guild.net.sender, for example "g1.3.u42", so each talker
                // on each net mixes separately.
                string stream = streamGuild + "." + netId + "." + senderId;
                int effectiveVolume = EffectiveReceiveVolume(streamGuild, netId, senderId);
                bool mixEnabled = localMixer.EnqueuePacket(stream, packet, effectiveVolume, config.OutputModeForNet(streamGuild, netId));
                // Attenuation and the receive overlay are touched only when the mixer accepted the
                // packet at a volume above zero.
                if (mixEnabled && effectiveVolume > 0)
                {
                    TouchDiscordAttenuationReceive();
                    TouchReceiveOverlayFromAudioThrottled(streamGuild, netId, senderId);
                }
                // Acknowledges the 1st and every 250th packet, and only when the mixer accepted
                // it, on the socket the audio came from.
                if ((receivedSoFar == 1 || receivedSoFar % 250L == 0L) && mixEnabled) SendAudioReceiveAck(ackSocket, netId, senderId, receivedSoFar, true);
            }
            catch (Exception ex) { CrashLog.Write(ex); }
        }

        private void SendAudioReceiveAck(int netId, string senderId, long received, bool queued)
        {
            SendAudioReceiveAck(voiceSocket, netId, senderId, received, queued);
        }

        /// <summary>
        /// Builds the ack JSON by hand. senderId goes through EscapeJson, and queued is sent as the
        /// number 1 or 0.
        /// </summary>
        private void SendAudioReceiveAck(StarWebSocket ackSocket, int netId, string senderId, long received, bool queued)
        {
            try
            {
                StarWebSocket localSocket = ackSocket;
                // A null or closed socket drops the ack silently.
                if (localSocket == null || !localSocket.IsOpen) return;
                localSocket.SendText("{\"type\":\"audio.recv\",\"netId\":" + netId + ",\"senderId\":\"" + EscapeJson(senderId) + "\",\"received\":" + received + ",\"queued\":" + (queued ? "1" : "0") + "}");
            }
            catch (Exception ex) { CrashLog.Write(ex); }
        }

        private void MaybePlayReceiveCue(int netId, string senderId)
        {
            MaybePlayReceiveCue(currentGuildId, netId, senderId);
        }

        /// <summary>
        /// Plays the inbound cue for a stream unless output is missing, the cue volume is zero, or
        /// the sender is muted. Also no cue is played while the stream keeps calling within 700 ms
        /// of its previous call.
        /// </summary>
        private void MaybePlayReceiveCue(string guildId, int netId, string senderId)
        {
            WaveOutPlayer localOutput = output;
            if (localOutput == null || netId <= 0 || string.IsNullOrEmpty(senderId)) return;
            if (config.RadioCueVolume <= 0) return;
            string streamGuild = string.IsNullOrEmpty(guildId) ? currentGuildId : guildId;
            if (config.UserMuted(streamGuild, senderId)) return;
            string key = streamGuild + "." + netId + "." + senderId;
            DateTime now = DateTime.UtcNow;
            lock (receiveCueLock)
            {
                DateTime last;
                // A suppressed call still refreshes the timestamp. Calls at 0, 500 and 1000 ms
                // therefore play one cue, at 0, because each gap is only 500 ms.
                if (receiveCueByStream.TryGetValue(key, out last) && (now - last).TotalMilliseconds < 700) 
                {
                    receiveCueByStream[key] = now;
                    return;
                }
                receiveCueByStream[key] = now;
            }
            // Scales the stream's receive volume by the cue percentage. For example, 150 × 50 /
            // 100 gives a cue volume of 75.
            int cueVolume = EffectiveReceiveVolume(streamGuild, netId, senderId) * config.RadioCueVolume / 100;
            localOutput.PlayReceiveClick(cueVolume, config.OutputModeForNet(streamGuild, netId), ChirpSoundLibrary.ResolveInboundPath(config.InboundCueSoundForNet(streamGuild, netId)));
        }

        private int EffectiveReceiveVolume(int netId, string senderId)
        {
            return EffectiveReceiveVolume(currentGuildId, netId, senderId);
        }

        /// <summary>
        /// Combines the net and user volume percentages for one sender. A muted sender gives 0, and
        /// no sender means a user factor of 100. Example: net 150 and user 200 give 300, which is
        /// clamped to 200.
        /// </summary>
        private int EffectiveReceiveVolume(string guildId, int netId, string senderId)
        {
            string streamGuild = string.IsNullOrEmpty(guildId) ? currentGuildId : guildId;
            if (!string.IsNullOrEmpty(senderId) && config.UserMuted(streamGuild, senderId)) return 0;
            int netVolume = config.VolumeForNet(streamGuild, netId);
            int userVolume = string.IsNullOrEmpty(senderId) ? 100 : config.VolumeForUser(streamGuild, senderId);
            return Math.Max(0, Math.Min(200, netVolume * userVolume / 100));
        }

        /// <summary>
        /// The outbound chirp uses only the net volume and the outbound cue percentage; per-user
        /// volume plays no part. The guild comes from the net itself.
        /// </summary>
        private void PlayOutboundCue(NetInfo net)
        {
            WaveOutPlayer localOutput = output;
            if (localOutput == null || net == null || net.Id <= 0) return;
            if (config.OutboundRadioCueVolume <= 0) return;
            string guildId = GuildIdForNet(net);
            int cueVolume = config.VolumeForNet(guildId, net.Id) * config.OutboundRadioCueVolume / 100;
            localOutput.PlayTransmitChirp(cueVolume, config.OutputModeForNet(guildId, net.Id), ChirpSoundLibrary.ResolveOutboundPath(config.OutboundRadioCueSound));
        }

        /// <summary>
        /// Builds a small themed play button for previewing a cue sound and returns it without a
        /// click handler or parent.
        /// </summary>
        private System.Windows.Controls.Button ChirpPreviewButton(string tooltip)
        {
            System.Windows.Controls.Button preview = new System.Windows.Controls.Button();
            preview.Content = "▶";
            preview.Width = 34;
            preview.Height = 30;
            preview.Margin = new System.Windows.Thickness(0);
            preview.Padding = new System.Windows.Thickness(0);
            preview.Background = ButtonSecondaryBrush();
            preview.Foreground = ToBrush(text);
            preview.BorderBrush = ToBrush(border);
            preview.BorderThickness = new System.Windows.Thickness(1);
            preview.FontFamily = new System.Windows.Media.FontFamily("Segoe UI Symbol");
            preview.FontSize = 12;
            preview.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            preview.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center;
            preview.VerticalContentAlignment = System.Windows.VerticalAlignment.Center;
            preview.ToolTip = tooltip;
            preview.Tag = "secondary";
            preview.Content = "▶";
            ApplyButtonGlow(preview, false);
            return preview;
        }
    }
}
