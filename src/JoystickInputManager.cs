/*
 * Turns Windows multimedia joystick readings into pressed and released string tokens. A WinForms
 * timer calls Poll about every 30 ms, and Poll compares each known device's button mask and hat
 * angle with the last stored state, raising InputPressed or InputReleased for each change.
 * RefreshDevices runs on Start and then every 60 polls: it adds newly readable device slots and
 * drops unreadable ones after releasing what they held. No polling happens before Start, and once
 * the API fails, joystickApiUnavailable stops all further polling.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace CynoVik.Client {
    internal sealed class JoystickInputManager : IDisposable {
        /// <summary>
        /// joyGetPosEx returns zero on success; any other result counts as a failed read.
        /// </summary>
        private const int JoyNoError = 0;
        private const int MaxButtons = 32;
        private const uint JoyReturnButtons = 0x00000080;
        private const uint JoyReturnPov = 0x00000040;
        /// <summary>
        /// The dwPOV value the API reports when the hat is not pushed; otherwise angles come in
        /// hundredths of a degree.
        /// </summary>
        private const uint JoyPovCentered = 0xffff;

        [DllImport("winmm.dll", EntryPoint = "joyGetNumDevs", ExactSpelling = true)]
        private static extern uint joyGetNumDevs();

        [DllImport("winmm.dll", EntryPoint = "joyGetPosEx", ExactSpelling = true)]
        private static extern int joyGetPosEx(uint uJoyID, ref JOYINFOEX pji);

        [StructLayout(LayoutKind.Sequential)]
        private struct JOYINFOEX {
            public uint dwSize;
            public uint dwFlags;
            public uint dwXpos;
            public uint dwYpos;
            public uint dwZpos;
            public uint dwRpos;
            public uint dwUpos;
            public uint dwVpos;
            public uint dwButtons;
            public uint dwButtonNumber;
            public uint dwPOV;
            public uint dwReserved1;
            public uint dwReserved2;
        }

        private struct JoystickReading {
            public uint Buttons;
            public uint Pov;
        }

        /// <summary>
        /// The last state seen for each device id; ButtonCount caps how many bits of Buttons are
        /// checked for changes.
        /// </summary>
        private struct JoystickState {
            public int ButtonCount;
            public uint Buttons;
            public uint Pov;
        }

        public event Action<string> InputPressed;
        public event Action<string> InputReleased;

        private readonly Timer pollTimer = new Timer();
        private readonly Dictionary<int, JoystickState> states = new Dictionary<int, JoystickState>();
        private readonly Dictionary<int, string> names = new Dictionary<int, string>();
        /// <summary>
        /// Polls left until the next device rescan; RefreshDevices resets it.
        /// </summary>
        private int refreshCountdown;
        private bool joystickApiUnavailable;

        public JoystickInputManager() {
            pollTimer.Interval = 30;
            // The Forms timer ticks on the UI thread, so events are raised there; an exception is
            // logged rather than escaping the message loop.
            pollTimer.Tick += delegate {
                try { Poll(); }
                catch (Exception ex) { CrashLog.Write(ex); }
            };
        }

        public void Start() {
            try {
                CrashLog.Info("Joystick polling start.");
                // Priming stores each device's current buttons and hat as the baseline, so inputs
                // already held at startup raise no press events.
                RefreshDevices(true);
                if (!joystickApiUnavailable) pollTimer.Start();
            }
            catch (Exception ex) {
                joystickApiUnavailable = true;
                CrashLog.Write(ex);
                CrashLog.Info("Joystick polling disabled after startup failure.");
            }
        }

        public void Dispose() {
            pollTimer.Stop();
            pollTimer.Dispose();
        }

        public string DeviceName(int id) {
            string value;
            // Ids not currently present fall back to a one-based label, so id 0 gives "Joystick
            // 1".
            return names.TryGetValue(id, out value) ? value : "Joystick " + (id + 1);
        }

        private void Poll() {
            if (joystickApiUnavailable) return;
            refreshCountdown--;
            if (refreshCountdown <= 0) RefreshDevices(false);

            // The loop writes back into states, so it enumerates a copy of the keys rather than
            // the dictionary itself.
            foreach (int id in new List<int>(states.Keys)) {
                JoystickState old = states[id];
                JoystickReading now;
                // A failed read keeps the old state unchanged; the next rescan removes the device
                // if it stays unreadable.
                if (!TryRead(id, out now)) continue;

                // XOR leaves a bit set wherever a button changed. Example: old 0101 and now 0110
                // give 0011, so button 1 is released and button 2 is pressed.
                uint changed = old.Buttons ^ now.Buttons;
                for (int button = 0; button < old.ButtonCount && button < MaxButtons; button++) {
                    uint bit = 1u << button;
                    if ((changed & bit) == 0) continue;
                    string token = ButtonToken(id, button + 1);
                    if ((now.Buttons & bit) != 0) RaisePressed(token);
                    else RaiseReleased(token);
                }

                // Releases are raised before presses, so moving the hat from UPRIGHT to RIGHT
                // releases the UPRIGHT token first and then presses RIGHT.
                List<string> oldDirections = PovTokens(id, old.Pov);
                List<string> nowDirections = PovTokens(id, now.Pov);
                foreach (string direction in oldDirections) if (!nowDirections.Contains(direction)) RaiseReleased(direction);
                foreach (string direction in nowDirections) if (!oldDirections.Contains(direction)) RaisePressed(direction);

                old.Buttons = now.Buttons;
                old.Pov = now.Pov;
                states[id] = old;
            }
        }

        private void RefreshDevices(bool primeOnly) {
            refreshCountdown = 60; // about 2 seconds at the 30 ms poll interval.
            int deviceCount = SafeDeviceSlotCount();
            for (int id = 0; id < deviceCount; id++) {
                JoystickReading reading;
                if (!TryRead(id, out reading)) {
                    JoystickState gone;
                    // An unplugged device releases what it held, so no input stays pressed.
                    if (states.TryGetValue(id, out gone)) {
                        for (int button = 0; button < gone.ButtonCount && button < MaxButtons; button++)
                            if ((gone.Buttons & (1u << button)) != 0) RaiseReleased(ButtonToken(id, button + 1));
                        foreach (string direction in PovTokens(id, gone.Pov)) RaiseReleased(direction);
                    }
                    states.Remove(id);
                    names.Remove(id);
                    continue;
                }

                names[id] = "Joystick " + (id + 1);
                // Devices already known keep their state; only new slots get a baseline.
                if (states.ContainsKey(id)) continue;
                JoystickState state = new JoystickState();
                state.ButtonCount = MaxButtons;
                // A device found after startup starts from all released and centered, so anything
                // held on it raises presses on the next poll.
                state.Buttons = primeOnly ? reading.Buttons : 0;
                state.Pov = primeOnly ? reading.Pov : JoyPovCentered;
                states[id] = state;
            }
        }

        private int SafeDeviceSlotCount() {
            try {
                uint raw = joyGetNumDevs();
                // Clamps the count to 0..16 slots; a count above int.MaxValue casts to a negative
                // int and becomes 0.
                return Math.Max(0, Math.Min((int)raw, 16));
            }
            catch (Exception ex) {
                // A failure here, such as winmm.dll being unavailable, disables polling for good.
                joystickApiUnavailable = true;
                CrashLog.Write(ex);
                CrashLog.Info("Joystick polling disabled because joyGetNumDevs failed.");
                return 0;
            }
        }

        private bool TryRead(int id, out JoystickReading reading) {
            JOYINFOEX info = new JOYINFOEX();
            // The API requires dwSize to hold the structure's size, and the flags ask for buttons
            // and hat only.
            info.dwSize = (uint)Marshal.SizeOf(typeof(JOYINFOEX));
            info.dwFlags = JoyReturnButtons | JoyReturnPov;
            int result = joyGetPosEx((uint)id, ref info);
            reading = new JoystickReading();
            reading.Buttons = info.dwButtons;
            reading.Pov = info.dwPOV;
            // reading is filled even on failure, but callers ignore it when this returns false.
            return result == JoyNoError;
        }

        public static string ButtonToken(int joystickId, int buttonNumber) {
            return "J:" + joystickId + ":B:" + buttonNumber;
        }

        private static string PovToken(int joystickId, string direction) {
            return "J:" + joystickId + ":POV:" + direction;
        }

        private static List<string> PovTokens(int joystickId, uint pov) {
            List<string> tokens = new List<string>();
            // An empty list means centered; otherwise the list holds exactly one token.
            if (pov == JoyPovCentered) return tokens;
            // Hundredths of a degree become whole degrees, then 45-degree sectors centered on each
            // direction pick the name. Example: 9000 gives 90, RIGHT; 4500 gives 45, UPRIGHT;
            // 33800 gives 338, UP.
            int angle = (int)(pov / 100);
            string direction;
            if (angle >= 337 || angle < 23) direction = "UP";
            else if (angle < 68) direction = "UPRIGHT";
            else if (angle < 113) direction = "RIGHT";
            else if (angle < 158) direction = "DOWNRIGHT";
            else if (angle < 203) direction = "DOWN";
            else if (angle < 248) direction = "DOWNLEFT";
            else if (angle < 293) direction = "LEFT";
            else direction = "UPLEFT";
            tokens.Add(PovToken(joystickId, direction));
            return tokens;
        }

        private void RaisePressed(string token) {
            // A throwing handler is logged, so the remaining changes in the same poll are still
            // raised.
            try { if (InputPressed != null) InputPressed(token); }
            catch (Exception ex) { CrashLog.Write(ex); }
        }

        private void RaiseReleased(string token) {
            try { if (InputReleased != null) InputReleased(token); }
            catch (Exception ex) { CrashLog.Write(ex); }
        }
    }
}
