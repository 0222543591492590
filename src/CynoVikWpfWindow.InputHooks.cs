using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using Keys = System.Windows.Forms.Keys;

namespace CynoVik.Client
{
    internal sealed partial class CynoVikWpfWindow : Window
    {
        /// <summary>
        /// A Windows low-level keyboard or mouse hook (SetWindowsHookEx), so push-to-talk keys and
        /// mouse buttons reach the client while another window, the game, has the focus. It
        /// reports "K:&lt;Keys name&gt;" tokens, mouse buttons as LButton, RButton, MButton,
        /// XButton1 and XButton2, and passes every event on. It is installed on the UI thread,
        /// whose message loop Windows calls it from.
        /// </summary>
        private sealed class LowLevelInputHook : IDisposable
        {
            private const int WhKeyboardLl = 13;
            private const int WhMouseLl = 14;
            private delegate IntPtr HookProc(int code, IntPtr message, IntPtr data);

            // Held here so the collector keeps the delegate Windows calls.
            private readonly HookProc callback;
            private readonly bool mouse;
            private readonly Action<string> pressed;
            private readonly Action<string> released;
            private IntPtr handle;

            private LowLevelInputHook(bool mouse, Action<string> pressed, Action<string> released)
            {
                this.mouse = mouse;
                this.pressed = pressed;
                this.released = released;
                callback = OnHook;
                handle = SetWindowsHookEx(mouse ? WhMouseLl : WhKeyboardLl, callback, GetModuleHandle(null), 0);
                if (handle == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            public static IDisposable Install(bool mouse, Action<string> pressed, Action<string> released)
            {
                try { return new LowLevelInputHook(mouse, pressed, released); }
                catch (Exception ex)
                {
                    CrashLog.Info((mouse ? "Mouse" : "Keyboard") + " hook unavailable: " + ex.Message);
                    return null;
                }
            }

            public static bool IsDown(Keys key)
            {
                return (GetAsyncKeyState((int)key) & 0x8000) != 0;
            }

            public void Dispose()
            {
                if (handle != IntPtr.Zero) UnhookWindowsHookEx(handle);
                handle = IntPtr.Zero;
            }

            private IntPtr OnHook(int code, IntPtr message, IntPtr data)
            {
                if (code >= 0)
                {
                    try
                    {
                        Keys key;
                        bool down;
                        if (mouse ? MouseButton((int)message, data, out key, out down) : KeyboardKey((int)message, data, out key, out down))
                        {
                            if (down) pressed("K:" + key);
                            else released("K:" + key);
                        }
                    }
                    catch (Exception ex) { CrashLog.Write(ex); }
                }
                return CallNextHookEx(handle, code, message, data);
            }

            // WM_KEYDOWN/WM_SYSKEYDOWN and WM_KEYUP/WM_SYSKEYUP; the virtual key leads KBDLLHOOKSTRUCT.
            private static bool KeyboardKey(int message, IntPtr data, out Keys key, out bool down)
            {
                down = message == 0x0100 || message == 0x0104;
                key = (Keys)Marshal.ReadInt32(data);
                return down || message == 0x0101 || message == 0x0105;
            }

            // Button down/up messages; for the X buttons the high word of MSLLHOOKSTRUCT.mouseData
            // (after the 8-byte point) says which.
            private static bool MouseButton(int message, IntPtr data, out Keys key, out bool down)
            {
                down = message == 0x0201 || message == 0x0204 || message == 0x0207 || message == 0x020B;
                switch (message)
                {
                    case 0x0201: case 0x0202: key = Keys.LButton; return true;
                    case 0x0204: case 0x0205: key = Keys.RButton; return true;
                    case 0x0207: case 0x0208: key = Keys.MButton; return true;
                    case 0x020B: case 0x020C: key = (Marshal.ReadInt32(data, 8) >> 16) == 2 ? Keys.XButton2 : Keys.XButton1; return true;
                    default: key = Keys.None; return false;
                }
            }

            [DllImport("user32.dll", SetLastError = true)]
            private static extern IntPtr SetWindowsHookEx(int hookId, HookProc proc, IntPtr module, uint threadId);

            [DllImport("user32.dll")]
            private static extern bool UnhookWindowsHookEx(IntPtr hook);

            [DllImport("user32.dll")]
            private static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr message, IntPtr data);

            [DllImport("user32.dll")]
            private static extern short GetAsyncKeyState(int virtualKey);

            [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
            private static extern IntPtr GetModuleHandle(string moduleName);
        }
    }
}
