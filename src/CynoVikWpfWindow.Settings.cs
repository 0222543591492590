/*
 * Builds the Settings tab as a list of sections. Each control writes its config field, schedules a
 * save through SaveConfigSoon, and calls whatever applies that setting live, such as an audio
 * restart, an overlay move, or a static or Discord volume update. The same class half also creates
 * the desktop overlay windows on demand and runs the falling-petal theme effect on a 33 ms
 * DispatcherTimer. It hosts the local page the OBS streamer overlay reads, answering each page
 * request with a snapshot built on the UI thread. Slider labels are kept as refresh actions so a
 * language change can redraw them with their current values.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Color = System.Drawing.Color;

namespace CynoVik.Client
{
    // The Settings tab, the overlay, the OBS streamer overlay and the theme effects.
    // Each setting is saved to the config (SaveConfigSoon) and applied where it is read.
    internal sealed partial class CynoVikWpfWindow : Window
    {
        /// <summary>
        /// Fallback receive colour for a net that has no saved one; it goes to
        /// config.ReceiveOverlayColorForNet as an ARGB int and comes back through Color.FromArgb.
        /// </summary>
        private static readonly Color DefaultReceiveOverlayColor = Color.FromArgb(116, 197, 255);
        /// <summary>
        /// The order here is the order of the position combo. Each code is both the language key
        /// for its label (L(code)) and the value stored in config.OverlayPosition.
        /// </summary>
        private static readonly string[] OverlayPositionCodes = { "TopRight", "TopLeft", "BottomRight", "BottomLeft", "Custom" };
        /// <summary>
        /// One refresh action is added per SettingsSlider call. RefreshSettingsLabels reruns every
        /// one, so each slider label is rebuilt from its own key and its slider's current value.
        /// </summary>
        private readonly List<Action> settingsLabelRefreshers = new List<Action>();
        /// <summary>
        /// Kept in step with themeEffectCanvas.Children: petals are added to both together and
        /// cleared from both together in ApplyOverlayThemeEffects.
        /// </summary>
        private readonly List<ThemePetal> themePetals = new List<ThemePetal>();
        /// <summary>
        /// A single generator is shared by every ResetThemePetal call.
        /// </summary>
        private readonly Random themeEffectRandom = new Random();
        /// <summary>
        /// Both timers are created on first need and then reused. Later calls only stop, retime or
        /// start them, so at most one tick handler is ever attached to each.
        /// </summary>
        private DispatcherTimer themeEffectTimer, udpVoiceRestartTimer;
        /// <summary>
        /// Null while the overlay page is not being served. ApplyStreamerOverlayServer creates and
        /// disposes it, and RunObsStreamerOverlaySetup refuses to run while it is null.
        /// </summary>
        private StreamerOverlayServer streamerOverlayServer;
        /// <summary>
        /// Assigned when the streamer section is built; UpdateStreamerOverlayStatus writes into it
        /// through SetStatusText.
        /// </summary>
        private TextBlock streamerOverlayStatusText;

        /// <summary>
        /// A section list on the left selects one section panel on the right, as in the Shard
        /// Controls tab.
        /// </summary>
        private FrameworkElement BuildSettingsContent()
        {
            // Two columns: a fixed 250-pixel section list and a star column that takes the rest of
            // the width.
            Grid content = new Grid();
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(250) });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Border navBox = PanelBox();
            navBox.Margin = new Thickness(0, 0, 12, 12);
            StackPanel nav = new StackPanel();
            nav.Children.Add(SectionTitleL("ChooseSection"));
            navBox.Child = nav;
            content.Children.Add(navBox);
            ContentControl host = new ContentControl();
            // Only the right-hand panel scrolls. The section builder swaps the panel shown inside
            // host, so the list on the left stays in place.
            ScrollViewer scroller = new ScrollViewer { Content = host, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(0, 0, 0, 12) };
            Grid.SetColumn(scroller, 1);
            content.Children.Add(scroller);

            // Also stored in the settingsSections field, so code elsewhere in the class reaches
            // the same builder and its button and panel lists.
            SettingsSectionBuilder sections = settingsSections = new SettingsSectionBuilder { navStack = nav, sectionButtons = new List<Button>(), sectionPanels = new List<Border>(), contentHost = host, window = this };
            sections.selectSection = sections.SelectSection;
            // The order of these AddSection calls sets the order in the list and the index of each
            // section; index 0, the audio section, is the one shown first.
            sections.AddSection("AudioSettings", BuildAudioSettingsSection());
            sections.AddSection("PttTiming", BuildPttTimingSection());
            sections.AddSection("DiscordAttenuation", BuildDiscordAttenuationSection());
            sections.AddSection("MobileRemote", BuildMobileRemoteSettingsSection());
            sections.AddSection("OverlaySettings", BuildOverlaySettingsSection());
            sections.AddSection("CustomColorScheme", BuildCustomColorSchemeSection());
            sections.AddSection("StreamerOverlay", BuildStreamerOverlaySection());
            sections.AddSection("Diagnostics", BuildDiagnosticsSection());
            sections.SelectSection(0);
            return content;
        }

        private StackPanel BuildAudioSettingsSection()
        {
            StackPanel stack = SettingsSection("AudioSettings");
            stack.Children.Add(FieldLabelL("InputDevice"));
            // The combos must be assigned before LoadDevices runs, because it clears, fills and
            // selects in these fields.
            inputCombo = Combo(360);
            stack.Children.Add(inputCombo);
            stack.Children.Add(FieldLabelL("OutputDevice"));
            outputCombo = Combo(360);
            stack.Children.Add(outputCombo);
            LoadDevices();
            // The gain is applied to every captured frame as it is read, so a change is heard at
            // once on the air and in the radio console's mic test.
            SettingsSlider(stack, "MicrophoneGain", ClientConfig.MinMicGainPercent, ClientConfig.MaxMicGainPercent, config.MicGainPercent, v => config.MicGainPercent = v);
            // The mic test is the radio console's (one micTestButton).
            Button saveAudio = UiButtonL("SaveAudio", true);
            // Device choices take effect only through this button, unlike most settings here,
            // which are saved and applied on change.
            saveAudio.Click += delegate { SaveAudioSettings(); };
            stack.Children.Add(ButtonRow(saveAudio));

            stack.Children.Add(FieldLabelL("DisplayName"));
            // Every keystroke goes to SaveDisplayNameFrom, and MaxLength caps typed input at 32
            // characters.
            settingsDisplayNameBox = TextField(config.DisplayName, 360);
            settingsDisplayNameBox.MaxLength = 32;
            settingsDisplayNameBox.TextChanged += delegate { SaveDisplayNameFrom(settingsDisplayNameBox); };
            stack.Children.Add(settingsDisplayNameBox);

            SettingsSlider(stack, "InboundChirpVolume", 0, 100, config.RadioCueVolume, v => config.RadioCueVolume = v);
            stack.Children.Add(FieldLabelL("DefaultInboundChirp"));
            inboundChirpSoundCombo = Combo(360);
            Button previewInbound = ChirpPreviewButton(L("PreviewInboundChirp"));
            previewInbound.Click += delegate { PreviewChirpSound(false); };
            stack.Children.Add(AudioPickerRow(inboundChirpSoundCombo, previewInbound));
            SettingsSlider(stack, "OutboundChirpVolume", 0, 100, config.OutboundRadioCueVolume, v => config.OutboundRadioCueVolume = v);
            stack.Children.Add(FieldLabelL("OutboundChirp"));
            outboundChirpSoundCombo = Combo(360);
            Button previewOutbound = ChirpPreviewButton(L("PreviewOutboundChirp"));
            previewOutbound.Click += delegate { PreviewChirpSound(true); };
            stack.Children.Add(AudioPickerRow(outboundChirpSoundCombo, previewOutbound));

            // Both the check and the volume call UpdateStaticAudioState after updating config, so
            // the static can be heard changing at once.
            stack.Children.Add(SettingsCheck("EnableReceiveStatic", "", config.RadioStaticEnabled, on => { config.RadioStaticEnabled = on; UpdateStaticAudioState(); }));
            SettingsSlider(stack, "ReceiveStaticVolume", 0, 100, config.RadioStaticVolume, v => { config.RadioStaticVolume = v; UpdateStaticAudioState(); });
            stack.Children.Add(FieldLabelL("ReceiveStaticSound"));
            radioStaticSoundCombo = Combo(360);
            stack.Children.Add(radioStaticSoundCombo);

            // The combos are filled before their handlers are attached, so filling them saves
            // nothing; a rescan refills them through RefreshChirpSoundControls.
            ChirpSoundLibrary.EnsureDirectories();
            StaticSoundLibrary.EnsureFiles();
            PopulateChirpCombo(inboundChirpSoundCombo, ChirpSoundLibrary.InboundOptions(), config.InboundRadioCueSound);
            PopulateChirpCombo(outboundChirpSoundCombo, ChirpSoundLibrary.OutboundOptions(), config.OutboundRadioCueSound);
            PopulateStaticCombo(radioStaticSoundCombo, StaticSoundLibrary.Options(), config.RadioStaticSound);
            // The as-casts make the handlers ignore a null selection, for example while a combo is
            // cleared during a rescan. No empty option id is written into config that way.
            inboundChirpSoundCombo.SelectionChanged += delegate
            {
                ChirpSoundOption option = inboundChirpSoundCombo.SelectedItem as ChirpSoundOption;
                if (option == null) return;
                config.InboundRadioCueSound = option.Id;
                SaveConfigSoon();
                // Only the inbound choice also redraws the channel list; the outbound handler just
                // saves.
                RenderChannels();
            };
            outboundChirpSoundCombo.SelectionChanged += delegate
            {
                ChirpSoundOption option = outboundChirpSoundCombo.SelectedItem as ChirpSoundOption;
                if (option == null) return;
                config.OutboundRadioCueSound = option.Id;
                SaveConfigSoon();
            };
            radioStaticSoundCombo.SelectionChanged += delegate
            {
                StaticSoundOption option = radioStaticSoundCombo.SelectedItem as StaticSoundOption;
                if (option == null) return;
                config.RadioStaticSound = option.Id;
                SaveConfigSoon();
                UpdateStaticAudioState();
            };

            Button chirpFolder = UiButtonL("ChirpFolder", false);
            // The folders open at the library paths that EnsureDirectories and EnsureFiles
            // prepared above.
            chirpFolder.Click += delegate { OpenFolder(ChirpSoundLibrary.DirectoryPath); };
            Button staticFolder = UiButtonL("StaticFolder", false);
            staticFolder.Click += delegate { OpenFolder(StaticSoundLibrary.DirectoryPath); };
            Button rescan = UiButtonL("Rescan", true);
            rescan.Click += delegate { RefreshChirpSoundControls(); };
            stack.Children.Add(ButtonRow(chirpFolder, staticFolder, rescan));

            // SetUdpVoiceTransportEnabled stores the flag and may schedule an audio restart.
            // SettingsCheck then calls SaveConfigSoon after it.
            stack.Children.Add(SettingsCheck("ExperimentalUdpVoice", "ExperimentalUdpVoiceTooltip", config.UseUdpVoiceTransport, SetUdpVoiceTransportEnabled));
            return stack;
        }

        private StackPanel BuildPttTimingSection()
        {
            StackPanel stack = SettingsSection("PttTiming");
            stack.Children.Add(SettingsCheck("EnableReleaseDelay", "ReleaseDelayTooltip", config.PttReleaseDelayEnabled, SetPttReleaseDelayEnabled));
            // Left empty here; UpdatePttReleaseDelayUi fills it, both below for the first time and
            // on every slider change.
            pttReleaseDelayText = FieldLabel("");
            stack.Children.Add(pttReleaseDelayText);
            pttReleaseDelaySlider = Slider(0, ClientConfig.MaxPttReleaseDelayMs, config.PttReleaseDelayMs);
            pttReleaseDelaySlider.Width = 360;
            // Snapping keeps the value on tick marks, and the handler still rounds it to whole
            // milliseconds before storing it.
            pttReleaseDelaySlider.IsSnapToTickEnabled = true;
            pttReleaseDelaySlider.ValueChanged += delegate
            {
                // The order is config, then label, then save, so UpdatePttReleaseDelayUi already
                // sees the new value.
                config.PttReleaseDelayMs = (int)Math.Round(pttReleaseDelaySlider.Value);
                UpdatePttReleaseDelayUi();
                SaveConfigSoon();
            };
            stack.Children.Add(pttReleaseDelaySlider);
            UpdatePttReleaseDelayUi();
            return stack;
        }

        private StackPanel BuildDiscordAttenuationSection()
        {
            StackPanel stack = SettingsSection("DiscordAttenuation");
            // The check and the slider both call UpdateDiscordAttenuationState after changing
            // config, so the new level applies without a restart.
            stack.Children.Add(SettingsCheck("LowerDiscord", "LowerDiscordTooltip", config.DiscordAttenuationEnabled, on => { config.DiscordAttenuationEnabled = on; UpdateDiscordAttenuationState(); }));
            SettingsSlider(stack, "DiscordAttenuatedVolume", 0, 100, config.DiscordAttenuationPercent, v => { config.DiscordAttenuationPercent = v; UpdateDiscordAttenuationState(); });
            return stack;
        }

        private StackPanel BuildOverlaySettingsSection()
        {
            StackPanel stack = SettingsSection("OverlaySettings");
            // The enable flag is set first, because EnsureOverlayWindows does nothing while it is
            // false. The other steps then apply, refresh and flash the overlay in that order.
            stack.Children.Add(SettingsCheck("EnableOverlay", "", config.OverlayEnabled, on =>
            {
                config.OverlayEnabled = on;
                EnsureOverlayWindows();
                ApplyOverlaySettings();
                RefreshOverlayState();
                PulseOverlayPreview();
            }));

            stack.Children.Add(FieldLabelL("OverlayPosition"));
            overlayPositionCombo = Combo(360);
            // The combo is filled and selected before the handler is attached, so the first
            // selection does not trigger OverlayMoved.
            UpdateOverlayPositionLabels();
            overlayPositionCombo.SelectionChanged += delegate
            {
                OverlayPositionOption option = overlayPositionCombo.SelectedItem as OverlayPositionOption;
                // The equality guard drops selections that match the saved code, such as those
                // made when UpdateOverlayPositionLabels rebuilds the items in a new language.
                if (option == null || option.Code == config.OverlayPosition) return;
                config.OverlayPosition = option.Code;
                OverlayMoved();
            };
            stack.Children.Add(overlayPositionCombo);

            stack.Children.Add(FieldLabelL("OverlayDisplay"));
            overlayDisplayCombo = Combo(360);
            // This may write a substitute display back to config and schedule a save, if the saved
            // display is gone.
            LoadOverlayDisplays();
            overlayDisplayCombo.SelectionChanged += delegate
            {
                OverlayScreenOption option = overlayDisplayCombo.SelectedItem as OverlayScreenOption;
                // Selecting the display already saved, as LoadOverlayDisplays does on a rescan,
                // does not move the overlay.
                if (option == null || option.DeviceName == config.OverlayScreenDeviceName) return;
                config.OverlayScreenDeviceName = option.DeviceName;
                OverlayMoved();
            };
            Button rescanDisplays = UiButtonL("Rescan", false);
            rescanDisplays.Click += delegate { RescanOverlayDisplays(); };
            WrapPanel displayRow = new WrapPanel();
            displayRow.Children.Add(overlayDisplayCombo);
            displayRow.Children.Add(rescanDisplays);
            stack.Children.Add(displayRow);

            // The label is set once from the saved value here; after that only the slider handler
            // below updates it.
            overlayScaleText = FieldLabel(ClientLanguage.Format(config.LanguageCode, "OverlaySize", config.OverlayScalePercent));
            stack.Children.Add(overlayScaleText);
            overlayScaleSlider = Slider(ClientConfig.MinOverlayScalePercent, ClientConfig.MaxOverlayScalePercent, config.OverlayScalePercent);
            overlayScaleSlider.Width = 360;
            overlayScaleSlider.ValueChanged += delegate
            {
                // Clamped and rounded, then compared with the saved value. For example, slider
                // values 99.6 and 100.2 both become 100, so the second event changes nothing.
                int value = ClientConfig.ClampOverlayScale((int)Math.Round(overlayScaleSlider.Value));
                if (value == config.OverlayScalePercent) return;
                config.OverlayScalePercent = value;
                overlayScaleText.Text = ClientLanguage.Format(config.LanguageCode, "OverlaySize", value);
                OverlayMoved();
            };
            stack.Children.Add(overlayScaleSlider);
            Button advanced = UiButtonL("AdvancedOverlayCustomization", false);
            advanced.Click += delegate { OpenAdvancedOverlayCustomization(); };
            stack.Children.Add(ButtonRow(advanced));

            // UpdatePriorityAudioState is called after each change, so the new attenuation applies
            // at once.
            SettingsSlider(stack, "PriorityAttenuation", 0, 100, config.PriorityAttenuationPercent, v => { config.PriorityAttenuationPercent = v; UpdatePriorityAudioState(); });

            Button saveWindow = UiButtonL("SaveWindow", false);
            saveWindow.Click += delegate
            {
                // The window layout is saved only by this explicit click; the reset button clears
                // it through ResetSavedWindowBounds.
                SaveWindowBounds();
                SetNetworkStatusL("StatusWindowLayoutSaved", accent);
            };
            Button resetWindow = UiButtonL("ResetWindow", false);
            resetWindow.Click += delegate { ResetSavedWindowBounds(); };
            stack.Children.Add(ButtonRow(saveWindow, resetWindow));
            return stack;
        }

        private StackPanel BuildCustomColorSchemeSection()
        {
            StackPanel stack = SettingsSection("CustomColorScheme");
            StackPanel row = new StackPanel();
            customThemeButton = UiButtonL("CustomColorScheme", true);
            customThemeButton.Click += delegate { OpenCustomThemeEditor(); };
            row.Children.Add(ButtonRow(customThemeButton));
            // The row is kept in a field, and RefreshCustomThemeAccess is run once now against it.
            customThemeRow = row;
            stack.Children.Add(row);
            RefreshCustomThemeAccess();
            return stack;
        }

        private StackPanel BuildStreamerOverlaySection()
        {
            StackPanel stack = SettingsSection("StreamerOverlay");
            // Toggling starts or stops the page server at once through ApplyStreamerOverlayServer.
            stack.Children.Add(SettingsCheck("EnableStreamerOverlay", "EnableStreamerOverlayTooltip", config.StreamerOverlayEnabled, on => { config.StreamerOverlayEnabled = on; ApplyStreamerOverlayServer(); }));
            Button copyUrl = UiButtonL("CopyOverlayUrl", false);
            copyUrl.Click += delegate
            {
                // StreamerOverlayUrl gives the live server's address, or the default-port address
                // when nothing is running, so copy and preview still give an address.
                Clipboard.SetText(StreamerOverlayUrl());
                UpdateStreamerOverlayStatus(StreamerOverlayUrl(), accent);
            };
            Button preview = UiButtonL("Preview", false);
            preview.Click += delegate { OpenExternal(StreamerOverlayUrl()); };
            stack.Children.Add(ButtonRow(copyUrl, preview));

            stack.Children.Add(FieldLabelL("ObsWebSocketUrl"));
            TextBox obsUrl = TextField(config.StreamerOverlayObsUrl, 360);
            // The address is cleaned when it is saved and when setup connects, not while typing.
            obsUrl.TextChanged += delegate { config.StreamerOverlayObsUrl = obsUrl.Text.Trim(); SaveConfigSoon(); };
            stack.Children.Add(obsUrl);
            stack.Children.Add(FieldLabelL("ObsBrowserCanvas"));
            TextBox width = TextField(config.StreamerOverlayWidth.ToString(), 100);
            width.ToolTip = L("ObsBrowserWidthTooltip");
            // Text that does not parse as an integer leaves config unchanged. For example, typing
            // "12a" keeps the last value that parsed, and saves happen only on a successful parse.
            width.TextChanged += delegate { int value; if (int.TryParse(width.Text, out value)) { config.StreamerOverlayWidth = value; SaveConfigSoon(); } };
            TextBox height = TextField(config.StreamerOverlayHeight.ToString(), 100);
            height.ToolTip = L("ObsBrowserHeightTooltip");
            height.TextChanged += delegate { int value; if (int.TryParse(height.Text, out value)) { config.StreamerOverlayHeight = value; SaveConfigSoon(); } };
            WrapPanel canvas = new WrapPanel();
            canvas.Children.Add(width);
            canvas.Children.Add(height);
            stack.Children.Add(canvas);
            stack.Children.Add(ParagraphL("ObsSetupHelp"));
            Button autoSetup = UiButtonL("AutoSetupObs", true);
            // The first attempt goes without a password; the worker can prompt for one if OBS asks
            // for it.
            autoSetup.Click += delegate { RunObsStreamerOverlaySetup(""); };
            stack.Children.Add(ButtonRow(autoSetup));
            // Created empty; later messages from the server, copy and setup steps go into it.
            streamerOverlayStatusText = Paragraph("");
            stack.Children.Add(streamerOverlayStatusText);
            return stack;
        }

        private StackPanel BuildDiagnosticsSection()
        {
            StackPanel stack = SettingsSection("Diagnostics");
            // SetRuntimeLogGeneration receives the new state, and the config is saved by
            // SettingsCheck afterwards.
            stack.Children.Add(SettingsCheck("GenerateRuntimeLogs", "GenerateRuntimeLogsTooltip", config.GenerateRuntimeLogs, SetRuntimeLogGeneration));
            Button viewLogs = UiButtonL("ViewLogs", false);
            // Opens CrashLog's log folder, whether or not runtime logging is on.
            viewLogs.Click += delegate { OpenFolder(CrashLog.LogsDirectory); };
            stack.Children.Add(ButtonRow(viewLogs));
            return stack;
        }

        private StackPanel SettingsSection(string titleKey)
        {
            StackPanel stack = new StackPanel();
            stack.Children.Add(SectionTitleL(titleKey));
            return stack;
        }

        /// <summary>
        /// A user's click changes the setting; the config is then saved soon.
        /// </summary>
        private CheckBox SettingsCheck(string key, string tooltipKey, bool isChecked, Action<bool> changed)
        {
            CheckBox check = CheckL(key, isChecked);
            // Callers pass "" when there is no tooltip, and this check skips it.
            if (tooltipKey.Length > 0) check.ToolTip = L(tooltipKey);
            check.Click += delegate
            {
                // An indeterminate or null IsChecked counts as off. The change runs before the
                // save, so the saved config holds the new value.
                changed(check.IsChecked == true);
                SaveConfigSoon();
            };
            return check;
        }

        /// <summary>
        /// The label is a template with the value in it ("… {0}%"), redrawn on a language change
        /// through RefreshDynamicLanguageLabels.
        /// </summary>
        private void SettingsSlider(StackPanel stack, string key, int minimum, int maximum, int value, Action<int> changed)
        {
            TextBlock label = FieldLabel("");
            Slider slider = Slider(minimum, maximum, value);
            slider.Width = 360;
            // The value is rounded before formatting. For example, slider 37.6 shows the template
            // with 38, and the same 38 goes to the changed action.
            Action refresh = delegate { label.Text = ClientLanguage.Format(config.LanguageCode, key, (int)Math.Round(slider.Value)); };
            refresh();
            // Registered so RefreshSettingsLabels can redraw this label in another language using
            // the slider's value at that time.
            settingsLabelRefreshers.Add(refresh);
            slider.ValueChanged += delegate
            {
                // The order is label, then config, then a scheduled save.
                refresh();
                changed((int)Math.Round(slider.Value));
                SaveConfigSoon();
            };
            stack.Children.Add(label);
            stack.Children.Add(slider);
        }

        private void RefreshSettingsLabels()
        {
            foreach (Action refresh in settingsLabelRefreshers) refresh();
        }

        private void LoadDevices()
        {
            // Each list is cleared before refilling, so a repeat call does not duplicate entries.
            // SelectDevice then picks the saved ids.
            inputCombo.Items.Clear();
            foreach (AudioDevice device in AudioDevices.Inputs()) inputCombo.Items.Add(device);
            outputCombo.Items.Clear();
            foreach (AudioDevice device in AudioDevices.Outputs()) outputCombo.Items.Add(device);
            SelectDevice(inputCombo, config.InputDeviceId);
            SelectDevice(outputCombo, config.OutputDeviceId);
        }

        /// <summary>
        /// The audio path reads the devices from the combos; saving stores them and, on a live
        /// network, restarts the audio so the new devices take over.
        /// </summary>
        private void SaveAudioSettings()
        {
            AudioDevice input = inputCombo.SelectedItem as AudioDevice;
            AudioDevice outputDevice = outputCombo.SelectedItem as AudioDevice;
            // Both devices are required. With either missing, nothing is stored and a warning is
            // shown.
            if (input == null || outputDevice == null)
            {
                SetNetworkStatusL("StatusSelectAudioDevices", warn);
                return;
            }
            config.InputDeviceId = input.Id;
            config.OutputDeviceId = outputDevice.Id;
            // The config is written immediately rather than through SaveConfigSoon, so the new
            // device ids are on disk before any restart.
            config.Save();
            if (!IsNetworkLive())
            {
                SetNetworkStatusL("StatusAudioSaved", accent);
                return;
            }
            SetNetworkStatusL("StatusAudioSavedRestarting", warn);
            // The audio is stopped and then readied again, so the new device ids are used when it
            // starts again.
            StopAudio(true, false);
            EnsureAudioReady();
        }

        private bool IsNetworkLive()
        {
            // The socket must exist and be open, and there must be a current view; any one missing
            // counts as offline.
            return socket != null && socket.IsOpen && currentView != null;
        }

        /// <summary>
        /// The voice transport is chosen when audio starts, so a change reconnects it: at once
        /// when idle, else once transmit ends.
        /// </summary>
        private void SetUdpVoiceTransportEnabled(bool enabled)
        {
            config.UseUdpVoiceTransport = enabled;
            if (!IsNetworkLive()) return;
            // A positive activeNetId is taken to mean a transmission is in progress.
            bool transmitting = activeNetId > 0;
            // The status keys differ by case: while transmitting, the message says the change
            // waits for idle; otherwise it says a reconnect follows.
            if (transmitting) SetNetworkStatusL(enabled ? "StatusUdpVoiceEnabledIdle" : "StatusUdpVoiceDisabledIdle", warn);
            else SetNetworkStatusL(enabled ? "StatusUdpVoiceEnabledReconnect" : "StatusUdpVoiceDisabledReconnect", warn);
            if (udpVoiceRestartTimer == null)
            {
                udpVoiceRestartTimer = new DispatcherTimer();
                // While transmitting, the tick returns and leaves the timer running, so it polls
                // every 250 ms until transmit ends. When closing, it stops without restarting
                // audio.
                udpVoiceRestartTimer.Tick += delegate
                {
                    if (activeNetId > 0 && !closing) return;
                    udpVoiceRestartTimer.Stop();
                    if (closing || !IsNetworkLive()) return;
                    StopAudio(true, false);
                    EnsureAudioReady();
                };
            }
            // One restart however often the setting is toggled meanwhile.
            udpVoiceRestartTimer.Stop();
            // A 1 ms interval when idle makes the restart happen almost at once, on the next
            // dispatcher pass; 250 ms is the polling rate while transmitting.
            udpVoiceRestartTimer.Interval = TimeSpan.FromMilliseconds(transmitting ? 250 : 1);
            udpVoiceRestartTimer.Start();
        }

        private void OverlayMoved()
        {
            // This is shared by the position, display and scale controls. Each saves, reapplies
            // the overlay settings, refreshes state and flashes a preview.
            SaveConfigSoon();
            ApplyOverlaySettings();
            RefreshOverlayState();
            PulseOverlayPreview();
        }

        /// <summary>
        /// Rebuilds the position choices in the current language, keeping the saved position
        /// selected.
        /// </summary>
        private void UpdateOverlayPositionLabels()
        {
            // The combo is null until the overlay section is built, so a language change before
            // then has nothing to relabel.
            if (overlayPositionCombo == null) return;
            overlayPositionCombo.Items.Clear();
            // Items are rebuilt with labels in the current language, then SelectOverlayPosition
            // picks the saved code again.
            foreach (string code in OverlayPositionCodes) overlayPositionCombo.Items.Add(new OverlayPositionOption(code, L(code)));
            SelectOverlayPosition();
        }

        /// <summary>
        /// Lists the displays; the saved one is selected, else the primary, else the first. The
        /// display resolved is saved back, so a display that went away is replaced in the config.
        /// </summary>
        private void LoadOverlayDisplays()
        {
            if (overlayDisplayCombo == null) return;
            overlayDisplayCombo.Items.Clear();
            int selectedIndex = -1;
            int primaryIndex = -1;
            List<DisplayInfo> displays = DisplayCatalog.GetDisplays();
            for (int i = 0; i < displays.Count; i++)
            {
                OverlayScreenOption option = new OverlayScreenOption(displays[i]);
                overlayDisplayCombo.Items.Add(option);
                // Matching is by DeviceName. If several match, the last one wins, but only the
                // first primary display is recorded.
                if (option.DeviceName == config.OverlayScreenDeviceName) selectedIndex = i;
                if (displays[i].Primary && primaryIndex < 0) primaryIndex = i;
            }
            // For example, if the saved name is not found and displays are [A, B(primary)], index
            // 1 is chosen and config is rewritten to B.
            if (selectedIndex < 0) selectedIndex = primaryIndex;
            if (selectedIndex < 0 && overlayDisplayCombo.Items.Count > 0) selectedIndex = 0;
            // With no displays at all, nothing is selected and the saved name is left as it is.
            if (selectedIndex >= 0) overlayDisplayCombo.SelectedIndex = selectedIndex;
            OverlayScreenOption selected = overlayDisplayCombo.SelectedItem as OverlayScreenOption;
            if (selected != null && config.OverlayScreenDeviceName != selected.DeviceName)
            {
                config.OverlayScreenDeviceName = selected.DeviceName;
                SaveConfigSoon();
            }
        }

        /// <summary>
        /// The status HUD and the ACARS banner exist once the overlay has been enabled; turning
        /// it off later only clears them (ApplyOverlaySettings).
        /// </summary>
        private void EnsureOverlayWindows()
        {
            // Windows are created at most once, only while enabled and not closing; later calls
            // return early.
            if (closing || !config.OverlayEnabled || overlayWindow != null) return;
            overlayWindow = new WpfOverlayWindow();
            acarsOverlayWindow = new WpfOverlayWindow();
            // Language and glow are applied before ConfigureOverlayWindow, so both windows are set
            // up fully when they are configured.
            ApplyOverlayLanguage();
            ApplyOverlayThemeEffects();
            ConfigureOverlayWindow();
        }

        private void ApplyOverlayLanguage()
        {
            if (overlayWindow != null) overlayWindow.ApplyLanguage(L);
            if (acarsOverlayWindow != null) acarsOverlayWindow.ApplyLanguage(L);
        }

        /// <summary>
        /// The theme's main screen effect (falling petals) is rebuilt in the theme's effect
        /// colour, and its overlay glow, if any, lights the overlay cards.
        /// </summary>
        private void ApplyOverlayThemeEffects()
        {
            // The canvas and the list are cleared together, so EnsureThemeEffectPetals rebuilds
            // every petal. The fill brush is fixed when a petal is created, so this is how a new
            // effect colour reaches them.
            if (themeEffectCanvas != null) themeEffectCanvas.Children.Clear();
            themePetals.Clear();
            EnsureThemeEffectPetals();
            string glow = activeTheme.OverlayGlow ?? "";
            // An empty value or "none" in any case means no glow, and the windows receive
            // Color.Empty.
            bool flat = glow.Length == 0 || string.Equals(glow, "none", StringComparison.OrdinalIgnoreCase);
            Color glowColor = flat ? Color.Empty : ThemeEffectColor();
            if (overlayWindow != null) overlayWindow.ApplyGlow(glowColor);
            if (acarsOverlayWindow != null) acarsOverlayWindow.ApplyGlow(glowColor);
        }

        private Color ThemeEffectColor()
        {
            // A theme with no effect colour of its own uses the current accent.
            return activeTheme.EffectColor.IsEmpty ? accent : activeTheme.EffectColor;
        }

        /// <summary>
        /// Fills the effect canvas with petals for its size (more for a larger window) and runs
        /// the animation while the theme has a main screen effect.
        /// </summary>
        private void EnsureThemeEffectPetals()
        {
            if (themeEffectCanvas == null) return;
            if (string.IsNullOrEmpty(activeTheme.MainScreenEffect))
            {
                if (themeEffectTimer != null) themeEffectTimer.Stop();
                return;
            }
            double width = themeEffectCanvas.ActualWidth, height = themeEffectCanvas.ActualHeight;
            // Before layout the canvas has no size, so no petals are made and the timer is not
            // started on this call.
            if (width <= 0 || height <= 0) return;
            // One petal per 40,000 square pixels, clamped to 8–40. For example, 1200×800 gives 24,
            // 400×300 gives 3 and so rises to 8, and 2560×1440 gives 92 and so drops to 40.
            int wanted = Math.Max(8, Math.Min(40, (int)(width * height / 40000)));
            // Petals are only ever added here; a smaller window keeps the petals it already has.
            while (themePetals.Count < wanted)
            {
                ThemePetal petal = NewThemePetal();
                ResetThemePetal(petal, width, height, true);
                themePetals.Add(petal);
                themeEffectCanvas.Children.Add(petal.Visual);
            }
            if (themeEffectTimer == null)
            {
                // 33 ms is about 30 animation steps per second.
                themeEffectTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
                themeEffectTimer.Tick += delegate { AnimateThemePetals(); };
            }
            themeEffectTimer.Start();
        }

        private ThemePetal NewThemePetal()
        {
            ThemePetal petal = new ThemePetal { Visual = new Canvas { IsHitTestVisible = false }, Petals = new List<Path>(), Translate = new TranslateTransform(), Rotate = new RotateTransform(), Scale = new ScaleTransform() };
            // One brush per petal is shared by both shapes, so both leaves have the same colour
            // and strength.
            Brush fill = ToBrush(ThemeEffectColor(), 0.55);
            for (int i = 0; i < 2; i++)
            {
                // The same leaf outline is drawn twice, the second copy turned 34 degrees, to give
                // a two-leaf petal.
                Path shape = new Path { Data = Geometry.Parse("M0,0 C3,-5 10,-6 14,0 C10,6 3,5 0,0 Z"), Fill = fill, RenderTransform = new RotateTransform(i * 34) };
                petal.Petals.Add(shape);
                petal.Visual.Children.Add(shape);
            }
            // The order matters: scale, then rotate about the petal's own origin, then move to X,
            // Y. Reversing it would swing petals around the canvas origin.
            TransformGroup transforms = new TransformGroup();
            transforms.Children.Add(petal.Scale);
            transforms.Children.Add(petal.Rotate);
            transforms.Children.Add(petal.Translate);
            petal.Visual.RenderTransform = transforms;
            return petal;
        }

        /// <summary>
        /// A petal starts anywhere on a fresh canvas, else just above the top edge.
        /// </summary>
        private void ResetThemePetal(ThemePetal petal, double width, double height, bool anywhere)
        {
            Random random = themeEffectRandom;
            // Size runs from 0.7 to 1.6. It scales both the drawing and the fall step in
            // AnimateThemePetals.
            petal.Size = 0.7 + random.NextDouble() * 0.9;
            petal.X = random.NextDouble() * width;
            // A recycled petal starts at -20 × size (for example -20 at size 1.0), so it is just
            // out of view before it falls in.
            petal.Y = anywhere ? random.NextDouble() * height : -20 * petal.Size;
            // Drift per tick runs from -0.24 to 0.56, so petals tend to drift right.
            petal.Drift = (random.NextDouble() - 0.3) * 0.8;
            // The starting fall speed of 0.4–1.0 grows each tick by FallAcceleration (0.004–0.01).
            petal.Speed = 0.4 + random.NextDouble() * 0.6;
            petal.FallAcceleration = 0.004 + random.NextDouble() * 0.006;
            petal.Rotation = random.NextDouble() * 360;
            // Spin runs from -1.5 to +1.5 degrees per tick.
            petal.RotationSpeed = (random.NextDouble() - 0.5) * 3;
            petal.Phase = random.NextDouble() * Math.PI * 2;
            petal.PhaseSpeed = 0.02 + random.NextDouble() * 0.04;
        }

        private void AnimateThemePetals()
        {
            // Ticks do nothing while the canvas is missing or not visible, so petals freeze in
            // place rather than being moved.
            if (themeEffectCanvas == null || themeEffectCanvas.Visibility != Visibility.Visible) return;
            double width = themeEffectCanvas.ActualWidth, height = themeEffectCanvas.ActualHeight;
            foreach (ThemePetal petal in themePetals)
            {
                // Speed grows each tick up to a cap of 2.4. For example, starting at 0.5 with
                // acceleration 0.005, the cap is reached after 380 ticks, about 12.5 s at 33 ms.
                petal.Speed = Math.Min(2.4, petal.Speed + petal.FallAcceleration);
                petal.Phase += petal.PhaseSpeed;
                // The sine of the phase adds up to ±0.6 pixels of sideways sway on top of the
                // steady drift.
                petal.X += petal.Drift + Math.Sin(petal.Phase) * 0.6;
                // Fall distance is scaled by size, so larger petals fall faster.
                petal.Y += petal.Speed * petal.Size;
                petal.Rotation += petal.RotationSpeed;
                // A petal is recycled once it is more than 20 px below the bottom or 40 px beyond
                // either side. It is reset with anywhere false so it re-enters from the top.
                if (petal.Y > height + 20 || petal.X < -40 || petal.X > width + 40) ResetThemePetal(petal, width, height, false);
                petal.Translate.X = petal.X;
                petal.Translate.Y = petal.Y;
                petal.Rotate.Angle = petal.Rotation;
                // The flutter: a petal turning edge-on narrows and widens again.
                petal.Scale.ScaleX = petal.Size * (0.35 + 0.65 * Math.Abs(Math.Cos(petal.Phase)));
                petal.Scale.ScaleY = petal.Size;
            }
        }

        private Color DefaultTransmitOverlayColor()
        {
            // This follows the current accent, so a theme change recolours nets that have no saved
            // transmit colour.
            return accent;
        }

        private Color OverlayTransmitColorForNet(string guildId, int netId)
        {
            // The config returns the saved colour for this guild and net as an ARGB int, or the
            // default passed in, and FromArgb turns it back into a Color.
            return Color.FromArgb(config.TransmitOverlayColorForNet(guildId, netId, DefaultTransmitOverlayColor().ToArgb()));
        }

        private Color OverlayReceiveColorForNet(string guildId, int netId)
        {
            return Color.FromArgb(config.ReceiveOverlayColorForNet(guildId, netId, DefaultReceiveOverlayColor.ToArgb()));
        }

        /// <summary>
        /// Starts or stops the page OBS shows, as the streamer overlay setting says.
        /// </summary>
        private void ApplyStreamerOverlayServer()
        {
            // The server starts only when enabled, not already running and the window is not
            // closing.
            if (config.StreamerOverlayEnabled && streamerOverlayServer == null && !closing)
            {
                try
                {
                    // StreamerOverlayStateJson is passed as the callback, so the server asks this
                    // window for fresh state whenever it needs it.
                    streamerOverlayServer = new StreamerOverlayServer(StreamerOverlayServer.DefaultPort, StreamerOverlayStateJson);
                    UpdateStreamerOverlayStatus(streamerOverlayServer.Url, accent);
                }
                catch (Exception ex)
                {
                    CrashLog.Write(ex);
                    UpdateStreamerOverlayStatus("Could not serve the overlay page: " + ex.Message, danger);
                }
            }
            else if (!config.StreamerOverlayEnabled && streamerOverlayServer != null)
            {
                // The server is disposed and the field cleared, so a later enable creates a fresh
                // one.
                streamerOverlayServer.Dispose();
                streamerOverlayServer = null;
                UpdateStreamerOverlayStatus("", muted);
            }
        }

        private string StreamerOverlayUrl()
        {
            // When nothing is running, this is the address the page would have on the default
            // port.
            return streamerOverlayServer != null ? streamerOverlayServer.Url : StreamerOverlayServer.UrlFor(StreamerOverlayServer.DefaultPort);
        }

        /// <summary>
        /// Runs on the page server's thread: the overlay block of the client snapshot is built on
        /// the UI thread, waiting at most a second.
        /// </summary>
        private string StreamerOverlayStateJson()
        {
            // "{}" is what the page gets when the window is closing, the UI call fails or times
            // out, or serialising throws.
            string json = "{}";
            try
            {
                // The overlay snapshot is built on the UI thread. The one-second timeout bounds
                // how long the server thread waits for it.
                Dispatcher.Invoke((Action)delegate
                {
                    if (!closing) json = JsonUtil.Stringify(BuildOverlaySnapshot());
                }, DispatcherPriority.Normal, CancellationToken.None, TimeSpan.FromSeconds(1));
            }
            catch (Exception ex)
            {
                // Failures are logged as information only, and the page still receives the default
                // "{}".
                CrashLog.Info("Streamer overlay state failed: " + ex.Message);
            }
            return json;
        }

        private void UpdateStreamerOverlayStatus(string message, Color color)
        {
            SetStatusText(streamerOverlayStatusText, message, color);
        }

        /// <summary>
        /// A modal prompt; the password is used for this attempt only and never saved. Cancel
        /// (or Escape) answers "".
        /// </summary>
        private string PromptObsWebSocketPassword()
        {
            Window dialog = new Window { Title = L("AutoSetupObs"), Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner, SizeToContent = SizeToContent.WidthAndHeight, ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false, Background = ToBrush(panel) };
            StackPanel stack = new StackPanel { Margin = new Thickness(20), Width = 380 };
            stack.Children.Add(Paragraph("OBS requires a WebSocket password (Tools > WebSocket Server Settings). CynoVik uses it for this setup only and does not save it."));
            PasswordBox box = new PasswordBox { MinHeight = 30, Margin = new Thickness(0, 0, 0, 12), Padding = new Thickness(8, 4, 8, 4), Background = ToBrush(panelSoft), Foreground = ToBrush(text), BorderBrush = ToBrush(border) };
            // CloseDialogOnEnter receives every key, so pressing Enter in the box can confirm
            // without the button.
            box.KeyDown += (s, e) => CloseDialogOnEnter(dialog, e);
            stack.Children.Add(box);
            Button ok = UiButton(L("Continue"), true);
            ok.Click += delegate { CloseDialogWithResult(dialog, true); };
            Button cancel = UiButton(L("Cancel"), false);
            // IsCancel makes Escape close the dialog, and ShowDialog then does not return true.
            cancel.IsCancel = true;
            stack.Children.Add(ButtonRow(ok, cancel));
            dialog.Content = stack;
            dialog.Loaded += delegate { box.Focus(); };
            // Only a true result (from Continue or Enter) returns the typed password; any other
            // close returns "".
            return dialog.ShowDialog() == true ? box.Password : "";
        }

        /// <summary>
        /// Points OBS's browser source at the overlay page, so the page must be served: the
        /// streamer overlay has to be enabled first. The exchange runs on a worker thread
        /// (RunObsSetupWorker), which asks for a password when OBS wants one.
        /// </summary>
        private void RunObsStreamerOverlaySetup(string password)
        {
            // Without a running server there is no page for OBS to show, so setup stops here with
            // a warning.
            if (streamerOverlayServer == null)
            {
                UpdateStreamerOverlayStatus("Enable the OBS/browser stream overlay first, so OBS has a page to show.", warn);
                return;
            }
            // The options are built on the UI thread from config and the server URL. The worker
            // receives this one object and not live settings.
            ObsWebSocketSetupOptions options = new ObsWebSocketSetupOptions
            {
                WebSocketUrl = config.StreamerOverlayObsUrl,
                Password = password ?? "",
                BrowserUrl = streamerOverlayServer.Url,
                SourceName = ClientFlavor.ProductName + " Overlay",
                Width = config.StreamerOverlayWidth,
                Height = config.StreamerOverlayHeight
            };
            UpdateStreamerOverlayStatus("Setting up OBS at " + ClientConfig.CleanObsWebSocketUrl(options.WebSocketUrl) + "...", warn);
            Thread thread = new Thread(delegate () { RunObsSetupWorker(options); });
            // A background thread does not keep the process alive if the app exits during setup.
            thread.IsBackground = true;
            thread.Name = "CynoVik OBS Setup";
            thread.Start();
        }
    }
}
