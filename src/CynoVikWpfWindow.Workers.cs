/*
 * Background workers for the window: each does its network, disk or OBS work off the UI thread,
 * then hands the result to the UI through PostToUi. There, before touching any controls, it
 * re-checks shared window state such as closing, currentGuildId and the open socket. Two of the
 * workers clear a busy flag with Interlocked.Exchange when they finish. The admin net worker
 * compares a generation counter so that results arriving late are dropped. Small factory methods
 * capture ids in delegates for row buttons, admin net calls and mobile remote commands.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CynoVik.Client {
    internal sealed partial class CynoVikWpfWindow : Window {
        /// <summary>
        /// The retry is dropped silently unless the window is open, the guild is unchanged, the
        /// active voice endpoint still matches the one being retried, and no open socket exists.
        /// The attempt number only appears in the status text.
        /// </summary>
        private void RetryDedicatedShardRoute(string guildId, string normalized, int attempt) {
            if (closing || guildId != currentGuildId || !SameEndpoint(currentVoiceEndpoint, normalized)) return;
            if (socket != null && socket.IsOpen) return;
            SetNetworkStatus("Retrying dedicated shard route... attempt " + attempt + ".", warn);
            ConnectNetworkSocket(true);
        }

        /// <summary>
        /// Refetches the guild view after the control socket closed, then compares routes on the UI
        /// thread. For example, if the failed endpoint was shard A and the new view names shard B,
        /// it reconnects at once; if the route is still A, it schedules a backend reconnect
        /// instead.
        /// </summary>
        private void RunRouteRefreshAfterControlClose(string centralUrl, string sessionToken, string guildId, string failedEndpoint, string reason) {
            GuildView next = null;
            Exception error = null;
            // The exception is captured rather than thrown so that it can be reported on the UI
            // thread.
            try {
                next = new CynoVikApi(centralUrl, sessionToken).GetGuildView(guildId);
            } catch (Exception ex) {
                error = ex;
            }
            PostToUi(delegate {
                // The result is discarded if the window is closing or the user switched guild
                // while the request was in flight.
                if (closing || guildId != currentGuildId) return;
                if (error != null) {
                    ScheduleBackendReconnect("route refresh after control close failed: " + error.Message);
                    return;
                }
                // The view is applied before ActiveVoiceEndpoint is read, so the comparison below
                // runs after the refresh.
                ApplyNetworkViewFromServer(next, "config");
                string nextEndpoint = ActiveVoiceEndpoint();
                CrashLog.Info("Route refresh after control close. Guild=" + guildId + " FailedEndpoint=" + failedEndpoint + " NextEndpoint=" + nextEndpoint + " Reason=" + reason);
                if (!SameEndpoint(nextEndpoint, failedEndpoint)) {
                    SetNetworkStatus("Route refreshed. Reconnecting CynoVik transport...", warn);
                    ConnectNetworkSocket(true);
                } else {
                    ScheduleBackendReconnect("control socket closed with unchanged route: " + reason);
                }
            });
        }

        /// <summary>
        /// Each factory returns a new delegate bound to its own id, so every row's button acts on
        /// that row's key or link.
        /// </summary>
        private RoutedEventHandler RevokeApiKeyHandler(string capturedId) {
            return delegate { RevokeApiKey(capturedId); };
        }

        private RoutedEventHandler RevokeServiceKeyHandler(string capturedId) {
            return delegate { RevokeServiceKey(capturedId); };
        }

        private RoutedEventHandler DeleteServiceKeyHandler(string capturedId) {
            return delegate { DeleteServiceKey(capturedId); };
        }

        private RoutedEventHandler RevokeUriLinkHandler(string capturedId) {
            return delegate { RevokeUriLink(capturedId); };
        }

        /// <summary>
        /// Reloads the guild view with the previous view passed in. The UI half always clears
        /// serverResyncActive first.
        /// </summary>
        private void RunServerResync(string guildId, string backendUrl, string sessionToken, GuildView previous, string reason) {
            GuildView next = null;
            Exception error = null;
            try {
                next = LoadGuildViewPreservingAssignments(guildId, previous, new CynoVikApi(backendUrl, sessionToken));
            } catch (Exception ex) {
                error = ex;
            }
            PostToUi(delegate {
                // The flag is cleared ahead of the stale checks, so a hidden panel or a failed
                // load never leaves it stuck at 1.
                Interlocked.Exchange(ref serverResyncActive, 0);
                // Unlike the route refresh, this also drops results when the network panel is
                // missing or not visible.
                if (closing || guildId != currentGuildId || networkPanel == null || networkPanel.Visibility != Visibility.Visible) return;
                if (error != null) {
                    // A failed resync is only logged; the status line is left unchanged.
                    CrashLog.Info("Server resync failed. Reason=" + reason + " Error=" + error.Message);
                    return;
                }
                ApplyCurrentView(next);
                ReconnectToRecoveredShardIfNeeded(next, "server resync: " + reason);
            });
        }

        /// <summary>
        /// Checks whether the dedicated shard is back. The health probe runs only when the
        /// refreshed view has a non-empty voice endpoint that differs from centralUrl; otherwise
        /// reachable stays false.
        /// </summary>
        private void RunShardRecoveryProbe(string guildId, string centralUrl, string sessionToken, GuildView previous, string failedEndpoint, string reason) {
            GuildView next = null;
            Exception error = null;
            string endpoint = "";
            bool reachable = false;
            string healthReason = "";
            try {
                next = LoadGuildViewPreservingAssignments(guildId, previous, new CynoVikApi(centralUrl, sessionToken));
                endpoint = NormalizeVoiceEndpoint(next);
                if (endpoint.Length > 0 && !SameEndpoint(endpoint, centralUrl)) {
                    reachable = ProbeShardHealthStable(endpoint, out healthReason);
                }
            } catch (Exception ex) {
                error = ex;
            }
            PostToUi(delegate {
                // The flag is cleared before any early return, so a later probe can always start.
                Interlocked.Exchange(ref shardRecoveryProbeActive, 0);
                if (closing || guildId != currentGuildId || networkPanel.Visibility != Visibility.Visible) return;
                // This acts only while the control socket is open on the configured backend,
                // meaning the client is currently on the backend and not a shard.
                if (socket == null || !socket.IsOpen || !SameEndpoint(controlSocketEndpoint, config.BackendUrl)) return;
                if (error != null) {
                    CrashLog.Info("Shard recovery probe failed. Reason=" + reason + " Error=" + error.Message);
                    return;
                }
                // This re-checks against config.BackendUrl rather than the centralUrl captured at
                // start.
                if (endpoint.Length == 0 || SameEndpoint(endpoint, config.BackendUrl)) return;
                // When the shard is not reachable, the result is logged and the view is not
                // applied; a later probe can try again.
                if (!reachable) {
                    CrashLog.Info("Shard recovery probe route not reachable yet. Guild=" + guildId + " Endpoint=" + endpoint + " FailedEndpoint=" + failedEndpoint + " Reason=" + reason + " Health=" + healthReason);
                    return;
                }
                // The view and the transient shard state are updated before ConnectNetworkSocket
                // is called.
                ApplyCurrentView(next);
                ClearShardRouteTransientState("dedicated shard health probe recovered: " + reason);
                CrashLog.Info("Shard recovery probe succeeded. Guild=" + guildId + " Endpoint=" + endpoint + " FailedEndpoint=" + failedEndpoint + " Reason=" + reason);
                SetNetworkStatus("Dedicated shard is reachable again. Re-routing connection...", warn);
                ConnectNetworkSocket(true);
            });
        }

        /// <summary>
        /// Each of these builds a deferred admin call, which RunAdminNetActionWorker invokes with
        /// an API client created from the session.
        /// </summary>
        private static Action<CynoVikApi> AddNetAction(string guildId, string name) {
            return delegate(CynoVikApi adminApi) { adminApi.AddNet(guildId, name); };
        }

        private static Action<CynoVikApi> RenameNetAction(string guildId, int netId, string name) {
            return delegate(CynoVikApi adminApi) { adminApi.RenameNet(guildId, netId, name); };
        }

        private static Action<CynoVikApi> RemoveNetAction(string guildId, int netId) {
            return delegate(CynoVikApi adminApi) { adminApi.RemoveNet(guildId, netId); };
        }

        /// <summary>
        /// The action and the reload share one API instance, and a failure in either lands in
        /// error. Buttons are always re-enabled, but results apply only if generation still equals
        /// adminNetActionGeneration. For example, if generation 3 finishes after the counter moved
        /// to 4, it only re-enables the buttons.
        /// </summary>
        private void RunAdminNetActionWorker(int generation, string guildId, string backendUrl, string sessionToken, GuildView previous, string doneMessage, Action<CynoVikApi> action, Action afterSuccess) {
            GuildView next = null;
            Exception error = null;
            try {
                CynoVikApi adminApi = new CynoVikApi(backendUrl, sessionToken);
                action(adminApi);
                next = LoadGuildViewPreservingAssignments(guildId, previous, adminApi);
            } catch (Exception ex) {
                error = ex;
            }
            PostToUi(delegate {
                SetAdminNetButtonsEnabled(true);
                if (generation != adminNetActionGeneration) return;
                if (error != null) {
                    SetNetworkStatus(error.Message, danger);
                    return;
                }
                // afterSuccess runs before the new view is applied and before the shard config
                // refresh is requested.
                if (afterSuccess != null) afterSuccess();
                ApplyCurrentView(next);
                RequestShardConfigRefresh("admin net action");
                SetNetworkStatus(doneMessage, accent);
            });
        }

        /// <summary>
        /// Store packages are handed to the Store. Otherwise the worker fetches the manifest,
        /// compares it with the fixed version 1.1.13, downloads the package and asks the user to
        /// apply it.
        /// </summary>
        private void CheckForUpdatesWorker(bool fromServerSelection) {
            bool closingForUpdate = false;
            try {
                // Returning here still runs the finally block, so the buttons are re-enabled.
                if (IsMicrosoftStorePackage()) {
                    PostToUi(delegate {
                        try {
                            SetUpdateStatus(fromServerSelection, "Opening Microsoft Store updates for CynoVik...", accent);
                            OpenExternal(ClientFlavor.MicrosoftStoreUpdatesUri);
                        } catch (Exception ex) {
                            SetUpdateStatus(fromServerSelection, "Microsoft Store update handoff failed: " + ex.Message, danger);
                        }
                    });
                    return;
                }
                ApplyBackend(true);
                Dictionary<string, object> manifest = api.GetUpdateManifest();
                string latestVersion = JsonUtil.GetString(manifest, "version");
                // A missing version is turned into an exception so that the catch shows it as a
                // failed check.
                if (latestVersion.Length == 0) throw new InvalidOperationException("The CynoVik update manifest did not include a version.");
                // A result of zero or less means the manifest version is not newer than the
                // built-in one; equal counts as current.
                if (CompareVersions(latestVersion, "1.1.13") <= 0) {
                    PostToUi(delegate {
                        SetUpdateStatus(fromServerSelection, "CynoVik is current. Version 1.1.13.", accent);
                    });
                    return;
                }
                PostToUi(delegate {
                    SetUpdateStatus(fromServerSelection, "Update available: CynoVik " + latestVersion + ". Downloading...", warn);
                });
                // The download runs on the worker thread; any exception it throws reaches the
                // catch below.
                string packagePath = DownloadClientUpdatePackage(manifest, latestVersion);
                PostToUi(delegate {
                    SetUpdateStatus(fromServerSelection, "Update downloaded and verified. Ready to apply CynoVik " + latestVersion + ".", accent);
                    if (MessageBox.Show(this, "CynoVik " + latestVersion + " has been downloaded and verified. Windows will open the package, and CynoVik will close so the package update can apply cleanly.", "CynoVik Update", MessageBoxButton.OKCancel, MessageBoxImage.Asterisk) == MessageBoxResult.OK) {
                        // This flag is set inside the UI delegate; the delegate posted from
                        // finally reads it and leaves the buttons disabled while the window closes
                        // for the update.
                        closingForUpdate = true;
                        LaunchDownloadedUpdateAndClose(packagePath, fromServerSelection);
                    }
                });
            } catch (Exception ex) {
                PostToUi(delegate {
                    SetUpdateStatus(fromServerSelection, "Update check failed: " + ex.Message, danger);
                });
            } finally {
                // It is posted from finally so that it covers the early returns and failures as
                // well.
                PostToUi(delegate {
                    if (closingForUpdate) return;
                    if (loginCheckUpdatesButton != null) loginCheckUpdatesButton.IsEnabled = true;
                    if (serverCheckUpdatesButton != null) serverCheckUpdatesButton.IsEnabled = true;
                    // The link and demo buttons are re-enabled only for checks started from the
                    // login view.
                    if (!fromServerSelection) SetButtonsEnabled(true, new Button[] { linkButton, demoButton });
                });
            }
        }

        /// <summary>
        /// Dispose errors are logged and not rethrown, so the caller's cleanup continues.
        /// </summary>
        private static void DisposeSocketQuietly(StarWebSocket socketToDispose) {
            try {
                socketToDispose.Dispose();
            } catch (Exception ex) {
                CrashLog.Write(ex);
            }
        }

        /// <summary>
        /// Yields nets lazily, current view first, then the org link view, skipping null entries.
        /// Either view may be null, and duplicates across the two views are not removed.
        /// </summary>
        private IEnumerable<NetInfo> EnumerateViewNets() {
            if (currentView != null) {
                foreach (NetInfo net in currentView.Nets) {
                    if (net != null) yield return net;
                }
            }
            if (orgLinkView != null) {
                foreach (NetInfo net in orgLinkView.Nets) {
                    if (net != null) yield return net;
                }
            }
        }

        /// <summary>
        /// If OBS requires a password, the worker prompts for it on the UI thread and restarts
        /// setup with that password; an empty answer counts as cancel.
        /// </summary>
        private void RunObsSetupWorker(ObsWebSocketSetupOptions options) {
            try {
                string result = ObsWebSocketSetup.Setup(options);
                PostToUi(delegate {
                    UpdateStreamerOverlayStatus(result, accent);
                    SetNetworkStatus("OBS streamer overlay source is ready.", accent);
                });
            } catch (ObsWebSocketPasswordRequiredException) {
                PostToUi(delegate {
                    string password = PromptObsWebSocketPassword();
                    if (password.Length == 0) {
                        UpdateStreamerOverlayStatus("OBS setup canceled. OBS requires a WebSocket password.", warn);
                        SetNetworkStatus("OBS setup canceled.", warn);
                    } else {
                        UpdateStreamerOverlayStatus("OBS password accepted for this attempt. Retrying setup...", warn);
                        RunObsStreamerOverlaySetup(password);
                    }
                });
            } catch (Exception ex) {
                // Only general failures are written to the crash log.
                CrashLog.Write(ex);
                PostToUi(delegate {
                    UpdateStreamerOverlayStatus("OBS setup failed: " + ex.Message, danger);
                    SetNetworkStatus("OBS setup failed: " + ex.Message, danger);
                });
            }
        }

        private static void CloseDialogWithResult(Window dialog, bool result) {
            dialog.DialogResult = result;
            dialog.Close();
        }

        /// <summary>
        /// Only the Return key accepts the dialog; every other key is ignored.
        /// </summary>
        private static void CloseDialogOnEnter(Window dialog, KeyEventArgs e) {
            if (e.Key == Key.Return) {
                CloseDialogWithResult(dialog, true);
            }
        }

        /// <summary>
        /// These factories capture netId for mobile remote commands. Stop always passes the fixed
        /// reason "remote-stop".
        /// </summary>
        private Action StartMobileRemotePttAction(int netId) {
            return delegate { StartMobileRemotePtt(netId); };
        }

        private Action StopMobileRemotePttAction(int netId) {
            return delegate { StopMobileRemotePtt(netId, "remote-stop"); };
        }

        private Action MobileRemoteAdminAction(Dictionary<string, object> message, string adminType) {
            return delegate { HandleMobileRemoteAdminCommand(message, adminType); };
        }

        /// <summary>
        /// Skips the action once closing is set, and logs any exception instead of letting it
        /// propagate from the callback.
        /// </summary>
        private void RunPostedAction(Action action) {
            if (closing) return;
            try {
                action();
            } catch (Exception ex) {
                CrashLog.Write(ex);
            }
        }
    }
}
