/*
 * Lists capture or render WASAPI endpoints as numbered AudioDevice entries and later turns such a
 * number back into an MMDevice. Both directions rebuild the same ordered list through
 * OrderedEndpoints, so an AudioDevice.Id is just a position in that list. It maps to the same
 * endpoint only while the set of endpoints and defaults stays unchanged between the two calls.
 */
using System;
using System.Collections.Generic;
using NAudio.CoreAudioApi;

namespace CynoVik.Client
{
    // Thin enumeration over WASAPI endpoints. The default endpoints for the
    // multimedia and communications roles come first, followed by every other
    // active device, each listed once.
    internal static class AudioDevices
    {
        public static List<AudioDevice> Inputs()
        {
            return Enumerate(DataFlow.Capture, "Default Input");
        }

        public static List<AudioDevice> Outputs()
        {
            return Enumerate(DataFlow.Render, "Default Output");
        }

        internal static MMDevice InputDeviceByIndex(int index)
        {
            return DeviceByIndex(DataFlow.Capture, index, "input");
        }

        internal static MMDevice OutputDeviceByIndex(int index)
        {
            return DeviceByIndex(DataFlow.Render, index, "output");
        }

        /// <summary>
        /// Id is the position in the ordered list, so the first entry, normally the multimedia
        /// default, gets Id 0 and the "(Default)" suffix. An enumeration error is written to
        /// CrashLog and keeps the entries already added. If there are none, a single placeholder
        /// with Id 0 and the fallback name is returned, so callers always get at least one entry.
        /// </summary>
        private static List<AudioDevice> Enumerate(DataFlow flow, string fallbackName)
        {
            List<AudioDevice> list = new List<AudioDevice>();
            try
            {
                using (MMDeviceEnumerator en = new MMDeviceEnumerator())
                {
                    List<MMDevice> devices = OrderedEndpoints(en, flow);
                    string defaultId = "";
                    if (devices.Count > 0)
                        defaultId = devices[0].ID;

                    for (int i = 0; i < devices.Count; i++)
                    {
                        MMDevice d = devices[i];
                        string label = d.FriendlyName;
                        if (i == 0 && string.Equals(d.ID, defaultId, StringComparison.OrdinalIgnoreCase))
                        {
                            label += "  (Default)";
                        }
                        list.Add(new AudioDevice { Id = i, Name = label });
                    }
                }
            }
            catch (Exception ex)
            {
                CrashLog.Write(ex);
            }
            if (list.Count == 0)
                list.Add(new AudioDevice { Id = 0, Name = fallbackName });
            return list;
        }

        // Resolve an AudioDevice.Id back to the underlying MMDevice. An index
        // out of range falls back to the first endpoint.
        private static MMDevice DeviceByIndex(DataFlow flow, int index, string label)
        {
            using (MMDeviceEnumerator en = new MMDeviceEnumerator())
            {
                List<MMDevice> devices = OrderedEndpoints(en, flow);

                if (devices == null || devices.Count == 0)
                {
                    throw new InvalidOperationException(
                        "No active WASAPI " + label + " devices were found.");
                }

                // With three endpoints, index 2 returns the third, while 3 or -1 both give
                // devices[0]; the placeholder Id 0 from Enumerate also lands on the first
                // endpoint.
                int ix = index;
                if (ix < 0 || ix >= devices.Count)
                    ix = 0;
                return devices[ix];
            }
        }

        /// <summary>
        /// Order is the multimedia default, then the communications default if its ID differs, then
        /// each remaining active endpoint in enumerator order. For example, speakers as multimedia
        /// default and a headset as communications default give [speakers, headset, others...].
        /// </summary>
        private static List<MMDevice> OrderedEndpoints(MMDeviceEnumerator enumerator, DataFlow flow)
        {
            List<MMDevice> devices = new List<MMDevice>();
            AddDefaultEndpoint(devices, enumerator, flow, Role.Multimedia);
            AddDefaultEndpoint(devices, enumerator, flow, Role.Communications);

            MMDeviceCollection active = enumerator.EnumerateAudioEndPoints(flow, DeviceState.Active);
            for (int i = 0; i < active.Count; i++)
            {
                AddIfMissing(devices, active[i]);
            }

            return devices;
        }

        private static void AddDefaultEndpoint(List<MMDevice> target, MMDeviceEnumerator enumerator, DataFlow flow, Role role)
        {
            try
            {
                AddIfMissing(target, enumerator.GetDefaultAudioEndpoint(flow, role));
            }
            catch
            {
                // No default endpoint for this role; enumeration still considers other active devices.
            }
        }

        /// <summary>
        /// IDs are compared ignoring case with a linear scan; a null device adds nothing.
        /// </summary>
        private static void AddIfMissing(List<MMDevice> target, MMDevice device)
        {
            if (device == null)
                return;
            foreach (MMDevice existing in target)
            {
                if (string.Equals(existing.ID, device.ID, StringComparison.OrdinalIgnoreCase))
                    return;
            }
            target.Add(device);
        }
    }
}
