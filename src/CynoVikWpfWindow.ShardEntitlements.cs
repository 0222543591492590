/*
 * Builds three vertical WPF panels for shard administration: one for creating listener service
 * keys, one for creating launch URI links, and one for editing shard feature settings. Each
 * builder creates its controls and stores the important ones in window fields, so click handlers
 * elsewhere in the class can read the inputs and write results back. The key and link panels share
 * a layout: input fields, a create button, a collapsed bordered area for a one-time secret, a
 * status line and an empty list stack. The configuration panel marks the editor dirty on every
 * edit and saves only when its button is pressed.
 */
using System.Windows;
using System.Windows.Controls;

namespace CynoVik.Client
{
    internal sealed partial class CynoVikWpfWindow
    {
        private System.Windows.Controls.StackPanel BuildShardListenersSectionPanel()
        {
            // The margin is 0 left, 8 top, 12 right and 0 bottom. All three section builders use
            // the same outer margin, so the sections line up when they are shown side by side or
            // swapped.
            var panel = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Vertical, Margin = new System.Windows.Thickness(0, 8, 12, 0) };
            panel.Children.Add(SectionTitleL("Listeners"));
            var note = Text("Create scsk_ service keys for recorder bots, listen-only bridges, and owner-run backend automation. Never expose these keys to browser JavaScript.", muted, 12, false);
            note.TextWrapping = System.Windows.TextWrapping.Wrap;
            note.Margin = new System.Windows.Thickness(0, 0, 0, 8);
            panel.Children.Add(note);

            panel.Children.Add(FieldLabelL("KeyName"));
            // Kept in a field rather than a local so that CreateServiceKeyFromPanel can read the
            // typed name after this method returns.
            serviceKeyNameBox = TextField("", 360);
            panel.Children.Add(serviceKeyNameBox);

            panel.Children.Add(FieldLabelL("Permissions"));
            // Creates one checkbox per scope, in the order of ServiceKeyScopeOrder. Each box is
            // also recorded in serviceKeyScopeChecks under its scope string, so later code can
            // look up the selection by scope name rather than by position in the panel.
            foreach (var scope in ServiceKeyScopeOrder)
            {
                // listen:voice is forced on here and disabled just below, so it can never be
                // unchecked. Every other scope takes its starting state from DefaultScopeChecked.
                var check = Check(ScopeLabel(scope), scope == "listen:voice" || DefaultScopeChecked(scope));
                check.Margin = new System.Windows.Thickness(0, 2, 0, 2);
                if (scope == "listen:voice")
                    check.IsEnabled = false;
                serviceKeyScopeChecks[scope] = check;
                panel.Children.Add(check);
            }

            panel.Children.Add(FieldLabelL("ExpiresInDays"));
            // The default expiry is the text "365", not a number. Any parsing or range checking of
            // this value has to happen in the create handler.
            serviceKeyExpiryBox = TextField("365", 120);
            serviceKeyExpiryBox.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            panel.Children.Add(serviceKeyExpiryBox);

            // This label passes English text straight to FieldLabel, while the labels above pass
            // identifiers such as "KeyName" to the L-suffixed helpers.
            panel.Children.Add(FieldLabel("IP allow-list (optional, comma-separated)"));
            serviceKeyIpAllowBox = TextField("", 360);
            serviceKeyIpAllowBox.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            panel.Children.Add(serviceKeyIpAllowBox);

            createServiceKeyButton = UiButton("Create Service Key", true);
            createServiceKeyButton.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            createServiceKeyButton.Margin = new System.Windows.Thickness(0, 10, 0, 8);
            // The lambda ignores sender and event args and only forwards the click to
            // CreateServiceKeyFromPanel.
            createServiceKeyButton.Click += (_, __) => CreateServiceKeyFromPanel();
            panel.Children.Add(createServiceKeyButton);

            // The secret area starts Collapsed, and in WPF a collapsed element takes no layout
            // space. Until something sets its Visibility, the panel shows no gap where the key
            // would appear.
            serviceKeySecretHost = BorderBox(panelStrong, warn, 1);
            serviceKeySecretHost.Margin = new System.Windows.Thickness(0, 4, 0, 12);
            serviceKeySecretHost.Visibility = System.Windows.Visibility.Collapsed;
            var secretStack = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Vertical, Margin = new System.Windows.Thickness(10, 8, 10, 8) };
            var warning = Text("Copy this scsk_ service key now. It is shown only once and cannot be retrieved later.", warn, 12, true);
            warning.TextWrapping = System.Windows.TextWrapping.Wrap;
            secretStack.Children.Add(warning);
            serviceKeySecretBox = TextField("", 520);
            // Read-only still lets the user select and copy the key by hand, but not edit it. A
            // separate copy button is offered as well.
            serviceKeySecretBox.IsReadOnly = true;
            serviceKeySecretBox.Margin = new System.Windows.Thickness(0, 6, 0, 6);
            secretStack.Children.Add(serviceKeySecretBox);
            var copyButton = UiButtonL("CopyKey", false);
            copyButton.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            copyButton.Click += (_, __) => CopyServiceKeySecret();
            secretStack.Children.Add(copyButton);
            serviceKeySecretHost.Child = secretStack;
            panel.Children.Add(serviceKeySecretHost);

