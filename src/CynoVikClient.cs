/*
 * Supports a Windows Forms client with a theme palette, a log writer, a game-controller listener,
 * a Discord volume reducer and a screen description. CrashLog is shared by the other classes. The
 * joystick manager and the attenuator report caught exceptions through Write and their progress
 * through Info, and each entry is appended to a fixed "latest" file and to a file unique to this
 * process. DirectInputJoystickManager does nothing until Start is called; after that a thread-pool
 * timer polls every device, rescans now and then, and turns button and hat changes into press and
 * release events carrying string tokens. DiscordAudioAttenuator is driven by repeated Update calls
 * and remembers each audio session's first volume, so Restore or Dispose can put it back.
 */
using System;
using System.IO;
using System.Drawing;
using System.Threading;
using System.Diagnostics;
using System.Windows.Forms;
using System.Collections.Generic;

namespace CynoVik.Client
{
    // Client visual theme: asset paths, effect names and colour palette.
    internal sealed class ClientTheme
    {
        public int Version;
        public string Id = "";
        public string Name = "";
        public string LogoPath = "";
        public string BackgroundPath = "";
        public string ButtonGlow = "";
        public string OverlayGlow = "";
        public string MainScreenEffect = "";
        public Color EffectColor = Color.Empty;
        public Color Background;
        public Color Panel;
        public Color PanelStrong;
        public Color PanelSoft;
        public Color Border;
        public Color Text;
        public Color Muted;
        public Color Accent;
        public Color Warn;
        public Color Danger;
        public float BackgroundOpacity;

        /// <summary>
        /// Builds a new instance on each call, so a caller can change the result without affecting
        /// other callers. It sets every palette colour, and leaves Id, the asset paths and the
        /// effect names as empty strings with BackgroundOpacity at zero.
        /// </summary>
        public static ClientTheme Default()
        {
            return new ClientTheme { Id="", Name="CynoVik Default", Version=1, Background=Color.FromArgb(16,18,22), Panel=Color.FromArgb(16,23,31), PanelStrong=Color.FromArgb(24,34,45), PanelSoft=Color.FromArgb(12,17,24), Border=Color.FromArgb(50,67,82), Text=Color.FromArgb(238,242,246), Muted=Color.FromArgb(167,176,189), Accent=Color.FromArgb(64,208,163), Warn=Color.FromArgb(240,188,94), Danger=Color.FromArgb(255,107,107), BackgroundOpacity=0f };
        }
    }
    // Minimal process crash log.
    internal static class CrashLog
    {
        /// <summary>
        /// Serializes appends from all threads of this process. It does not coordinate with other
        /// processes that write the same "latest" files.
        /// </summary>
        private static readonly object Sync = new object();
        /// <summary>
        /// These session values are computed once at type initialization, so every path and entry
        /// header written by this process carries the same stamp, pid and id.
        /// </summary>
        private static readonly DateTimeOffset SessionStartedAt = DateTimeOffset.Now;
        /// <summary>
        /// The "N" format has no dashes, so this is the first eight hex digits of a fresh GUID.
        /// </summary>
        private static readonly string SessionId = Guid.NewGuid().ToString("N").Substring(0, 8);
        private static readonly int ProcessId = Process.GetCurrentProcess().Id;
        private static readonly string SessionStamp = SessionStartedAt.ToString("yyyyMMdd-HHmmss");
        /// <summary>
        /// Volatile so that a change made on one thread is seen by the Info check running on the
        /// timer or other threads.
        /// </summary>
        private static volatile bool runtimeLogsEnabled = true;

        // Diagnostic logging is enabled by default. Explicit crashes are always
        // logged by Write(Exception).
        public static bool RuntimeLogsEnabled { get { return runtimeLogsEnabled; } set { bool old = runtimeLogsEnabled; runtimeLogsEnabled = value; if (!old && value) Info("Runtime logging enabled."); } }
        /// <summary>
        /// Recomputed on each access from the local application-data folder and the root folder
        /// supplied by ClientFlavor.
        /// </summary>
        public static string LogsDirectory { get { string appData=Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData); return Path.Combine(appData, ClientFlavor.ConfigRootFolder, "logs"); } }
        public static string PathName { get { return Path.Combine(LogsDirectory, "client-crash.log"); } }

