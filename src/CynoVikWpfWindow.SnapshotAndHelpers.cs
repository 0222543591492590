/*
 * Builds the JSON snapshot that the mobile companion reads, and collects the window's shared
 * helpers. The snapshot is assembled in three steps: the channel lists of the current view and the
 * org-link view, an overlay block, and an admin block that is added only for admins. JsonUtil then
 * serializes all of it. The remaining methods cover several jobs: flushing the debounced config
 * save, marshalling work onto the UI dispatcher, updating status text, saving and restoring window
 * bounds, finding a writable LocalAppData folder, hashing files, and comparing version strings.
 * They also include factory methods that build themed and localizable WPF elements from the
 * window's palette fields.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using System.Web.Script.Serialization;
using NAudio.Dsp;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Concentus.Enums;
using Color = System.Drawing.Color;

namespace CynoVik.Client
{
    internal sealed partial class CynoVikWpfWindow : Window
    {
        /// <summary>
        /// Builds one nested dictionary and turns it into text with JsonUtil.Stringify. Channels
        /// from currentView are appended first and orgLinkView channels after them. Any filtering
        /// of individual nets is left to AddMobileSnapshotChannel.
        /// </summary>
        private string BuildMobileRemoteSnapshotJson()
        {
            // Counts as connected only when a view exists and the socket is present and open. An
            // open socket with no view still reports false.
            bool connected = currentView != null && socket != null && socket.IsOpen;
            List<Dictionary<string, object>> channels = new List<Dictionary<string, object>>();
            if (currentView != null)
            {
                foreach (NetInfo net in currentView.Nets)
                {
                    AddMobileSnapshotChannel(channels, net);
                }
            }

            if (orgLinkView != null)
            {
                foreach (NetInfo net in orgLinkView.Nets)
                {
                    AddMobileSnapshotChannel(channels, net);
                }
            }

            // The overlay is built once, and its "receiving", "transmitChannel" and
            // "transmitColor" values are reused in the top-level "receiving" and "ptt" entries, so
            // both places always show identical data.
            Dictionary<string, object> overlay = BuildOverlaySnapshot();

            Dictionary<string, object> snapshot = new Dictionary<string, object>
            {
                { "type", "snapshot" },
                { "protocol", "cynovik-client-companion" },
                { "protocolVersion", 1 },
                { "app", "cynovik-client" },
                { "version", "1.1.13" },
                { "connected", connected },
                { "pairedDevices", mobileRemoteServer == null ? 0 : mobileRemoteServer.ClientCount },
                { "userId", currentUserId ?? "" },
                { "displayName", ClientConfig.CleanDisplayName(config.DisplayName, L("Operator")) },
                { "guildId", currentGuildId ?? "" },
                { "guildName", currentView != null ? currentView.GuildName ?? "" : "" },
                { "operationOpen", currentView != null && currentView.OperationOpen },
                { "socketStatus", socket == null ? "offline" : (socket.IsOpen ? "connected" : "closed") },
                { "activeNetId", activeNetId },
                { "activeGuildId", activeNetGuildId ?? "" },
                { "relay", new Dictionary<string, object>
                    {
                        { "guildId", currentGuildId ?? "" },
                        { "guildName", currentView != null ? currentView.GuildName ?? "" : "" },
                        { "voiceEndpoint", currentVoiceEndpoint ?? "" },
                        { "udpVoiceEndpoint", currentUdpVoiceEndpoint ?? "" },
                        { "shardName", currentView != null ? currentView.ShardName ?? "" : "" },
                        { "shardActive", currentView != null && currentView.ShardActive },
                        { "operationOpen", currentView != null && currentView.OperationOpen }
                    }
                },
                { "access", new Dictionary<string, object>
                    {
                        { "isAdmin", currentView != null && currentView.IsAdmin },
                        { "isFullAdmin", currentView != null && currentView.IsFullAdmin },
                        { "canCustomizeTheme", currentView != null && currentView.CanCustomizeTheme }
                    }
                },
                { "channels", channels },
                { "receiving", overlay["receiving"] },
                { "ptt", new Dictionary<string, object>
                    {
                        { "active", activeNetId > 0 },
                        { "netId", activeNetId },
                        { "channel", overlay["transmitChannel"] },
                        { "color", overlay["transmitColor"] }
                    }
                },
                { "overlay", overlay }
            };
            // Non-admins get no "admin" key at all rather than a null value, because
            // BuildMobileAdminSnapshot returns null unless the current view is an admin view.
            Dictionary<string, object> adminSnapshot = BuildMobileAdminSnapshot();
            if (adminSnapshot != null)
            {
                snapshot["admin"] = adminSnapshot;
            }

            return JsonUtil.Stringify(snapshot);
        }

        /// <summary>
        /// The snapshot's "overlay" block, which the streamer overlay page polls as well.
        /// </summary>
        private Dictionary<string, object> BuildOverlaySnapshot()
        {
            // Copies the non-null entries out of receiveOverlayEntries into a local list, so they
            // can be sorted without reordering or touching the source collection.
            List<ReceiveOverlayEntry> receivingEntries = new List<ReceiveOverlayEntry>();
            foreach (KeyValuePair<string, ReceiveOverlayEntry> pair in receiveOverlayEntries)
            {
                ReceiveOverlayEntry entry = pair.Value;
                if (entry == null) continue;
                receivingEntries.Add(entry);
            }

            // Sorts by NetId ascending, then by channel, then by name, and the text comparisons
            // ignore case. For example, (2,"alpha","bob"), (1,"zulu","amy") and (2,"Alpha","Al")
            // sort as net 1 first, then "Al" before "bob", because the two net-2 channels tie once
            // case is ignored. A null string sorts before any non-null one.
            receivingEntries.Sort(delegate(ReceiveOverlayEntry left, ReceiveOverlayEntry right)
            {
                int result = left.NetId.CompareTo(right.NetId);
                if (result != 0) return result;
                result = string.Compare(left.Channel, right.Channel, StringComparison.OrdinalIgnoreCase);
                if (result != 0) return result;
                return string.Compare(left.Name, right.Name, StringComparison.OrdinalIgnoreCase);
            });

            List<Dictionary<string, object>> receiving = new List<Dictionary<string, object>>();
            foreach (ReceiveOverlayEntry entry in receivingEntries)
            {
                // The "name" and "channel" fields fall back to empty strings, but "text" falls
                // back to the localized Unknown and Command labels, so the display line is never
                // blank. Net id 255 is always drawn in the danger color instead of its per-net
                // receive color.
                receiving.Add(new Dictionary<string, object>
                {
                    { "netId", entry.NetId },
                    { "guildId", entry.GuildId ?? "" },
                    { "name", entry.Name ?? "" },
                    { "channel", entry.Channel ?? "" },
                    { "text", (entry.Name ?? L("Unknown")) + " / " + (entry.Channel ?? L("Command")) },
                    { "color", ColorRgbHex(entry.NetId == 255 ? danger : OverlayReceiveColorForNet(entry.GuildId, entry.NetId)) }
                });
            }

            // Transmitting depends only on activeNetId being positive. If the net lookup below
            // fails, the overlay still reports transmitting, but with an empty channel name and
            // the default transmit color.
            bool transmitting = activeNetId > 0;
            string transmitChannel = "";
            Color transmitColor = DefaultTransmitOverlayColor();
            if (activeNetId > 0)
            {
                NetInfo activeNet = FindNetByIdForGuild(activeNetGuildId, activeNetId);
                if (activeNet != null)
                {
                    // A global-alert net shows the localized GlobalAlert label and the danger
                    // color in place of its own name and per-net color.
                    transmitChannel = activeNet.IsGlobalAlert ? L("GlobalAlert") : activeNet.Name ?? "";
                    transmitColor = activeNet.IsGlobalAlert ? danger : OverlayTransmitColorForNet(GuildIdForNet(activeNet), activeNet.Id);
                }
            }

            return new Dictionary<string, object>
            {
                { "transmitting", transmitting },
                { "transmitChannel", transmitChannel },
                { "transmitColor", ColorRgbHex(transmitColor) },
                { "tag", ClientFlavor.OverlayTag },
                { "language", ClientLanguage.Normalize(config.LanguageCode) },
                { "labels", new Dictionary<string, object>
                    {
                        { "transmitting", L("Transmitting") },
                        { "receiving", L("Receiving") },
                        { "ready", L("CynoVikReady") },
                        { "commandNet", L("Command") },
                        { "radioNet", L("Radio") }
                    }
                },
                { "receiving", receiving }
            };
        }

        /// <summary>
        /// Merges the admin user list from two sources: the latest server admin state message
        /// first, then the local adminUsersById cache for any ids not already seen. Net assignments
        /// are gathered from each user's assigned net ids and from each server channel's userIds,
        /// and AddMobileAdminAssignment removes the overlap. Net names come from the server
        /// channels and are then overwritten by the names in currentView.Nets.
        /// </summary>
        private Dictionary<string, object> BuildMobileAdminSnapshot()
        {
            if (currentView == null || !currentView.IsAdmin)
            {
                return null;
            }

            List<Dictionary<string, object>> users = new List<Dictionary<string, object>>();
            HashSet<string> seenUsers = new HashSet<string>();
            Dictionary<int, List<string>> assignmentsByNet = new Dictionary<int, List<string>>();
            // The field is read once into a local, so both passes over the users and the channels
            // use the same message, even if the field is replaced while this runs.
            Dictionary<string, object> latestState = latestAdminStateMessage;
            if (latestState != null)
            {
                foreach (object item in JsonUtil.GetArray(latestState, "users"))
                {
                    Dictionary<string, object> userObject = JsonUtil.AsObject(item);
                    if (userObject == null) continue;
                    string userId = JsonUtil.GetString(userObject, "userId");
                    // Users with an empty id are skipped, and so is a repeated id, so the first
                    // occurrence of each user wins.
                    if (userId.Length == 0 || !seenUsers.Add(userId)) continue;
                    List<int> assignedNetIds = JsonUtil.IntList(JsonUtil.GetArray(userObject, "assignedNetIds"));
                    // The list handed to ApplyAdminAssignmentOverrides is the same list object
                    // placed in the user entry below. Whatever the overrides leave in it is both
                    // recorded per net and reported for the user.
                    ApplyAdminAssignmentOverrides(userId, assignedNetIds);
                    foreach (int netId in assignedNetIds)
                    {
                        AddMobileAdminAssignment(assignmentsByNet, netId, userId);
                    }
                    users.Add(new Dictionary<string, object>
                    {
                        { "userId", userId },
                        { "name", JsonUtil.GetString(userObject, "name") },
                        { "connectedAt", JsonUtil.GetString(userObject, "connectedAt") },
                        { "assignedNetIds", assignedNetIds }
                    });
                }
            }

            // Cached users fill in only the ids the server state did not list. Their net list is
            // copied into a new list, so the snapshot does not share the cached user's own
            // collection.
            foreach (KeyValuePair<string, AdminUser> pair in adminUsersById)
            {
                AdminUser user = pair.Value;
                if (user == null || string.IsNullOrEmpty(user.UserId) || !seenUsers.Add(user.UserId)) continue;
                foreach (int netId in user.AssignedNetIds)
                {
                    AddMobileAdminAssignment(assignmentsByNet, netId, user.UserId);
                }
                users.Add(new Dictionary<string, object>
                {
                    { "userId", user.UserId },
                    { "name", user.Name ?? "" },
                    { "connectedAt", user.ConnectedAt ?? "" },
                    { "assignedNetIds", new List<int>(user.AssignedNetIds) }
                });
            }

            // Only nets that end up in netNamesById appear in the output channels. A net id known
            // only from a user's assignments, with no server channel and no view net, is not
            // listed as a channel.
            Dictionary<int, string> netNamesById = new Dictionary<int, string>();
            if (latestState != null)
            {
                foreach (object item in JsonUtil.GetArray(latestState, "channels"))
                {
                    Dictionary<string, object> channelObject = JsonUtil.AsObject(item);
                    if (channelObject == null) continue;
                    int id = JsonUtil.GetInt(channelObject, "id");
                    if (id <= 0) continue;
                    netNamesById[id] = JsonUtil.GetString(channelObject, "name");
                    foreach (object value in JsonUtil.GetArray(channelObject, "userIds"))
                    {
                        string assignedUserId = Convert.ToString(value);
                        // Hides a server-listed user on this net while a local optimistic
                        // unassignment is pending, so the mobile view matches what the admin just
                        // did.
                        if (IsOptimisticallyUnassigned(assignedUserId, id)) continue;
                        if (!string.IsNullOrEmpty(assignedUserId))
                        {
                            AddMobileAdminAssignment(assignmentsByNet, id, assignedUserId);
                        }
                    }
                }
            }

            if (currentView.Nets != null)
            {
                foreach (NetInfo net in currentView.Nets)
                {
                    if (net == null || net.Id <= 0) continue;
                    // View names overwrite the server channel names for the same id, and a null
                    // name becomes an empty string.
                    netNamesById[net.Id] = net.Name ?? "";
                }
            }

            List<Dictionary<string, object>> channels = new List<Dictionary<string, object>>();
            HashSet<int> seenChannels = new HashSet<int>();
            List<int> netIds = new List<int>(netNamesById.Keys);
            // Channel entries are emitted in ascending net id order.
            netIds.Sort();
            foreach (int netId in netIds)
            {
                if (!seenChannels.Add(netId)) continue;
                List<string> assigned;
                // A net with no assigned users still appears, with an empty userIds list rather
                // than a missing key.
                if (!assignmentsByNet.TryGetValue(netId, out assigned)) assigned = new List<string>();
                channels.Add(new Dictionary<string, object>
                {
                    { "id", netId },
                    { "name", netNamesById[netId] ?? "" },
                    { "userIds", assigned }
                });
            }

            // canSendAcars needs admin rights, a ready dedicated shard and ACARS enabled in the
            // shard features. acarsEnabled applies the same checks without the admin requirement,
            // and the duration is clamped by ClientConfig.ClampAcarsDuration.
            return new Dictionary<string, object>
            {
                { "canAssign", currentView.IsAdmin },
                { "canManageNets", currentView.IsFullAdmin },
                { "canSendAcars", currentView.IsAdmin && CurrentDedicatedShardReady() && currentView.ShardFeatures != null && currentView.ShardFeatures.AcarsEnabled },
                { "acarsEnabled", CurrentDedicatedShardReady() && currentView.ShardFeatures != null && currentView.ShardFeatures.AcarsEnabled },
                { "acarsDurationMs", ClientConfig.ClampAcarsDuration(config.AcarsDurationMs) },
                { "streamerMode", config.StreamerModeEnabled },
                { "users", users },
                { "channels", channels }
            };
        }

        /// <summary>
        /// Ignores non-positive net ids and empty user ids. It creates a net's list on first use
        /// and keeps each user only once per net, in first-added order. For example, adding
        /// (3,"u1"), then (3,"u1") again, then (3,"u2") gives net 3 the list [u1, u2].
        /// </summary>
        private static void AddMobileAdminAssignment(Dictionary<int, List<string>> assignmentsByNet, int netId, string userId)
        {
            if (netId <= 0 || string.IsNullOrEmpty(userId)) return;
            List<string> assigned;
            if (!assignmentsByNet.TryGetValue(netId, out assigned))
            {
                assigned = new List<string>();
                assignmentsByNet[netId] = assigned;
            }
            if (!assigned.Contains(userId)) assigned.Add(userId);
        }
        /// <summary>
        /// The alpha channel is dropped, and each component is written as two uppercase hex digits.
        /// For example, R=255, G=0, B=128 gives "#FF0080".
        /// </summary>
        private static string ColorRgbHex(Color color)
        {
            return "#" + color.R.ToString("X2") + color.G.ToString("X2") + color.B.ToString("X2");
        }


        private void FlushConfigSave()
        {
            // The debounce timer is stopped first, so a pending tick cannot trigger a second save
            // after this forced flush.
            if (configSaveTimer != null) configSaveTimer.Stop();
            if (!configSavePending) return;
            // The pending flag is cleared before saving. A save that throws is only written to the
            // crash log and is not retried here.
            configSavePending = false;
            try
            {
                config.Save();
            }
            catch (Exception ex)
            {
                CrashLog.Write(ex);
            }
        }

        /// <summary>
        /// Queues the action on the window's dispatcher without waiting for it. The closing flag is
        /// checked when the action is posted and again when it runs, because the window may begin
        /// closing in between. Exceptions thrown by the action go to the crash log, and exceptions
        /// thrown while scheduling are discarded.
        /// </summary>
        private void PostToUi(Action action)
        {
            if (action == null || closing) return;
            try
            {
                Dispatcher.BeginInvoke((Action)delegate
                {
                    try
                    {
                        if (!closing) action();
                    }
                    catch (Exception ex)
                    {
                        CrashLog.Write(ex);
                    }
                });
            }
            catch
            {
            }
        }

        /// <summary>
        /// A null array and any null entries in it are skipped, so callers can pass buttons that
        /// have not been created yet.
        /// </summary>
        private void SetButtonsEnabled(bool enabled, params Button[] buttons)
        {
            if (buttons == null) return;
            foreach (Button button in buttons)
            {
                if (button != null) button.IsEnabled = enabled;
            }
        }

        private void SetLoginStatus(string message, Color color)
        {
            SetStatusText(loginStatusText, message, color);
        }

        private void SetServerStatus(string message, Color color)
        {
            SetStatusText(serverStatusText, message, color);
        }

        private void SetNetworkStatus(string message, Color color)
        {
            SetStatusText(networkStatusText, message, color);
        }

        private void SetNetworkStatusL(string key, Color color, params object[] args)
        {
            // Formatting with arguments happens only when at least one argument is given, and it
            // falls back to "en" when config is null. With no arguments, the plain localized
            // string from L is used.
            string message = args != null && args.Length != 0 ? ClientLanguage.Format(config == null ? "en" : config.LanguageCode, key, args) : L(key);
            SetNetworkStatus(message, color);
        }

        /// <summary>
        /// The last applied color is stored as ARGB in the block's Tag. When both the text and the
        /// color are unchanged, the method returns early and creates no new brush. A null message
        /// is shown as empty text.
        /// </summary>
        private void SetStatusText(TextBlock block, string message, Color color)
        {
            if (block == null) return;
            string next = message ?? "";
            int currentColor = color.ToArgb();
            if (block.Text == next && block.Tag is int && (int)block.Tag == currentColor) return;
            block.Text = next;
            block.Foreground = ToBrush(color);
            block.Tag = currentColor;
        }

        private void SetUpdateStatus(bool fromServerSelection, string message, Color color)
        {
            if (fromServerSelection) SetServerStatus(message, color);
            else SetLoginStatus(message, color);
        }

        private void ApplySavedWindowBounds()
        {
            // The saved width and height are never applied below the window's MinWidth and
            // MinHeight.
            Width = Math.Max(MinWidth, config.WindowWidth);
            Height = Math.Max(MinHeight, config.WindowHeight);
            // int.MinValue in either saved coordinate marks "no saved position".
            // ResetSavedWindowBounds writes this marker, and its presence makes the window start
            // centered on screen.
            if (config.WindowLeft == int.MinValue || config.WindowTop == int.MinValue)
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
                return;
            }

            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = config.WindowLeft;
            Top = config.WindowTop;
        }

        private void SaveWindowBoundsSoon()
        {
            SaveConfigSoon();
        }

        private void SaveWindowBounds()
        {
            // Minimized windows are not saved, so the iconic bounds never overwrite the last real
            // placement.
            if (WindowState == WindowState.Minimized) return;
            // When maximized, RestoreBounds is saved instead of the live bounds, so the next start
            // uses the normal-sized rectangle.
            Rect bounds = WindowState == WindowState.Maximized ? RestoreBounds : new Rect(Left, Top, Width, Height);
            config.WindowLeft = (int)Math.Round(bounds.Left);
            config.WindowTop = (int)Math.Round(bounds.Top);
            config.WindowWidth = (int)Math.Round(bounds.Width);
            config.WindowHeight = (int)Math.Round(bounds.Height);
            // Saves straight away instead of going through the debounced SaveConfigSoon path used
            // by SaveWindowBoundsSoon.
            config.Save();
        }

        private void ResetSavedWindowBounds()
        {
            // Writes the no-position marker that ApplySavedWindowBounds checks, together with the
            // 1200 by 780 default size, and then resizes the live window to match.
            config.WindowLeft = int.MinValue;
            config.WindowTop = int.MinValue;
            config.WindowWidth = 1200;
            config.WindowHeight = 780;
            config.Save();
            Width = 1200;
            Height = 780;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            SetNetworkStatusL("StatusWindowLayoutReset", accent);
        }

        /// <summary>
        /// Trims the value, uses "update" when the result is empty, and replaces each character
        /// that is invalid in a file name with a hyphen. For example, " a/b:c " becomes "a-b-c" on
        /// Windows.
        /// </summary>
        private static string SafeFileName(string value)
        {
            string fileName = (value ?? "").Trim();
            if (fileName.Length == 0) fileName = "update";
            foreach (char invalid in Path.GetInvalidFileNameChars()) fileName = fileName.Replace(invalid, '-');
            return fileName;
        }

        /// <summary>
        /// Returns the CynoVik folder under the first writable local data root, optionally with a
        /// child folder appended. This method does not create the child folder.
        /// </summary>
        private static string LocalCynoVikDataPath(string childFolder)
        {
            string path = Path.Combine(ResolveLocalAppDataRoot(), "CynoVik");
            // A blank child folder returns the CynoVik root itself.
            if (!string.IsNullOrWhiteSpace(childFolder)) path = Path.Combine(path, childFolder);
            return path;
        }

        /// <summary>
        /// Tries each candidate in order: the LocalApplicationData special folder, the LOCALAPPDATA
        /// variable, USERPROFILE\AppData\Local, and finally the temp path. The first candidate that
        /// can be created and written to is returned as a full path. Blank candidates are skipped,
        /// and if every candidate fails the method throws.
        /// </summary>
        private static string ResolveLocalAppDataRoot()
        {
            string userProfile = Environment.GetEnvironmentVariable("USERPROFILE");
            string[] candidates = new string[]
            {
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                Environment.GetEnvironmentVariable("LOCALAPPDATA"),
                string.IsNullOrWhiteSpace(userProfile) ? "" : Path.Combine(userProfile, "AppData", "Local"),
                Path.GetTempPath()
            };

            foreach (string candidate in candidates)
            {
                if (string.IsNullOrWhiteSpace(candidate)) continue;
                try
                {
                    string root = Path.GetFullPath(candidate);
                    // Any failure here, whether creating the folder or writing the probe file, is
                    // caught below and moves on to the next candidate.
                    EnsureWritableDirectory(root, "local application data");
                    return root;
                }
                catch
                {
                    // Try the next Windows profile/temp path-folder source.
                }
            }

            throw new InvalidOperationException("Windows did not provide a writable LocalAppData folder for CynoVik updates.");
        }

        /// <summary>
        /// Creates the folder and then proves it is writable by writing a uniquely named probe
        /// file. A write failure propagates to the caller. The probe is removed in the finally
        /// block, and any error during that cleanup is ignored so it cannot hide the write result.
        /// </summary>
        private static void EnsureWritableDirectory(string path, string purpose)
        {
            if (string.IsNullOrWhiteSpace(path)) throw new InvalidOperationException("CynoVik could not resolve a folder for " + purpose + ".");
            Directory.CreateDirectory(path);
            // The "N" GUID format gives 32 hex digits with no separators, so concurrent probes in
            // the same folder never share a name.
            string probe = Path.Combine(path, ".cynovik-write-test-" + Guid.NewGuid().ToString("N"));
            try
            {
                File.WriteAllText(probe, "ok");
            }
            finally
            {
                try { if (File.Exists(probe)) File.Delete(probe); } catch { }
            }
        }

        /// <summary>
        /// Streams the file through SHA-256 and returns the digest as 64 lowercase hex characters,
        /// two per byte.
        /// </summary>
        private static string Sha256File(string path)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
            using (FileStream input = File.OpenRead(path))
            {
                byte[] hash = sha.ComputeHash(input);
                StringBuilder builder = new StringBuilder(hash.Length * 2);
                for (int i = 0; i < hash.Length; i++) builder.Append(hash[i].ToString("x2"));
                return builder.ToString();
            }
        }

        /// <summary>
        /// Compares the numeric parts first, padding the shorter version with zeros, so "1.2"
        /// equals "1.2.0" and "1.10" is greater than "1.9". When the numbers tie, a version without
        /// a suffix ranks above one with a suffix, so "1.2.0" is greater than "1.2.0-beta".
        /// </summary>
        private static int CompareVersions(string left, string right)
        {
            int[] a = MainVersionParts(left);
            int[] b = MainVersionParts(right);
            for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
            {
                int av = i < a.Length ? a[i] : 0;
                int bv = i < b.Length ? b[i] : 0;
                if (av != bv) return av.CompareTo(bv);
            }
            string suffixA = VersionSuffix(left);
            string suffixB = VersionSuffix(right);
            if (suffixA.Length == 0 && suffixB.Length > 0) return 1;
            if (suffixA.Length > 0 && suffixB.Length == 0) return -1;
            // Two suffixes are compared as case-insensitive text, not numerically. For example,
            // "rc10" sorts before "rc2".
            return string.Compare(suffixA, suffixB, StringComparison.OrdinalIgnoreCase);
        }

        private static int[] MainVersionParts(string version)
        {
            // A null version is read as "0". Everything from the first hyphen onward is cut off
            // before splitting on dots.
            string main = (version ?? "0").Trim();
            int suffix = main.IndexOf('-');
            if (suffix >= 0) main = main.Substring(0, suffix);
            string[] parts = main.Split('.');
            int[] values = new int[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                int parsed;
                // Parts that are not numeric become 0. For example, "1.x.3" gives [1, 0, 3].
                values[i] = int.TryParse(parts[i], out parsed) ? parsed : 0;
            }
            return values;
        }

        private static string VersionSuffix(string version)
        {
            string trimmed = (version ?? "").Trim();
            int suffix = trimmed.IndexOf('-');
            // Returns the text after the first hyphen. A trailing hyphen alone yields an empty
            // suffix, so "1.0-" compares the same as "1.0".
            return suffix < 0 || suffix >= trimmed.Length - 1 ? "" : trimmed.Substring(suffix + 1);
        }

        private void OpenExternal(string url)
        {
            // UseShellExecute lets the shell choose the handler for the URL, such as the default
            // browser.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }

        private static string EscapeJson(string value)
        {
            // Backslashes are escaped before quotes. In the reverse order, the backslash added in
            // front of each quote would be doubled. Only these two characters are escaped.
            return (value ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        private Grid CenterPanelGrid()
        {
            Grid layer = new Grid();
            // Uses the theme background brush when one is loaded, and otherwise a brush made from
            // the bg color.
            layer.Background = AppBackgroundBrush();
            return layer;
        }

        private Border FloatingBox(double width, double height)
        {
            // MinHeight, not a fixed Height, is used, so the box grows with its content. The
            // "panel" tag is the same one PanelBox sets.
            Border box = BorderBox(panel, border, 1);
            box.Tag = "panel";
            box.Width = width;
            box.MinHeight = height;
            box.Padding = new Thickness(22);
            box.HorizontalAlignment = HorizontalAlignment.Center;
            box.VerticalAlignment = VerticalAlignment.Center;
            box.Background = ThemeBackgroundOr(ToBrush(panel));
            return box;
        }

        private Border PanelBox()
        {
            Border box = BorderBox(panel, border, 1);
            box.Tag = "panel";
            box.Padding = new Thickness(16);
            box.Background = ThemeBackgroundOr(ToBrush(panel));
            return box;
        }

        private Image ThemeLogoImage(double maxWidth, double height)
        {
            // The logo starts collapsed and has no source, so it takes no space until code
            // elsewhere gives it an image and makes it visible.
            return new Image
            {
                MaxWidth = maxWidth,
                Height = height,
                Stretch = Stretch.Uniform,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 0, 0, 16),
                Visibility = Visibility.Collapsed
            };
        }


        private Border BorderBox(Color background, Color line, double thickness)
        {
            return new Border
            {
                Background = ToBrush(background),
                BorderBrush = ToBrush(line),
                BorderThickness = new Thickness(thickness),
                SnapsToDevicePixels = true
            };
        }

        private Brush ThemeBackgroundOr(Brush fallback)
        {
            // With no active theme id, the fallback brush is returned unchanged. With a theme
            // active, a solid brush is redrawn at 0.86 opacity so the theme background shows
            // through. Non-solid brushes are returned as they are.
            if (string.IsNullOrEmpty(activeTheme.Id)) return fallback;
            SolidColorBrush solid = fallback as SolidColorBrush;
            if (solid == null) return fallback;
            // Only the RGB of the solid color is kept, and its own alpha is replaced by the 0.86
            // opacity.
            return BrushWithOpacity(solid.Color, 0.86);
        }

        private Brush AppBackgroundBrush()
        {
            return themeBackgroundBrush != null ? (Brush)(themeBackgroundBrush) : ToBrush(bg);
        }

        private Brush AppLayerBackgroundBrush()
        {
            // Layers are transparent when a theme background brush exists, so the single backdrop
            // set by AppBackgroundBrush shows through every layer.
            return themeBackgroundBrush != null ? Brushes.Transparent : ToBrush(bg);
        }

        private Brush InputSurfaceBrush(Color color)
        {
            // Each surface type has its own themed opacity: inputs 0.78, secondary buttons 0.82,
            // channel cards 0.62 and inner channel areas 0.72. Without a theme, every surface is
            // fully opaque.
            return string.IsNullOrEmpty(activeTheme.Id) ? ToBrush(color) : ToBrush(color, 0.78);
        }

        private Brush ButtonSecondaryBrush()
        {
            return string.IsNullOrEmpty(activeTheme.Id) ? ToBrush(panelStrong) : ToBrush(panelStrong, 0.82);
        }

        private Brush ChannelCardBrush(Color color)
        {
            return string.IsNullOrEmpty(activeTheme.Id) ? ToBrush(color) : ToBrush(color, 0.62);
        }

        private Brush ChannelInnerBrush(Color color)
        {
            return string.IsNullOrEmpty(activeTheme.Id) ? ToBrush(color) : ToBrush(color, 0.72);
        }

        private static Brush BrushWithOpacity(System.Windows.Media.Color color, double opacity)
        {
            // Opacity is clamped to the 0 to 1 range and turned into an alpha byte. For example,
            // 0.86 gives round(219.3), which is 219.
            opacity = Math.Max(0, Math.Min(1, opacity));
            System.Windows.Media.Color next = System.Windows.Media.Color.FromArgb(
                (byte)Math.Round(255 * opacity),
                color.R,
                color.G,
                color.B);
            SolidColorBrush brush = new SolidColorBrush(next);
            // Freezing makes the brush read-only and usable from any thread.
            brush.Freeze();
            return brush;
        }

        private TextBlock TitleBlock(string value)
        {
            TextBlock block = Text(value, text, 28, true);
            block.Margin = new Thickness(0, 0, 0, 10);
            return block;
        }

        /// <summary>
        /// Sets the element's Uid to the localization prefix plus the key, and registers the
        /// element once in localizedElements so it can be found again later. A null element is
        /// passed straight back.
        /// </summary>
        private T MarkLocalized<T>(T element, string key) where T : FrameworkElement
        {
            if (element == null) return element;
            element.Uid = LocalizationPrefix + key;
            if (!localizedElements.Contains(element)) localizedElements.Add(element);
            return element;
        }

        private TextBlock SectionTitle(string value)
        {
            // Section titles are upper-cased with the invariant culture, so the result does not
            // depend on the user's culture rules.
            TextBlock block = Text(value.ToUpperInvariant(), text, 16, true);
            block.Margin = new Thickness(0, 0, 0, 12);
            return block;
        }

        private TextBlock SectionTitleL(string key)
        {
            return MarkLocalized(SectionTitle(L(key)), key);
        }

        private TextBlock SectionSubTitle(string value)
        {
            TextBlock block = Text(value, text, 14, true);
            block.Margin = new Thickness(0, 10, 0, 8);
            return block;
        }

        private TextBlock SectionSubTitleL(string key)
        {
            return MarkLocalized(SectionSubTitle(L(key)), key);
        }

        private TextBlock FieldLabel(string value)
        {
            TextBlock block = Text(value, muted, 13, true);
            // The "muted" tag is set on every muted-text helper here: field labels, paragraphs and
            // mini labels.
            block.Tag = "muted";
            block.Margin = new Thickness(0, 6, 0, 4);
            return block;
        }

        private TextBlock FieldLabelL(string key)
        {
            return MarkLocalized(FieldLabel(L(key)), key);
        }

        private TextBlock Paragraph(string value)
        {
            TextBlock block = Text(value, muted, 13, false);
            block.Tag = "muted";
            block.TextWrapping = TextWrapping.Wrap;
            block.Margin = new Thickness(0, 0, 0, 12);
            return block;
        }

        private TextBlock ParagraphL(string key)
        {
            return MarkLocalized(Paragraph(L(key)), key);
        }

        private TextBlock StatusBox(string value, Color color)
        {
            TextBlock block = Text(value, color, 16, true);
            block.Background = ToBrush(panelSoft);
            block.Padding = new Thickness(12, 10, 12, 10);
            block.Margin = new Thickness(0, 0, 0, 12);
            return block;
        }

        private TextBlock MiniLabel(string value)
        {
            TextBlock block = Text(value, muted, 12, true);
            block.VerticalAlignment = VerticalAlignment.Center;
            block.Margin = new Thickness(8, 0, 10, 0);
            block.Tag = "muted";
            return block;
        }

        private TextBlock MiniLabelL(string key)
        {
            return MarkLocalized(MiniLabel(L(key)), key);
        }

        /// <summary>
        /// The bold flag changes both the font family (Bahnschrift SemiBold instead of Segoe UI)
        /// and the font weight.
        /// </summary>
        private TextBlock Text(string value, Color color, double size, bool bold)
        {
            return new TextBlock
            {
                Text = value,
                Foreground = ToBrush(color),
                FontFamily = new FontFamily(bold ? "Bahnschrift SemiBold" : "Segoe UI"),
                FontSize = size,
                FontWeight = bold ? FontWeights.Bold : FontWeights.Normal
            };
        }

        private TextBlock LocalizedText(string key, Color color, double size, bool bold)
        {
            return MarkLocalized(Text(L(key), color, size, bold), key);
        }

        /// <summary>
        /// Primary buttons use the accent color as background and border, with text from
        /// ContrastText so it stays readable. Secondary buttons use the themed secondary brush and
        /// the border color. The Tag records which style was applied, and the glow is added only
        /// after all brushes are set.
        /// </summary>
        private Button UiButton(string value, bool primary)
        {
            Button button = new Button
            {
                Content = value,
                MinWidth = 116,
                Height = 34,
                Margin = new Thickness(0, 0, 8, 8),
                Padding = new Thickness(10, 2, 10, 2),
                Background = primary ? ToBrush(accent) : ButtonSecondaryBrush(),
                Foreground = primary ? ToBrush(ContrastText(accent)) : ToBrush(text),
                BorderBrush = primary ? ToBrush(accent) : ToBrush(border),
                BorderThickness = new Thickness(1),
                FontWeight = FontWeights.Bold,
                Tag = primary ? "primary" : "secondary"
            };
            ApplyButtonGlow(button, primary);
            return button;
        }

        private Button UiButtonL(string key, bool primary)
        {
            return MarkLocalized(UiButton(L(key), primary), key);
        }

        private Button CompactButton(string value, bool primary, double width, double height)
        {
            // Starts from a normal UiButton and then fixes the size by setting Width and MinWidth
            // to the same value. It also keeps only a right margin so compact buttons sit closely
            // in a row.
            Button button = UiButton(value, primary);
            button.Width = width;
            button.MinWidth = width;
            button.Height = height;
            button.Margin = new Thickness(0, 0, 6, 0);
            button.Padding = new Thickness(4, 0, 4, 0);
            button.HorizontalContentAlignment = HorizontalAlignment.Center;
            return button;
        }
    }
}
