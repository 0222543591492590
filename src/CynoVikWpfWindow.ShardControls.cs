using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Color = System.Drawing.Color;

namespace CynoVik.Client
{
    // The Shard Controls tab: API keys, listener service keys, URI links and the shard's
    // configuration (issue 10). Members the window's start reaches are safe while the area has
    // nothing to act on; the rest throw until the area is written.
    internal sealed partial class CynoVikWpfWindow : Window
    {
        private static readonly string[] ServiceKeyScopeOrder = { "listen:voice" };

        private FrameworkElement BuildShardControlsContent()
        {
            return new Grid();
        }

        private void SetShardControlsTabVisible(bool visible)
        {
            if (shardControlsTabButton == null) return;
            shardControlsTabButton.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            if (!visible && activeTab == "shard-controls") ShowRadioTab();
        }

        private void SelectShardControlsSection(string sectionId) { throw new NotImplementedException("shard controls (issue 10)"); }
        private void RequestShardConfigRefresh(string reason) { throw new NotImplementedException("shard controls (issue 10)"); }
        private void SaveShardFeatureSettings() { throw new NotImplementedException("shard controls (issue 10)"); }
        private void SetApiKeyStatus(string message, Color color) { throw new NotImplementedException("shard API keys (issue 10)"); }
        private void ShowApiKeySecret(string secret) { throw new NotImplementedException("shard API keys (issue 10)"); }
        private void HideApiKeySecret(string message) { throw new NotImplementedException("shard API keys (issue 10)"); }
        private string[] SelectedApiKeyScopes() { throw new NotImplementedException("shard API keys (issue 10)"); }
        private static List<string> StringListFromArray(object[] items) { throw new NotImplementedException("shard API keys (issue 10)"); }
        private static string ShortDate(string isoValue) { throw new NotImplementedException("shard API keys (issue 10)"); }
        private void SetServiceKeyStatus(string message, Color color) { throw new NotImplementedException("shard listeners (issue 10)"); }
        private string[] SelectedServiceKeyScopes() { throw new NotImplementedException("shard listeners (issue 10)"); }
        private static List<string> ParseCsvList(string value) { throw new NotImplementedException("shard listeners (issue 10)"); }
        private Border BuildServiceKeyRow(Dictionary<string, object> key) { throw new NotImplementedException("shard listeners (issue 10)"); }
        private void RenderServiceKeyCreated(Dictionary<string, object> message) { throw new NotImplementedException("shard listeners (issue 10)"); }
        private void CopyServiceKeySecret() { throw new NotImplementedException("shard listeners (issue 10)"); }
        private static string ScopeLabel(string scope) { throw new NotImplementedException("shard listeners (issue 10)"); }
        private static bool DefaultScopeChecked(string scope) { throw new NotImplementedException("shard listeners (issue 10)"); }
        private void RenderUriLinkList(Dictionary<string, object> message) { throw new NotImplementedException("shard URI links (issue 10)"); }
        private void RenderUriLinkCreated(Dictionary<string, object> message) { throw new NotImplementedException("shard URI links (issue 10)"); }
        private void CreateUriLinkFromPanel() { throw new NotImplementedException("shard URI links (issue 10)"); }
        private void CopyUriLaunchUrl() { throw new NotImplementedException("shard URI links (issue 10)"); }
        private void RevokeUriLink(string linkId) { throw new NotImplementedException("shard URI links (issue 10)"); }
    }
}
