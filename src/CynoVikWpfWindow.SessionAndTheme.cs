/*
 * Handles the window's overlay placement, audio device pickers, backend address, session teardown,
 * client updates, sound pickers, display-name sync, theming and language refresh. Overlay code
 * reads the display combo and config, then pushes one shared working area and position to both
 * overlay windows. Leaving a network tears down the org link first, then the primary sockets and
 * audio, and clears cached view state. Theme application clones the base theme, layers personal
 * colour overrides on it, copies the result into the brush-colour fields that status calls use,
 * and restyles the visual tree.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace CynoVik.Client
{
    internal sealed partial class CynoVikWpfWindow : Window
    {
        /// <summary>
        /// Selects the first combo entry whose Code equals config.OverlayPosition. If nothing
        /// matches, it falls back to the first entry so the combo never shows a blank position
        /// while it has items.
        /// </summary>
        private void SelectOverlayPosition()
        {
            if (overlayPositionCombo == null) return;
            for (int i = 0; i < overlayPositionCombo.Items.Count; i++)
            {
                OverlayPositionOption option = overlayPositionCombo.Items[i] as OverlayPositionOption;
                if (option != null && option.Code == config.OverlayPosition)
                {
                    overlayPositionCombo.SelectedIndex = i;
                    return;
                }
            }
            if (overlayPositionCombo.Items.Count > 0) overlayPositionCombo.SelectedIndex = 0;
        }

        /// <summary>
        /// Runs in order: rebuild the display list, push the geometry to the overlay windows, then
        /// refresh the overlay state. Applying before the list is rebuilt would use a stale screen
        /// entry.
        /// </summary>
        private void RescanOverlayDisplays()
        {
            LoadOverlayDisplays();
            ApplyOverlaySettings();
            RefreshOverlayState();
            SetNetworkStatusL("StatusDisplayListRefreshed", accent);
        }

        private void ApplyOverlaySettings()
        {
            // Returns when neither overlay window exists. When overlays are disabled, the windows
            // are still configured but their displayed status and alert content is cleared.
            if (overlayWindow == null && acarsOverlayWindow == null) return;
            ConfigureOverlayWindow();
            if (!config.OverlayEnabled)
            {
                if (overlayWindow != null) overlayWindow.ClearStatus();
                if (acarsOverlayWindow != null) acarsOverlayWindow.ClearAcarsAlert();
            }
        }

        private void ConfigureOverlayWindow()
        {
            // Both overlay windows get the same working area and position settings, so status and
            // alert overlays share one anchor.
            if (overlayWindow == null && acarsOverlayWindow == null) return;
            OverlayScreenOption selected = overlayDisplayCombo == null ? null : overlayDisplayCombo.SelectedItem as OverlayScreenOption;
            // With no display selected, or a selection that is not a screen option, the primary
            // screen's working area is used.
            System.Drawing.Rectangle workingArea = selected == null ? System.Windows.Forms.Screen.PrimaryScreen.WorkingArea : selected.WorkingArea;
            if (overlayWindow != null) overlayWindow.Configure(workingArea, config.OverlayPosition, config.OverlayScalePercent, config.OverlayCustomLeft, config.OverlayCustomTop);
            if (acarsOverlayWindow != null) acarsOverlayWindow.Configure(workingArea, config.OverlayPosition, config.OverlayScalePercent, config.OverlayCustomLeft, config.OverlayCustomTop);
        }

        private void PulseOverlayPreview()
        {
            // The preview is shown only after the window has loaded, and only when the status
            // overlay exists and overlays are enabled.
            if (!IsLoaded || overlayWindow == null || !config.OverlayEnabled) return;
            overlayWindow.ShowPositionPreview(3000);
        }

        /// <summary>
        /// Opens a modal placement editor seeded with the current centre point and scale. Any
        /// exception, including from the dialog, is logged and shown as a status line instead of
        /// propagating.
        /// </summary>
        private void OpenAdvancedOverlayCustomization()
        {
            try
            {
                OverlayScreenOption selected = overlayDisplayCombo == null ? null : overlayDisplayCombo.SelectedItem as OverlayScreenOption;
                System.Drawing.Rectangle workingArea = selected == null ? System.Windows.Forms.Screen.PrimaryScreen.WorkingArea : selected.WorkingArea;
                System.Drawing.Point initialCenter = CurrentOverlayEditorLocation(workingArea);
                WpfOverlayPositionEditorWindow editor = new WpfOverlayPositionEditorWindow(workingArea, initialCenter, config.OverlayScalePercent);
                editor.Owner = this;
                bool? result = editor.ShowDialog();
                if (result == true)
                {
                    // An accepted edit forces the "Custom" position. The editor's location is
                    // stored in the custom left/top fields, and CurrentOverlayEditorLocation later
                    // reads those fields back as a centre point.
                    config.OverlayPosition = "Custom";
                    config.OverlayCustomLeft = editor.SelectedLocation.X;
                    config.OverlayCustomTop = editor.SelectedLocation.Y;
                    // The scale is clamped before it is stored, so the slider and label below
                    // always show the stored value rather than the raw editor value.
                    config.OverlayScalePercent = ClientConfig.ClampOverlayScale(editor.SelectedScalePercent);
                    if (overlayScaleSlider != null) overlayScaleSlider.Value = config.OverlayScalePercent;
                    if (overlayScaleText != null) overlayScaleText.Text = ClientLanguage.Format(config.LanguageCode, "OverlaySize", config.OverlayScalePercent);
                    // Re-selecting in the combo picks the Custom entry, then the config is saved
                    // and the new placement is applied and previewed.
                    SelectOverlayPosition();
                    SaveConfigSoon();
                    ApplyOverlaySettings();
                    RefreshOverlayState();
                    PulseOverlayPreview();
                    SetNetworkStatusL("StatusOverlayUpdated", accent);
                }
            }
            catch (Exception e)
            {
                CrashLog.Write(e);
                SetNetworkStatus("Could not customize overlay: " + e.Message, danger);
            }
        }

        /// <summary>
        /// Gives the overlay's centre point for the editor. A saved custom point is clamped so the
        /// scaled overlay box stays inside the area. Otherwise the centre is derived from a corner
        /// preset. Example at scale 100 in a 1920x1040 area at the origin with "TopRight": width
        /// 390, margin 36 and top margin 48 give left 1494 and top 48, so the centre is (1689, 96).
        /// </summary>
        private System.Drawing.Point CurrentOverlayEditorLocation(System.Drawing.Rectangle workingArea)
        {
            int width = ScaleOverlayValue(390);
            int height = ScaleOverlayValue(96);
            // Int32.MinValue in either custom coordinate means no custom point was saved, so the
            // corner-preset branch is used even when the position is "Custom".
            if (config.OverlayPosition == "Custom" && config.OverlayCustomLeft != Int32.MinValue && config.OverlayCustomTop != Int32.MinValue)
            {
                int savedCenterX = Clamp(config.OverlayCustomLeft, workingArea.Left + width / 2, workingArea.Right - width / 2);
                int savedCenterY = Clamp(config.OverlayCustomTop, workingArea.Top + height / 2, workingArea.Bottom - height / 2);
                return new System.Drawing.Point(savedCenterX, savedCenterY);
            }
            int margin = ScaleOverlayValue(36);
            int topMargin = ScaleOverlayValue(48);
            // Only TopLeft and BottomLeft anchor to the left edge, and only BottomRight and
            // BottomLeft anchor to the bottom. Every other value, including an unknown one, lands
            // at the top right.
            int left = config.OverlayPosition == "TopLeft" || config.OverlayPosition == "BottomLeft" ? workingArea.Left + margin : workingArea.Right - width - margin;
            int top = config.OverlayPosition == "BottomRight" || config.OverlayPosition == "BottomLeft" ? workingArea.Bottom - height - topMargin : workingArea.Top + topMargin;
            left = Clamp(left, workingArea.Left, workingArea.Right - width);
            top = Clamp(top, workingArea.Top, workingArea.Bottom - height);
            return new System.Drawing.Point(left + width / 2, top + height / 2);
        }

        /// <summary>
        /// Scales a base pixel size by the clamped overlay scale, rounding and never returning less
        /// than 1. For example, if the clamped scale is 150, then 390 becomes 585 and 96 becomes
        /// 144.
        /// </summary>
        private int ScaleOverlayValue(int value)
        {
            return Math.Max(1, (int)Math.Round(value * (ClientConfig.ClampOverlayScale(config.OverlayScalePercent) / 100.0)));
        }

        private static int Clamp(int value, int min, int max)
        {
            // When the range is inverted, for example when the area is narrower than the overlay,
            // the midpoint is returned. Min 5 and max 3 give 4, which centres the box instead of
            // pinning it to one edge.
            if (max < min) return (min + max) / 2;
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        /// <summary>
        /// Returns 0 when no device is selected or the selected item is not an AudioDevice.
        /// </summary>
        private int SelectedInputDevice()
        {
            AudioDevice item = inputCombo.SelectedItem as AudioDevice;
            return item == null ? 0 : item.Id;
        }

        private int SelectedOutputDevice()
        {
            AudioDevice item = outputCombo.SelectedItem as AudioDevice;
            return item == null ? 0 : item.Id;
        }

        /// <summary>
        /// Selects the first item whose Id matches. When none matches, it selects the first item,
        /// and it leaves an empty combo untouched.
        /// </summary>
        private static void SelectDevice(ComboBox combo, int id)
        {
            for (int i = 0; i < combo.Items.Count; i++)
            {
                AudioDevice device = combo.Items[i] as AudioDevice;
                if (device != null && device.Id == id)
                {
                    combo.SelectedIndex = i;
                    return;
                }
            }
            if (combo.Items.Count > 0) combo.SelectedIndex = 0;
        }

        /// <summary>
        /// Ignores any URL already in the config and always normalises the built-in backend URL in
        /// strict mode, so an empty built-in value throws here before config or api are changed.
        /// </summary>
        private void ApplyBackend(bool save)
        {
            string backend = NormalizeBackendUrl(ClientConfig.BuiltInBackendUrl, true);
            config.BackendUrl = backend;
            api.BackendUrl = backend;
            if (save) config.Save();
        }

        private static string NormalizeBackendUrl(string value, bool strict)
        {
            string backend = (value == null ? "" : value.Trim()).TrimEnd('/');
            if (backend.Length == 0)
            {
                if (strict) throw new InvalidOperationException("CynoVik service is not configured.");
                return "";
            }
            if (!backend.StartsWith("http://") && !backend.StartsWith("https://")) backend = "https://" + backend;
            return backend;
        }

        /// <summary>
        /// Tears the network down before the session token is cleared, so the leave runs with the
        /// old session still set on both config and api. The config is saved before the login view
        /// is shown.
        /// </summary>
        private void ClearSessionAndShowLogin(string message)
        {
            LeaveNetwork();
            config.SessionToken = "";
            api.SessionToken = "";
            currentGuildId = "";
            currentView = null;
            currentVoiceEndpoint = "";
            currentUdpVoiceEndpoint = "";
            currentUserId = "";
            config.Save();
            ShowLogin();
            SetLoginStatus(message, muted);
        }

        private void BeginClientUpdateCheck(bool fromServerSelection)
        {
            // The button that started the check is the guard. If it is missing or already
            // disabled, a check is in progress, so the call returns without starting another.
            Button button = fromServerSelection ? serverCheckUpdatesButton : loginCheckUpdatesButton;
            if (button == null || !button.IsEnabled) return;
            button.IsEnabled = false;
            // A check started from the login screen also disables the link and demo buttons.
            if (!fromServerSelection) SetButtonsEnabled(false, linkButton, demoButton);
            SetUpdateStatus(fromServerSelection, "Checking for CynoVik updates...", warn);
            // The manifest check, download and hash check run on a background thread so the
            // window stays responsive; the worker re-enables the buttons on every outcome.
            System.Threading.Thread thread = new System.Threading.Thread(delegate () { CheckForUpdatesWorker(fromServerSelection); });
            thread.IsBackground = true;
            thread.Name = "CynoVik WPF Update Check";
            thread.Start();
        }

        /// <summary>
        /// Downloads the update named by the manifest into a local updates folder and verifies it
        /// against the manifest SHA256 before it becomes the final file. It returns the final path
        /// and throws on missing fields, a failed download or a hash mismatch.
        /// </summary>
        private string DownloadClientUpdatePackage(Dictionary<string, object> manifest, string latestVersion)
        {
            string downloadUrl = JsonUtil.GetString(manifest, "msixUrl");
            string expectedSha = JsonUtil.GetString(manifest, "msixSha256");
            // The msixUrl/msixSha256 pair is preferred. The pair of downloadUrl/sha256 is used
            // only when msixUrl is empty, so an msixUrl without its hash fails below instead of
            // falling back.
            if (downloadUrl.Length == 0)
            {
                downloadUrl = JsonUtil.GetString(manifest, "downloadUrl");
                expectedSha = JsonUtil.GetString(manifest, "sha256");
            }
            downloadUrl = ResolveUpdateUrl(downloadUrl);
            if (downloadUrl.Length == 0) throw new InvalidOperationException("The CynoVik update manifest did not include a download URL.");
            if (expectedSha.Trim().Length == 0) throw new InvalidOperationException("The CynoVik update manifest did not include a SHA256 hash.");
            string extension = ".msix";
            // The file extension comes from the URL path and defaults to ".msix" when the path has
            // none. A URL that fails to parse is swallowed here, keeping the default.
            try
            {
                string pathExtension = System.IO.Path.GetExtension(new Uri(downloadUrl).AbsolutePath);
                if (pathExtension.Length > 0) extension = pathExtension;
            }
            catch
            {
            }
            // TLS 1.2 is added to the process-wide enabled protocols, not set as the only one.
            System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
            string updateDir = LocalCynoVikDataPath("Updates");
            EnsureWritableDirectory(updateDir, "update download");
            string packagePath = System.IO.Path.Combine(updateDir, "CynoVikClient-" + SafeFileName(latestVersion) + extension);
            // The download goes to a ".download" side file, and a leftover from an earlier attempt
            // is deleted first. The final package name appears only after the hash matches.
            string tempPath = packagePath + ".download";
            if (System.IO.File.Exists(tempPath)) System.IO.File.Delete(tempPath);
            using (System.Net.WebClient download = new System.Net.WebClient())
            {
                download.Headers[System.Net.HttpRequestHeader.UserAgent] = "CynoVikClient/1.1.13";
                download.DownloadFile(downloadUrl, tempPath);
            }
            string actualSha = Sha256File(tempPath);
            // The comparison is case-insensitive against the trimmed expected hash, so upper- or
            // lower-case hex both pass. A mismatch deletes the side file, best effort, and throws.
            if (!string.Equals(actualSha, expectedSha.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                try { System.IO.File.Delete(tempPath); } catch { }
                throw new InvalidOperationException("Downloaded update failed SHA256 verification.");
            }
            // An older package with the same version name is replaced before the verified file is
            // moved into place.
            if (System.IO.File.Exists(packagePath)) System.IO.File.Delete(packagePath);
            System.IO.File.Move(tempPath, packagePath);
            return packagePath;
        }

        private void LaunchDownloadedUpdateAndClose(string packagePath, bool fromServerSelection)
        {
            try
            {
                // The window closes only after the package was handed off without an exception. On
                // failure it stays open and shows the error on the update status line.
                OpenExternal(packagePath);
                Close();
            }
            catch (Exception e)
            {
                SetUpdateStatus(fromServerSelection, "Update launch failed: " + e.Message, danger);
            }
        }

        /// <summary>
        /// Returns true when the application base directory contains a fixed marker substring,
        /// compared case-insensitively. A null base directory counts as empty and yields false.
        /// </summary>
        private static bool IsMicrosoftStorePackage()
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory ?? "";
            return baseDir.IndexOf("_3xmvpf3nkkb80", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private string ResolveUpdateUrl(string value)
        {
            string update = (value ?? "").Trim();
            if (update.Length == 0) return "";
            if (update.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || update.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return update;
            return new Uri(new Uri(config.BackendUrl.TrimEnd('/') + "/"), update.TrimStart('/')).ToString();
        }

        private void LeaveNetwork()
        {
            // A control connect still in flight sees the new generation and drops its socket.
            networkConnectGeneration++;
            // The org link is left first so its transmit, key-binding and overlay state are
            // cleared while its guild id is still known.
            ClearBackendReconnectState(true);
            LeaveOrgLink("primary leave");
            // Both closes are marked intentional before audio stops and the socket is released.
            intentionalSocketClose = true;
            intentionalVoiceSocketClose = true;
            StopAudio(true, true);
            // The field is cleared before disposal starts, so later code reading socket sees null
            // and not a socket being torn down.
            StarWebSocket old = socket;
            socket = null;
            if (old != null) DisposeSocketAsync(old, "CynoVik Control Socket Cleanup");
            // Unlike ResetNetworkTransportForConnect, this also drops the view, endpoints,
            // join-retry state, admin users and the on-screen user and channel lists.
            currentView = null;
            currentVoiceEndpoint = "";
            currentUdpVoiceEndpoint = "";
            controlSocketEndpoint = "";
            controlJoinAccepted = false;
            ClearControlJoinRetryState("leave network");
            latestAdminStateMessage = null;
            activeInputs.Clear();
            polledActiveInputs.Clear();
            adminUsersById.Clear();
            if (connectedUsersList != null) connectedUsersList.Items.Clear();
            if (channelAssignmentWrap != null) channelAssignmentWrap.Children.Clear();
            if (networkStatusText != null) SetNetworkStatusL("StatusDisconnected", muted);
        }

        /// <summary>
        /// Leaves the secondary org link: it bumps its connect generation, releases transmit and
        /// key-capture state that belongs to that guild, detaches and disposes its sockets, clears
        /// its fields and redraws the dependent panels.
        /// </summary>
        private void LeaveOrgLink(string reason)
        {
            // The guild id is captured first because orgLinkGuildId is cleared further down, yet
            // every guild check and the overlay clear below need the old value.
            string previousOrgLinkGuild = orgLinkGuildId;
            orgLinkConnectGeneration++;
            // Transmit is switched off only when the active transmit net belongs to the departing
            // org-link guild.
            if (!string.IsNullOrEmpty(previousOrgLinkGuild) && activeNetGuildId == previousOrgLinkGuild && activeNetId > 0)
            {
                SwitchActiveTransmitNetImmediate(null, "org-link-leave");
            }
            if (!string.IsNullOrEmpty(previousOrgLinkGuild) && waitingForKeyGuildId == previousOrgLinkGuild)
            {
                // A pending key capture for that guild is cancelled: the net becomes -1, the slot
                // goes back to 1 and any partially captured combo is dropped.
                waitingForKeyNetId = -1;
                waitingForKeyGuildId = "";
                waitingForKeySlot = 1;
                pendingInputCombo.Clear();
            }
            if (!string.IsNullOrEmpty(previousOrgLinkGuild) && pendingReleaseGuildId == previousOrgLinkGuild)
            {
                pendingReleaseNetId = -1;
                pendingReleaseGuildId = "";
            }
            intentionalOrgLinkSocketClose = true;
            intentionalOrgLinkVoiceSocketClose = true;
            StarWebSocket oldVoice = orgLinkVoiceSocket;
            UdpVoiceTransport oldUdpVoice = orgLinkUdpVoiceTransport;
            StarWebSocket old = orgLinkSocket;
            orgLinkVoiceSocket = null;
            orgLinkUdpVoiceTransport = null;
            orgLinkSocket = null;
            // The voice flags are reset with Interlocked, matching how they are read and written
            // elsewhere across threads.
            System.Threading.Interlocked.Exchange(ref orgLinkVoiceReady, 0);
            System.Threading.Interlocked.Exchange(ref orgLinkVoiceConnectInFlight, 0);
            if (oldVoice != null) DisposeSocketAsync(oldVoice, "Org Link Voice Socket Cleanup");
            if (oldUdpVoice != null) DisposeUdpVoiceTransportAsync(oldUdpVoice);
            if (old != null) DisposeSocketAsync(old, "Org Link Control Socket Cleanup");
            ClearReceiveOverlayForGuild(previousOrgLinkGuild);
            orgLinkView = null;
            activeOrgLink = null;
            orgLinkGuildId = "";
            orgLinkControlEndpoint = "";
            orgLinkVoiceEndpoint = "";
            orgLinkUdpVoiceEndpoint = "";
            if (!string.IsNullOrEmpty(reason)) CrashLog.Info("Org Link left. Reason=" + reason);
            // The render timer is stopped so a queued deferred render does not run after the
            // immediate render below.
            if (channelRenderTimer != null) channelRenderTimer.Stop();
            RenderChannelsNow();
            RefreshOverlayState();
            UpdateOrgLinkPanel();
            PublishMobileRemoteSnapshot();
        }

        /// <summary>
        /// Resets only the transport before a reconnect. Unlike LeaveNetwork it keeps the connect
        /// generation, current view, voice endpoints and UI lists, and it still leaves any org
        /// link.
        /// </summary>
        private void ResetNetworkTransportForConnect()
        {
            LeaveOrgLink("primary reconnect");
            intentionalSocketClose = true;
            intentionalVoiceSocketClose = true;
            StopAudio(true, true);
            StarWebSocket old = socket;
            socket = null;
            if (old != null) DisposeSocketAsync(old, "CynoVik Control Socket Reconnect Cleanup");
            controlSocketEndpoint = "";
            controlJoinAccepted = false;
            latestAdminStateMessage = null;
            activeInputs.Clear();
            polledActiveInputs.Clear();
        }

        /// <summary>
        /// Disposes on a named background thread so a slow Dispose does not hold up the caller.
        /// Exceptions from Dispose are swallowed, and a null socket is ignored.
        /// </summary>
        private void DisposeSocketAsync(StarWebSocket socketToDispose, string name)
        {
            if (socketToDispose == null) return;
            System.Threading.Thread thread = new System.Threading.Thread(delegate ()
            {
                try { socketToDispose.Dispose(); } catch { }
            });
            thread.IsBackground = true;
            thread.Name = name;
            thread.Start();
        }

        /// <summary>
        /// Refills the combo and selects the option whose Id equals the normalised saved id. With
        /// no match the first option is selected, and with duplicate ids the last match wins.
        /// </summary>
        private void PopulateChirpCombo(ComboBox combo, List<ChirpSoundOption> options, string selectedId)
        {
            if (combo == null) return;
            string selected = ChirpSoundLibrary.NormalizeSoundId(selectedId);
            combo.Items.Clear();
            int selectedIndex = 0;
            for (int i = 0; i < options.Count; i++)
            {
                combo.Items.Add(options[i]);
                if (options[i].Id == selected) selectedIndex = i;
            }
            if (combo.Items.Count > 0) combo.SelectedIndex = selectedIndex;
        }

        private void PopulateStaticCombo(ComboBox combo, List<StaticSoundOption> options, string selectedId)
        {
            if (combo == null) return;
            string selected = StaticSoundLibrary.NormalizeSoundId(selectedId);
            combo.Items.Clear();
            int selectedIndex = 0;
            for (int i = 0; i < options.Count; i++)
            {
                combo.Items.Add(options[i]);
                if (options[i].Id == selected) selectedIndex = i;
            }
            if (combo.Items.Count > 0) combo.SelectedIndex = selectedIndex;
        }

        /// <summary>
        /// The sound folders and files are ensured before the option lists are read, so the combos
        /// list whatever is on disk now.
        /// </summary>
        private void RefreshChirpSoundControls()
        {
            ChirpSoundLibrary.EnsureDirectories();
            StaticSoundLibrary.EnsureFiles();
            if (inboundChirpSoundCombo != null) PopulateChirpCombo(inboundChirpSoundCombo, ChirpSoundLibrary.InboundOptions(), config.InboundRadioCueSound);
            if (outboundChirpSoundCombo != null) PopulateChirpCombo(outboundChirpSoundCombo, ChirpSoundLibrary.OutboundOptions(), config.OutboundRadioCueSound);
            if (radioStaticSoundCombo != null) PopulateStaticCombo(radioStaticSoundCombo, StaticSoundLibrary.Options(), config.RadioStaticSound);
            UpdateStaticAudioState();
            RenderChannels();
            SetNetworkStatusL("StatusChirpStaticRefreshed", accent);
        }

        /// <summary>
        /// Cleans the typed name and writes it to config, the other name box and, soon after, to
        /// disk.
        /// </summary>
        private void SaveDisplayNameFrom(TextBox source)
        {
            // syncingDisplayName is raised while text is rewritten, so a change handler
            // re-entering this method returns at once.
            if (syncingDisplayName || source == null) return;
            string cleaned = ClientConfig.CleanDisplayName(source.Text, "");
            if (cleaned != source.Text)
            {
                // The caret keeps its place but cannot pass the end of the cleaned text. For
                // example, a caret at 10 in text cleaned down to 8 characters moves to 8.
                int selection = Math.Min(cleaned.Length, source.SelectionStart);
                syncingDisplayName = true;
                source.Text = cleaned;
                source.SelectionStart = selection;
                syncingDisplayName = false;
            }
            config.DisplayName = cleaned;
            SyncDisplayNameBoxes(source);
            SaveConfigSoon();
        }

        /// <summary>
        /// The box that triggered the change is skipped, so the text being typed in is not
        /// overwritten.
        /// </summary>
        private void SyncDisplayNameBoxes(TextBox source)
        {
            syncingDisplayName = true;
            if (displayNameBox != null && displayNameBox != source) displayNameBox.Text = config.DisplayName;
            if (settingsDisplayNameBox != null && settingsDisplayNameBox != source) settingsDisplayNameBox.Text = config.DisplayName;
            syncingDisplayName = false;
        }

        private void RefreshCustomThemeAccess()
        {
            bool allowed = currentView != null && currentView.CanCustomizeTheme;
            if (customThemeRow != null) customThemeRow.Visibility = allowed ? Visibility.Visible : Visibility.Collapsed;
            if (customThemeButton != null) customThemeButton.Visibility = allowed ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Returns when config is null, so the logger flag and status line change only together
        /// with the config value.
        /// </summary>
        private void SetRuntimeLogGeneration(bool enabled)
        {
            if (config == null) return;
            config.GenerateRuntimeLogs = enabled;
            CrashLog.RuntimeLogsEnabled = enabled;
            SaveConfigSoon();
            SetNetworkStatusL(enabled ? "StatusRuntimeLogsEnabled" : "StatusRuntimeLogsDisabled", enabled ? accent : muted);
        }

        private void SetPttReleaseDelayEnabled(bool enabled)
        {
            if (config == null) return;
            config.PttReleaseDelayEnabled = enabled;
            // Turning the delay off cancels any release already waiting, so a release that was
            // scheduled does not still fire later.
            if (!enabled) CancelPendingPttRelease("setting-disabled");
            UpdatePttReleaseDelayUi();
            SaveConfigSoon();
            SetNetworkStatusL(enabled ? "StatusReleaseDelayEnabled" : "StatusReleaseDelayDisabled", enabled ? accent : muted);
        }

        private void UpdatePttReleaseDelayUi()
        {
            if (config == null) return;
            // The delay is clamped and written back to config, so the label, slider and saved
            // value agree.
            int value = ClientConfig.ClampPttReleaseDelay(config.PttReleaseDelayMs);
            config.PttReleaseDelayMs = value;
            if (pttReleaseDelayText != null)
                pttReleaseDelayText.Text = ClientLanguage.Format(config.LanguageCode, "ReleaseDelay", value);
            if (pttReleaseDelaySlider != null)
            {
                pttReleaseDelaySlider.IsEnabled = config.PttReleaseDelayEnabled;
                // The slider is only set when its integer value differs, which avoids a redundant
                // value change.
                if ((int)pttReleaseDelaySlider.Value != value) pttReleaseDelaySlider.Value = value;
            }
        }

        private void OpenFolder(string path)
        {
            try
            {
                // The folder is created first so opening a path that does not exist yet still
                // works. Any failure is logged and shown instead of thrown.
                System.IO.Directory.CreateDirectory(path);
                OpenExternal(path);
            }
            catch (Exception e)
            {
                CrashLog.Write(e);
                SetNetworkStatus("Could not open folder: " + e.Message, danger);
            }
        }

        private void OpenCustomThemeEditor()
        {
            // The role check is repeated here because the editor must not open when the current
            // view forbids personal colours.
            if (currentView == null || !currentView.CanCustomizeTheme)
            {
                SetNetworkStatus("Your linked Discord roles do not allow personal color schemes here.", warn);
                return;
            }
            WpfCustomThemeEditorWindow editor = new WpfCustomThemeEditorWindow(config, currentBaseTheme ?? ClientTheme.Default());
            editor.Owner = this;
            bool? result = editor.ShowDialog();
            if (result == true)
            {
                ReapplyCurrentTheme();
                SetNetworkStatus("Custom color scheme saved.", accent);
            }
        }

        private void ReapplyCurrentTheme()
        {
            ReapplyCurrentTheme(true);
        }

        private void ReapplyCurrentTheme(bool renderChannels)
        {
            // Re-applies the stored base theme so personal overrides are recomputed from it
            // instead of being layered again on an already overridden theme.
            ApplyClientTheme(currentBaseTheme ?? ClientTheme.Default(), renderChannels);
        }

        private void ApplyClientTheme(ClientTheme theme)
        {
            ApplyClientTheme(theme, true);
        }

        /// <summary>
        /// currentBaseTheme keeps an unmodified clone, while activeTheme carries the personal
        /// overrides. The colour fields set next are what status and render code use, so they must
        /// be assigned before any brush or tree update.
        /// </summary>
        private void ApplyClientTheme(ClientTheme theme, bool renderChannels)
        {
            if (theme == null) theme = ClientTheme.Default();
            currentBaseTheme = CloneTheme(theme);
            activeTheme = ApplyPersonalThemeOverrides(currentBaseTheme);
            bg = activeTheme.Background;
            panel = activeTheme.Panel;
            panelStrong = activeTheme.PanelStrong;
            panelSoft = activeTheme.PanelSoft;
            border = activeTheme.Border;
            text = activeTheme.Text;
            muted = activeTheme.Muted;
            accent = activeTheme.Accent;
            warn = activeTheme.Warn;
            danger = activeTheme.Danger;
            LoadThemeBackground(activeTheme.BackgroundPath, activeTheme.BackgroundOpacity);
            LoadThemeLogo(activeTheme.LogoPath);
            System.Windows.Media.Brush rootBrush = AppBackgroundBrush();
            System.Windows.Media.Brush layerBrush = AppLayerBackgroundBrush();
            // The window itself gets the root brush only when no background image loaded. With an
            // image it gets the plain background colour.
            Background = themeBackgroundBrush == null ? rootBrush : ToBrush(bg);
            if (rootGrid != null) rootGrid.Background = rootBrush;
            if (contentHost != null) contentHost.Background = layerBrush;
            if (statusGrid != null) statusGrid.Background = layerBrush;
            if (loginPanel != null) loginPanel.Background = layerBrush;
            if (serverPanel != null) serverPanel.Background = layerBrush;
            if (networkPanel != null) networkPanel.Background = layerBrush;
            // A theme with an Id puts its name before the window title; with no Id only the title
            // is shown.
            if (titleText != null) titleText.Text = string.IsNullOrEmpty(activeTheme.Id) ? ClientFlavor.WindowTitle.ToUpperInvariant() : (activeTheme.Name + " // " + ClientFlavor.WindowTitle).ToUpperInvariant();
            ApplyThemedHeaderText();
            ApplyOverlayThemeEffects();
            UpdateThemeEffectVisibility();
            UpdateVisualTree(rootGrid);
            // The Settings and Shard Controls sections off screen are held, not attached to the
            // window, and the walk sets every section button to the secondary style.
            foreach (Border held in shardControlsSectionPanels.Values) UpdateVisualTree(held);
            // After the walks, the shard controls and settings buttons have their highlight
            // restored by re-marking and re-selecting the current section.
            MarkShardControlsSectionButtons();
            if (settingsSections != null)
            {
                foreach (Border held in settingsSections.sectionPanels) UpdateVisualTree(held);
                settingsSections.SelectSection(settingsSections.selectedIndex);
            }
            UpdateFavoriteGuildStar();
            RefreshTabButtonsForTheme();
            UpdateMicMonitorButton();
            // Channels are re-rendered only when asked for and when the network panel is visible
            // with a view loaded.
            if (renderChannels && currentView != null && networkPanel != null && networkPanel.Visibility == Visibility.Visible)
                RenderChannels();
        }

        /// <summary>
        /// Always returns a clone so the base theme is never changed. Overrides apply only when
        /// custom themes are enabled, the view allows them and the theme has no Id. Each colour is
        /// looked up by key, with its current ARGB value as the fallback.
        /// </summary>
        private ClientTheme ApplyPersonalThemeOverrides(ClientTheme baseTheme)
        {
            ClientTheme resolved = CloneTheme(baseTheme == null ? ClientTheme.Default() : baseTheme);
            if (config == null || !config.CustomThemeEnabled || currentView == null || !currentView.CanCustomizeTheme) return resolved;
            if (!string.IsNullOrEmpty(resolved.Id)) return resolved;
            resolved.Background = System.Drawing.Color.FromArgb(config.CustomThemeColor("Background", resolved.Background.ToArgb()));
            resolved.Panel = System.Drawing.Color.FromArgb(config.CustomThemeColor("Panel", resolved.Panel.ToArgb()));
            resolved.PanelStrong = System.Drawing.Color.FromArgb(config.CustomThemeColor("PanelStrong", resolved.PanelStrong.ToArgb()));
            resolved.PanelSoft = System.Drawing.Color.FromArgb(config.CustomThemeColor("PanelSoft", resolved.PanelSoft.ToArgb()));
            resolved.Border = System.Drawing.Color.FromArgb(config.CustomThemeColor("Border", resolved.Border.ToArgb()));
            resolved.Text = System.Drawing.Color.FromArgb(config.CustomThemeColor("Text", resolved.Text.ToArgb()));
            resolved.Muted = System.Drawing.Color.FromArgb(config.CustomThemeColor("Muted", resolved.Muted.ToArgb()));
            resolved.Accent = System.Drawing.Color.FromArgb(config.CustomThemeColor("Accent", resolved.Accent.ToArgb()));
            resolved.Warn = System.Drawing.Color.FromArgb(config.CustomThemeColor("Warn", resolved.Warn.ToArgb()));
            resolved.Danger = System.Drawing.Color.FromArgb(config.CustomThemeColor("Danger", resolved.Danger.ToArgb()));
            return resolved;
        }

        /// <summary>
        /// Copies each listed property into a new ClientTheme, and null input yields a copy of the
        /// default. Any property not listed here comes back at its default value on every theme
        /// apply.
        /// </summary>
        private static ClientTheme CloneTheme(ClientTheme source)
        {
            if (source == null) source = ClientTheme.Default();
            return new ClientTheme
            {
                Id = source.Id,
                Name = source.Name,
                Version = source.Version,
                Background = source.Background,
                Panel = source.Panel,
                PanelStrong = source.PanelStrong,
                PanelSoft = source.PanelSoft,
                Border = source.Border,
                Text = source.Text,
                Muted = source.Muted,
                Accent = source.Accent,
                Warn = source.Warn,
                Danger = source.Danger,
                LogoPath = source.LogoPath,
                BackgroundPath = source.BackgroundPath,
                BackgroundOpacity = source.BackgroundOpacity,
                ButtonGlow = source.ButtonGlow,
                OverlayGlow = source.OverlayGlow,
                MainScreenEffect = source.MainScreenEffect,
                EffectColor = source.EffectColor
            };
        }

        private void LoadThemeBackground(string path, float opacity)
        {
            // The brush is cleared first, so a missing file, a zero or negative opacity or a load
            // failure leaves no background image instead of the previous theme's.
            themeBackgroundBrush = null;
            if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path) || opacity <= 0) return;
            try
            {
                System.Windows.Media.Imaging.BitmapImage image = new System.Windows.Media.Imaging.BitmapImage();
                image.BeginInit();
                // OnLoad reads the whole file during EndInit, so the file is not kept open, and
                // Freeze makes the image immutable.
                image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                image.CreateOptions = System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreColorProfile;
                image.UriSource = new Uri(path);
                image.EndInit();
                image.Freeze();
                themeBackgroundBrush = new System.Windows.Media.ImageBrush(image);
                themeBackgroundBrush.AlignmentX = System.Windows.Media.AlignmentX.Center;
                themeBackgroundBrush.AlignmentY = System.Windows.Media.AlignmentY.Center;
                themeBackgroundBrush.Stretch = System.Windows.Media.Stretch.UniformToFill;
                // The opacity is capped to the range 0 to 0.35, so a theme value of 0.8 is drawn
                // at 0.35.
                themeBackgroundBrush.Opacity = Math.Max(0.0, Math.Min(0.35, opacity));
            }
            catch (Exception e)
            {
                CrashLog.Write(e);
                themeBackgroundBrush = null;
            }
        }

        private void LoadThemeLogo(string path)
        {
            themeLogoSource = null;
            if (!string.IsNullOrEmpty(path) && System.IO.File.Exists(path))
            {
                try
                {
                    System.Windows.Media.Imaging.BitmapImage image = new System.Windows.Media.Imaging.BitmapImage();
                    image.BeginInit();
                    image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    image.CreateOptions = System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreColorProfile;
                    image.UriSource = new Uri(path, UriKind.Absolute);
                    image.EndInit();
                    image.Freeze();
                    themeLogoSource = image;
                }
                catch (Exception e)
                {
                    CrashLog.Write(e);
                    themeLogoSource = null;
                }
            }
            // The logo images are refreshed even when loading failed or no path was given, which
            // puts the default logo back.
            ApplyThemeLogoImages();
        }

        private void ApplyThemeLogoImages()
        {
            System.Windows.Media.ImageSource logo = themeLogoSource ?? defaultLogoSource;
            SetThemeLogo(titleLogoImage, logo, 300, 40);
            SetThemeLogo(loginLogoImage, logo, 420, 92);
            SetThemeLogo(serverLogoImage, logo, 440, 92);
        }

        private void ApplyThemedHeaderText()
        {
            // The header counts as themed only when the theme has an Id and its logo loaded. In
            // that case the login text title is hidden.
            bool themed = themeLogoSource != null && !string.IsNullOrEmpty(activeTheme.Id);
            if (loginTitleText != null)
            {
                loginTitleText.Text = themed ? activeTheme.Name.ToUpperInvariant() : "CYNOVIK";
                loginTitleText.Visibility = themed ? Visibility.Collapsed : Visibility.Visible;
            }
            if (serverTitleText != null)
            {
                serverTitleText.Text = themed ? L("Welcome") + " " + activeTheme.Name : L("SelectOrgNetwork");
            }
        }

        private void ApplyLanguage()
        {
            // The language code is normalised and stored first, so every lookup below uses the
            // same code.
            config.LanguageCode = ClientLanguage.Normalize(config.LanguageCode);
            ApplyThemedHeaderText();
            // The account line is rewritten only when it is already showing text and the cleaned
            // display name is not empty.
            if (accountText != null && !string.IsNullOrWhiteSpace(accountText.Text))
            {
                string name = ClientConfig.CleanDisplayName(config.DisplayName, "");
                if (name.Length > 0) accountText.Text = ClientLanguage.Format(config.LanguageCode, "LinkedAs", name);
            }
            if (serverDiscordLabel != null) serverDiscordLabel.Text = L("DiscordServer");
            if (serverOrgFlairLabel != null) serverOrgFlairLabel.Text = L("OrgFlair");
            if (enterServerButton != null) enterServerButton.Content = L("EnterNetwork");
            if (refreshGuildsButton != null) refreshGuildsButton.Content = L("Refresh");
            if (serverCheckUpdatesButton != null) serverCheckUpdatesButton.Content = L("CheckUpdates");
            if (beerButton != null) beerButton.Content = L("BuyBeer");
            if (premiumButton != null) premiumButton.Content = L("PremiumFeatures");
            if (relinkDiscordButton != null) relinkDiscordButton.Content = L("RelinkDiscord");
            if (discordSupportButton != null) discordSupportButton.Content = L("DiscordSupport");
            if (radioTabButton != null) radioTabButton.Content = L("Radio");
            if (adminTabButton != null) adminTabButton.Content = L("Admin");
            if (shardControlsTabButton != null) shardControlsTabButton.Content = L("ShardControls");
            if (settingsTabButton != null) settingsTabButton.Content = L("Settings");
            if (radioConsoleTitleText != null) radioConsoleTitleText.Text = L("RadioConsole");
            if (assignedChannelsTitleText != null) assignedChannelsTitleText.Text = L("AssignedChannels");
            if (leaveButton != null) leaveButton.Content = L("LeaveNetwork");
            // The idle PTT label is written only when no net is active, so an active transmit
            // label is left alone.
            if (pttText != null && activeNetId <= 0) pttText.Text = L("PttIdle");
            // Fixed labels are set first, then registered elements, a tree walk, the dynamic
            // labels, overlay text and the language combo, and finally channels are re-rendered
            // and the mobile snapshot is published.
            ApplyLanguageToRegisteredElements();
            ApplyLanguageToTree(rootGrid);
            RefreshDynamicLanguageLabels();
            UpdateOverlayPositionLabels();
            ApplyOverlayLanguage();
            SelectLanguageCombo();
            RefreshOverlayState();
            RenderChannels();
            PublishMobileRemoteSnapshot();
        }
    }
}
