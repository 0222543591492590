/*
 * Builds the radio tab and keeps push-to-talk state in the shared window fields. The shared fields
 * are activeInputs, activeNetId with activeNetGuildId, the waitingForKey capture fields and the
 * pending-release fields. Hooks and the key-state poll turn inputs into tokens and call
 * OnInputPressed and OnInputReleased. NormalizeInputToken, ParseCombo and SortedInputTokens make
 * saved combos and held inputs comparable, and FindNetForActiveInputs matches them. Capturing a
 * binding must start with BeginSetKey and end with SavePendingKeyCombo, which resets the capture
 * fields. Every transmit change goes through SwitchActiveTransmitNetImmediate, and
 * SwitchActiveTransmitNet may first hold a release back for the configured delay.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Keys = System.Windows.Forms.Keys;

namespace CynoVik.Client
{
    // The radio tab: the console, one card per assigned net with its key bindings and audio
    // choices, and push-to-talk from every input (keyboard and mouse hooks, DirectInput, Virpil
    // raw input, and the key-state poll).
    internal sealed partial class CynoVikWpfWindow : Window
    {
        /// <summary>
        /// Stays null until BuildRadioContent runs, and RenderChannelsNow does nothing before then.
        /// </summary>
        private StackPanel channelCardStack;

        /// <summary>
        /// The console (PTT state, display name, mic test, leave, Org Link) beside the channel
        /// cards.
        /// </summary>
        private FrameworkElement BuildRadioContent()
        {
            Grid content = new Grid();
            // The console column keeps a fixed 300 px width and the channel cards take all the
            // remaining width.
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            Border console = PanelBox();
            console.Margin = new Thickness(0, 0, 14, 0);
            StackPanel stack = new StackPanel();
            console.Child = stack;
            radioConsoleTitleText = Text(L("RadioConsole"), text, 16, true);
            radioConsoleTitleText.Margin = new Thickness(0, 0, 0, 12);
            stack.Children.Add(radioConsoleTitleText);
            pttText = StatusBox(L("PttIdle"), muted);
            stack.Children.Add(pttText);
            stack.Children.Add(FieldLabelL("DisplayName"));
            displayNameBox = TextField(config.DisplayName, 260);
            // Every edit saves the name at once, with no separate confirm step.
            displayNameBox.TextChanged += delegate { SaveDisplayNameFrom(displayNameBox); };
            stack.Children.Add(displayNameBox);
            micTestButton = UiButton(L("TestMic"), true);
            micTestButton.Click += delegate { ToggleMicMonitorTest(); };
            leaveButton = UiButton(L("LeaveNetwork"), false);
            leaveButton.Click += delegate
            {
                LeaveNetwork();
                ShowServerSelect();
            };
            stack.Children.Add(ButtonRow(micTestButton, leaveButton));
            // The Org Link box: a partner org's net to join beside this network.
            Border orgLinkBox = BorderBox(panelSoft, border, 1);
            orgLinkBox.Padding = new Thickness(12, 8, 12, 10);
            orgLinkBox.Margin = new Thickness(0, 8, 0, 0);
            StackPanel orgLinkStack = new StackPanel();
            orgLinkBox.Child = orgLinkStack;
            orgLinkStack.Children.Add(FieldLabelL("OrgLinkAction"));
            orgLinkCombo = Combo(240);
            orgLinkCombo.SelectionChanged += delegate { UpdateOrgLinkPanel(); };
            orgLinkStack.Children.Add(orgLinkCombo);
            orgLinkJoinButton = UiButtonL("Join", true);
            // When nothing is selected, the cast yields null and that null is what JoinOrgLink
            // receives.
            orgLinkJoinButton.Click += delegate { JoinOrgLink(orgLinkCombo.SelectedItem as OrgLinkInfo, "org link box"); };
            orgLinkLeaveButton = UiButtonL("Leave", false);
            orgLinkLeaveButton.Click += delegate
            {
                LeaveOrgLink("left by user");
                SetStatusText(orgLinkStatusText, "Org Link left.", muted);
            };
            orgLinkStack.Children.Add(ButtonRow(orgLinkJoinButton, orgLinkLeaveButton));
            orgLinkStatusText = Text("", muted, 12, false);
            orgLinkStatusText.TextWrapping = TextWrapping.Wrap;
            orgLinkStack.Children.Add(orgLinkStatusText);
            stack.Children.Add(orgLinkBox);
            // This runs once after the Org Link controls exist, so the box starts in a consistent
            // state before any selection event.
            UpdateOrgLinkPanel();
            content.Children.Add(console);

            Border channels = PanelBox();
            Grid.SetColumn(channels, 1);
            DockPanel dock = new DockPanel();
            channels.Child = dock;
            assignedChannelsTitleText = Text(L("AssignedChannels"), text, 16, true);
            assignedChannelsTitleText.Margin = new Thickness(0, 0, 0, 12);
            DockPanel.SetDock(assignedChannelsTitleText, Dock.Top);
            dock.Children.Add(assignedChannelsTitleText);
            channelCardStack = new StackPanel();
            // As the last DockPanel child, the scroll viewer fills the space below the docked
            // title, so only the cards scroll.
            dock.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = channelCardStack });
            content.Children.Add(channels);
            // Enter saves a key binding being captured, as the checkmark does.
            PreviewKeyDown += delegate(object sender, KeyEventArgs e)
            {
                if (e.Key != Key.Enter || waitingForKeyNetId <= 0) return;
                SavePendingKeyCombo();
                e.Handled = true;
            };
            return content;
        }

        /// <summary>
        /// Restarts the short render timer, so several changes within 50 ms render once.
        /// </summary>
        private void RenderChannels()
        {
            // The constructor builds the UI before CreateTimers, so renders requested before the
            // timer exists happen immediately.
            if (channelRenderTimer == null) { RenderChannelsNow(); return; }
            channelRenderTimer.Stop();
            channelRenderTimer.Start();
        }

        /// <summary>
        /// One card per assigned net of the joined guild and the Org Link, each net once.
        /// </summary>
        private void RenderChannelsNow()
        {
            if (channelCardStack == null) return;
            channelCardStack.Children.Clear();
            // The key joins guild id and net id, so nets with the same id in two guilds both get a
            // card. A net repeated for the same guild, such as guild A net 3 listed twice, is
            // shown once.
            HashSet<string> rendered = new HashSet<string>();
            foreach (NetInfo net in EnumerateViewNets())
            {
                // Unassigned nets and ids of 0 or below are skipped before the Add, so they never
                // count toward the rendered total.
                if (!net.Assigned || net.Id <= 0 || !rendered.Add(GuildIdForNet(net) + "." + net.Id)) continue;
                channelCardStack.Children.Add(BuildChannelCard(net));
            }
            // The waiting placeholder appears only when no card was added and a view is loaded.
            if (rendered.Count == 0 && currentView != null) channelCardStack.Children.Add(Paragraph(L("StatusConnectedWaitingAssignment")));
        }

        /// <summary>
        /// Name, state and priority; the key bindings; output side, volume and inbound chirp; the
        /// roster. Cards are rebuilt on every render, so they use no localized-element helpers.
        /// </summary>
        private Border BuildChannelCard(NetInfo net)
        {
            string guildId = GuildIdForNet(net);
            // A card is highlighted only when both the net id and its guild match the active
            // transmit target.
            bool transmitting = activeNetId == net.Id && activeNetGuildId == guildId;
            Border card = BorderBox(panelSoft, transmitting ? accent : border, 1);
            card.Background = ChannelCardBrush(panelSoft);
            card.Padding = new Thickness(14, 10, 14, 10);
            card.Margin = new Thickness(0, 0, 0, 12);
            StackPanel stack = new StackPanel();
            card.Child = stack;

            DockPanel header = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            // The priority flag is read when the card is built. A click therefore clears it (sets
            // 0) when set, or makes this net the priority when not, and the re-render picks up the
            // new value.
            bool priority = config.PriorityNetForGuild(guildId) == net.Id;
            Button priorityButton = CompactButton(L("Priority"), priority, 96, 28);
            priorityButton.Click += delegate
            {
                config.SetPriorityNetForGuild(guildId, priority ? 0 : net.Id);
                SaveConfigSoon();
                UpdatePriorityAudioState();
                RenderChannels();
            };
            DockPanel.SetDock(priorityButton, Dock.Right);
            header.Children.Add(priorityButton);
            // The first matching state wins, so a transmitting net always shows Transmitting. A
            // global-alert net shows GlobalAlert even if it is also receive-only.
            string state = transmitting ? "Transmitting" : net.IsGlobalAlert ? "GlobalAlert" : net.OrgLink ? "OrgLink" : net.IsPublicNet ? "PublicNet" : !net.CanTransmit ? "ReceiveOnly" : "Assigned";
            TextBlock stateText = Text(L(state), transmitting ? accent : muted, 12, true);
            stateText.Margin = new Thickness(12, 0, 12, 0);
            stateText.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(stateText, Dock.Right);
            header.Children.Add(stateText);
            header.Children.Add(Text(net.Name, text, 16, true));
            stack.Children.Add(header);
            stack.Children.Add(BuildKeyBindingRow(net, guildId));

            WrapPanel audio = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            ChannelOutputMode mode = config.OutputModeForNet(guildId, net.Id);
            foreach (ChannelOutputMode choice in new[] { ChannelOutputMode.Left, ChannelOutputMode.Both, ChannelOutputMode.Right })
            {
                // Radio, the default, plays on both sides.
                Button side = CompactButton(L("Output" + choice), choice == mode || (choice == ChannelOutputMode.Both && mode == ChannelOutputMode.Radio), 34, 28);
                // Each button's handler keeps its own choice of side.
                ChannelOutputMode picked = choice;
                side.Click += delegate
                {
                    config.SetOutputModeForNet(guildId, net.Id, picked);
                    SaveConfigSoon();
                    RenderChannels();
                };
                audio.Children.Add(side);
            }
            int volume = config.VolumeForNet(guildId, net.Id);
            TextBlock volumeText = MiniLabel(ClientLanguage.Format(config.LanguageCode, "Volume", volume));
            Slider volumeSlider = Slider(0, 100, volume);
            volumeSlider.Width = 150;
            volumeSlider.VerticalAlignment = VerticalAlignment.Center;
            volumeSlider.ValueChanged += delegate
            {
                // The slider value is truncated to an int, so 42.7 is stored as 42.
                config.SetVolumeForNet(guildId, net.Id, (int)volumeSlider.Value);
                volumeText.Text = ClientLanguage.Format(config.LanguageCode, "Volume", (int)volumeSlider.Value);
                SaveConfigSoon();
            };
            audio.Children.Add(volumeText);
            audio.Children.Add(volumeSlider);
            audio.Children.Add(MiniLabel(L("InChirp")));
            ComboBox cue = Combo(200);
            // The selection handler is attached only after the combo is filled, so the initial
            // selection is not saved back.
            PopulateChirpCombo(cue, ChirpSoundLibrary.InboundOptions(), config.InboundCueSoundForNet(guildId, net.Id));
            cue.SelectionChanged += delegate
            {
                ChirpSoundOption option = cue.SelectedItem as ChirpSoundOption;
                // A cleared selection gives null and changes nothing.
                if (option == null) return;
                config.SetInboundCueSoundForNet(guildId, net.Id, option.Id);
                SaveConfigSoon();
            };
            audio.Children.Add(cue);
            stack.Children.Add(audio);
            stack.Children.Add(BuildChannelRoster(net, guildId));
            return card;
        }

        /// <summary>
        /// A net has three key binding slots: the bound ones show their combo with a clear button,
        /// and the first free one offers Set Key. The slot being captured shows the inputs held
        /// so far and the checkmark that saves them.
        /// </summary>
        private WrapPanel BuildKeyBindingRow(NetInfo net, string guildId)
        {
            WrapPanel row = new WrapPanel();
            // Slots are 1-based positions in this list, and an empty string marks a free slot.
            List<string> combos = config.KeyCombosForNet(guildId, net.Id);
            bool freeShown = false;
            for (int slot = 1; slot <= combos.Count; slot++)
            {
                string combo = combos[slot - 1];
                // Only the first free slot is shown. For ["K:ControlKey+K:F1", "", ""], slot 1
                // shows Ctrl + F1 with a clear button, slot 2 shows Set Key, and slot 3 is
                // skipped.
                if (combo.Length == 0)
                {
                    if (freeShown) continue;
                    freeShown = true;
                }
                bool capturing = waitingForKeyNetId == net.Id && waitingForKeyGuildId == guildId && waitingForKeySlot == slot;
                // The caption is chosen in this order: while capturing, the held inputs or a
                // prompt; otherwise the saved combo in readable form, or Set Key for a free slot.
                string caption = capturing ? (pendingInputCombo.Count == 0 ? L("PressInput") : HumanCombo(pendingInputCombo)) : combo.Length > 0 ? HumanCombo(ParseCombo(combo)) : L("SetKey");
                // A for-loop variable is one variable shared by every closure, so without this
                // copy every button would use the value left after the loop ends.
                int keySlot = slot;
                Button keyButton = CompactButton(caption, capturing, 170, 30);
                keyButton.ToolTip = caption;
                keyButton.Click += delegate { BeginSetKey(net, keySlot); };
                row.Children.Add(keyButton);
                // A free slot that is not being captured gets no save or clear button.
                if (!capturing && combo.Length == 0) continue;
                Button side = CompactButton(capturing ? "✓" : "✕", capturing, 30, 30);
                side.Margin = new Thickness(0, 0, 14, 0);
                side.ToolTip = L((capturing ? "Save" : "Clear") + (net.IsGlobalAlert ? "GlobalAlertKeybind" : "Keybind"));
                side.Click += delegate
                {
                    // The capturing flag was fixed when the card was built; cards are re-rendered
                    // whenever capture starts or ends, so it stays current.
                    if (capturing) SavePendingKeyCombo();
                    else ClearKeyCombo(net, keySlot);
                };
                row.Children.Add(side);
            }
            return row;
        }

        /// <summary>
        /// The net's members, each once, with a volume and a mute for everyone but this user.
        /// </summary>
        private StackPanel BuildChannelRoster(NetInfo net, string guildId)
        {
            StackPanel roster = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
            List<ChannelMember> members = new List<ChannelMember>();
            HashSet<string> seen = new HashSet<string>();
            foreach (ChannelMember member in net.Members)
            {
                // Members are deduplicated by UserId, or by Name when there is no UserId. A member
                // with neither is left out.
                string id = !string.IsNullOrEmpty(member.UserId) ? member.UserId : member.Name;
                if (!string.IsNullOrEmpty(id) && seen.Add(id)) members.Add(member);
            }
            // The header count is taken after deduplication, so it matches the rows shown.
            roster.Children.Add(Text(ClientLanguage.Format(config.LanguageCode, "ConnectedUsersHeader", members.Count), muted, 12, true));
            if (members.Count == 0) roster.Children.Add(Text(L("NoConnectedUsersNet"), muted, 12, false));
            foreach (ChannelMember member in members)
            {
                WrapPanel row = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
                TextBlock name = Text(string.IsNullOrEmpty(member.Name) ? L("Operator") : member.Name, text, 13, true);
                name.Width = 170;
                name.VerticalAlignment = VerticalAlignment.Center;
                row.Children.Add(name);
                roster.Children.Add(row);
                string userId = member.UserId;
                // Members without a user id, and the current user, still get a name row but no
                // volume or mute controls.
                if (string.IsNullOrEmpty(userId) || userId == currentUserId) continue;
                int userVolume = config.VolumeForUser(guildId, userId);
                TextBlock volumeText = MiniLabel(ClientLanguage.Format(config.LanguageCode, "UserAudio", userVolume));
                // The per-user range runs from 0 up to ClientConfig.MaxUserVolumePercent, not the
                // 0–100 used for the net volume.
                Slider slider = Slider(0, ClientConfig.MaxUserVolumePercent, userVolume);
                slider.Width = 140;
                slider.VerticalAlignment = VerticalAlignment.Center;
                slider.ValueChanged += delegate
                {
                    config.SetVolumeForUser(guildId, userId, (int)slider.Value);
                    volumeText.Text = ClientLanguage.Format(config.LanguageCode, "UserAudio", (int)slider.Value);
                    SaveConfigSoon();
                };
                CheckBox mute = Check(L("Muted"), config.UserMuted(guildId, userId));
                mute.Margin = new Thickness(8, 0, 0, 0);
                mute.VerticalAlignment = VerticalAlignment.Center;
                mute.Click += delegate
                {
                    config.SetUserMuted(guildId, userId, mute.IsChecked == true);
                    SaveConfigSoon();
                };
                row.Children.Add(volumeText);
                row.Children.Add(slider);
                row.Children.Add(mute);
            }
            return roster;
        }

        /// <summary>
        /// Transmit stops while a binding is captured; the inputs pressed next make the combo.
        /// </summary>
        private void BeginSetKey(NetInfo net, int slot)
        {
            // An unassigned or null net only shows a warning, and all capture state stays as it
            // was.
            if (net == null || !net.Assigned)
            {
                SetNetworkStatusL("StatusChannelNotAssigned", warn);
                return;
            }
            // A pending delayed release is dropped and transmit ends at once, so the mic is not
            // left open while inputs are being captured.
            CancelPendingPttRelease("key-binding");
            SwitchActiveTransmitNetImmediate(null, "key-binding");
            waitingForKeyNetId = net.Id;
            waitingForKeyGuildId = GuildIdForNet(net);
            waitingForKeySlot = slot;
            // Both sets are emptied so that inputs already held do not carry into the new combo or
            // match a net during capture.
            pendingInputCombo.Clear();
            activeInputs.Clear();
            SetNetworkStatusL("StatusPressKeybind", warn, net.Name, slot);
            RenderChannels();
        }

        private void SavePendingKeyCombo()
        {
            // Does nothing when no capture is running, such as when Enter is pressed outside
            // capture.
            if (waitingForKeyNetId <= 0) return;
            if (pendingInputCombo.Count == 0)
            {
                SetNetworkStatusL("StatusPressKeyBeforeSaving", warn);
                return;
            }
            // The stored form is the sorted, normalized tokens joined by "+". For example, holding
            // F1 and then Ctrl saves "K:ControlKey+K:F1".
            config.SetKeyComboForNetSlot(waitingForKeyGuildId, waitingForKeyNetId, waitingForKeySlot, string.Join("+", SortedInputTokens(pendingInputCombo).ToArray()));
            SaveConfigSoon();
            SetNetworkStatusL("StatusKeybindSaved", accent, waitingForKeySlot, HumanCombo(pendingInputCombo));
            // These are the idle values: -1 for the net, an empty guild and slot 1.
            // BuildKeyBindingRow and the Enter handler read them to know no capture is running.
            waitingForKeyNetId = -1;
            waitingForKeyGuildId = "";
            waitingForKeySlot = 1;
            pendingInputCombo.Clear();
            RenderChannels();
        }

        private void ClearKeyCombo(NetInfo net, int slot)
        {
            // An empty string marks the slot free, so it shows Set Key again.
            config.SetKeyComboForNetSlot(GuildIdForNet(net), net.Id, slot, "");
            SaveConfigSoon();
            SetNetworkStatusL("StatusKeybindRemoved", accent, slot, net.Name);
            RenderChannels();
        }

        /// <summary>
        /// A release with the release delay on keeps transmit for the delay, so a quick
        /// re-press carries on; a press or a switch to another net happens at once.
        /// </summary>
        private void SwitchActiveTransmitNet(NetInfo net, string reason)
        {
            int delayMs = ClientConfig.ClampPttReleaseDelay(config.PttReleaseDelayMs);
            // Only a release (net null) of an active net is delayed, and only when the delay is
            // enabled and the clamped value is above 0. Restarting the timer makes the delay count
            // from the latest release.
            if (net == null && activeNetId > 0 && config.PttReleaseDelayEnabled && delayMs > 0)
            {
                pendingReleaseNetId = activeNetId;
                pendingReleaseGuildId = activeNetGuildId;
                pttReleaseDelayTimer.Stop();
                pttReleaseDelayTimer.Interval = TimeSpan.FromMilliseconds(delayMs);
                pttReleaseDelayTimer.Start();
                return;
            }
            // Any other call drops a pending release first. If net 5 is released with a delay and
            // pressed again in time, the pending release is cancelled and the immediate switch
            // returns early because net 5 is already active. No audio window reopens and no new
            // ptt.state is sent.
            CancelPendingPttRelease(reason);
            SwitchActiveTransmitNetImmediate(net, reason);
        }

        private void CancelPendingPttRelease(string reason)
        {
            if (pttReleaseDelayTimer != null) pttReleaseDelayTimer.Stop();
            // The log line is written only when a release was really pending.
            if (pendingReleaseNetId > 0) CrashLog.Info("PTT release delay canceled. Net=" + pendingReleaseNetId + " Reason=" + reason);
            pendingReleaseNetId = -1;
            pendingReleaseGuildId = "";
        }

        private void CompletePendingPttRelease()
        {
            pttReleaseDelayTimer.Stop();
            // The release applies only if the active net and guild are still the ones recorded
            // when the delay started.
            bool stillActive = pendingReleaseNetId > 0 && pendingReleaseNetId == activeNetId && pendingReleaseGuildId == activeNetGuildId;
            pendingReleaseNetId = -1;
            pendingReleaseGuildId = "";
            if (stillActive) SwitchActiveTransmitNetImmediate(null, "ptt-release-delay");
        }

        /// <summary>
        /// Ends the transmit on the old net (its audio window closes and ptt.state goes out
        /// inactive) and starts it on the new one (outbound chirp, ptt.state active); then the
        /// PTT label, priority ducking, overlay, Discord attenuation and cards follow.
        /// </summary>
        private void SwitchActiveTransmitNetImmediate(NetInfo net, string reason)
        {
            int oldNetId = activeNetId;
            // An empty active guild falls back to the current guild for the inactive ptt.state
            // message.
            string oldGuildId = activeNetGuildId.Length == 0 ? currentGuildId : activeNetGuildId;
            string newGuildId = net == null ? "" : GuildIdForNet(net);
            // A call for the target already active returns here. That includes a release while
            // idle, since -1 and an empty guild match the idle state.
            if (oldNetId == (net == null ? -1 : net.Id) && activeNetGuildId == newGuildId) return;
            // The old net is closed before the new one opens, so at most one net is ever marked as
            // transmitting.
            if (oldNetId > 0)
            {
                CloseLocalPttWindow(oldNetId, reason);
                SendPttState(oldGuildId, oldNetId, false);
            }
            activeNetId = net == null ? -1 : net.Id;
            activeNetGuildId = newGuildId;
            if (net != null)
            {
                StartLocalPttWindow(net);
                SendPttState(newGuildId, net.Id, true);
            }
            CrashLog.Info("Active transmit net. Guild=" + newGuildId + " NetId=" + activeNetId + " Previous=" + oldNetId + " Reason=" + reason);
            if (pttText != null)
            {
                pttText.Text = net == null ? L("PttIdle") : L("Transmitting") + "  " + net.Name;
                // Global-alert transmits use the danger color, other transmits the accent color,
                // and idle the muted color.
                pttText.Foreground = ToBrush(net == null ? muted : net.IsGlobalAlert ? danger : accent);
            }
            UpdatePriorityAudioState();
            RefreshOverlayState();
            UpdateDiscordAttenuationState();
            PublishMobileRemoteSnapshot();
            RenderChannels();
        }

        /// <summary>
        /// Tokens: "K:&lt;Keys name&gt;" for keys and mouse buttons, "J:&lt;n&gt;:B:&lt;button&gt;"
        /// or "J:&lt;n&gt;:POV:&lt;direction&gt;" for joysticks by their legacy id,
        /// "D:&lt;guid&gt;:…" for DirectInput devices and "H:&lt;vid&gt;:&lt;pid&gt;:…" for raw
        /// HID panels. Anything else becomes "", which callers drop.
        /// </summary>
        private string NormalizeInputToken(string token)
        {
            Keys key;
            // The keyboard form is tried first, so "F1" and "K:F1" both return "K:F1".
            if (TryKeyboardToken(token, out key)) return "K:" + key;
            string[] parts = (token ?? "").Trim().ToUpperInvariant().Split(':');
            // The input is upper-cased before splitting, so "j:0:b:3" becomes "J:0:B:3". Fewer
            // than four parts, or an empty fourth part, gives "".
            if (parts.Length < 4 || parts[3].Length == 0) return "";
            int device;
            int button;
            if (parts[0] == "J" && int.TryParse(parts[1], out device))
            {
                if (parts[2] == "POV") return "J:" + device + ":POV:" + parts[3];
                // Button numbers must parse and be above 0, so "J:0:B:0" gives "".
                return parts[2] == "B" && int.TryParse(parts[3], out button) && button > 0 ? "J:" + device + ":B:" + button : "";
            }
            // DirectInput and HID tokens are kept in their upper-cased form without further
            // checks.
            return parts[0] == "D" || parts[0] == "H" ? string.Join(":", parts) : "";
        }

        /// <summary>
        /// Accepts "K:F1" and a bare "F1" alike; left and right Shift, Ctrl and Alt fold into one
        /// key each.
        /// </summary>
        private static bool TryKeyboardToken(string token, out Keys key)
        {
            key = Keys.None;
            string value = (token ?? "").Trim();
            if (value.StartsWith("K:", StringComparison.OrdinalIgnoreCase)) value = value.Substring(2);
            // Enum.Parse ignores case and also accepts numeric strings. Masking with KeyCode
            // removes the modifier flag bits, so "Shift" becomes None and is rejected, while
            // "ShiftKey" is accepted.
            try { key = (Keys)Enum.Parse(typeof(Keys), value, true) & Keys.KeyCode; }
            catch { return false; }
            if (key == Keys.LShiftKey || key == Keys.RShiftKey) key = Keys.ShiftKey;
            else if (key == Keys.LControlKey || key == Keys.RControlKey) key = Keys.ControlKey;
            else if (key == Keys.LMenu || key == Keys.RMenu) key = Keys.Menu;
            return key != Keys.None;
        }

        /// <summary>
        /// Enter and the left mouse button confirm a binding (the checkmark is clicked with the
        /// left button), so they never become part of it.
        /// </summary>
        private bool IsBindingConfirmInput(string token)
        {
            Keys key;
            // The mouse hook reports buttons as Keys values, so the left button arrives as
            // "K:LButton".
            return TryKeyboardToken(token, out key) && (key == Keys.Return || key == Keys.LButton);
        }

        private List<string> ParseCombo(string combo)
        {
            List<string> tokens = new List<string>();
            foreach (string part in (combo ?? "").Split('+'))
            {
                string token = NormalizeInputToken(part);
                // Invalid parts are dropped, and repeats are kept once in first-seen order. For
                // example, "F1+f1+X" becomes ["K:F1", "K:X"].
                if (token.Length > 0 && !tokens.Contains(token)) tokens.Add(token);
            }
            return tokens;
        }

        /// <summary>
        /// Ctrl, Shift and Alt first, then other keys, then joystick and panel inputs, each by
        /// name: the same inputs always give the same saved combo.
        /// </summary>
        private List<string> SortedInputTokens(IEnumerable<string> inputs)
        {
            // Parsing first normalizes and deduplicates the inputs, so the sort compares canonical
            // tokens.
            List<string> tokens = ParseCombo(string.Join("+", inputs));
            tokens.Sort(delegate(string left, string right)
            {
                int compare = InputWeight(left).CompareTo(InputWeight(right));
                // Ties on weight are broken by display name, ignoring case.
                return compare != 0 ? compare : string.Compare(HumanInputName(left), HumanInputName(right), StringComparison.OrdinalIgnoreCase);
            });
            return tokens;
        }

        private static int InputWeight(string token)
        {
            Keys key;
            if (!TryKeyboardToken(token, out key)) return 20;
            // Ctrl weighs 0, Shift 1 and Alt 2. Other keys weigh 10 and non-keyboard tokens 20.
            return key == Keys.ControlKey ? 0 : key == Keys.ShiftKey ? 1 : key == Keys.Menu ? 2 : 10;
        }

        private string HumanCombo(IEnumerable<string> inputs)
        {
            List<string> names = SortedInputTokens(inputs).ConvertAll(HumanInputName);
            // An empty or fully invalid input list shows as Unknown.
            return names.Count == 0 ? L("Unknown") : string.Join(" + ", names.ToArray());
        }

        private string HumanInputName(string token)
        {
            Keys key;
            if (TryKeyboardToken(token, out key)) return HumanKeyName(key);
            string[] parts = token.Split(':');
            // Raw HID tokens name the device by vendor, product and interface; the others by id.
            int kindAt = parts[0] == "H" ? 4 : 2;
            // At least one part must follow the kind, or the name is Unknown.
            if (parts.Length <= kindAt + 1) return L("Unknown");
            string device = parts[0] == "H" ? "VID_" + parts[1] + " PID_" + parts[2]
                : parts[0] == "D" && directInput != null ? directInput.DeviceNameForToken(token)
                : parts[0] == "J" ? "Joystick " + (int.Parse(parts[1]) + 1) : "";
            // Any kind other than B or POV is shown as a usage.
            string kind = parts[kindAt] == "B" ? "Button" : parts[kindAt] == "POV" ? "POV" : "Usage";
            return ((device.Length == 0 ? "Joystick" : device) + " " + kind + " " + string.Join(":", parts, kindAt + 1, parts.Length - kindAt - 1)).Trim();
        }

        private static string HumanKeyName(Keys key)
        {
            switch (key)
            {
                case Keys.ControlKey: return "Ctrl";
                case Keys.ShiftKey: return "Shift";
                case Keys.Menu: return "Alt";
                case Keys.Capital: return "CapsLock";
                case Keys.Return: return "Enter";
                case Keys.Escape: return "Esc";
                case Keys.Back: return "Backspace";
                case Keys.Prior: return "PageUp";
                case Keys.Next: return "PageDown";
                case Keys.LButton: return "Mouse Left";
                case Keys.RButton: return "Mouse Right";
                case Keys.MButton: return "Mouse Middle";
                case Keys.XButton1: return "Mouse 4";
                case Keys.XButton2: return "Mouse 5";
            }
            int value = (int)key;
            // Values 48–57 are the digit keys D0–D9, and they are shown as the digit alone.
            if (value >= 48 && value <= 57) return ((char)value).ToString();
            // Values 96–105 are the NumPad0–NumPad9 keys.
            if (value >= 96 && value <= 105) return "Num " + (value - 96);
            string name = key.ToString();
            // The Oem prefix is removed, so OemMinus shows as "Minus".
            return name.StartsWith("Oem", StringComparison.Ordinal) ? name.Substring(3) : name;
        }

        /// <summary>
        /// A DirectInput button also counts under its legacy joystick id, so combos saved with
        /// either name match.
        /// </summary>
        private void AddActiveInput(string token)
        {
            activeInputs.Add(token);
            foreach (string alias in NormalizedInputAliases(token)) activeInputs.Add(alias);
        }

        private void RemoveActiveInput(string token)
        {
            // Release removes the same aliases that press added, so no alias is left behind as
            // held.
            activeInputs.Remove(token);
            foreach (string alias in NormalizedInputAliases(token)) activeInputs.Remove(alias);
        }

        /// <summary>
        /// The assigned net one of whose combos is fully held, preferring the combo with the most
        /// inputs: with Ctrl+F1 and F1 both bound, holding Ctrl+F1 picks the Ctrl+F1 net. On equal
        /// counts the later net wins.
        /// </summary>
        private NetInfo FindNetForActiveInputs()
        {
            // Returns quickly when nothing is held.
            if (activeInputs.Count == 0) return null;
            NetInfo best = null;
            int bestCount = 0;
            foreach (NetInfo net in EnumerateViewNets())
            {
                if (!net.Assigned) continue;
                foreach (string combo in config.KeyCombosForNet(GuildIdForNet(net), net.Id))
                {
                    List<string> tokens = ParseCombo(combo);
                    // Combos with fewer tokens than the best so far are skipped, while equal
                    // counts pass, so a later net replaces an earlier one. With Ctrl+F1 on net A
                    // and F1 on net B, holding both picks A whichever net comes first.
                    if (tokens.Count == 0 || tokens.Count < bestCount || !tokens.TrueForAll(activeInputs.Contains)) continue;
                    best = net;
                    bestCount = tokens.Count;
                }
            }
            return best;
        }

        private NetInfo FindNetById(int netId)
        {
            return FindNetByIdForGuild(currentGuildId, netId);
        }

        private NetInfo FindNetByIdForGuild(string guildId, int netId)
        {
            // A null or empty guild means the current guild.
            string wanted = string.IsNullOrEmpty(guildId) ? currentGuildId : guildId;
            foreach (NetInfo net in EnumerateViewNets())
            {
                if (net.Id == netId && GuildIdForNet(net) == wanted) return net;
            }
            return null;
        }

        private string FindMemberName(NetInfo net, string senderId)
        {
            if (net == null) return L("Unknown");
            foreach (ChannelMember member in net.Members)
            {
                if (member.UserId == senderId && !string.IsNullOrEmpty(member.Name)) return member.Name;
            }
            // When no member with a name matches, the raw sender id is returned; a null net gives
            // Unknown.
            return senderId;
        }

        /// <summary>
        /// Installs the keyboard and mouse hooks that are missing: at start, and every 15 s for
        /// one that could not be installed.
        /// </summary>
        private void InputHookWatchdogTick()
        {
            // Nothing is installed during shutdown, and each hook is retried only while its field
            // is still null.
            if (closing) return;
            if (keyboardHook == null) keyboardHook = InstallInputHook(false);
            if (mouseHook == null) mouseHook = InstallInputHook(true);
        }

        /// <summary>
        /// A low-level hook reports keys and mouse buttons as "K:" tokens, like the other inputs.
        /// </summary>
        private IDisposable InstallInputHook(bool mouseButtons)
        {
            try
            {
                GlobalKeyboardHook hook = new GlobalKeyboardHook(mouseButtons);
                // The token comes from the Keys name, so F1 gives "K:F1" and the left mouse button
                // gives "K:LButton".
                hook.KeyDown += delegate(Keys key) { OnInputPressed("K:" + key); };
                hook.KeyUp += delegate(Keys key) { OnInputReleased("K:" + key); };
                return hook;
            }
            catch (Exception ex)
            {
                CrashLog.Info((mouseButtons ? "Mouse" : "Keyboard") + " hook unavailable: " + ex.Message);
                // Returning null leaves the field empty, so the watchdog tries again on its next
                // tick.
                return null;
            }
        }

        /// <summary>
        /// Every 50 ms the bound and held keys are read from the key state, so a press or release
        /// a hook missed (focus changes, a hook Windows dropped) still starts or ends transmit.
        /// </summary>
        private void InputStatePollTick()
        {
            // Polling pauses during shutdown, while the network panel is hidden, and while a
            // binding is being captured.
            if (closing || networkPanel.Visibility != Visibility.Visible || waitingForKeyNetId > 0) return;
            // The watched set is the union of inputs the poll saw held, inputs held from any
            // source, and every token bound to an assigned net that can transmit.
            HashSet<string> watched = new HashSet<string>(polledActiveInputs);
            foreach (string token in activeInputs) watched.Add(token);
            foreach (NetInfo net in EnumerateViewNets())
            {
                if (!net.Assigned || !net.CanTransmit) continue;
                foreach (string combo in config.KeyCombosForNet(GuildIdForNet(net), net.Id)) watched.UnionWith(ParseCombo(combo));
            }
            foreach (string token in watched)
            {
                Keys key;
                // Only keyboard and mouse tokens can be read from key state; joystick and panel
                // tokens are skipped.
                if (!token.StartsWith("K:", StringComparison.Ordinal) || !TryKeyboardToken(token, out key)) continue;
                bool down = GlobalKeyboardHook.IsKeyDown(key);
                // A press is raised only when the poll sees the input down for the first time and
                // it is not already held, so a press the hook already reported is not raised
                // twice. A release is raised when the input is up and either the poll or
                // activeInputs still had it. For example, a release of F1 that the hook missed
                // still ends transmit.
                if (down && polledActiveInputs.Add(token) && !activeInputs.Contains(token)) OnInputPressed(token);
                else if (!down && (polledActiveInputs.Remove(token) | activeInputs.Contains(token))) OnInputReleased(token);
            }
        }
    }
}
