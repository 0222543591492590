/*
 * Handles push-to-talk end to end. It records per-channel input combos, works out which assigned
 * channel the currently held keyboard and joystick inputs select, reports transmit state over the
 * control socket, encodes captured PCM onto the voice socket, and handles inbound control
 * messages, voice messages and audio packets. Inputs become normalized tokens ("K:<Keys name>",
 * "J:<device>:B:<button>" or "J:<device>:POV:<direction>"), which are stored joined by '+'. Input
 * callbacks make their changes inside PostToUi delegates. Audio counters are read and written
 * through Interlocked, and the encoder is used under audioCodecLock.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace CynoVik.Client
{
    internal sealed partial class CynoVikForm : Form
    {
        /// <summary>
        /// Enters capture mode for one channel. While waitingForKeyNetId is positive,
        /// OnInputPressed adds presses to pendingInputCombo instead of using them to transmit,
        /// until SavePendingKeyCombo or ClearKeyCombo ends capture mode.
        /// </summary>
        private void BeginSetKey(NetInfo net)
        {
            // A null or unassigned net is refused with a status message, and no capture state
            // changes.
            if (net == null || !net.Assigned)
            {
                SetNetworkStatus("That channel is not assigned to you.", warn);
                return;
            }
            // A transmission under way is stopped as a release is, so the server hears it end.
            if (activeNetId > 0) StopPttForInputs(activeNetId, "set key");
            waitingForKeyNetId = net.Id;
            // Starting from empty sets means inputs held before capture began are neither part of
            // the new combo nor treated as held for transmitting; activeNetId -1 marks that no
            // channel is transmitting.
            pendingInputCombo.Clear();
            activeInputs.Clear();
            activeNetId = -1;
            pttLabel.Text = "PTT IDLE";
            pttLabel.ForeColor = muted;
            // The overlay and the channel list are refreshed so both show the idle state and the
            // row in capture mode.
            RefreshOverlayState();
            SetNetworkStatus("Press keyboard keys, joystick buttons, or POV hats for " + net.Name + ", then click the checkmark to save.", warn);
            RenderChannels();
        }

        /// <summary>
        /// Outside capture mode this does nothing. With an empty combo it stays in capture mode and
        /// asks for input.
        /// </summary>
        private void SavePendingKeyCombo()
        {
            if (waitingForKeyNetId <= 0)
            {
                return;
            }
            if (pendingInputCombo.Count == 0)
            {
                SetNetworkStatus("Press at least one key before saving.", warn);
                return;
            }
            // The combo is normalized, deduplicated and sorted before storing. For example,
            // pending {"K:A", "K:ControlKey"} is stored as "K:ControlKey+K:A" and shown as "Ctrl +
            // A", whatever order the keys were pressed in.
            string combo = ComboToConfig(pendingInputCombo);
            config.SetKeyComboForNet(currentGuildId, waitingForKeyNetId, combo);
            SaveConfigSoon();
            string saved = HumanCombo(combo);
            // Leaving capture mode sends later presses back to transmit matching.
            waitingForKeyNetId = -1;
            pendingInputCombo.Clear();
            RenderChannels();
            SetNetworkStatus("Key combo saved: " + saved, accent);
        }

        /// <summary>
        /// Stores an empty combo, which ParseCombo turns into an empty list, so
        /// FindNetForActiveInputs skips this net from then on.
        /// </summary>
        private void ClearKeyCombo(NetInfo net)
        {
            if (net == null)
            {
                return;
            }
            config.SetKeyComboForNet(currentGuildId, net.Id, "");
            SaveConfigSoon();
            // A capture in progress for this same net is cancelled as well, so a later press
            // cannot start a new combo for it.
            if (waitingForKeyNetId == net.Id)
            {
                waitingForKeyNetId = -1;
                pendingInputCombo.Clear();
            }
            RenderChannels();
            SetNetworkStatus("Key combo removed for " + net.Name + ".", accent);
        }

        /// <summary>
        /// Updates the capturing row in place instead of re-rendering the whole list, so each press
        /// shows at once. Controls are looked up by name through all nested children, and only the
        /// first match of each name is changed.
        /// </summary>
        private void UpdateWaitingKeyControls()
        {
            if (assignedChannelFlow == null || waitingForKeyNetId <= 0)
            {
                return;
            }
            // Before any press the button reads "Press keys..."; after that it shows the pending
            // combo in display order and form.
            string label = pendingInputCombo.Count == 0 ? "Press keys..." : HumanCombo(pendingInputCombo);
            Control[] keyButtons = assignedChannelFlow.Controls.Find("key_button_" + waitingForKeyNetId, true);
            if (keyButtons.Length > 0)
            {
                keyButtons[0].Text = label;
            }
            Control[] labels = assignedChannelFlow.Controls.Find("key_label_" + waitingForKeyNetId, true);
            if (labels.Length > 0)
            {
                labels[0].Text = "PRESS INPUTS, THEN SAVE";
            }
        }

        /// <summary>
        /// KeyboardToken folds left and right modifier keys together, so LShiftKey and RShiftKey
        /// both become "K:ShiftKey".
        /// </summary>
        private void OnGlobalKeyPressed(Keys key)
        {
            OnInputPressed(KeyboardToken(key));
        }

        private void OnGlobalKeyReleased(Keys key)
        {
            OnInputReleased(KeyboardToken(key));
        }

        /// <summary>
        /// The token is copied into a local that the delegate captures, and the work runs inside
        /// PostToUi. In capture mode the press only extends the pending combo and never reaches
        /// activeInputs.
        /// </summary>
        private void OnInputPressed(string token)
        {
            string input = token;
            PostToUi(delegate {
                if (waitingForKeyNetId > 0)
                {
                    pendingInputCombo.Add(input);
                    UpdateWaitingKeyControls();
                    return;
                }
                activeInputs.Add(input);
                StartPttForInputs();
            });
        }

        /// <summary>
        /// Releases are not gated on capture mode and never touch pendingInputCombo. A combo
        /// therefore collects every input pressed during capture until it is saved, even inputs
        /// released again.
        /// </summary>
        private void OnInputReleased(string token)
        {
            string input = token;
            PostToUi(delegate {
                activeInputs.Remove(input);
                StopPttForInputs();
            });
        }

        /// <summary>
        /// Reports this client's transmit state on the control socket. Nothing is sent when the
        /// socket is missing or closed, when there is no view, or when netId is not positive.
        /// Failures are logged and not rethrown. Only an int and a bool are inserted into the JSON,
        /// so no escaping is needed; for example, net 3 going active sends
        /// {"type":"ptt.state","netId":3,"active":true}.
        /// </summary>
        private void SendPttState(int netId, bool active)
        {
            try
            {
                StarWebSocket current = socket;
                if (current == null || !current.IsOpen || currentView == null || netId <= 0)
                {
                    return;
                }
                current.SendText("{\"type\":\"ptt.state\",\"netId\":" + netId + ",\"active\":" + (active ? "true" : "false") + "}");
                CrashLog.Info("PTT state sent. NetId=" + netId + " Active=" + active);
            }
            catch (Exception ex)
            {
                CrashLog.Write(ex);
            }
        }

        /// <summary>
        /// Opens a local diagnostic window for a transmission. It snapshots the capture and send
        /// counters, the net and the peak so that CloseLocalPttWindow can log per-transmission
        /// deltas. It also plays the outbound cue.
        /// </summary>
        private void StartLocalPttWindow(NetInfo net)
        {
            if (net == null)
            {
                return;
            }
            long now = DateTime.UtcNow.Ticks;
            // ageMs is the time since the last captured frame. Interlocked.Read gives an untorn
            // 64-bit read while capture updates the field.
            int ageMs = AgeMs(Interlocked.Read(ref lastCaptureTicks), now);
            activePttStartedTicks = now;
            activePttCapturedStart = Interlocked.Read(ref capturedAudioFrames);
            activePttSentStart = Interlocked.Read(ref sentAudioPackets);
            activePttNetStart = net.Id;
            // CompareExchange with 0 and 0 is an atomic read of the int that leaves its value
            // unchanged.
            activePttPeakStart = Interlocked.CompareExchange(ref capturePeakSample, 0, 0);
            CrashLog.Info("PTT local audio window opened. NetId=" + net.Id + " NetName=" + net.Name + " VoiceOpen=" + (voiceSocket != null && voiceSocket.IsOpen) + " CaptureReady=" + (capture != null) + " OutputReady=" + (output != null) + " LastCaptureMs=" + ageMs + " Captured=" + activePttCapturedStart + " Sent=" + activePttSentStart);
            PlayOutboundCue(net);
            // Recovery is queued when capture exists but has produced nothing for over 2500 ms.
            // For example, a last frame 3000 ms old triggers it, while one 100 ms old does not.
            if (capture != null && ageMs > 2500)
            {
                QueueCaptureRecovery("PTT started with stale capture age " + ageMs + "ms netId=" + net.Id);
            }
        }

        /// <summary>
        /// A non-positive start tick means no window is open, so a second close after the reset
        /// below returns early and logs nothing.
        /// </summary>
        private void CloseLocalPttWindow(int netId, string reason)
        {
            long started = activePttStartedTicks;
            if (started <= 0)
            {
                return;
            }
            long now = DateTime.UtcNow.Ticks;
            long capturedAfter = Interlocked.Read(ref capturedAudioFrames);
            long sentAfter = Interlocked.Read(ref sentAudioPackets);
            // The deltas count frames captured and packets sent during this transmission only,
            // measured against the snapshots taken when the window opened.
            long capturedDelta = capturedAfter - activePttCapturedStart;
            long sentDelta = sentAfter - activePttSentStart;
            int peak = Interlocked.CompareExchange(ref capturePeakSample, 0, 0);
            int durationMs = AgeMs(started, now);
            CrashLog.Info("PTT local audio window closed. NetId=" + netId + " StartedNetId=" + activePttNetStart + " Reason=" + reason + " DurationMs=" + durationMs + " CapturedDelta=" + capturedDelta + " SentDelta=" + sentDelta + " VoiceOpen=" + (voiceSocket != null && voiceSocket.IsOpen) + " CaptureReady=" + (capture != null) + " OutputReady=" + (output != null) + " Captured=" + capturedAfter + " Sent=" + sentAfter + " CapturePeak=" + peak + " PeakStart=" + activePttPeakStart);
            // Recovery is queued only for a window that lasted at least 400 ms, had capture
            // present and an open voice socket, and still captured no frames. For example, 1200 ms
            // with CapturedDelta 0 queues it, while 300 ms with CapturedDelta 0 does not.
            if (durationMs >= 400 && capturedDelta == 0 && capture != null && voiceSocket != null && voiceSocket.IsOpen)
            {
                QueueCaptureRecovery("PTT closed with zero captured frames durationMs=" + durationMs + " netId=" + netId + " reason=" + reason);
            }
            // Resetting the fields closes the window, and -1 marks that no net is recorded.
            activePttStartedTicks = 0;
            activePttCapturedStart = 0;
            activePttSentStart = 0;
            activePttNetStart = -1;
            activePttPeakStart = 0;
        }

        /// <summary>
        /// Updates each channel's "tx_&lt;id&gt;" label so that only the active net reads
        /// TRANSMITTING in the accent colour and the others read ASSIGNED in light blue. Nets
        /// without such a label, or whose control is not a Label, are skipped.
        /// </summary>
        private void RefreshTransmitIndicators()
        {
            if (assignedChannelFlow == null || currentView == null)
            {
                return;
            }
            foreach (NetInfo net in currentView.Nets)
            {
                Control[] labels = assignedChannelFlow.Controls.Find("tx_" + net.Id, true);
                if (labels.Length == 0)
                {
                    continue;
                }
                Label tx = labels[0] as Label;
                if (tx == null)
                {
                    continue;
                }
                tx.Text = activeNetId == net.Id ? "TRANSMITTING" : "ASSIGNED";
                tx.ForeColor = activeNetId == net.Id ? accent : Color.FromArgb(116, 197, 255);
            }
        }

        /// <summary>
        /// Picks the assigned net whose whole stored combo is held. Extra held inputs do not
        /// prevent a match, and longer combos win. For example, with one net on "Ctrl" and another
        /// on "Ctrl + A", holding Ctrl and A selects the second in either list order. Because equal
        /// lengths are not skipped, a later net with an equal-length matching combo replaces an
        /// earlier one.
        /// </summary>
        private NetInfo FindNetForActiveInputs()
        {
            if (currentView == null || activeInputs.Count == 0)
            {
                return null;
            }
            NetInfo bestNet = null;
            int bestCount = -1;
            foreach (NetInfo net in currentView.Nets)
            {
                if (!net.Assigned)
                {
                    continue;
                }
                List<string> combo = ParseCombo(config.KeyComboForNet(currentGuildId, net.Id));
                // Nets with no combo never match. Shorter combos than the best so far are skipped
                // before the per-input check.
                if (combo.Count == 0 || combo.Count < bestCount)
                {
                    continue;
                }
                bool matches = true;
                foreach (string input in combo)
                {
                    if (!activeInputs.Contains(input))
                    {
                        matches = false;
                        break;
                    }
                }
                if (matches)
                {
                    bestNet = net;
                    bestCount = combo.Count;
                }
            }
            return bestNet;
        }

        /// <summary>
        /// Splits the stored string on '+' and normalizes each part, dropping parts that normalize
        /// to "" and any duplicates. Stored order is kept. Null or blank input gives an empty list.
        /// </summary>
        private List<string> ParseCombo(string combo)
        {
            List<string> result = new List<string>();
            if (combo == null || combo.Trim().Length == 0)
            {
                return result;
            }
            string[] parts = combo.Split('+');
            foreach (string part in parts)
            {
                string token = NormalizeInputToken(part.Trim());
                if (token.Length > 0 && !result.Contains(token))
                {
                    result.Add(token);
                }
            }
            return result;
        }

        /// <summary>
        /// Sorting makes the stored string depend only on the set of inputs and not on press order,
        /// so the same combo always produces the same config text.
        /// </summary>
        private string ComboToConfig(IEnumerable<string> inputs)
        {
            List<string> values = new List<string>();
            foreach (string input in inputs)
            {
                string token = NormalizeInputToken(input);
                if (token.Length > 0 && !values.Contains(token))
                {
                    values.Add(token);
                }
            }
            values.Sort(CompareInputsForDisplay);
            return string.Join("+", values.ToArray());
        }

        private string HumanCombo(string combo)
        {
            return HumanCombo(ParseCombo(combo));
        }

        /// <summary>
        /// Applies the same normalize, deduplicate and sort steps as ComboToConfig, then maps each
        /// token to a display name. It returns "Unset" when no token survives.
        /// </summary>
        private string HumanCombo(IEnumerable<string> inputs)
        {
            List<string> values = new List<string>();
            foreach (string input in inputs)
            {
                string token = NormalizeInputToken(input);
                if (token.Length > 0 && !values.Contains(token))
                {
                    values.Add(token);
                }
            }
            values.Sort(CompareInputsForDisplay);
            List<string> labels = new List<string>();
            foreach (string input in values)
            {
                labels.Add(HumanInputName(input));
            }
            return labels.Count == 0 ? "Unset" : string.Join(" + ", labels.ToArray());
        }

        /// <summary>
        /// Orders inputs by their InputWeight group, then by display name ignoring case.
        /// </summary>
        private int CompareInputsForDisplay(string left, string right)
        {
            int compare = InputWeight(left).CompareTo(InputWeight(right));
            return compare != 0 ? compare : string.Compare(HumanInputName(left), HumanInputName(right), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The weights put modifiers first, then other keys, then joystick inputs, then anything
        /// else: Ctrl 0, Shift 1, Alt 2, other keys 10, "J:" tokens 20, and 30 for the rest. For
        /// example, "J:0:B:3" weighs 20 and "K:A" weighs 10.
        /// </summary>
        private int InputWeight(string token)
        {
            Keys key;
            if (TryKeyboardToken(token, out key))
            {
                return key == Keys.ControlKey ? 0 : key == Keys.ShiftKey ? 1 : key == Keys.Menu ? 2 : 10;
            }
            return token.StartsWith("J:", StringComparison.OrdinalIgnoreCase) ? 20 : 30;
        }

        /// <summary>
        /// Returns the canonical token or "" for unrecognized input. Keyboard parsing is tried
        /// first. Joystick tokens need an int device, then kind B with a positive button number or
        /// POV with a non-empty value; any parts after the fourth are dropped. For example, "
        /// j:1:b:04 " becomes "J:1:B:4".
        /// </summary>
        private string NormalizeInputToken(string token)
        {
            if (token == null)
            {
                return "";
            }
            token = token.Trim();
            if (token.Length == 0)
            {
                return "";
            }
            Keys key;
            if (TryKeyboardToken(token, out key))
            {
                return KeyboardToken(key);
            }
            if (token.StartsWith("J:", StringComparison.OrdinalIgnoreCase))
            {
                string[] parts = token.Split(':');
                int deviceIndex;
                if (parts.Length >= 4 && int.TryParse(parts[1], out deviceIndex))
                {
                    string kind = parts[2].Trim().ToUpperInvariant();
                    if (kind == "B")
                    {
                        int button;
                        if (int.TryParse(parts[3], out button) && button > 0)
                        {
                            return "J:" + deviceIndex + ":B:" + button;
                        }
                    }
                    else if (kind == "POV")
                    {
                        string value = parts[3].Trim().ToUpperInvariant();
                        if (value.Length > 0)
                        {
                            return "J:" + deviceIndex + ":POV:" + value;
                        }
                    }
                }
            }
            return "";
        }

        private string KeyboardToken(Keys key)
        {
            return "K:" + CanonicalKey(key);
        }

        /// <summary>
        /// The "K:" prefix is optional and Enum.Parse ignores case, so "a" and "K:A" both give
        /// Keys.A. Enum.Parse also accepts numeric strings, so "65" gives Keys.A as well. Parse
        /// failures are caught and return false. A result of Keys.None also counts as failure.
        /// </summary>
        private bool TryKeyboardToken(string token, out Keys key)
        {
            key = Keys.None;
            if (token == null)
            {
                return false;
            }
            string value = token.Trim();
            if (value.StartsWith("K:", StringComparison.OrdinalIgnoreCase))
            {
                value = value.Substring(2);
            }
            try
            {
                key = CanonicalKey((Keys)Enum.Parse(typeof(Keys), value, true));
                return key != Keys.None;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Masking with Keys.KeyCode strips modifier flags, so Keys.Control | Keys.A becomes
        /// Keys.A. Left and right modifier variants then collapse onto the generic key; for
        /// example, RControlKey becomes ControlKey, so stored combos do not depend on which side
        /// was pressed.
        /// </summary>
        private Keys CanonicalKey(Keys key)
        {
            key = key & Keys.KeyCode;
            if (key == Keys.LShiftKey || key == Keys.RShiftKey || key == Keys.ShiftKey)
            {
                return Keys.ShiftKey;
            }
            if (key == Keys.LControlKey || key == Keys.RControlKey || key == Keys.ControlKey)
            {
                return Keys.ControlKey;
            }
            if (key == Keys.LMenu || key == Keys.RMenu || key == Keys.Menu)
            {
                return Keys.Menu;
            }
            return key;
        }

        /// <summary>
        /// Turns a token into display text. Joystick names come from joystickInput when it exists;
        /// otherwise the device gets a 1-based fallback name, so "J:0:B:3" reads "Joystick 1 Button
        /// 3". Tokens that match neither form read "Unknown input".
        /// </summary>
        private string HumanInputName(string token)
        {
            Keys key;
            if (TryKeyboardToken(token, out key))
            {
                return HumanKeyName(key);
            }
            string[] parts = (token ?? "").Split(':');
            int deviceIndex;
            if (parts.Length >= 4 && parts[0].Equals("J", StringComparison.OrdinalIgnoreCase) && int.TryParse(parts[1], out deviceIndex))
            {
                string device = joystickInput == null ? ("Joystick " + (deviceIndex + 1)) : joystickInput.DeviceName(deviceIndex);
                if (parts[2].Equals("B", StringComparison.OrdinalIgnoreCase))
                {
                    return device + " Button " + parts[3];
                }
                if (parts[2].Equals("POV", StringComparison.OrdinalIgnoreCase))
                {
                    return device + " POV " + HumanPovName(parts[3]);
                }
            }
            return "Unknown input";
        }

        /// <summary>
        /// The four diagonals get hyphenated names. Other values keep their first letter and
        /// lowercase the rest, so "UP" reads "Up" and "LEFT" reads "Left".
        /// </summary>
        private string HumanPovName(string value)
        {
            value = (value ?? "").Trim().ToUpperInvariant();
            if (value == "UPRIGHT") return "Up-Right";
            if (value == "DOWNRIGHT") return "Down-Right";
            if (value == "DOWNLEFT") return "Down-Left";
            if (value == "UPLEFT") return "Up-Left";
            return value.Length == 0 ? "" : value.Substring(0, 1) + value.Substring(1).ToLowerInvariant();
        }

        /// <summary>
        /// Common keys get short names. Codes 48–57 are the top-row digits, shown as "0"–"9". Codes
        /// 96–105 are the numpad digits, shown as "Num 0"–"Num 9". Names that start with "Oem" lose
        /// that prefix, so OemMinus reads "Minus".
        /// </summary>
        private string HumanKeyName(Keys key)
        {
            key = CanonicalKey(key);
            if (key == Keys.ControlKey) return "Ctrl";
            if (key == Keys.ShiftKey) return "Shift";
            if (key == Keys.Menu) return "Alt";
            if (key == Keys.Capital) return "CapsLock";
            if (key == Keys.Return) return "Enter";
            if (key == Keys.Escape) return "Esc";
            if (key == Keys.Space) return "Space";
            if (key == Keys.Back) return "Backspace";
            if (key == Keys.Prior) return "PageUp";
            if (key == Keys.Next) return "PageDown";
            int value = (int)key;
            if (value >= 48 && value <= 57) return ((char)value).ToString();
            if (value >= 96 && value <= 105) return "Num " + (value - 96);
            if (key.ToString().StartsWith("Oem")) return key.ToString().Replace("Oem", "");
            return key.ToString();
        }

        /// <summary>
        /// Linear search of the current view. It returns null when there is no view or no net with
        /// that id.
        /// </summary>
        private NetInfo FindNetById(int netId)
        {
            if (currentView == null) return null;
            foreach (NetInfo net in currentView.Nets)
            {
                if (net.Id == netId) return net;
            }
            return null;
        }

        /// <summary>
        /// Falls back to the raw sender id when no member matches, and to "Unknown" when there is
        /// no net.
        /// </summary>
        private string FindMemberName(NetInfo net, string senderId)
        {
            if (net == null) return "Unknown";
            foreach (ChannelMember member in net.Members)
            {
                if (member.UserId == senderId) return member.Name;
            }
            return senderId;
        }

        /// <summary>
        /// Runs for every captured PCM buffer. The frame count, last-capture time and peak are
        /// updated even while not transmitting, so the PTT window checks and the stale-capture
        /// check can see whether capture is alive.
        /// </summary>
        private void OnAudioCaptured(byte[] pcm)
        {
            long now = DateTime.UtcNow.Ticks;
            Interlocked.Increment(ref capturedAudioFrames);
            Interlocked.Exchange(ref lastCaptureTicks, now);
            int peak = PeakSample(pcm);
            UpdateMax(ref capturePeakSample, peak);
            StarWebSocket currentVoiceSocket = voiceSocket;
            // activeNetId and voiceSocket are copied once, so the whole frame uses one route even
            // if the UI thread changes them during the call.
            int appliedNetId = activeNetId;
            if (appliedNetId <= 0 || currentVoiceSocket == null || !currentVoiceSocket.IsOpen)
            {
                long skippedFrames = Interlocked.Increment(ref capturedFramesWithoutVoice);
                // Logging is limited to the 1st skipped frame and every 500th after it.
                if (skippedFrames == 1 || skippedFrames % 500 == 0)
                {
                    CrashLog.Info("Audio captured without active voice route. SkippedFrames=" + skippedFrames + " ActiveNet=" + appliedNetId + " VoiceSocketOpen=" + (currentVoiceSocket != null && currentVoiceSocket.IsOpen));
                }
                // With no route the encoder is reset under the same lock that encoding uses.
                lock (audioCodecLock)
                {
                    if (pcmEncoder != null)
                    {
                        pcmEncoder.Reset();
                    }
                }
                return;
            }
            List<byte[]> packets;
            lock (audioCodecLock)
            {
                if (pcmEncoder == null)
                {
                    return;
                }
                // Encoding happens under audioCodecLock, but sending happens after the lock is
                // released.
                packets = pcmEncoder.EncodePackets(appliedNetId, pcm);
            }
            foreach (byte[] packet in packets)
            {
                try
                {
                    // Only sends that report success are counted and timestamped. Failed sends and
                    // exceptions drop that packet and move on to the next one.
                    if (currentVoiceSocket.SendBinary(packet))
                    {
                        long sent = Interlocked.Increment(ref sentAudioPackets);
                        Interlocked.Exchange(ref lastSendTicks, DateTime.UtcNow.Ticks);
                        if (sent == 1 || sent % 500 == 0)
                        {
                            CrashLog.Info("Audio packet sent. Sent=" + sent + " NetId=" + appliedNetId + " PacketBytes=" + packet.Length + " CapturePeak=" + peak);
                        }
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Reads 16-bit little-endian signed samples, ignoring an odd trailing byte. short.MinValue
        /// is mapped to short.MaxValue because Math.Abs throws OverflowException for it. For
        /// example, bytes 0x00 0x80 give 32767, and bytes 0x10 0xFF (-240) give 240.
        /// </summary>
        private static int PeakSample(byte[] pcm)
        {
            if (pcm == null || pcm.Length < 2)
            {
                return 0;
            }
            int peak = 0;
            int usable = pcm.Length - (pcm.Length % 2);
            for (int i = 0; i < usable; i += 2)
            {
                short sample = (short)(pcm[i] | (pcm[i + 1] << 8));
                int value = sample == short.MinValue ? short.MaxValue : Math.Abs(sample);
                if (value > peak)
                {
                    peak = value;
                }
            }
            return peak;
        }

        /// <summary>
        /// Lock-free maximum. It returns as soon as value is not larger than the current value. If
        /// another thread changes target between the read and the compare-exchange, the loop
        /// retries with the new value, so target only ever rises here.
        /// </summary>
        private static void UpdateMax(ref int target, int value)
        {
            int current;
            do
            {
                current = Interlocked.CompareExchange(ref target, 0, 0);
                if (value <= current)
                {
                    return;
                }
            }
            while (Interlocked.CompareExchange(ref target, value, current) != current);
        }

        /// <summary>
        /// Dispatches control-socket JSON by its "type" field. Parsing happens in the calling
        /// context, and UI changes are posted through PostToUi. Unparseable text reports BAD
        /// RESPONSE, and unknown types are ignored.
        /// </summary>
        private void OnSocketText(string textMessage)
        {
            Dictionary<string, object> message;
            string type;
            try
            {
                message = JsonUtil.Object(textMessage);
                type = JsonUtil.GetString(message, "type");
            }
            catch (Exception ex)
            {
                PostToUi(delegate { SetConnectionState("BAD RESPONSE", warn); SetNetworkStatus("Bad server response.", warn); CrashLog.Write(ex); });
                return;
            }
            // "joined" and "config" both carry a full view that replaces the current one. A view
            // that fails to parse is reported as BAD VIEW and leaves the old view in place.
            if (type == "joined" || type == "config")
            {
                GuildView nextView;
                try
                {
                    nextView = ParseGuildView(JsonUtil.AsObject(message["view"]));
                }
                catch (Exception ex)
                {
                    PostToUi(delegate { CrashLog.Write(ex); SetConnectionState("BAD VIEW", warn); SetNetworkStatus("Bad view: " + ex.Message, warn); });
                    return;
                }
                // Audio starts once a view says the operation is open.
                PostToUi(delegate { ApplyCurrentView(nextView); if (currentView.OperationOpen) EnsureAudioReady(); });
            }
            else if (type == "admin.state")
            {
                // The users and channels the admin tab renders come under "state".
                Dictionary<string, object> state = JsonUtil.AsObject(JsonUtil.GetValue(message, "state"));
                PostToUi(delegate { QueueAdminStateRender(state); });
            }
            else if (type == "ptt.state")
            {
                // These are other members' transmit events. They drive the receive overlay, and a
                // receive cue plays only when a transmission starts.
                int netId = JsonUtil.GetInt(message, "netId");
                string senderId = JsonUtil.GetString(message, "senderId");
                string senderName = JsonUtil.GetString(message, "name");
                bool active = JsonUtil.GetBool(message, "active");
                PostToUi(delegate { TrackReceiveOverlay(netId, senderId, senderName, active); if (active) MaybePlayReceiveCue(netId, senderId); });
            }
            else if (type == "disconnect")
            {
                string reason = JsonUtil.GetString(message, "reason");
                // The server's reason is shown on the login screen, with a default text when it is
                // blank.
                if (reason.Length == 0) reason = "Disconnected from CynoVik.";
                // A server disconnect tears down the whole session: ShowLogin leaves the network,
                // which stops audio and closes the voice socket, then the control socket.
                PostToUi(delegate {
                    // The view, guild id and link id are cleared after ShowLogin, and the channel
                    // list is re-rendered empty.
                    ShowLogin();
                    currentView = null;
                    currentGuildId = "";
                    linkId = "";
                    RenderChannels();
                    SetLoginStatus(reason, warn);
                });
            }
            else if (type == "error")
            {
                string error = JsonUtil.GetString(message, "message");
                // A blank server message is replaced with a default before VOICE ERROR is shown.
                if (error.Length == 0) error = "Voice connection rejected by server.";
                PostToUi(delegate { SetConnectionState("VOICE ERROR", warn); SetNetworkStatus(error, warn); });
            }
        }

        /// <summary>
        /// Only "error" and "disconnect" are handled on the voice socket. Both stop audio and show
        /// VOICE ERROR with the server's text or a default. Parse errors are only logged.
        /// </summary>
        private void OnVoiceSocketText(string textMessage)
        {
            try
            {
                Dictionary<string, object> message = JsonUtil.Object(textMessage);
                string type = JsonUtil.GetString(message, "type");
                if (type == "error" || type == "disconnect")
                {
                    string reason = type == "error" ? JsonUtil.GetString(message, "message") : JsonUtil.GetString(message, "reason");
                    if (reason.Length == 0) reason = "Voice link closed by server.";
                    PostToUi(delegate {
                        StopAudio(true, false);
                        SetConnectionState("VOICE ERROR", warn);
                        SetNetworkStatus(reason, warn);
                    });
                }
            }
            catch (Exception ex)
            {
                CrashLog.Write(ex);
            }
        }

        /// <summary>
        /// Handles inbound audio. Packets that are not server envelopes, or that arrive with no
        /// output or mixer, are dropped before being counted. Byte 0 carries the net id (0–255) and
        /// bytes 1–20 the sender. Packets are queued per "netId.senderId" stream, so net 2 from
        /// sender "42" uses "2.42", with that net's volume and output mode.
        /// </summary>
        private void OnSocketBinary(byte[] packet)
        {
            try
            {
                WaveOutPlayer currentOutput = output;
                ReceiveAudioMixer currentReceiveMixer = receiveMixer;
                if (!PcmAudioPacket.IsServerEnvelope(packet) || currentOutput == null || currentReceiveMixer == null)
                {
                    return;
                }
                long received = Interlocked.Increment(ref receivedAudioPackets);
                Interlocked.Exchange(ref lastReceiveTicks, DateTime.UtcNow.Ticks);
                int netId = packet[0];
                string senderId = SenderIdFromPacket(packet);
                string streamKey = netId + "." + senderId;
                if (received == 1 || received % 500 == 0)
                {
                    CrashLog.Info("Audio packet received. Received=" + received + " NetId=" + netId + " Sender=" + senderId + " PacketBytes=" + packet.Length);
                }
                // received counts packets across all streams, so an ack goes out on the 1st and
                // every 250th packet overall, and only when that packet was queued.
                bool queued = currentReceiveMixer.EnqueuePacket(streamKey, packet, config.VolumeForNet(currentGuildId, netId), config.OutputModeForNet(currentGuildId, netId));
                if ((received == 1 || received % 250 == 0) && queued)
                {
                    SendAudioReceiveAck(netId, senderId, received, queued);
                }
            }
            catch (Exception ex)
            {
                CrashLog.Write(ex);
            }
        }

        /// <summary>
        /// senderId comes from packet bytes, so it is passed through EscapeJson before being placed
        /// inside a JSON string. queued is sent as 1 or 0.
        /// </summary>
        private void SendAudioReceiveAck(int netId, string senderId, long received, bool queued)
        {
            try
            {
                StarWebSocket currentVoiceSocket = voiceSocket;
                if (currentVoiceSocket == null || !currentVoiceSocket.IsOpen)
                {
                    return;
                }
                currentVoiceSocket.SendText("{\"type\":\"audio.recv\",\"netId\":" + netId + ",\"senderId\":\"" + EscapeJson(senderId) + "\",\"received\":" + received + ",\"queued\":" + (queued ? "1" : "0") + "}");
            }
            catch (Exception ex)
            {
                CrashLog.Write(ex);
            }
        }

        /// <summary>
        /// Plays the receive click at most once per burst for each stream. The stream's timestamp
        /// is refreshed even when the click is suppressed, so events at 0, 500 and 1000 ms play
        /// only at 0, because each later event is within 700 ms of the one before it.
        /// </summary>
        private void MaybePlayReceiveCue(int netId, string senderId)
        {
            WaveOutPlayer currentOutput = output;
            if (currentOutput == null || netId <= 0 || string.IsNullOrEmpty(senderId) || config.RadioCueVolume <= 0)
            {
                return;
            }
            string key = netId + "." + senderId;
            DateTime now = DateTime.UtcNow;
            lock (receiveCueLock)
            {
                DateTime previous;
                if (receiveCueByStream.TryGetValue(key, out previous) && (now - previous).TotalMilliseconds < 700)
                {
                    receiveCueByStream[key] = now;
                    return;
                }
                receiveCueByStream[key] = now;
            }
            // The cue volume scales the net volume by a percentage using integer division. For
            // example, a net volume of 80 and a cue volume of 50 give 40.
            int cueVolume = config.VolumeForNet(currentGuildId, netId) * config.RadioCueVolume / 100;
            CrashLog.Info("Receive radio click played from PTT control event. NetId=" + netId + " Sender=" + senderId + " Volume=" + cueVolume);
            currentOutput.PlayReceiveClick(cueVolume, config.OutputModeForNet(currentGuildId, netId), ChirpSoundLibrary.ResolveInboundPath(config.InboundCueSoundForNet(currentGuildId, netId)));
        }

        private void PlayOutboundCue(NetInfo net)
        {
            WaveOutPlayer currentOutput = output;
            if (currentOutput == null || net == null || net.Id <= 0 || config.OutboundRadioCueVolume <= 0)
            {
                return;
            }
            // Uses the same percentage scaling as the receive cue, but takes the outbound cue
            // volume and sound from global settings; only the volume and output mode are per net.
            int cueVolume = config.VolumeForNet(currentGuildId, net.Id) * config.OutboundRadioCueVolume / 100;
            CrashLog.Info("Outbound radio chirp played from local PTT. NetId=" + net.Id + " Volume=" + cueVolume);
            currentOutput.PlayTransmitChirp(cueVolume, config.OutputModeForNet(currentGuildId, net.Id), ChirpSoundLibrary.ResolveOutboundPath(config.OutboundRadioCueSound));
        }

        /// <summary>
        /// Reads bytes 1–20 as ASCII and trims them, then strips leading '0' padding, so
        /// "00000000000000000042" becomes "42". If stripping leaves nothing, the trimmed text is
        /// returned unchanged.
        /// </summary>
        private string SenderIdFromPacket(byte[] packet)
        {
            string raw = System.Text.Encoding.ASCII.GetString(packet, 1, 20).Trim();
            string trimmed = raw.TrimStart('0');
            return trimmed.Length == 0 ? raw : trimmed;
        }

        /// <summary>
        /// For a non-null net this only refreshes the overlay state.
        /// </summary>
        private void ShowTransmitOverlay(NetInfo net)
        {
            if (net == null)
            {
                return;
            }
            RefreshOverlayState();
        }

        /// <summary>
        /// Keeps one overlay entry per "netId.senderId" stream. Nothing happens when the overlay is
        /// disabled, has no form, or the net is not in the current view.
        /// </summary>
        private void TrackReceiveOverlay(int netId, string senderId, string senderName, bool active)
        {
            if (!config.OverlayEnabled || overlayForm == null)
            {
                return;
            }
            NetInfo net = FindNetById(netId);
            if (net == null)
            {
                return;
            }
            string key = netId + "." + senderId;
            // An inactive event removes the stream's entry at once.
            if (!active)
            {
                receiveOverlayEntries.Remove(key);
                CrashLog.Info("Receive overlay cleared. NetId=" + netId + " Sender=" + senderId + " Name=" + senderName);
                RefreshOverlayState();
                return;
            }
            ReceiveOverlayEntry entry;
            if (!receiveOverlayEntries.TryGetValue(key, out entry))
            {
                entry = new ReceiveOverlayEntry();
                receiveOverlayEntries[key] = entry;
            }
            entry.NetId = netId;
            entry.SenderId = senderId;
            // The name from the message is preferred; otherwise it comes from the net's member
            // list, or falls back to the raw sender id.
            entry.Name = string.IsNullOrEmpty(senderName) ? FindMemberName(net, senderId) : senderName;
            entry.Channel = net.Name;
            // LastSeen is refreshed on every active event for the stream.
            entry.LastSeen = DateTime.UtcNow;
            CrashLog.Info("Receive overlay active. NetId=" + netId + " Channel=" + net.Name + " Sender=" + senderId + " Name=" + entry.Name);
            // The clear timer is started only if it is not already running.
            if (!overlayClearTimer.Enabled)
            {
                overlayClearTimer.Start();
            }
            RefreshOverlayState();
        }
    }
}