        // Every process gets its own log pair. The legacy client-crash.log and
        // client-runtime.log paths are still updated as a convenient "latest"
        // view, but post-mortem diagnostics should use these unique names.
        public static string SessionCrashPathName { get { return Path.Combine(LogsDirectory, "client-crash-v1.1.13-" + SessionStamp + "-pid" + ProcessId + "-" + SessionId + ".log"); } }
        public static string RuntimePathName { get { return Path.Combine(LogsDirectory, "client-runtime.log"); } }
        /// <summary>
        /// Uses the same stamp, pid and session id as the session crash file, so a process's two
        /// files sort and match together.
        /// </summary>
        public static string SessionRuntimePathName { get { return Path.Combine(LogsDirectory, "client-runtime-v1.1.13-" + SessionStamp + "-pid" + ProcessId + "-" + SessionId + ".log"); } }

        /// <summary>
        /// Null is ignored. Exception.ToString includes the type, message, stack trace and inner
        /// exceptions, and this path ignores RuntimeLogsEnabled.
        /// </summary>
        public static void Write(Exception exception)
        {
            if (exception == null) return;
            WriteText(exception.ToString());
        }

        /// <summary>
        /// Unconditional like Write: raw text goes to both crash files whether runtime logging is
        /// on or off.
        /// </summary>
        public static void WriteText(string message)
        {
            AppendBoth(PathName, SessionCrashPathName, message);
        }

        // Optional runtime trace. Crash dumps remain unconditional.
        public static void Info(string message)
        {
            if (!runtimeLogsEnabled) return;
            AppendBoth(RuntimePathName, SessionRuntimePathName, message);
        }

        /// <summary>
        /// Only builds a one-line summary, with the start time in round-trip "o" format and both
        /// per-session paths; nothing is written.
        /// </summary>
        public static string DescribeSession()
        {
            return "Version=1.1.13 Session=" + SessionId
                + " Started=" + SessionStartedAt.ToString("o")
                + " Pid=" + ProcessId
                + " RuntimeLog=" + SessionRuntimePathName
                + " CrashLog=" + SessionCrashPathName;
        }

        /// <summary>
        /// The legacy file is written first, then the session file, unless the two paths are equal
        /// ignoring case. Each Append takes the lock separately, so entries from two threads may
        /// end up in a different order in the two files.
        /// </summary>
        private static void AppendBoth(string legacyPath, string sessionPath, string message)
        {
            Append(legacyPath, message);
            if (!string.Equals(legacyPath, sessionPath, StringComparison.OrdinalIgnoreCase)) Append(sessionPath, message);
        }