            panel.Children.Add(SectionSubTitle("Existing Service Keys"));
            serviceKeyStatusText = Text("", muted, 12, false);
            serviceKeyStatusText.TextWrapping = System.Windows.TextWrapping.Wrap;
            serviceKeyStatusText.Margin = new System.Windows.Thickness(0, 0, 0, 6);
            panel.Children.Add(serviceKeyStatusText);
            // This stack is left empty here; this method adds no rows for existing keys.
            serviceKeyListStack = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Vertical };
            panel.Children.Add(serviceKeyListStack);
            return panel;
        }

        private System.Windows.Controls.StackPanel BuildShardUriSectionPanel()
        {
            var panel = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Vertical, Margin = new System.Windows.Thickness(0, 8, 12, 0) };
            panel.Children.Add(SectionTitleL("UriControls"));
            var note = Text("Create shard-local cynovik:// launch links. Links only point the client at this shard; Discord membership and Org Link role checks still happen during the normal join.", muted, 12, false);
            note.TextWrapping = System.Windows.TextWrapping.Wrap;
            note.Margin = new System.Windows.Thickness(0, 0, 0, 8);
            panel.Children.Add(note);

            panel.Children.Add(FieldLabelL("KeyName"));
            uriLinkNameBox = TextField("", 360);
            panel.Children.Add(uriLinkNameBox);

            panel.Children.Add(FieldLabel("Launch action"));
            // Three fixed action strings are offered. SelectedIndex 1 preselects the second item,
            // "join:guild", so a link created without touching the combo uses that action.
            uriLinkActionCombo = Combo(260);
            uriLinkActionCombo.Items.Add("select:guild");
            uriLinkActionCombo.Items.Add("join:guild");
            uriLinkActionCombo.Items.Add("join:org-link");
            uriLinkActionCombo.SelectedIndex = 1;
            uriLinkActionCombo.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            panel.Children.Add(uriLinkActionCombo);

            panel.Children.Add(FieldLabel("Expires in days (optional)"));
            // Expiry and max uses both start as empty text, which is how these optional fields are
            // left blank by default. Empty input has to be treated as "not set" by whoever reads
            // these boxes.
            uriLinkExpiryBox = TextField("", 120);
            uriLinkExpiryBox.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            panel.Children.Add(uriLinkExpiryBox);
            panel.Children.Add(FieldLabel("Max uses (optional)"));
            uriLinkMaxUsesBox = TextField("", 120);
            uriLinkMaxUsesBox.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            panel.Children.Add(uriLinkMaxUsesBox);

            createUriLinkButton = UiButton("Create URI Link", true);
            createUriLinkButton.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            createUriLinkButton.Margin = new System.Windows.Thickness(0, 10, 0, 8);
            createUriLinkButton.Click += (_, __) => CreateUriLinkFromPanel();
            panel.Children.Add(createUriLinkButton);

            uriLinkSecretHost = BorderBox(panelStrong, warn, 1);
            uriLinkSecretHost.Margin = new System.Windows.Thickness(0, 4, 0, 12);
            uriLinkSecretHost.Visibility = System.Windows.Visibility.Collapsed;
            var secretStack = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Vertical, Margin = new System.Windows.Thickness(10, 8, 10, 8) };
            var warning = Text("Copy this launch link now. The opaque launch token is shown only once.", warn, 12, true);
            warning.TextWrapping = System.Windows.TextWrapping.Wrap;
            secretStack.Children.Add(warning);
            // The link panel has two read-only boxes, the launch URL and the secret, both 620 wide
            // to fit long values. The copy button below targets only the launch URL, through
            // CopyUriLaunchUrl.
            uriLinkLaunchUrlBox = TextField("", 620);
            uriLinkLaunchUrlBox.IsReadOnly = true;
            uriLinkLaunchUrlBox.Margin = new System.Windows.Thickness(0, 6, 0, 6);
            secretStack.Children.Add(uriLinkLaunchUrlBox);
            uriLinkSecretBox = TextField("", 620);
            uriLinkSecretBox.IsReadOnly = true;
            uriLinkSecretBox.Margin = new System.Windows.Thickness(0, 0, 0, 6);
            secretStack.Children.Add(uriLinkSecretBox);
            var copyButton = UiButton("Copy Launch URL", false);
            copyButton.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            copyButton.Click += (_, __) => CopyUriLaunchUrl();
            secretStack.Children.Add(copyButton);
            uriLinkSecretHost.Child = secretStack;
            panel.Children.Add(uriLinkSecretHost);

            panel.Children.Add(SectionSubTitle("Existing URI Links"));
            uriLinkStatusText = Text("", muted, 12, false);
            uriLinkStatusText.TextWrapping = System.Windows.TextWrapping.Wrap;
            uriLinkStatusText.Margin = new System.Windows.Thickness(0, 0, 0, 6);
            panel.Children.Add(uriLinkStatusText);
            uriLinkListStack = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Vertical };
            panel.Children.Add(uriLinkListStack);
            return panel;
        }

        private System.Windows.Controls.StackPanel BuildShardConfigSectionPanel()
        {
            var panel = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Vertical, Margin = new System.Windows.Thickness(0, 8, 12, 0) };
            panel.Children.Add(SectionTitleL("Configuration"));
            // Uses LocalizedText with the key "ShardAdminHelp" instead of the literal English
            // strings used by the other two panels.
            var note = LocalizedText("ShardAdminHelp", muted, 13, false);
            note.TextWrapping = System.Windows.TextWrapping.Wrap;
            note.Margin = new System.Windows.Thickness(0, 0, 0, 12);
            panel.Children.Add(note);

            adminPublicNetEnabledCheck = CheckL("EnablePublicNet", false);
            // Both Checked and Unchecked are wired because a CheckBox raises a separate event for
            // each direction. Handling both means turning the feature on or off marks the editor
            // dirty. WPF also raises these events when IsChecked is set from code, so filling this
            // box programmatically calls MarkShardFeatureEditorDirty too.
            adminPublicNetEnabledCheck.Checked += (_, __) => MarkShardFeatureEditorDirty();
            adminPublicNetEnabledCheck.Unchecked += (_, __) => MarkShardFeatureEditorDirty();
            panel.Children.Add(adminPublicNetEnabledCheck);

            panel.Children.Add(FieldLabelL("PublicNetName"));
            adminPublicNetNameBox = TextField("Public Net", 360);
            // The handler is attached after TextField has already placed "Public Net" in the box,
            // so the starting text does not mark the editor dirty. Every later change does, one
            // keystroke at a time, and so does any Text assignment from code.
            adminPublicNetNameBox.TextChanged += (_, __) => MarkShardFeatureEditorDirty();
            panel.Children.Add(adminPublicNetNameBox);

            panel.Children.Add(FieldLabelL("PublicNetAccessRoles"));
            var roleHelp = LocalizedText("PublicNetRoleHelp", muted, 12, false);
            roleHelp.TextWrapping = System.Windows.TextWrapping.Wrap;
            roleHelp.Margin = new System.Windows.Thickness(0, 0, 0, 8);
            panel.Children.Add(roleHelp);
            // MaxHeight 280 caps the role list and adds a vertical scrollbar only when the list is
            // taller. Horizontal scrolling is disabled, so role rows are laid out to the panel's
            // width instead of widening it.
            var roleScroll = new System.Windows.Controls.ScrollViewer
            {
                VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled,
                MaxHeight = 280,
                Margin = new System.Windows.Thickness(0, 0, 8, 10)
            };
            // The role stack starts empty inside the scroll viewer; this method adds no role rows.
            shardPublicNetRoleStack = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Vertical };
            roleScroll.Content = shardPublicNetRoleStack;
            panel.Children.Add(roleScroll);

            adminGlobalPttEnabledCheck = CheckL("EnableGlobalPtt", false);
            adminGlobalPttEnabledCheck.Checked += (_, __) => MarkShardFeatureEditorDirty();
            adminGlobalPttEnabledCheck.Unchecked += (_, __) => MarkShardFeatureEditorDirty();
            panel.Children.Add(adminGlobalPttEnabledCheck);

            // ACARS broadcasts default to checked, while public net and global PTT default to
            // unchecked. An untouched editor therefore shows only this feature as enabled.
            adminAcarsEnabledCheck = CheckL("EnableAcarsBroadcasts", true);
            adminAcarsEnabledCheck.Checked += (_, __) => MarkShardFeatureEditorDirty();
            adminAcarsEnabledCheck.Unchecked += (_, __) => MarkShardFeatureEditorDirty();
            panel.Children.Add(adminAcarsEnabledCheck);

            saveShardFeaturesButton = UiButtonL("SaveShardSettings", true);
            // Saving happens only through this button; the dirty marks above just record that
            // edits are pending. Unlike the create buttons in the other panels, this button keeps
            // its default alignment and margin.
            saveShardFeaturesButton.Click += (_, __) => SaveShardFeatureSettings();
            panel.Children.Add(saveShardFeaturesButton);
            return panel;
        }

    }
}
