using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace CynoVik.Client
{
    // Org Link: joining a partner org's one net beside the joined network. The radio console's
    // Org Link box lists the partner links found for the joined guild (ConnectOrgLinks); Join
    // connects the link's control socket (ConnectOrgLinkSocket), whose joined view starts its
    // voice (StartOrgLinkVoiceIfNeeded); Leave is LeaveOrgLink.
    internal sealed partial class CynoVikWpfWindow : Window
    {
        private ComboBox orgLinkCombo;
        private Button orgLinkJoinButton, orgLinkLeaveButton;

        private bool IsOrgLinkGuild(string guildId)
        {
            return !string.IsNullOrEmpty(guildId) && guildId == orgLinkGuildId;
        }

        /// <summary>
        /// Enables the box's controls for the current state. Discovery runs once per joined
        /// network (a fresh join clears orgLinkDiscoveryAttempted) and never while a link is up,
        /// because it shares the link's generation counter.
        /// </summary>
        private void UpdateOrgLinkPanel()
        {
            if (orgLinkStatusText == null) return;
            bool joined = IsNetworkLive();
            bool linked = activeOrgLink != null;
            if (joined && !linked && !orgLinkDiscoveryAttempted)
            {
                orgLinkDiscoveryAttempted = true;
                SetStatusText(orgLinkStatusText, "Looking for partner Org Links...", muted);
                ConnectOrgLinks("network joined");
            }
            orgLinkCombo.IsEnabled = !linked && orgLinkCombo.Items.Count > 0;
            orgLinkJoinButton.IsEnabled = joined && !linked && orgLinkCombo.SelectedItem is OrgLinkInfo;
            orgLinkLeaveButton.IsEnabled = linked;
        }

        /// <summary>
        /// Lists availableOrgLinks; the link chosen before stays chosen while it is still offered.
        /// </summary>
        private void PopulateOrgLinkCombo()
        {
            if (orgLinkCombo == null) return;
            OrgLinkInfo chosen = orgLinkCombo.SelectedItem as OrgLinkInfo;
            orgLinkCombo.Items.Clear();
            int keep = 0;
            foreach (OrgLinkInfo link in availableOrgLinks)
            {
                if (chosen != null && link.GuildId == chosen.GuildId && link.NetId == chosen.NetId) keep = orgLinkCombo.Items.Count;
                orgLinkCombo.Items.Add(link);
            }
            orgLinkCombo.SelectedIndex = orgLinkCombo.Items.Count > 0 ? keep : -1;
            if (activeOrgLink == null) SetStatusText(orgLinkStatusText, availableOrgLinks.Count == 0 ? "No partner Org Links for this network." : "Partner Org Links available: " + availableOrgLinks.Count, muted);
        }

        /// <summary>
        /// Joins a partner org's net: a link already up is left first, then the control socket
        /// connects to the link's control endpoint.
        /// </summary>
        private void JoinOrgLink(OrgLinkInfo link, string reason)
        {
            if (closing || link == null) return;
            // Leaving starts no discovery here: the connect below would make it stale.
            bool discoveryAttempted = orgLinkDiscoveryAttempted;
            orgLinkDiscoveryAttempted = true;
            if (activeOrgLink != null || orgLinkSocket != null) LeaveOrgLink("org link switch: " + reason);
            orgLinkDiscoveryAttempted = discoveryAttempted;
            activeOrgLink = CloneOrgLinkInfo(link);
            // LeaveOrgLink raised these; closes of the new link's sockets are unexpected again.
            intentionalOrgLinkSocketClose = false;
            intentionalOrgLinkVoiceSocketClose = false;
            SetStatusText(orgLinkStatusText, "Org Link connecting: " + activeOrgLink, accent);
            CrashLog.Info("Org Link join. Guild=" + link.GuildId + " Net=" + link.NetId + " Reason=" + reason);
            ConnectOrgLinkSocket(activeOrgLink);
            UpdateOrgLinkPanel();
        }

        private static OrgLinkInfo CloneOrgLinkInfo(OrgLinkInfo source)
        {
            return source == null ? null : source.Clone();
        }

        /// <summary>
        /// After a dedicated-shard handoff the partner's links are fetched again and the same link
        /// is joined on the route they now name; a link no longer offered is left. A leave or join
        /// meanwhile wins.
        /// </summary>
        private void QueueOrgLinkRouteReconnect(OrgLinkInfo link, string reason)
        {
            int generation = orgLinkConnectGeneration;
            ThreadPool.QueueUserWorkItem(delegate
            {
                OrgLinkInfo next = null;
                string error = "";
                try
                {
                    foreach (OrgLinkInfo offered in api.GetOrgLinks().OrgLinks)
                    {
                        if (offered.GuildId == link.GuildId && (next == null || offered.NetId == link.NetId)) next = offered;
                    }
                }
                catch (Exception ex) { error = ex.Message; }
                PostToUi(delegate
                {
                    if (closing || generation != orgLinkConnectGeneration) return;
                    CrashLog.Info("Org Link route refresh. Guild=" + link.GuildId + " Found=" + (next != null) + " Reason=" + reason);
                    if (next != null)
                    {
                        JoinOrgLink(next, "route handoff");
                        return;
                    }
                    LeaveOrgLink("route refresh: " + reason);
                    SetStatusText(orgLinkStatusText, error.Length > 0 ? "Org Link re-route failed: " + error : "Org Link is no longer offered: " + link, warn);
                });
            });
        }

        /// <summary>
        /// Blank or a path means the fallback base; a bare host gets https; path is added once.
        /// </summary>
        private static string CleanConduitServerUrl(string value, string fallbackBase, string path)
        {
            string url = (value ?? "").Trim().TrimEnd('/');
            if (url.Length == 0 || url.StartsWith("/")) url = NormalizeBackendUrl(fallbackBase, false) + url;
            else if (url.IndexOf("://", StringComparison.Ordinal) < 0) url = "https://" + url;
            path = (path ?? "").Trim('/');
            if (path.Length > 0 && !url.EndsWith("/" + path, StringComparison.OrdinalIgnoreCase)) url += "/" + path;
            return url;
        }

        /// <summary>
        /// The control join on the host guild, marked orgLink and naming the link's net.
        /// </summary>
        private string BuildOrgLinkJoinJson(OrgLinkInfo link)
        {
            string displayName = ClientConfig.CleanDisplayName(config.DisplayName, "Operator");
            return "{\"type\":\"join\",\"guildId\":\"" + EscapeJson(link.GuildId) + "\",\"displayName\":\"" + EscapeJson(displayName) + "\",\"mode\":\"control\",\"orgLink\":true,\"netId\":" + link.NetId + ",\"netUid\":\"" + EscapeJson(link.NetUid) + "\"}";
        }
    }
}
