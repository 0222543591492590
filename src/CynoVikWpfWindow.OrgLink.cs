using System;
using System.Windows;

namespace CynoVik.Client
{
    // Org Link: joining a partner org's net (issue 12). Members the window's start reaches are
    // safe while the area has nothing to act on; the rest throw until the area is written.
    internal sealed partial class CynoVikWpfWindow : Window
    {
        private bool IsOrgLinkGuild(string guildId)
        {
            return !string.IsNullOrEmpty(guildId) && guildId == orgLinkGuildId;
        }

        private void UpdateOrgLinkPanel()
        {
            if (orgLinkStatusText == null) return;
            throw new NotImplementedException("Org Link panel (issue 12)");
        }

        private void PopulateOrgLinkCombo() { throw new NotImplementedException("Org Link panel (issue 12)"); }
        private static OrgLinkInfo CloneOrgLinkInfo(OrgLinkInfo source) { throw new NotImplementedException("Org Link (issue 12)"); }
        private void QueueOrgLinkRouteReconnect(OrgLinkInfo link, string reason) { throw new NotImplementedException("Org Link (issue 12)"); }
        private static string CleanConduitServerUrl(string value, string fallbackBase, string path) { throw new NotImplementedException("Org Link (issue 12)"); }
        private string BuildOrgLinkJoinJson(OrgLinkInfo link) { throw new NotImplementedException("Org Link (issue 12)"); }
    }
}
