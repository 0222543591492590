// Stand-in for SharpDX.DirectInput (game-controller input through DirectInput 8), which no
// package registry here serves. It carries only the members DirectInputJoystickManager
// (src/CynoVikClient.cs) calls, and reports the game controllers attached to this machine: none.
using System;
using System.Collections.Generic;

namespace SharpDX.DirectInput
{
    internal enum DeviceClass
    {
        All = 0,
        GameControl = 4
    }

    [Flags]
    internal enum DeviceEnumerationFlags
    {
        AllDevices = 0,
        AttachedOnly = 1
    }

    [Flags]
    internal enum CooperativeLevel
    {
        Exclusive = 1,
        NonExclusive = 2,
        Foreground = 4,
        Background = 8
    }

    internal sealed class DeviceInstance
    {
        public Guid InstanceGuid;
        public Guid ProductGuid;
        public string InstanceName = "";
        public string ProductName = "";
    }

    internal sealed class DirectInput : IDisposable
    {
        public IList<DeviceInstance> GetDevices(DeviceClass deviceClass, DeviceEnumerationFlags flags)
        {
            return new List<DeviceInstance>();
        }

        public void Dispose()
        {
        }
    }

    internal sealed class JoystickProperties
    {
        public int BufferSize { get; set; }
        public int JoystickId { get; internal set; } = -1;
    }

    internal sealed class JoystickState
    {
        public bool[] Buttons = new bool[128];
        public int[] PointOfViewControllers = new int[] { -1, -1, -1, -1 };
    }

    internal sealed class Joystick : IDisposable
    {
        public readonly JoystickProperties Properties = new JoystickProperties();

        // No device is attached, so opening one by its instance guid fails as DirectInput does
        // for a device that is not present.
        public Joystick(DirectInput directInput, Guid instanceGuid)
        {
            throw new SharpDXException("DirectInput device " + instanceGuid.ToString("N") + " is not attached.");
        }

        public void SetCooperativeLevel(IntPtr windowHandle, CooperativeLevel level) { }
        public void Acquire() { }
        public void Unacquire() { }
        public void Poll() { }
        public JoystickState GetCurrentState() { return new JoystickState(); }
        public void Dispose() { }
    }
}
