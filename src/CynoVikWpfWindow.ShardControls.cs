/*
 * Builds the window's shard controls tab and sends the admin requests behind it: owner API keys,
 * listener service keys, URI launch links and shard feature settings. BuildShardControlsContent
 * lays out a navigation column and a scrolling host, and SelectShardControlsSection swaps the
 * chosen section's panel into that host and asks the shard for that section's list. Requests go
 * out as JSON text over the shared control socket, each guarded by the current view's admin state,
 * shard readiness, capability flags and an open socket. Replies come back through the Render
 * methods, which rebuild the lists, show a newly created secret in a collapsed host and set the
 * section's status line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Color = System.Drawing.Color;

namespace CynoVik.Client
{
    // The Shard Controls tab: API keys, listener service keys, URI links and the shard's
    // configuration, over the control socket (README, protocol notes: keys and launch links,
    // shard configuration).
    internal sealed partial class CynoVikWpfWindow : Window
    {
        // Owner API keys let the owner's bots and tools monitor the network and pre-assign
        // channels; service keys always listen to voice and may do the same.
        private static readonly string[] ApiKeyScopeOrder = { "read:network", "assign:nets" };
        /// <summary>
        /// SelectedServiceKeyScopes indexes serviceKeyScopeChecks by every entry here, so that
        /// dictionary needs a checkbox for each of these scopes.
        /// </summary>
        private static readonly string[] ServiceKeyScopeOrder = { "listen:voice", "read:network", "assign:nets" };
        /// <summary>
        /// Keyed by the raw scope string; ScopeLabel falls back to the raw scope for any scope
        /// missing from this table.
        /// </summary>
        private static readonly Dictionary<string, string> ScopeLabels = new Dictionary<string, string>
        {
            { "listen:voice", "Listen to voice (listen:voice)" },
            { "read:network", "Read nets, operators and transmissions (read:network)" },
            { "assign:nets", "Assign operators to nets (assign:nets)" }
        };

        /// <summary>
        /// The content of this host is replaced on each section switch, so only one section panel
        /// is in the visual tree at a time.
        /// </summary>
        private ContentControl shardControlsSectionHost;
        private TextBlock apiKeyStatusText;
        private Border apiKeySecretHost;
        private TextBox apiKeySecretBox;
        /// <summary>
        /// Filled while the API panel is built, one checkbox per entry of ApiKeyScopeOrder;
        /// SelectedApiKeyScopes throws KeyNotFoundException if it runs before that.
        /// </summary>
        private readonly Dictionary<string, CheckBox> apiKeyScopeChecks = new Dictionary<string, CheckBox>();

        private FrameworkElement BuildShardControlsContent()
        {
            var root = new Grid { Margin = new Thickness(0, 10, 0, 0) };
            // Column 0 holds the section navigation at a fixed 230 pixels; column 1 takes the
            // remaining width.
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(230) });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var nav = new StackPanel { Orientation = Orientation.Vertical, Margin = new Thickness(0, 0, 12, 0) };
            nav.Children.Add(SectionTitleL("ShardControls"));
            root.Children.Add(nav);
            shardControlsSectionHost = new ContentControl();
            var scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = shardControlsSectionHost
            };
            Grid.SetColumn(scroll, 1);
            root.Children.Add(scroll);

            // The builder receives the nav stack and this window, so each AddSection call can put
            // a button into the nav column and record the panel under its id (the first argument)
            // for SelectShardControlsSection to look up.
            var sections = new ShardControlsSectionBuilder { navStack = nav, window = this };
            sections.AddSection("api", "ShardApi", BuildShardApiSectionPanel());
            sections.AddSection("listeners", "Listeners", BuildShardListenersSectionPanel());
            sections.AddSection("uri", "UriControls", BuildShardUriSectionPanel());
            StackPanel configPanel = BuildShardConfigSectionPanel();
            // The configuration panel is also kept as shardFeatureAdminPanel, so other code can
            // reach it directly, not only through the section lookup.
            shardFeatureAdminPanel = configPanel;
            sections.AddSection("config", "Configuration", configPanel);
            return root;
        }

        /// <summary>
        /// The owner API key panel, laid out like the listener panel: name, permissions, expiry,
        /// create, the one-time secret and the list of existing keys.
        /// </summary>
        private StackPanel BuildShardApiSectionPanel()
        {
            var panel = new StackPanel { Orientation = Orientation.Vertical, Margin = new Thickness(0, 8, 12, 0) };
            panel.Children.Add(SectionTitleL("AdvancedApiIntegration"));
            panel.Children.Add(ParagraphL("AdvancedApiHelp"));
            panel.Children.Add(SectionSubTitleL("CreateNewKey"));
            panel.Children.Add(FieldLabelL("KeyName"));
            apiKeyNameBox = TextField("", 360);
            panel.Children.Add(apiKeyNameBox);
            panel.Children.Add(FieldLabelL("Permissions"));
            foreach (var scope in ApiKeyScopeOrder)
            {
                // Only read:network starts checked (see DefaultScopeChecked), so a new key can
                // read by default and must opt into assign:nets.
                var check = Check(ScopeLabel(scope), DefaultScopeChecked(scope));
                check.Margin = new Thickness(0, 2, 0, 2);
                apiKeyScopeChecks[scope] = check;
                panel.Children.Add(check);
            }
            panel.Children.Add(FieldLabelL("ExpiresInDays"));
            // The expiry box starts at 365 days.
            apiKeyExpiryBox = TextField("365", 120);
            panel.Children.Add(apiKeyExpiryBox);
            createApiKeyButton = UiButtonL("CreateApiKey", true);
            createApiKeyButton.HorizontalAlignment = HorizontalAlignment.Left;
            createApiKeyButton.Margin = new Thickness(0, 10, 0, 8);
            createApiKeyButton.Click += (_, __) => CreateApiKeyFromPanel();
            panel.Children.Add(createApiKeyButton);

            apiKeySecretBox = TextField("", 520);
            apiKeySecretHost = OneTimeSecretHost(LocalizedText("ApiKeyShownOnce", warn, 12, true), apiKeySecretBox);
            var copyButton = UiButtonL("CopyKey", false);
            copyButton.HorizontalAlignment = HorizontalAlignment.Left;
            // The lambda reads apiKeySecretBox.Text when clicked, not when built, so it copies
            // whichever secret is showing at that moment; an empty box copies nothing.
            copyButton.Click += (_, __) => CopyToClipboard(apiKeySecretBox.Text, "API key copied to the clipboard.", SetApiKeyStatus);
            ((StackPanel)apiKeySecretHost.Child).Children.Add(copyButton);
            panel.Children.Add(apiKeySecretHost);

            panel.Children.Add(SectionSubTitleL("ExistingKeys"));
            apiKeyStatusText = Text("", muted, 12, false);
            apiKeyStatusText.TextWrapping = TextWrapping.Wrap;
            panel.Children.Add(apiKeyStatusText);
            apiKeyListStack = new StackPanel { Orientation = Orientation.Vertical, Margin = new Thickness(0, 6, 0, 0) };
            panel.Children.Add(apiKeyListStack);
            return panel;
        }

        /// <summary>
        /// A box, hidden until a secret is shown, with the warning and the read-only secret.
        /// </summary>
        private Border OneTimeSecretHost(TextBlock warning, TextBox secretBox)
        {
            Border host = BorderBox(panelStrong, warn, 1);
            host.Margin = new Thickness(0, 4, 0, 12);
            // Starts collapsed; ShowApiKeySecret makes it visible and HideApiKeySecret collapses
            // it again and empties the box.
            host.Visibility = Visibility.Collapsed;
            var stack = new StackPanel { Orientation = Orientation.Vertical, Margin = new Thickness(10, 8, 10, 8) };
            warning.TextWrapping = TextWrapping.Wrap;
            stack.Children.Add(warning);
            // Read-only keeps the secret selectable and copyable while stopping edits that would
            // change what the copy button sends.
            secretBox.IsReadOnly = true;
            secretBox.Margin = new Thickness(0, 6, 0, 6);
            stack.Children.Add(secretBox);
            host.Child = stack;
            return host;
        }

        /// <summary>
        /// Shows the tab to full admins of a guild with a shard; what each section may do follows
        /// the shard's capabilities.
        /// </summary>
        private void ConfigureShardControlsTab()
        {
            // A null view counts as not allowed, so the tab is hidden until a view exists in which
            // the user is a full admin and a shard is present.
            SetShardControlsTabVisible(currentView != null && currentView.IsFullAdmin && currentView.ShardPresent);
        }

        private void SetShardControlsTabVisible(bool visible)
        {
            if (shardControlsTabButton == null) return;
            shardControlsTabButton.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            // Hiding the tab while it is the active one would leave a hidden page on screen, so
            // the window switches to the radio tab.
            if (!visible && activeTab == "shard-controls") ShowRadioTab();
        }

        /// <summary>
        /// Shows the section's panel, marks its nav button and asks the shard for what it lists.
        /// </summary>
        private void SelectShardControlsSection(string sectionId)
        {
            Border sectionPanel;
            // An id that was never registered with AddSection is ignored, leaving the current
            // section and host content unchanged.
            if (!shardControlsSectionPanels.TryGetValue(sectionId, out sectionPanel)) return;
            activeShardControlsSection = sectionId;
            MarkShardControlsSectionButtons();
            shardControlsSectionHost.Content = sectionPanel;
            // Selecting a section always asks the shard for fresh data, so coming back to a
            // section reloads its list; each request method applies its own guards and may send
            // nothing.
            if (sectionId == "api") RequestApiKeyList();
            else if (sectionId == "listeners") RequestServiceKeyList();
            else if (sectionId == "uri") RequestUriLinkList();
            else if (sectionId == "config") RequestShardConfigRefresh("shard controls");
        }

        private void MarkShardControlsSectionButtons()
        {
            foreach (Button button in shardControlsSectionButtons)
            {
                // A button's Tag carries its section id; a button with no string Tag never matches
                // and is drawn as inactive.
                bool active = (button.Tag as string) == activeShardControlsSection;
                button.Background = ToBrush(active ? accent : panelSoft);
                button.Foreground = ToBrush(active ? panel : text);
                button.BorderBrush = ToBrush(active ? accent : border);
            }
        }

        /// <summary>
        /// Asks the shard for a fresh view and admin state, which carry the shard's features and
        /// role options into the configuration panel.
        /// </summary>
        private void RequestShardConfigRefresh(string reason)
        {
            // Without a full-admin view or an open socket the refresh is dropped silently, with
            // only the log line skipped too.
            if (currentView == null || !currentView.IsFullAdmin || socket == null || !socket.IsOpen) return;
            CrashLog.Info("Shard config refresh requested. Reason=" + reason);
            socket.SendText(JsonUtil.Stringify(new Dictionary<string, object> { { "type", "admin.shardConfig.refresh" } }));
        }

        private void SaveShardFeatureSettings()
        {
            // Returns silently when there is no full-admin view or the dedicated shard is not
            // ready; only the capability and socket failures below report a status.
            if (currentView == null || !currentView.IsFullAdmin || !CurrentDedicatedShardReady()) return;
            // Both adminControls and featureControls must be enabled; either one missing blocks
            // the save.
            if (!ShardCapabilityEnabled(currentView, "adminControls") || !ShardCapabilityEnabled(currentView, "featureControls"))
            {
                SetNetworkStatus("Shard feature controls are not enabled for this shard.", warn);
                return;
            }
            if (socket == null || !socket.IsOpen)
            {
                SetNetworkStatus("Shard control socket is not connected.", warn);
                return;
            }
            // Role ids come from the role checks; none checked lets everyone hear the public net.
            string[] roleIds = shardPublicNetRoleChecks.Where(p => p.Value.IsChecked == true).Select(p => p.Key).ToArray();
            // The payload nests publicNet under features with enabled, the trimmed name (null text
            // becomes empty) and the role id array, next to two top-level booleans read from the
            // admin checkboxes.
            Dictionary<string, object> features = new Dictionary<string, object>
            {
                { "globalPttEnabled", adminGlobalPttEnabledCheck.IsChecked == true },
                { "acarsEnabled", adminAcarsEnabledCheck.IsChecked == true },
                { "publicNet", new Dictionary<string, object>
                    {
                        { "enabled", adminPublicNetEnabledCheck.IsChecked == true },
                        { "name", (adminPublicNetNameBox.Text ?? "").Trim() },
                        { "roleIds", roleIds }
                    }
                }
            };
            socket.SendText(JsonUtil.Stringify(new Dictionary<string, object> { { "type", "admin.shardConfig.save" }, { "features", features } }));
            // The shard answers with a fresh view and admin state; the saved values may now
            // replace the editor's.
            shardFeatureEditorDirty = false;
            // The status says only that the settings were sent, not that the shard accepted them.
            SetNetworkStatus("Shard settings sent.", muted);
        }

        private void SetApiKeyStatus(string message, Color color)
        {
            // Every section has its own status TextBlock; these small setters bind it so
            // CopyToClipboard can take one as an Action argument.
            SetStatusText(apiKeyStatusText, message, color);
        }

        /// <summary>
        /// Shows a new key's secret, once, for 30 seconds.
        /// </summary>
        private void ShowApiKeySecret(string secret)
        {
            if (apiKeySecretHost == null) return;
            apiKeySecretBox.Text = secret ?? "";
            apiKeySecretHost.Visibility = Visibility.Visible;
            // Stop before Start restarts the hide countdown, so showing a second secret gives it a
            // full interval instead of the rest of the first one's.
            apiKeySecretHideTimer.Stop();
            apiKeySecretHideTimer.Start();
        }

        private void HideApiKeySecret(string message)
        {
            // The timer is stopped first, even when the host was never built, so a pending tick
            // cannot fire after a manual hide.
            if (apiKeySecretHideTimer != null) apiKeySecretHideTimer.Stop();
            if (apiKeySecretHost == null) return;
            apiKeySecretBox.Text = "";
            apiKeySecretHost.Visibility = Visibility.Collapsed;
            // A null or empty message hides the secret without touching the status line.
            if (!string.IsNullOrEmpty(message)) SetApiKeyStatus(message, muted);
        }

        private string[] SelectedApiKeyScopes()
        {
            // Filters ApiKeyScopeOrder rather than the dictionary, so the result keeps the fixed
            // scope order; with only read:network ticked the result is a one-element array holding
            // read:network.
            return ApiKeyScopeOrder.Where(s => apiKeyScopeChecks[s].IsChecked == true).ToArray();
        }

        private static List<string> StringListFromArray(object[] items)
        {
            // Convert.ToString turns a null element into an empty string, which the filter then
            // drops; so an array holding an address, a null and an empty string yields a one-item
            // list.
            return items.Select(item => Convert.ToString(item)).Where(s => !string.IsNullOrEmpty(s)).ToList();
        }

        /// <summary>
        /// The local date of an ISO timestamp; an empty one is "never", an unreadable one is shown
        /// as it came.
        /// </summary>
        private static string ShortDate(string isoValue)
        {
            if (string.IsNullOrEmpty(isoValue)) return "never";
            DateTime value;
            // RoundtripKind keeps a trailing Z or offset, so such a value is treated as UTC and
            // shifted to local time before formatting; near midnight the shown day can differ from
            // the day in the string.
            if (!DateTime.TryParse(isoValue, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out value)) return isoValue;
            return value.ToLocalTime().ToString("yyyy-MM-dd");
        }

        private void SetServiceKeyStatus(string message, Color color)
        {
            SetStatusText(serviceKeyStatusText, message, color);
        }

        private string[] SelectedServiceKeyScopes()
        {
            // Same fixed-order filtering as the API scopes, over the three service scopes, with
            // listen:voice first.
            return ServiceKeyScopeOrder.Where(s => serviceKeyScopeChecks[s].IsChecked == true).ToArray();
        }

        private static List<string> ParseCsvList(string value)
        {
            // Null becomes empty; splitting " a, ,b " gives "a", "" and "b" after trimming, and
            // dropping empty parts leaves two items.
            return (value ?? "").Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
        }

        private Border BuildServiceKeyRow(Dictionary<string, object> key)
        {
            List<string> ipAllow = StringListFromArray(JsonUtil.GetArray(key, "ipAllow"));
            // An empty allow-list is shown as "any"; otherwise the addresses are joined with
            // commas.
            return BuildKeyRow(key, RevokeServiceKeyHandler, DeleteServiceKeyHandler, "IP allow-list: " + (ipAllow.Count == 0 ? "any" : string.Join(", ", ipAllow)));
        }

        private void RenderServiceKeyCreated(Dictionary<string, object> message)
        {
            // The secret and the refreshed list arrive in the same message; the key field fills
            // the one-time box.
            serviceKeySecretBox.Text = JsonUtil.GetString(message, "key");
            serviceKeySecretHost.Visibility = Visibility.Visible;
            // The keys array is wrapped in a new dictionary so the list renderer can read it under
            // the same key it reads from a list reply.
            RenderServiceKeyList(new Dictionary<string, object> { { "keys", JsonUtil.GetArray(message, "keys") } });
            SetServiceKeyStatus("Service key created. Copy it now — it will not be shown again.", accent);
            // Only the name box is cleared after creation.
            serviceKeyNameBox.Text = "";
        }

        private void CopyServiceKeySecret()
        {
            CopyToClipboard(serviceKeySecretBox.Text, "Service key copied to the clipboard.", SetServiceKeyStatus);
        }

        private void CopyToClipboard(string value, string doneMessage, Action<string, Color> setStatus)
        {
            // An empty value returns before touching the clipboard and sets no status, so clicking
            // copy on an empty box does nothing visible.
            if (string.IsNullOrEmpty(value)) return;
            try
            {
                Clipboard.SetText(value, TextDataFormat.UnicodeText);
                setStatus(doneMessage, accent);
            }
            catch (System.Runtime.InteropServices.ExternalException ex)
            {
                setStatus("Could not copy to the clipboard: " + ex.Message, warn);
            }
        }

        private static string ScopeLabel(string scope)
        {
            string label;
            return ScopeLabels.TryGetValue(scope, out label) ? label : scope;
        }

        /// <summary>
        /// Reading starts checked; writing (assigning operators) is opted into.
        /// </summary>
        private static bool DefaultScopeChecked(string scope)
        {
            // Any scope other than read:network, including listen:voice, starts unchecked.
            return scope == "read:network";
        }

        private void SetUriLinkStatus(string message, Color color)
        {
            SetStatusText(uriLinkStatusText, message, color);
        }

        /// <summary>
        /// Reports, in the URI panel, why a link request cannot be sent.
        /// </summary>
        private bool UriLinkRequestReady()
        {
            // Capability is checked before the socket, so a shard without uriLinks reports that
            // even when the socket is also closed.
            if (!ShardCapabilityEnabled(currentView, "uriLinks"))
            {
                SetUriLinkStatus("URI links are not enabled for this shard.", warn);
                return false;
            }
            if (socket == null || !socket.IsOpen)
            {
                SetUriLinkStatus("Shard control socket is not connected.", warn);
                return false;
            }
            return true;
        }

        private void RequestUriLinkList()
        {
            // Short-circuit order matters: UriLinkRequestReady, which writes a status, only runs
            // once the admin and dedicated-shard checks have passed, so those failures stay
            // silent.
            if (currentView == null || !currentView.IsFullAdmin || !CurrentDedicatedShardReady() || !UriLinkRequestReady()) return;
            socket.SendText(JsonUtil.Stringify(new Dictionary<string, object> { { "type", "admin.uriLinks.list" } }));
        }

        private void RenderUriLinkList(Dictionary<string, object> message)
        {
            if (uriLinkListStack == null) return;
            uriLinkListStack.Children.Clear();
            object[] links = JsonUtil.GetArray(message, "links");
            // A reply without an entitled field counts as entitled; only an explicit false shows
            // the subscription warning.
            bool entitled = !message.ContainsKey("entitled") || JsonUtil.GetBool(message, "entitled");
            int active = 0;
            // Array elements that are not JSON objects become null in AsObject and are skipped.
            foreach (Dictionary<string, object> link in links.Select(JsonUtil.AsObject).Where(l => l != null))
            {
                // A link counts as active only if it is neither revoked nor expired; a used-up
                // link still counts.
                if (!JsonUtil.GetBool(link, "revoked") && !JsonUtil.GetBool(link, "expired")) active++;
                int maxUses = JsonUtil.GetInt(link, "maxUses");
                // A maxUses of 0 or less means no limit, so such a link reads "Uses: 3" and a link
                // capped at 10 reads "Uses: 3 of 10". No delete handler is given, so URI link rows
                // offer revoke only.
                uriLinkListStack.Children.Add(BuildKeyRow(link, RevokeUriLinkHandler, null, "Uses: " + JsonUtil.GetInt(link, "uses") + (maxUses > 0 ? " of " + maxUses : "")));
            }
            if (links.Length == 0) uriLinkListStack.Children.Add(Text("No URI links yet.", muted, 12, false));
            // The inactive-subscription warning replaces the active count; otherwise one active
            // link reads "1 active link." and any other count uses the plural.
            if (!entitled) SetUriLinkStatus("This shard's subscription is inactive. Launch links will not work until it is renewed.", warn);
            else SetUriLinkStatus(active + (active == 1 ? " active link." : " active links."), muted);
        }

        /// <summary>
        /// Shows the new link's launch URL and token, once, and the list sent with them.
        /// </summary>
        private void RenderUriLinkCreated(Dictionary<string, object> message)
        {
            uriLinkLaunchUrlBox.Text = JsonUtil.GetString(message, "launchUrl");
            uriLinkSecretBox.Text = JsonUtil.GetString(message, "token");
            uriLinkSecretHost.Visibility = Visibility.Visible;
            // The wrapper has no entitled field, so the list treats it as entitled, and the status
            // set on the next line then replaces the count it writes.
            RenderUriLinkList(new Dictionary<string, object> { { "links", JsonUtil.GetArray(message, "links") } });
            SetUriLinkStatus("URI link created. Copy the launch URL now — the token is not shown again.", accent);
            uriLinkNameBox.Text = "";
        }

        private void CreateUriLinkFromPanel()
        {
            if (currentView == null || !currentView.IsFullAdmin || !CurrentDedicatedShardReady() || !UriLinkRequestReady()) return;
            string name = (uriLinkNameBox.Text ?? "").Trim();
            if (name.Length == 0)
            {
                SetUriLinkStatus("Enter a name for the link.", warn);
                return;
            }
            Dictionary<string, object> req = new Dictionary<string, object>
            {
                { "type", "admin.uriLinks.create" },
                { "name", name },
                { "action", uriLinkActionCombo.SelectedItem as string ?? "join:guild" }
            };
            // Empty (or non-positive) boxes mean no limit and are left out.
            int value;
            // Text like "abc", "0" or "-5" fails the test and leaves the field out, so the shard
            // applies no expiry; the same variable is then reused for the use limit.
            if (int.TryParse((uriLinkExpiryBox.Text ?? "").Trim(), out value) && value > 0) req["expiresDays"] = value;
            if (int.TryParse((uriLinkMaxUsesBox.Text ?? "").Trim(), out value) && value > 0) req["maxUses"] = value;
            // The previous link's token is hidden before a new one is requested.
            uriLinkSecretHost.Visibility = Visibility.Collapsed;
            socket.SendText(JsonUtil.Stringify(req));
            SetUriLinkStatus("Creating URI link...", muted);
        }

        private void CopyUriLaunchUrl()
        {
            CopyToClipboard(uriLinkLaunchUrlBox.Text, "Launch URL copied to the clipboard.", SetUriLinkStatus);
        }

        private void RevokeUriLink(string linkId)
        {
            if (string.IsNullOrEmpty(linkId) || !UriLinkRequestReady()) return;
            // The link id goes out under the keyId field.
            socket.SendText(JsonUtil.Stringify(new Dictionary<string, object> { { "type", "admin.uriLinks.revoke" }, { "keyId", linkId } }));
            SetUriLinkStatus("Revoking URI link...", muted);
        }
    }
}
