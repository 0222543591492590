/*
 * Turns Windows Raw Input reports from HID panels and non-joystick HID controls into press and
 * release events that carry string tokens. Start registers the target window for joystick,
 * gamepad, multi-axis, button, consumer and vendor-defined usages. The window's WM_INPUT handling
 * must then pass each raw input handle to ProcessRawInput. Each device handle is classified once
 * and cached with a DeviceState holding its ids, unmanaged preparsed data, pressed tokens and a
 * bit baseline. Reports are decoded through the HID parser's usage lists when possible and
 * otherwise by comparing raw bits against the baseline; both paths diff against the pressed tokens
 * to raise InputPressed and InputReleased.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace CynoVik.Client
{
    internal sealed class VirpilRawInputManager : IDisposable
    {
        /// <summary>
        /// WM_INPUT; ProcessRawInput takes the raw input handle that arrives as this message's
        /// lParam.
        /// </summary>
        public const int WmInput = 0x00FF;

        private const int RidInput = 0x10000003;
        private const int RidiDeviceInfo = 0x2000000B;
        private const int RidiPreparsedData = 0x20000005;
        private const int RidiDeviceName = 0x20000007;
        private const int RimTypeHid = 2;
        private const int HidpInput = 0;
        private const int HidpStatusSuccess = unchecked((int)0x00110000);
        /// <summary>
        /// Caps button numbers in both decoding paths, and AddUsagePage accepts usage lists of up
        /// to twice this, 512 entries.
        /// </summary>
        private const int MaxJoystickButtons = 256;

        private const uint RidevInputSink = 0x00000100;
        private const uint RidevPageOnly = 0x00000020;
        private const uint RidevDevNotify = 0x00002000;
        private const ushort GenericDesktopUsagePage = 0x0001;
        private const ushort JoystickUsage = 0x0004;
        private const ushort GamepadUsage = 0x0005;
        private const ushort MultiAxisControllerUsage = 0x0008;
        private const ushort ConsumerUsagePage = 0x000C;
        private const ushort ButtonUsagePage = 0x0009;

        /// <summary>
        /// Vendor:product pairs written as four uppercase hex digits each. A match is accepted
        /// whatever usage the device reports, including the joystick usages that are otherwise
        /// rejected.
        /// </summary>
        private static readonly HashSet<string> SupportedDeviceIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "3344:0259",
            "3344:43F5",
            "0FD9:0080",
            "0FD9:0086",
        };

        /// <summary>
        /// Exactly one of target and targetHandleProvider is set, depending on the constructor, and
        /// Register checks target first.
        /// </summary>
        private readonly Control target;
        private readonly Func<IntPtr> targetHandleProvider;
        /// <summary>
        /// Keyed by raw input device handle. A null value marks a device that was already examined
        /// and rejected, so its name and info are not queried again.
        /// </summary>
        private readonly Dictionary<IntPtr, DeviceState> devices = new Dictionary<IntPtr, DeviceState>();
        /// <summary>
        /// Makes Start run once; nothing resets it, not even Dispose.
        /// </summary>
        private bool started;

        [StructLayout(LayoutKind.Sequential)]
        private struct RAWINPUTDEVICE
        {
            public ushort usUsagePage;
            public ushort usUsage;
            public uint dwFlags;
            public IntPtr hwndTarget;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct RAWINPUTHEADER
        {
            public uint dwType;
            public uint dwSize;
            public IntPtr hDevice;
            public IntPtr wParam;
        }

        // Sized as the native struct, whose union's largest arm is the keyboard's six DWORDs (32
        // bytes in all); GetRawInputDeviceInfo refuses a smaller cbSize.
        [StructLayout(LayoutKind.Sequential, Size = 32)]
        private struct RID_DEVICE_INFO
        {
            public uint cbSize;
            public uint dwType;
            public RID_DEVICE_INFO_HID hid;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct RID_DEVICE_INFO_HID
        {
            public uint dwVendorId;
            public uint dwProductId;
            public uint dwVersionNumber;
            public ushort usUsagePage;
            public ushort usUsage;
        }

        /// <summary>
        /// Left all-zero when the device info query fails or the device is not HID. That gives
        /// UsagePage 0, so the device is rejected unless its ids are in the supported set.
        /// </summary>
        private struct RawHidDeviceInfo
        {
            public uint VendorId;
            public uint ProductId;
            public ushort UsagePage;
            public ushort Usage;
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool RegisterRawInputDevices(
            [In] RAWINPUTDEVICE[] pRawInputDevices,
            uint uiNumDevices,
            uint cbSize);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern uint GetRawInputData(
            IntPtr hRawInput,
            uint uiCommand,
            IntPtr pData,
            ref uint pcbSize,
            uint cbSizeHeader);

        /// <summary>
        /// Used for RIDI_DEVICENAME and RIDI_PREPARSEDDATA, where pData is a caller-allocated
        /// buffer. CharSet.Unicode binds the wide-character export, so names come back as UTF-16.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern uint GetRawInputDeviceInfo(
            IntPtr hDevice,
            uint uiCommand,
            IntPtr pData,
            ref uint pcbSize);

        /// <summary>
        /// Overload for RIDI_DEVICEINFO that marshals straight into RID_DEVICE_INFO; cbSize must be
        /// set before the call.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern uint GetRawInputDeviceInfo(
            IntPtr hDevice,
            uint uiCommand,
            ref RID_DEVICE_INFO pData,
            ref uint pcbSize);

        [DllImport("hid.dll")]
        private static extern uint HidP_MaxUsageListLength(
            int reportType,
            ushort usagePage,
            IntPtr preparsedData);

        [DllImport("hid.dll")]
        private static extern int HidP_GetUsages(
            int reportType,
            ushort usagePage,
            ushort linkCollection,
            [Out] ushort[] usageList,
            ref uint usageLength,
            IntPtr preparsedData,
            byte[] report,
            uint reportLength);

        public VirpilRawInputManager(Control targetControl)
        {
            target = targetControl;
        }

        public VirpilRawInputManager(Func<IntPtr> targetHandleProvider)
        {
            this.targetHandleProvider = targetHandleProvider;
        }

        public event Action<string> InputPressed;
        public event Action<string> InputReleased;

        /// <summary>
        /// Registration needs a window handle. With a Control, it registers now if the handle
        /// exists and again on every later HandleCreated, so a recreated handle is registered
        /// again. With a handle provider, it registers once here. A Win32Exception from Register
        /// propagates out of Start or out of the HandleCreated handler, and because started is set
        /// first, a second Start does nothing even after such a failure.
        /// </summary>
        public void Start()
        {
            if (started)
            {
                return;
            }

            started = true;

            if (target != null)
            {
                target.HandleCreated += OnHandleCreated;
                if (target.IsHandleCreated)
                {
                    Register();
                }
            }
            else
            {
                Register();
            }
        }

        public void Dispose()
        {
            if (target != null)
            {
                target.HandleCreated -= OnHandleCreated;
            }

            // Rejected devices are stored as null entries and skipped. For each accepted device,
            // every pressed token gets a release event before the set is cleared and its preparsed
            // data is freed.
            foreach (DeviceState state in devices.Values)
            {
                if (state == null)
                {
                    continue;
                }

                foreach (string token in new List<string>(state.ActiveTokens))
                {
                    RaiseReleased(token);
                }

                state.ActiveTokens.Clear();
                state.Dispose();
            }

            devices.Clear();
        }

        /// <summary>
        /// Uses the two-call pattern: the first GetRawInputData call, with a null buffer, only
        /// reports the needed size, and the second fills an unmanaged buffer that the finally block
        /// frees. Exceptions are written to CrashLog and not rethrown to the caller.
        /// </summary>
        public void ProcessRawInput(IntPtr rawInputHandle)
        {
            if (rawInputHandle == IntPtr.Zero)
            {
                return;
            }

            IntPtr data = IntPtr.Zero;
            try
            {
                uint size = 0;
                uint headerSize = (uint)Marshal.SizeOf(typeof(RAWINPUTHEADER));
                uint result = GetRawInputData(rawInputHandle, RidInput, IntPtr.Zero, ref size, headerSize);
                // uint.MaxValue is the API's (UINT)-1 error result, and a zero size means there is
                // nothing to read.
                if (result == uint.MaxValue || size == 0)
                {
                    return;
                }

                data = Marshal.AllocHGlobal((int)size);
                result = GetRawInputData(rawInputHandle, RidInput, data, ref size, headerSize);
                if (result == uint.MaxValue || result == 0)
                {
                    return;
                }

                RAWINPUTHEADER header = (RAWINPUTHEADER)Marshal.PtrToStructure(data, typeof(RAWINPUTHEADER));
                // Keyboard and mouse input are ignored; only RIM_TYPEHID input carries HID
                // reports.
                if (header.dwType != RimTypeHid)
                {
                    return;
                }

                // Null for rejected devices, which stay cached as rejected.
                DeviceState state = GetDeviceState(header.hDevice);
                if (state == null)
                {
                    return;
                }

                // The RAWHID body follows the header: dwSizeHid, the bytes per report, at +0;
                // dwCount, the number of reports, at +4; then the packed report bytes at +8. The
                // header is 16 bytes in a 32-bit process and 24 in a 64-bit one, so the offset
                // comes from the marshalled size.
                int hidOffset = Marshal.SizeOf(typeof(RAWINPUTHEADER));
                uint sizeHid = (uint)Marshal.ReadInt32(data, hidOffset);
                uint count = (uint)Marshal.ReadInt32(data, hidOffset + 4);
                // Bounds each report to 512 bytes and the batch to 32 reports before anything is
                // allocated or copied.
                if (sizeHid == 0 || count == 0 || sizeHid > 512 || count > 32)
                {
                    return;
                }

                int rawBytesOffset = hidOffset + 8;
                // Reports lie end to end. In a 64-bit process with dwSizeHid 16 and dwCount 2,
                // they start at bytes 32 and 48 of the buffer.
                for (uint index = 0; index < count; index++)
                {
                    byte[] report = new byte[(int)sizeHid];
                    Marshal.Copy(
                        IntPtr.Add(data, rawBytesOffset + (int)(index * sizeHid)),
                        report,
                        0,
                        report.Length);

                    ProcessReport(state, report);
                }
            }
            catch (Exception ex)
            {
                CrashLog.Write(ex);
            }
            finally
            {
                if (data != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(data);
                }
            }
        }

        private void OnHandleCreated(object sender, EventArgs e)
        {
            Register();
        }

        /// <summary>
        /// Registers 261 filters in one call. Three are generic desktop usages (joystick, gamepad
        /// and multi-axis), and the rest are whole pages: buttons, consumer controls and each of
        /// the 256 vendor-defined pages 0xFF00 to 0xFFFF. RIDEV_INPUTSINK delivers input even when
        /// the window is not in the foreground. RIDEV_PAGEONLY with usage 0 takes every usage in a
        /// page. RIDEV_DEVNOTIFY requests device arrival and removal messages.
        /// </summary>
        private void Register()
        {
            IntPtr hwnd = IntPtr.Zero;
            if (target != null)
            {
                // Returns without registering while no handle exists; OnHandleCreated calls back
                // here once it does.
                if (!target.IsHandleCreated)
                {
                    return;
                }

                hwnd = target.Handle;
            }
            else if (targetHandleProvider != null)
            {
                hwnd = targetHandleProvider();
            }

            // A provider that returns zero leaves nothing registered, and Start will not try
            // again.
            if (hwnd == IntPtr.Zero)
            {
                return;
            }

            uint controllerFlags = RidevInputSink | RidevDevNotify;
            uint pageFlags = RidevInputSink | RidevPageOnly | RidevDevNotify;
            List<RAWINPUTDEVICE> registrations = new List<RAWINPUTDEVICE>
            {
                new RAWINPUTDEVICE
                {
                    usUsagePage = GenericDesktopUsagePage,
                    usUsage = JoystickUsage,
                    dwFlags = controllerFlags,
                    hwndTarget = hwnd,
                },
                new RAWINPUTDEVICE
                {
                    usUsagePage = GenericDesktopUsagePage,
                    usUsage = GamepadUsage,
                    dwFlags = controllerFlags,
                    hwndTarget = hwnd,
                },
                new RAWINPUTDEVICE
                {
                    usUsagePage = GenericDesktopUsagePage,
                    usUsage = MultiAxisControllerUsage,
                    dwFlags = controllerFlags,
                    hwndTarget = hwnd,
                },
                new RAWINPUTDEVICE
                {
                    usUsagePage = ButtonUsagePage,
                    usUsage = 0,
                    dwFlags = pageFlags,
                    hwndTarget = hwnd,
                },
                new RAWINPUTDEVICE
                {
                    usUsagePage = ConsumerUsagePage,
                    usUsage = 0,
                    dwFlags = pageFlags,
                    hwndTarget = hwnd,
                },
            };

            // usagePage is a ushort, so after 0xFFFF the increment wraps to 0 and the condition
            // stays true; the break at 0xFFFF is what ends the loop.
            for (ushort usagePage = 0xFF00; usagePage <= 0xFFFF; usagePage++)
            {
                registrations.Add(new RAWINPUTDEVICE
                {
                    usUsagePage = usagePage,
                    usUsage = 0,
                    dwFlags = pageFlags,
                    hwndTarget = hwnd,
                });
                if (usagePage == 0xFFFF)
                {
                    break;
                }
            }

            // A false return throws a Win32Exception carrying the last Win32 error code.
            if (!RegisterRawInputDevices(registrations.ToArray(), (uint)registrations.Count, (uint)Marshal.SizeOf(typeof(RAWINPUTDEVICE))))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), "Could not register HID Raw Input listener.");
            }

            CrashLog.Info("HID Raw Input listener registered for supported panels and non-joystick HID controls. Registrations=" + registrations.Count);
        }

        /// <summary>
        /// The first report from a handle reads the device's name and HID info, decides acceptance,
        /// and caches either null or a DeviceState with its preparsed data and usable usage pages.
        /// Later reports hit the cache, so a device keeps its classification until Dispose clears
        /// the map.
        /// </summary>
        private DeviceState GetDeviceState(IntPtr deviceHandle)
        {
            DeviceState state;
            if (devices.TryGetValue(deviceHandle, out state))
            {
                return state;
            }

            string deviceName = RawInputDeviceName(deviceHandle);
            RawHidDeviceInfo hidInfo = RawInputHidDeviceInfo(deviceHandle);
            string vid;
            string pid;
            string mi;
            string acceptReason;
            DeviceKind kind;
            if (!TryParseAcceptedDevice(deviceName, hidInfo, out vid, out pid, out mi, out acceptReason, out kind))
            {
                devices[deviceHandle] = null;
                return null;
            }

            // From here on, the DeviceState owns this unmanaged buffer and frees it in Dispose. If
            // it is zero, only the bit-fallback decoding can apply.
            IntPtr preparsedData = RawInputPreparsedData(deviceHandle);
            state = new DeviceState(vid, pid, mi, deviceName, preparsedData, kind);
            state.LoadUsagePages();
            devices[deviceHandle] = state;
            CrashLog.Info(
                "HID Raw Input device accepted. Reason=" + acceptReason +
                " Kind=" + kind +
                " VID=" + vid +
                " PID=" + pid +
                " Interface=" + mi +
                " Usage=0x" + hidInfo.UsagePage.ToString("X4") + "/0x" + hidInfo.Usage.ToString("X4") +
                " UsagePages=" + state.UsagePageLabel() +
                " Name=" + deviceName);
            return state;
        }

        /// <summary>
        /// Takes VID, PID and interface number from the device path text. A path containing
        /// VID_1234&amp;PID_00AB&amp;MI_02 gives 1234, 00AB and MI02, and a path without MI_ gives
        /// MIXX. A missing VID or PID falls back to the numeric ids from RID_DEVICE_INFO. Checks
        /// run in order: a supported VID:PID pair accepts any device; joystick, gamepad and
        /// multi-axis top-level usages are then rejected; button, consumer and vendor-defined
        /// (0xFF00 and up) pages are accepted; anything else is rejected.
        /// </summary>
        private static bool TryParseAcceptedDevice(
            string deviceName,
            RawHidDeviceInfo hidInfo,
            out string vid,
            out string pid,
            out string mi,
            out string acceptReason,
            out DeviceKind kind)
        {
            // Upper-cased so the fields match SupportedDeviceIds in one case. A null name becomes
            // empty, which leaves VID and PID to the RID_DEVICE_INFO fallback.
            string upper = (deviceName ?? "").ToUpperInvariant();
            vid = NormalizeHexId(ParseHexField(upper, "VID_"));
            pid = NormalizeHexId(ParseHexField(upper, "PID_"));
            mi = ParseHexField(upper, "MI_");
            if (mi.Length == 0)
            {
                mi = "MIXX";
            }
            else
            {
                mi = "MI" + mi;
            }

            acceptReason = "";
            kind = DeviceKind.Unknown;

            if (vid.Length == 0)
            {
                vid = NormalizeHexId(hidInfo.VendorId.ToString("X4"));
            }

            if (pid.Length == 0)
            {
                pid = NormalizeHexId(hidInfo.ProductId.ToString("X4"));
            }

            if (SupportedDeviceIds.Contains(vid + ":" + pid))
            {
                acceptReason = "known-panel";
                kind = DeviceKind.KnownPanel;
                return true;
            }

            if (hidInfo.UsagePage == GenericDesktopUsagePage &&
                (hidInfo.Usage == JoystickUsage || hidInfo.Usage == GamepadUsage || hidInfo.Usage == MultiAxisControllerUsage))
            {
                return false;
            }

            if (hidInfo.UsagePage == ButtonUsagePage)
            {
                acceptReason = "hid-button-page";
                kind = DeviceKind.ButtonPage;
                return true;
            }

            if (hidInfo.UsagePage == ConsumerUsagePage)
            {
                acceptReason = "hid-consumer-control";
                kind = DeviceKind.ConsumerControl;
                return true;
            }

            if (hidInfo.UsagePage >= 0xFF00)
            {
                acceptReason = "hid-vendor-page";
                kind = DeviceKind.VendorPage;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns exactly four uppercase characters or an empty string. Longer input keeps its
        /// last four characters and shorter input is zero-padded, so "12345" becomes "2345" and
        /// "ab" becomes "00AB".
        /// </summary>
        private static string NormalizeHexId(string value)
        {
            value = (value ?? "").Trim().ToUpperInvariant();
            if (value.Length == 0)
            {
                return "";
            }

            if (value.Length > 4)
            {
                value = value.Substring(value.Length - 4);
            }

            return value.PadLeft(4, '0');
        }

        /// <summary>
        /// Returns the run of hex digits right after the first occurrence of marker, stopping at
        /// the first non-hex character such as '&amp;' or '#'. An absent marker, or no digits after
        /// it, gives an empty string. For "PID_00AB&amp;MI_02" and the marker "PID_", it returns
        /// "00AB".
        /// </summary>
        private static string ParseHexField(string value, string marker)
        {
            int start = value.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (start < 0)
            {
                return "";
            }

            start += marker.Length;
            int end = start;
            while (end < value.Length && Uri.IsHexDigit(value[end]))
            {
                end++;
            }

            return value.Substring(start, end - start).ToUpperInvariant();
        }

        /// <summary>
        /// For RIDI_DEVICENAME the size query returns a count of characters, not bytes, so the
        /// buffer is doubled for UTF-16. Returns an empty string when the name can't be read.
        /// </summary>
        private static string RawInputDeviceName(IntPtr deviceHandle)
        {
            uint size = 0;
            GetRawInputDeviceInfo(deviceHandle, RidiDeviceName, IntPtr.Zero, ref size);
            if (size == 0)
            {
                return "";
            }

            IntPtr buffer = IntPtr.Zero;
            try
            {
                buffer = Marshal.AllocHGlobal((int)size * 2);
                uint result = GetRawInputDeviceInfo(deviceHandle, RidiDeviceName, buffer, ref size);
                if (result == uint.MaxValue)
                {
                    return "";
                }

                return Marshal.PtrToStringUni(buffer) ?? "";
            }
            finally
            {
                if (buffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }
        }

        /// <summary>
        /// The returned buffer belongs to the caller, which must release it with
        /// Marshal.FreeHGlobal. A failed read frees it here and returns IntPtr.Zero, and an
        /// exception after allocation frees it before rethrowing.
        /// </summary>
        private static IntPtr RawInputPreparsedData(IntPtr deviceHandle)
        {
            uint size = 0;
            GetRawInputDeviceInfo(deviceHandle, RidiPreparsedData, IntPtr.Zero, ref size);
            if (size == 0)
            {
                return IntPtr.Zero;
            }

            IntPtr buffer = IntPtr.Zero;
            try
            {
                buffer = Marshal.AllocHGlobal((int)size);
                uint result = GetRawInputDeviceInfo(deviceHandle, RidiPreparsedData, buffer, ref size);
                if (result == uint.MaxValue)
                {
                    Marshal.FreeHGlobal(buffer);
                    return IntPtr.Zero;
                }

                return buffer;
            }
            catch
            {
                if (buffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(buffer);
                }

                throw;
            }
        }

        private static RawHidDeviceInfo RawInputHidDeviceInfo(IntPtr deviceHandle)
        {
            RID_DEVICE_INFO info = new RID_DEVICE_INFO();
            info.cbSize = (uint)Marshal.SizeOf(typeof(RID_DEVICE_INFO));
            uint size = info.cbSize;
            uint result = GetRawInputDeviceInfo(deviceHandle, RidiDeviceInfo, ref info, ref size);
            if (result == uint.MaxValue || info.dwType != RimTypeHid)
            {
                return default(RawHidDeviceInfo);
            }

            return new RawHidDeviceInfo
            {
                VendorId = info.hid.dwVendorId,
                ProductId = info.hid.dwProductId,
                UsagePage = info.hid.usUsagePage,
                Usage = info.hid.usUsage,
            };
        }

        /// <summary>
        /// Set by TryParseAcceptedDevice. For GameController, LoadUsagePages reads only the button
        /// page.
        /// </summary>
        private enum DeviceKind
        {
            Unknown,
            KnownPanel,
            GameController,
            ButtonPage,
            ConsumerControl,
            VendorPage,
        }

        /// <summary>
        /// Per-device state shared by both decoding paths. It holds the ids that tokens are built
        /// from, the pressed-token set both paths diff against, and the baseline that only the bit
        /// fallback uses. It owns the unmanaged preparsed data.
        /// </summary>
        private sealed class DeviceState : IDisposable
        {
            public readonly string Vid;
            public readonly string Pid;
            public readonly string InterfaceId;
            public readonly string DeviceName;
            public readonly string Label;
            public readonly DeviceKind Kind;
            public IntPtr PreparsedData;
            /// <summary>
            /// The number of leading report bits the fallback ignores: 8 when the path names an
            /// interface, 0 for MIXX. Bit FallbackBitOffset becomes button 1.
            /// </summary>
            public readonly int FallbackBitOffset;
            /// <summary>
            /// Reference report for the fallback; a bit that differs from it counts as pressed. It
            /// is replaced when the report length changes.
            /// </summary>
            public byte[] Baseline;
            /// <summary>
            /// Tokens currently reported as pressed; each stays from its InputPressed until its
            /// InputReleased.
            /// </summary>
            public readonly HashSet<string> ActiveTokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Usage pages whose input usage list has 1 to 512 entries, in the order LoadUsagePages
            /// tried them.
            /// </summary>
            public readonly List<ushort> UsagePages = new List<ushort>();

            public DeviceState(
                string vid,
                string pid,
                string interfaceId,
                string deviceName,
                IntPtr preparsedData,
                DeviceKind kind)
            {
                Vid = vid;
                Pid = pid;
                InterfaceId = interfaceId;
                DeviceName = deviceName;
                Kind = kind;
                Label = "VID_" + Vid + " PID_" + Pid + " " + InterfaceId;
                PreparsedData = preparsedData;
                FallbackBitOffset = InterfaceId.Equals("MIXX", StringComparison.OrdinalIgnoreCase) ? 0 : 8;
            }

            /// <summary>
            /// Maps a zero-based report bit to a one-based button. With offset 8, bit 8 gives
            /// button 1 and bit 15 gives button 8. Bits below the offset clamp to button 1, but
            /// ProcessReport starts at the offset.
            /// </summary>
            public string TokenForBit(int zeroBasedBit)
            {
                int button = Math.Max(1, zeroBasedBit - FallbackBitOffset + 1);
                return "H:" + Vid + ":" + Pid + ":" + InterfaceId + ":B:" + button;
            }

            /// <summary>
            /// Button-page usages use the same :B:n shape as TokenForBit, and other pages give
            /// :U:PPPP:UUUU. For example, page 0x000C usage 0xE9 on VID 1234, PID 00AB, MI02 gives
            /// H:1234:00AB:MI02:U:000C:00E9.
            /// </summary>
            public string TokenForUsage(ushort usagePage, ushort usage)
            {
                if (usagePage == ButtonUsagePage)
                {
                    return "H:" + Vid + ":" + Pid + ":" + InterfaceId + ":B:" + usage;
                }

                return "H:" + Vid + ":" + Pid + ":" + InterfaceId + ":U:" + usagePage.ToString("X4") + ":" + usage.ToString("X4");
            }

            /// <summary>
            /// Tries the button page first. Unless the device is a GameController, it then tries
            /// generic desktop, consumer and all 256 vendor-defined pages. Without preparsed data
            /// nothing is added, which sends every report to the bit fallback.
            /// </summary>
            public void LoadUsagePages()
            {
                if (PreparsedData == IntPtr.Zero)
                {
                    return;
                }

                AddUsagePage(ButtonUsagePage);
                if (Kind == DeviceKind.GameController)
                {
                    return;
                }

                AddUsagePage(GenericDesktopUsagePage);
                AddUsagePage(ConsumerUsagePage);

                // Same ushort wrap as in Register: the break at 0xFFFF ends the loop.
                for (ushort usagePage = 0xFF00; usagePage <= 0xFFFF; usagePage++)
                {
                    AddUsagePage(usagePage);
                    if (usagePage == 0xFFFF)
                    {
                        break;
                    }
                }
            }

            public string UsagePageLabel()
            {
                if (UsagePages.Count == 0)
                {
                    return "none";
                }

                List<string> labels = new List<string>();
                foreach (ushort usagePage in UsagePages)
                {
                    labels.Add("0x" + usagePage.ToString("X4"));
                }

                return string.Join(",", labels.ToArray());
            }

            public void Dispose()
            {
                // Zeroing the pointer after freeing makes a second Dispose a no-op.
                if (PreparsedData != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(PreparsedData);
                    PreparsedData = IntPtr.Zero;
                }
            }

            /// <summary>
            /// Skips pages already listed, and keeps a page only when HidP_MaxUsageListLength
            /// reports between 1 and 512 usages for input reports.
            /// </summary>
            private void AddUsagePage(ushort usagePage)
            {
                if (UsagePages.Contains(usagePage))
                {
                    return;
                }

                uint capacity = HidP_MaxUsageListLength(
                    HidpInput,
                    usagePage,
                    PreparsedData);

                if (capacity > 0 && capacity <= (uint)MaxJoystickButtons * 2)
                {
                    UsagePages.Add(usagePage);
                }
            }
        }

        /// <summary>
        /// Uses the HID parser first; only when ProcessParsedUsages returns false does it compare
        /// report bits with the device baseline. In that fallback, each bit from FallbackBitOffset
        /// up to button 256 is pressed when it differs from the baseline and released when it
        /// returns to the baseline value.
        /// </summary>
        private void ProcessReport(DeviceState device, byte[] report)
        {
            if (report == null || report.Length == 0)
            {
                return;
            }

            if (ProcessParsedUsages(device, report))
            {
                return;
            }

            // Runs on the first report, or on a report of a new length, and compares it with an
            // all-zero report from FallbackBitOffset on. Between 1 and 16 set bits is read as
            // buttons held now: the zero array becomes the baseline and those bits are pressed
            // below. 0 or more than 16 set bits is read as the resting state: the report becomes
            // the baseline, pressed tokens are dropped without release events, and nothing is
            // raised. For example, with offset 8, a 4-byte report whose second byte is 0x01 has 1
            // set bit and raises button 1.
            if (device.Baseline == null || device.Baseline.Length != report.Length)
            {
                byte[] empty = new byte[report.Length];
                int changedBits = CountChangedBits(empty, report, device.FallbackBitOffset);
                device.Baseline = changedBits > 0 && changedBits <= 16 ? empty : (byte[])report.Clone();
                if (changedBits == 0 || changedBits > 16)
                {
                    device.ActiveTokens.Clear();
                    CrashLog.Info(
                        "HID Raw Input baseline captured. Device=" + device.Label +
                        " ReportBytes=" + report.Length +
                        " ChangedBits=" + changedBits);
                    return;
                }
                else
                {
                    CrashLog.Info(
                        "HID Raw Input first report treated as active. Device=" + device.Label +
                        " ReportBytes=" + report.Length +
                        " ChangedBits=" + changedBits);
                }
            }

            // After the check above, baseline and report have the same length here.
            int maxBits = Math.Min(device.Baseline.Length, report.Length) * 8;
            for (int bit = device.FallbackBitOffset; bit < maxBits; bit++)
            {
                int button = bit - device.FallbackBitOffset + 1;
                if (button <= 0 || button > MaxJoystickButtons)
                {
                    continue;
                }

                bool baselineDown = ReadBit(device.Baseline, bit);
                bool isDown = ReadBit(report, bit);
                string token = device.TokenForBit(bit);
                bool wasActive = device.ActiveTokens.Contains(token);

                // The ActiveTokens check raises a press once per token while its bit stays
                // changed, and a release once the bit matches the baseline again.
                if (isDown != baselineDown && !wasActive)
                {
                    device.ActiveTokens.Add(token);
                    RaisePressed(token);
                    continue;
                }

                if (isDown == baselineDown && wasActive)
                {
                    device.ActiveTokens.Remove(token);
                    RaiseReleased(token);
                }
            }
        }

        /// <summary>
        /// Asks the HID parser which usages are currently on in each loaded page and turns them
        /// into tokens. It returns false, leaving the report to the bit fallback, when there is no
        /// preparsed data, no loaded page, or no page that parsed successfully. Otherwise it diffs
        /// the new token set against ActiveTokens, releasing tokens that disappeared before
        /// pressing new ones.
        /// </summary>
        private bool ProcessParsedUsages(DeviceState device, byte[] report)
        {
            if (device.PreparsedData == IntPtr.Zero || device.UsagePages.Count == 0)
            {
                return false;
            }

            bool usedAnyPage = false;
            HashSet<string> activeTokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> buttonTokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ushort usagePage in device.UsagePages)
            {
                uint usageCapacity = HidP_MaxUsageListLength(HidpInput, usagePage, device.PreparsedData);
                // Rechecks the same 1 to 512 limit that AddUsagePage applied, because the array is
                // sized from this value.
                if (usageCapacity == 0 || usageCapacity > 512)
                {
                    continue;
                }

                ushort[] usages = new ushort[(int)usageCapacity];
                // usageLength goes in as the array capacity and comes back as the number of usages
                // written.
                uint usageLength = usageCapacity;
                int status = HidP_GetUsages(
                    HidpInput,
                    usagePage,
                    0,
                    usages,
                    ref usageLength,
                    device.PreparsedData,
                    report,
                    (uint)report.Length);
                if (status != HidpStatusSuccess)
                {
                    continue;
                }

                usedAnyPage = true;
                for (int index = 0; index < (int)usageLength; index++)
                {
                    // Button usages of 0 or above 256 are dropped, as in the bit fallback.
                    if (usagePage == ButtonUsagePage && (usages[index] == 0 || usages[index] > MaxJoystickButtons))
                    {
                        continue;
                    }

                    string token = device.TokenForUsage(usagePage, usages[index]);
                    if (usagePage == ButtonUsagePage)
                    {
                        buttonTokens.Add(token);
                    }
                    else
                    {
                        activeTokens.Add(token);
                    }
                }
            }

            if (!usedAnyPage)
            {
                return false;
            }

            // When any button is down, button tokens replace the other pages' tokens entirely. A
            // consumer usage held together with button 3 is therefore released, and only B:3 stays
            // pressed.
            if (buttonTokens.Count > 0)
            {
                activeTokens = buttonTokens;
            }

            // Iterates a copy because ActiveTokens is changed inside the loop.
            foreach (string token in new List<string>(device.ActiveTokens))
            {
                if (!activeTokens.Contains(token))
                {
                    device.ActiveTokens.Remove(token);
                    RaiseReleased(token);
                }
            }

            foreach (string token in activeTokens)
            {
                if (device.ActiveTokens.Contains(token))
                {
                    continue;
                }

                device.ActiveTokens.Add(token);
                RaisePressed(token);
            }

            return true;
        }

        /// <summary>
        /// Counts the bits from startBit on that differ within the common length; against an
        /// all-zero baseline, this is the number of set bits.
        /// </summary>
        private static int CountChangedBits(byte[] baseline, byte[] report, int startBit)
        {
            int changed = 0;
            int maxBits = Math.Min(baseline.Length, report.Length) * 8;
            for (int bit = startBit; bit < maxBits; bit++)
            {
                if (ReadBit(baseline, bit) != ReadBit(report, bit))
                {
                    changed++;
                }
            }

            return changed;
        }

        /// <summary>
        /// Bits are numbered least significant first within each byte, so bit 9 is byte 1 with mask
        /// 0x02. Callers keep bit below the array length times 8.
        /// </summary>
        private static bool ReadBit(byte[] bytes, int bit)
        {
            int byteIndex = bit / 8;
            int bitIndex = bit % 8;
            return (bytes[byteIndex] & (1 << bitIndex)) != 0;
        }

        /// <summary>
        /// The delegate is copied to a local before the null check and the call. Handler exceptions
        /// are logged and not rethrown, so one failing subscriber does not stop the remaining bits
        /// or tokens from being processed.
        /// </summary>
        private void RaisePressed(string token)
        {
            try
            {
                var handler = InputPressed;
                if (handler != null)
                {
                    handler(token);
                }
            }
            catch (Exception ex)
            {
                CrashLog.Write(ex);
            }
        }

        /// <summary>
        /// Same copy, null check and logging as RaisePressed.
        /// </summary>
        private void RaiseReleased(string token)
        {
            try
            {
                var handler = InputReleased;
                if (handler != null)
                {
                    handler(token);
                }
            }
            catch (Exception ex)
            {
                CrashLog.Write(ex);
            }
        }
    }
}