        private static void Append(string path, string message)
        {
            // Every exception is swallowed, so a logging failure never reaches the caller, and a
            // failed write to one file does not stop the write to the other.
            try
            {
                lock (Sync)
                {
                    // Created on every append, so logging resumes even if the logs folder is
                    // deleted while the client runs.
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    // Each entry is a header line (timestamp, product, session, pid, managed
                    // thread id), then the message, then a blank line separating it from the next
                    // entry.
                    File.AppendAllText(path, DateTimeOffset.Now.ToString("o") + "  " + ClientFlavor.ProductName + " 1.1.13  Session=" + SessionId + "  Pid=" + ProcessId + "  Thread=" + Thread.CurrentThread.ManagedThreadId + Environment.NewLine + message + Environment.NewLine + Environment.NewLine);
                }
            }
            catch
            {
            }
        }
    }
    // DirectInput button/POV listener for game controllers.
    internal sealed class DirectInputJoystickManager : IDisposable
    {
        /// <summary>
        /// Timer period in milliseconds; PollTick compares RescanIntervalMs against the last scan
        /// time.
        /// </summary>
        private const int PollIntervalMs = 16;
        private const int RescanIntervalMs = 10000;
        /// <summary>
        /// Asked for a window handle at every scan. A null provider or a zero handle means no
        /// cooperative level is set on new devices.
        /// </summary>
        private readonly Func<IntPtr> targetHandleProvider;
        private SharpDX.DirectInput.DirectInput directInput;
        private System.Threading.Timer pollTimer;
        private bool started;
        private bool disposed;
        /// <summary>
        /// 0 when idle and 1 while a tick runs, switched with Interlocked. After Dispose it stays
        /// at 1 for good.
        /// </summary>
        private int polling;
        private readonly object sync = new object();
        /// <summary>
        /// Open devices keyed by DirectInput instance GUID. Reads and writes take the sync lock.
        /// </summary>
        private readonly Dictionary<Guid, DeviceState> devices = new Dictionary<Guid, DeviceState>();
        private DateTime lastScanUtc = DateTime.MinValue;

        /// <summary>
        /// Raised on the timer's thread-pool thread with tokens such as "D:&lt;guid&gt;:B:3" or
        /// "D:&lt;guid&gt;:POV:UP". A handler's exception is logged and does not stop polling.
        /// </summary>
        public event Action<string> InputPressed;
        public event Action<string> InputReleased;

        public DirectInputJoystickManager(Func<IntPtr> targetHandleProvider)
        {
            this.targetHandleProvider = targetHandleProvider;
        }

        public void Start()
        {
            // The flag is set before the try, so a start that failed is not retried by later
            // calls.
            if (started) return;
            started = true;
            try
            {
                directInput = new SharpDX.DirectInput.DirectInput();
                ScanDevices();
                // The timer is created only after the first scan, so the first tick already sees
                // the devices present at start.
                pollTimer = new System.Threading.Timer(PollTick, null, PollIntervalMs, PollIntervalMs);
                CrashLog.Info("DirectInput joystick listener started. Devices=" + devices.Count);
            }
            catch (Exception ex)
            {
                // If DirectInput cannot be created or the first scan throws, pollTimer stays null
                // and the manager raises no events.
                CrashLog.Write(ex);
                CrashLog.Info("DirectInput joystick listener unavailable. Raw HID, keyboard, and mouse input remain active.");
            }
        }

        public void Dispose()
        {
            // Setting the flag first makes any timer tick still queued return before it touches
            // devices that are being disposed. A tick already past that check is waited for, and
            // the polling flag is kept set so no later tick runs.
            disposed = true;
            if (pollTimer != null) pollTimer.Dispose();
            while (Interlocked.CompareExchange(ref polling, 1, 0) != 0) Thread.Sleep(1);
            // Releasing before disposal raises InputReleased for every held token, so listeners
            // are not left with stuck buttons.
            lock (sync)
            {
                foreach (DeviceState device in devices.Values)
                {
                    ReleaseAll(device);
                    device.Dispose();
                }
                devices.Clear();
            }
            if (directInput != null) directInput.Dispose();
        }

        /// <summary>
        /// Maps a device token to the "J:&lt;legacyId&gt;:..." form, for example
        /// "D:&lt;guid&gt;:B:3" on a device with legacy id 1 gives "J:1:B:3". As an iterator, it
        /// runs only when the result is enumerated, and it looks up the device at that point.
        /// </summary>
        public IEnumerable<string> AliasesForToken(string token)
        {
            Guid guid;
            string kind;
            string value;
            if (!TryParseDirectInputToken(token, out guid, out kind, out value)) yield break;
            DeviceState device = null;
            lock (sync)
            {
                // Unknown or disconnected devices, and devices without a legacy id, yield nothing.
                if (!devices.TryGetValue(guid, out device) || device.LegacyJoystickId < 0) yield break;
                if (kind == "B")
                {
                    int button;
                    // Only a positive whole button number yields an alias; "B:0" or "B:x" yields
                    // nothing.
                    if (int.TryParse(value, out button) && button > 0) yield return "J:" + device.LegacyJoystickId + ":B:" + button;
                }
                else if (kind == "POV" && value.Length > 0)
                {
                    yield return "J:" + device.LegacyJoystickId + ":POV:" + value;
                }
            }
        }

        /// <summary>
        /// Returns an empty string for a malformed token or for a device that is not connected now.
        /// </summary>
        public string DeviceNameForToken(string token)
        {
            Guid guid;
            string kind;
            string value;
            if (!TryParseDirectInputToken(token, out guid, out kind, out value)) return "";
            lock (sync)
            {
                DeviceState device;
                if (devices.TryGetValue(guid, out device)) return device.Name;
            }
            return "";
        }

        private void PollTick(object state)
        {
            if (disposed || directInput == null) return;
            // If a previous tick is still running, for example during a slow rescan, this tick is
            // skipped rather than run alongside it.
            if (Interlocked.Exchange(ref polling, 1) == 1) return;
            try
            {
                // The rescan runs inline on the timer thread. The devices polled below then
                // include any controller that was just attached.
                if ((DateTime.UtcNow - lastScanUtc).TotalMilliseconds >= RescanIntervalMs)
                {
                    ScanDevices();
                }

                List<DeviceState> snapshot;
                // Copying under the lock lets polling and event handlers run without holding it,
                // while a later scan may change the dictionary.
                lock (sync) snapshot = new List<DeviceState>(devices.Values);
                foreach (DeviceState device in snapshot) PollDevice(device);
            }
            catch (Exception ex)
            {
                CrashLog.Write(ex);
            }
            finally
            {
                // Cleared in finally so one failed tick does not block every later tick.
                Interlocked.Exchange(ref polling, 0);
            }
        }

        private void ScanDevices()
        {
            if (directInput == null) return;
            // Stamped before enumeration, so a scan that throws still waits the full rescan
            // interval before the next try.
            lastScanUtc = DateTime.UtcNow;
            IntPtr target = targetHandleProvider == null ? IntPtr.Zero : targetHandleProvider();
            HashSet<Guid> present = new HashSet<Guid>();
            IList<SharpDX.DirectInput.DeviceInstance> visible = directInput.GetDevices(
                SharpDX.DirectInput.DeviceClass.GameControl,
                SharpDX.DirectInput.DeviceEnumerationFlags.AttachedOnly);

            lock (sync)
            {
                foreach (SharpDX.DirectInput.DeviceInstance instance in visible)
                {
                    // Skips an empty GUID and any instance that GetDevices lists twice, so each
                    // GUID is handled once per scan.
                    if (instance.InstanceGuid == Guid.Empty || present.Contains(instance.InstanceGuid)) continue;
                    present.Add(instance.InstanceGuid);
                    // A device that is already open is kept as is, with its held buttons and hat
                    // state.
                    if (devices.ContainsKey(instance.InstanceGuid)) continue;

                    SharpDX.DirectInput.Joystick joystick = null;
                    try
                    {
                        joystick = new SharpDX.DirectInput.Joystick(directInput, instance.InstanceGuid);
                        if (target != IntPtr.Zero)
                        {
                            // Background cooperative level keeps input readable
                            // while another window has focus.
                            joystick.SetCooperativeLevel(target, SharpDX.DirectInput.CooperativeLevel.Background | SharpDX.DirectInput.CooperativeLevel.NonExclusive);
                        }
                        // Failures are ignored, so a device that rejects the buffer size is still
                        // acquired.
                        try { joystick.Properties.BufferSize = 32; } catch { }
                        joystick.Acquire();
                        int legacyId = -1;
                        // If reading the joystick id fails or gives a negative value, the lowest
                        // free number is assigned instead.
                        try { legacyId = joystick.Properties.JoystickId; } catch { }
                        if (legacyId < 0) legacyId = NextLegacyId();
                        // Prefers the product name, then the instance name, then a fixed label.
                        string name = !string.IsNullOrWhiteSpace(instance.ProductName) ? instance.ProductName : instance.InstanceName;
                        if (string.IsNullOrWhiteSpace(name)) name = "DirectInput Joystick";
                        DeviceState state = new DeviceState(joystick, instance.InstanceGuid, name.Trim(), legacyId);
                        devices[instance.InstanceGuid] = state;
                        CrashLog.Info("DirectInput joystick accepted. LegacyId=" + legacyId + " InstanceGuid=" + instance.InstanceGuid.ToString("N") + " ProductGuid=" + instance.ProductGuid.ToString("N") + " Name=" + name);
                    }
                    catch (Exception ex)
                    {
                        // A device that could not be set up or acquired is released; the next
                        // rescan opens it afresh.
                        if (joystick != null) joystick.Dispose();
                        CrashLog.Write(ex);
                    }
                }

                // Iterates a copy of the keys because entries are removed inside the loop.
                foreach (Guid guid in new List<Guid>(devices.Keys))
                {
                    if (present.Contains(guid)) continue;
                    DeviceState device = devices[guid];
                    // A device that is no longer present first releases its held inputs, so
                    // listeners get release events for it.
                    ReleaseAll(device);
                    device.Dispose();
                    devices.Remove(guid);
                    CrashLog.Info("DirectInput joystick removed. InstanceGuid=" + guid.ToString("N") + " Name=" + device.Name);
                }
            }
        }

        /// <summary>
        /// Returns the lowest number from 0 to 63 that no open device uses, for example 2 when 0, 1
        /// and 3 are taken; if all 64 are taken it returns 0. The caller holds the sync lock.
        /// </summary>
        private int NextLegacyId()
        {
            HashSet<int> used = new HashSet<int>();
            foreach (DeviceState device in devices.Values)
            {
                if (device.LegacyJoystickId >= 0) used.Add(device.LegacyJoystickId);
            }
            for (int i = 0; i < 64; i++) if (!used.Contains(i)) return i;
            return 0;
        }

        /// <summary>
        /// Compares the current state with ActiveTokens and raises events only on changes, so a
        /// button held over many ticks gives one press and one release.
        /// </summary>
        private void PollDevice(DeviceState device)
        {
            if (device == null || device.Joystick == null) return;
            SharpDX.DirectInput.JoystickState state;
            try
            {
                device.Joystick.Poll();
                state = device.Joystick.GetCurrentState();
            }
            catch (SharpDX.SharpDXException)
            {
                // The device was lost; try to reacquire it.
                TryAcquire(device);
                return;
            }
            catch
            {
                return;
            }
            if (state == null) return;

            // A null button or hat array is treated as empty.
            bool[] buttons = state.Buttons ?? new bool[0];
            for (int index = 0; index < buttons.Length; index++)
            {
                // Buttons are numbered from 1, so array index 0 gives token ":B:1".
                string token = DeviceButtonToken(device, index + 1);
                bool down = buttons[index];
                bool was = device.ActiveTokens.Contains(token);
                if (down && !was)
                {
                    device.ActiveTokens.Add(token);
                    RaisePressed(token);
                }
                else if (!down && was)
                {
                    device.ActiveTokens.Remove(token);
                    RaiseReleased(token);
                }
            }

            int[] povs = state.PointOfViewControllers ?? new int[0];
            for (int index = 0; index < povs.Length; index++)
            {
                string direction = PovDirection(povs[index]);
                string oldDirection;
                device.ActivePovs.TryGetValue(index, out oldDirection);
                // An unchanged direction is skipped. A centred hat with no stored entry passes
                // this test (null against ""), but then raises nothing.
                if (string.Equals(oldDirection, direction, StringComparison.OrdinalIgnoreCase)) continue;
                // Moving from UP to UPRIGHT releases the UP token and then presses UPRIGHT.
                if (!string.IsNullOrEmpty(oldDirection))
                {
                    string oldToken = DevicePovToken(device, oldDirection);
                    device.ActiveTokens.Remove(oldToken);
                    RaiseReleased(oldToken);
                }
                if (!string.IsNullOrEmpty(direction))
                {
                    string token = DevicePovToken(device, direction);
                    device.ActivePovs[index] = direction;
                    device.ActiveTokens.Add(token);
                    RaisePressed(token);
                }
                else
                {
                    // A centred hat drops its entry, so the next direction is seen as new.
                    device.ActivePovs.Remove(index);
                }
            }
        }

        /// <summary>
        /// The DirectInput hat value is in hundredths of a degree, and a negative value means
        /// centred. Adding 2250 centres a 45-degree sector on each direction: 9000 gives 11250/4500
        /// = 2, RIGHT; 2249 gives 0, UP; 2250 gives 1, UPRIGHT; 35900 gives 8, which wraps to 0,
        /// UP.
        /// </summary>
        private static string PovDirection(int value)
        {
            if (value < 0) return "";
            int sector = (((value + 2250) / 4500) % 8 + 8) % 8;
            switch (sector)
            {
                case 0: return "UP";
                case 1: return "UPRIGHT";
                case 2: return "RIGHT";
                case 3: return "DOWNRIGHT";
                case 4: return "DOWN";
                case 5: return "DOWNLEFT";
                case 6: return "LEFT";
                case 7: return "UPLEFT";
                default: return "";
            }
        }

        /// <summary>
        /// The "N" GUID form has no dashes, and Guid.TryParse in TryParseDirectInputToken reads it
        /// back.
        /// </summary>
        private static string DeviceButtonToken(DeviceState device, int button)
        {
            return "D:" + device.InstanceGuid.ToString("N") + ":B:" + button;
        }

        private static string DevicePovToken(DeviceState device, string direction)
        {
            return "D:" + device.InstanceGuid.ToString("N") + ":POV:" + direction;
        }

        /// <summary>
        /// Reacquire failures are ignored; the next tick polls again and retries if it fails.
        /// </summary>
        private void TryAcquire(DeviceState device)
        {
            try { device.Joystick.Acquire(); } catch { }
        }

        private void ReleaseAll(DeviceState device)
        {
            // Iterates a copy because tokens are removed while looping. Hat directions are cleared
            // after all release events are raised.
            foreach (string token in new List<string>(device.ActiveTokens))
            {
                device.ActiveTokens.Remove(token);
                RaiseReleased(token);
            }
            device.ActivePovs.Clear();
        }

        private void RaisePressed(string token)
        {
            // The event is checked for null so ticks with no subscriber do nothing.
            try { if (InputPressed != null) InputPressed(token); } catch (Exception ex) { CrashLog.Write(ex); }
        }

        private void RaiseReleased(string token)
        {
            try { if (InputReleased != null) InputReleased(token); } catch (Exception ex) { CrashLog.Write(ex); }
        }

        /// <summary>
        /// Expects "D:&lt;guid&gt;:&lt;kind&gt;:&lt;value&gt;", where the leading "D" matches in
        /// any case. Parts after the fourth are ignored, and kind and value are trimmed and
        /// upper-cased, so "d:&lt;guid&gt;: pov :up" parses. It returns true only for kind B or POV
        /// with a non-empty value.
        /// </summary>
        private static bool TryParseDirectInputToken(string token, out Guid guid, out string kind, out string value)
        {
            guid = Guid.Empty;
            kind = "";
            value = "";
            string[] parts = (token ?? "").Split(':');
            if (parts.Length < 4) return false;
            if (!parts[0].Equals("D", StringComparison.OrdinalIgnoreCase)) return false;
            if (!Guid.TryParse(parts[1], out guid)) return false;
            kind = parts[2].Trim().ToUpperInvariant();
            value = parts[3].Trim().ToUpperInvariant();
            return (kind == "B" || kind == "POV") && value.Length > 0;
        }

        /// <summary>
        /// One open joystick with its identity and the inputs it currently holds down.
        /// </summary>
        private sealed class DeviceState : IDisposable
        {
            public readonly SharpDX.DirectInput.Joystick Joystick;
            public readonly Guid InstanceGuid;
            public readonly string Name;
            public readonly int LegacyJoystickId;
            /// <summary>
            /// Case-insensitive, matching tokens built here against tokens that were upper-cased
            /// elsewhere.
            /// </summary>
            public readonly HashSet<string> ActiveTokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Maps a hat index to the direction last reported for it.
            /// </summary>
            public readonly Dictionary<int, string> ActivePovs = new Dictionary<int, string>();
            public DeviceState(SharpDX.DirectInput.Joystick joystick, Guid instanceGuid, string name, int legacyJoystickId)
            {
                Joystick = joystick;
                InstanceGuid = instanceGuid;
                Name = name;
                LegacyJoystickId = legacyJoystickId;
            }
            public void Dispose()
            {
                // Unacquire errors are ignored so that the joystick is still disposed.
                try { Joystick.Unacquire(); } catch { }
                Joystick.Dispose();
            }
        }
    }
    // Client-local Discord volume attenuation. Discord is optional; when it is
    // absent nothing is changed.
    internal sealed class DiscordAudioAttenuator : IDisposable
    {
        /// <summary>
        /// While attenuation stays on with the same percent, volumes are reapplied at most once per
        /// this many milliseconds.
        /// </summary>
        private const int RefreshActiveMs = 2000;
        /// <summary>
        /// First volume seen for each session, keyed by session id ignoring case. It is filled
        /// during attenuation and emptied by Restore.
        /// </summary>
        private readonly Dictionary<string, float> originalVolumesBySession = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        private bool active;
        private bool enabled;
        private int percent = 35;
        private DateTime lastRefreshUtc = DateTime.MinValue;

        public void Update(bool shouldAttenuate, bool isEnabled, int attenuationPercent)
        {
            // Clamped through ClientConfig before any comparison, so stored and incoming percents
            // are compared in the same range.
            attenuationPercent = ClientConfig.ClampDiscordAttenuation(attenuationPercent);
            // Turning attenuation off, or disabling the feature, puts volumes back at once and
            // still records the new settings.
            if (!isEnabled || !shouldAttenuate)
            {
                Restore();
                enabled = isEnabled;
                active = false;
                percent = attenuationPercent;
                return;
            }

            DateTime now = DateTime.UtcNow;
            // Skips only when already active with the same percent and less than the refresh
            // interval has passed. Otherwise it reapplies, which also catches Discord sessions
            // opened since the last pass.
            if (enabled && active && percent == attenuationPercent && (now - lastRefreshUtc).TotalMilliseconds < RefreshActiveMs) return;
            enabled = true;
            active = true;
            percent = attenuationPercent;
            lastRefreshUtc = now;
            Apply(attenuationPercent);
        }

        public void Restore()
        {
            // With nothing recorded there is nothing to put back, so only the flag is reset and no
            // device is enumerated.
            if (originalVolumesBySession.Count == 0)
            {
                active = false;
                return;
            }
            try
            {
                EnumerateDiscordSessions(delegate(string sessionKey, NAudio.CoreAudioApi.SimpleAudioVolume volume)
                {
                    float original;
                    // Sessions without a recorded volume are left alone.
                    if (originalVolumesBySession.TryGetValue(sessionKey, out original))
                    {
                        volume.Volume = ClampVolume(original);
                    }
                });
            }
            catch (Exception ex)
            {
                CrashLog.Write(ex);
            }
            finally
            {
                // Cleared even when restoring fails, so the next Apply records fresh volumes as
                // the originals.
                originalVolumesBySession.Clear();
                active = false;
                lastRefreshUtc = DateTime.MinValue;
            }
        }

        public void Dispose()
        {
            Restore();
        }

        private void Apply(int attenuationPercent)
        {
            // The percent becomes a factor: 35 gives 0.35, and out-of-range results are clamped to
            // between 0 and 1.
            float scale = ClampVolume(attenuationPercent / 100f);
            try
            {
                EnumerateDiscordSessions(delegate(string sessionKey, NAudio.CoreAudioApi.SimpleAudioVolume volume)
                {
                    float current = ClampVolume(volume.Volume);
                    // A volume is captured only the first time a session is seen, and the factor
                    // is applied to that value rather than to the current one. So with an original
                    // of 0.8, repeated refreshes at 35 keep setting 0.28, and a change to 50 sets
                    // 0.4.
                    if (!originalVolumesBySession.ContainsKey(sessionKey)) originalVolumesBySession[sessionKey] = current;
                    float original = originalVolumesBySession[sessionKey];
                    volume.Volume = ClampVolume(original * scale);
                });
            }
            catch (Exception ex)
            {
                CrashLog.Write(ex);
            }
        }

        private static void EnumerateDiscordSessions(Action<string, NAudio.CoreAudioApi.SimpleAudioVolume> action)
        {
            using (NAudio.CoreAudioApi.MMDeviceEnumerator enumerator = new NAudio.CoreAudioApi.MMDeviceEnumerator())
            {
                // Only active playback endpoints are searched; sessions on every one of them are
                // visited.
                NAudio.CoreAudioApi.MMDeviceCollection outputs = enumerator.EnumerateAudioEndPoints(
                    NAudio.CoreAudioApi.DataFlow.Render,
                    NAudio.CoreAudioApi.DeviceState.Active);

                for (int i = 0; i < outputs.Count; i++)
                {
                    NAudio.CoreAudioApi.MMDevice device = null;
                    try
                    {
                        device = outputs[i];
                        NAudio.CoreAudioApi.SessionCollection sessions = device.AudioSessionManager.Sessions;
                        for (int j = 0; j < sessions.Count; j++)
                        {
                            NAudio.CoreAudioApi.AudioSessionControl session = null;
                            // Per-session errors are swallowed by the catch below, so one failing
                            // session does not stop the rest.
                            try
                            {
                                session = sessions[j];
                                int pid = (int)session.GetProcessID;
                                // A session with process id 0 or below is skipped, as is any
                                // session whose process is not on the name list.
                                if (pid <= 0 || !IsDiscordProcess(pid)) continue;
                                string key = session.GetSessionInstanceIdentifier;
                                // Without an instance id, the key falls back to "<pid>:<index>",
                                // which depends on the order of enumeration.
                                if (string.IsNullOrWhiteSpace(key)) key = pid + ":" + j;
                                action(key, session.SimpleAudioVolume);
                            }
                            catch
                            {
                                // Sessions may disappear while being enumerated.
                            }
                            finally
                            {
                                if (session != null) session.Dispose();
                            }
                        }
                    }
                    finally
                    {
                        // An error while reading a device's session list is not caught here. It
                        // ends the whole enumeration and reaches the catch in Apply or Restore,
                        // which logs it.
                        if (device != null) device.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Matches the four listed process names ignoring case. A process that has exited or cannot
        /// be opened counts as not matching.
        /// </summary>
        private static bool IsDiscordProcess(int pid)
        {
            try
            {
                using (Process process = Process.GetProcessById(pid))
                {
                    string name = process.ProcessName ?? "";
                    return name.Equals("Discord", StringComparison.OrdinalIgnoreCase)
                        || name.Equals("DiscordCanary", StringComparison.OrdinalIgnoreCase)
                        || name.Equals("DiscordPTB", StringComparison.OrdinalIgnoreCase)
                        || name.Equals("DiscordDevelopment", StringComparison.OrdinalIgnoreCase);
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// NaN and infinities become full volume (1); other values are clamped to between 0 and 1.
        /// </summary>
        private static float ClampVolume(float value)
        {
            if (float.IsNaN(value) || float.IsInfinity(value)) return 1f;
            if (value < 0f) return 0f;
            if (value > 1f) return 1f;
            return value;
        }
    }
    /// <summary>
    /// Plain data for one screen; the fields are filled outside this class and read by Label.
    /// </summary>
    internal sealed class DisplayInfo
    {
        public Screen Screen;
        public int Number;
        public Rectangle Bounds;
        public Rectangle WorkingArea;
        public bool Primary;
        /// <summary>
        /// Zero or below means unknown, and Label then omits the percentage.
        /// </summary>
        public int ScalePercent;

        public string DeviceName = "";
        public string AdapterName = "";
        public string AdapterDescription = "";
        public string MonitorName = "";
        public string MonitorDeviceId = "";
        public string MonitorPnpId = "";

        /// <summary>
        /// Example: Number 2, no names, not primary, 1920x1080 at -1920,0 with scale 0 and no
        /// device name gives "2. Display  1920x1080 @ -1920,0".
        /// </summary>
        public string Label()
        {
            string name = FriendlyMonitorName();
            string main = Primary ? " PRIMARY" : "";
            string pos = Bounds.X + "," + Bounds.Y;
            string suffix = DeviceName.Length > 0 ? "  " + DeviceName : "";
            string dpi = ScalePercent > 0 ? " (" + ScalePercent + "%)" : "";
            return Number + ". " + name + main + "  " + Bounds.Width + "x" + Bounds.Height + dpi + " @ " + pos + suffix;
        }

        /// <summary>
        /// Uses the first non-blank value, trimmed, in this order: monitor name, adapter
        /// description, adapter name, device name; otherwise "Display".
        /// </summary>
        private string FriendlyMonitorName()
        {
            if (!string.IsNullOrWhiteSpace(MonitorName)) return MonitorName.Trim();
            if (!string.IsNullOrWhiteSpace(AdapterDescription)) return AdapterDescription.Trim();
            if (!string.IsNullOrWhiteSpace(AdapterName)) return AdapterName.Trim();
            if (!string.IsNullOrWhiteSpace(DeviceName)) return DeviceName.Trim();
            return "Display";
        }
    }
}
